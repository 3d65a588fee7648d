namespace MultiWheelC.Fleet;

/// <summary>Where a fleet session's velocity commands come from. The runtime stores source + 1.</summary>
public enum FleetInputSource
{
    /// <summary>The two-car remote control.</summary>
    Manual,
    /// <summary>The scheduler's planned motion.</summary>
    Automatic
}
