using VehicleMotionControl.Primitives;
#nullable disable
namespace MultiWheelC.TaskExecution{
/// <summary>Fleet center pose and velocity derived from the leader and its pose within the fleet layout.</summary>
internal static class FleetControlCoordinates{
    /// <summary>Computes the world pose of the fleet center from the leader's world pose.</summary>
    public static Pose2D CenterPose(Pose2D leaderWorld,Pose2D leaderInFleet)
    {
        // Fleet yaw is the leader's world yaw minus its yaw in the fleet. The leader's fleet
        // offset is rotated by that yaw and subtracted. Example: leader in fleet (1, 0, 0) at
        // world (5, 5, 0) gives center (4, 5, 0).
        var yaw=leaderWorld.YawRadians-leaderInFleet.YawRadians;
        var cos=System.Math.Cos(yaw);
        var sin=System.Math.Sin(yaw);
        return new Pose2D(
            leaderWorld.XMeters-cos*leaderInFleet.XMeters+sin*leaderInFleet.YMeters,
            leaderWorld.YMeters-sin*leaderInFleet.XMeters-cos*leaderInFleet.YMeters,
            yaw);
    }

    /// <summary>Computes the fleet center body velocity from the leader's body velocity.</summary>
    public static Twist2D CenterVelocity(Twist2D leaderBody,Pose2D leaderInFleet)
    {
        // Omega is shared across the rigid unit, and omega times the leader-to-center offset is
        // added. Example: a leader at (1, 0) in the fleet turning at 1 rad/s with no linear speed
        // gives a center velocity of (0, -1).
        var cos=System.Math.Cos(leaderInFleet.YawRadians);
        var sin=System.Math.Sin(leaderInFleet.YawRadians);
        var omega=leaderBody.OmegaRadiansPerSecond;
        return new Twist2D(
            cos*leaderBody.VxMetersPerSecond-sin*leaderBody.VyMetersPerSecond+omega*leaderInFleet.YMeters,
            sin*leaderBody.VxMetersPerSecond+cos*leaderBody.VyMetersPerSecond-omega*leaderInFleet.XMeters,
            omega);
    }
}
}
