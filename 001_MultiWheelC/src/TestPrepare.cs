/*
 * Turns every steer wheel of a MultiWheelChassis to one direction and waits until they stay within
 * tolerance for a set time. PrepareWheelsForward is the movement that sends the direction and
 * polls alignment each cycle. AlignWheelsForward runs that movement to completion on a DriveTask
 * and reports whether it succeeded. The test class calls AlignWheelsForward and keeps the running
 * task in a field so TestStop can stop it.
 */
using System;
using ClumsyCore;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using CommonUsage.Locator;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using GallaZa.Shared;

namespace MultiWheelC
{
    internal static class MovementTestPreparation
    {
        /// <summary>
        /// Returns whether alignment held for the stable time; any exception, including a timeout,
        /// is printed and reported as false.
        /// </summary>
        public static bool AlignWheelsForward(ref DriveTask activeTask)
        {
            var prepare = new PrepareWheelsForward();
            var task = new DriveTask(prepare.Get());
            // Stored through the ref before waiting so the holder of that field, such as TestStop,
            // can stop the task while Wait blocks.
            activeTask = task;

            try
            {
                task.Wait();
                return prepare.Completed;
            }
            catch (Exception exception)
            {
                Console.WriteLine("测试前舵轮回正失败：" + exception.Message);
                return false;
            }
            finally
            {
                task.Stop();
                // Cleared only if the field still refers to this task, so a task stored there in
                // the meantime is left alone.
                if (ReferenceEquals(activeTask, task))
                {
                    activeTask = null;
                }
            }
        }
    }

    /// <summary>
    /// 行走测试前先把所有舵轮调整为车头方向。
    /// 也适合作为其他测试项的显式前置准备。
    /// </summary>
    [MovementTest(name = "准备：四个舵轮与车头方向一致")]
    public class AlignWheelsForwardTest : MovementTest
    {
        private DriveTask _task;

        public override void Test()
        {
            MovementTestPreparation.AlignWheelsForward(ref _task);
        }

        public override void TestStop()
        {
            _task?.Stop();
            _task = null;
        }
    }

    /// <summary>
    /// 把所有舵轮调整到同一个运动方向。
    /// </summary>
    public class PrepareWheelsForward : MovementDefinition
    {
        /// <summary>
        /// Target direction for every wheel; each null setting below falls back to the pilot
        /// configuration.
        /// </summary>
        public double DirectionRadians;
        public float? ToleranceDegrees;
        public float? StableSeconds;
        public float? TimeoutSeconds;
        /// <summary>
        /// Set to false at the start of each run, and set to true only once alignment has held for
        /// the stable time.
        /// </summary>
        public bool Completed { get; private set; }

        public override System.Collections.Generic.IEnumerable<bool> Get()
        {
            NumericGuard.EnsureFinite(DirectionRadians, nameof(DirectionRadians));
            var config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            float toleranceDegrees = ToleranceDegrees ??
                                     config.ParkingWheelForwardToleranceDegrees;
            float stableSeconds = StableSeconds ??
                                  config.ParkingWheelForwardStableSeconds;
            float timeoutSeconds = TimeoutSeconds ??
                                   config.ParkingWheelForwardTimeoutSeconds;
            NumericGuard.EnsureFiniteNonNegative(toleranceDegrees, nameof(ToleranceDegrees));
            NumericGuard.EnsureFiniteNonNegative(stableSeconds, nameof(StableSeconds));
            NumericGuard.EnsureFiniteNonNegative(timeoutSeconds, nameof(TimeoutSeconds));

            if (!(BasicPilotBase.Chassis is MultiWheelChassis chassis))
            {
                throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行舵轮回正。");
            }

            var adapter = new GallaZa.Shared.MultiWheelChassisAdapter(
                chassis,
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.CarNum);
            adapter.ResetToBodyFrame();

            double toleranceRadians = AngleMath.DegreesToRadians(toleranceDegrees);
            var startTime = DateTime.UtcNow;
            DateTime? alignedSince = null;
            Completed = false;
            if (!adapter.PrepareParallelDirection(DirectionRadians))
            {
                throw new InvalidOperationException("无法将所有舵轮下发到指定运动方向。");
            }

            try
            {
                while (true)
                {
                    bool aligned = adapter.AreParallelWheelsAligned(
                        DirectionRadians, toleranceRadians);

                    // Alignment must hold without a break. For example, with a stable time of 0.5
                    // s, wheels aligned at 1.0 s, lost at 1.4 s and regained at 1.6 s complete at
                    // the first check at or after 2.1 s. A stable time of 0 completes on the first
                    // aligned check.
                    if (aligned)
                    {
                        alignedSince ??= DateTime.UtcNow;
                        if ((DateTime.UtcNow - alignedSince.Value).TotalSeconds >= stableSeconds)
                        {
                            Completed = true;
                            break;
                        }
                    }
                    else
                    {
                        alignedSince = null;
                    }

                    // A timeout of 0 disables the limit; this check comes after the alignment
                    // test, so a cycle that completes is never timed out.
                    if (timeoutSeconds > 0 &&
                        (DateTime.UtcNow - startTime).TotalSeconds > timeoutSeconds)
                    {
                        throw new TimeoutException(
                            $"舵轮回正超过{timeoutSeconds:F1}s，" +
                            "测试已经取消。");
                    }

                    yield return true;
                }
            }
            finally
            {
                // Runs on completion, on timeout and when the enumerator is disposed early, so the
                // wheels are stopped on every exit.
                adapter.StopImmediately();
            }
        }
    }
}
