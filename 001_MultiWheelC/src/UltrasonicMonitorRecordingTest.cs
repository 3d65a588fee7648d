/*
 * Starts one UltrasonicMonitorRecording at a time as a DriveTask and blocks until it ends. The
 * lock-guarded static _task and _activeTest record which test owns the run. A second start is
 * refused while a run is active, or after this instance has been stopped. Stopping works through
 * static state, which lets the separate stop test call TestStop on a fresh instance.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System.Linq;

namespace MultiWheelC;

/// <summary>
/// 超声波监测记录：启动 UltrasonicMonitorRecording 任务并等待其结束。
/// </summary>
[MovementTest(name = "超声波监测（Dist+M到时）")]
public sealed class TestUltrasonicMonitorRecording : MovementTest
{
    private static readonly object TaskLock = new();
    private static TestUltrasonicMonitorRecording? _activeTest;
    private static DriveTask? _task;

    private bool _stopRequested;

    public override void Test()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        p?.ReportTestOperation("已收到：超声波监测（Dist + M到时戳）");
        DriveTask? task = null;
        lock (TaskLock)
        {
            // A held task that is no longer listed as running is treated as finished, so both
            // slots are freed before the busy check.
            if (_task != null && !DriveTask.GetRunningTasks().Contains(_task))
            {
                _task = null;
                _activeTest = null;
            }

            if (_stopRequested || _activeTest != null)
            {
                p?.ReportTestOperation(_stopRequested
                    ? "超声波监测：已取消"
                    : "超声波监测：已在记录，请先停止");
                return;
            }

            _activeTest = this;
            var recording = new UltrasonicMonitorRecording();
            task = _task = new DriveTask(recording.Get(), "UltrasonicMonitorRecording", false);
        }

        try
        {
            task.Wait();
        }
        catch (Exception ex)
        {
            p?.ReportTestOperation("超声波监测失败：" + ex.Message);
            throw;
        }
        finally
        {
            lock (TaskLock)
            {
                // Only the owning instance frees the slots, and only once its task is off the
                // running list.
                if (ReferenceEquals(_activeTest, this) &&
                    (task == null || !DriveTask.GetRunningTasks().Contains(task)))
                {
                    _task = null;
                    _activeTest = null;
                }
            }
        }
    }

    public override void TestStop()
    {
        lock (TaskLock)
        {
            _stopRequested = true;
            // Also marks the running instance, so it refuses any later start after its run ends.
            if (_activeTest != null)
                _activeTest._stopRequested = true;
            _task?.Stop();
        }
    }
}

[MovementTest(name = "停止超声波监测记录")]
public sealed class StopUltrasonicMonitorRecordingTest : MovementTest
{
    public override void Test()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        p?.ReportTestOperation("已收到：停止超声波监测记录");
        try
        {
            // A new instance works because TestStop acts on the static task and active test. Its
            // own flag is left set on an object that is never used again.
            new TestUltrasonicMonitorRecording().TestStop();
            p?.ReportTestOperation("停止超声波监测请求已处理，见 UltrasonicMonitorStatus");
        }
        catch (Exception ex)
        {
            p?.ReportTestOperation("停止超声波监测失败：" + ex.Message);
            throw;
        }
    }

    public override void TestStop()
    {
    }
}
