using MDCSToolBox;
using VehicleMotionControl.Primitives;


namespace MultiWheelC.Fleet;
/// <summary>
/// A fleet check to request the current health of a particular vehicle
/// and check if we can successfully communicate with it.
/// </summary>
public sealed record FleetHealthRequest(int SenderVehicleId, int TargetVehicleId);
/// <summary>
/// A reply to a health request, verifying we were able to communicate with
/// the vehicle and it confirming the layout ID we think it is a part of.
/// </summary>
public sealed record FleetHealthReply(int VehicleId, Guid LayoutRecoveryToken);
/// <summary>
/// A request by the Coordinator ('Leader') to the vehicle that should shadow
/// that vehicle's motions ('Follower') that they should move to that location.
/// Note that the shadowing vehicles are 'Leaders' from their own perspective.
/// </summary>
/// <param name="RequestId">Unique ID for the request so the unsolicited messages can be tied to it.</param>
public sealed record FleetLeadershipRequest(int LeaderVehicleId, int FollowerVehicleId, Guid RequestId);
/// <summary>
/// A reply by a vehicle to a leadership request indicating agreement or rejection
/// to move to that pose.
/// </summary>
public sealed record FleetLeadershipReply(int LeaderVehicleId, int FollowerVehicleId, Guid RequestId, bool Accepted);
/// <summary>
/// A simple ack to unsolicited messages. Does not have any information.
/// </summary>
public sealed record FleetAcknowledgement();
/// <summary>
/// A simple rejection to unsolicited messages, primarily used
/// to indicate that data was recieved but it made no sense in context,
/// so the vehicle should recheck its own status or the rejection dialog.
/// </summary>
/// <param name="Reason">A short command or half sentence reason why the request was rejected.</param>
public sealed record FleetRejection(string Reason);

/// <summary>
/// Sent from the coordinator to all vehicles following the setup operation
/// to indicate how the fleet is being arranged and orienting the vehicles
/// to the coordinates system.
/// 
/// Typically the initial pose for all vehicles should be close-ish to these
/// values so that the coordinator can perform manual alignment at this spot.
/// </summary>
public sealed record FleetSetup
{
    /// <summary>
    /// Being required, an initializer that omits any of these poses fails to compile rather than
    /// defaulting.
    /// </summary>
    public required Pose2D LeaderPoseInFleet { get; init; }
    public required Pose2D FollowerPoseInFleet { get; init; }
    /// <summary>
    /// Unlike TargetTwoLegPoseInLeader, this pose is required and so is always present in a
    /// constructed setup.
    /// </summary>
    public required Pose2D TargetTwoLegPoseInFollower { get; init; }
    /// <summary>
    /// From the front-projection of the leader, where the
    /// target two-leg pose should be. Required for some motions
    /// performed with the leader second rather than first.
    /// </summary>
    public Pose2D? TargetTwoLegPoseInLeader { get; init; }

    /// <summary>
    /// The setup message carries no vehicle IDs, so the caller supplies them. Only the two
    /// fleet-frame poses go into the layout; neither target two-leg pose is carried over. Each ID
    /// is paired with the pose of the same role, so swapping the two arguments mislabels the
    /// vehicles.
    /// </summary>
    public FleetLayout ToLayout(int leaderVehicleId, int followerVehicleId)
        => new(leaderVehicleId, LeaderPoseInFleet, followerVehicleId, FollowerPoseInFleet);
}
