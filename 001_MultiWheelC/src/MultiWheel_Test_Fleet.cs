/*
 * Two manual fleet tests, in which this vehicle acts as leader. EstablishFleetLayoutTest runs one
 * DriveTask at a time from a static slot; the iterator checks perception and camera readiness,
 * starts the fleet runtime, waits for motor feedback and then steps EstablishFleetLayout. After
 * the task exits, its stopped_reason decides the outcome: -1 throws, 0 reports the layout, and
 * anything else ends quietly. ReleaseFleetLayoutTest asks the current fleet runtime to release its
 * layout, then polls for up to 5 s for confirmation or for the runtime to be replaced. Failures
 * are reported and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Fleet;

namespace MultiWheelC
{
    /// <summary>
    /// 双车编队手动建队接口。
    /// 本车在此作为主车。
    /// </summary>
    [MovementTest(name = "建立双车编队（本车为主车）")]
    public sealed class EstablishFleetLayoutTest : MovementTest
    {
        /// <summary>
        /// The static slot is shared by every instance, so a second layout task cannot start while
        /// one is registered.
        /// </summary>
        static readonly object TaskLock = new object();
        static DriveTask _task;
        bool _stopRequested;

        public override void Test() => MotionDiagnosticLogger.RunTest(GetType().Name, RunTest);

        void RunTest(MotionDiagnosticLogger diagnostics)
        {
            DriveTask startedTask;
            lock (TaskLock)
            {
                // A layout task left registered by a timed-out run is released once it has exited.
                if (_task != null && !DriveTask.GetRunningTasks().Contains(_task)) _task = null;
                if (!diagnostics.TryBeginTest(_stopRequested, _task != null)) return;
                // The iterator is only constructed here; none of its checks run until the
                // DriveTask first enumerates it.
                startedTask = new DriveTask(diagnostics.Track(StartAndEstablishLayout(diagnostics)), "EstablishFleetLayout");
                _task = startedTask;
            }
            try
            {
                // This waits on the task directly, unlike the other tests, which call
                // diagnostics.WaitForExit.
                startedTask.Wait();
            }
            finally
            {
                lock (TaskLock)
                {
                    // Waits at most 5 s for the task to leave the running list. On timeout it
                    // throws before clearing _task, so no second layout task starts while it still runs.
                    if (!SpinWait.SpinUntil(() => !DriveTask.GetRunningTasks().Contains(startedTask), 5000))
                        throw new InvalidOperationException("建队任务尚未退出，不能重复启动。");
                    // The slot is cleared only if it still holds this run's task, so it never
                    // drops a task registered by another run.
                    if (_task == startedTask) _task = null;
                }
            }
            // Stopped包括宿主主动停止；只有明确的-1才表示建队失败。不要把“不失败”误说成成功。
            if (startedTask.stopped_reason == -1)
                throw new InvalidOperationException("建立车队布局失败，请查看DriveTask日志中的具体原因。");

            // Any stopped_reason other than -1 and 0 leaves layout null, so nothing is reported.
            FleetLayout layout = startedTask.stopped_reason == 0
                ? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.Fleet?.Layout
                : null;
            if (layout != null)
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ReportTestOperation($"编队已建立：主车{layout.LeaderVehicleId}，从车{layout.FollowerVehicleId}");
        }

        /// <summary>
        /// As an iterator, each throw below happens on the first MoveNext inside whatever drives
        /// the task, not when the DriveTask is constructed.
        /// </summary>
        static IEnumerable<bool> StartAndEstablishLayout(MotionDiagnosticLogger diagnostics)
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ?? throw new InvalidOperationException("C层尚未初始化。");
            PilotConfig config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf ?? throw new InvalidOperationException("C层配置尚未加载。");
            // The flag is read with acquire semantics, so the check sees a value written by
            // another thread rather than a stale cached one.
            if (!Volatile.Read(ref config.EnableAprilTagPerception))
                throw new InvalidOperationException("请在两车C界面开启EnableAprilTagPerception，双相机就绪后再建立布局。");
            if (pilot.TagPerception == null)
                throw new InvalidOperationException("相机感知实例尚未启动，请等待相机启动；若一直未启动，请检查相机配置和控制台错误。");
            // The runtime is started and the start is recorded before the motor-feedback wait, so
            // layout establishment begins only after both.
            pilot.StartFleetRuntime();
            diagnostics.Record("EstablishFleetLayout", 0, null, null, null, "", "", "Body", null, "FleetRuntimeRunning");
            // Each step is passed on unchanged, so the task that drives this iterator also drives
            // the feedback wait and the layout step.
            foreach (bool step in pilot.WaitForMotorFeedback())
                yield return step;
            var layout = new EstablishFleetLayout { Diagnostics = diagnostics };
            foreach (bool step in layout.Get())
                yield return step;
        }

        public override void TestStop()
        {
            lock (TaskLock)
            {
                _stopRequested = true;
                _task?.Stop();
            }
        }
    }

    /// <summary>
    /// 主车发起双车解除编队；不停止pilot/fleet，保留已配对通信反复重建。
    /// </summary>
    [MovementTest(name = "主车解除双车编队（保留通信待命）")]
    public sealed class ReleaseFleetLayoutTest : MovementTest
    {
        public override void Test()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            // Receipt is reported before any check, so the operator sees a response even when
            // there is no fleet.
            pilot?.ReportTestOperation("已收到：解除双车编队");
            try
            {
                FleetRuntime fleet = pilot?.Fleet;
                if (fleet == null)
                {
                    pilot?.ReportTestOperation("本车尚未建立车队通信，无需解除布局");
                    return;
                }
                // This is called before the request, and any exception it throws goes through the
                // catch below, which reports it and rethrows.
                fleet.RequireLeader();
                fleet.RequestReleaseLayout();
                // Polling ends early if pilot.Fleet no longer refers to this runtime or the
                // release is confirmed. If neither happens within 5000 ms, the timeout message
                // comes from the fleet itself.
                if (!SpinWait.SpinUntil(() => !ReferenceEquals(pilot.Fleet, fleet) || fleet.IsLayoutReleaseConfirmed, 5000))
                    throw new TimeoutException(fleet.DescribeReleaseTimeout());
                // Either condition can end the wait, so this tells a replaced runtime apart from a
                // confirmed release.
                if (!ReferenceEquals(pilot.Fleet, fleet))
                    throw new InvalidOperationException("解除期间车队通信已退出，请检查宿主停止状态。");
                pilot.ReportTestOperation("双方车队布局已解除，通信继续待命");
            }
            catch (Exception ex)
            {
                pilot?.ReportTestOperation("解除双车编队失败：" + ex.Message);
                // A bare throw rethrows the exception with its original stack after the failure
                // has been reported.
                throw;
            }
        }

        /// <summary>
        /// Test runs synchronously with its own 5 s bound and starts no task, so there is nothing
        /// here to stop.
        /// </summary>
        public override void TestStop()
        {
        }
    }
}
