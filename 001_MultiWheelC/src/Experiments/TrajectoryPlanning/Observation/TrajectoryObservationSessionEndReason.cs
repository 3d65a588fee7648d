namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>Why a trajectory observation session ended.</summary>
    public enum TrajectoryObservationSessionEndReason
    {
        RouteCompleted,
        /// <summary>The connection to the vehicle was lost or stopped.</summary>
        TransportStopped,
        /// <summary>Packaging or content of the session failed.</summary>
        ContentFailure
    }
}
