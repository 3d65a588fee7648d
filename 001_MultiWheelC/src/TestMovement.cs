/*
 * Runs an interactive in-place rotation test on a multi-wheel chassis and records it with a
 * TrackingExperimentRecorder. The abstract base checks the angle and the pilot's rotation config,
 * then reads the Detour pose and the parking state provider's state. It then builds a
 * MultiWheelRotateInPlace movement and runs it in a DriveTask while the commanded angular speed is
 * sent to the recorder; its finally block stops the task and saves the recording. The two sealed
 * tests prompt for the angle through TryReadRelativeAngleDegrees, store it in RelativeAngleDegrees
 * and then call base Test, differing only in trajectory name and feedback mode. TestStop works on
 * the same _task and _recorder fields that Test sets.
 */
using System;
using System.Globalization;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using GallaZa.Shared;
using MultiWheelC.StateEstimation;

namespace MultiWheelC
{
    public abstract class InPlaceRotateTestBase : MovementTest
    {
        protected InPlaceRotateTestBase(
            float relativeAngleDegrees,
            string trajectoryName)
        {
            RelativeAngleDegrees = relativeAngleDegrees;
            _trajectoryName = trajectoryName;
        }

        /// <summary>
        /// Test only rejects NaN or infinity here; the zero and ±180° limits are enforced in
        /// TryReadRelativeAngleDegrees, which the subclasses run before setting this field.
        /// </summary>
        public float RelativeAngleDegrees;
        /// <summary>
        /// Set while Test runs and cleared in its finally block, so TestStop does nothing when no
        /// test is active.
        /// </summary>
        private DriveTask? _task;
        private TrackingExperimentRecorder? _recorder;
        private readonly string _trajectoryName;
        public int TrialNumber = 1;
        /// <summary>
        /// The default sends an absolute target heading; RelativeWheelOdometry sends the raw
        /// relative angle instead.
        /// </summary>
        public InPlaceRotationFeedbackMode FeedbackMode =
            InPlaceRotationFeedbackMode.DetourAbsoluteHeading;

        public override void Test()
        {
            PilotConfig config =
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            // Rejects a non-finite angle, non-finite or non-positive speeds, and a minimum speed
            // above the maximum, before anything is started or recorded.
            if (float.IsNaN(RelativeAngleDegrees) ||
                float.IsInfinity(RelativeAngleDegrees) ||
                float.IsNaN(config.InPlaceRotateMaxSpeed) ||
                float.IsInfinity(config.InPlaceRotateMaxSpeed) ||
                config.InPlaceRotateMaxSpeed <= 0 ||
                float.IsNaN(config.InPlaceRotateMinimumSpeed) ||
                float.IsInfinity(config.InPlaceRotateMinimumSpeed) ||
                config.InPlaceRotateMinimumSpeed <= 0 ||
                config.InPlaceRotateMinimumSpeed >
                config.InPlaceRotateMaxSpeed)
            {
                Console.WriteLine("原地旋转测试参数无效。");
                return;
            }

            // The heading th is used in degrees, since it is added to RelativeAngleDegrees and
            // wrapped with NormalizeDegrees.
            var startingLocation =
                ClumsyCore.Interfaces.DetourInterface.getCartLocation();
            if (double.IsNaN(startingLocation.x) ||
                double.IsInfinity(startingLocation.x) ||
                double.IsNaN(startingLocation.y) ||
                double.IsInfinity(startingLocation.y) ||
                double.IsNaN(startingLocation.th) ||
                double.IsInfinity(startingLocation.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消原地旋转测试。");
                return;
            }

            MultiWheelChassis? chassis =
                MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis as
                    MultiWheelChassis;
            if (chassis is null)
            {
                Console.WriteLine(
                    "当前底盘不是MultiWheelChassis，无法执行原地旋转测试。"
                );
                return;
            }

            var stateProvider =
                ParkingVehicleStateProviderFactory.Create(chassis);
            // The test goes on only if the provider can deliver a valid starting state; otherwise
            // it prints the provider's failure reason.
            if (!stateProvider.TryGetState(out VehicleState startingState))
            {
                Console.WriteLine(
                    $"无法读取原地旋转起点状态：{stateProvider.LastFailureReason}"
                );
                return;
            }

            var startingPoint = new Vector2(
                (float)startingLocation.x,
                (float)startingLocation.y);
            // Example: th = 170° and a relative angle of 30° give 200°, which NormalizeDegrees
            // then wraps.
            float targetHeadingDegrees = (float)AngleMath.NormalizeDegrees(
                startingLocation.th + RelativeAngleDegrees);
            // Example: th = 10° and a relative angle of 45° give 45 in odometry mode and 55 in
            // heading mode.
            float motionAngleDegrees =
                FeedbackMode == InPlaceRotationFeedbackMode
                    .RelativeWheelOdometry
                    ? RelativeAngleDegrees
                    : targetHeadingDegrees;

            Console.WriteLine(
                $"原地自转实际参数：" +
                $"Kp={config.InPlaceRotateKp:F3}，" +
                $"Ki={config.InPlaceRotateKi:F3}，" +
                $"Kd={config.InPlaceRotateKd:F3}，" +
                $"到位误差={config.InPlaceRotateArriveDeg:F2}°，" +
                $"最小角速度={config.InPlaceRotateMinimumSpeed:F2}°/s，" +
                $"最大角速度={config.InPlaceRotateMaxSpeed:F2}°/s，" +
                $"角加速度={config.InPlaceRotateAcc:F2}°/s²，" +
                $"舵轮到位误差={config.InPlaceRotateWheelAlignDeg:F2}°，" +
                $"旋转超时={config.InPlaceRotateTimeoutSec:F1}s；" +
                $"起点航向={startingLocation.th:F2}°，" +
                $"目标航向={targetHeadingDegrees:F2}°，" +
                $"反馈模式={FeedbackMode}。"
            );
            Console.WriteLine(
                $"原地自转CSV保存目录：" +
                $"{TrackingExperimentRecorder.DefaultOutputDirectory}");

            // The recorder label follows the feedback mode; the start point is passed as both
            // start and target because the chassis does not translate, and the maximum speed is
            // converted from deg/s to rad/s.
            _recorder = new TrackingExperimentRecorder(
                FeedbackMode == InPlaceRotationFeedbackMode.RelativeWheelOdometry
                    ? "InPlaceRotateWheelOdometry"
                    : "InPlaceRotateFilteredPID",
                _trajectoryName,
                TrialNumber,
                startingPoint,
                startingPoint,
                0f,
                (float)AngleMath.DegreesToRadians(
                    config.InPlaceRotateMaxSpeed),
                50,
                0f,
                0f,
                0f,
                chassis,
                stateProvider);
            // Started before the movement is built, so the recording covers the whole rotation.
            _recorder.Start();

            try
            {
                var movement = new MultiWheelRotateInPlace
                {
                    AngleTarget = motionAngleDegrees,
                    FeedbackMode = FeedbackMode,
                    Chassis = chassis,
                    StateProvider = stateProvider,
                    CommandAngularSpeedObserver = commandAngularSpeed =>
                    {
                        // The observer turns each deg/s command into rad/s with zero linear speed;
                        // the null check skips any call made after the finally block has cleared
                        // _recorder.
                        _recorder?.UpdateCommand(
                            0f,
                            (float)AngleMath.DegreesToRadians(
                                commandAngularSpeed));
                    }
                };
                _task = new DriveTask(movement.Get(), saveStates: true);
                // Blocks until the drive task finishes; the 300 ms sleep after it keeps the
                // recorder running a little past the end of the motion.
                _task.Wait();

                System.Threading.Thread.Sleep(300);
            }
            finally
            {
                // Stops the task, writes a zero command as the last sample, saves, and clears the
                // fields.
                _task?.Stop();
                _recorder?.UpdateCommand(0f, 0f);
                _recorder?.StopAndSave();
                _task = null;
                _recorder = null;
            }
        }

        /// <summary>
        /// Does not clear _task or _recorder; Test's finally block does that once Wait returns.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0f, 0f);
            _recorder?.StopAndSave();
        }

