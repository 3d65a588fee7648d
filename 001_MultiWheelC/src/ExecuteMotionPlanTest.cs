/*
 * Runs a three-step drive for one vehicle: a 1 m line, a 90° left turn in place, then a second 1 m
 * line. Every pose comes from DetourPoseReader.Read. RunTest checks the speed input, builds both
 * lines from the start pose, and runs an ExecuteMotionPlan inside a DriveTask, waiting for it to
 * finish. In the update variant, RunExample watches the third step between ticks. Once the vehicle
 * is between 0.2 m and 0.5 m along that line, it swaps in a replacement reference exactly once.
 * TestStop and RunTest share one static lock and one static task slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC;

/// <summary>单车组合运动示例：直行1m、原地左转90°、再直行1m；更新分支在第三段行驶0.2m后、0.5m连接点前替换参考。</summary>
public abstract class ExecuteMotionPlanTestBase : MovementTest
{
    /// <summary>
    /// These fields are static on the abstract base, so both subclasses share one lock, one active
    /// instance and one task slot. A run of either variant therefore blocks a run of the other.
    /// </summary>
    private static readonly object TaskLock = new();
    private static ExecuteMotionPlanTestBase? _activeTest;
    private static DriveTask? _task;
    /// <summary>
    /// Set by TestStop on this instance and on the active one. Nothing in this class clears it, and
    /// it is passed to TryBeginTest on every later start of the same instance.
    /// </summary>
    private bool _stopRequested;

    protected abstract bool UpdateDuringThirdStep { get; }

    public sealed override void Test() => MotionDiagnosticLogger.RunTest(GetType().Name, RunTest);

    private void RunTest(MotionDiagnosticLogger diagnostics)
    {
        lock (TaskLock)
        {
            // Claims the single run slot under the lock; when TryBeginTest refuses, the method
            // returns before any input is read.
            if (!diagnostics.TryBeginTest(_stopRequested, _activeTest is not null))
                return;
            _activeTest = this;
        }
        DriveTask? task = null;
        try
        {
            string text = diagnostics.ReadInput("单车组合参考速度（0–0.3m/s，0不启动）", "0.2");
            // Parsing uses the invariant culture, so "0.2" is read the same under any system
            // locale. NaN, infinities and values outside 0–0.3 m/s are rejected with a message.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double speedMps) ||
                !double.IsFinite(speedMps) || speedMps < 0.0 || speedMps > 0.3)
            {
                diagnostics.NotStarted("输入无效：速度须在0到0.3m/s之间");
                UI.ShowMessage("请输入0到0.3之间的速度，单位m/s。");
                return;
            }
            if (speedMps == 0.0)
            {
                diagnostics.NotStarted("输入为0，已取消");
                return;
            }
            lock (TaskLock)
            {
                // A stop can arrive while ReadInput is waiting, so the flag is checked again under
                // the lock before anything is built.
                if (_stopRequested)
                {
                    diagnostics.NotStarted("已取消");
                    return;
                }
                Func<Pose2D> readPose = DetourPoseReader.Read;
                // The start pose is read only once. Example: from (0,0,0) the first line ends at
                // (1,0,0), the second line starts at (1,0,π/2) and runs to (1,1).
                Pose2D firstStart = readPose();
                Pose2D firstEnd = Advance(firstStart, 1.0);
                Pose2D secondStart = new(firstEnd.XMeters, firstEnd.YMeters, firstStart.YawRadians + Math.PI / 2.0);
                Trajectory2D firstTrajectory = CreateLine(firstStart, 1.0, speedMps);
                Trajectory2D secondTrajectory = CreateLine(secondStart, 1.0, speedMps);
                // Step indices are 0 = first line, 1 = rotation, 2 = second line; RunExample
                // depends on index 2 being the second line. The rotation reads yaw from the same
                // pose source.
                ExecuteMotionPlan plan = new([
                    new TrajectoryTrackingMovement(firstTrajectory, readPose),
                    new RotateInPlace(Math.PI / 2.0, () => readPose().YawRadians, 10.0 * Math.PI / 180.0),
                    new TrajectoryTrackingMovement(secondTrajectory, readPose)]);
                plan.Diagnostics = diagnostics;
                // The replacement starts at the point 0.5 m along the third line and is a 1.5 m
                // line that does not start at rest, so it reaches 2.0 m from secondStart. It is
                // null when the variant does not update.
                Trajectory2D? updated = UpdateDuringThirdStep
                    ? secondTrajectory.WithReplacedSuffix(0.5, CreateLine(Advance(secondStart, 0.5), 1.5, speedMps, false))
                    : null;
                // The task is stored in the static slot as well as the local, so TestStop can
                // reach it from another caller.
                task = _task = new DriveTask(diagnostics.Track(RunExample(plan, readPose, secondStart, updated)),
                    "ExecuteMotionPlan");
            }
            task.Wait();
        }
        finally
        {
            lock (TaskLock)
            {
                // Gives the task up to 5 s to leave the running list. If it is still there, this
                // throws before the slots are cleared, so later starts stay refused.
                if (task is not null && !SpinWait.SpinUntil(() => !DriveTask.GetRunningTasks().Contains(task),
                        TimeSpan.FromSeconds(5)))
                    throw new InvalidOperationException("组合任务尚未退出，不能重复启动。");
                _task = null;
                _activeTest = null;
            }
        }
        // A stopped_reason of -1 is treated as failure; this check runs only after the slots are
        // released.
        if (task?.stopped_reason == -1)
            throw new InvalidOperationException("单车组合测试失败，请查看DriveTask日志中的具体原因。");
    }

    public sealed override void TestStop()
    {
        lock (TaskLock)
        {
            _stopRequested = true;
            if (_activeTest is not null) _activeTest._stopRequested = true;
            // Stop is called while TaskLock is held.
            _task?.Stop();
        }
    }

    /// <summary>
    /// Passes every tick of plan.Get through unchanged. Between ticks it checks the pose and, at
    /// most once, hands the update to step 2.
    /// </summary>
    private static IEnumerable<bool> RunExample(ExecuteMotionPlan plan, Func<Pose2D> readPose,
        Pose2D secondStart, Trajectory2D? updated)
    {
        foreach (bool next in plan.Get())
        {
            if (updated is not null && plan.CurrentStepIndex == 2)
            {
                Pose2D pose = readPose();
                // Projects the displacement from secondStart onto its heading. Example: with
                // secondStart (1,0,π/2) and pose (1.02,0.3), cos is about 0 and sin is 1, so
                // distance is 0.3 and the update is requested.
                double distance = (pose.XMeters - secondStart.XMeters) * Math.Cos(secondStart.YawRadians) +
                                  (pose.YMeters - secondStart.YMeters) * Math.Sin(secondStart.YawRadians);
                if (distance >= 0.2)
                {
                    // The window is [0.2, 0.5). Once past 0.5 m the joint of the replacement
                    // already lies behind the vehicle, so the run is aborted instead.
                    if (distance >= 0.5) throw new InvalidOperationException("已越过示例的0.5m连接点，不能在车后方更新参考。");
                    if (!plan.RequestTrajectoryUpdate(2, updated))
                        throw new InvalidOperationException("第三步已结束，未接收示例轨迹更新。");
                    // Clearing the field makes the update a one-time action and satisfies the
                    // check after the loop.
                    updated = null;
                }
            }
            yield return next;
        }
        // Reached when the plan ends with the update still pending, for example if step 2 never
        // reported a distance inside the window.
        if (updated is not null)
            throw new InvalidOperationException("组合已结束但示例轨迹更新未执行，请检查定位是否跳过了更新区间。");
    }

    /// <summary>
    /// Moves distance metres along the start yaw and keeps that yaw.
    /// </summary>
    private static Pose2D Advance(Pose2D start, double distance) => new(
        start.XMeters + distance * Math.Cos(start.YawRadians),
        start.YMeters + distance * Math.Sin(start.YawRadians), start.YawRadians);

    /// <summary>
    /// Builds 11 evenly spaced points. For length 1.0 they sit at 0, 0.1, … 1.0 m; for 1.5 the
    /// spacing is 0.15 m. The last point always has speed 0, and the first has speed 0 only when
    /// startAtRest is true.
    /// </summary>
    private static Trajectory2D CreateLine(Pose2D start, double length, double speed, bool startAtRest = true)
    {
        TrajectoryPoint[] points = new TrajectoryPoint[11];
        for (int index = 0; index < points.Length; index++)
        {
            double distance = length * index / 10.0;
            points[index] = new TrajectoryPoint(distance, Advance(start, distance), 0.0,
                index == 10 || (index == 0 && startAtRest) ? 0.0 : speed);
        }
        return new Trajectory2D(points);
    }
}

/// <summary>不更新参考的三段组合运动。</summary>
public sealed class TestExecuteMotionPlan : ExecuteMotionPlanTestBase
{
    protected override bool UpdateDuringThirdStep => false;
}

/// <summary>第三步行驶中接收参考更新的三段组合运动。</summary>
public sealed class TestExecuteMotionPlanWithUpdate : ExecuteMotionPlanTestBase
{
    protected override bool UpdateDuringThirdStep => true;
}
