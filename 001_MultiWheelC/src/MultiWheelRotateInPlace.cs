/*
 * Turns a multi-wheel chassis in place to a target heading as a step-by-step movement, where each
 * `yield return true` hands control back for one cycle. `Get` first steers the wheels into spin
 * pose and waits until they stay aligned for a set time. It then hands those steering angles to
 * the XYTh drive and runs a PID loop that sends pure yaw-rate body commands until the heading
 * error is inside the dead zone and the PID also reports arrival. Heading comes either from an
 * absolute source or, in relative mode, from integrating wheel yaw rate starting at zero.
 * Afterwards it may wait for a pending localization jump to clear, then returns the wheels to
 * forward, and its `finally` block stops the chassis on every exit.
 */
using ClumsyCore.CoreUtility.Planners;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Commons.Controllers;
using System.Collections.Generic;
using System;
using MultiWheelC.StateEstimation;
using GallaZa.Shared;

namespace MultiWheelC
{
    /// <summary>
    /// One in-place rotation step; public fields are its inputs and must be set before `Get` is
    /// enumerated, because `Get` reads each of them when it starts running.
    /// </summary>
    public class MultiWheelRotateInPlace : MovementDefinition
    {
        /// <summary>
        /// Degrees. In absolute mode it is normalized before use; in relative mode it is the turn
        /// amount from the heading at handover and must lie strictly between -180 and 180.
        /// </summary>
        public float AngleTarget = 0;
        /// <summary>
        /// 必须赋值
        /// </summary>
        public CommonUsage.Chassis.MultiWheelChassis Chassis = MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis as CommonUsage.Chassis.MultiWheelChassis;
        /// <summary>
        /// 可不赋值，默认读取相对器的航向角，这里提供给用户自己提供航向角读取器，单位为角度
        /// </summary>
        public Func<float> ThetaReader = null;
        /// <summary>
        /// When null, `Get` builds a provider from the chassis and pilot config through
        /// `ParkingVehicleStateProviderFactory`.
        /// </summary>
        public IVehicleStateProvider StateProvider = null;
        /// <summary>
        /// `RelativeWheelOdometry` requires the state provider to be a
        /// `WheelFeedbackVehicleStateProvider`; any other mode reads an absolute heading each
        /// cycle.
        /// </summary>
        public InPlaceRotationFeedbackMode FeedbackMode = InPlaceRotationFeedbackMode.DetourAbsoluteHeading;
        /// <summary>
        /// Called once when the rotation starts; when null, the in-place rotation values from the
        /// pilot config are used instead.
        /// </summary>
        public Func<PIDParams> PidparamsRead = null;
        /// <summary>
        /// Replaced with a new controller every time `Get` runs.
        /// </summary>
        public PIDController thPid = null;
        /// <summary>
        /// Receives each commanded yaw rate in degrees per second, and 0 every time the drive is
        /// stopped, including from the `finally` block.
        /// </summary>
        public Action<float> CommandAngularSpeedObserver = null;
        /// <summary>
        /// Degrees; null falls back to `InPlaceRotateWheelAlignDeg` from config, and zero passes
        /// validation.
        /// </summary>
        public float? WheelAlignmentToleranceDegrees = null;
        /// <summary>
        /// Wheels must report aligned without a break for this long; zero ends the wait on the
        /// first aligned cycle.
        /// </summary>
        public float WheelAlignmentStableSeconds = 0.3f;
        public float WheelAlignmentTimeoutSeconds = 10.0f;
        /// <summary>
        /// A nonzero PID output smaller than this is raised to it; it must not exceed the PID
        /// output upper threshold.
        /// </summary>
        public float? MinimumAngularSpeedDegreesPerSecond = null;
        /// <summary>
        /// Limits only the heading control loop, timed from that loop's start; null falls back to
        /// `InPlaceRotateTimeoutSec`.
        /// </summary>
        public float? RotationTimeoutSeconds = null;
        /// <summary>
        /// As an iterator, nothing here runs until the caller starts enumerating, so the chassis
        /// check and validation exceptions surface on the first `MoveNext`.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            if (Chassis == null) throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行原地自转。");