        /// <summary>
        /// A value that fails under the current culture is retried with the invariant culture, so
        /// "12.5" still parses where the decimal separator is a comma; then |x| &lt; 0.001 and |x|
        /// ≥ 180 are rejected, e.g. 179.9 passes and 180 or -0.0005 fail.
        /// </summary>
        protected static bool TryReadRelativeAngleDegrees(
            out float relativeAngleDegrees)
        {
            string input = UI.GetInput(
                "输入相对旋转角度（deg，正数逆时针，" +
                "负数顺时针，范围-180到180之间）：",
                ""
            );
            if (!(float.TryParse(
                    input,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out relativeAngleDegrees) ||
                float.TryParse(
                    input,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out relativeAngleDegrees)) ||
                float.IsNaN(relativeAngleDegrees) ||
                float.IsInfinity(relativeAngleDegrees))
            {
                Console.WriteLine("旋转角度输入无效，测试已经取消。");
                return false;
            }

            if (Math.Abs(relativeAngleDegrees) < 0.001f)
            {
                Console.WriteLine("旋转角度不能为0，测试已经取消。");
                return false;
            }

            if (Math.Abs(relativeAngleDegrees) >= 180)
            {
                Console.WriteLine("输入角度必须满足-180° < angle < 180°。");
                return false;
            }

            return true;
        }
    }

    [MovementTest(
        name = "SendXYThSpeed：输入角度原地自转")]
    public sealed class TestRotateAngle : InPlaceRotateTestBase
    {
        /// <summary>
        /// The 0 angle is replaced by the user's input in Test before base.Test runs.
        /// </summary>
        public TestRotateAngle()
            : base(0f, "RotateCustomAngle")
        {
        }

        public override void Test()
        {
            if (!TryReadRelativeAngleDegrees(out float relativeAngleDegrees))
                return;

            RelativeAngleDegrees = relativeAngleDegrees;
            base.Test();
        }
    }

    [MovementTest(
        name = "轮组里程计：输入角度原地相对自转")]
    public sealed class TestWheelOdometryRotateAngle
        : InPlaceRotateTestBase
    {
        public TestWheelOdometryRotateAngle()
            : base(0f, "RotateWheelOdometryCustomAngle")
        {
            // Set in the constructor so that base.Test builds the movement from the relative angle
            // and labels the recording as a wheel-odometry run.
            FeedbackMode =
                InPlaceRotationFeedbackMode.RelativeWheelOdometry;
        }

        /// <summary>
        /// 输入纯相对角度，车轮组相对起点旋转后立即结束。
        /// </summary>
        public override void Test()
        {
            if (!TryReadRelativeAngleDegrees(out float relativeAngleDegrees))
                return;

            RelativeAngleDegrees = relativeAngleDegrees;
            base.Test();
        }
    }
}
