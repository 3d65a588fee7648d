// Example for 005: a four-module vehicle follows a quarter circle. PoseTrackingController turns the
// pose into a body twist, MultiSteerSetpointGenerator into module angles and speeds; the modules
// are modelled as reaching their targets each cycle, and the pose is integrated from their
// forward kinematics. Prints the final pose error.
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Chassis.Wheels;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

const double dt = 0.02;
const double radius = 1.0;
// Samples are taken every 0.05 m. Only i = 32 (1.6 m) is clamped, to π/2 ≈ 1.571 m, so the arc
// ends at (1, 1) facing π/2.
var trajectory = new Trajectory2D(Enumerable.Range(0, 33).Select(i =>
{
    double s = Math.Min(i * 0.05, Math.PI / 2 * radius);
    double heading = s / radius;
    return new TrajectoryPoint(s, new Pose2D(radius * Math.Sin(heading), radius * (1 - Math.Cos(heading)), heading), 1 / radius, 0.3);
}));

// The modules sit at x ±0.5 m and y ±0.3 m, and each id matches its quadrant (Y > 0 left, X > 0
// front).
var layout = new MultiSteerLayout(new[] { ("LF", 0.5, 0.3), ("LR", -0.5, 0.3), ("RF", 0.5, -0.3), ("RR", -0.5, -0.3) }
    .Select(w => new DiffSteerWheel(w.Item1, new Point2D(w.Item2, w.Item3), 1.0, -1.75, 1.75, 0.4, 1.5)));
var generator = new MultiSteerSetpointGenerator(layout, 0.5, 0.5);
var forwardKinematics = new MultiSteerForwardKinematics(layout);
var controller = new PoseTrackingController(0.5, 1.0, 0.5);
controller.Start(trajectory);

// The start is offset 5 cm to the left of the path's first point, so the controller begins with an
// error to correct.
var pose = new Pose2D(0.0, 0.05, 0.0);
// Every module starts at angle 0 and speed 0, and is replaced each cycle by the generator's
// output.
var modules = new (double AngleRadians, double SpeedMetersPerSecond)[layout.Wheels.Count];
var actual = Twist2D.Zero;
int cycle = 0;
// The cycle cap bounds the run at 3000 × 0.02 s = 60 s if the goal is never reached.
for (; cycle < 3000 && !controller.IsGoalReached; cycle++)
{
    Twist2D command = controller.Compute(pose, actual, true, dt);
    var setpoint = generator.Compute(command, modules, dt);
    if (setpoint.Status == MultiSteerSetpointStatus.Unreachable) throw new InvalidOperationException("unreachable");
    modules = setpoint.States;
    actual = forwardKinematics.Compute(modules);
    // The body-frame twist is rotated into the world by the current yaw, then integrated with one
    // Euler step of dt.
    double c = Math.Cos(pose.YawRadians), s = Math.Sin(pose.YawRadians);
    pose = new Pose2D(
        pose.XMeters + (c * actual.VxMetersPerSecond - s * actual.VyMetersPerSecond) * dt,
        pose.YMeters + (s * actual.VxMetersPerSecond + c * actual.VyMetersPerSecond) * dt,
        pose.YawRadians + actual.OmegaRadiansPerSecond * dt);
}

Pose2D goal = trajectory.EndPoint.PoseInWorld;
// The printed time is cycles × dt, which is the simulated time and not wall-clock time.
Console.WriteLine($"goal reached: {controller.IsGoalReached} after {cycle * dt:F2} s");
Console.WriteLine($"final pose: x={pose.XMeters:F4} m, y={pose.YMeters:F4} m, yaw={pose.YawRadians:F4} rad");
Console.WriteLine($"pose error: {Math.Sqrt(Math.Pow(pose.XMeters - goal.XMeters, 2) + Math.Pow(pose.YMeters - goal.YMeters, 2)):F4} m, {pose.YawRadians - goal.YawRadians:F4} rad");
