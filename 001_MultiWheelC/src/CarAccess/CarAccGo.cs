/*
 * Drives the multi-wheel body in the world frame from a start point to a goal given in
 * millimetres, as a step enumerator. Each true result means keep stepping, and a final false means
 * the goal is reached. Get uses a moving handoff path from PlanHandoff when one exists. Otherwise
 * it brakes through BrakeForReplan, rereads the pose and builds a fresh path with
 * CreateWorldExitTrajectory, then tracks that path with a pose-tracking controller each step. The
 * path holds the body yaw fixed and starts along the rotated entry direction. It blends onto the
 * straight chord and carries speeds limited by curvature and a 0.2 m/s² ramp at both ends.
 */
using System.Diagnostics;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.ControllerIntegration;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.CarAccess;

internal sealed class CarAccGo : MovementDefinition
{
    /// <summary>
    /// Used as the ramp limit in the speed profiles (v² changes by at most 2·0.2·ds between
    /// samples) and as the controller's deceleration argument.
    /// </summary>
    internal const double BrakingDeceleration = 0.2;
    /// <summary>
    /// Equal to π/9; speeds are capped at this value divided by path curvature, so speed times
    /// curvature stays at or below it.
    /// </summary>
    private const double SteeringRate = 0.3490658503988659;
    /// <summary>
    /// Serves as a speed threshold in m/s and, in PlanHandoff, as the handoff segment length in
    /// metres.
    /// </summary>
    private const double SpeedTolerance = 0.01;
    internal const float MinimumMoveMm = 50f;

    public Vector2 Src;
    public Vector2 Dst;
    public double BodyYawRadians;
    /// <summary>
    /// A body-frame direction that is rotated by the body yaw into the world; it decides how the
    /// path starts.
    /// </summary>
    public Vector2 EntryBodyDirection;
    public double HandoffSpeed;
    public bool SoftStart;
    public float MaxSpeed = 0.3f;
    public CarAccessDiagnosticLogger? Diagnostics;