            var config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            // PID parameters are read once here, so changes made to the source later do not affect
            // a rotation already running.
            var pidParameters = PidparamsRead != null ? PidparamsRead() : new PIDParams
            {
                Kp = config.InPlaceRotateKp,
                Ki = config.InPlaceRotateKi,
                Kd = config.InPlaceRotateKd,
                MaxI = config.InPlaceRotateMaxI,
                DeadZone = config.InPlaceRotateArriveDeg,
                SpeedAccPerSec = config.InPlaceRotateAcc,
                OutputUpperThreshold = config.InPlaceRotateMaxSpeed,
            };
            float wheelAlignmentToleranceDegrees = WheelAlignmentToleranceDegrees ?? config.InPlaceRotateWheelAlignDeg;
            float minimumAngularSpeedDegreesPerSecond = MinimumAngularSpeedDegreesPerSecond
                ?? config.InPlaceRotateMinimumSpeed;
            float rotationTimeoutSeconds = RotationTimeoutSeconds
                ?? config.InPlaceRotateTimeoutSec;
            var stateProvider = StateProvider ?? ParkingVehicleStateProviderFactory.Create(Chassis, config);
            // Validation runs before the adapter exists, so invalid settings throw before any
            // chassis command is sent.
            ValidateParameters(pidParameters, wheelAlignmentToleranceDegrees, minimumAngularSpeedDegreesPerSecond, rotationTimeoutSeconds);

            var adapter = new GallaZa.Shared.MultiWheelChassisAdapter(Chassis, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.CarNum);
            adapter.ResetToBodyFrame();
            float targetAngle;
            float currentAngle;

