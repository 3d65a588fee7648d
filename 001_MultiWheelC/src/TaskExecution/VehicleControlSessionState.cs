namespace MultiWheelC.TaskExecution;

/// <summary>
/// Lifecycle of a vehicle control session. Completed, ToleranceUnmet and StoppedDeadline all end
/// with the vehicle stopped at the end of the reference.
/// </summary>
public enum VehicleControlSessionState
{
    Created,
    Running,
    Completed,
    /// <summary>Stopped at the end, outside the finish tolerance.</summary>
    ToleranceUnmet,
    /// <summary>Stopped at the end because the time budget ran out.</summary>
    StoppedDeadline,
    Cancelled,
    Faulted
}
