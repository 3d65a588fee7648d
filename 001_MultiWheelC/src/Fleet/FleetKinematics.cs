using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

/// <summary>Maps a rigid fleet twist onto the two vehicles' body twists.</summary>
public static class FleetKinematics
{
    /// <summary>
    /// The twist is given at the fleet origin in the fleet frame. Each vehicle moves as a point of
    /// the rigid fleet (v + ω × r) and the result is rotated into its body frame. Example: ω = 1
    /// rad/s with a vehicle 2 m along +X adds +2 m/s to its fleet-frame Vy.
    /// </summary>
    public static (Twist2D Leader, Twist2D Follower) Decompose(FleetLayout layout, Twist2D fleetTwist)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return (ToBody(layout.LeaderPoseInFleet, fleetTwist), ToBody(layout.FollowerPoseInFleet, fleetTwist));
    }

    private static Twist2D ToBody(Pose2D poseInFleet, Twist2D fleetTwist)
    {
        double omega = fleetTwist.OmegaRadiansPerSecond;
        double vx = fleetTwist.VxMetersPerSecond - omega * poseInFleet.YMeters;
        double vy = fleetTwist.VyMetersPerSecond + omega * poseInFleet.XMeters;
        double cos = Math.Cos(poseInFleet.YawRadians), sin = Math.Sin(poseInFleet.YawRadians);
        return new Twist2D(cos * vx + sin * vy, -sin * vx + cos * vy, omega);
    }
}