            // The `finally` block also runs when the caller disposes the enumerator early, so the
            // chassis is stopped even if the step is abandoned.
            try
            {
                var alignmentStarted = DateTime.Now;
                DateTime? alignedSince = null;
                // `PrepareSpin` is re-issued every cycle, and `alignedSince` is cleared whenever
                // alignment is lost. The stable window must therefore be continuous: with 0.3 s,
                // aligned at 1.0 s, lost at 1.2 s and regained at 1.25 s, the loop cannot exit
                // before 1.55 s.
                while (true)
                {
                    double alignmentToleranceDegrees = wheelAlignmentToleranceDegrees;
                    if (!adapter.PrepareSpin(alignmentToleranceDegrees: alignmentToleranceDegrees)) throw new InvalidOperationException("无法生成原地自转舵轮目标：" + adapter.LastFailureReason);
                    if (adapter.AreSpinWheelsAligned)
                    {
                        alignedSince ??= DateTime.Now;
                        if ((DateTime.Now - alignedSince.Value).TotalSeconds >= WheelAlignmentStableSeconds)
                        {
                            break;
                        }
                    }
                    else
                    {
                        alignedSince = null;
                    }
                    // The timeout counts from the start of alignment and includes the stable
                    // window.
                    if ((DateTime.Now - alignmentStarted).TotalSeconds > WheelAlignmentTimeoutSeconds) throw new TimeoutException("原地自转舵轮在限定时间内未稳定到位。");
                    yield return true;
                }

                // The handover takes its tolerance in radians, while the alignment wait above used
                // degrees.
                double alignmentToleranceRadians = AngleMath.DegreesToRadians(wheelAlignmentToleranceDegrees);
                if (!adapter.AdoptPreparedSpinForXYTh(alignmentToleranceRadians))
                {
                    throw new InvalidOperationException("无法将已到位的自转舵角交接给XYTh："
                        + adapter.LastFailureReason);
                }

                // 轮组相对自转只依赖本次到位后闭合的轮角变化，避免跨控制器启动读取绝对航向。
                bool useRelativeWheelOdometry = FeedbackMode == InPlaceRotationFeedbackMode.RelativeWheelOdometry;
                // The `as` cast yields null for other provider types, which the next check turns
                // into an exception.
                var wheelStateProvider = useRelativeWheelOdometry
                    ? stateProvider as WheelFeedbackVehicleStateProvider
                    : null;
                if (useRelativeWheelOdometry && wheelStateProvider == null)
                {
                    throw new InvalidOperationException(
                        "轮组相对角度自转需要WheelFeedbackVehicleStateProvider。");
                }
                // The relative target stays unnormalized because the current angle starts at 0 and
                // the error is a plain difference. The absolute target is normalized and compared
                // by shortest difference, so target 170 against current -170 gives an error of
                // magnitude 20, not 340.
                targetAngle = useRelativeWheelOdometry
                    ? AngleTarget
                    : (float)AngleMath.NormalizeDegrees(AngleTarget);
                currentAngle = useRelativeWheelOdometry
                    ? 0f : ReadCurrentAngleDegrees(stateProvider);

                // The PID reads its feedback through this captured variable, so it must be updated
                // before every `GetResponse` call.
                float cachedCurrentAngle = currentAngle;
                thPid = new PIDController(() => cachedCurrentAngle, pidParameters.Kp, 0, 0, 0, 0, -1, -1);
                thPid.ChangeParameters(pidParameters.Kp, pidParameters.Ki, pidParameters.Kd,
                    pidParameters.MaxI, pidParameters.DeadZone,
                    pidParameters.OutputUpperThreshold, pidParameters.SpeedAccPerSec);

                var lastCommandTime = DateTime.Now;
                var rotationStarted = DateTime.Now;
                // Trapezoidal integration state for relative mode; the accumulated angle starts at
                // zero at handover.
                double accumulatedWheelAngleRadians = 0;
                double previousWheelOmegaRadiansPerSecond = 0;
                double previousWheelTimestampSeconds = 0;
                bool hasPreviousWheelSample = false;
                while (true)
                {
                    // Checked at the top of every cycle, so cycles spent stopped in the dead zone
                    // or waiting for samples also count.
                    if ((DateTime.Now - rotationStarted).TotalSeconds > rotationTimeoutSeconds)
                    {
                        throw new TimeoutException($"原地自转超过{rotationTimeoutSeconds:F1}s仍未到位。");
                    }
                    if (useRelativeWheelOdometry)
                    {
                        // If no wheel sample has arrived yet, the drive is stopped and the loop
                        // waits. Once a sample has been seen, a later read failure throws.
                        if (!wheelStateProvider.TryGetWheelTwist(
                            out var wheelTwist, out var wheelTimestampSeconds))
                        {
                            CommandAngularSpeedObserver?.Invoke(0);
                            adapter.StopXYThDrivePreserveSteeringState();
                            if (hasPreviousWheelSample)
                            {
                                throw new InvalidOperationException(
                                    "原地自转期间轮组角速度不可用：" + wheelStateProvider.LastFailureReason);
                            }
                            yield return true;
                            continue;
                        }
                        if (hasPreviousWheelSample)
                        {
                            double wheelDeltaTimeSeconds = wheelTimestampSeconds
                                - previousWheelTimestampSeconds;
                            // Equal or decreasing timestamps throw, so a repeated sample is
                            // rejected rather than integrated with zero time.
                            if (!NumericGuard.IsFinite(wheelDeltaTimeSeconds) || wheelDeltaTimeSeconds <= 0)
                            {
                                throw new InvalidOperationException(
                                    "轮组角速度采样时间没有单调递增。");
                            }
                            // Trapezoid rule: previous ω = 0.2 rad/s, current ω = 0.4 rad/s and dt
                            // = 0.1 s add 0.5 × 0.6 × 0.1 = 0.03 rad.
                            accumulatedWheelAngleRadians += 0.5
                                * (previousWheelOmegaRadiansPerSecond
                                    + wheelTwist.OmegaRadiansPerSecond)
                                * wheelDeltaTimeSeconds;
                        }

                        previousWheelOmegaRadiansPerSecond = wheelTwist.OmegaRadiansPerSecond;
                        previousWheelTimestampSeconds = wheelTimestampSeconds;
                        hasPreviousWheelSample = true;
                        currentAngle = (float)AngleMath.RadiansToDegrees(
                            accumulatedWheelAngleRadians);
                    }
                    else
                    {
                        currentAngle = ReadCurrentAngleDegrees(stateProvider);
                    }
                    cachedCurrentAngle = currentAngle;
                    float s = thPid.GetResponse(targetAngle,
                        !useRelativeWheelOdometry, false, false);
                    float angleErrorDegrees = useRelativeWheelOdometry
                        ? targetAngle - currentAngle
                        : (float)AngleMath.ShortestDifferenceDegrees(targetAngle, currentAngle);
                    // 使用角度死区做实际到位判定，避免PID死区未生效时出现底盘速度指令和里程计角度互相追赶。
                    if (Math.Abs(angleErrorDegrees) <= pidParameters.DeadZone)
                    {
                        // Inside the angle dead zone the drive is stopped every cycle. The loop
                        // exits only once `thPid.IsArrived(0f)` also holds, otherwise it keeps
                        // waiting, still subject to the timeout.
                        CommandAngularSpeedObserver?.Invoke(0);
                        adapter.StopXYThDrivePreserveSteeringState();
                        if (thPid.IsArrived(0f))
                        {
                            break;
                        }
                        yield return true;
                    }
                    else
                    {
                        // The sign is taken from the error, not from the PID output. For example,
                        // s = 0.5 with a minimum of 2 and an error of -3 becomes s = -2.
                        if (Math.Abs(s) > 1e-6f && Math.Abs(s) < minimumAngularSpeedDegreesPerSecond)
                        {
                            s = Math.Sign(angleErrorDegrees) * minimumAngularSpeedDegreesPerSecond;
                        }
                        // An output of practically zero stops the drive instead of sending a
                        // command.
                        if (Math.Abs(s) <= 1e-6f)
                        {
                            CommandAngularSpeedObserver?.Invoke(0);
                            adapter.StopXYThDrivePreserveSteeringState();
                            yield return true;
                        }
                        else
                        {
                        CommandAngularSpeedObserver?.Invoke(s);
                        // The interval between successive commands is passed to `SendBodyTwist`;
                        // the first one is measured from just before the loop started.
                        var now = DateTime.Now;
                        var interval = now - lastCommandTime;
                        lastCommandTime = now;

                        float omegaRadiansPerSecond =
                            (float)AngleMath.DegreesToRadians(s);
                        // Zero linear velocity and only yaw rate, converted from degrees to
                        // radians.
                        if (!adapter.SendBodyTwist(new Twist2D(0, 0, omegaRadiansPerSecond), interval))
                        {
                            throw new InvalidOperationException("安全XYTh原地旋转底盘解算失败："
                                + adapter.LastFailureReason);
                        }

                            yield return true;
                        }
                    }
                }

                CommandAngularSpeedObserver?.Invoke(0);
                adapter.StopXYThDrivePreserveSteeringState();
                // Only absolute-heading mode waits for localization recovery, because relative
                // mode does not use the localized heading.
                if (!useRelativeWheelOdometry && IsLocalizationRecoveryPending(stateProvider))
                {
                    // After recovery is requested, each cycle keeps the drive stopped until a
                    // state reads successfully and no jump candidate remains. It gives up after
                    // `ParkingDetourJumpConfirmationTimeoutSeconds`.
                    BeginPostRotationPositionRecovery(stateProvider);
                    var recoveryStarted = DateTime.Now;
                    // 旋转控制器已经停车，恢复采样必须由本步完成，不能交给尚未运行的下一步。
                    while (true)
                    {
                        adapter.StopXYThDrivePreserveSteeringState();
                        if (stateProvider.TryGetState(out _)
                            && !IsLocalizationRecoveryPending(stateProvider))
                        {
                            break;
                        }
                        if ((DateTime.Now - recoveryStarted).TotalSeconds
                            > config.ParkingDetourJumpConfirmationTimeoutSeconds)
                        {
                            throw new InvalidOperationException(
                                "原地自转完成后Detour位置在限定时间内未恢复。"
                                + GetStateProviderFailureReason(stateProvider));
                        }
                        yield return true;
                    }
                }

                // The wheel-forward step runs nested inside this iterator, with its cycles
                // forwarded as this step's own. A `false` from it ends forwarding, and its
                // `Completed` flag decides success.
                var wheelPreparation = new PrepareWheelsForward();
                foreach (var keepRunning in wheelPreparation.Get())
                {
                    if (!keepRunning) break;
                    yield return true;
                }
                if (!wheelPreparation.Completed)
                {
                    throw new InvalidOperationException("原地自转完成后舵轮未能稳定回到车头方向。");
                }

                Console.WriteLine(useRelativeWheelOdometry
                    ? $"final relative wheel rotate to {currentAngle:F2}deg, wheels forward"
                    : $"final rotate to {targetAngle}, wheels forward");
            }
            finally
            {
                // Runs on normal completion, on any exception and on enumerator disposal.
                CommandAngularSpeedObserver?.Invoke(0);
                adapter.StopImmediately();
            }
        }

