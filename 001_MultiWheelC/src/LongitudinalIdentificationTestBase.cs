/*
 * Runs an open-loop longitudinal step test on a multi-wheel chassis. It reads a target speed,
 * checks the settings and chassis limits, and aligns the wheels forward. It then runs a timed
 * sequence: a stationary baseline, a constant body speed with zero lateral and yaw parts, and a
 * stop. Every phase goes through one periodic loop that checks a shared stop flag each cycle, so
 * TestStop on another thread ends the run by making that loop throw. The per-run fields are
 * stopped, saved and cleared in Test's finally block. The two sealed subclasses only pick the stop
 * style and its name.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using FundamentalLib;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.StateEstimation;
using GallaZa.Shared;

namespace MultiWheelC
{
    /// <summary>
    /// 纵向阶跃开环辨识执行体。
    /// 只发送地面合速度并保持航向锁定转角为零，轮间力波动完全交给实车记录分析。
    /// </summary>
    public abstract class LongitudinalIdentificationTestBase : MovementTest
    {
        /// <summary>
        /// Bounds on the absolute target speed. For example, 0.01 and 0.75 are rejected, while -0.5
        /// is accepted as reversing.
        /// </summary>
        private const double MaximumTargetSpeedMetersPerSecond = 0.7d;
        private const double MinimumTargetSpeedMetersPerSecond = 0.02d;
        /// <summary>
        /// Converts pose meters into the millimeter vectors and the speed label that the recorder
        /// uses.
        /// </summary>
        private const float MillimetersPerMeter = 1000.0f;

        /// <summary>
        /// These fields are valid only during one Test call and are reset to null in its finally
        /// block, so null-conditional calls on them are no-ops between runs.
        /// </summary>
        private DriveTask _preparationTask;
        private MultiWheelChassis _chassis;
        private GallaZa.Shared.MultiWheelChassisAdapter _adapter;
        private WheelFeedbackVehicleStateProvider _stateProvider;
        private TrackingExperimentRecorder _recorder;
        /// <summary>
        /// Holds 1 while a run is active. It is set and cleared with Interlocked so that a second
        /// Test call returns at once.
        /// </summary>
        private int _testRunning;
        /// <summary>
        /// Set to 1 by TestStop and read each loop cycle by ThrowIfStopRequested. It is cleared at
        /// the start of every run.
        /// </summary>
        private int _stopRequested;

        /// <summary>
        /// Editable settings. ValidateSettings limits them to 1 or more for TrialNumber, 0 to 10 s
        /// for the baseline and post-stop times, up to 30 s for the hold, and 20 to 200 ms for the
        /// control interval.
        /// </summary>
        public int TrialNumber = 1;
        public double BaselineSeconds = 1.0d;
        public double CommandHoldSeconds = 5.0d;
        public double PostStopSeconds = 2.0d;
        public int ControlIntervalMilliseconds = 50;

        protected abstract bool UseConfiguredDeceleration { get; }
        protected abstract string StopModeName { get; }

        /// <summary>
        /// The step order matters: the settings and speed are validated first, then the wheels are
        /// aligned, then the adapter is reset and stopped, then the start pose is read, and only
        /// then does the recorder start and the phases run.
        /// </summary>
        public override void Test()
        {
            // Only the caller that changes 0 to 1 proceeds. If the flag is already 1, nothing is
            // touched and the active run continues.
            if (Interlocked.CompareExchange(ref _testRunning, 1, 0) != 0)
            {
                Console.WriteLine("纵向辨识测试已经在运行，请先停止当前测试。");
                return;
            }

            Interlocked.Exchange(ref _stopRequested, 0);
            try
            {
                ValidateSettings();
                double targetSpeedMetersPerSecond;
                // Returning here still runs the finally block, which clears _testRunning. The
                // fields are still null, so the cleanup calls are skipped.
                if (!TryReadTargetSpeed(out targetSpeedMetersPerSecond))
                    return;

                _chassis = BasicPilotBase.Chassis as MultiWheelChassis;
                if (_chassis == null)
                    throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行纵向辨识。");

                ValidateChassisAndTarget(targetSpeedMetersPerSecond);
                Console.WriteLine("纵向辨识开始前请确认M层轮速诊断记录已经开启。");
                Hedingben.ToastText("请确认M层轮速诊断记录已开启。", "LongitudinalIdentification");
                // Stopping is checked right after the alignment, because the alignment can take a
                // while and the user may stop during it.
                if (!MovementTestPreparation.AlignWheelsForward(ref _preparationTask))
                    throw new InvalidOperationException("四个舵轮未能稳定回正，纵向辨识已经取消。");

                ThrowIfStopRequested();
                _adapter = new GallaZa.Shared.MultiWheelChassisAdapter(
                    _chassis,
                    MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.CarNum);
                _adapter.ResetToBodyFrame();
                _adapter.StopImmediately();

                _stateProvider = ParkingVehicleStateProviderFactory.Create(_chassis);
                VehicleState initialState;
                if (!_stateProvider.TryGetState(out initialState))
                    throw new InvalidOperationException("无法读取纵向辨识起点位姿：" + _stateProvider.LastFailureReason);

                // The recorder is built only after the state provider exists, because the recorder
                // receives it along with the chassis.
                _recorder = CreateRecorder(targetSpeedMetersPerSecond, initialState.PoseInWorld);
                _recorder.Start();

                Console.WriteLine(
                    "纵向辨识参数：目标速度=" +
                    string.Format("{0:F3}m/s，", targetSpeedMetersPerSecond) +
                    "AccPerSecond=" +
                    string.Format("{0:F3}m/s²，", _chassis.AccPerSecond) +
                    "DeAccPerSecond=" +
                    string.Format("{0:F3}m/s²，", _chassis.DeAccPerSecond) +
                    "保持=" +
                    string.Format("{0:F1}s，", CommandHoldSeconds) +
                    "停车方式=" +
                    StopModeName +
                    "。");

                RunStationaryPhase(BaselineSeconds, "静止基线");
                RunTargetSpeedPhase(targetSpeedMetersPerSecond);
                // With configured deceleration the chassis is commanded to zero speed for the
                // expected stopping time plus PostStopSeconds. Otherwise the adapter stops at once
                // and the standstill is recorded for PostStopSeconds.
                if (UseConfiguredDeceleration)
                    RunConfiguredDecelerationPhase(targetSpeedMetersPerSecond);
                else
                {
                    _adapter.StopImmediately();
                    RunStationaryPhase(PostStopSeconds, "立即停车后记录");
                }

                Console.WriteLine("纵向辨识测试完成。请同时保存对应的M层轮速诊断CSV。");
                Hedingben.ToastText("纵向辨识完成，请停止并保存M层轮速诊断记录。", "LongitudinalIdentification");
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("纵向辨识已由用户停止。");
            }
            catch (Exception ex)
            {
                Console.WriteLine("纵向辨识失败：" + ex.Message);
                Hedingben.ToastText("纵向辨识失败：" + ex.Message, "LongitudinalIdentification");
            }
            finally
            {
                // The chassis is stopped before the recorder logs a zero command and saves, so the
                // saved file ends with the stop already issued.
                _adapter?.StopImmediately();
                _chassis?.PredefinedDriveStop();
                _recorder?.UpdateBodyCommand(0.0f, 0.0f, 0.0f);
                _recorder?.StopAndSave();
                _preparationTask?.Stop();

                _preparationTask = null;
                _recorder = null;
                _stateProvider = null;
                _adapter = null;
                _chassis = null;
                // Cleared last, after every field is null, so a new run can't start while this
                // run's cleanup is still in progress.
                Interlocked.Exchange(ref _testRunning, 0);
            }
        }

        public override void TestStop()
        {
            // Raises the flag, then stops the drive directly so that motion ends without waiting
            // for the loop's next cycle. The running Test then throws OperationCanceledException
            // at its next check.
            Interlocked.Exchange(ref _stopRequested, 1);
            _preparationTask?.Stop();
            _adapter?.StopImmediately();
            _chassis?.PredefinedDriveStop();
        }

        private void RunStationaryPhase(double durationSeconds, string phaseName)
        {
            // The logged command is set to zero before the loop. Each cycle only samples wheel
            // feedback and sends no motion.
            _recorder.UpdateBodyCommand(0.0f, 0.0f, 0.0f);
            RunPeriodicPhase(durationSeconds, phaseName, delegate(TimeSpan interval)
            {
                UpdateWheelDiagnostics();
            });
        }

        private void RunTargetSpeedPhase(double targetSpeedMetersPerSecond)
        {
            _recorder.UpdateBodyCommand(
                (float)targetSpeedMetersPerSecond,
                0.0f,
                0.0f);
            // The same body twist is resent every cycle with the measured interval. A false return
            // aborts the run through the generic failure handler.
            RunPeriodicPhase(CommandHoldSeconds, "目标速度保持", delegate(TimeSpan interval)
            {
                bool commandSent = _adapter.SendBodyTwist(
                    new Twist2D(targetSpeedMetersPerSecond, 0.0d, 0.0d),
                    interval);
                if (!commandSent)
                    throw new InvalidOperationException("底盘拒绝纵向速度命令：" + _adapter.LastFailureReason);

                UpdateWheelDiagnostics();
            });
        }

        private void RunConfiguredDecelerationPhase(double targetSpeedMetersPerSecond)
        {
            _recorder.UpdateBodyCommand(0.0f, 0.0f, 0.0f);
            // Example: a target of 0.5 m/s with DeAccPerSecond 0.25 gives 2 s. Adding
            // PostStopSeconds of 2 makes the phase 4 s long. Abs makes reverse targets last the
            // same time.
            double expectedStopSeconds =
                Math.Abs(targetSpeedMetersPerSecond) /
                _chassis.DeAccPerSecond;
            double phaseDuration = expectedStopSeconds + PostStopSeconds;
            RunPeriodicPhase(phaseDuration, "配置化正常减速", delegate(TimeSpan interval)
            {
                // Zero motion is sent through the chassis itself rather than the adapter, and the
                // failure text comes from the chassis's decomposition reason.
                bool commandSent = _chassis.SendMotion(
                    0.0f,
                    0.0f,
                    0.0f,
                    interval);
                if (!commandSent)
                    throw new InvalidOperationException("底盘拒绝正常减速命令：" + _chassis.LastMotionDecomposeFailureReason);

                UpdateWheelDiagnostics();
            });
        }

        /// <summary>
        /// Runs cycleAction about once per ControlIntervalMilliseconds until durationSeconds has
        /// elapsed. Each call receives the real time since the previous call, not the nominal
        /// period.
        /// </summary>
        private void RunPeriodicPhase(
            double durationSeconds,
            string phaseName,
            Action<TimeSpan> cycleAction)
        {
            Console.WriteLine(
                "纵向辨识阶段：" +
                phaseName +
                "，预计" +
                string.Format("{0:F2}s。", durationSeconds));
            double intervalSeconds = ControlIntervalMilliseconds / 1000.0d;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Starting at minus one interval makes the first measured interval about one nominal
            // period instead of zero.
            double previousCommandSeconds = -intervalSeconds;
            while (stopwatch.Elapsed.TotalSeconds < durationSeconds)
            {
                ThrowIfStopRequested();
                double commandStartSeconds = stopwatch.Elapsed.TotalSeconds;
                double actualInterval = commandStartSeconds - previousCommandSeconds;
                previousCommandSeconds = commandStartSeconds;
                cycleAction(TimeSpan.FromSeconds(actualInterval));

                double processingMilliseconds =
                    (stopwatch.Elapsed.TotalSeconds - commandStartSeconds) * 1000.0d;
                // Example with a 50 ms interval: 12 ms of processing leaves 38 ms, so the loop
                // sleeps 38 ms. If 1 ms or less is left, the next cycle starts at once. A duration
                // of 0 runs no cycles.
                double remainingMilliseconds = ControlIntervalMilliseconds - processingMilliseconds;
                if (remainingMilliseconds > 1.0d)
                    Thread.Sleep((int)Math.Floor(remainingMilliseconds));
            }
        }

        private void UpdateWheelDiagnostics()
        {
            Twist2D vehicleTwist;
            double yawRate;
            _stateProvider.TryGetWheelTwist(out vehicleTwist, out yawRate);
        }

        private TrackingExperimentRecorder CreateRecorder(
            double targetSpeedMetersPerSecond,
            Pose2D initialPoseInWorld)
        {
            // Example: 0.3 m/s for 5 s gives 1.5 m. From (1, 2) m at yaw 0, the start is (1000,
            // 2000) mm and the nominal end is (2500, 2000) mm. A negative speed puts the end
            // behind the start along the heading.
            double nominalDisplacementMeters = targetSpeedMetersPerSecond * CommandHoldSeconds;
            Vector2 startPositionMilliMeters = new Vector2(
                (float)(initialPoseInWorld.XMeters * MillimetersPerMeter),
                (float)(initialPoseInWorld.YMeters * MillimetersPerMeter));
            Vector2 nominalReferenceEndMilliMeters = new Vector2(
                startPositionMilliMeters.X +
                (float)(Math.Cos(initialPoseInWorld.YawRadians) *
                nominalDisplacementMeters *
                MillimetersPerMeter),
                startPositionMilliMeters.Y +
                (float)(Math.Sin(initialPoseInWorld.YawRadians) *
                nominalDisplacementMeters *
                MillimetersPerMeter));
            double targetSpeedMillimetersPerSecond =
                targetSpeedMetersPerSecond * MillimetersPerMeter;
            // The speed is written as signed whole millimeters per second, for example
            // "LongitudinalStep_+300mmps_ImmediateStop" or "-250mmps".
            string trajectoryName =
                "LongitudinalStep_" +
                targetSpeedMillimetersPerSecond.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture) +
                "mmps_" +
                StopModeName;
            return new TrackingExperimentRecorder(
                "OpenLoopLongitudinalIdentification",
                trajectoryName,
                TrialNumber,
                startPositionMilliMeters,
                nominalReferenceEndMilliMeters,
                (float)targetSpeedMetersPerSecond,
                0.0f,
                ControlIntervalMilliseconds,
                0.0f,
                (float)_chassis.AccPerSecond,
                (float)_chassis.DeAccPerSecond,
                _chassis,
                _stateProvider);
        }

        private static bool TryReadTargetSpeed(out double targetSpeedMetersPerSecond)
        {
            targetSpeedMetersPerSecond = 0.0d;
            string speedText = UI.GetInput(
                "输入纵向目标速度（m/s，正数前进、负数倒车，" +
                string.Format("范围-{0:F1}～", MaximumTargetSpeedMetersPerSecond) +
                string.Format("{0:F1}且不能为0）：", MaximumTargetSpeedMetersPerSecond),
                "");
            // The current culture is tried first and the invariant culture second, so a period
            // decimal such as "0.5" is still accepted where the local culture uses a comma.
            bool parsed =
                double.TryParse(
                    speedText,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out targetSpeedMetersPerSecond) ||
                double.TryParse(
                    speedText,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out targetSpeedMetersPerSecond);
            // A value is rejected if it fails to parse, is not finite, or has an absolute value
            // outside 0.02 to 0.7. The minimum also excludes zero.
            if (!parsed ||
                double.IsNaN(targetSpeedMetersPerSecond) ||
                double.IsInfinity(targetSpeedMetersPerSecond) ||
                Math.Abs(targetSpeedMetersPerSecond) < MinimumTargetSpeedMetersPerSecond ||
                Math.Abs(targetSpeedMetersPerSecond) > MaximumTargetSpeedMetersPerSecond)
            {
                Console.WriteLine(
                    "目标速度必须是绝对值位于" +
                    string.Format("{0:F2}～", MinimumTargetSpeedMetersPerSecond) +
                    string.Format("{0:F2}m/s之间的有限数值。", MaximumTargetSpeedMetersPerSecond));
                return false;
            }

            return true;
        }

        private void ValidateSettings()
        {
            NumericGuard.EnsureFiniteNonNegative(BaselineSeconds, "BaselineSeconds");
            NumericGuard.EnsureFinitePositive(CommandHoldSeconds, "CommandHoldSeconds");
            NumericGuard.EnsureFiniteNonNegative(PostStopSeconds, "PostStopSeconds");
            // All three duration limits report the CommandHoldSeconds parameter name, even when
            // the baseline or post-stop time is the value out of range.
            if (CommandHoldSeconds > 30.0d ||
                BaselineSeconds > 10.0d ||
                PostStopSeconds > 10.0d)
                throw new ArgumentOutOfRangeException("CommandHoldSeconds", "辨识阶段时间超出测试允许范围。");
            if (ControlIntervalMilliseconds < 20 || ControlIntervalMilliseconds > 200)
                throw new ArgumentOutOfRangeException("ControlIntervalMilliseconds", "纵向辨识命令周期必须在20～200ms之间。");
            if (TrialNumber <= 0)
                throw new ArgumentOutOfRangeException("TrialNumber", "测试编号必须大于零。");
        }

        /// <summary>
        /// Runs after the chassis cast. A positive DeAccPerSecond is required because the
        /// deceleration phase divides by it.
        /// </summary>
        private void ValidateChassisAndTarget(double targetSpeedMetersPerSecond)
        {
            NumericGuard.EnsureFinitePositive(_chassis.MaxSpeed, "MaxSpeed");
            NumericGuard.EnsureFinitePositive(_chassis.AccPerSecond, "AccPerSecond");
            NumericGuard.EnsureFinitePositive(_chassis.DeAccPerSecond, "DeAccPerSecond");
            // The target must also not exceed the chassis's configured MaxSpeed, in addition to
            // the fixed 0.7 limit applied when it was read.
            if (Math.Abs(targetSpeedMetersPerSecond) > _chassis.MaxSpeed)
                throw new ArgumentOutOfRangeException(
                    "targetSpeedMetersPerSecond",
                    "目标速度超过底盘当前MaxSpeed配置。");
        }

        private void ThrowIfStopRequested()
        {
            if (Volatile.Read(ref _stopRequested) != 0)
                throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// 短距离纵向阶跃开环辨识测试。
    /// 每次运行只验证一个目标速度和一种立即结束方式，避免长距离跟踪测试产生额外干扰。
    /// </summary>
    [MovementTest(name = "纵向辨识：速度阶跃与立即停车")]
    public sealed class LongitudinalStepImmediateStopTest : LongitudinalIdentificationTestBase
    {
        protected override bool UseConfiguredDeceleration
        {
            get { return false; }
        }

        protected override string StopModeName
        {
            get { return "ImmediateStop"; }
        }
    }

    /// <summary>
    /// 使用配置化正常切断（减速至停止）的纵向辨识测试执行体。
    /// </summary>
    [MovementTest(name = "纵向辨识：速度阶跃与正常减速")]
    public sealed class LongitudinalStepConfiguredDecelerationTest : LongitudinalIdentificationTestBase
    {
        protected override bool UseConfiguredDeceleration
        {
            get { return true; }
        }

        protected override string StopModeName
        {
            get { return "ConfiguredDeceleration"; }
        }
    }
}
