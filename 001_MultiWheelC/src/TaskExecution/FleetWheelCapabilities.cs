/*
 * Immutable per-module values for FleetGo planning, stored exactly as given.
 */
namespace MultiWheelC.TaskExecution;

/// <summary>One differential steering module as FleetGo planning sees it (m, m/s, rad).</summary>
public sealed class FleetWheelCapabilities
{
    /// <summary>
    /// No checks are made here: a null id, non-finite numbers or a minimum steering angle above the
    /// maximum are all kept as passed.
    /// </summary>
    public FleetWheelCapabilities(string id, double xMeters, double yMeters, double wheelSpacingMeters,
        double maximumSpeedMetersPerSecond, double maximumDriveWheelSpeedMetersPerSecond,
        double minimumSteeringAngleRadians, double maximumSteeringAngleRadians)
    {
        Id = id;
        XMeters = xMeters;
        YMeters = yMeters;
        WheelSpacingMeters = wheelSpacingMeters;
        MaximumSpeedMetersPerSecond = maximumSpeedMetersPerSecond;
        MaximumDriveWheelSpeedMetersPerSecond = maximumDriveWheelSpeedMetersPerSecond;
        MinimumSteeringAngleRadians = minimumSteeringAngleRadians;
        MaximumSteeringAngleRadians = maximumSteeringAngleRadians;
    }

    public string Id { get; }
    public double XMeters { get; }
    public double YMeters { get; }
    public double WheelSpacingMeters { get; }
    public double MaximumSpeedMetersPerSecond { get; }
    public double MaximumDriveWheelSpeedMetersPerSecond { get; }
    public double MinimumSteeringAngleRadians { get; }
    public double MaximumSteeringAngleRadians { get; }
}