        /// <summary>
        /// Tolerance and stable time may be zero, while the timeouts, minimum speed, dead zone,
        /// output limit, acceleration and Kp must be strictly positive. The target must be finite,
        /// relative targets must satisfy |angle| &lt; 180, and the minimum speed must not exceed
        /// the maximum.
        /// </summary>
        private void ValidateParameters(PIDParams pidParameters,
            float wheelAlignmentToleranceDegrees,
            float minimumAngularSpeedDegreesPerSecond,
            float rotationTimeoutSeconds)
        {
            EnsureFinitePositive(wheelAlignmentToleranceDegrees,
                nameof(WheelAlignmentToleranceDegrees), allowZero: true);
            EnsureFinitePositive(WheelAlignmentStableSeconds,
                nameof(WheelAlignmentStableSeconds), allowZero: true);
            EnsureFinitePositive(WheelAlignmentTimeoutSeconds,
                nameof(WheelAlignmentTimeoutSeconds));
            EnsureFinitePositive(minimumAngularSpeedDegreesPerSecond,
                nameof(MinimumAngularSpeedDegreesPerSecond));
            EnsureFinitePositive(rotationTimeoutSeconds,
                nameof(RotationTimeoutSeconds));
            if (float.IsNaN(AngleTarget) || float.IsInfinity(AngleTarget))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(AngleTarget), "原地自转目标角度必须是有限值。");
            }
            if (!Enum.IsDefined(typeof(InPlaceRotationFeedbackMode), FeedbackMode))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(FeedbackMode), "原地自转反馈模式无效。");
            }
            if (FeedbackMode == InPlaceRotationFeedbackMode.RelativeWheelOdometry
                && Math.Abs(AngleTarget) >= 180f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(AngleTarget), "轮组相对自转角度必须满足-180° < angle < 180°。");
            }
            if (pidParameters == null)
            {
                throw new InvalidOperationException("原地自转PID参数读取结果为空。");
            }
            EnsureFinitePositive(pidParameters.DeadZone,
                "PidparamsRead.DeadZone");
            EnsureFinitePositive(pidParameters.OutputUpperThreshold,
                "PidparamsRead.OutputUpperThreshold");
            EnsureFinitePositive(pidParameters.SpeedAccPerSec,
                "PidparamsRead.SpeedAccPerSec");
            EnsureFinitePositive(pidParameters.Kp, "PidparamsRead.Kp");
            if (minimumAngularSpeedDegreesPerSecond > pidParameters.OutputUpperThreshold)
            {
                throw new InvalidOperationException(
                    "原地自转最小有效角速度不能大于最大角速度。");
            }
        }

        /// <summary>
        /// Sources are tried in a fixed order: `ThetaReader` first, then the wheel-feedback
        /// provider, then the Detour provider, then any provider's full state yaw. A missing or
        /// invalid heading throws rather than returning a value. Only the `ThetaReader` result is
        /// normalized here.
        /// </summary>
        private float ReadCurrentAngleDegrees(IVehicleStateProvider stateProvider)
        {
            if (ThetaReader != null)
            {
                float thetaDegrees = ThetaReader();
                if (float.IsNaN(thetaDegrees) || float.IsInfinity(thetaDegrees))
                {
                    throw new InvalidOperationException("自定义航向读取结果不是有效角度。");
                }
                return (float)AngleMath.NormalizeDegrees(thetaDegrees);
            }

            if (stateProvider is WheelFeedbackVehicleStateProvider wheelStateProvider)
            {
                if (!wheelStateProvider.TryGetHeadingRadians(out double headingRadians))
                {
                    throw new InvalidOperationException(
                        "无法从Detour状态源读取有效车辆航向。"
                        + wheelStateProvider.LastHeadingFailureReason);
                }
                return (float)AngleMath.RadiansToDegrees(headingRadians);
            }

            if (stateProvider is DetourVehicleStateProvider detourStateProvider)
            {
                if (!detourStateProvider.TryGetHeadingRadians(out double headingRadians))
                {
                    throw new InvalidOperationException(
                        "无法从Detour状态源读取有效车辆航向。"
                        + detourStateProvider.LastHeadingFailureReason);
                }
                return (float)AngleMath.RadiansToDegrees(headingRadians);
            }

            // A null provider takes this branch and throws, with an empty failure reason.
            if (stateProvider == null || !stateProvider.TryGetState(out var state))
            {
                throw new InvalidOperationException(
                    "无法从Detour状态源读取有效车辆航向。"
                    + GetStateProviderFailureReason(stateProvider));
            }
            return (float)AngleMath.RadiansToDegrees(state.PoseInWorld.YawRadians);
        }

        /// <summary>
        /// Only the two known provider types support recovery; for any other type this does
        /// nothing.
        /// </summary>
        private static void BeginPostRotationPositionRecovery(
            IVehicleStateProvider stateProvider)
        {
            if (stateProvider is WheelFeedbackVehicleStateProvider wheelStateProvider)
            {
                wheelStateProvider.BeginPostRotationPositionRecovery();
            }
            else if (stateProvider is DetourVehicleStateProvider detourStateProvider)
            {
                detourStateProvider.BeginPostRotationPositionRecovery();
            }
        }

        /// <summary>
        /// Returns an empty string for unknown types and for null.
        /// </summary>
        private static string GetStateProviderFailureReason(
            IVehicleStateProvider stateProvider)
        {
            if (stateProvider is WheelFeedbackVehicleStateProvider wheelStateProvider)
            {
                return wheelStateProvider.LastFailureReason;
            }
            if (stateProvider is DetourVehicleStateProvider detourStateProvider)
            {
                return detourStateProvider.LastFailureReason;
            }
            return string.Empty;
        }

        /// <summary>
        /// For the wheel provider, recovery is pending only when diagnostics are available and
        /// report an active jump candidate. Other provider types always return false, so the
        /// recovery wait is skipped for them.
        /// </summary>
        private static bool IsLocalizationRecoveryPending(
            IVehicleStateProvider stateProvider)
        {
            if (stateProvider is WheelFeedbackVehicleStateProvider wheelStateProvider)
            {
                return wheelStateProvider.TryGetLatestDetourDiagnostics(
                    out bool jumpCandidateActive, out _, out _, out _, out _,
                    out _, out _)
                    && jumpCandidateActive;
            }
            if (stateProvider is DetourVehicleStateProvider diagnosticStateProvider)
            {
                return diagnosticStateProvider.IsJumpCandidateActive;
            }
            return false;
        }

        /// <summary>
        /// NaN and infinity always fail. With `allowZero`, 0 passes and negatives fail; without it,
        /// 0 also fails.
        /// </summary>
        private static void EnsureFinitePositive(float value, string parameterName,
            bool allowZero = false)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)
                || (allowZero ? value < 0f : value <= 0f))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName, "原地自转参数必须是有效的正数。");
            }
        }

    }
}
