using ParkingRobot.Planning.Preparation;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

/// <summary>
/// Explicit per-frame deadline creation for the synchronous closed-loop EM observer.
/// </summary>
internal static class EmClosedLoopPlanningDeadlines {
    /// <summary>
    /// Creates the required coarse/smoothing deadline inside one already-bounded observer invocation.
    /// </summary>
    public static PlanningDeadline CreateBootstrap(TrajectoryObservationSettings settings,
        CancellationToken cancellationToken) {
        // The timeout seconds here are the same values the translator quotes in its timeout
        // messages; both must use the same setting.
        if(settings == null) throw new ArgumentNullException(nameof(settings));
        return new PlanningDeadline(
            TimeSpan.FromSeconds(settings.BootstrapTimeoutSeconds), cancellationToken);
    }

    /// <summary>
    /// Creates the required first-stage EM deadline inside one already-bounded observer invocation.
    /// </summary>
    public static PlanningDeadline CreateEm(TrajectoryObservationSettings settings,
        CancellationToken cancellationToken) {
        if(settings == null) throw new ArgumentNullException(nameof(settings));
        return new PlanningDeadline(
            TimeSpan.FromSeconds(settings.SolverTimeoutSeconds), cancellationToken);
    }
}
