/*
 * Runs a fleet straight-line tracking test from the leader. It reads a speed and checks that the
 * fleet runtime and layout exist and that this car is the leader. From the leader pose it derives
 * the fleet-frame pose, builds a 3 m line from that pose and runs a
 * FleetTrajectoryTrackingMovement in a DriveTask. Subclasses supply only the leader-pose source.
 * One static lock and task slot serialise runs and let TestStop reach the task.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Fleet;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC;

/// <summary>车队轨迹跟踪基类：从当前车队位姿沿朝向走3m直线，0.3m步长，两端速度为0。</summary>
public abstract class FleetTrajectoryTrackingTestBase : MovementTest
{
    /// <summary>
    /// The lock and slots are static, so both leader-pose variants share one run at a time.
    /// </summary>
    private static readonly object TaskLock = new();
    private const double LineLengthMeters = 3.0;
    private static FleetTrajectoryTrackingTestBase? _activeTest;
    private static DriveTask? _task;
    /// <summary>
    /// Set by TestStop and never cleared here; it is passed to TryBeginTest on later starts of this
    /// instance.
    /// </summary>
    private bool _stopRequested;

    protected abstract Func<Pose2D> CreateLeaderPoseReader();

    public sealed override void Test() => MotionDiagnosticLogger.RunTest(GetType().Name, RunTest);

    private void RunTest(MotionDiagnosticLogger diagnostics)
    {
        lock (TaskLock)
        {
            if (!diagnostics.TryBeginTest(_stopRequested, _activeTest is not null))
                return;
            _activeTest = this;
        }
        DriveTask? task = null;
        try
        {
            string text = diagnostics.ReadInput("车队3m直线参考速度（0–1m/s，0不启动）", "0.2");
            // The speed must be a finite value from 0 to 1 m/s in invariant-culture format, and 0
            // cancels without starting.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double speedMps) ||
                !double.IsFinite(speedMps) || speedMps < 0.0 || speedMps > 1.0)
            {
                diagnostics.NotStarted("输入无效：速度须在0到1m/s之间");
                UI.ShowMessage("请输入0到1之间的速度，单位m/s。");
                return;
            }
            if (speedMps == 0.0)
            {
                diagnostics.NotStarted("输入为0，已取消");
                return;
            }
            lock (TaskLock)
            {
                // The stop check, the fleet checks and task creation all happen under one lock, so
                // a concurrent TestStop either cancels the start or finds the task in the slot.
                if (_stopRequested)
                {
                    diagnostics.NotStarted("已取消");
                    return;
                }
                PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                FleetRuntime fleet = pilot?.Fleet ??
                    throw new InvalidOperationException("请先在两台车启动Fleet循环。");
                FleetLayout layout = fleet.Layout ?? throw new InvalidOperationException("请先建立双车布局。");
                if (pilot!.CarNum != layout.LeaderVehicleId)
                    throw new InvalidOperationException("请在主车启动轨迹实验。");
                // Called before the pose reader is created, which for the odometry variant
                // captures the wheel start positions.
                pilot.RequireFreshMotorFeedback();
                Func<Pose2D> readLeaderPose = CreateLeaderPoseReader();
                // The inverse of the leader pose in the fleet frame is the fleet pose in the
                // leader frame. Composing it onto each leader reading gives the fleet pose in the
                // leader's reference frame.
                Pose2D fleetInLeader = FrameTransform2D.InversePose(layout.LeaderPoseInFleet);
                Func<Pose2D> readFleetPose = () => FrameTransform2D.ComposePose(readLeaderPose(), fleetInLeader);
                // The line starts at the fleet pose read once here, along its current heading.
                Trajectory2D trajectory = CreateStraightTrajectory(readFleetPose(), speedMps);
                var movement = new FleetTrajectoryTrackingMovement(trajectory, readFleetPose, speedMps)
                {
                    Diagnostics = diagnostics,
                    TimeoutSeconds = Math.Max(60.0, 9.0 / speedMps + 10.0)
                };
                task = _task = new DriveTask(diagnostics.Track(movement.Get()), "FleetTrajectoryTracking");
            }
            task.Wait();
        }
        finally
        {
            lock (TaskLock)
            {
                // If the task has not left the running list within 5 s, this throws before
                // clearing the slots, so new starts stay refused.
                if (task is not null && !SpinWait.SpinUntil(() => !DriveTask.GetRunningTasks().Contains(task), TimeSpan.FromSeconds(5)))
                    throw new InvalidOperationException("车队跟踪任务尚未退出，不能重复启动。");
                _task = null;
                _activeTest = null;
            }
        }
        // Checked after the slots are released; a stopped_reason of -1 is treated as failure.
        if (task?.stopped_reason == -1)
            throw new InvalidOperationException("车队轨迹测试失败，请查看DriveTask日志中的具体原因。");
    }

    public sealed override void TestStop()
    {
        lock (TaskLock)
        {
            _stopRequested = true;
            if (_activeTest is not null) _activeTest._stopRequested = true;
            _task?.Stop();
        }
    }

    /// <summary>
    /// Produces 11 points spaced 0.3 m over 3 m, with speed 0 at the first and last point and the
    /// given speed between them.
    /// </summary>
    private static Trajectory2D CreateStraightTrajectory(Pose2D start, double speed)
    {
        var points = new TrajectoryPoint[11];
        for (int i = 0; i <= 10; i++)
        {
            double distance = LineLengthMeters * i / 10.0;
            points[i] = new TrajectoryPoint(
                distance,
                new Pose2D(start.XMeters + distance * Math.Cos(start.YawRadians),
                           start.YMeters + distance * Math.Sin(start.YawRadians),
                           start.YawRadians),
                0.0,
                i is 0 or 10 ? 0.0 : speed);
        }
        return new Trajectory2D(points);
    }
}
