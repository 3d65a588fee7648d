/*
 * AprilTag visibility sampling test: it reads a duration in seconds, rejects invalid input,
 * cancels on 0 and otherwise runs one AprilTagDetection DriveTask. A static slot (_activeTest plus
 * _task) limits it to one run at a time. A slot whose task is no longer running is released at the
 * start of the next run. The finally block frees the slot only when its own task has left the
 * running list. TestStop flags both instances and stops the task.
 */
using System;
using System.Globalization;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox;

namespace MultiWheelC
{
    /// <summary>
    /// AprilTag 感知可见性采样测试
    /// </summary>
    public sealed class TestAprilTagDetection : MovementTest
    {
        static readonly object TaskLock = new object();
        static TestAprilTagDetection _activeTest;
        static DriveTask _task;
        bool _stopRequested;

        public override void Test() => MotionDiagnosticLogger.RunTest(GetType().Name, RunTest);

        void RunTest(MotionDiagnosticLogger diagnostics)
        {
            lock (TaskLock)
            {
                // This releases a slot left by a run that returned while its task was still
                // running, once that task has left the running list.
                if (_task != null && !System.Linq.Enumerable.Contains(DriveTask.GetRunningTasks(), _task))
                {
                    _task = null;
                    _activeTest = null;
                }
                if (!diagnostics.TryBeginTest(_stopRequested, _activeTest != null)) return;
                _activeTest = this;
            }

            DriveTask startedTask = null;
            try
            {
                string input = diagnostics.ReadInput("先在C界面开启EnableAprilTagPerception，保持两车静止。本测试在从车等待相机启动后记录CSV。采样时长（秒，0取消）", "10");
                // "10" is accepted, "NaN" and "Infinity" parse but fail IsFinite, and "-1" fails
                // the sign check.
                if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double duration) || !double.IsFinite(duration) || duration < 0)
                {
                    diagnostics.NotStarted("输入无效：采样时长须为有限非负数");
                    UI.ShowMessage("请输入有效的正数秒数，例如10；输入0取消。");
                    return;
                }

                // 0 passes validation but is treated as a cancel, so no task starts.
                if (duration == 0)
                {
                    diagnostics.NotStarted("输入为0，已取消");
                    return;
                }

                lock (TaskLock)
                {
                    // Input is read outside the lock, so a stop during the prompt is caught here
                    // before any task is published.
                    if (_stopRequested)
                    {
                        diagnostics.NotStarted("已取消");
                        return;
                    }
                    var test = new AprilTagDetection(duration) { Diagnostics = diagnostics };
                    startedTask = _task = new DriveTask(diagnostics.Track(test.Get()), nameof(AprilTagDetection));
                }
                diagnostics.WaitForExit(startedTask);
            }
            finally
            {
                lock (TaskLock)
                {
                    // If WaitForExit returns while the task is still running, the slot stays
                    // claimed until the stale check at the start of a later run releases it. A run
                    // that never started a task frees the slot right away.
                    if (ReferenceEquals(_activeTest, this) && (startedTask == null || !System.Linq.Enumerable.Contains(DriveTask.GetRunningTasks(), startedTask)))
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
                // The active instance is flagged as well, so the run's check before starting the
                // task sees the stop even when TestStop is called on a different instance.
                if (_activeTest != null) _activeTest._stopRequested = true;
                _task?.Stop();
            }
        }
    }
}
