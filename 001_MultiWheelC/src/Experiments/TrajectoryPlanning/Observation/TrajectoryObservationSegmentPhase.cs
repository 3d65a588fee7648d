namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

/// <summary>Where the observation of one direction segment stands.</summary>
public enum TrajectoryObservationSegmentPhase
{
    /// <summary>The vehicle's direction does not yet match the segment.</summary>
    WaitingForDirection,
    Planning,
    /// <summary>The segment's end is reached; waiting for the vehicle to stand still.</summary>
    WaitingForStop,
    Completed
}
