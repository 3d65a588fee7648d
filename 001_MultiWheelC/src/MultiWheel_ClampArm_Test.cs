/*
 * Opens or closes both clamp arms as a movement test; Close picks each arm's upper position as the
 * target, otherwise its lower position. Under TaskLock, the run zeroes both arm speeds, clears
 * ClampMotionAllowedFromC and starts a ClampArm DriveTask with stopOnFinish. After waiting, it
 * repeats that reset and frees the static task slot. TestStop applies the same reset and stops the
 * task. The slot is static and shared by the open and close subclasses.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    public abstract class ClampArmTestBase : MovementTest
    {
        static readonly object TaskLock = new object();
        static DriveTask _task;
        bool _stopRequested;
        /// <summary>
        /// true gives the Upper targets and false the Lower targets.
        /// </summary>
        protected abstract bool Close { get; }

        public override void Test() => MotionDiagnosticLogger.RunTest(GetType().Name, RunTest);
        void RunTest(MotionDiagnosticLogger diagnostics)
        {
            DriveTask startedTask;
            lock (TaskLock)
            {
                // A non-null _task counts as busy here, and it is cleared only in this method's
                // finally block.
                if (!diagnostics.TryBeginTest(_stopRequested, _task != null)) return;
                var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                // Arms start from zero speed with C-side clamp motion disallowed, so the new task
                // begins from a known state.
                pilot.SpeedLArm = pilot.SpeedRArm = 0;
                pilot.ClampMotionAllowedFromC = false;
                var clampTest = new ClampArm()
                {
                    Diagnostics = diagnostics,
                    LeftClampTarget = Close ? pilot.LeftArmUpperPos : pilot.LeftArmLowerPos,
                    RightClampTarget = Close ? pilot.RightArmUpperPos : pilot.RightArmLowerPos
                };
                // The task is created and stored under the same lock as the busy check, so a
                // concurrent TestStop always sees it.
                startedTask = new DriveTask(diagnostics.Track(clampTest.Get()), stopOnFinish: true);
                _task = startedTask;
            }
            try
            {
                diagnostics.WaitForExit(startedTask);
            }
            finally
            {
                // The reset runs even if WaitForExit throws, so the arms are not left with a speed
                // or the C-side permission set.
                lock (TaskLock)
                {
                    var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                    pilot.SpeedLArm = pilot.SpeedRArm = 0;
                    pilot.ClampMotionAllowedFromC = false;
                    _task = null;
                }
            }
        }
        public override void TestStop()
        {
            lock (TaskLock)
            {
                _stopRequested = true;
                // The speed and permission reset comes before _task.Stop, so the arms are zeroed
                // even if Stop throws.
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLArm = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRArm = 0;
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ClampMotionAllowedFromC = false;
                _task?.Stop();
            }
        }
    }

    [MovementTest(name = "夹臂关闭测试")]
    public sealed class TestClampCloseMovement: ClampArmTestBase { protected override bool Close => true; }

    [MovementTest(name = "夹臂打开测试")]
    public sealed class TestClampOpenMovement: ClampArmTestBase { protected override bool Close => false; }
}