    /// <summary>
    /// Drives in the world frame from Src to Dst. A moving handoff continues on the PlanHandoff
    /// path when SoftStart is set and there is room; otherwise the body is braked to a stop and the
    /// exit is planned from the pose where it stopped. Ends with one false when the goal is reached.
    /// </summary>
    public override IEnumerable<bool> Get()
    {
        var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
            ?? throw new InvalidOperationException("C层尚未初始化。");
        var conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
            ?? throw new InvalidOperationException("C层配置尚未加载。");
        var chassis = pilot.MotionChassis
            ?? throw new InvalidOperationException("底盘尚未初始化。");
        // Captured before any motion so that every later ValidateMotionReset call can detect a
        // reset made during this movement.
        long resetVersion = pilot.MotionResetVersion;
        // Held for the whole enumeration and released in the finally block, which also runs when
        // the caller disposes the enumerator early.
        var lease = MotionOwnershipCoordinator.AcquireSingleOutput(pilot);
        try
        {
            Vector2 src = Src;
            double yaw = BodyYawRadians;
            // A null result here (goal not ahead, no room, or no continuation able to take the
            // speed) falls through to the brake-and-replan branch.
            Trajectory2D trajectory = SoftStart && HandoffSpeed > SpeedTolerance
                ? PlanHandoff(Src, Dst, BodyYawRadians, EntryBodyDirection, HandoffSpeed, MaxSpeed)
                : null;
            if (trajectory == null)
            {
                // If the body is already still, Src and the given yaw are kept; otherwise the path
                // must start where braking ended, so the pose is reread and converted from metres
                // to millimetres.
                if (!RelativeLineGeometry.IsBodyStationary(pilot))
                {
                    foreach (var flag in BrakeForReplan(pilot)) yield return flag;
                    var stopped = DetourPoseReader.Read();
                    src = new Vector2((float)(stopped.XMeters * 1000.0), (float)(stopped.YMeters * 1000.0));
                    yaw = stopped.YawRadians;
                }
                // Stopping short of the goal this closely ends the movement, which also keeps
                // CreateWorldExitTrajectory away from its coincident-endpoint throw.
                if (Vector2.Distance(src, Dst) < MinimumMoveMm)
                {
                    Diagnostics?.Record("CarAccGo", phase: "Arrived", detail: $"len={Vector2.Distance(src, Dst):F1}");
                    yield return false;
                    yield break;
                }
                trajectory = CreateWorldExitTrajectory(src, Dst, yaw, EntryBodyDirection, MaxSpeed);
            }
            Diagnostics?.RecordTrajectory(trajectory, "CarAccGo");
            var painter = UI.GetPainter("CarAccGo", true);
            painter.Clear();
            for (int i = 1; i < trajectory.Count; i++)
            {
                var a = trajectory.Points[i - 1].PoseInWorld;
                var b = trajectory.Points[i].PoseInWorld;
                painter.DrawLine(System.Drawing.Color.Cyan, (float)(a.XMeters * 1000), (float)(a.YMeters * 1000),
                    (float)(b.XMeters * 1000), (float)(b.YMeters * 1000), false, false);
            }

            var options = CarAccessTrackingOptions.Create(conf.CarAccGoalReachMm);
            var controller = new PoseTrackingController(MaxSpeed, 0.2, BrakingDeceleration, options);
            controller.Start(trajectory);
            // terminalClock only starts once the controller reports its terminal approach; calling
            // Start on a running stopwatch leaves it running, so the time accumulates.
            var clock = Stopwatch.StartNew();
            var terminalClock = new Stopwatch();
            while (true)
            {
                pilot.ValidateMotionReset(resetVersion);
                if (!ReferenceEquals(pilot.MotionChassis, chassis))
                    throw new InvalidOperationException("世界系出场期间底盘已重新初始化。");
                double dt = clock.Elapsed.TotalSeconds;
                clock.Restart();
                // A zero-length step gives the controller no time to work with, so no command is
                // sent on that step.
                if (dt <= 0)
                {
                    yield return true;
                    continue;
                }
                pilot.RequireFreshMotorFeedback();
                var actual = new Twist2D(pilot.ActualBodyVx, pilot.ActualBodyVy, pilot.ActualBodyOmega);
                var pose = DetourPoseReader.Read();
                var command = controller.Compute(pose, actual, pilot.ActualBodyVelocityValid, dt);
                if (controller.IsInTerminalApproach) terminalClock.Start();
                CarAccMonitor.CheckTerminal(true, controller.IsGoalReached, terminalClock, 10.0);
                // Once the goal is reached, the last command is not sent to the chassis; the state
                // string records that instead.
                string state = controller.IsGoalReached ? "GoalReached" : chassis.Update(command, dt).ToString();
                Diagnostics?.RecordTracking("CarAccGo", dt, pose, actual, command, controller, trajectory, state);
                if (controller.IsGoalReached)
                {
                    chassis.Stop();
                    Diagnostics?.Record("CarAccGo", phase: "Arrived",
                        detail: $"pose=({pose.XMeters * 1000:F1},{pose.YMeters * 1000:F1});dst=({Dst.X:F1},{Dst.Y:F1})");
                    yield return false;
                    yield break;
                }
                yield return true;
            }
        }
        finally
        {
            chassis.Stop();
            lease.Dispose();
        }
    }

    /// <summary>
    /// Sends a zero twist every step until the pilot reports the body stationary, yielding true per
    /// step; a body that is already still yields nothing.
    /// </summary>
    private static IEnumerable<bool> BrakeForReplan(PilotDefinition pilot)
    {
        var chassis = pilot.MotionChassis
            ?? throw new InvalidOperationException("底盘尚未初始化。");
        long resetVersion = pilot.MotionResetVersion;
        var wall = Stopwatch.StartNew();
        double previousSeconds = 0;
        try
        {
            while (true)
            {
                pilot.ValidateMotionReset(resetVersion);
                if (!ReferenceEquals(pilot.MotionChassis, chassis))
                    throw new InvalidOperationException("世界系交接期间底盘已重新初始化。");
                pilot.RequireFreshMotorFeedback();
                if (RelativeLineGeometry.IsBodyStationary(pilot))
                {
                    break;
                }
                // Step time is the difference between wall-clock readings, so the first update
                // uses the time since braking began; the monitor gets the total elapsed time.
                double elapsedSeconds = wall.Elapsed.TotalSeconds;
                CarAccMonitor.CheckHandoffSettle(elapsedSeconds);
                chassis.Update(Twist2D.Zero, elapsedSeconds - previousSeconds);
                previousSeconds = elapsedSeconds;
                yield return true;
            }
        }
        finally
        {
            chassis.Stop();
        }
    }

