/*
 * Builds and shows a test scene for driving under a car. UnderCarScenarioInput validates a lateral
 * offset and a steering angle. From a start pose it computes a goal 4 m ahead with the sideways
 * offset, and places two tire rectangles across the front track at that goal. UnderCarScenario
 * turns the tires into observation obstacles, makes the bootstrap planning job with its own goal
 * tolerances, and rejects a published trajectory whose end misses the goal by more than 20 mm or
 * 1°. UnderCarPresentation draws the scene and the planning world on two painters, under one lock,
 * until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FundamentalLib.Optimizer;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Preparation;
using MultiWheelC.Experiments.TrajectoryPlanning.Observation;

namespace MultiWheelC.Experiments.TrajectoryPlanning.UnderCar;

/// <summary>
/// Both values must be finite and steering must lie within ±40°; the lateral offset has no bound.
/// </summary>
public sealed class UnderCarScenarioInput
{
    public UnderCarScenarioInput(double lateralOffsetMeters, double wheelSteeringDegrees)
    {
        EnsureFinite(lateralOffsetMeters, nameof(lateralOffsetMeters));
        EnsureFinite(wheelSteeringDegrees, nameof(wheelSteeringDegrees));
        if (Math.Abs(wheelSteeringDegrees) > 40.0)
            throw new ArgumentOutOfRangeException(nameof(wheelSteeringDegrees), "前轮摆角必须在 -40° 到 +40° 之间。");

        LateralOffsetMeters = lateralOffsetMeters;
        WheelSteeringDegrees = wheelSteeringDegrees;
    }

    public double LateralOffsetMeters { get; }
    public double WheelSteeringDegrees { get; }

    /// <summary>
    /// Worked example: start (0,0,0), offset 0.5 m and steering 10° give goal (4, -0.5) m with
    /// heading about 0.1745 rad. halfTrack is 0.775, so the left tire sits at (4000, 275) mm and
    /// the right at (4000, -1275) mm. Poses stay in meters while the obstacles are in millimeters.
    /// </summary>
    public UnderCarScenario CreateScene(Pose2D start)
    {
        if (start == null) throw new ArgumentNullException(nameof(start));
        EnsureFinite(start.X, nameof(start));
        EnsureFinite(start.Y, nameof(start));
        EnsureFinite(start.Heading, nameof(start));

        const double longitudinalMeters = 4.0;
        const double frontTrackMeters = 1.550;
        const double tireLengthMeters = 0.650;
        const double tireWidthMeters = 0.235;

        // Atan2 of sin and cos wraps any heading into [-π, π]; for example, 3π/2 becomes -π/2.
        var startHeading = Math.Atan2(Math.Sin(start.Heading), Math.Cos(start.Heading));
        var ux = Math.Cos(startHeading);
        var uy = Math.Sin(startHeading);
        var goalX = start.X + longitudinalMeters * ux + LateralOffsetMeters * uy;
        var goalY = start.Y + longitudinalMeters * uy - LateralOffsetMeters * ux;
        var goalHeading = startHeading + WheelSteeringDegrees * Math.PI / 180.0;
        goalHeading = Math.Atan2(Math.Sin(goalHeading), Math.Cos(goalHeading));
        // The tires are spread along the normal of the start heading, not the goal heading, but
        // each rectangle is rotated by the goal heading.
        var halfTrack = frontTrackMeters / 2.0;
        var left = new OrientedRectangleObstacle(
            (goalX - halfTrack * uy) * 1000.0,
            (goalY + halfTrack * ux) * 1000.0,
            tireLengthMeters * 1000.0,
            tireWidthMeters * 1000.0,
            goalHeading);
        // Reuses the left tire's size so both tires match.
        var right = new OrientedRectangleObstacle(
            (goalX + halfTrack * uy) * 1000.0,
            (goalY - halfTrack * ux) * 1000.0,
            left.LengthMm,
            left.WidthMm,
            goalHeading);
        return new UnderCarScenario(this, start, new Pose2D(goalX, goalY, goalHeading), left, right);
    }

    private static void EnsureFinite(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(name, "输入必须是有限数值。");
    }
}

public sealed class UnderCarScenario
{
    /// <summary>
    /// These 20 mm and 1° tolerances are shared by the planning job and the final check in
    /// ValidatePublishedTrajectory.
    /// </summary>
    public const double GoalPositionToleranceMeters = 0.020;
    public const double GoalHeadingToleranceRadians = 1.0 * Math.PI / 180.0;
    public const double LongitudinalDistanceMeters = 4.0;
    public const double FrontTrackMeters = 1.550;
    public const double TireLengthMeters = 0.650;
    public const double TireWidthMeters = 0.235;

    internal UnderCarScenario(
        UnderCarScenarioInput input,
        Pose2D start,
        Pose2D goal,
        OrientedRectangleObstacle left,
        OrientedRectangleObstacle right)
    {
        Input = input;
        Start = start;
        Goal = goal;
        LeftTire = left;
        RightTire = right;
        // Built once as a read-only list of the two tires.
        Obstacles = Array.AsReadOnly(new[]
        {
            TrajectoryObservationObstacle.OrientedRectangle(left),
            TrajectoryObservationObstacle.OrientedRectangle(right)
        });
    }

    public UnderCarScenarioInput Input { get; }
    public Pose2D Start { get; }
    public Pose2D Goal { get; }
    public OrientedRectangleObstacle LeftTire { get; }
    public OrientedRectangleObstacle RightTire { get; }
    public IReadOnlyList<TrajectoryObservationObstacle> Obstacles { get; }

    /// <summary>
    /// Timeout and tolerances are set after the factory builds the job, so they replace whatever
    /// the factory put there.
    /// </summary>
    public CoarsePathPlanningJob CreateBootstrapJob(TrajectoryObservationSettings settings, long obstacleVersion)
    {
        var job = TrajectoryObservationSetupFactory.CreateBootstrapJob(Start, Goal, settings, Obstacles, obstacleVersion);
        job.Configuration.SearchTimeout = TimeSpan.FromSeconds(settings.BootstrapTimeoutSeconds);
        job.Configuration.GoalPositionToleranceMeters = GoalPositionToleranceMeters;
        job.Configuration.GoalHeadingToleranceRadians = GoalHeadingToleranceRadians;
        return job;
    }

    /// <summary>
    /// Throws for a null or empty trajectory, or one that does not end at the goal. It then
    /// compares the last point with the goal: distance in meters and wrapped heading error, with
    /// 1e-8 slack for rounding. The negated comparisons also reject NaN. For example, an end 15 mm
    /// off at 0.5° passes; an end 1.2° off throws.
    /// </summary>
    public void ValidatePublishedTrajectory(EmTrajectory trajectory)
    {
        if (trajectory == null || trajectory.Points.Count == 0 || trajectory.Metadata.TerminalType != EmTerminalType.Goal)
            throw new InvalidOperationException("钻车轨迹必须以目标停车结束。");

        var final = trajectory.Points[trajectory.Points.Count - 1];
        var dx = final.X - Goal.X;
        var dy = final.Y - Goal.Y;
        var position = Math.Sqrt(dx * dx + dy * dy);
        var heading = Math.Abs(Math.Atan2(Math.Sin(final.Yaw - Goal.Heading), Math.Cos(final.Yaw - Goal.Heading)));
        if (!(position <= GoalPositionToleranceMeters + 1e-8) || !(heading <= GoalHeadingToleranceRadians + 1e-8))
            throw new InvalidOperationException("钻车规划端点未满足前轮中央 20 mm / 1° 的验收范围，未启动底盘。");
    }
}

internal sealed class UnderCarPresentation : IDisposable
{
    private readonly UnderCarScenario scene;
    private readonly Action<string> report;
    private readonly ClumsyCore.DTools.Painter geometry;
    private readonly TrajectoryObservationPresentation world;
    /// <summary>
    /// Draw and Dispose both take this lock, so nothing is drawn after the painters have been
    /// cleared.
    /// </summary>
    private readonly object sync = new();
    private bool disposed;

    internal UnderCarPresentation(long sessionId, UnderCarScenario scene, Action<string> report)
    {
        this.scene = scene;
        this.report = report;
        // The invariant-culture session id gives each session its own painter names.
        var session = "UnderCar." + sessionId.ToString(CultureInfo.InvariantCulture);
        geometry = ClumsyCore.UI.GetPainter(session + ".Scene", true);
        world = new TrajectoryObservationPresentation(session + ".World");
    }

    /// <summary>
    /// Drawing errors are reported, not thrown. The planning world is drawn only when a bootstrap
    /// result exists.
    /// </summary>
    internal void Draw(PlanningBootstrapResult bootstrap, EmTrajectory? trajectory, VehicleMotionState state, string status)
    {
        lock (sync)
        {
            if (disposed) return;
            try
            {
                DrawScene(status);
                if (bootstrap != null)
                    world.DrawWorld(bootstrap, new TrajectoryObservationObservation(DateTimeOffset.UtcNow, state, trajectory, null, null, null), null, status);
            }
            catch (Exception ex)
            {
                Report("C 层绘制失败：" + ex.Message);
            }
        }
    }

    /// <summary>
    /// A null control cycle is ignored. Feedback pose and forward speed become a motion state
    /// stamped with the current time and the next shared sequence number.
    /// </summary>
    internal void ObserveControlCycle(PlanningBootstrapResult bootstrap, EmTrajectory trajectory, MultiWheelC.TaskExecution.VehicleControlCycle? control)
    {
        if (control == null) return;
        var feedback = control.Feedback;
        var state = new VehicleMotionState(
            new Pose2D(feedback.Pose.XMeters, feedback.Pose.YMeters, feedback.Pose.YawRadians),
            feedback.Velocity.VxMetersPerSecond,
            null,
            DateTimeOffset.UtcNow,
            EmClosedLoopVisualizationSession.NextStateSequence());
        Draw(bootstrap, trajectory, state, "钻车测试：执行冻结轨迹");
    }

    /// <summary>
    /// Everything is drawn in millimeters. The guide path runs from the start, 4 m along the start
    /// heading, then on to the goal.
    /// </summary>
    private void DrawScene(string status)
    {
        geometry.Clear();
        DrawTire(scene.LeftTire, "左前轮");
        DrawTire(scene.RightTire, "右前轮");
        var startXmm = scene.Start.X * 1000.0;
        var startYmm = scene.Start.Y * 1000.0;
        var goalXmm = scene.Goal.X * 1000.0;
        var goalYmm = scene.Goal.Y * 1000.0;
        var midX = startXmm + 4000.0 * Math.Cos(scene.Start.Heading);
        var midY = startYmm + 4000.0 * Math.Sin(scene.Start.Heading);
        Line(System.Drawing.Color.SlateGray, startXmm, startYmm, midX, midY);
        Line(System.Drawing.Color.SlateGray, midX, midY, goalXmm, goalYmm);
        Text(System.Drawing.Color.LightGray, "纵向 4 m", (startXmm + midX) / 2.0 + 100, (startYmm + midY) / 2.0);
        Text(System.Drawing.Color.LightGray, "AGV 横偏 " + F(scene.Input.LateralOffsetMeters) + " m（左正）", (midX + goalXmm) / 2.0 + 100, (midY + goalYmm) / 2.0 - 200);
        geometry.DrawCircle(System.Drawing.Color.Orange, (float)goalXmm, (float)goalYmm, 60f, 100);
        // A 500 mm arrow shows the goal heading.
        geometry.DrawLine(System.Drawing.Color.Orange, (float)goalXmm, (float)goalYmm, (float)(goalXmm + 500 * Math.Cos(scene.Goal.Heading)), (float)(goalYmm + 500 * Math.Sin(scene.Goal.Heading)), false, true, 2, false);
        Text(System.Drawing.Color.Orange, "前轮中央 / 终点 yaw=" + F(scene.Goal.Heading * 180.0 / Math.PI) + "°", goalXmm + 100, goalYmm + 250);
        geometry.DrawCircle(System.Drawing.Color.LimeGreen, (float)startXmm, (float)startYmm, 60f, 100);
        Text(System.Drawing.Color.LimeGreen, "AGV 起点 yaw=" + F(scene.Start.Heading * 180.0 / Math.PI) + "°", startXmm + 100, startYmm - 180);
        // The title and status lines sit 500 and 750 mm above the highest of the tire tops and the
        // start, aligned with the leftmost of the tire edges and the start.
        var top = Math.Max(Math.Max(scene.LeftTire.CenterY + scene.LeftTire.HalfExtentY, scene.RightTire.CenterY + scene.RightTire.HalfExtentY), startYmm);
        var left = Math.Min(Math.Min(scene.LeftTire.CenterX - scene.LeftTire.HalfExtentX, scene.RightTire.CenterX - scene.RightTire.HalfExtentX), startXmm);
        Text(System.Drawing.Color.White, "钻车测试 | 摆角 " + F(scene.Input.WheelSteeringDegrees) + "° | 目标 (" + F(scene.Goal.X) + ", " + F(scene.Goal.Y) + ") m", left, top + 500);
        Text(System.Drawing.Color.LightYellow, status, left, top + 750);
    }

    private void DrawTire(OrientedRectangleObstacle tire, string label)
    {
        var ux = Math.Cos(tire.HeadingRadians);
        var uy = Math.Sin(tire.HeadingRadians);
        var dx = tire.LengthMm / 2.0;
        var dy = tire.WidthMm / 2.0;
        // Corners of the tire in its own frame, taken in order around the rectangle.
        double[] px = { dx, dx, -dx, -dx };
        double[] py = { dy, -dy, -dy, dy };
        for (var i = 0; i < 4; i++)
        {
            // j wraps back to 0, so the fourth edge closes the outline.
            var j = (i + 1) % 4;
            // Each local corner is rotated by the tire heading and shifted to the tire center.
            Line(System.Drawing.Color.Gold, tire.CenterX + px[i] * ux - py[i] * uy, tire.CenterY + px[i] * uy + py[i] * ux,
                tire.CenterX + px[j] * ux - py[j] * uy, tire.CenterY + px[j] * uy + py[j] * ux);
        }
        Text(System.Drawing.Color.Gold, label, tire.CenterX + tire.HalfExtentX + 80, tire.CenterY);
    }

    private void Line(System.Drawing.Color color, double x1, double y1, double x2, double y2)
        => geometry.DrawLine(color, (float)x1, (float)y1, (float)x2, (float)y2, false, false, 2, false);

    private void Text(System.Drawing.Color color, string text, double x, double y)
        => geometry.DrawText(color, text, (float)x, (float)y);

    /// <summary>
    /// Two decimals in the invariant culture; for example, 0.5 becomes "0.50".
    /// </summary>
    private static string F(double value) => value.ToString("F2", CultureInfo.InvariantCulture);

    private void Report(string text)
    {
        // Errors from the callback are swallowed, so reporting can never throw out of Draw or
        // Dispose.
        try { report?.Invoke(text); } catch { }
    }

    /// <summary>
    /// Repeat calls do nothing. Each painter is cleared in its own try, so one failure does not
    /// skip the other.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            try { geometry.Clear(); } catch (Exception ex) { Report("清理场景失败：" + ex.Message); }
            try { world.ClearAll(); } catch (Exception ex) { Report("清理轨迹失败：" + ex.Message); }
        }
    }
}
