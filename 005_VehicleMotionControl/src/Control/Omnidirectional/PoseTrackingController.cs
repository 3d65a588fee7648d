/*
 * Drives an omnidirectional base along a world-frame trajectory and brings it to rest at the final
 * pose. Options are copied and validated once, and the copy is used to build the path handler,
 * goal checker and pose feedback controller. Start must be called before Compute. Each Compute
 * projects the body pose onto the path, resolves a reference speed, caps it by a braking envelope,
 * and combines segment feedforward with pose feedback. It then limits speed, acceleration and
 * settled axes in the world frame before rotating the command into the body frame. The
 * terminal-approach latch, hysteresis flags and the previous world command carry over between
 * cycles until Reset clears them.
 */
using System;
using System.Collections.Generic;
using VehicleMotionControl.Control.GoalChecking;
using VehicleMotionControl.Control.PathHandling;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace VehicleMotionControl.Control.Omnidirectional
{
    /// <summary>表示全向移动底盘的位姿跟踪参数。</summary>
    public sealed class PoseTrackingOptions
    {
        /// <summary>获取或设置停车等效固定时延。</summary>
        /// <remarks>
        /// 取值大于零时，速度包络保证以当前速度行驶该时延后再按制动减速度停至零速所需的距离不超过剩余距离。
        /// 取值为零时退化为无时延刹车包络。
        /// 超出硬件时延、实时周期、刹车能力或加速度限制的设置由使用者负责。
        /// </remarks>
        public double StopEquivalentDelaySeconds { get; set; }


        /// <summary>已验证的副本；不会修改调用方提供的选项。</summary>
        internal PoseTrackingOptions CopyAndValidate()
        {
            // MemberwiseClone gives an independent copy because every option is a value type.
            // Later edits to the caller's object therefore never reach a running controller, and
            // all the checks below run on the copy.
            PoseTrackingOptions copy = (PoseTrackingOptions)MemberwiseClone();
            NumericGuard.EnsureFinitePositive(copy.PositionGainPerSecond, nameof(PositionGainPerSecond));
            NumericGuard.EnsureFinitePositive(copy.HeadingGainPerSecond, nameof(HeadingGainPerSecond));
            NumericGuard.EnsureFinitePositive(copy.PositionToleranceMeters, nameof(PositionToleranceMeters));
            NumericGuard.EnsureFinitePositive(copy.YawToleranceRadians, nameof(YawToleranceRadians));
            NumericGuard.EnsureFiniteNonNegative(copy.PositionHysteresisMeters, nameof(PositionHysteresisMeters));
            NumericGuard.EnsureFiniteNonNegative(copy.YawHysteresisRadians, nameof(YawHysteresisRadians));
            // Entry thresholds are tolerance minus hysteresis, so this rule keeps them positive.
            // With the defaults 0.02 and 0.005, a settled flag is first set at 0.015 and cleared
            // only above 0.02.
            if (copy.PositionHysteresisMeters >= copy.PositionToleranceMeters || copy.YawHysteresisRadians >= copy.YawToleranceRadians)
            {
                throw new ArgumentException("迟滞宽度必须小于对应的最终容差。");
            }

            NumericGuard.EnsureFiniteNonNegative(copy.StoppedLinearSpeedMetersPerSecond, nameof(StoppedLinearSpeedMetersPerSecond));
            NumericGuard.EnsureFiniteNonNegative(copy.StoppedAngularSpeedRadiansPerSecond, nameof(StoppedAngularSpeedRadiansPerSecond));
            NumericGuard.EnsureFiniteNonNegative(copy.MaximumBackwardSearchDistanceMeters, nameof(MaximumBackwardSearchDistanceMeters));
            NumericGuard.EnsureFinitePositive(copy.MaximumForwardSearchDistanceMeters, nameof(MaximumForwardSearchDistanceMeters));
            NumericGuard.EnsureFiniteNonNegative(copy.BackwardWindowMeters, nameof(BackwardWindowMeters));
            NumericGuard.EnsureFinitePositive(copy.ForwardWindowMeters, nameof(ForwardWindowMeters));
            NumericGuard.EnsureFiniteNonNegative(copy.StartupRegionMeters, nameof(StartupRegionMeters));
            NumericGuard.EnsureFiniteNonNegative(copy.StartupPreviewDistanceMeters, nameof(StartupPreviewDistanceMeters));
            NumericGuard.EnsureFiniteNonNegative(copy.IntermediateZeroSpeedPreviewDistanceMeters, nameof(IntermediateZeroSpeedPreviewDistanceMeters));
            NumericGuard.EnsureFiniteNonNegative(copy.IntermediateZeroSpeedRecoveryThresholdMetersPerSecond, nameof(IntermediateZeroSpeedRecoveryThresholdMetersPerSecond));
            NumericGuard.EnsureFiniteNonNegative(copy.StopEquivalentDelaySeconds, nameof(StopEquivalentDelaySeconds));
            NumericGuard.EnsureFiniteNonNegative(copy.TerminalBrakingPreviewMeters, nameof(TerminalBrakingPreviewMeters));
            NumericGuard.EnsureFinitePositive(copy.TerminalApproachDistanceMeters, nameof(TerminalApproachDistanceMeters));
            // The approach distance must be strictly greater than the tolerance. The defaults of
            // 0.10 and 0.02 leave 0.08 m of approach before the position tolerance can be met.
            if (copy.TerminalApproachDistanceMeters <= copy.PositionToleranceMeters)
            {
                throw new ArgumentException("终点逼近范围必须大于位置容差。");
            }
            NumericGuard.EnsureFinitePositive(copy.MaximumTerminalApproachSpeedMetersPerSecond, nameof(MaximumTerminalApproachSpeedMetersPerSecond));
            NumericGuard.EnsureFinitePositive(copy.MaximumLinearAccelerationMetersPerSecondSquared, nameof(MaximumLinearAccelerationMetersPerSecondSquared));
            NumericGuard.EnsureFinitePositive(copy.MaximumAngularAccelerationRadiansPerSecondSquared, nameof(MaximumAngularAccelerationRadiansPerSecondSquared));
            return copy;
        }

        /// <summary>获取或设置位置误差转换为期望线速度的增益，单位为每秒。</summary>
        public double PositionGainPerSecond { get; set; } = 1.0;
        /// <summary>获取或设置航向误差转换为期望角速度的增益，单位为每秒。</summary>
        public double HeadingGainPerSecond { get; set; } = 1.0;
        /// <summary>获取或设置最终位置容差，单位为米。</summary>
        public double PositionToleranceMeters { get; set; } = 0.02;
        /// <summary>获取或设置位置容差的重新进入迟滞，单位为米。</summary>
        public double PositionHysteresisMeters { get; set; } = 0.005;
        /// <summary>获取或设置最终航向容差，单位为弧度。</summary>
        public double YawToleranceRadians { get; set; } = 0.02;
        /// <summary>获取或设置航向容差的重新进入迟滞，单位为弧度。</summary>
        public double YawHysteresisRadians { get; set; } = 0.005;
        /// <summary>获取或设置停止检测线速度阈值，单位为米每秒。</summary>
        public double StoppedLinearSpeedMetersPerSecond { get; set; } = 0.01;
        /// <summary>获取或设置停止检测角速度阈值，单位为弧度每秒。</summary>
        public double StoppedAngularSpeedRadiansPerSecond { get; set; } = 0.01;
        /// <summary>获取或设置外部投影查找的向后搜索距离预算，单位为米。</summary>
        public double MaximumBackwardSearchDistanceMeters { get; set; } = 0.1;
        /// <summary>获取或设置外部投影查找的向前搜索距离预算，单位为米。</summary>
        public double MaximumForwardSearchDistanceMeters { get; set; } = 1.0;
        /// <summary>获取或设置参考窗口向后距离，单位为米。</summary>
        public double BackwardWindowMeters { get; set; } = 0.1;
        /// <summary>获取或设置参考窗口向前距离，单位为米。</summary>
        public double ForwardWindowMeters { get; set; } = 1.0;
        /// <summary>获取或设置起步保护区长度，单位为米。</summary>
        public double StartupRegionMeters { get; set; } = 0.02;
        /// <summary>获取或设置起步保护预读距离，单位为米。</summary>
        public double StartupPreviewDistanceMeters { get; set; } = 0.05;
        /// <summary>获取或设置中间零速展望距离，向当前投影前后两侧展望，单位为米。</summary>
        public double IntermediateZeroSpeedPreviewDistanceMeters { get; set; } = 0.05;
        /// <summary>获取或设置中间零速恢复阈值，单位为米每秒；当前参考速度不高于该阈值时才展望中间零速之后的恢复速度。</summary>
        public double IntermediateZeroSpeedRecoveryThresholdMetersPerSecond { get; set; } = 0.01;
        /// <summary>获取或设置终点制动预读距离，单位为米。</summary>
        public double TerminalBrakingPreviewMeters { get; set; } = 0.02;
        /// <summary>获取或设置全向终点位姿修正开关。</summary>
        /// <remarks>关闭后剩余路径距离不超过位置容差即停车，不再修正终点位姿。</remarks>
        public bool EnableTerminalCorrection { get; set; } = true;
        /// <summary>获取或设置进入终点逼近模式的剩余路径距离，单位为米。</summary>
        /// <remarks>必须大于零、有限，并严格大于 <see cref="PositionToleranceMeters" />。</remarks>
        public double TerminalApproachDistanceMeters { get; set; } = 0.10;
        /// <summary>获取或设置终点逼近允许的最大线速度，单位为米每秒。</summary>
        /// <remarks>必须大于零且有限。</remarks>
        public double MaximumTerminalApproachSpeedMetersPerSecond { get; set; } = 0.05;
        /// <summary>获取或设置线速度变化上限，单位为米每秒平方。</summary>
        public double MaximumLinearAccelerationMetersPerSecondSquared { get; set; } = 0.5;
        /// <summary>获取或设置角速度变化上限，单位为弧度每秒平方。</summary>
        public double MaximumAngularAccelerationRadiansPerSecondSquared { get; set; } = 1.0;
    }

    /// <summary>跟踪世界坐标系轨迹、在速度包络内修正位姿误差并停车的全向控制器。</summary>
    public sealed class PoseTrackingController
    {
        /// <summary>
        /// Reference speeds at or below this value count as a stop when the trajectory is scanned
        /// for startup speed and for intermediate-zero recovery.
        /// </summary>
        private const double ZeroSpeedToleranceMetersPerSecond = 1e-6;
        private readonly PoseTrackingOptions _options;
        private readonly ArcLengthPathHandler _pathHandler;
        private readonly StoppedGoalChecker _goalChecker;
        private readonly PoseFeedbackController _feedback;
        /// <summary>
        /// Null until Start is called; EnsureStarted and IsActive both test it.
        /// </summary>
        private Trajectory2D? _trajectory;
        /// <summary>
        /// Last world-frame command, used as the base for acceleration limiting. It is null after
        /// Reset, so the next cycle starts from the measured velocity or from zero.
        /// </summary>
        private Twist2D? _previousCommandInWorld;
        /// <summary>
        /// Settling results from the previous cycle; they decide which hysteresis threshold applies
        /// in the next cycle.
        /// </summary>
        private bool _positionSettled;
        private bool _yawSettled;

        /// <summary>
        /// 创建全向位姿跟踪控制器。
        /// </summary>
        /// <param name="maximumLinearSpeedMetersPerSecond">最大线速度绝对值，必须有限且大于零。</param>
        /// <param name="maximumAngularSpeedRadiansPerSecond">最大角速度绝对值，必须有限且大于零。</param>
        /// <param name="stoppingDecelerationMetersPerSecondSquared">最大制动减速度，必须有限且大于零。</param>
        /// <param name="options">可选参数；省略时使用默认值。</param>
        /// <exception cref="ArgumentException">安全边界或参数组合无效。</exception>
        public PoseTrackingController(double maximumLinearSpeedMetersPerSecond, double maximumAngularSpeedRadiansPerSecond, double stoppingDecelerationMetersPerSecondSquared, PoseTrackingOptions? options = null)
        {
            NumericGuard.EnsureFinitePositive(maximumLinearSpeedMetersPerSecond, nameof(maximumLinearSpeedMetersPerSecond));
            NumericGuard.EnsureFinitePositive(maximumAngularSpeedRadiansPerSecond, nameof(maximumAngularSpeedRadiansPerSecond));
            NumericGuard.EnsureFinitePositive(stoppingDecelerationMetersPerSecondSquared, nameof(stoppingDecelerationMetersPerSecondSquared));
            // All collaborators are built from the validated copy, so they share one consistent
            // set of tolerances and search budgets.
            _options = (options ?? new PoseTrackingOptions()).CopyAndValidate();
            _pathHandler = new ArcLengthPathHandler(_options.MaximumBackwardSearchDistanceMeters, _options.MaximumForwardSearchDistanceMeters);
            _goalChecker = new StoppedGoalChecker(_options.PositionToleranceMeters, _options.YawToleranceRadians, _options.StoppedLinearSpeedMetersPerSecond, _options.StoppedAngularSpeedRadiansPerSecond);
            _feedback = new PoseFeedbackController(_options.PositionGainPerSecond, _options.HeadingGainPerSecond);
            MaximumLinearSpeedMetersPerSecond = maximumLinearSpeedMetersPerSecond;
            MaximumAngularSpeedRadiansPerSecond = maximumAngularSpeedRadiansPerSecond;
            StoppingDecelerationMetersPerSecondSquared = stoppingDecelerationMetersPerSecondSquared;
        }

        /// <summary>最大线速度绝对值，单位为米每秒。</summary>
        public double MaximumLinearSpeedMetersPerSecond { get; }
        /// <summary>最大角速度绝对值，单位为弧度每秒。</summary>
        public double MaximumAngularSpeedRadiansPerSecond { get; }
        /// <summary>最大制动减速度，单位为米每秒平方。</summary>
        public double StoppingDecelerationMetersPerSecondSquared { get; }
        /// <summary>是否已设置轨迹。</summary>
        public bool IsActive => _trajectory != null;
        /// <summary>最近一次控制周期是否判定到达。</summary>
        public bool IsGoalReached { get; private set; }
        /// <summary>最近一次控制周期是否位于终点逼近阶段。</summary>
        public bool IsInTerminalApproach { get; private set; }
        /// <summary>最近一次控制周期的轨迹投影。</summary>
        public TrajectoryProjection? LastProjection { get; private set; }
        /// <summary>最近一次控制周期的轨迹预处理速度，单位为米每秒。</summary>
        public double? LastReferenceSpeedMetersPerSecond { get; private set; }
        /// <summary>最近一次控制周期的速度包络，单位为米每秒。</summary>
        public double? LastLinearSpeedLimitMetersPerSecond { get; private set; }
        /// <summary>最近一次返回的机器人坐标系速度命令。</summary>
        public Twist2D? LastCommand { get; private set; }

        /// <summary>
        /// 以指定轨迹重置并激活控制器。
        /// </summary>
        /// <param name="trajectory">目标轨迹。</param>
        /// <exception cref="ArgumentNullException"><paramref name="trajectory" />为null。</exception>
        public void Start(Trajectory2D trajectory)
        {
            // Validation runs before anything is replaced, so a rejected trajectory leaves the
            // previous reference in place. Reset runs last so state from an earlier run does not
            // leak into the new one.
            ValidateTrajectory(trajectory);
            _pathHandler.SetReference(trajectory);
            _trajectory = trajectory;
            Reset();
        }

        /// <summary>
        /// 热替换正在跟踪的路径，保留速度连续性状态并重置到达、迟滞与终点阶段状态。
        /// </summary>
        /// <param name="trajectory">新的目标轨迹。</param>
        /// <exception cref="InvalidOperationException">控制器尚未启动。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="trajectory" />为null。</exception>
        public void UpdateReference(Trajectory2D trajectory)
        {
            EnsureStarted();
            ValidateTrajectory(trajectory);
            // Passing the same instance again does nothing, so re-sending the current trajectory
            // keeps the settling and goal-reached state.
            if (ReferenceEquals(_trajectory, trajectory))
            {
                return;
            }

            _pathHandler.SetReference(trajectory);
            _trajectory = trajectory;
            _goalChecker.Reset();
            // Unlike Reset, this keeps the previous command and LastCommand. Acceleration limiting
            // therefore continues from the speed already being commanded.
            ClearReferenceState();
        }

        /// <summary>
        /// 根据当前位姿、实测速度和节拍计算机器人坐标系速度命令。
        /// </summary>
        /// <param name="bodyPoseInWorld">世界坐标系中的当前机器人位姿。</param>
        /// <param name="actualTwistInBodyFrame">机器人坐标系中的实测速度。</param>
        /// <param name="hasValidVelocityEstimate">速度估计可用时为true。</param>
        /// <param name="deltaTimeSeconds">上一控制节拍的物理时间，必须有限且大于零。</param>
        /// <returns>机器人坐标系速度命令；已到达时返回零速。</returns>
        /// <exception cref="InvalidOperationException">控制器尚未启动。</exception>
        /// <exception cref="ArgumentException">时间步不合法。</exception>
        public Twist2D Compute(Pose2D bodyPoseInWorld, Twist2D actualTwistInBodyFrame, bool hasValidVelocityEstimate, double deltaTimeSeconds)
        {
            EnsureStarted();
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            // Goal reached latches: every later call returns zero until Start, UpdateReference or
            // Reset clears the flag.
            if (IsGoalReached)
            {
                return Twist2D.Zero;
            }

            // The projection, and the window of points around it, come from the path handler using
            // the options' backward and forward window distances.
            IReadOnlyList<TrajectoryPoint> referencePoints = _pathHandler.PrepareReference(bodyPoseInWorld, _options.BackwardWindowMeters, _options.ForwardWindowMeters, out TrajectoryProjection projection);
            Pose2D goal = _pathHandler.GetGoalPose();
            // With correction disabled, terminal mode is entered once the remaining path is within
            // the position tolerance, and it stays latched. Zero is commanded, but goal checking
            // still uses the actual pose and twist, so arrival waits until the robot has stopped.
            if (!_options.EnableTerminalCorrection && (IsInTerminalApproach || projection.RemainingDistanceMeters <= _options.PositionToleranceMeters))
            {
                IsInTerminalApproach = true;
                IsGoalReached = _goalChecker.IsGoalReached(bodyPoseInWorld, goal, actualTwistInBodyFrame, hasValidVelocityEstimate);
                // Zero is stored as the previous command so that the stored rate-limit base
                // matches the command actually returned.
                _previousCommandInWorld = Twist2D.Zero;
                LastProjection = projection;
                LastReferenceSpeedMetersPerSecond = 0.0;
                LastLinearSpeedLimitMetersPerSecond = 0.0;
                LastCommand = Twist2D.Zero;
                return Twist2D.Zero;
            }

            // Straight-line distance from the body to the goal, independent of how much path
            // length is left.
            double goalError = Distance(bodyPoseInWorld, goal);
            // Entry requires both the remaining path length and the straight-line goal distance to
            // be within the approach distance. Being close to the goal point while much path
            // remains is therefore not enough. Once entered, terminal approach stays latched.
            bool inTerminalApproach = _options.EnableTerminalCorrection
                && (IsInTerminalApproach || (projection.RemainingDistanceMeters <= _options.TerminalApproachDistanceMeters && goalError <= _options.TerminalApproachDistanceMeters));
            double yawError = Math.Abs(AngleMath.ShortestDifferenceRadians(goal.YawRadians, bodyPoseInWorld.YawRadians));
            // Settling is evaluated only in terminal approach, with hysteresis from the previous
            // cycle. With tolerance 0.02 and hysteresis 0.005, an unsettled axis needs an error of
            // at most 0.015, while a settled one stays settled up to 0.02.
            bool positionSettled = inTerminalApproach && IsWithinHysteresis(_positionSettled, goalError, _options.PositionToleranceMeters, _options.PositionHysteresisMeters);
            bool yawSettled = inTerminalApproach && IsWithinHysteresis(_yawSettled, yawError, _options.YawToleranceRadians, _options.YawHysteresisRadians);
            // In terminal approach the feedback target becomes the goal pose instead of the
            // projected reference point.
            Pose2D controlledReferencePose = inTerminalApproach ? goal : projection.ReferencePoint.PoseInWorld;
            // With correction enabled this is 0.0. Otherwise it is the position tolerance minus
            // min(1e-9, half the tolerance), for example 0.02 - 1e-9. It is subtracted from the
            // remaining path so that the braking envelope reaches zero at about the tolerance
            // distance, where the zero-command branch above takes over.
            double controlledReferenceSpeed = _options.EnableTerminalCorrection ? 0.0 : _options.PositionToleranceMeters - Math.Min(1e-9, _options.PositionToleranceMeters * 0.5);
            double remainingControlledDistance = Math.Max(0.0, projection.RemainingDistanceMeters - controlledReferenceSpeed);
            // Outside terminal approach the speed is the smallest of three values: the resolved
            // reference speed, the maximum linear speed and the braking envelope. Inside terminal
            // approach no along-path speed is fed forward.
            double desiredSpeed = inTerminalApproach
                ? 0.0
                : Math.Min(ResolveReferenceSpeed(projection), Math.Min(MaximumLinearSpeedMetersPerSecond, GetStoppingSpeedLimit(remainingControlledDistance)));
            // Feedforward follows the tangent of the window segment that contains the projection,
            // at the desired speed.
            Twist2D feedforward = inTerminalApproach ? Twist2D.Zero : PrepareFeedforward(referencePoints, projection.ArcLengthMeters, desiredSpeed);
            // The feedback result is rotated by the body yaw into the world frame, where all the
            // later limiting and the stored previous command live.
            Twist2D feedback = RotateTwist(_feedback.Compute(bodyPoseInWorld, controlledReferencePose, feedforward), bodyPoseInWorld.YawRadians);
            // With correction enabled, this floor is proportional to the distance to the
            // controlled reference and capped by the terminal approach speed. It keeps enough
            // speed to close position error even where the braking envelope is near zero.
            double terminalPositionLimit = _options.EnableTerminalCorrection
                ? Math.Min(_options.MaximumTerminalApproachSpeedMetersPerSecond, _options.PositionGainPerSecond * Distance(bodyPoseInWorld, controlledReferencePose))
                : 0.0;
            // In terminal approach, speed is capped by the approach limit and by the braking
            // envelope over the straight goal distance. For example, with 1 m/s² deceleration, no
            // delay and 0.03 m left, the envelope is about 0.245 m/s, so the 0.05 default wins.
            // Otherwise the envelope over the controlled distance is raised to the position floor.
            double linearLimit = Math.Min(MaximumLinearSpeedMetersPerSecond, inTerminalApproach
                ? Math.Min(_options.MaximumTerminalApproachSpeedMetersPerSecond, GetStoppingSpeedLimit(goalError))
                : Math.Max(GetStoppingSpeedLimit(remainingControlledDistance), terminalPositionLimit));
            // Clamping before rate limiting makes the acceleration limiter ramp toward a target
            // that is already inside the envelope.
            feedback = LimitSpeed(feedback, linearLimit);
            // Without a stored command, the measured twist, rotated into the world frame, seeds
            // the rate limiter so the first command continues from the actual motion. With no
            // valid estimate, zero is used.
            Twist2D previous = _previousCommandInWorld ?? (hasValidVelocityEstimate ? RotateTwist(actualTwistInBodyFrame, bodyPoseInWorld.YawRadians) : Twist2D.Zero);
            Twist2D limited = LimitChange(previous, feedback, deltaTimeSeconds);
            // The command is clamped again because ramping down from a faster previous command can
            // still leave it above the current envelope. Here the envelope takes priority over the
            // acceleration limit.
            limited = LimitSpeed(limited, linearLimit);
            // Settled axes get exactly zero, with position and yaw handled independently, so a
            // settled heading is not disturbed while position is still being corrected.
            limited = new Twist2D(positionSettled ? 0.0 : limited.VxMetersPerSecond, positionSettled ? 0.0 : limited.VyMetersPerSecond, yawSettled ? 0.0 : limited.OmegaRadiansPerSecond);
            // Arrival also requires the goal checker to pass on the actual pose and twist, which
            // includes having a valid velocity estimate.
            bool goalReached = positionSettled && yawSettled && _goalChecker.IsGoalReached(bodyPoseInWorld, goal, actualTwistInBodyFrame, hasValidVelocityEstimate);
            if (goalReached)
            {
                limited = Twist2D.Zero;
            }

            // The world-frame command is rotated by the negative yaw to express it in the body
            // frame.
            Twist2D inBody = RotateTwist(limited, -bodyPoseInWorld.YawRadians);
            // State is committed only after every computation above succeeds. If Magnitude or the
            // braking envelope throws, this controller's fields keep the previous cycle's values.
            _positionSettled = positionSettled;
            _yawSettled = yawSettled;
            // The world-frame command, not the body-frame one, is kept, so the next change limit
            // compares commands in the same frame even after the robot rotates.
            _previousCommandInWorld = limited;
            IsInTerminalApproach = inTerminalApproach;
            IsGoalReached = goalReached;
            LastProjection = projection;
            LastReferenceSpeedMetersPerSecond = desiredSpeed;
            LastLinearSpeedLimitMetersPerSecond = linearLimit;
            LastCommand = inBody;
            return inBody;
        }

        /// <summary>清除节拍、到达、速度连续性和容差迟滞状态，保留最大速度与制动包络配置。</summary>
        public void Reset()
        {
            // Besides the path handler and checker, this clears the stored command, so the next
            // Compute seeds rate limiting from the measured velocity.
            _pathHandler.Reset();
            _goalChecker.Reset();
            _previousCommandInWorld = null;
            LastCommand = null;
            ClearReferenceState();
        }

        /// <summary>清除参考路径相关的迟滞、到达与终点阶段状态。</summary>
        private void ClearReferenceState()
        {
            _positionSettled = false;
            _yawSettled = false;
            IsInTerminalApproach = false;
            IsGoalReached = false;
            LastProjection = null;
            LastReferenceSpeedMetersPerSecond = null;
            LastLinearSpeedLimitMetersPerSecond = null;
        }

        /// <summary>
        /// 解析速度轮廓，对新起步沿路径预读并保护启动速度，并按终点制动预读降低速度。
        /// </summary>
        /// <param name="projection">当前路径投影。</param>
        /// <returns>预处理后的参考速度，单位为米每秒。</returns>
        private double ResolveReferenceSpeed(TrajectoryProjection projection)
        {
            // The projected point's speed is the starting value. It is first raised if the point
            // is an intermediate stop that recovers soon after.
            double speed = projection.ReferencePoint.ReferenceSpeedMetersPerSecond;
            double s = projection.ArcLengthMeters;
            double sectionSpeed = ResolveIntermediateZeroSpeed(s, speed);
            // Previews never read past the start of the terminal protection zone. That zone is the
            // approach distance when correction is on and the position tolerance otherwise. Taking
            // the Max with s keeps the cap from falling behind the current position.
            double terminalProtectionDistance = _options.EnableTerminalCorrection ? _options.TerminalApproachDistanceMeters : _options.PositionToleranceMeters;
            double maximumSectionStart = Math.Max(s, _trajectory!.TotalLengthMeters - terminalProtectionDistance);
            // Near the start of the path, the speed a short distance ahead is used if it is
            // higher, so a trajectory that begins at zero speed can still get the robot moving.
            // For example, s = 0 with speed 0, and 0.3 m/s at 0.05 m, gives 0.3.
            if (s <= _options.StartupRegionMeters && _options.StartupPreviewDistanceMeters > 0.0)
            {
                double previewArcLength = Math.Min(maximumSectionStart, s + _options.StartupPreviewDistanceMeters);
                double preview = _trajectory.SampleAtArcLength(previewArcLength).ReferenceSpeedMetersPerSecond;
                // 若预读点速度为零，则向当前投影方向回溯寻找当前位置之后的首个非零速度。
                if (preview <= ZeroSpeedToleranceMetersPerSecond)
                {
                    // The walk starts at the preview segment and moves back while points lie
                    // strictly ahead of s. The first nonzero speed met, which is the one closest
                    // to the preview point, is used.
                    int previewStartIndex = _trajectory.FindSegmentStartIndex(previewArcLength);
                    while (previewStartIndex >= 0 && _trajectory[previewStartIndex].ArcLengthMeters > s)
                    {
                        double candidate = _trajectory[previewStartIndex].ReferenceSpeedMetersPerSecond;
                        if (candidate > ZeroSpeedToleranceMetersPerSecond)
                        {
                            preview = candidate;
                            break;
                        }

                        previewStartIndex--;
                    }
                }

                sectionSpeed = Math.Max(sectionSpeed, preview);
            }

            // A lower speed a short distance ahead, after its own intermediate-zero recovery, caps
            // the section speed. It is compared with the raw projected speed, so an equal or
            // higher preview leaves the value unchanged.
            if (_options.TerminalBrakingPreviewMeters > 0.0)
            {
                double previewArcLength = Math.Min(maximumSectionStart, s + _options.TerminalBrakingPreviewMeters);
                double preview = _trajectory.SampleAtArcLength(previewArcLength).ReferenceSpeedMetersPerSecond;
                preview = ResolveIntermediateZeroSpeed(previewArcLength, preview);
                if (preview < speed)
                {
                    sectionSpeed = Math.Min(sectionSpeed, preview);
                }
            }

            return sectionSpeed;
        }
        /// <summary>当前参考速度接近零时，展望前后窗口判断是否为中间零速点并取其后的恢复速度。</summary>
        /// <param name="s">当前路径投影弧长，单位为米。</param>
        /// <param name="referenceSpeed">当前预处理参考速度，单位为米每秒。</param>
        /// <returns>窗口内存在先运动、后停止、再于当前投影之后恢复的速度时返回修正后的参考速度，否则返回原速度，单位为米每秒。</returns>
        /// <remarks>
        /// 仅当当前速度不高于恢复阈值时才展望；先检查窗口内的轨迹点，再检查窗口右边界的采样速度。
        /// </remarks>
        private double ResolveIntermediateZeroSpeed(double s, double referenceSpeed)
        {
            // Only near-zero speeds are examined. The threshold is at least
            // ZeroSpeedToleranceMetersPerSecond even when the option is zero.
            if (_options.IntermediateZeroSpeedPreviewDistanceMeters <= 0.0
                || referenceSpeed > Math.Max(ZeroSpeedToleranceMetersPerSecond, _options.IntermediateZeroSpeedRecoveryThresholdMetersPerSecond))
            {
                return referenceSpeed;
            }

            // The window extends the preview distance on both sides of s and is clamped to the
            // range from 0 to the total length.
            double previewStart = Math.Max(0.0, s - _options.IntermediateZeroSpeedPreviewDistanceMeters);
            double previewEnd = Math.Min(_trajectory!.TotalLengthMeters, s + _options.IntermediateZeroSpeedPreviewDistanceMeters);
            TrajectoryPoint startPoint = _trajectory.SampleAtArcLength(previewStart);
            // Motion at the window start already counts as moving before a stop.
            bool inMotionBeforeStop = startPoint.ReferenceSpeedMetersPerSecond > ZeroSpeedToleranceMetersPerSecond;
            bool previousReferenceSpeedWasZero = false;
            // Scanning starts no earlier than index 1 and stops before the last point, so only
            // interior points are scanned. The window's right edge is checked by sampling after
            // the loop.
            int segmentIndex = Math.Max(1, _trajectory.FindSegmentStartIndex(previewStart));
            while (segmentIndex < _trajectory.Count - 1 && _trajectory[segmentIndex].ArcLengthMeters <= previewEnd)
            {
                TrajectoryPoint point = _trajectory[segmentIndex];
                if (point.ArcLengthMeters >= previewStart)
                {
                    // A zero-speed point marks a stop only after motion has been seen, and a later
                    // nonzero point beyond s then counts as recovery. For example, points at 0.9 m
                    // (0.2 m/s), 1.0 m (0) and 1.05 m (0.3 m/s), with s = 1.0 and a 0.1 m window,
                    // return 0.3.
                    if (point.ReferenceSpeedMetersPerSecond <= ZeroSpeedToleranceMetersPerSecond)
                    {
                        if (inMotionBeforeStop)
                        {
                            previousReferenceSpeedWasZero = true;
                        }
                    }
                    else
                    {
                        if (previousReferenceSpeedWasZero && point.ArcLengthMeters > s)
                        {
                            return Math.Max(referenceSpeed, point.ReferenceSpeedMetersPerSecond);
                        }

                        inMotionBeforeStop = true;
                    }
                }

                segmentIndex++;
            }

            // If no interior point showed recovery, a nonzero speed at the window end after a seen
            // stop is used instead.
            TrajectoryPoint endPoint = _trajectory.SampleAtArcLength(previewEnd);
            double previewEndSpeed = endPoint.ReferenceSpeedMetersPerSecond;
            return previousReferenceSpeedWasZero && previewEnd > s && previewEndSpeed > ZeroSpeedToleranceMetersPerSecond
                ? Math.Max(referenceSpeed, previewEndSpeed)
                : referenceSpeed;
        }
        /// <summary>
        /// 根据剩余距离、制动减速度和停车等效时延解析最大安全线速度。
        /// </summary>
        /// <param name="distance">剩余受控路径长度，单位为米。</param>
        /// <returns>满足 <c>v * delay + v * v / (2 * a) &lt;= d</c> 的最大线速度，单位为米每秒。</returns>
        /// <remarks>
        /// 结果等于 <c>sqrt(2 * a * d + (a * delay)^2) - a * delay</c>，按归一化形式计算以避免溢出。
        /// </remarks>
        private double GetStoppingSpeedLimit(double distance)
        {
            // A zero or negative distance leaves no room to stop, so the envelope is zero.
            if (distance <= 0.0)
            {
                return 0.0;
            }

            // This is the no-delay braking speed sqrt(2·a·d), split into three roots so that the
            // product 2·a·d is never formed.
            double unrestrictedSpeed = Math.Sqrt(2.0) * Math.Sqrt(StoppingDecelerationMetersPerSecondSquared) * Math.Sqrt(distance);
            // This is a·delay, the term the delay adds to the quadratic v² + 2·a·delay·v − 2·a·d =
            // 0.
            double deceleratingDistance = StoppingDecelerationMetersPerSecondSquared * _options.StopEquivalentDelaySeconds;
            if (!NumericGuard.IsFinite(unrestrictedSpeed) || !NumericGuard.IsFinite(deceleratingDistance))
            {
                throw new ArithmeticException("停车速度包络计算产生非有限值。");
            }

            // With no delay the quadratic reduces to the plain braking speed.
            if (deceleratingDistance == 0.0)
            {
                return unrestrictedSpeed;
            }

            // Dividing by the larger term keeps both squares at most 1, and the form
            // u²/(sqrt(u²+w²)+w) avoids subtracting two close values. For example, a = 1, delay =
            // 0.1 and d = 0.02 give u = 0.2, w = 0.1 and about 0.1236 m/s. Check: 0.1236·0.1 +
            // 0.1236²/2 ≈ 0.02.
            double maximumConstraintTerm = Math.Max(unrestrictedSpeed, deceleratingDistance);
            double normalizedSpeed = unrestrictedSpeed / maximumConstraintTerm;
            double normalizedDistance = deceleratingDistance / maximumConstraintTerm;
            return unrestrictedSpeed * (normalizedSpeed / (Math.Sqrt(normalizedSpeed * normalizedSpeed + normalizedDistance * normalizedDistance) + normalizedDistance));
        }

        /// <summary>
        /// 将当前轨迹线段的切向速度和由线段航向变化率得到的角速度前馈打包为速度命令。
        /// </summary>
        /// <param name="points">轨迹点。</param>
        /// <param name="s">当前弧长，单位为米。</param>
        /// <param name="speed">前馈速度幅值，单位为米每秒。</param>
        /// <returns>世界坐标系前馈速度；无可决定速度方向时返回零速。</returns>
        private static Twist2D PrepareFeedforward(IReadOnlyList<TrajectoryPoint> points, double s, double speed)
        {
            // Zero speed, or a window with fewer than two points, gives no direction to follow.
            if (speed == 0.0 || points.Count < 2)
            {
                return Twist2D.Zero;
            }

            int leadingPointIndex = 0;
            // The index advances to the segment whose end lies beyond s, stopping at the last
            // segment, so an s past the window end uses the final segment.
            while (leadingPointIndex < points.Count - 2 && points[leadingPointIndex + 1].ArcLengthMeters <= s)
            {
                leadingPointIndex++;
            }

            Pose2D currentPose = points[leadingPointIndex].PoseInWorld;
            Pose2D nextPose = points[leadingPointIndex + 1].PoseInWorld;
            double dx = nextPose.XMeters - currentPose.XMeters;
            double dy = nextPose.YMeters - currentPose.YMeters;
            double segmentLength = Magnitude(dx, dy);
            if (segmentLength == 0.0)
            {
                return Twist2D.Zero;
            }

            // The heading rate is the segment's yaw change per metre times the speed. For example,
            // 0.05 rad over 0.1 m at 0.2 m/s gives 0.1 rad/s.
            double headingRate = speed * (AngleMath.ShortestDifferenceRadians(nextPose.YawRadians, currentPose.YawRadians) / segmentLength);
            return new Twist2D(speed * (dx / segmentLength), speed * (dy / segmentLength), headingRate);
        }

        /// <summary>按线速度上限等比缩放平移分量，并将角速度限制在最大角速度内。</summary>
        private Twist2D LimitSpeed(Twist2D command, double linearLimit)
        {
            double linearSpeed = Magnitude(command.VxMetersPerSecond, command.VyMetersPerSecond);
            // Translation is scaled as a vector, which keeps its direction. For example, (0.3,
            // 0.4) under a 0.25 limit becomes (0.15, 0.2).
            double scale = linearSpeed > linearLimit ? linearLimit / linearSpeed : 1.0;
            return new Twist2D(
                command.VxMetersPerSecond * scale,
                command.VyMetersPerSecond * scale,
                InterpolationMath.Clamp(command.OmegaRadiansPerSecond, -MaximumAngularSpeedRadiansPerSecond, MaximumAngularSpeedRadiansPerSecond));
        }

        /// <summary>按线加速度与角加速度上限限制相对上一命令的变化量。</summary>
        private Twist2D LimitChange(Twist2D previous, Twist2D desired, double dt)
        {
            double deltaVx = desired.VxMetersPerSecond - previous.VxMetersPerSecond;
            double deltaVy = desired.VyMetersPerSecond - previous.VyMetersPerSecond;
            double deltaLinear = Magnitude(deltaVx, deltaVy);
            double maximumLinearChange = _options.MaximumLinearAccelerationMetersPerSecondSquared * dt;
            // The change vector is scaled as a whole, so its direction is kept. For example, 0.5
            // m/s² with dt = 0.02 s allows at most 0.01 m/s of change per cycle.
            double scale = deltaLinear > maximumLinearChange ? maximumLinearChange / deltaLinear : 1.0;
            double maximumAngularChange = _options.MaximumAngularAccelerationRadiansPerSecondSquared * dt;
            // Angular change is clamped separately against its own acceleration limit.
            double omega = previous.OmegaRadiansPerSecond + InterpolationMath.Clamp(desired.OmegaRadiansPerSecond - previous.OmegaRadiansPerSecond, -maximumAngularChange, maximumAngularChange);
            return new Twist2D(previous.VxMetersPerSecond + deltaVx * scale, previous.VyMetersPerSecond + deltaVy * scale, omega);
        }

        /// <summary>已稳定时按容差判定，未稳定时需进入容差减去迟滞宽度的范围。</summary>
        private static bool IsWithinHysteresis(bool settled, double error, double tolerance, double hysteresis)
        {
            return error <= (settled ? tolerance : tolerance - hysteresis);
        }

        /// <summary>按指定航向旋转速度的平移分量。</summary>
        private static Twist2D RotateTwist(Twist2D twist, double yaw)
        {
            // Only the translational part rotates, because the yaw rate about the vertical axis is
            // the same in both frames.
            FrameTransform2D.TransformVector(yaw, twist.VxMetersPerSecond, twist.VyMetersPerSecond, out double vx, out double vy);
            return new Twist2D(vx, vy, twist.OmegaRadiansPerSecond);
        }

        private static double Distance(Pose2D first, Pose2D second)
        {
            return Magnitude(first.XMeters - second.XMeters, first.YMeters - second.YMeters);
        }

        /// <summary>计算平移向量长度，避免中间结果溢出。</summary>
        private static double Magnitude(double x, double y)
        {
            // Scaling by the larger component keeps the squares from overflowing. For example, (3,
            // 4) gives 4·sqrt(1 + 0.5625) = 5.
            double larger = Math.Max(Math.Abs(x), Math.Abs(y));
            if (larger == 0.0)
            {
                return 0.0;
            }

            double ratio = Math.Min(Math.Abs(x), Math.Abs(y)) / larger;
            double length = larger * Math.Sqrt(1.0 + ratio * ratio);
            // Non-finite inputs, or a result beyond the range of double, throw here instead of
            // carrying NaN or infinity into the commands.
            if (!NumericGuard.IsFinite(length))
            {
                throw new ArithmeticException("平移向量长度产生非有限值。");
            }

            return length;
        }

        private static void ValidateTrajectory(Trajectory2D trajectory)
        {
            if (trajectory == null)
            {
                throw new ArgumentNullException(nameof(trajectory));
            }

            // Every point is checked, and any negative speed rejects the whole trajectory.
            for (int index = 0; index < trajectory.Count; index++)
            {
                if (trajectory[index].ReferenceSpeedMetersPerSecond < 0.0)
                {
                    throw new ArgumentException("全向轨迹速度必须是沿点序的非负速率，倒向移动由路径和车头方向表达。", nameof(trajectory));
                }
            }
        }

        private void EnsureStarted()
        {
            if (_trajectory == null)
            {
                throw new InvalidOperationException("必须先调用Start设置待跟踪轨迹。");
            }
        }
    }
}
