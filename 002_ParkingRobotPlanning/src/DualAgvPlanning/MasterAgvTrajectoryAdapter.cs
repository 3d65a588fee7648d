using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.DualAgvPlanning;

/// <summary>
/// Restores one virtual-body-frame reference sample to its actual rear-axle master
/// pose and joint-frame world velocity. It never projects or alters any value.
/// </summary>
public static class MasterAgvTrajectoryAdapter
{
    /// <summary>
    /// Adds back the heading offset removed before planning. Position and world velocity pass
    /// through unchanged.
    /// </summary>
    public static MasterAgvTrajectoryPoint RestoreSample(EmTrajectoryPoint reference,
        ClampedAssemblyGeometry geometry, double timeOffset = 0, double pathOffset = 0)
    {
        if (reference is null) throw new ArgumentNullException(nameof(reference));
        if (geometry is null) throw new ArgumentNullException(nameof(geometry));
        // Both offsets must be finite and non-negative.
        if (!NumericGuard.IsFinite(timeOffset) || timeOffset < 0 ||
            !NumericGuard.IsFinite(pathOffset) || pathOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(timeOffset));

        return new MasterAgvTrajectoryPoint(
            CoordinateTransform.WithHeadingOffset(
                new Pose2D(reference.X, reference.Y, reference.Yaw),
                geometry.MasterHeadingOffsetRadians),
            new WorldVelocity2D(reference.VelocityX, reference.VelocityY, reference.YawRate),
            reference, timeOffset, pathOffset);
    }
}
