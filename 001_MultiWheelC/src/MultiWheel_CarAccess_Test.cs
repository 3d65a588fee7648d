/*
 * Base class for the car-in and car-out movement tests, run through
 * CarAccessDiagnosticLogger.RunTest with a per-test log folder. RunTest claims the one static
 * active-test slot under TaskLock, asks the subclass for a movement outside the lock, and rechecks
 * the stop flag under the lock before publishing a DriveTask. It then waits for that task to exit,
 * and its finally block always frees the slot. TestStop sets the stop flags, stops any published
 * task and then stops the chassis. Each subclass reads a tire-pair count of 1 or 2, defaulting to
 * a config value.
 */
using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.CarAccess;

namespace MultiWheelC
{
    public abstract class CarAccessTestBase : MovementTest
    {
        /// <summary>
        /// TaskLock, _activeTest and _task are static and the class is not generic, so TestCarIn
        /// and TestCarOut share one slot and only one of them can run at a time.
        /// </summary>
        static readonly object TaskLock = new object();
        static CarAccessTestBase _activeTest;
        static DriveTask _task;
        /// <summary>
        /// Set by TestStop on the instance it is called on and on the active instance, and handed
        /// to TryBeginTest when a run starts.
        /// </summary>
        bool _stopRequested;

        protected abstract string TaskName { get; }
        protected abstract string LogFolderName { get; }
        private protected abstract MovementDefinition CreateMovement(CarAccessDiagnosticLogger diagnostics);

        public override void Test() => CarAccessDiagnosticLogger.RunTest(GetType().Name, LogFolderName, RunTest);

        void RunTest(CarAccessDiagnosticLogger diagnostics)
        {
            lock (TaskLock)
            {
                // The claim and the busy check happen under one lock, so two concurrent Test calls
                // cannot both see _activeTest as null.
                if (!diagnostics.TryBeginTest(_stopRequested, _activeTest != null)) return;
                _activeTest = this;
            }

            DriveTask startedTask = null;
            try
            {
                MovementDefinition movement = CreateMovement(diagnostics);
                // A null movement means the subclass has already reported NotStarted, so the run
                // just falls through to the finally block.
                if (movement == null) return;

                lock (TaskLock)
                {
                    // CreateMovement can block on user input outside the lock. Checking again
                    // here, under the same lock that publishes _task, means a stop either cancels
                    // the run before it starts or finds _task and stops it.
                    if (_stopRequested)
                    {
                        diagnostics.NotStarted("已取消");
                        return;
                    }
                    startedTask = _task = new DriveTask(diagnostics.Track(movement.Get()), TaskName);
                }
                diagnostics.WaitForExit(startedTask);
            }
            finally
            {
                // This cleanup runs on return, on cancel and on exception, so a failed run never
                // leaves the slot claimed.
                lock (TaskLock)
                {
                    _task = null;
                    _activeTest = null;
                }
            }
        }

        public override void TestStop()
        {
            lock (TaskLock)
            {
                _stopRequested = true;
                if (_activeTest != null) _activeTest._stopRequested = true;
                try
                {
                    _task?.Stop();
                }
                finally
                {
                    // Inside finally, so the chassis still gets a stop even if _task.Stop throws
                    // or no task exists; each null-conditional lets this run before the pilot
                    // exists.
                    MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionChassis?.Stop();
                }
            }
        }
    }

    [MovementTest(name = "carin测试")]
    public sealed class TestCarIn : CarAccessTestBase
    {
        protected override string TaskName => "Test.CarIn";
        protected override string LogFolderName => "carin";

        private protected override MovementDefinition CreateMovement(CarAccessDiagnosticLogger diagnostics)
        {
            PilotConfig config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf ?? throw new InvalidOperationException("C层配置尚未加载。");
            string input = diagnostics.ReadInput("钻几对：1=后相机后退，2=前相机前进", config.CarAccInTireNum.ToString(CultureInfo.InvariantCulture));
            // && binds tighter than ||, so the input is rejected when parsing fails or the value
            // is neither 1 nor 2. For example, " 2 " trims to 2 and is accepted, while "3", "1.5"
            // and an empty string are rejected.
            if (!int.TryParse(input?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tireNum) || tireNum != 1 && tireNum != 2)
            {
                diagnostics.NotStarted("输入无效：轮胎对数须为1或2");
                return null;
            }
            return new CarIn(tireNum) { Diagnostics = diagnostics };
        }
    }

    [MovementTest(name = "carout测试")]
    public sealed class TestCarOut : CarAccessTestBase
    {
        protected override string TaskName => "Test.CarOut";
        protected override string LogFolderName => "carout";

        private protected override MovementDefinition CreateMovement(CarAccessDiagnosticLogger diagnostics)
        {
            PilotConfig config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf ?? throw new InvalidOperationException("C层配置尚未加载。");
            // The validation is the same as in TestCarIn; only the prompt, the config default and
            // the movement type differ.
            string input = diagnostics.ReadInput("离几对：1=后相机前进，2=后相机后退→前相机后退", config.CarAccOutTireNum.ToString(CultureInfo.InvariantCulture));
            if (!int.TryParse(input?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tireNum) || tireNum != 1 && tireNum != 2)
            {
                diagnostics.NotStarted("输入无效：轮胎对数须为1或2");
                return null;
            }
            return new CarOut(tireNum) { Diagnostics = diagnostics };
        }
    }
}
