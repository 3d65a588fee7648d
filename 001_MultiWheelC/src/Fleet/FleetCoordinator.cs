/*
 * Runs one fleet coordination cycle. It estimates the fleet state from member samples, gets a
 * fleet-centre command from FleetController, and slows the whole fleet uniformly according to the
 * worst member layout error. The command is then split over the frozen layout and corrected per
 * member. Start must supply a layout and a trajectory, and ExecuteCycle is then called once per
 * cycle. The layout reference, the completed and faulted flags and LastFailureReason make up the
 * state shared across cycles. Every path except CommandGenerated returns a zero-scale output whose
 * fleet command is a stop command. When a layout is active, each member also gets an explicit stop
 * command.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;
using MultiWheelC.Trajectory;

namespace MultiWheelC.Fleet
{
    /// <summary>车队协调器：估计车队状态、按布局分配成员命令并函数内限制所有底盘速度。</summary>
    public sealed class FleetCoordinator
    {
        /// <summary>
        /// Shared empty read-only lists, used for outputs built before any layout is active so no
        /// new arrays are created.
        /// </summary>
        private static readonly IReadOnlyList<FleetMemberLayoutError> EmptyMemberErrors =
            Array.AsReadOnly(Array.Empty<FleetMemberLayoutError>());
        private static readonly IReadOnlyList<FleetMemberCommand> EmptyMemberCommands =
            Array.AsReadOnly(Array.Empty<FleetMemberCommand>());

        private readonly FleetStateEstimator _stateEstimator;
        private readonly FleetController _fleetController;
        private readonly FleetMemberCommandCorrector _memberCommandCorrector;
        private readonly double _memberPositionErrorWarningMeters;
        private readonly double _maximumMemberPositionErrorMeters;
        private readonly double _memberYawErrorWarningRadians;
        private readonly double _maximumMemberYawErrorRadians;
        /// <summary>
        /// Set by Start and never cleared here, not even by Cancel. After a cancel, ExecuteCycle
        /// still knows the layout and returns per-member stop commands.
        /// </summary>
        private FleetLayout? _activeLayout;
        private bool _isCompleted;
        /// <summary>
        /// Faulted and completed are never both set: Fail clears completed, and Start and Cancel
        /// clear both.
        /// </summary>
        private bool _isFaulted;

        /// <summary>构造车队协调器。</summary>
        public FleetCoordinator(
            FleetStateEstimator stateEstimator,
            FleetController fleetController,
            FleetMemberCommandCorrector memberCommandCorrector,
            double memberPositionErrorWarningMeters,
            double maximumMemberPositionErrorMeters,
            double memberYawErrorWarningRadians,
            double maximumMemberYawErrorRadians)
        {
            _stateEstimator = stateEstimator ?? throw new ArgumentNullException(nameof(stateEstimator));
            _fleetController = fleetController ?? throw new ArgumentNullException(nameof(fleetController));
            _memberCommandCorrector = memberCommandCorrector ??
                throw new ArgumentNullException(nameof(memberCommandCorrector));
            NumericGuard.EnsureFiniteNonNegative(
                memberPositionErrorWarningMeters,
                nameof(memberPositionErrorWarningMeters));
            NumericGuard.EnsureFinitePositive(
                maximumMemberPositionErrorMeters,
                nameof(maximumMemberPositionErrorMeters));
            NumericGuard.EnsureFiniteNonNegative(
                memberYawErrorWarningRadians,
                nameof(memberYawErrorWarningRadians));
            NumericGuard.EnsureFinitePositive(
                maximumMemberYawErrorRadians,
                nameof(maximumMemberYawErrorRadians));
            // Each warning threshold must be strictly below its stop threshold. This keeps the
            // denominator in CalculateScale positive and nonzero.
            if (memberPositionErrorWarningMeters >= maximumMemberPositionErrorMeters)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(memberPositionErrorWarningMeters),
                    "成员位置误差警告阈值必须小于停止阈值。");
            }

            if (memberYawErrorWarningRadians >= maximumMemberYawErrorRadians)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(memberYawErrorWarningRadians),
                    "成员航向误差警告阈值必须小于停止阈值。");
            }

            // A yaw error magnitude larger than π cannot occur, so a higher stop limit could never
            // be reached.
            if (maximumMemberYawErrorRadians > Math.PI)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumMemberYawErrorRadians),
                    "成员航向误差上限不能大于π。");
            }

            _memberPositionErrorWarningMeters = memberPositionErrorWarningMeters;
            _maximumMemberPositionErrorMeters = maximumMemberPositionErrorMeters;
            _memberYawErrorWarningRadians = memberYawErrorWarningRadians;
            _maximumMemberYawErrorRadians = maximumMemberYawErrorRadians;
            LastFailureReason = string.Empty;
        }

        /// <summary>当前激活的车队布局；未启动时为空。</summary>
        public FleetLayout? ActiveLayout => _activeLayout;

        /// <summary>协调器是否已启动且尚未终止。</summary>
        public bool IsActive => _activeLayout != null && !_isCompleted && !_isFaulted &&
            _fleetController.IsActive;

        /// <summary>最近一次是否成功到达轨迹路径。</summary>
        public bool IsCompleted => _isCompleted;

        /// <summary>最近一次是否进入安全失败。</summary>
        public bool IsFaulted => _isFaulted;

        /// <summary>最近一次失败或停止原因。</summary>
        public string LastFailureReason { get; private set; }

        /// <summary>供坐标转换和日志复用的轨迹速度方向。</summary>
        public double MotionDirectionInFleetRadians => _fleetController.MotionDirectionInFleetRadians;

        /// <summary>以冻结布局和共享路径启动协调器。</summary>
        public void Start(FleetLayout layout, Trajectory2D trajectory)
        {
            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            if (trajectory == null)
            {
                throw new ArgumentNullException(nameof(trajectory));
            }

            // The controller is started before any coordinator state changes, so if it throws, the
            // previous layout and flags are kept.
            _fleetController.Start(trajectory);
            _activeLayout = layout;
            _isCompleted = false;
            _isFaulted = false;
            LastFailureReason = string.Empty;
        }

        /// <summary>执行一个速度批处理完成后的车队协调周期。</summary>
        public FleetCoordinationCycleResult ExecuteCycle(
            IReadOnlyList<FleetMemberStateSample> memberStates,
            double targetTimestampSeconds,
            double deltaTimeSeconds,
            out FleetCoordinationCycleOutput output)
        {
            if (memberStates == null)
            {
                throw new ArgumentNullException(nameof(memberStates));
            }

            NumericGuard.EnsureFiniteNonNegative(
                targetTimestampSeconds,
                nameof(targetTimestampSeconds));
            // The arguments are checked before the state checks, so invalid input throws even when
            // the coordinator is idle.
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));

            // The state checks run in a fixed order: no layout, then faulted, then completed, then
            // controller inactive. A faulted run keeps reporting its stored reason until Start or
            // Cancel.
            if (_activeLayout == null)
            {
                output = CreateOutput(
                    null,
                    EmptyMemberErrors,
                    EmptyMemberCommands,
                    "车队布局尚未激活。");
                return FleetCoordinationCycleResult.Inactive;
            }

            if (_isFaulted)
            {
                output = CreateStopOutput(null, EmptyMemberErrors, LastFailureReason);
                return FleetCoordinationCycleResult.Faulted;
            }

            if (_isCompleted)
            {
                output = CreateStopOutput(null, EmptyMemberErrors, string.Empty);
                return FleetCoordinationCycleResult.Completed;
            }

            // This is reached after Cancel, or when the controller stopped on its own. No state is
            // estimated, but each member still gets a stop command.
            if (!_fleetController.IsActive)
            {
                output = CreateStopOutput(
                    null,
                    EmptyMemberErrors,
                    "车队中心控制器尚未启动或已经取消。");
                return FleetCoordinationCycleResult.Inactive;
            }

            var estimate = _stateEstimator.Estimate(
                _activeLayout,
                memberStates,
                targetTimestampSeconds);
            // A missing state is reported as WaitingForState, not as a fault. The member errors
            // from the estimate are still returned for diagnostics.
            if (!estimate.IsAvailable || !estimate.State.HasValue)
            {
                output = CreateStopOutput(
                    null,
                    estimate.MemberErrors,
                    estimate.UnavailableReason);
                return FleetCoordinationCycleResult.WaitingForState;
            }

            var state = estimate.State.Value;
            // The layout check runs before the controller is asked for a command. A member at a
            // stop threshold therefore faults the run without calling the controller in that
            // cycle.
            double layoutSpeedScale = CalculateLayoutSpeedScale(
                estimate.MemberErrors,
                out string? layoutFailureReason,
                out string layoutLimitingReason);
            if (layoutFailureReason != null)
            {
                // The controller did not fail here, so it must be cancelled to stop its tracking.
                return Fail(
                    state,
                    estimate.MemberErrors,
                    layoutFailureReason,
                    out output,
                    cancelController: true);
            }

            var commandResult = _fleetController.ComputeCommand(
                state,
                deltaTimeSeconds,
                out FleetMotionCommand requestedFleetCommand);

            if (commandResult == FleetControlCycleResult.CommandGenerated)
            {
                // Scaling happens before decomposition, so every member command comes from the
                // already-slowed fleet command.
                var limitedFleetCommand = ScaleFleetCommand(requestedFleetCommand, layoutSpeedScale);
                var baseMemberCommands = FleetKinematics.Decompose(_activeLayout, limitedFleetCommand);
                // The corrector may raise speeds only when no member error is above its warning
                // threshold, which means the scale is exactly 1.0.
                var correctedMemberCommands = _memberCommandCorrector.Correct(
                    _activeLayout,
                    baseMemberCommands,
                    estimate.MemberErrors,
                    allowSpeedIncrease: layoutSpeedScale >= 1.0);
                output = new FleetCoordinationCycleOutput(
                    state,
                    estimate.MemberErrors,
                    limitedFleetCommand,
                    baseMemberCommands,
                    correctedMemberCommands,
                    layoutSpeedScale,
                    layoutLimitingReason);
                return FleetCoordinationCycleResult.CommandGenerated;
            }

            if (commandResult == FleetControlCycleResult.Completed)
            {
                // The completed flag is kept, so later cycles return Completed through the early
                // check without estimating state.
                _isCompleted = true;
                output = CreateStopOutput(state, estimate.MemberErrors, string.Empty);
                return FleetCoordinationCycleResult.Completed;
            }

            if (commandResult == FleetControlCycleResult.Faulted)
            {
                // A blank controller reason is replaced by a generic message, so the stored reason
                // is not empty.
                string failureReason = string.IsNullOrWhiteSpace(_fleetController.LastFailureReason)
                    ? "车队中心轨迹控制失败。"
                    : _fleetController.LastFailureReason;
                // The controller has already failed, either inside its core or during GCP
                // conversion, so it is not cancelled again.
                return Fail(
                    state,
                    estimate.MemberErrors,
                    failureReason,
                    out output,
                    cancelController: false);
            }

            // This is reached when the controller returns Inactive, for example when its core
            // produced no command.
            output = CreateStopOutput(
                state,
                estimate.MemberErrors,
                "车队中心控制器当前未生成命令。");
            return FleetCoordinationCycleResult.Inactive;
        }

        /// <summary>外部取消协调器并清除执行状态。</summary>
        public void Cancel()
        {
            // The layout is kept, so ExecuteCycle after Cancel returns Inactive with per-member
            // stop commands, not the result for a missing layout.
            _fleetController.Cancel();
            _isCompleted = false;
            _isFaulted = false;
            LastFailureReason = string.Empty;
        }

        /// <summary>
        /// Returns the lowest speed scale over all members and their two error kinds, starting from
        /// 1.0. The first member at a stop threshold ends the loop: it returns 0 and sets
        /// failureReason. An empty error list gives 1.0. limitingReason names the member and error
        /// that gave the final minimum. Because the comparison is strict, the earlier entry wins a
        /// tie.
        /// </summary>
        private double CalculateLayoutSpeedScale(
            IReadOnlyList<FleetMemberLayoutError> memberErrors,
            out string? failureReason,
            out string limitingReason)
        {
            double scale = 1.0;
            failureReason = null;
            limitingReason = string.Empty;

            for (int index = 0; index < memberErrors.Count; index++)
            {
                var member = memberErrors[index];
                var error = member.ActualPoseInExpectedVehicleFrame;
                // This is the Euclidean distance of the member's actual position from its expected
                // position, in the expected vehicle frame. For example, an error of (0.03, 0.04)
                // gives 0.05 m.
                double positionMagnitude = Math.Sqrt(error.XMeters * error.XMeters + error.YMeters * error.YMeters);
                double yawMagnitude = Math.Abs(error.YawRadians);

                // The check uses greater-or-equal, so an error exactly at the threshold stops the
                // fleet.
                if (positionMagnitude >= _maximumMemberPositionErrorMeters)
                {
                    failureReason = $"车辆{member.VehicleId}相对布局位置误差" +
                        $"{positionMagnitude:F3}m达到停止阈值。";
                    return 0.0;
                }

                if (yawMagnitude >= _maximumMemberYawErrorRadians)
                {
                    failureReason = $"车辆{member.VehicleId}相对布局航向误差" +
                        $"{AngleMath.RadiansToDegrees(yawMagnitude):F2}°" +
                        "达到停止阈值。";
                    return 0.0;
                }

                double positionScale = CalculateScale(
                    positionMagnitude,
                    _memberPositionErrorWarningMeters,
                    _maximumMemberPositionErrorMeters);
                if (positionScale < scale)
                {
                    scale = positionScale;
                    limitingReason = $"车辆{member.VehicleId}相对布局位置误差" +
                        $"{positionMagnitude:F3}m，车队统一速度比例" +
                        $"降至{scale:F3}。";
                }

                double yawScale = CalculateScale(
                    yawMagnitude,
                    _memberYawErrorWarningRadians,
                    _maximumMemberYawErrorRadians);
                if (yawScale < scale)
                {
                    scale = yawScale;
                    limitingReason = $"车辆{member.VehicleId}相对布局航向误差" +
                        $"{AngleMath.RadiansToDegrees(yawMagnitude):F2}°，" +
                        $"车队统一速度比例降至{scale:F3}。";
                }
            }

            return scale;
        }

        /// <summary>
        /// Falls linearly from 1 at the warning threshold to 0 at the stop threshold. With warning
        /// 0.02, stop 0.10 and error 0.06, it gives (0.10 - 0.06) / (0.10 - 0.02) = 0.5. The caller
        /// has already returned for errors at or above stop, so the result here is above 0 and at
        /// most 1.
        /// </summary>
        private static double CalculateScale(
            double errorMagnitude,
            double warningThreshold,
            double stopThreshold)
        {
            if (errorMagnitude <= warningThreshold)
            {
                return 1.0;
            }

            return (stopThreshold - errorMagnitude) / (stopThreshold - warningThreshold);
        }

        /// <summary>
        /// All three components are multiplied by the same factor. The ratio of turn rate to linear
        /// speed stays the same, so only the speed along the curve changes. The reference point is
        /// kept.
        /// </summary>
        private static FleetMotionCommand ScaleFleetCommand(FleetMotionCommand command, double speedScale)
        {
            var twist = command.TwistAtReferencePoint;
            return new FleetMotionCommand(
                command.ReferencePointInFleet,
                new Twist2D(
                    twist.VxMetersPerSecond * speedScale,
                    twist.VyMetersPerSecond * speedScale,
                    twist.OmegaRadiansPerSecond * speedScale));
        }

        private FleetCoordinationCycleResult Fail(
            FleetState state,
            IReadOnlyList<FleetMemberLayoutError> memberErrors,
            string reason,
            out FleetCoordinationCycleOutput output,
            bool cancelController = true)
        {
            // Callers pass false when the controller has already faulted itself, and true when the
            // failure comes from the coordinator's own layout check.
            if (cancelController)
            {
                _fleetController.Cancel();
            }

            _isFaulted = true;
            _isCompleted = false;
            // The stored reason is the same text placed in the output.
            LastFailureReason = reason ?? string.Empty;
            output = CreateStopOutput(state, memberErrors, LastFailureReason);
            return FleetCoordinationCycleResult.Faulted;
        }

        private FleetCoordinationCycleOutput CreateStopOutput(
            FleetState? state,
            IReadOnlyList<FleetMemberLayoutError> memberErrors,
            string reason)
        {
            // When a layout exists, the stop command is split per member, so every vehicle gets
            // its own zero command instead of an empty list.
            var stopMemberCommands = _activeLayout == null
                ? EmptyMemberCommands
                : FleetKinematics.Decompose(_activeLayout, FleetMotionCommand.Stop());
            return CreateOutput(state, memberErrors, stopMemberCommands, reason);
        }

        /// <summary>
        /// Stop outputs use the same list for base and corrected member commands, a stop fleet
        /// command, and a speed scale of 0.
        /// </summary>
        private static FleetCoordinationCycleOutput CreateOutput(
            FleetState? state,
            IReadOnlyList<FleetMemberLayoutError> memberErrors,
            IReadOnlyList<FleetMemberCommand> memberCommands,
            string reason)
        {
            return new FleetCoordinationCycleOutput(
                state,
                memberErrors,
                FleetMotionCommand.Stop(),
                memberCommands,
                memberCommands,
                0.0,
                reason);
        }
    }
}
