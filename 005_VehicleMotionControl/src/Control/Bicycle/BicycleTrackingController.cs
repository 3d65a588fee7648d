/*
 * Computes front-axle speed and steering commands for a bicycle-model vehicle following a
 * Trajectory2D. Start hands the trajectory to the arc-length path handler and resets all four
 * collaborators, and Compute may only be called after Start. On each cycle Compute projects the
 * front-axle pose onto the trajectory and derives a reference speed from the projected speed plus
 * startup, intermediate-zero and braking previews. That speed is bounded by a distance-based
 * stopping limit and a terminal approach limit, and then the Stanley lateral controller and the
 * PID longitudinal controller produce steering and speed. The path handler, goal checker and both
 * controllers keep state between calls, and the Last* properties expose the values of the most
 * recent successful Compute.
 */
using System;
using VehicleMotionControl.Control.Bicycle.Lateral;
using VehicleMotionControl.Control.Bicycle.Longitudinal;
using VehicleMotionControl.Control.Core;
using VehicleMotionControl.Control.GoalChecking;
using VehicleMotionControl.Control.PathHandling;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace VehicleMotionControl.Control.Bicycle
{
    /// <summary>
    /// 自行车模型轨迹跟踪器。纵向速度由PID控制器跟踪轨迹参考速度；
    /// 横向转向角使用前轴Stanley控制律。
    /// </summary>
    public sealed class BicycleTrackingController
    {
        /// <summary>
        /// Speeds whose magnitude is at or below this are treated as zero throughout speed
        /// resolution and steering; it also guards sign tests, because Math.Sign of a tiny residual
        /// would otherwise pick a direction.
        /// </summary>
        private const double ZeroSpeedToleranceMetersPerSecond = 1e-6;

        /// <summary>
        /// The four collaborators are created once in the constructor and keep their own state
        /// across Compute calls; Reset clears all of them, while UpdateReference clears only the
        /// goal checker.
        /// </summary>
        private readonly IPathHandler _pathHandler;
        private readonly IGoalChecker _goalChecker;
        private readonly ILateralController _lateralController;
        private readonly ILongitudinalController _longitudinalController;
        /// <summary>
        /// Null until Start; IsActive and EnsureStarted both test it. Start and UpdateReference
        /// replace it, and Reset never clears it.
        /// </summary>
        private Trajectory2D _trajectory;

        /// <summary>
        /// Only the wheelbase, steering limit, command speed limit and stopping deceleration are
        /// passed directly; every tuning value is read once from options, so later edits to the
        /// options object do not reach this instance.
        /// </summary>
        public BicycleTrackingController(
            double wheelbaseMeters,
            double maximumSteeringAngleRadians,
            double maximumCommandSpeedMetersPerSecond,
            double stoppingDecelerationMetersPerSecondSquared,
            BicycleTrackingOptions options = null)
        {
            // A null options argument selects the defaults declared in BicycleTrackingOptions.
            options = options ?? new BicycleTrackingOptions();
            _pathHandler = new ArcLengthPathHandler(
                options.MaximumBackwardSearchDistanceMeters,
                options.MaximumForwardSearchDistanceMeters);
            _goalChecker = new StoppedGoalChecker(
                options.PositionToleranceMeters,
                options.YawToleranceRadians,
                options.StoppedLinearSpeedMetersPerSecond,
                options.StoppedAngularSpeedRadiansPerSecond);
            _lateralController = new StanleyLateralController(
                wheelbaseMeters,
                options.CrossTrackGainPerSecond,
                maximumSteeringAngleRadians,
                options.MinimumSpeedMetersPerSecond,
                options.UseActualSpeedForGain);
            _longitudinalController = new PidLongitudinalController(
                options.LongitudinalProportionalGain,
                options.LongitudinalIntegralGainPerSecond,
                options.LongitudinalDerivativeGainSeconds,
                options.MaximumIntegralCorrectionMetersPerSecond,
                maximumCommandSpeedMetersPerSecond,
                options.FeedbackEnableErrorMetersPerSecond,
                options.FeedbackDisableErrorMetersPerSecond);
            // The deceleration, both projection windows, the approach gain and the approach speed
            // cap must be strictly positive. The rest may be zero, and for several of them zero
            // switches the related step off; for example, a zero StopEquivalentDelaySeconds
            // reduces the stopping limit to plain sqrt(2·a·d).
            NumericGuard.EnsureFinitePositive(
                stoppingDecelerationMetersPerSecondSquared, nameof(stoppingDecelerationMetersPerSecondSquared));
            NumericGuard.EnsureFiniteNonNegative(options.StopDistanceMeters, nameof(options.StopDistanceMeters));
            NumericGuard.EnsureFiniteNonNegative(options.StartupRegionMeters, nameof(options.StartupRegionMeters));
            NumericGuard.EnsureFiniteNonNegative(
                options.StartupPreviewDistanceMeters, nameof(options.StartupPreviewDistanceMeters));
            NumericGuard.EnsureFiniteNonNegative(
                options.IntermediateZeroSpeedPreviewDistanceMeters,
                nameof(options.IntermediateZeroSpeedPreviewDistanceMeters));
            NumericGuard.EnsureFiniteNonNegative(
                options.IntermediateZeroSpeedRecoveryThresholdMetersPerSecond,
                nameof(options.IntermediateZeroSpeedRecoveryThresholdMetersPerSecond));
            NumericGuard.EnsureFinitePositive(options.BackwardWindowMeters, nameof(options.BackwardWindowMeters));
            NumericGuard.EnsureFinitePositive(options.ForwardWindowMeters, nameof(options.ForwardWindowMeters));
            NumericGuard.EnsureFiniteNonNegative(
                options.SteeringPreviewSeconds, nameof(options.SteeringPreviewSeconds));
            NumericGuard.EnsureFiniteNonNegative(
                options.MaximumSteeringPreviewMeters, nameof(options.MaximumSteeringPreviewMeters));
            NumericGuard.EnsureFiniteNonNegative(
                options.StopEquivalentDelaySeconds, nameof(options.StopEquivalentDelaySeconds));
            NumericGuard.EnsureFiniteNonNegative(
                options.TerminalBrakingPreviewMeters, nameof(options.TerminalBrakingPreviewMeters));
            NumericGuard.EnsureFiniteNonNegative(
                options.TerminalApproachDistanceMeters, nameof(options.TerminalApproachDistanceMeters));
            NumericGuard.EnsureFinitePositive(
                options.TerminalApproachGainPerSecond, nameof(options.TerminalApproachGainPerSecond));
            NumericGuard.EnsureFinitePositive(
                options.MaximumTerminalApproachSpeedMetersPerSecond,
                nameof(options.MaximumTerminalApproachSpeedMetersPerSecond));

            // Validated values are copied into get-only properties, so the configuration is fixed
            // for the lifetime of the instance.
            StoppingDecelerationMetersPerSecondSquared = stoppingDecelerationMetersPerSecondSquared;
            StopDistanceMeters = options.StopDistanceMeters;
            StartupRegionMeters = options.StartupRegionMeters;
            StartupPreviewDistanceMeters = options.StartupPreviewDistanceMeters;
            IntermediateZeroSpeedPreviewDistanceMeters = options.IntermediateZeroSpeedPreviewDistanceMeters;
            IntermediateZeroSpeedRecoveryThresholdMetersPerSecond =
                options.IntermediateZeroSpeedRecoveryThresholdMetersPerSecond;
            BackwardWindowMeters = options.BackwardWindowMeters;
            ForwardWindowMeters = options.ForwardWindowMeters;
            SteeringPreviewSeconds = options.SteeringPreviewSeconds;
            MaximumSteeringPreviewMeters = options.MaximumSteeringPreviewMeters;
            StopEquivalentDelaySeconds = options.StopEquivalentDelaySeconds;
            TerminalBrakingPreviewMeters = options.TerminalBrakingPreviewMeters;
            TerminalApproachDistanceMeters = options.TerminalApproachDistanceMeters;
            TerminalApproachGainPerSecond = options.TerminalApproachGainPerSecond;
            MaximumTerminalApproachSpeedMetersPerSecond =
                options.MaximumTerminalApproachSpeedMetersPerSecond;
        }

        /// <summary>
        /// 终点处前轴速度按该值收敛到零的纵向减速度上限，单位 m/s²。
        /// </summary>
        public double StoppingDecelerationMetersPerSecondSquared { get; }

        /// <summary>
        /// 剩余距离不超过该值时视为进入终点区域，参考速度取零，单位 m。
        /// </summary>
        public double StopDistanceMeters { get; }

        /// <summary>
        /// 起步预瞄生效的起点区段弧长，单位 m。
        /// </summary>
        public double StartupRegionMeters { get; }

        /// <summary>
        /// 当车体位于起点区段内时，在该距离上查找后续目标速度的弧长，单位 m。
        /// 后续速度的方向会被沿用，以免零速度起点之后仍停留在零速度区段。
        /// 方向不一致时保持当前参考速度。
        /// </summary>
        public double StartupPreviewDistanceMeters { get; }

        /// <summary>
        /// 当参考速度为零且距离终点超过停止距离时，向前和向后寻找非零目标速度的预瞄距离。
        /// 同方向的非零速度会作为重新起步的目标；出现反方向的非零速度时保持当前参考速度。
        /// </summary>
        public double IntermediateZeroSpeedPreviewDistanceMeters { get; }

        /// <summary>
        /// 当前参考速度绝对值不超过该阈值时按近零速度区段处理，从而启用中间零速度预瞄，单位 m/s。
        /// </summary>
        public double IntermediateZeroSpeedRecoveryThresholdMetersPerSecond { get; }

        /// <summary>
        /// 沿程投影时允许回退的弧长窗口，单位 m。
        /// </summary>
        public double BackwardWindowMeters { get; }

        /// <summary>
        /// 沿程投影时允许前进的弧长窗口，单位 m。
        /// </summary>
        public double ForwardWindowMeters { get; }

        /// <summary>
        /// 前馈转角随速度前看的时间，单位 s。
        /// </summary>
        public double SteeringPreviewSeconds { get; }

        /// <summary>
        /// 前馈转角的最大预瞄路程，单位 m。
        /// </summary>
        public double MaximumSteeringPreviewMeters { get; }

        /// <summary>
        /// 终点速度上限中用于计入控制和执行延迟的等效时间，单位 s。
        /// </summary>
        public double StopEquivalentDelaySeconds { get; }

        /// <summary>
        /// 制动预瞄沿弧长向前查看的路程，单位 m。
        /// </summary>
        public double TerminalBrakingPreviewMeters { get; }

        /// <summary>
        /// 末段沿终点方向位置误差限速的作用区域，单位 m。
        /// </summary>
        public double TerminalApproachDistanceMeters { get; }

        /// <summary>
        /// 末段沿终点方向位置误差对应的控制增益，等价于可接受的渐近逼近时间常数的倒数，单位 s⁻¹。
        /// </summary>
        public double TerminalApproachGainPerSecond { get; }

        /// <summary>
        /// 末段沿终点方向位置误差限速的速度上限，单位 m/s。
        /// </summary>
        public double MaximumTerminalApproachSpeedMetersPerSecond { get; }

        /// <summary>
        /// True once Start has supplied a trajectory; Reset does not make it false.
        /// </summary>
        public bool IsActive => _trajectory != null;

        /// <summary>
        /// Set at the end of each successful Compute and cleared by Reset and by an actual
        /// trajectory change in UpdateReference; it can only become true while the projection is
        /// within StopDistanceMeters of the end.
        /// </summary>
        public bool IsGoalReached { get; private set; }

        /// <summary>
        /// This and the following Last* values are written together only after Compute passes its
        /// finiteness checks, so an exception leaves the previous cycle's values in place.
        /// </summary>
        public TrajectoryProjection? LastProjection { get; private set; }

        public double? LastReferenceSpeedMetersPerSecond { get; private set; }

        /// <summary>
        /// The steering component also feeds back into Compute: while the reference speed is near
        /// zero, the previous steering angle is repeated instead of recomputed.
        /// </summary>
        public (double FrontAxleSpeedMetersPerSecond, double SteeringAngleRadians)? LastCommand { get; private set; }
        /// <summary>
        /// The preview distance actually used for the steering feedforward; zero when the reference
        /// speed was near zero or no preview was possible.
        /// </summary>
        public double? LastSteeringPreviewDistanceMeters { get; private set; }
        /// <summary>
        /// Null when the terminal approach limit was not applied, either because the projection was
        /// inside StopDistanceMeters or farther than TerminalApproachDistanceMeters from the end.
        /// </summary>
        public double? LastTerminalApproachSpeedLimitMetersPerSecond { get; private set; }

        public void Start(Trajectory2D trajectory)
        {
            if (trajectory == null)
            {
                throw new ArgumentNullException(nameof(trajectory));
            }
            // The path handler receives the new reference, then Reset clears it along with both
            // controllers, the goal checker, diagnostics and LastCommand, so nothing from a
            // previous run carries into the first Compute.
            _pathHandler.SetReference(trajectory);
            _trajectory = trajectory;
            Reset();
        }

        /// <summary>
        /// 更换参考轨迹，不重置横向与纵向控制器的内部状态。
        /// </summary>
        public void UpdateReference(Trajectory2D trajectory)
        {
            if (trajectory == null)
            {
                throw new ArgumentNullException(nameof(trajectory));
            }
            // Requires a prior Start; passing the trajectory already in use is a no-op, so goal
            // detection and diagnostics are kept.
            EnsureStarted();
            if (ReferenceEquals(_trajectory, trajectory))
            {
                return;
            }
            // Unlike Start, this neither resets the path handler nor clears LastCommand, so the
            // held steering angle and controller state continue across the switch; only goal
            // detection and reference diagnostics restart.
            _pathHandler.SetReference(trajectory);
            _trajectory = trajectory;
            _goalChecker.Reset();
            ClearReferenceDiagnostics();
        }

        /// <summary>
        /// 计算前轴速度和前轴舵角。
        /// </summary>
        public (double FrontAxleSpeedMetersPerSecond, double SteeringAngleRadians) Compute(
            Pose2D frontAxlePoseInWorld,
            Twist2D actualFrontAxleTwistInBodyFrame,
            bool hasValidVelocityEstimate,
            double deltaTimeSeconds)
        {
            // Throws before doing any work if Start was not called or if the time step is not
            // finite and positive.
            EnsureStarted();
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            // Without a valid estimate the measured speed is taken as zero; the flag is still
            // forwarded to the goal checker and both controllers.
            double frontAxleRollingSpeedMetersPerSecond = hasValidVelocityEstimate
                ? GetFrontAxleRollingSpeed(actualFrontAxleTwistInBodyFrame) : 0.0;

            // The path handler searches within the backward and forward windows and returns two
            // things: the reference points passed to the lateral controller, and the projection
            // that drives every speed decision below.
            var referencePoints = _pathHandler.PrepareReference(
                frontAxlePoseInWorld, BackwardWindowMeters, ForwardWindowMeters, out TrajectoryProjection projection);
            // Inside StopDistanceMeters the reference speed is forced to zero and the goal checker
            // is consulted; outside it the goal is never reported as reached, because && skips the
            // checker.
            bool isNearGoal = projection.RemainingDistanceMeters <= StopDistanceMeters;
            bool goalReached = isNearGoal && _goalChecker.IsGoalReached(
                frontAxlePoseInWorld,
                _pathHandler.GetGoalPose(),
                actualFrontAxleTwistInBodyFrame,
                hasValidVelocityEstimate);

            // The stopping limit shrinks with remaining distance, and the terminal approach limit,
            // applied only outside the stop zone, can lower it further; the smaller value bounds
            // both the reference speed and the final command.
            double speedLimit = GetStoppingSpeedLimit(projection.RemainingDistanceMeters);
            double? terminalApproachLimit = isNearGoal ? null : GetTerminalApproachSpeedLimit(frontAxlePoseInWorld, projection);
            if (terminalApproachLimit.HasValue)
            {
                speedLimit = Math.Min(speedLimit, terminalApproachLimit.Value);
            }
            // The reference speed is built in order: startup and intermediate-zero resolution,
            // then braking preview, then the symmetric clamp, so any preview can raise the speed
            // only up to the limit.
            double referenceSpeed = isNearGoal
                ? 0.0
                : ResolveReferenceSpeed(projection);
            if (!isNearGoal)
            {
                referenceSpeed = ApplyBrakingPreview(projection, referenceSpeed);
            }
            referenceSpeed = InterpolationMath.Clamp(referenceSpeed, -speedLimit, speedLimit);
            // A near-zero reference speed skips the lateral controller and repeats the previous
            // steering angle, or 0 after Start or Reset, so the wheel is not re-steered while the
            // vehicle should be standing.
            double steeringAngle = LastCommand?.Item2 ?? 0.0;
            double steeringPreview = 0.0;
            if (Math.Abs(referenceSpeed) > ZeroSpeedToleranceMetersPerSecond)
            {
                // The feedforward preview length uses the measured rolling speed when available
                // and the reference speed otherwise; a null result is passed on when no preview
                // distance exists.
                double? currentCurvature = ResolvePreviewFeedforward(
                    projection,
                    referenceSpeed,
                    hasValidVelocityEstimate
                        ? frontAxleRollingSpeedMetersPerSecond : referenceSpeed,
                    out steeringPreview);
                steeringAngle = _lateralController.ComputeSteeringAngleRadians(
                    frontAxlePoseInWorld,
                    referenceSpeed,
                    frontAxleRollingSpeedMetersPerSecond,
                    hasValidVelocityEstimate,
                    deltaTimeSeconds,
                    referencePoints,
                    currentCurvature);
            }
            // The longitudinal output is clamped again to ±speedLimit, so whatever the controller
            // adds to the reference cannot exceed the stopping or approach limit.
            double frontAxleSpeedMetersPerSecond = _longitudinalController.ComputeSpeedMetersPerSecond(
                referenceSpeed,
                frontAxleRollingSpeedMetersPerSecond,
                hasValidVelocityEstimate,
                deltaTimeSeconds);
            frontAxleSpeedMetersPerSecond = InterpolationMath.Clamp(
                frontAxleSpeedMetersPerSecond, -speedLimit, speedLimit);
            // Non-finite outputs throw here, before any state is stored.
            NumericGuard.EnsureFinite(frontAxleSpeedMetersPerSecond, nameof(frontAxleSpeedMetersPerSecond));
            NumericGuard.EnsureFinite(steeringAngle, "steeringAngleRadians");
            var command = (frontAxleSpeedMetersPerSecond, steeringAngle);

            // Diagnostics and LastCommand are committed together; LastCommand supplies the held
            // steering angle on the next call.
            LastProjection = projection;
            LastReferenceSpeedMetersPerSecond = referenceSpeed;
            LastSteeringPreviewDistanceMeters = steeringPreview;
            LastTerminalApproachSpeedLimitMetersPerSecond = terminalApproachLimit;
            LastCommand = command;
            IsGoalReached = goalReached;
            return command;
        }

        /// <summary>
        /// Clears all collaborator state and diagnostics but keeps the trajectory, so Compute can
        /// continue on it from a fresh state.
        /// </summary>
        public void Reset()
        {
            _pathHandler.Reset();
            _goalChecker.Reset();
            _lateralController.Reset();
            _longitudinalController.Reset();
            ClearReferenceDiagnostics();
            LastCommand = null;
        }

        /// <summary>
        /// LastCommand is left alone so that UpdateReference keeps the held steering angle; Reset
        /// clears it separately.
        /// </summary>
        private void ClearReferenceDiagnostics()
        {
            IsGoalReached = false;
            LastProjection = null;
            LastReferenceSpeedMetersPerSecond = null;
            LastSteeringPreviewDistanceMeters = null;
            LastTerminalApproachSpeedLimitMetersPerSecond = null;
        }

        /// <summary>
        /// 使用当前投影速度或最近一次速度段重新起步的参考速度。
        /// 仅当投影位于起点附近且起点后方的零速度区段在启停预瞄内重新起步时，
        /// 才提前使用约定的轨迹速度向前起步。
        /// </summary>
        private double ResolveReferenceSpeed(TrajectoryProjection projection)
        {
            // Intermediate-zero handling runs at every position; the startup preview below applies
            // only within StartupRegionMeters of the start.
            double speed = ResolveIntermediateZeroSpeed(
                projection.ArcLengthMeters, projection.ReferencePoint.ReferenceSpeedMetersPerSecond);
            if (projection.ArcLengthMeters > StartupRegionMeters || StartupPreviewDistanceMeters <= 0.0)
            {
                return speed;
            }

            // Example: a projection at 0.01 m with a 0.05 m preview samples the speed at 0.06 m,
            // or at the trajectory end if that is shorter.
            double previewArcLength = Math.Min(
                _trajectory.TotalLengthMeters,
                projection.ArcLengthMeters + StartupPreviewDistanceMeters);
            double previewSpeed = _trajectory.SampleAtArcLength(
                previewArcLength).ReferenceSpeedMetersPerSecond;
            // A zero preview speed means the preview landed on a stop, so the loop walks points
            // backward from the preview segment toward the current position, looking for motion in
            // between.
            if (Math.Abs(previewSpeed) <= ZeroSpeedToleranceMetersPerSecond)
            {
                // The direction is seeded from the current speed when that speed is non-zero; any
                // later non-zero point of the opposite sign abandons the preview and keeps the
                // current speed.
                int preferredSign = Math.Abs(speed) > ZeroSpeedToleranceMetersPerSecond
                    ? Math.Sign(speed) : 0;
                double recoveryCandidate = 0.0;
                int segmentStartIndex = _trajectory.FindSegmentStartIndex(previewArcLength);
                for (int index = segmentStartIndex; index >= 0; index--)
                {
                    TrajectoryPoint sample = _trajectory[index];
                    // Only points strictly ahead of the current arc length are considered.
                    if (sample.ArcLengthMeters <= projection.ArcLengthMeters)
                    {
                        break;
                    }

                    double candidateSpeed = sample.ReferenceSpeedMetersPerSecond;
                    if (Math.Abs(candidateSpeed) <=
                        ZeroSpeedToleranceMetersPerSecond)
                    {
                        continue;
                    }
                    if (preferredSign != 0 &&
                        Math.Sign(candidateSpeed) != preferredSign)
                    {
                        return speed;
                    }

                    preferredSign = Math.Sign(candidateSpeed);
                    // Because the walk runs backward, the candidate kept is the non-zero point
                    // furthest ahead, nearest the preview arc length.
                    if (recoveryCandidate == 0.0)
                    {
                        recoveryCandidate = candidateSpeed;
                    }
                }
                // If no moving point lies in between, the candidate stays 0 and
                // SelectHigherSameDirectionSpeed returns the current speed.
                previewSpeed = recoveryCandidate;
            }
            return SelectHigherSameDirectionSpeed(speed, previewSpeed);
        }

        /// <summary>
        /// 当当前参考速度近似为零且距离终点仍远时，向前后各取一段距离查找非零参考速度。
        /// 运动方向由最近的非零预瞄速度决定，中间的零值点不会反转该方向；不一致即直接返回当前参考速度。
        /// </summary>
        private double ResolveIntermediateZeroSpeed(double arcLengthMeters, double referenceSpeed)
        {
            // The speed is returned unchanged when it is clearly non-zero (above the larger of the
            // tolerance and the recovery threshold), when this preview is disabled, or when the
            // position is already within StopDistanceMeters of the end.
            if (Math.Abs(referenceSpeed) >
                    Math.Max(ZeroSpeedToleranceMetersPerSecond,
                        IntermediateZeroSpeedRecoveryThresholdMetersPerSecond) ||
                IntermediateZeroSpeedPreviewDistanceMeters <= 0.0 ||
                _trajectory.GetRemainingDistanceMeters(arcLengthMeters) <= StopDistanceMeters)
            {
                return referenceSpeed;
            }

            // The window reaches the preview distance behind and ahead, clipped at the start and
            // at StopDistanceMeters before the end, so the terminal stop zone is not scanned.
            // Example: at 0.20 m on a 1.00 m path with a 0.05 m preview, the window is [0.15,
            // 0.25].
            double previewBackStart = Math.Max(0.0,
                arcLengthMeters - IntermediateZeroSpeedPreviewDistanceMeters);
            double previewForwardEnd = Math.Min(
                _trajectory.TotalLengthMeters - StopDistanceMeters,
                arcLengthMeters + IntermediateZeroSpeedPreviewDistanceMeters);
            double previousPreviewSpeed = _trajectory.SampleAtArcLength(
                previewBackStart).ReferenceSpeedMetersPerSecond;
            double forwardPreviewSpeed = _trajectory.SampleAtArcLength(
                previewForwardEnd).ReferenceSpeedMetersPerSecond;
            // The speed at the back edge of the window fixes the expected direction when that
            // speed is non-zero.
            int requiredMotionSign = Math.Abs(previousPreviewSpeed) >
                                      ZeroSpeedToleranceMetersPerSecond
                ? Math.Sign(previousPreviewSpeed) : 0;
            bool pendingZeroSegment = false;
            double recoveryCandidate = 0.0;

            // Forward scan over the trajectory points in the window; points in the first segment
            // that lie before the back edge are skipped.
            int segmentStartIndex = _trajectory.FindSegmentStartIndex(previewBackStart);
            for (int index = segmentStartIndex;
                index < _trajectory.Count &&
                _trajectory[index].ArcLengthMeters <= previewForwardEnd;
                index++)
            {
                TrajectoryPoint sample = _trajectory[index];
                if (sample.ArcLengthMeters < previewBackStart)
                {
                    continue;
                }

                double candidateSpeed = sample.ReferenceSpeedMetersPerSecond;
                if (Math.Abs(candidateSpeed) <=
                    ZeroSpeedToleranceMetersPerSecond)
                {
                    // A zero at an interior point, once a direction is known, marks a stop inside
                    // the motion; zeros at the first or last trajectory point, or before any
                    // direction is seen, do not.
                    if (index > 0 && index < _trajectory.Count - 1 &&
                        requiredMotionSign != 0)
                    {
                        pendingZeroSegment = true;
                    }
                    continue;
                }

                // A non-zero point against the established direction means the window contains a
                // reversal, so the near-zero reference speed is kept.
                if (requiredMotionSign != 0 &&
                    Math.Sign(candidateSpeed) != requiredMotionSign)
                {
                    return referenceSpeed;
                }

                requiredMotionSign = Math.Sign(candidateSpeed);
                // The recovery target is the first non-zero point that follows such a zero and
                // lies ahead of the current position.
                if (pendingZeroSegment &&
                    sample.ArcLengthMeters > arcLengthMeters &&
                    recoveryCandidate == 0.0)
                {
                    recoveryCandidate = candidateSpeed;
                }
            }

            // The interpolated speed at the forward edge gets the same direction check, and it
            // becomes the candidate when no trajectory point qualified.
            if (Math.Abs(forwardPreviewSpeed) >
                ZeroSpeedToleranceMetersPerSecond)
            {
                if (requiredMotionSign != 0 &&
                    Math.Sign(forwardPreviewSpeed) != requiredMotionSign)
                {
                    return referenceSpeed;
                }
                if (pendingZeroSegment &&
                    previewForwardEnd > arcLengthMeters &&
                    recoveryCandidate == 0.0)
                {
                    recoveryCandidate = forwardPreviewSpeed;
                }
            }

            // The candidate replaces the reference only if it is larger in magnitude and not
            // opposite in direction; with no candidate, the reference is returned as is.
            return SelectHigherSameDirectionSpeed(
                referenceSpeed, recoveryCandidate);
        }

        /// <summary>
        /// 仅允许预瞄速度与当前速度同向提高控制速度；反向、换向或零速度预瞄都不得被采用。
        /// </summary>
        private static double SelectHigherSameDirectionSpeed(
            double speed,
            double previewSpeed)
        {
            // Examples: (0.05, 0.10) gives 0.10; (0.05, -0.10) gives 0.05; (0, -0.10) gives -0.10,
            // because a zero current speed has no direction; (0.05, 0.03) gives 0.05.
            if (Math.Abs(previewSpeed) <= ZeroSpeedToleranceMetersPerSecond ||
                Math.Abs(previewSpeed) <= Math.Abs(speed))
            {
                return speed;
            }
            if (Math.Abs(speed) > ZeroSpeedToleranceMetersPerSecond &&
                Math.Sign(previewSpeed) != Math.Sign(speed))
            {
                return speed;
            }
            return previewSpeed;
        }

        /// <summary>
        /// 将未来轨迹的行驶方向折算到当前轨迹方向，得到与当前速度同向的前馈转角。
        /// 倒车时分段方向取反后再与预瞄点航向求差。
        /// </summary>
        private double? ResolvePreviewFeedforward(
            TrajectoryProjection projection,
            double referenceSpeed,
            double speedForPreview,
            out double previewDistance)
        {
            // The preview length is speed times SteeringPreviewSeconds, capped by
            // MaximumSteeringPreviewMeters and the remaining distance; for example, 0.4 m/s × 0.2
            // s gives 0.08 m, under the 0.12 m default cap.
            previewDistance = Math.Min(
                projection.RemainingDistanceMeters,
                Math.Min(MaximumSteeringPreviewMeters, Math.Abs(speedForPreview) * SteeringPreviewSeconds));
            if (previewDistance <= 0.0)
            {
                return null;
            }
            // The distance is recomputed after capping at the trajectory length, so the out value
            // reports the distance actually used.
            double previewArcLength = Math.Min(
                _trajectory.TotalLengthMeters,
                projection.ArcLengthMeters + previewDistance);
            previewDistance = previewArcLength - projection.ArcLengthMeters;
            if (previewDistance <= 0.0)
            {
                return null;
            }
            var previewPoint = _trajectory.SampleAtArcLength(previewArcLength);
            // Heading of the chord of the segment containing the preview point; when reversing, it
            // is turned by π to match the direction of travel before being compared with the
            // sampled yaw at the preview point.
            int segmentIndex = _trajectory.FindSegmentStartIndex(previewArcLength);
            Pose2D start = _trajectory[segmentIndex].PoseInWorld;
            Pose2D end = _trajectory[segmentIndex + 1].PoseInWorld;
            double segmentHeading = Math.Atan2(
                end.YMeters - start.YMeters,
                end.XMeters - start.XMeters);
            double trajectoryHeading = AngleMath.NormalizeRadians(
                segmentHeading + (referenceSpeed < 0.0 ? Math.PI : 0.0));
            // The shortest wrapped angle between the travel heading and the preview yaw is handed
            // to the lateral controller in its curvature argument.
            return AngleMath.ShortestDifferenceRadians(
                trajectoryHeading,
                AngleMath.NormalizeRadians(previewPoint.PoseInWorld.YawRadians));
        }

        /// <summary>
        /// 制动预瞄：沿弧长查看前方预瞄距离处的参考速度；若其幅值小于当前参考速度且同向或为零，
        /// 则提前采用该速度。
        /// </summary>
        private double ApplyBrakingPreview(
            TrajectoryProjection projection,
            double referenceSpeed)
        {
            // A zero preview distance turns braking preview off.
            if (TerminalBrakingPreviewMeters <= 0.0)
            {
                return referenceSpeed;
            }

            // The look-ahead never passes the point StopDistanceMeters before the end, and never
            // falls behind the current position once inside that margin.
            double maximumPreviewArcLength = Math.Max(
                projection.ArcLengthMeters,
                _trajectory.TotalLengthMeters - StopDistanceMeters);
            double previewArcLength = Math.Min(
                projection.ArcLengthMeters + TerminalBrakingPreviewMeters,
                maximumPreviewArcLength);
            
            double previewSpeed = _trajectory.SampleAtArcLength(
                previewArcLength).ReferenceSpeedMetersPerSecond;
            // An intermediate zero at the preview point that would be recovered is resolved first,
            // so only a real stop or slowdown triggers early braking.
            previewSpeed = ResolveIntermediateZeroSpeed(
                previewArcLength, previewSpeed);
            // The comparison uses the raw projected speed, not the possibly raised referenceSpeed
            // argument.
            double currentSpeed = projection.ReferencePoint
                .ReferenceSpeedMetersPerSecond;
            bool terminalHold = Math.Abs(previewSpeed) <=
                     ZeroSpeedToleranceMetersPerSecond;
            // A zero at the very end of the trajectory is left to the stopping speed limit rather
            // than forced here; this branch is reached only when StopDistanceMeters is zero or the
            // projection is already at the end.
            if (terminalHold &&
                previewArcLength >= _trajectory.TotalLengthMeters)
            {
                return referenceSpeed;
            }
            // A lower preview speed in the same direction, or a zero (a stop ahead), is adopted
            // now; for example, a current 0.2 m/s with 0.08 m/s at the preview point gives 0.08,
            // while -0.08 would be ignored.
            if (Math.Abs(previewSpeed) < Math.Abs(currentSpeed) &&
                (terminalHold || Math.Sign(previewSpeed) == Math.Sign(currentSpeed)))
            {
                return terminalHold ? 0.0 : previewSpeed;
            }
            return referenceSpeed;
        }

        /// <summary>
        /// Limits speed by the signed distance to the goal, measured along the direction of the
        /// trajectory's final segment; it is active only within TerminalApproachDistanceMeters of
        /// the end.
        /// </summary>
        private double? GetTerminalApproachSpeedLimit(
            Pose2D frontPose,
            TrajectoryProjection projection)
        {
            if (TerminalApproachDistanceMeters <= 0.0 ||
                projection.RemainingDistanceMeters > TerminalApproachDistanceMeters)
            {
                return null;
            }
            // The final segment is formed from the last two trajectory points, so this needs at
            // least two points.
            var goalPose = _trajectory.EndPoint.PoseInWorld;
            var previousPose = _trajectory[_trajectory.Count - 2].PoseInWorld;
            // Unit vector of the final segment, obtained with atan2 and then cos and sin.
            double goalForwardX = Math.Cos(Math.Atan2(
                goalPose.YMeters - previousPose.YMeters,
                goalPose.XMeters - previousPose.XMeters));
            double goalForwardY = Math.Sin(Math.Atan2(
                goalPose.YMeters - previousPose.YMeters,
                goalPose.XMeters - previousPose.XMeters));
            // Positive while the front axle is short of the goal along that direction, negative
            // once it has passed the goal.
            double signedPositionErrorMeters =
                (goalPose.XMeters - frontPose.XMeters) * goalForwardX +
                (goalPose.YMeters - frontPose.YMeters) * goalForwardY;
            if (!NumericGuard.IsFinite(signedPositionErrorMeters))
            {
                throw new ArithmeticException("终点沿程位置误差计算产生了非有限值。");
            }
            // At or past the goal the limit is zero, which clamps both reference and command to
            // zero.
            if (signedPositionErrorMeters <= 0.0)
            {
                return 0.0;
            }
            // Example: 0.03 m short of the goal with a gain of 0.8 s⁻¹ gives 0.024 m/s, below the
            // 0.05 m/s default cap.
            return Math.Min(
                MaximumTerminalApproachSpeedMetersPerSecond,
                TerminalApproachGainPerSecond * signedPositionErrorMeters);
        }

        /// <summary>
        /// Returns the speed v for which v·τ + v²/(2a) equals the remaining distance d, with a the
        /// stopping deceleration and τ the equivalent delay; the result is zero inside the stop
        /// zone.
        /// </summary>
        private double GetStoppingSpeedLimit(double remainingDistanceMeters)
        {
            if (remainingDistanceMeters <= StopDistanceMeters)
            {
                return 0.0;
            }
            // √2·√a·√d equals √(2ad); each factor is rooted separately, so the product cannot
            // overflow before the root is taken.
            double distanceLimit = Math.Sqrt(2.0) *
                Math.Sqrt(StoppingDecelerationMetersPerSecondSquared) *
                Math.Sqrt(remainingDistanceMeters);
            double delayAllowanceMetersPerSecond =
                StoppingDecelerationMetersPerSecondSquared *
                StopEquivalentDelaySeconds;
            if (!NumericGuard.IsFinite(distanceLimit) ||
                !NumericGuard.IsFinite(delayAllowanceMetersPerSecond))
            {
                throw new ArithmeticException("终点速度上限计算产生了非有限值。");
            }
            // With no delay, the plain braking limit √(2ad) is returned.
            if (delayAllowanceMetersPerSecond == 0.0 || distanceLimit == 0.0)
            {
                return distanceLimit;
            }

            // 直接计算 sqrt(u^2+c^2)-c 会在两项量级相差很大时发生减法相消。
            // 先缩放到较大的项，再用有理分式形式计算。
            double scale = Math.Max(distanceLimit, delayAllowanceMetersPerSecond);
            // With u the braking limit and c = a·τ, u²/(√(u²+c²)+c) equals √(u²+c²)−c. Example: a
            // = 0.5, τ = 0.33, d = 0.25 gives u = 0.5, c = 0.165, scaled 1 and 0.33, and a result
            // of 0.5/(1.053+0.33) ≈ 0.3615 m/s; check: 0.3615·0.33 + 0.3615² ≈ 0.25 m.
            double scaledDistanceLimit = distanceLimit / scale;
            double scaledDelayAllowance = delayAllowanceMetersPerSecond / scale;
            return distanceLimit * (scaledDistanceLimit /
                (Math.Sqrt(scaledDistanceLimit * scaledDistanceLimit +
                           scaledDelayAllowance * scaledDelayAllowance) +
                 scaledDelayAllowance));
        }

        /// <summary>
        /// 由前轴纵向与横向速度求前轮滚动速度的幅值，符号取纵向速度的符号。
        /// 纯横移时无法确定滚动方向。
        /// </summary>
        private static double GetFrontAxleRollingSpeed(Twist2D velocity)
        {
            // A zero longitudinal component with a non-zero lateral one throws
            // NoValidControlException; when both are zero, the result is 0.
            double speed = velocity.VxMetersPerSecond;
            double lateralSpeed = velocity.VyMetersPerSecond;
            if (speed == 0.0 && lateralSpeed != 0.0)
            {
                throw new NoValidControlException("前轴反馈为纯横移，无法按转角小于π/2的自行车模型确定滚动方向。");
            }

            // The magnitude is the hypotenuse, scaled by the larger component so the squaring
            // stays in range; for example, vx = -0.3, vy = 0.4 gives 0.4·√(1+0.75²) = 0.5,
            // returned as -0.5 because vx is negative.
            double maximumAbsoluteComponent = Math.Max(
                Math.Abs(speed), Math.Abs(lateralSpeed));
            if (maximumAbsoluteComponent == 0.0)
            {
                return 0.0;
            }
            double normalizedLateralSpeed = Math.Min(
                Math.Abs(speed), Math.Abs(lateralSpeed)) / maximumAbsoluteComponent;
            double magnitude = maximumAbsoluteComponent *
                Math.Sqrt(1.0 + normalizedLateralSpeed * normalizedLateralSpeed);
            if (!NumericGuard.IsFinite(magnitude))
            {
                throw new ArithmeticException("前轮滚动速度计算产生了非有限值。");
            }
            return speed < 0.0 ? -magnitude : magnitude;
        }

        /// <summary>
        /// Guards UpdateReference and Compute, the two public calls that need a trajectory.
        /// </summary>
        private void EnsureStarted()
        {
            if (_trajectory == null)
            {
                throw new InvalidOperationException("必须先调用Start设置待跟踪轨迹。");
            }
        }
    }
}
