/*
 * Immutable record of a two-vehicle formation that pairs each vehicle id with its fleet-frame pose
 * and answers pose lookups by id.
 */
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

/// <summary>
/// The captured two-vehicle formation: each vehicle's body pose in the fleet frame (m, rad).
/// </summary>
public sealed class FleetLayout
{
    public FleetLayout(int leaderVehicleId, Pose2D leaderPoseInFleet, int followerVehicleId, Pose2D followerPoseInFleet)
    {
        // Positive, distinct ids keep the lookup in GetPoseInFleet unambiguous.
        if (leaderVehicleId <= 0 || followerVehicleId <= 0 || leaderVehicleId == followerVehicleId)
            throw new ArgumentException("编队两车车号须为不同的正整数。");
        LeaderVehicleId = leaderVehicleId;
        LeaderPoseInFleet = leaderPoseInFleet;
        FollowerVehicleId = followerVehicleId;
        FollowerPoseInFleet = followerPoseInFleet;
    }

    public int LeaderVehicleId { get; }
    public Pose2D LeaderPoseInFleet { get; }
    public int FollowerVehicleId { get; }
    public Pose2D FollowerPoseInFleet { get; }

    /// <summary>
    /// Any id other than the two members throws instead of returning a default pose.
    /// </summary>
    public Pose2D GetPoseInFleet(int vehicleId) =>
        vehicleId == LeaderVehicleId ? LeaderPoseInFleet
        : vehicleId == FollowerVehicleId ? FollowerPoseInFleet
        : throw new ArgumentOutOfRangeException(nameof(vehicleId), "车号不属于该编队。");
}
