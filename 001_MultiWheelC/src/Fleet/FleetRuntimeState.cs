namespace MultiWheelC.Fleet;

public enum FleetRuntimeState
{
    Idle,
    Preparing,
    Ready,
    Active,
    /// <summary>
    /// Completed appears only at fleet level; the member states have no such value.
    /// </summary>
    Completed,
    Faulted
}
