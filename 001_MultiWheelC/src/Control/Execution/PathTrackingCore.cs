/*
 * Runs one trajectory-tracking cycle per Compute call for the trajectory given to Start. Each
 * cycle projects the world pose onto the trajectory, faults when the pose is too far away, and
 * detects completion or a stop short of an accurate finish. Otherwise it chooses a reference speed
 * and a look-ahead curvature and builds one PathTrackingContext that feeds the lateral controller,
 * then the longitudinal controller, then the GCP allocator. Start, Fail, Cancel, completion and
 * PauseForUnavailableState all reset both controllers. Exceptions inside a cycle become a Fail,
 * and the output reports projection and controller timings.
 */
using System;
using System.Diagnostics;
using GallaZa.Shared;
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Trajectory;

namespace MultiWheelC.Control.Execution;

/// <summary>低频轨迹跟踪核心。</summary>
public sealed class PathTrackingCore
{
    /// <summary>
    /// These controllers are injected and keep their own state; this class only calls Compute,
    /// ComputeSpeedMetersPerSecond and Reset on them.
    /// </summary>
    private readonly ILateralController _lateralController;
    private readonly ILongitudinalController _longitudinalController;
    private readonly GcpCommandAllocator _gcpAllocator;
    /// <summary>
    /// Stored normalised. Its cosine and sine project the body velocity onto the travel direction
    /// when speeds are compared with the finish thresholds.
    /// </summary>
    private readonly double _motionDirectionInBodyRadians;
    /// <summary>
    /// Non-null only while active. Fail, Cancel and completion set it to null, and IsActive always
    /// changes with it.
    /// </summary>
    private Trajectory2D? _trajectory;

    /// <summary>
    /// Reference speeds within this magnitude count as zero, both when finding the terminal
    /// direction and in the startup and braking rules.
    /// </summary>
    private const double ZeroReferenceSpeedToleranceMetersPerSecond = 1e-6;
    // 起步区仅用于实际速度局部未建立时，把参考速度从零速斜坡连续过渡到轨迹速度。
    private const double StartupRegionMeters = 0.02;
    /// <summary>
    /// The startup logic samples the reference this far ahead and caps the startup speed at
    /// MaximumStartupSpeedMetersPerSecond.
    /// </summary>
    private const double StartupPreviewDistanceMeters = 0.05;
    private const double MaximumStartupSpeedMetersPerSecond = 0.08;
    // 投影时在上一个弧长位置附近搜索相对最近点，
    // 避免轨迹重叠或接近自交处出现全局最近点误跳。
    private const double ProjectionBackwardSearchDistanceMeters = 0.1;
    /// <summary>
    /// After the first cycle, the projection searches only from 0.1 m behind to 1.0 m ahead of the
    /// previous arc length.
    /// </summary>
    private const double ProjectionForwardSearchDistanceMeters = 1.0;
    /// <summary>
    /// Holds +1 or −1, the sign of the last non-zero reference speed on the trajectory. Start sets
    /// it and Cancel resets it to +1; Fail leaves it unchanged.
    /// </summary>
    private double _terminalTravelDirection = 1.0;

    /// <summary>
    /// Empty after Start, Cancel, completion or a successful cycle. Fail and
    /// PauseForUnavailableState set it.
    /// </summary>
    public string LastFailureReason { get; private set; } = string.Empty;

