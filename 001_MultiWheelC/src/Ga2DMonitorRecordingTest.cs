/*
 * Holds operator commands for Ga2D monitoring and the GA avoidance sources. The monitoring test
 * starts a record-only DriveTask in a static slot. It reports each step through
 * pilot.ReportTestOperation instead of going through the diagnostic logger. A separate stop test
 * reaches that slot through a throwaway instance. Four small tests switch the GA tire and main
 * camera sources on or off and report the master switch and shield flags; each one reports a
 * failure message and then rethrows.
 */
using System;
using System.Linq;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;

/// <summary>启动Ga2D监测记录任务；不执行运动。</summary>
[MovementTest(name = "Ga2D监测（详细）")]
public sealed class TestGa2DMonitorRecording : MovementTest
{
    private static readonly object TaskLock = new();
    private static TestGa2DMonitorRecording? _activeTest;
    private static DriveTask? _task;
    private bool _stopRequested;

    public sealed override void Test()
    {
        // When the pilot is not initialised, reports are skipped through the null-conditional
        // calls but the test still runs.
        PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        pilot?.ReportTestOperation("已收到：Ga2D监测（详细）");
        DriveTask? task = null;
        lock (TaskLock)
        {
            // Releases a task that has already exited but is still in the slot, so a new run can
            // start.
            if (_task is not null && !DriveTask.GetRunningTasks().Contains(_task))
            {
                _task = null;
                _activeTest = null;
            }
            // Refuses a cancelled instance and a second concurrent run, each with its own reported
            // message.
            if (_stopRequested || _activeTest is not null)
            {
                pilot?.ReportTestOperation(_stopRequested ? "Ga2D监测：已取消" : "Ga2D监测：已在记录，请先停止");
                return;
            }
            _activeTest = this;
            var movement = new Ga2DMonitorRecording();
            // Unlike the motion tests, the task is created inside the same lock that claims the
            // slot, and with no diagnostic tracking.
            task = _task = new DriveTask(movement.Get(), "Ga2DMonitorRecording", false);
        }
        try
        {
            task.Wait();
        }
        catch (Exception ex)
        {
            // Reports the failure and rethrows, so the caller still sees the exception.
            pilot?.ReportTestOperation($"Ga2D监测失败：{ex.Message}");
            throw;
        }
        finally
        {
            lock (TaskLock)
            {
                // Only the owner clears the slots, and only once its task has left the running
                // list.
                if (ReferenceEquals(_activeTest, this) && (task is null || !DriveTask.GetRunningTasks().Contains(task)))
                {
                    _task = null;
                    _activeTest = null;
                }
            }
        }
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
}

/// <summary>请求停止Ga2D监测记录任务。</summary>
[MovementTest(name = "停止Ga2D监测记录")]
public sealed class StopGa2DMonitorRecordingTest : MovementTest
{
    public sealed override void Test()
    {
        PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        pilot?.ReportTestOperation("已收到：停止Ga2D监测记录");
        try
        {
            // TestStop acts on the static slot and the active instance, so a new instance stops
            // the running monitor.
            new TestGa2DMonitorRecording().TestStop();
            pilot?.ReportTestOperation("停止Ga2D监测请求已处理，见 Ga2DMonitorStatus");
        }
        catch (Exception ex)
        {
            pilot?.ReportTestOperation($"停止Ga2D监测失败：{ex.Message}");
            throw;
        }
    }

    public sealed override void TestStop() { }
}

/// <summary>临时打开GA轮胎源，并报告总开关与屏蔽状态。</summary>
[MovementTest(name = "GA轮胎源-开（临时）")]
public sealed class GeneralAvoidTireOpenTest : MovementTest
{
    public sealed override void Test()
    {
        PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        try
        {
            // The report after the call shows the configured master switch and the shield flag for
            // this source next to the change.
            AGV.OpenGaTire();
            pilot?.ReportTestOperation($"GA轮胎源临时开；总开关={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf?.UseGeneralAvoidance} ShieldGaTire={pilot!.ShieldGaTire}");
        }
        catch (Exception ex) { pilot?.ReportTestOperation($"GA轮胎源-开失败：{ex.Message}"); throw; }
    }
    public sealed override void TestStop() { }
}

/// <summary>
/// Counterpart of the tire open test: it stops the GA tire source and reports the same two flags.
/// </summary>
[MovementTest(name = "GA轮胎源-关（临时）")]
public sealed class GeneralAvoidTireCloseTest : MovementTest
{
    public sealed override void Test()
    {
        PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        try
        {
            AGV.StopGaTire();
            pilot?.ReportTestOperation($"GA轮胎源临时关；总开关={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf?.UseGeneralAvoidance} ShieldGaTire={pilot?.ShieldGaTire}");
        }
        catch (Exception ex) { pilot?.ReportTestOperation($"GA轮胎源-关失败：{ex.Message}"); throw; }
    }
    public sealed override void TestStop() { }
}

/// <summary>
/// Opens the GA main camera source and reports the master switch with ShieldGaMain; failures are
/// reported and rethrown.
/// </summary>
[MovementTest(name = "GA主相机源-开（临时）")]
public sealed class GeneralAvoidMainOpenTest : MovementTest
{
    public sealed override void Test()
    {
        PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        try
        {
            AGV.OpenGaMain();
            pilot?.ReportTestOperation($"GA主相机源临时开；总开关={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf?.UseGeneralAvoidance} ShieldGaMain={pilot!.ShieldGaMain}");
        }
        catch (Exception ex) { pilot?.ReportTestOperation($"GA主相机源-开失败：{ex.Message}"); throw; }
    }
    public sealed override void TestStop() { }
}

/// <summary>
/// Stops the GA main camera source, reporting the same flags as the open test.
/// </summary>
[MovementTest(name = "GA主相机源-关（临时）")]
public sealed class GeneralAvoidMainCloseTest : MovementTest
{
    public sealed override void Test()
    {
        PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        try
        {
            AGV.StopGaMain();
            pilot?.ReportTestOperation($"GA主相机源临时关；总开关={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf?.UseGeneralAvoidance} ShieldGaMain={pilot?.ShieldGaMain}");
        }
        catch (Exception ex) { pilot?.ReportTestOperation($"GA主相机源-关失败：{ex.Message}"); throw; }
    }
    public sealed override void TestStop() { }
}