    internal static Trajectory2D PlanHandoff(
        Vector2 srcMm,
        Vector2 dstMm,
        double bodyYaw,
        Vector2 entryBodyDirection,
        double actualSpeed,
        double cruiseSpeed)
    {
        // This profile's first speed never exceeds actualSpeed; if it equals it, the path can take
        // the current speed without a straight stretch.
        var profile = CreateWorldExitTrajectory(srcMm, dstMm, bodyYaw, entryBodyDirection, cruiseSpeed, actualSpeed);
        if (actualSpeed <= SpeedTolerance) return profile;
        double yaw = bodyYaw;
        double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
        var forward = new Vector2(
            (float)(entryBodyDirection.X * cos - entryBodyDirection.Y * sin),
            (float)(entryBodyDirection.X * sin + entryBodyDirection.Y * cos));
        float availableMm = Vector2.Dot(dstMm - srcMm, forward);
        // With the goal not ahead along forward, no straight continuation exists.
        if (availableMm <= 0f) return null!;
        if (actualSpeed <= profile.StartPoint.ReferenceSpeedMetersPerSecond) return profile;
        const double deceleration = 0.4;
        // requestedMeters is where sqrt(v² − 0.4·d) reaches zero. For example, v = 0.3 gives 0.225
        // m; with 1000 mm available the room cap of 0.95 m does not bind, and ceil(0.225/0.01)
        // gives 23 segments.
        double requestedMeters = actualSpeed * actualSpeed / deceleration;
        double handoffMeters = Math.Min(requestedMeters, (availableMm - MinimumMoveMm) / 1000f);
        int handoffSegments = (int)Math.Clamp(Math.Ceiling(handoffMeters / SpeedTolerance), 1, 64);
        // Tries stretches one segment longer each time until a continuation can start at the
        // slowed speed. The example's first try is 0.0098 m at about 0.293 m/s; when
        // requestedMeters binds, the last stretch slows to zero and the search ends with null.
        for (int segment = 1; segment <= handoffSegments && handoffMeters > 0; segment++)
        {
            double distance = handoffMeters * segment / handoffSegments;
            var handoffEnd = srcMm + forward * (float)(distance * 1000);
            double handoffSpeed = Math.Sqrt(Math.Max(0, actualSpeed * actualSpeed - deceleration * distance));
            if (handoffSpeed <= SpeedTolerance) break;
            var continuation = CreateWorldExitTrajectory(
                handoffEnd, dstMm, bodyYaw, entryBodyDirection, handoffSpeed);
            if (continuation.StartPoint.ReferenceSpeedMetersPerSecond < handoffSpeed - 1e-9) continue;
            var points = new List<TrajectoryPoint>(segment + continuation.Count);
            // Straight points stop short of the stretch end, spaced handoffMeters/handoffSegments
            // apart at fixed yaw; the continuation supplies the end point, with arc lengths
            // shifted by distance.
            for (int index = 0; index < segment; index++)
            {
                double arc = distance * index / segment;
                var position = srcMm + forward * (float)(arc * 1000);
                double speed = Math.Sqrt(actualSpeed * actualSpeed - deceleration * arc);
                points.Add(new TrajectoryPoint(arc,
                    new Pose2D(position.X / 1000d, position.Y / 1000d, yaw), 0, speed));
            }
            foreach (var point in continuation.Points)
            {
                points.Add(new TrajectoryPoint(distance + point.ArcLengthMeters, point.PoseInWorld,
                    point.CurvaturePerMeter, point.ReferenceSpeedMetersPerSecond));
            }
            return new Trajectory2D(points);
        }
        return null!;
    }

