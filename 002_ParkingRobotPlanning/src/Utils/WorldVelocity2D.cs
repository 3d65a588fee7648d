/*
 * Immutable planar velocity in world axes: linear components in metres per second plus a yaw rate
 * in radians per second.
 */
using System;

namespace ParkingRobot.Planning.Utils;

public readonly struct WorldVelocity2D
{
    /// <summary>
    /// Rejects NaN or infinite components, so every instance holds finite values; the default value
    /// is all zeros.
    /// </summary>
    public WorldVelocity2D(
        double vxMetersPerSecond,
        double vyMetersPerSecond,
        double omegaRadiansPerSecond)
    {
        if (!NumericGuard.IsFinite(vxMetersPerSecond)
            || !NumericGuard.IsFinite(vyMetersPerSecond)
            || !NumericGuard.IsFinite(omegaRadiansPerSecond))
        {
            throw new ArgumentException("World velocity components must be finite.");
        }
        VxMetersPerSecond = vxMetersPerSecond;
        VyMetersPerSecond = vyMetersPerSecond;
        OmegaRadiansPerSecond = omegaRadiansPerSecond;
    }

    public double VxMetersPerSecond { get; }
    public double VyMetersPerSecond { get; }
    public double OmegaRadiansPerSecond { get; }
}
