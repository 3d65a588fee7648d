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
    Faulted,
    // States of the two-vehicle runtime (FleetRuntime.cs) and its motions.
    Configuring,
    Capturing,
    Established,
    Driving,
    ObservationPaused,
    Blocked,
    Reestablishing,
    Holding,
    Interrupted,
    Stopped
}