    public PathTrackingCore(ILateralController lateralController, ILongitudinalController longitudinalController, GcpCommandAllocator gcpAllocator, double finishDistanceMeters = 0.04, double finishSpeedMetersPerSecond = 0.02, double finishHeadingToleranceRadians = 0.05235987755982988, double maximumDistanceToTrajectoryMeters = 0.3, double terminalBrakingPreviewMeters = 0.02, double terminalApproachDistanceMeters = 0.10, double terminalApproachGainPerSecond = 0.8, double maximumTerminalApproachSpeedMetersPerSecond = 0.05, double curvaturePreviewSeconds = 0.20, double maximumCurvaturePreviewMeters = 0.12, double motionDirectionInBodyRadians = 0.0)
    {
        _lateralController = lateralController ?? throw new ArgumentNullException(nameof(lateralController));
        _longitudinalController = longitudinalController ?? throw new ArgumentNullException(nameof(longitudinalController));
        _gcpAllocator = gcpAllocator ?? throw new ArgumentNullException(nameof(gcpAllocator));
        NumericGuard.EnsureFinitePositive(finishDistanceMeters, nameof(finishDistanceMeters));
        NumericGuard.EnsureFiniteNonNegative(finishSpeedMetersPerSecond, nameof(finishSpeedMetersPerSecond));
        NumericGuard.EnsureFinitePositive(finishHeadingToleranceRadians, nameof(finishHeadingToleranceRadians));
        NumericGuard.EnsureFinitePositive(maximumDistanceToTrajectoryMeters, nameof(maximumDistanceToTrajectoryMeters));
        NumericGuard.EnsureFiniteNonNegative(terminalBrakingPreviewMeters, nameof(terminalBrakingPreviewMeters));
        NumericGuard.EnsureFinitePositive(terminalApproachDistanceMeters, nameof(terminalApproachDistanceMeters));
        NumericGuard.EnsureFinitePositive(terminalApproachGainPerSecond, nameof(terminalApproachGainPerSecond));
        NumericGuard.EnsureFinitePositive(maximumTerminalApproachSpeedMetersPerSecond, nameof(maximumTerminalApproachSpeedMetersPerSecond));
        NumericGuard.EnsureFiniteNonNegative(curvaturePreviewSeconds, nameof(curvaturePreviewSeconds));
        NumericGuard.EnsureFiniteNonNegative(maximumCurvaturePreviewMeters, nameof(maximumCurvaturePreviewMeters));
        NumericGuard.EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));
        // The terminal approach region must extend beyond the finish tolerance. Otherwise the
        // approach would begin inside the area where the finish position is already accepted.
        if (terminalApproachDistanceMeters <= finishDistanceMeters)
        {
            throw new ArgumentOutOfRangeException(nameof(terminalApproachDistanceMeters), "终点单向逼近范围必须大于终点位置容差。");
        }
        FinishDistanceMeters = finishDistanceMeters;
        FinishSpeedMetersPerSecond = finishSpeedMetersPerSecond;
        FinishHeadingToleranceRadians = finishHeadingToleranceRadians;
        MaximumDistanceToTrajectoryMeters = maximumDistanceToTrajectoryMeters;
        TerminalBrakingPreviewMeters = terminalBrakingPreviewMeters;
        TerminalApproachDistanceMeters = terminalApproachDistanceMeters;
        TerminalApproachGainPerSecond = terminalApproachGainPerSecond;
        MaximumTerminalApproachSpeedMetersPerSecond = maximumTerminalApproachSpeedMetersPerSecond;
        CurvaturePreviewSeconds = curvaturePreviewSeconds;
        MaximumCurvaturePreviewMeters = maximumCurvaturePreviewMeters;
        _motionDirectionInBodyRadians = AngleMath.NormalizeRadians(motionDirectionInBodyRadians);
    }

    public double FinishDistanceMeters { get; }
    public double FinishSpeedMetersPerSecond { get; }
    public double FinishHeadingToleranceRadians { get; }
    public double MaximumDistanceToTrajectoryMeters { get; }
    public double TerminalBrakingPreviewMeters { get; }
    public double TerminalApproachDistanceMeters { get; }
    public double TerminalApproachGainPerSecond { get; }
    public double MaximumTerminalApproachSpeedMetersPerSecond { get; }
    public double CurvaturePreviewSeconds { get; }
    public double MaximumCurvaturePreviewMeters { get; }
    public bool IsActive { get; private set; }
    public bool IsCompleted { get; private set; }
    public Exception? LastException { get; private set; }
    public TrajectoryProjection? LastProjection { get; private set; }
    public GcpMotionCommand? LastRequestedCommand { get; private set; }
    public double? LastControlReferenceSpeedMetersPerSecond { get; private set; }
    public double? LastCurvaturePreviewDistanceMeters { get; private set; }
    public double? LastFeedforwardCurvaturePerMeter { get; private set; }

    /// <summary>
    /// The terminal direction is resolved before any state changes. A trajectory with only zero
    /// reference speeds therefore throws and leaves the current run and diagnostics untouched.
    /// Clearing diagnostics sets LastProjection to null, so the first Compute runs an unwindowed
    /// projection.
    /// </summary>
    public void Start(Trajectory2D trajectory)
    {
        if (trajectory is null)
        {
            throw new ArgumentNullException(nameof(trajectory));
        }
        double terminalTravelDirection = ResolveTerminalTravelDirection(trajectory);
        ResetFeedbackControllers();
        _trajectory = trajectory;
        _terminalTravelDirection = terminalTravelDirection;
        IsActive = true;
        IsCompleted = false;
        ClearDiagnostics();
    }

    /// <summary>
    /// Input validation happens before the try block, so non-finite poses or twists and a
    /// non-positive dt throw to the caller rather than faulting the run. When inactive, the output
    /// reuses the last projection and reports zero timings.
    /// </summary>
    public PathTrackingCycleOutput Compute(Pose2D poseInWorld, Twist2D actualTwistInBody, bool hasValidVelocityEstimate, double deltaTimeSeconds)
    {
        NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
        NumericGuard.EnsureFinite(actualTwistInBody, nameof(actualTwistInBody));
        NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));

        if (!IsActive || _trajectory is null)
        {
            return new PathTrackingCycleOutput(PathTrackingCycleResult.Inactive, null, LastProjection, 0.0, 0.0);
        }

        long projectionStartTimestamp = Stopwatch.GetTimestamp();
        bool projectionMeasured = false;
        double projectionMilliseconds = 0.0;
        long controllerComputeStartTimestamp = 0;
        try
        {
            // A windowed search near the previous arc length keeps the match from jumping to a
            // distant part of a trajectory that overlaps itself.
            TrajectoryProjection projection = LastProjection is null
                ? TrajectoryProjector.Project(_trajectory, poseInWorld)
                : TrajectoryProjector.Project(_trajectory, poseInWorld, LastProjection.Value.ArcLengthMeters, ProjectionBackwardSearchDistanceMeters, ProjectionForwardSearchDistanceMeters);
            projectionMilliseconds = GetElapsedMilliseconds(projectionStartTimestamp);
            projectionMeasured = true;
            LastProjection = projection;
            controllerComputeStartTimestamp = Stopwatch.GetTimestamp();

            // Exceeding the distance limit ends the run through Fail rather than trying to steer
            // back.
            if (projection.DistanceToTrajectoryMeters > MaximumDistanceToTrajectoryMeters)
            {
                Fail($"受控刚体距离参考轨迹{projection.DistanceToTrajectoryMeters:F3}m，超过允许值{MaximumDistanceToTrajectoryMeters:F3}m。");
                return CreateOutput(PathTrackingCycleResult.Faulted, null, projection, projectionMilliseconds, controllerComputeStartTimestamp);
            }

            // Completion is tested before the stopped-terminal check. That check is therefore
            // reached only when some finish condition fails.
            if (HasReachedEnd(poseInWorld, actualTwistInBody, hasValidVelocityEstimate, projection))
            {
                CompleteTrajectory();
                return CreateOutput(PathTrackingCycleResult.Completed, null, projection, projectionMilliseconds, controllerComputeStartTimestamp);
            }

            if (HasStoppedAtUnsatisfiedTerminal(poseInWorld, actualTwistInBody, hasValidVelocityEstimate, projection, out string stoppedTerminalFailureReason))
            {
                Fail(stoppedTerminalFailureReason);
                return CreateOutput(PathTrackingCycleResult.Faulted, null, projection, projectionMilliseconds, controllerComputeStartTimestamp);
            }

            // This speed is stored on the context and also sets the curvature look-ahead when no
            // velocity estimate is available.
            double controlReferenceSpeedMetersPerSecond = ResolveControlReferenceSpeed(poseInWorld, projection);
            LastControlReferenceSpeedMetersPerSecond = controlReferenceSpeedMetersPerSecond;
            // 曲率前馈沿切向方向前看。控制周期长度由 actualTwist 表示的实际车体距离决定：
            // 车辆偏离轨迹或姿态滞后时，余量不会按较大的名义参考速度提前消耗。
            double previewDistanceMeters = ResolveCurvaturePreviewDistanceMeters(actualTwistInBody, hasValidVelocityEstimate, controlReferenceSpeedMetersPerSecond);
            LastCurvaturePreviewDistanceMeters = previewDistanceMeters;
            double feedforwardCurvaturePerMeter = ResolveFeedforwardCurvaturePerMeter(projection, previewDistanceMeters);
            LastFeedforwardCurvaturePerMeter = feedforwardCurvaturePerMeter;

            // Both controllers receive the same context in the same cycle, so the lateral and
            // longitudinal outputs are based on one projection and one reference speed.
            PathTrackingContext context = new PathTrackingContext(actualTwistInBody, hasValidVelocityEstimate, projection, controlReferenceSpeedMetersPerSecond, feedforwardCurvaturePerMeter, deltaTimeSeconds, _motionDirectionInBodyRadians);
            LateralControlCommand lateralCommand = _lateralController.Compute(context);
            double forwardSpeedMetersPerSecond = _longitudinalController.ComputeSpeedMetersPerSecond(context);
            // The allocator clips the GCP angles to its limit, and the clipped command is the one
            // stored and returned.
            GcpMotionCommand gcpCommand = _gcpAllocator.Allocate(forwardSpeedMetersPerSecond, lateralCommand);
            LastRequestedCommand = gcpCommand;
            // A successful cycle clears any reason left by PauseForUnavailableState.
            LastFailureReason = string.Empty;
            LastException = null;
            return CreateOutput(PathTrackingCycleResult.CommandGenerated, gcpCommand, projection, projectionMilliseconds, controllerComputeStartTimestamp);
        }
        catch (Exception ex)
        {
            // If projection itself threw, the elapsed time is taken here. The controller timer is
            // 0 in that case, so the controller time is reported as 0.
            if (!projectionMeasured)
            {
                projectionMilliseconds = GetElapsedMilliseconds(projectionStartTimestamp);
            }
            Fail($"轨迹跟踪核心计算异常：{ex.Message}", ex);
            // LastProjection may still hold the previous cycle's projection when the current
            // projection failed.
            return CreateOutput(PathTrackingCycleResult.Faulted, null, LastProjection, projectionMilliseconds, controllerComputeStartTimestamp);
        }
    }

    /// <summary>
    /// Pausing keeps the trajectory and IsActive. The controllers restart from zero when the state
    /// becomes available again, and LastProjection still anchors the next windowed search.
    /// </summary>
    public void PauseForUnavailableState(string reason)
    {
        ResetFeedbackControllers();
        LastRequestedCommand = null;
        LastFailureReason = reason ?? string.Empty;
        LastException = null;
    }

    /// <summary>
    /// Unlike Cancel, this keeps LastProjection and the other diagnostics so the faulted state can
    /// be inspected. The next Start clears them.
    /// </summary>
    public void Fail(string reason, Exception? exception = null)
    {
        ResetFeedbackControllers();
        _trajectory = null;
        IsActive = false;
        IsCompleted = false;
        LastRequestedCommand = null;
        LastFailureReason = reason ?? string.Empty;
        LastException = exception;
    }

    public void Cancel()
    {
        ResetFeedbackControllers();
        _trajectory = null;
        // Only Cancel and Start write this field; Fail keeps the old direction.
        _terminalTravelDirection = 1.0;
        IsActive = false;
        IsCompleted = false;
        ClearDiagnostics();
    }

    private double ResolveControlReferenceSpeed(Pose2D poseInWorld, TrajectoryProjection projection)
    {
        // More than TerminalApproachDistanceMeters from the end along the trajectory, the speed
        // follows the trajectory reference. Closer in, it comes from the straight-line approach to
        // the end pose.
        if (projection.RemainingDistanceMeters > TerminalApproachDistanceMeters)
        {
            return ResolveReferenceSpeedForControl(projection);
        }
        return ResolveTerminalApproachSpeed(poseInWorld);
    }

    private double ResolveCurvaturePreviewDistanceMeters(Twist2D actualTwistInBody, bool hasValidVelocityEstimate, double controlReferenceSpeedMetersPerSecond)
    {
        if (CurvaturePreviewSeconds <= 0.0 || MaximumCurvaturePreviewMeters <= 0.0)
        {
            return 0.0;
        }
        // With a velocity estimate, the measured speed along the travel direction is used.
        // Otherwise the magnitude of the reference speed is used.
        double representativeSpeedMetersPerSecond = hasValidVelocityEstimate ? CalculateActualLongitudinalSpeedMetersPerSecond(actualTwistInBody) : Math.Abs(controlReferenceSpeedMetersPerSecond);
        // With the defaults, 0.3 m/s × 0.2 s gives 0.06 m, under the 0.12 m cap. A speed of 1 m/s
        // would be capped at 0.12 m.
        return Math.Min(MaximumCurvaturePreviewMeters, representativeSpeedMetersPerSecond * CurvaturePreviewSeconds);
    }

    private double ResolveFeedforwardCurvaturePerMeter(TrajectoryProjection projection, double previewDistanceMeters)
    {
        // The look-ahead is capped at the trajectory length, so near the end it samples the final
        // point.
        double previewArcLengthMeters = Math.Min(_trajectory!.TotalLengthMeters, projection.ArcLengthMeters + previewDistanceMeters);
        return _trajectory.SampleAtArcLength(previewArcLengthMeters).CurvaturePerMeter;
    }

    private double ResolveTerminalApproachSpeed(Pose2D poseInWorld)
    {
        double distanceMeters = CalculateDistanceToEndMeters(poseInWorld);
        double headingErrorRadians = CalculateHeadingErrorToEndRadians(poseInWorld);
        // Within both finish tolerances, the approach speed is zero even if the velocity condition
        // for completion is not yet met.
        if (distanceMeters <= FinishDistanceMeters && headingErrorRadians <= FinishHeadingToleranceRadians)
        {
            return 0.0;
        }

        // 点A和参考航向一起定义车体进入终点的物理方向。只有车体确实位于点A内侧时才逼近；
        // 如果车体已经越过进入端，终点逼近必须停止并交给上层恢复/超时逻辑处理，绝不能倒车。
        Pose2D endPose = _trajectory!.EndPoint.PoseInWorld;
        double dx = endPose.XMeters - poseInWorld.XMeters;
        double dy = endPose.YMeters - poseInWorld.YMeters;
        // This is the distance from the pose to the end point, measured along the end heading. A
        // positive value means the pose is still short of the end for forward travel.
        double insideDistanceMeters = dx * Math.Cos(endPose.YawRadians) + dy * Math.Sin(endPose.YawRadians);
        double allowedInsideDistanceMeters = _terminalTravelDirection * insideDistanceMeters;
        // Multiplying by the terminal direction lets reverse-ending trajectories use the same
        // test. Once the pose is past the end, zero is returned rather than a speed with the
        // opposite sign.
        if (allowedInsideDistanceMeters <= 0.0) return 0.0;

        // With the defaults (gain 0.8/s, cap 0.05 m/s), 0.03 m still to go gives 0.024 m/s and
        // 0.10 m gives 0.05 m/s. The sign follows the terminal direction.
        double magnitudeMetersPerSecond = Math.Min(
            MaximumTerminalApproachSpeedMetersPerSecond,
            TerminalApproachGainPerSecond * allowedInsideDistanceMeters);
        return _terminalTravelDirection * magnitudeMetersPerSecond;
    }

    private double ResolveReferenceSpeedForControl(TrajectoryProjection projection)
    {
        double brakingPreviewReferenceSpeed = ApplyTerminalBrakingPreview(projection, projection.ReferencePoint.ReferenceSpeedMetersPerSecond);
        // The startup rule applies only within the first 0.02 m of arc length, and only when the
        // end is further away than the finish tolerance.
        bool inStartupRegion = projection.ArcLengthMeters <= StartupRegionMeters && projection.RemainingDistanceMeters > FinishDistanceMeters;
        if (!inStartupRegion)
        {
            return brakingPreviewReferenceSpeed;
        }

        double previewArcLengthMeters = Math.Min(_trajectory!.TotalLengthMeters, projection.ArcLengthMeters + StartupPreviewDistanceMeters);
        double startupReferenceSpeed = _trajectory.SampleAtArcLength(previewArcLengthMeters).ReferenceSpeedMetersPerSecond;
        // A zero reference 0.05 m ahead means there is no motion to ramp toward, so the
        // braking-preview speed is used as it is.
        if (Math.Abs(startupReferenceSpeed) <= ZeroReferenceSpeedToleranceMetersPerSecond)
        {
            return brakingPreviewReferenceSpeed;
        }

        // If the current reference is 0 and the reference 0.05 m ahead is 0.2 m/s, this gives 0.08
        // m/s. A current reference of 0.1 m/s in the same direction would be kept instead.
        double startupMagnitude = Math.Sign(startupReferenceSpeed) * Math.Min(Math.Abs(startupReferenceSpeed), MaximumStartupSpeedMetersPerSecond);
        // 若本拍参考与起步参考同向且幅值不小于起步参考，则保留本拍参考。
        if (Math.Sign(brakingPreviewReferenceSpeed) == Math.Sign(startupMagnitude) && Math.Abs(brakingPreviewReferenceSpeed) >= Math.Abs(startupMagnitude))
        {
            return brakingPreviewReferenceSpeed;
        }
        return startupMagnitude;
    }

    /// <summary>
    /// Looks TerminalBrakingPreviewMeters ahead and adopts the reference there only when it lowers
    /// the speed, so this step never raises the reference.
    /// </summary>
    private double ApplyTerminalBrakingPreview(TrajectoryProjection projection, double currentReferenceSpeed)
    {
        if (TerminalBrakingPreviewMeters <= 0.0)
        {
            return currentReferenceSpeed;
        }

        double previewArcLengthMeters = Math.Min(_trajectory!.TotalLengthMeters, projection.ArcLengthMeters + TerminalBrakingPreviewMeters);
        // 终点以前的最小有效制动预瞄只允许参考速度本身减小。这不是"前方到达"判据：
        // 控制只感知当前投影参考态和有限前瞻曲率，不获得外部距离口袋或完成事件。
        double decelerationReferenceSpeed = _trajectory.SampleAtArcLength(previewArcLengthMeters).ReferenceSpeedMetersPerSecond;
        // The ahead value is used only if it is smaller in magnitude and either zero or the same
        // sign as the current one. With a current speed of 0.1, an ahead value of 0.04 is taken
        // and −0.05 is ignored. A current speed of 0 is never replaced.
        bool decelerationReferenceIsZero = Math.Abs(decelerationReferenceSpeed) <= ZeroReferenceSpeedToleranceMetersPerSecond;
        bool decelerationReferenceKeepsDirection = Math.Sign(decelerationReferenceSpeed) == Math.Sign(currentReferenceSpeed);
        return Math.Abs(decelerationReferenceSpeed) < Math.Abs(currentReferenceSpeed) && (decelerationReferenceIsZero || decelerationReferenceKeepsDirection)
            ? decelerationReferenceSpeed
            : currentReferenceSpeed;
    }

    /// <summary>
    /// Scans from the last point backwards and returns the sign of the first reference speed above
    /// the zero tolerance. Trailing zero-speed end points are skipped.
    /// </summary>
    private static double ResolveTerminalTravelDirection(Trajectory2D trajectory)
    {
        for (int index = trajectory.Count - 1; index >= 0; index--)
        {
            double referenceSpeed = trajectory[index].ReferenceSpeedMetersPerSecond;
            if (Math.Abs(referenceSpeed) > ZeroReferenceSpeedToleranceMetersPerSecond)
            {
                return Math.Sign(referenceSpeed);
            }
        }
        throw new ArgumentException("轨迹必须在终点前包含至少一个非零参考速度。", nameof(trajectory));
    }

    /// <summary>
    /// Completion needs a valid velocity estimate, a remaining arc length and a straight-line
    /// distance both within FinishDistanceMeters, a heading within tolerance, and a speed along the
    /// travel direction at or below FinishSpeedMetersPerSecond.
    /// </summary>
    private bool HasReachedEnd(Pose2D poseInWorld, Twist2D actualTwistInBody, bool hasValidVelocityEstimate, TrajectoryProjection projection)
        => hasValidVelocityEstimate
           && projection.RemainingDistanceMeters <= FinishDistanceMeters
           && CalculateDistanceToEndMeters(poseInWorld) <= FinishDistanceMeters
           && CalculateHeadingErrorToEndRadians(poseInWorld) <= FinishHeadingToleranceRadians
           && CalculateActualLongitudinalSpeedMetersPerSecond(actualTwistInBody) <= FinishSpeedMetersPerSecond;

    /// <summary>
    /// Called only after HasReachedEnd has returned false. If the reference has reached its
    /// zero-speed end and the vehicle has stopped there, the run cannot finish on its own, so the
    /// reason carries the position and heading errors.
    /// </summary>
    private bool HasStoppedAtUnsatisfiedTerminal(Pose2D poseInWorld, Twist2D actualTwistInBody, bool hasValidVelocityEstimate, TrajectoryProjection projection, out string failureReason)
    {
        failureReason = string.Empty;
        bool endReferenceReached = projection.RemainingDistanceMeters <= FinishDistanceMeters
                                   && Math.Abs(projection.ReferencePoint.ReferenceSpeedMetersPerSecond) <= ZeroReferenceSpeedToleranceMetersPerSecond;
        bool projectedControlPointHasStopped = hasValidVelocityEstimate
                                              && CalculateActualLongitudinalSpeedMetersPerSecond(actualTwistInBody) <= FinishSpeedMetersPerSecond;
        if (!endReferenceReached || !projectedControlPointHasStopped)
        {
            return false;
        }

        double positionErrorMeters = CalculateDistanceToEndMeters(poseInWorld);
        double headingErrorRadians = CalculateHeadingErrorToEndRadians(poseInWorld);
        failureReason = "受控刚体已在终点零速参考处停稳，但终点精度不满足要求："
                        + $"位置误差={positionErrorMeters:F3}m，"
                        + $"航向误差={AngleMath.RadiansToDegrees(headingErrorRadians):F2}°。";
        return true;
    }

    private double CalculateDistanceToEndMeters(Pose2D poseInWorld)
    {
        Pose2D endPose = _trajectory!.EndPoint.PoseInWorld;
        double dx = poseInWorld.XMeters - endPose.XMeters;
        double dy = poseInWorld.YMeters - endPose.YMeters;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private double CalculateHeadingErrorToEndRadians(Pose2D poseInWorld)
    {
        return Math.Abs(AngleMath.ShortestDifferenceRadians(_trajectory!.EndPoint.PoseInWorld.YawRadians, poseInWorld.YawRadians));
    }

    /// <summary>
    /// The absolute value makes forward and reverse travel compare the same way against the finish
    /// speed. Sideways motion orthogonal to the travel direction is ignored.
    /// </summary>
    private double CalculateActualLongitudinalSpeedMetersPerSecond(Twist2D actualTwistInBody)
        => Math.Abs(Math.Cos(_motionDirectionInBodyRadians) * actualTwistInBody.VxMetersPerSecond
                    + Math.Sin(_motionDirectionInBodyRadians) * actualTwistInBody.VyMetersPerSecond);

    private void CompleteTrajectory()
    {
        ResetFeedbackControllers();
        _trajectory = null;
        IsActive = false;
        IsCompleted = true;
        // A zero command is recorded as the last request, although the Completed output of that
        // cycle carries no command.
        LastRequestedCommand = new GcpMotionCommand(0.0, 0.0, 0.0);
        LastFailureReason = string.Empty;
        LastException = null;
    }

    private void ResetFeedbackControllers()
    {
        _lateralController.Reset();
        _longitudinalController.Reset();
    }

    private void ClearDiagnostics()
    {
        LastProjection = null;
        LastRequestedCommand = null;
        LastControlReferenceSpeedMetersPerSecond = null;
        LastCurvaturePreviewDistanceMeters = null;
        LastFeedforwardCurvaturePerMeter = null;
        LastFailureReason = string.Empty;
        LastException = null;
    }

    /// <summary>
    /// A start timestamp of 0 marks a cycle that never reached the controller stage, and its
    /// controller time is reported as 0 ms.
    /// </summary>
    private static PathTrackingCycleOutput CreateOutput(PathTrackingCycleResult result, GcpMotionCommand? command, TrajectoryProjection? projection, double projectionMilliseconds, long controllerComputeStartTimestamp)
    {
        double controllerComputeMilliseconds = controllerComputeStartTimestamp == 0 ? 0.0 : GetElapsedMilliseconds(controllerComputeStartTimestamp);
        return new PathTrackingCycleOutput(result, command, projection, projectionMilliseconds, controllerComputeMilliseconds);
    }

    /// <summary>
    /// Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency, the number of
    /// ticks per second.
    /// </summary>
    private static double GetElapsedMilliseconds(long startTimestamp)
        => (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
}
