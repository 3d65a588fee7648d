/*
 * Binds a formation layout to the leader's and follower's capabilities and checks that the vehicle
 * ids match their roles.
 */
using MultiWheelC.Fleet;

namespace MultiWheelC.TaskExecution;

/// <summary>The layout and both vehicles' capabilities, frozen together for one FleetGo.</summary>
public sealed class FleetMotionCapabilitiesSnapshot
{
    public FleetMotionCapabilitiesSnapshot(FleetLayout layout, FleetMotionCapabilities leader, FleetMotionCapabilities follower)
    {
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        Leader = leader ?? throw new ArgumentNullException(nameof(leader));
        Follower = follower ?? throw new ArgumentNullException(nameof(follower));
        // The capabilities passed as leader must carry the layout's leader id, and those passed as
        // follower the follower id; swapped or foreign capabilities throw.
        if (leader.VehicleId != layout.LeaderVehicleId || follower.VehicleId != layout.FollowerVehicleId)
            throw new ArgumentException("能力车号与编队布局不一致。");
    }

    public FleetLayout Layout { get; }
    public FleetMotionCapabilities Leader { get; }
    public FleetMotionCapabilities Follower { get; }
}