    internal static Trajectory2D CreateWorldExitTrajectory(
        Vector2 srcMm,
        Vector2 dstMm,
        double bodyYaw,
        Vector2 entryBodyDirection,
        double referenceSpeedMetersPerSecond,
        double? initialSpeedLimit = null)
    {
        if (!float.IsFinite(srcMm.X) || !float.IsFinite(srcMm.Y)
            || !float.IsFinite(dstMm.X) || !float.IsFinite(dstMm.Y))
        {
            throw new ArgumentOutOfRangeException(nameof(srcMm), "轨迹端点必须是有限数值。");
        }
        if (!double.IsFinite(bodyYaw))
            throw new ArgumentOutOfRangeException(nameof(bodyYaw));
        if (!double.IsFinite(referenceSpeedMetersPerSecond)
            || referenceSpeedMetersPerSecond < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(referenceSpeedMetersPerSecond));
        }
        double sx = (dstMm.X - srcMm.X) / 1000d, sy = (dstMm.Y - srcMm.Y) / 1000d;
        double chord = Math.Sqrt(sx * sx + sy * sy);
        if (chord < 1e-6)
            throw new InvalidOperationException("直线轨迹起终点重合，无法跟踪。");
        double cos = Math.Cos(bodyYaw), sin = Math.Sin(bodyYaw);
        double bx = entryBodyDirection.X * cos - entryBodyDirection.Y * sin;
        double by = entryBodyDirection.X * sin + entryBodyDirection.Y * cos;
        // Only an entry direction with a positive component toward the goal bends the start;
        // otherwise tx and ty are zero and the path is the straight chord.
        bool enterWithCarFront = bx * sx + by * sy > 0;
        const double tangent = 0.6;
        double length = Math.Min(chord, tangent);
        // Since blend = 3(1−p)²p has slope 3 at p = 0, the initial tangent equals chord times the
        // entry direction; the offset fades out at p = 1, after min(chord, 0.6) m.
        double tx = enterWithCarFront ? (bx - sx / chord) * length / 3 : 0;
        double ty = enterWithCarFront ? (by - sy / chord) * length / 3 : 0;
        // About 0.02 m per segment, clamped to 10..256: a 1 m chord gives 50 segments.
        int segments = (int)Math.Clamp(Math.Ceiling(chord / 0.02), 10, 256);
        var pts = new TrajectoryPoint[segments + 1];
        var arc = new double[pts.Length];
        var poses = new Pose2D[pts.Length];
        var speeds = new double[pts.Length];
        double distance = 0;
        double prevX = 0;
        double prevY = 0;
        for (int i = 0; i <= segments; i++)
        {
            double u = (double)i / segments;
            double p = Math.Min(u * chord / length, 1);
            double blend = 3 * (1 - p) * (1 - p) * p;
            double x = sx * u + blend * tx;
            double y = sy * u + blend * ty;
            distance += Math.Sqrt((x - prevX) * (x - prevX) + (y - prevY) * (y - prevY));
            prevX = x;
            prevY = y;
            poses[i] = new Pose2D(srcMm.X / 1000d + x, srcMm.Y / 1000d + y, bodyYaw);
            arc[i] = distance;
            // These are the first and second derivatives of blend with respect to chord distance
            // (dp/ds = 1/length), giving κ = |v × a| / |v|³ with a = curv·(tx, ty).
            double second = p < 1 ? 3 * (1 - p) * (1 - 3 * p) / length : 0;
            double curv = p < 1 ? (18 * p - 12) / (length * length) : 0;
            double vx = sx / chord + second * tx;
            double vy = sy / chord + second * ty;
            double p3 = Math.Pow(vx * vx + vy * vy, 1.5);
            double kappa = Math.Abs((vx * ty - vy * tx) * curv) / p3;
            speeds[i] = kappa > 1e-6
                ? Math.Min(referenceSpeedMetersPerSecond, SteeringRate / kappa)
                : referenceSpeedMetersPerSecond;
        }
        // Backward pass so each point can still stop at the goal; with a 0.3 m/s reference, full
        // speed holds until 0.225 m before the end.
        speeds[^1] = 0;
        for (int i = segments - 1; i >= 0; i--)
        {
            double ds = arc[i + 1] - arc[i];
            speeds[i] = Math.Min(speeds[i], Math.Sqrt(speeds[i + 1] * speeds[i + 1]
                + 2 * BrakingDeceleration * ds));
        }
        // Without a limit, the first point keeps its capped speed, so a path can start at the full
        // reference speed.
        if (initialSpeedLimit is { } entrySpeed) speeds[0] = Math.Min(speeds[0], entrySpeed);
        for (int i = 1; i <= segments; i++)
        {
            double ds = arc[i] - arc[i - 1];
            speeds[i] = Math.Min(speeds[i],
                Math.Sqrt(speeds[i - 1] * speeds[i - 1] + 2 * BrakingDeceleration * ds));
        }
        for (int i = 0; i <= segments; i++)
            pts[i] = new TrajectoryPoint(arc[i], poses[i], 0, speeds[i]);
        return new Trajectory2D(pts);
    }
}
