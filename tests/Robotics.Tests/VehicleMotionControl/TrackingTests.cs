/*
 * Closes the loop around the pose-tracking and bicycle trajectory controllers with a simple
 * kinematic simulator. Each step's twist is fed back as the next measured twist and integrated
 * into the pose with Move, and the tests check that each controller reaches the end of a straight
 * trajectory. The file also checks trajectory projection arithmetic and the controllers' argument
 * and ordering checks.
 */
using VehicleMotionControl.Control.Bicycle;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace Robotics.Tests.VehicleMotionControl;

public class TrackingTests
{
    /// <summary>
    /// Simulation step of 20 ms, shared by the controllers and Move.
    /// </summary>
    private const double Dt = 0.02;

    /// <summary>A straight line along +x, one point every 0.1 m, at 0.3 m/s.</summary>
    private static Trajectory2D Line(double length = 1.0) => new(Enumerable.Range(0, (int)Math.Round(length * 10) + 1)
        .Select(i => new TrajectoryPoint(i * 0.1, new Pose2D(i * 0.1, 0, 0), 0, 0.3)));

    /// <summary>
    /// Rotates the body-frame velocity by the current yaw into world axes and advances the pose by
    /// one Dt, a forward-Euler step.
    /// </summary>
    private static Pose2D Move(Pose2D pose, double vx, double vy, double omega)
    {
        double c = Math.Cos(pose.YawRadians), s = Math.Sin(pose.YawRadians);
        return new Pose2D(pose.XMeters + (c * vx - s * vy) * Dt, pose.YMeters + (s * vx + c * vy) * Dt, pose.YawRadians + omega * Dt);
    }

    [Fact]
    public void PoseTrackingReachesTheGoalFromAnOffsetStart()
    {
        var controller = new PoseTrackingController(0.5, 1.0, 0.5);
        controller.Start(Line());
        // The start is 5 cm to the left of the line and turned 0.1 rad.
        var pose = new Pose2D(0, 0.05, 0.1);
        var twist = Twist2D.Zero;
        // At most 2000 steps, 40 s of simulated time; the loop ends early once the goal is
        // reached.
        for (int i = 0; i < 2000 && !controller.IsGoalReached; i++)
        {
            twist = controller.Compute(pose, twist, true, Dt);
            pose = Move(pose, twist.VxMetersPerSecond, twist.VyMetersPerSecond, twist.OmegaRadiansPerSecond);
        }

        Assert.True(controller.IsGoalReached);
        // The final position must be within 2 cm of the trajectory end at (1, 0).
        Assert.True(double.Hypot(pose.XMeters - 1.0, pose.YMeters) <= 0.02);
        Assert.True(Math.Abs(pose.YawRadians) <= 0.02);
    }

    [Fact]
    public void BicycleTrackingReachesTheGoal()
    {
        const double wheelbase = 0.5;
        var controller = new BicycleTrackingController(wheelbase, 0.6, 0.5, 0.5);
        controller.Start(Line(2.0));
        var pose = new Pose2D(0, 0.03, 0);
        var twist = Twist2D.Zero;
        // The 2 m line gets up to 3000 steps, 60 s of simulated time.
        for (int i = 0; i < 3000 && !controller.IsGoalReached; i++)
        {
            var (speed, steering) = controller.Compute(pose, twist, true, Dt);
            // Front-axle bicycle: the axle rolls along its wheel direction, the body turns at v·sinδ/L.
            twist = new Twist2D(speed * Math.Cos(steering), speed * Math.Sin(steering), speed * Math.Sin(steering) / wheelbase);
            pose = Move(pose, twist.VxMetersPerSecond, twist.VyMetersPerSecond, twist.OmegaRadiansPerSecond);
        }

        Assert.True(controller.IsGoalReached);
        Assert.True(double.Hypot(pose.XMeters - 2.0, pose.YMeters) <= 0.02);
    }

    [Fact]
    public void ProjectionGivesArcLengthAndSignedErrors()
    {
        var projection = TrajectoryProjector.Project(Line(), new Pose2D(0.45, -0.1, 0.2));
        // Projecting (0.45, −0.1) onto the x axis gives arc length 0.45, and 1.0 − 0.45 leaves
        // 0.55 remaining.
        Assert.Equal(0.45, projection.ArcLengthMeters, 9);
        Assert.Equal(0.55, projection.RemainingDistanceMeters, 9);
        Assert.Equal(0.1, projection.DistanceToTrajectoryMeters, 9);
        // The vehicle is right of the path (positive lateral error) and turned 0.2 rad left of it.
        Assert.Equal(0.1, projection.LateralErrorMeters, 9);
        // Both signs match path value minus vehicle value: lateral 0 − (−0.1) = 0.1, heading 0 −
        // 0.2 = −0.2.
        Assert.Equal(-0.2, projection.HeadingErrorRadians, 9);
    }

    [Fact]
    public void ControllersRejectUseBeforeStartAndMalformedTrajectories()
    {
        var controller = new PoseTrackingController(0.5, 1.0, 0.5);
        // Compute before Start must throw rather than track an empty trajectory.
        Assert.Throws<InvalidOperationException>(() => controller.Compute(Pose2D.Identity, Twist2D.Zero, true, Dt));
        controller.Start(Line());
        // A zero time step is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => controller.Compute(Pose2D.Identity, Twist2D.Zero, true, 0));
        // Unlike Line, each point's first value is 0.1 more than its x position; ThrowsAny also
        // passes for any exception type derived from ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => new Trajectory2D(new[]
        {
            new TrajectoryPoint(0.1, Pose2D.Identity, 0, 0.3), new TrajectoryPoint(0.2, new Pose2D(0.1, 0, 0), 0, 0.3),
        }));
    }
}
