namespace MultiWheelC.TaskExecution;

/// <summary>
/// Drives planned routes for the Ackermann queue: one vehicle (AckermannVehicleMotionExecutor) or
/// a formed fleet (FleetMotionExecutor).
/// </summary>
public interface IAckermannMotionExecutor
{
    /// <summary>Starts tracking the plan from rest.</summary>
    Task StartAsync(AckermannMotionPlan plan, CancellationToken cancellationToken);

    /// <summary>Hands a continuation plan to the running motion; false when it was not taken.</summary>
    Task<bool> ApplyAsync(AckermannMotionPlan plan, AckermannHandoff handoff, CancellationToken cancellationToken);

    Task<AckermannExecutionState> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Turns on the spot to the heading while at rest.</summary>
    Task AlignAtRestAsync(double targetHeadingRadians, CancellationToken cancellationToken);

    void RequestStop();
}
