/*
 * Drives one fleet member through a prepare, ready, active life cycle on top of its own chassis
 * adapter. A rolling or spin preparation call stops and resets the chassis, records the plan, mode
 * and direction, and asks the adapter to steer the wheels. Repeated UpdatePreparation calls
 * accumulate time spent within tolerance until the state becomes Ready. Activate re-checks
 * alignment, switches the chassis into the prepared mode, becomes Active and arms a deadline;
 * Execute forwards twists only while that deadline holds. Every failure path goes through Fail,
 * which stops the chassis and leaves Faulted until a new preparation or Stop.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Fleet {
    /// <summary>
    /// 编组成员车本地代理。
    ///
    /// 代理只持有车辆自身底盘适配器。主车未来通过协议发来的只能是任务编号、动作类型和
    /// 模态运动方向；代理自己识别舵轮水平/原地旋转状态，再按本地语义命令底盘。
    ///
    /// 所有角度单位均为弧度。速度命令使用车体速度 t=(vx,vy,omega)，分别为米/秒和弧度/秒。
    /// </summary>
    public sealed class FleetMemberAgent {
        /// <summary>
        /// Linear or angular speeds at or below this magnitude count as zero when matching a twist
        /// against the prepared mode.
        /// </summary>
        private const double MotionDeadband = 1.0e-6;

        private readonly MultiWheelChassisAdapter _adapter;
        /// <summary>
        /// Used in radians for rolling alignment checks and converted to degrees for the spin
        /// preparation calls.
        /// </summary>
        private readonly double _alignmentToleranceRadians;
        /// <summary>
        /// Zero means the first aligned update already reaches Ready.
        /// </summary>
        private readonly double _alignmentStableSeconds;
        /// <summary>
        /// Reset to zero by any misaligned sample, a new preparation, lost alignment in Activate,
        /// and Stop.
        /// </summary>
        private double _alignedDurationSeconds;
        /// <summary>
        /// Both watchdog fields are null until Activate succeeds and are cleared again by
        /// BeginPreparation and Stop.
        /// </summary>
        private double? _lastAcceptedCommandTimeSeconds;
        private double? _commandDeadlineSeconds;

        public FleetMemberAgent(
            MultiWheelChassisAdapter adapter,
            double alignmentToleranceRadians,
            double alignmentStableSeconds) {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            NumericGuard.EnsureFinitePositive(alignmentToleranceRadians, nameof(alignmentToleranceRadians));
            NumericGuard.EnsureFiniteNonNegative(alignmentStableSeconds, nameof(alignmentStableSeconds));
            // The upper bound rejects a tolerance wider than a half turn.
            if (alignmentToleranceRadians > Math.PI) {
                throw new ArgumentOutOfRangeException(
                    nameof(alignmentToleranceRadians),
                    "舵轮到位容差不能大于π。");
            }

            _alignmentToleranceRadians = alignmentToleranceRadians;
            _alignmentStableSeconds = alignmentStableSeconds;
            // PreparationMode starts null and CurrentPlanId starts at zero, the same values Stop
            // restores.
            State = FleetMemberAgentState.Idle;
            LastFailureReason = string.Empty;
        }

        /// <summary>车队布局和本地诊断使用的成员车号。</summary>
        public int VehicleId => _adapter.VehicleId;

        /// <summary>当前本地生命周期状态。</summary>
        public FleetMemberAgentState State { get; private set; }

        /// <summary>当前任务准备类型；空闲或故障后保留最近一次任务语义。</summary>
        public FleetMemberPreparationMode? PreparationMode { get; private set; }

        /// <summary>当前或最近一次本地动作任务编号；未开始任何任务时为零。</summary>
        public long CurrentPlanId { get; private set; }

        /// <summary>模态运动方向，弧度，仅水平运动模式有效；自转模式保持零。</summary>
        public double MotionDirectionInBodyRadians { get; private set; }

        /// <summary>最近一次失败或拒绝命令的说明；成功准备和启动后清空。</summary>
        public string LastFailureReason { get; private set; }

        /// <summary>最近一次本地接受的速度命令时间；尚未激活或接受速度命令时为空。</summary>
        public double? LastAcceptedCommandTimeSeconds => _lastAcceptedCommandTimeSeconds;

        /// <summary>当前速度命令的本地截止时间；尚无已接受速度命令时为空。</summary>
        public double? CommandDeadlineSeconds => _commandDeadlineSeconds;

        /// <summary>
        /// 开始水平运动模式准备。motionDirectionInBodyRadians 是本地车体系运动方向，弧度。
        /// </summary>
        public bool BeginRollingPreparation(long planId, double motionDirectionInBodyRadians) {
            // Positive ids keep zero free to mean no task, as Stop leaves it.
            ValidatePlanId(planId);
            NumericGuard.EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));
            return BeginPreparation(
                planId,
                FleetMemberPreparationMode.Rolling,
                AngleMath.NormalizeRadians(motionDirectionInBodyRadians));
        }

        /// <summary>开始原地自转模式准备；自转方向由指令符号语义决定，不参与舵轮目标。</summary>
        public bool BeginSpinPreparation(long planId) {
            ValidatePlanId(planId);
            // Spin stores direction zero, so MotionDirectionInBodyRadians stays zero in this mode.
            return BeginPreparation(planId, FleetMemberPreparationMode.Spin, 0.0);
        }

        /// <summary>
        /// 推进本地舵轮准备。deltaTimeSeconds 单位为秒。
        /// 持续处于舵轮到位容差内达到稳定时间后进入 Ready；离开容差则重置稳定计时。
        /// </summary>
        public FleetMemberAgentState UpdatePreparation(double deltaTimeSeconds) {
            // The argument is validated even when no preparation is running.
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            // Once Ready, Active, Idle or Faulted, alignment is no longer sampled here; Activate
            // re-checks it instead.
            if (State != FleetMemberAgentState.Preparing) {
                return State;
            }

            bool isAligned;
            // Only these two exception types become a Faulted state with the exception message;
            // other types propagate to the caller.
            try {
                isAligned = UpdateAndCheckAlignment();
            } catch (InvalidOperationException exception) {
                Fail(exception.Message);
                return State;
            } catch (ArgumentException exception) {
                Fail(exception.Message);
                return State;
            }

            // For spin, UpdateAndCheckAlignment may have called Fail itself and returned false, so
            // this keeps that case from being treated as merely misaligned.
            if (State == FleetMemberAgentState.Faulted) {
                return State;
            }

            // Example: stable time 0.5 s and steps of 0.2 s give 0.2, 0.4, 0.6 and Ready on the
            // third aligned step; one misaligned step in between restarts the count from zero.
            _alignedDurationSeconds = isAligned ? _alignedDurationSeconds + deltaTimeSeconds : 0.0;
            if (isAligned && _alignedDurationSeconds >= _alignmentStableSeconds) {
                State = FleetMemberAgentState.Ready;
                LastFailureReason = string.Empty;
            }
            return State;
        }

        /// <summary>
        /// 执行已经完成准备的成员车。commandReceivedTimeSeconds 与 validForSeconds 单位均为秒。
        /// </summary>
        public bool Activate(
            long planId,
            double commandReceivedTimeSeconds,
            double validForSeconds) {
            NumericGuard.EnsureFiniteNonNegative(commandReceivedTimeSeconds, nameof(commandReceivedTimeSeconds));
            NumericGuard.EnsureFinitePositive(validForSeconds, nameof(validForSeconds));
            // A plan mismatch here only records a reason; it neither stops the chassis nor changes
            // state, unlike Execute.
            if (planId != CurrentPlanId) {
                LastFailureReason = "激活任务编号与当前准备任务不一致。";
                return false;
            }

            // A repeated Activate while Active is only a watchdog poll; validForSeconds is ignored
            // and the deadline is not extended.
            if (State == FleetMemberAgentState.Active) {
                return UpdateCommandWatchdog(commandReceivedTimeSeconds);
            }

            // RejectWhileStopped stops the chassis but keeps the current state, so a Preparing
            // agent can still become Ready later.
            if (State != FleetMemberAgentState.Ready || !PreparationMode.HasValue) {
                return RejectWhileStopped("成员车尚未完成舵轮准备。");
            }

            bool stillAligned;
            try {
                // Wheels may have drifted since Ready, so alignment is checked again without
                // issuing new targets.
                stillAligned = ArePreparedWheelsStillAligned();
            } catch (InvalidOperationException exception) {
                return Fail(exception.Message);
            } catch (ArgumentException exception) {
                return Fail(exception.Message);
            }

            // Lost alignment drops back to Preparing with a fresh timer instead of faulting, so
            // further UpdatePreparation calls can recover Ready.
            if (!stillAligned) {
                State = FleetMemberAgentState.Preparing;
                _alignedDurationSeconds = 0.0;
                return RejectWhileStopped("成员车在激活前失去舵轮到位状态。");
            }

            try {
                if (PreparationMode.Value == FleetMemberPreparationMode.Rolling) {
                    // Rolling mode sets the chassis motion frame along the stored direction; spin
                    // mode asks the adapter to adopt its prepared spin, and a false reply faults
                    // with the adapter's reason when it has one.
                    _adapter.ActivateMotionFrame(MotionDirectionInBodyRadians);
                } else if (!_adapter.AdoptPreparedSpinForXYTh(_alignmentToleranceRadians)) {
                    return Fail(BuildAdapterFailureReason("无法激活已经准备好的原地自转舵轮。"));
                }
            } catch (InvalidOperationException exception) {
                return Fail(exception.Message);
            } catch (ArgumentException exception) {
                return Fail(exception.Message);
            }

            State = FleetMemberAgentState.Active;
            // The deadline starts from this activation's receive time, so the first Execute must
            // arrive by commandReceivedTimeSeconds plus validForSeconds.
            AcceptCommandDeadline(commandReceivedTimeSeconds, validForSeconds);
            LastFailureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// 执行车队统一速度命令。时间单位为秒；validForSeconds 必须覆盖主车发送周期和通信延迟余量。
        /// interval 是本次底盘命令外推积分的实际时间跨度；为空时使用底盘默认值。
        /// </summary>
        public bool Execute(
            long planId,
            FleetMemberCommand command,
            double commandReceivedTimeSeconds,
            double validForSeconds,
            TimeSpan? interval = null) {
            // Invalid arguments throw before any state change, while a wrong plan or vehicle id
            // below faults the agent and stops the chassis.
            ValidatePlanId(planId);
            NumericGuard.EnsureFinite(command.TwistInVehicleBody, nameof(command));
            NumericGuard.EnsureFiniteNonNegative(commandReceivedTimeSeconds, nameof(commandReceivedTimeSeconds));
            NumericGuard.EnsureFinitePositive(validForSeconds, nameof(validForSeconds));

            if (planId != CurrentPlanId) {
                return Fail("速度命令任务编号与当前激活任务不一致。");
            }

            if (command.VehicleId != VehicleId) {
                return Fail($"速度命令属于车辆{command.VehicleId}，当前成员车号为{VehicleId}。");
            }

            // Calls before activation stop the chassis but leave the state as it was.
            if (State != FleetMemberAgentState.Active || !PreparationMode.HasValue) {
                return RejectWhileStopped("成员车尚未激活，不能执行速度命令。");
            }

            // The deadline from the previous accepted command is checked against this command's
            // receive time, so a late command faults instead of reviving motion.
            if (!UpdateCommandWatchdog(commandReceivedTimeSeconds)) {
                return false;
            }

            // Example: a rolling preparation given (0, 0, 0.3) has rotation but no linear part, so
            // it faults here.
            if (!IsCommandCompatibleWithPreparation(command.TwistInVehicleBody)) {
                return Fail("速度命令与本次舵轮准备方式不一致。");
            }

            try {
                if (!_adapter.SendBodyTwist(command.TwistInVehicleBody, interval)) {
                    return Fail(BuildAdapterFailureReason("成员车底盘拒绝执行速度命令。"));
                }
            } catch (InvalidOperationException exception) {
                return Fail(exception.Message);
            } catch (ArgumentException exception) {
                return Fail(exception.Message);
            }

            // The deadline is refreshed only after the chassis has accepted the twist.
            AcceptCommandDeadline(commandReceivedTimeSeconds, validForSeconds);
            LastFailureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// 用当前本地单调时钟检查速度命令是否超时。currentTimeSeconds 单位为秒。
        /// 任务速度命令过期时会执行安全停机。
        /// </summary>
        public bool UpdateCommandWatchdog(double currentTimeSeconds) {
            // Idle, Preparing and Ready return true, so polling outside Active never trips the
            // watchdog; Faulted returns false.
            NumericGuard.EnsureFiniteNonNegative(currentTimeSeconds, nameof(currentTimeSeconds));
            if (State == FleetMemberAgentState.Faulted) {
                return false;
            }

            if (State != FleetMemberAgentState.Active) {
                return true;
            }

            if (!_lastAcceptedCommandTimeSeconds.HasValue || !_commandDeadlineSeconds.HasValue) {
                return Fail("成员车已经激活，但本地命令看门狗尚未初始化。");
            }

            // A time earlier than the last accepted command faults, because the remaining validity
            // can no longer be measured.
            if (currentTimeSeconds < _lastAcceptedCommandTimeSeconds.Value) {
                return Fail("成员车本地单调时钟发生倒退，无法继续校验命令时效。");
            }

            // The deadline is inclusive; with last command 10.0 s and validity 0.3 s, 10.3 passes
            // and 10.31 faults, reporting 0.310 s.
            if (currentTimeSeconds <= _commandDeadlineSeconds.Value) {
                return true;
            }

            double elapsed = currentTimeSeconds - _lastAcceptedCommandTimeSeconds.Value;
            return Fail($"成员车等待主车有效命令超时，最近一次命令距今{elapsed:F3}s。");
        }

        /// <summary>立即停机并将代理置为空闲。</summary>
        public void Stop() {
            // The chassis is stopped before the bookkeeping is cleared; this also leaves Faulted
            // and sets the plan id back to zero.
            _adapter.StopImmediately();
            State = FleetMemberAgentState.Idle;
            PreparationMode = null;
            CurrentPlanId = 0;
            MotionDirectionInBodyRadians = 0.0;
            _alignedDurationSeconds = 0.0;
            ClearCommandWatchdog();
            LastFailureReason = string.Empty;
        }

        /// <summary>
        /// Works from any state, including Active and Faulted, and halts leftover motion before the
        /// new plan is recorded. State is Preparing before the adapter call, so a refusal or an
        /// exception faults under the new plan id and mode.
        /// </summary>
        private bool BeginPreparation(
            long planId,
            FleetMemberPreparationMode mode,
            double motionDirectionInBodyRadians) {
            try {
                _adapter.StopImmediately();
                _adapter.ResetToBodyFrame();
                CurrentPlanId = planId;
                PreparationMode = mode;
                MotionDirectionInBodyRadians = motionDirectionInBodyRadians;
                State = FleetMemberAgentState.Preparing;
                LastFailureReason = string.Empty;
                _alignedDurationSeconds = 0.0;
                ClearCommandWatchdog();
                // The rolling target takes the direction in radians; the spin preparation takes
                // the tolerance converted to degrees.
                bool starterAccepted = mode == FleetMemberPreparationMode.Rolling
                    ? _adapter.PrepareParallelDirection(motionDirectionInBodyRadians)
                    : _adapter.PrepareSpin(
                        alignmentToleranceDegrees: AngleMath.RadiansToDegrees(_alignmentToleranceRadians));
                if (!starterAccepted) {
                    return Fail(BuildAdapterFailureReason("成员车底盘拒绝舵轮准备目标。"));
                }
                return true;
            } catch (InvalidOperationException exception) {
                return Fail(exception.Message);
            } catch (ArgumentException exception) {
                return Fail(exception.Message);
            }
        }

        /// <summary>
        /// Rolling only reads alignment, but spin re-issues PrepareSpin on every update before
        /// reading AreSpinWheelsAligned. A spin refusal calls Fail and returns false, which the
        /// caller detects through State.
        /// </summary>
        private bool UpdateAndCheckAlignment() {
            if (PreparationMode == FleetMemberPreparationMode.Rolling) {
                return _adapter.AreParallelWheelsAligned(
                    MotionDirectionInBodyRadians,
                    _alignmentToleranceRadians);
            }

            if (!_adapter.PrepareSpin(
                alignmentToleranceDegrees: AngleMath.RadiansToDegrees(_alignmentToleranceRadians))) {
                Fail(BuildAdapterFailureReason("成员车底盘无法继续更新原地自转准备。"));
                return false;
            }

            return _adapter.AreSpinWheelsAligned;
        }

        /// <summary>
        /// Mirrors UpdateAndCheckAlignment without re-issuing spin preparation, so Activate reads
        /// alignment without sending new wheel targets.
        /// </summary>
        private bool ArePreparedWheelsStillAligned() {
            return PreparationMode == FleetMemberPreparationMode.Rolling
                ? _adapter.AreParallelWheelsAligned(
                    MotionDirectionInBodyRadians,
                    _alignmentToleranceRadians)
                : _adapter.AreSpinWheelsAligned;
        }

        /// <summary>
        /// A zero twist is always accepted, so the chassis can be told to hold still. Rolling needs
        /// a linear part and may add rotation; spin needs pure rotation, so (0.1, 0, 0.5) is
        /// rejected in spin mode.
        /// </summary>
        private bool IsCommandCompatibleWithPreparation(Twist2D bodyTwist) {
            double linearSpeed = Math.Sqrt(
                bodyTwist.VxMetersPerSecond * bodyTwist.VxMetersPerSecond +
                bodyTwist.VyMetersPerSecond * bodyTwist.VyMetersPerSecond);
            bool hasLinear = linearSpeed > MotionDeadband;
            bool hasRotation = Math.Abs(bodyTwist.OmegaRadiansPerSecond) > MotionDeadband;

            if (!hasLinear && !hasRotation) {
                return true;
            }

            return PreparationMode == FleetMemberPreparationMode.Rolling
                ? hasLinear
                : !hasLinear && hasRotation;
        }

        /// <summary>
        /// Rejects without faulting: the chassis stops and a reason is recorded, but State is left
        /// unchanged.
        /// </summary>
        private bool RejectWhileStopped(string reason) {
            _adapter.StopImmediately();
            LastFailureReason = reason ?? string.Empty;
            return false;
        }

        private void AcceptCommandDeadline(double commandReceivedTimeSeconds, double validForSeconds) {
            // The finite check guards against the sum overflowing; the fields are assigned only
            // after it passes.
            double deadline = commandReceivedTimeSeconds + validForSeconds;
            NumericGuard.EnsureFinite(deadline, nameof(validForSeconds));
            _lastAcceptedCommandTimeSeconds = commandReceivedTimeSeconds;
            _commandDeadlineSeconds = deadline;
        }

        private void ClearCommandWatchdog() {
            _lastAcceptedCommandTimeSeconds = null;
            _commandDeadlineSeconds = null;
        }

        /// <summary>
        /// Returns false so callers can write return Fail(...) in one step.
        /// </summary>
        private bool Fail(string reason) {
            _adapter.StopImmediately();
            State = FleetMemberAgentState.Faulted;
            LastFailureReason = reason ?? string.Empty;
            return false;
        }

        /// <summary>
        /// The adapter's own reason is preferred whenever it is not blank.
        /// </summary>
        private string BuildAdapterFailureReason(string fallbackReason) =>
            string.IsNullOrWhiteSpace(_adapter.LastFailureReason)
                ? fallbackReason
                : _adapter.LastFailureReason;

        /// <summary>
        /// Throws instead of faulting, so a bad id leaves the agent's state untouched.
        /// </summary>
        private static void ValidatePlanId(long planId) {
            if (planId <= 0) {
                throw new ArgumentOutOfRangeException(nameof(planId), "车队动作任务编号必须大于零。");
            }
        }
    }
}
