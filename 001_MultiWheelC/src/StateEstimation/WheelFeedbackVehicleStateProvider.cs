/*
 * Produces vehicle states whose pose comes from an inner IVehicleStateProvider and whose velocity
 * comes from chassis wheel feedback. That feedback is read through GetCarSpeed and smoothed in the
 * body frame by three FirstOrderLowPassFilter instances, timed by a private Stopwatch. When the
 * inner provider is a DetourVehicleStateProvider, each state request first hands it the filtered
 * wheel velocity. Heading checks, post-rotation recovery, diagnostics and Reset are also forwarded
 * to it. Every public entry point locks one object, and each wheel read advances the shared
 * filters and timestamp while recording raw and filtered values for the diagnostic getters.
 */
using System;
using System.Diagnostics;
using CommonUsage.Chassis;
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

public sealed class WheelFeedbackVehicleStateProvider : IVehicleStateProvider
{
    /// <summary>
    /// Time constant used by the two-argument constructor; at a 0.02 s period it gives a filter
    /// gain of about 0.167.
    /// </summary>
    public const double DefaultVelocityFilterTimeConstantSeconds = 0.1;

    private readonly IVehicleStateProvider _poseProvider;
    private readonly MultiWheelChassis _chassis;

    /// <summary>
    /// These filters work on body-frame components with one shared time constant. They are advanced
    /// by every wheel read, whether it comes from TryGetState or TryGetWheelTwist.
    /// </summary>
    private readonly FirstOrderLowPassFilter _longitudinalSpeedFilter;
    private readonly FirstOrderLowPassFilter _lateralSpeedFilter;
    private readonly FirstOrderLowPassFilter _angularSpeedFilter;

    /// <summary>
    /// Wheel samples are timestamped by this clock, started at construction and restarted by Reset,
    /// independent of the pose provider's timestamps.
    /// </summary>
    private readonly Stopwatch _wheelSpeedClock = Stopwatch.StartNew();
    /// <summary>
    /// Guards the filters, timestamps and diagnostic fields. The lock is re-entrant, which
    /// TryGetHeadingRadians relies on when it calls TryGetState while already holding it.
    /// </summary>
    private readonly object _syncRoot = new();

    /// <summary>
    /// Timestamp of the last wheel read, the base for the next filter dt; the flag stays false
    /// until the first read after construction or Reset.
    /// </summary>
    private bool _hasPreviousTimestamp;
    private double _previousTimestampSeconds;
    /// <summary>
    /// Becomes true only once TryGetState obtains a pose; the velocity diagnostic getters return
    /// it.
    /// </summary>
    private bool _hasVelocityDiagnostics;
    private double _latestDetourBodyVxMetersPerSecond;
    private bool _latestDetourVelocityValid;
    private double _latestRawWheelBodyVxMetersPerSecond;
    private double _latestFilteredWheelBodyVxMetersPerSecond;
    private double _latestRawWheelBodyVyMetersPerSecond;
    private double _latestFilteredWheelBodyVyMetersPerSecond;
    private double _latestRawWheelBodyOmegaRadiansPerSecond;
    private double _latestFilteredWheelBodyOmegaRadiansPerSecond;
    private double _latestWheelSampleTimestampSeconds;
    private bool _latestWheelVelocityValid;
    /// <summary>
    /// Set true at the end of a wheel read that passes every check, and false when an exception is
    /// caught or on Reset. TryGetHeadingRadians refuses to report a heading while it is false.
    /// </summary>
    private bool _latestWheelFeedbackReadSucceeded;

    /// <summary>
    /// Empty after the most recent call succeeded; otherwise a readable reason from this provider
    /// or the inner one.
    /// </summary>
    public string LastFailureReason { get; private set; } = string.Empty;

    public string LastHeadingFailureReason { get; private set; } = string.Empty;

    public WheelFeedbackVehicleStateProvider(
        IVehicleStateProvider poseProvider,
        MultiWheelChassis chassis)
        : this(poseProvider, chassis, DefaultVelocityFilterTimeConstantSeconds)
    {
    }

    public WheelFeedbackVehicleStateProvider(
        IVehicleStateProvider poseProvider,
        MultiWheelChassis chassis,
        double velocityFilterTimeConstantSeconds)
    {
        _poseProvider = poseProvider ?? throw new ArgumentNullException(nameof(poseProvider));
        _chassis = chassis ?? throw new ArgumentNullException(nameof(chassis));

        _longitudinalSpeedFilter = new FirstOrderLowPassFilter(velocityFilterTimeConstantSeconds);
        _lateralSpeedFilter = new FirstOrderLowPassFilter(velocityFilterTimeConstantSeconds);
        _angularSpeedFilter = new FirstOrderLowPassFilter(velocityFilterTimeConstantSeconds);
    }

    /// <summary>
    /// Reads wheel feedback first, then the pose, and merges them. Pose and timestamp come from the
    /// inner provider, vx and vy from the filtered wheel twist, and yaw rate from the wheels when
    /// their estimate is valid.
    /// </summary>
    public bool TryGetState(out VehicleState state)
    {
        lock (_syncRoot)
        {
            try
            {
                ReadFilteredWheelTwist(
                    out Twist2D filteredTwistInBody,
                    out double wheelSampleTimestampSeconds,
                    out bool hasValidWheelSpeedEstimate);

                // This call comes before the inner TryGetState below, so the values passed are the
                // ones read in this same call. Other provider types receive no wheel input.
                if (_poseProvider is DetourVehicleStateProvider detourVelocityProvider)
                {
                    detourVelocityProvider.UpdateWheelVelocityEstimate(
                        filteredTwistInBody.VxMetersPerSecond,
                        filteredTwistInBody.VyMetersPerSecond,
                        filteredTwistInBody.OmegaRadiansPerSecond,
                        hasValidWheelSpeedEstimate);
                }

                // On pose failure the wheel filters and wheel diagnostics have already advanced,
                // but the pose-side diagnostic fields are left as they were.
                if (!_poseProvider.TryGetState(out VehicleState poseState))
                {
                    state = default;
                    LastFailureReason = GetPoseProviderFailureReason();
                    return false;
                }

                _latestDetourBodyVxMetersPerSecond = poseState.TwistInBody.VxMetersPerSecond;
                _latestDetourVelocityValid = poseState.HasValidVelocityEstimate;
                _hasVelocityDiagnostics = true;

                // Yaw rate falls back to the pose provider's body value when the wheel estimate is
                // not yet valid.
                double safeOmega = hasValidWheelSpeedEstimate
                    ? filteredTwistInBody.OmegaRadiansPerSecond
                    : poseState.TwistInBody.OmegaRadiansPerSecond;
                Twist2D safeBodyTwist = new(
                    filteredTwistInBody.VxMetersPerSecond,
                    filteredTwistInBody.VyMetersPerSecond,
                    safeOmega);
                // The body twist is rotated into world axes with the current pose. If the wheel
                // estimate is invalid, VehicleState then replaces it with zero, so the returned
                // state carries the pose with zero velocity.
                Twist2D safeWorldTwist = FrameTransform2D.TransformTwistAtSamePoint(
                    poseState.PoseInWorld,
                    safeBodyTwist);

                state = new VehicleState(
                    poseState.SampleTimestampSeconds,
                    poseState.PoseInWorld,
                    safeWorldTwist,
                    hasValidWheelSpeedEstimate);
                LastFailureReason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                _latestWheelFeedbackReadSucceeded = false;
                state = default;
                LastFailureReason = $"舵轮电机反馈车体速度解算失败：{ex.Message}";
                return false;
            }
        }
    }

    /// <summary>
    /// Returns only the filtered body twist, without consulting the pose provider. On the first
    /// read after construction or Reset, or when the clock has not advanced, it returns false with
    /// a zero twist but a real timestamp. Each call advances the shared filters, so mixing it with
    /// TryGetState in one cycle shortens the dt each of them sees.
    /// </summary>
    public bool TryGetWheelTwist(
        out Twist2D twistInBody,
        out double sampleTimestampSeconds)
    {
        lock (_syncRoot)
        {
            try
            {
                ReadFilteredWheelTwist(
                    out Twist2D filteredTwistInBody,
                    out sampleTimestampSeconds,
                    out bool hasValidWheelSpeedEstimate);

                if (!hasValidWheelSpeedEstimate)
                {
                    twistInBody = Twist2D.Zero;
                    LastFailureReason = "轮组速度估计正在建立采样时间基准。";
                    return false;
                }

                twistInBody = filteredTwistInBody;
                LastFailureReason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                _latestWheelFeedbackReadSucceeded = false;
                twistInBody = Twist2D.Zero;
                sampleTimestampSeconds = 0.0;
                LastFailureReason = $"舵轮电机反馈车体速度解算失败：{ex.Message}";
                return false;
            }
        }
    }

    /// <summary>
    /// Refreshes the wheel read through TryGetState, whose own result is ignored. It then reports a
    /// heading only if that wheel read succeeded.
    /// </summary>
    public bool TryGetHeadingRadians(out double headingRadians)
    {
        lock (_syncRoot)
        {
            TryGetState(out _);
            if (!_latestWheelFeedbackReadSucceeded)
            {
                headingRadians = 0.0;
                // Reuses the last failure message when there is one, otherwise gives a generic
                // unavailable message.
                LastHeadingFailureReason = string.IsNullOrWhiteSpace(LastFailureReason)
                    ? "舵轮反馈当前不可用，无法校验航向。"
                    : LastFailureReason;
                return false;
            }

            // For a DetourVehicleStateProvider, the heading and its failure reason come from its
            // latest reliable heading query rather than from the state just computed.
            if (_poseProvider is DetourVehicleStateProvider detourProvider)
            {
                bool isReliable = detourProvider.TryGetLatestReliableHeadingRadians(
                    out headingRadians);
                LastHeadingFailureReason = isReliable
                    ? string.Empty
                    : detourProvider.LastHeadingFailureReason;
                return isReliable;
            }

            // Other providers are asked for their state a second time, and their yaw is returned
            // as is.
            if (_poseProvider.TryGetState(out VehicleState poseState))
            {
                headingRadians = poseState.PoseInWorld.YawRadians;
                LastHeadingFailureReason = string.Empty;
                return true;
            }

            headingRadians = 0.0;
            LastHeadingFailureReason = GetPoseProviderFailureReason();
            return false;
        }
    }

    /// <summary>
    /// Only a DetourVehicleStateProvider receives this request; for any other inner provider it
    /// does nothing.
    /// </summary>
    public void BeginPostRotationPositionRecovery()
    {
        lock (_syncRoot)
        {
            if (_poseProvider is DetourVehicleStateProvider detourProvider)
            {
                detourProvider.BeginPostRotationPositionRecovery();
            }
        }
    }

    /// <summary>
    /// Prefers the inner DetourVehicleStateProvider's own non-blank reason and otherwise returns a
    /// generic message, so the result is never blank.
    /// </summary>
    private string GetPoseProviderFailureReason()
    {
        if (_poseProvider is DetourVehicleStateProvider detourProvider
            && !string.IsNullOrWhiteSpace(detourProvider.LastFailureReason))
        {
            return detourProvider.LastFailureReason;
        }

        return "基础位姿状态源暂时不可用。";
    }

    /// <summary>
    /// 读取最近一次控制周期内记录的速度诊断数据。
    /// </summary>
    public bool TryGetLatestVelocityDiagnostics(
        out double detourBodyVxMetersPerSecond,
        out bool detourVelocityValid,
        out double rawWheelBodyVxMetersPerSecond,
        out double filteredWheelBodyVxMetersPerSecond,
        out double rawWheelBodyVyMetersPerSecond,
        out double filteredWheelBodyVyMetersPerSecond,
        out bool wheelVelocityValid)
    {
        lock (_syncRoot)
        {
            detourBodyVxMetersPerSecond = _latestDetourBodyVxMetersPerSecond;
            detourVelocityValid = _latestDetourVelocityValid;
            rawWheelBodyVxMetersPerSecond = _latestRawWheelBodyVxMetersPerSecond;
            filteredWheelBodyVxMetersPerSecond = _latestFilteredWheelBodyVxMetersPerSecond;
            rawWheelBodyVyMetersPerSecond = _latestRawWheelBodyVyMetersPerSecond;
            filteredWheelBodyVyMetersPerSecond = _latestFilteredWheelBodyVyMetersPerSecond;
            wheelVelocityValid = _latestWheelVelocityValid;
            return _hasVelocityDiagnostics;
        }
    }

    /// <summary>
    /// Same snapshot as the shorter overload, adding raw and filtered yaw rates and the wheel
    /// sample timestamp.
    /// </summary>
    public bool TryGetLatestVelocityDiagnostics(
        out double detourBodyVxMetersPerSecond,
        out bool detourVelocityValid,
        out double rawWheelBodyVxMetersPerSecond,
        out double filteredWheelBodyVxMetersPerSecond,
        out double rawWheelBodyVyMetersPerSecond,
        out double filteredWheelBodyVyMetersPerSecond,
        out double rawWheelBodyOmegaRadiansPerSecond,
        out double filteredWheelBodyOmegaRadiansPerSecond,
        out double wheelSampleTimestampSeconds,
        out bool wheelVelocityValid)
    {
        lock (_syncRoot)
        {
            detourBodyVxMetersPerSecond = _latestDetourBodyVxMetersPerSecond;
            detourVelocityValid = _latestDetourVelocityValid;
            rawWheelBodyVxMetersPerSecond = _latestRawWheelBodyVxMetersPerSecond;
            filteredWheelBodyVxMetersPerSecond = _latestFilteredWheelBodyVxMetersPerSecond;
            rawWheelBodyVyMetersPerSecond = _latestRawWheelBodyVyMetersPerSecond;
            filteredWheelBodyVyMetersPerSecond = _latestFilteredWheelBodyVyMetersPerSecond;
            rawWheelBodyOmegaRadiansPerSecond = _latestRawWheelBodyOmegaRadiansPerSecond;
            filteredWheelBodyOmegaRadiansPerSecond = _latestFilteredWheelBodyOmegaRadiansPerSecond;
            wheelSampleTimestampSeconds = _latestWheelSampleTimestampSeconds;
            wheelVelocityValid = _latestWheelVelocityValid;
            return _hasVelocityDiagnostics;
        }
    }

    /// <summary>
    /// Forwards to the DetourVehicleStateProvider and fills a blank status reason with this
    /// provider's last failure, so a wheel-side failure still shows. Any other provider yields
    /// zeros, the last failure reason and false.
    /// </summary>
    public bool TryGetLatestDetourDiagnostics(
        out bool jumpCandidateActive,
        out int jumpCandidateConsistentFrameCount,
        out double estimatedShiftDistanceMeters,
        out double estimatedShiftHeadingRadians,
        out int automaticFrameShiftCount,
        out string stateStatusReason,
        out double detourDataAgeMilliseconds)
    {
        lock (_syncRoot)
        {
            if (_poseProvider is DetourVehicleStateProvider detourProvider)
            {
                bool hasDiagnostics = detourProvider.TryGetLatestDiagnostics(
                    out jumpCandidateActive,
                    out jumpCandidateConsistentFrameCount,
                    out estimatedShiftDistanceMeters,
                    out estimatedShiftHeadingRadians,
                    out automaticFrameShiftCount,
                    out stateStatusReason,
                    out detourDataAgeMilliseconds);
                if (string.IsNullOrWhiteSpace(stateStatusReason)
                    && !string.IsNullOrWhiteSpace(LastFailureReason))
                {
                    stateStatusReason = LastFailureReason;
                }

                return hasDiagnostics;
            }

            jumpCandidateActive = false;
            jumpCandidateConsistentFrameCount = 0;
            estimatedShiftDistanceMeters = 0.0;
            estimatedShiftHeadingRadians = 0.0;
            automaticFrameShiftCount = 0;
            stateStatusReason = LastFailureReason;
            detourDataAgeMilliseconds = 0.0;
            return false;
        }
    }

    public bool TryGetLatestDetourDiagnostics(
        out bool jumpCandidateActive,
        out int jumpCandidateConsistentFrameCount,
        out double estimatedShiftDistanceMeters,
        out double estimatedShiftHeadingRadians,
        out int automaticFrameShiftCount,
        out double sourceFrameIntervalSeconds,
        out double motionPredictionTimestampSeconds,
        out bool hasInnovationDiagnostics,
        out double positionInnovationMeters,
        out double allowedPositionInnovationMeters,
        out double headingInnovationRadians,
        out double allowedHeadingInnovationRadians,
        out string jumpCandidateTriggerReason,
        out string stateStatus,
        out string stateStatusReason,
        out double detourDataAgeMilliseconds)
    {
        lock (_syncRoot)
        {
            if (_poseProvider is DetourVehicleStateProvider detourProvider)
            {
                bool hasDiagnostics = detourProvider.TryGetLatestDiagnostics(
                    out jumpCandidateActive,
                    out jumpCandidateConsistentFrameCount,
                    out estimatedShiftDistanceMeters,
                    out estimatedShiftHeadingRadians,
                    out automaticFrameShiftCount,
                    out sourceFrameIntervalSeconds,
                    out motionPredictionTimestampSeconds,
                    out hasInnovationDiagnostics,
                    out positionInnovationMeters,
                    out allowedPositionInnovationMeters,
                    out headingInnovationRadians,
                    out allowedHeadingInnovationRadians,
                    out jumpCandidateTriggerReason,
                    out stateStatus,
                    out stateStatusReason,
                    out detourDataAgeMilliseconds);
                // Here a blank inner reason combined with a local failure also sets the status
                // text to Unavailable, matching the non-detour branch.
                if (string.IsNullOrWhiteSpace(stateStatusReason)
                    && !string.IsNullOrWhiteSpace(LastFailureReason))
                {
                    stateStatus = "Unavailable";
                    stateStatusReason = LastFailureReason;
                }

                return hasDiagnostics;
            }

            jumpCandidateActive = false;
            jumpCandidateConsistentFrameCount = 0;
            estimatedShiftDistanceMeters = 0.0;
            estimatedShiftHeadingRadians = 0.0;
            automaticFrameShiftCount = 0;
            sourceFrameIntervalSeconds = 0.0;
            motionPredictionTimestampSeconds = 0.0;
            hasInnovationDiagnostics = false;
            positionInnovationMeters = 0.0;
            allowedPositionInnovationMeters = 0.0;
            headingInnovationRadians = 0.0;
            allowedHeadingInnovationRadians = 0.0;
            jumpCandidateTriggerReason = string.Empty;
            stateStatus = "Unavailable";
            stateStatusReason = LastFailureReason;
            detourDataAgeMilliseconds = 0.0;
            return false;
        }
    }

    /// <summary>
    /// Resets the inner provider only when it is a DetourVehicleStateProvider, then reseeds all
    /// local state. The filters become uninitialized, the clock restarts at zero, and the next
    /// wheel read becomes a new baseline.
    /// </summary>
    public void Reset()
    {
        lock (_syncRoot)
        {
            if (_poseProvider is DetourVehicleStateProvider detourProvider)
            {
                detourProvider.Reset();
            }

            _longitudinalSpeedFilter.Reset();
            _lateralSpeedFilter.Reset();
            _angularSpeedFilter.Reset();
            // Clearing the previous-timestamp flag below keeps the first read after the restart
            // from computing a dt across it.
            _wheelSpeedClock.Restart();

            _hasPreviousTimestamp = false;
            _previousTimestampSeconds = 0.0;
            _hasVelocityDiagnostics = false;
            _latestDetourBodyVxMetersPerSecond = 0.0;
            _latestDetourVelocityValid = false;
            _latestRawWheelBodyVxMetersPerSecond = 0.0;
            _latestFilteredWheelBodyVxMetersPerSecond = 0.0;
            _latestRawWheelBodyVyMetersPerSecond = 0.0;
            _latestFilteredWheelBodyVyMetersPerSecond = 0.0;
            _latestRawWheelBodyOmegaRadiansPerSecond = 0.0;
            _latestFilteredWheelBodyOmegaRadiansPerSecond = 0.0;
            _latestWheelSampleTimestampSeconds = 0.0;
            _latestWheelVelocityValid = false;
            _latestWheelFeedbackReadSucceeded = false;
            LastFailureReason = string.Empty;
            LastHeadingFailureReason = string.Empty;
        }
    }

    /// <summary>
    /// Reads chassis speed, converts yaw rate from degrees to radians, checks each component
    /// through NumericGuard, then timestamps and filters the sample. The diagnostic fields and the
    /// success flag are written only after all of that completes, so an exception leaves the
    /// previous diagnostics in place.
    /// </summary>
    private void ReadFilteredWheelTwist(
        out Twist2D filteredTwistInBody,
        out double sampleTimestampSeconds,
        out bool hasValidWheelSpeedEstimate)
    {
        // The argument is passed as true; Vx and Vy are used as metres per second and Vw as
        // degrees per second.
        AbstractChassis.CarSpeed carSpeed = _chassis.GetCarSpeed(true);
        double rawBodyVxMetersPerSecond = carSpeed.Vx;
        double rawBodyVyMetersPerSecond = carSpeed.Vy;
        double rawBodyOmegaRadiansPerSecond = AngleMath.DegreesToRadians(carSpeed.Vw);
        NumericGuard.EnsureFinite(
            rawBodyVxMetersPerSecond,
            "电机反馈车体纵向速度");
        NumericGuard.EnsureFinite(
            rawBodyVyMetersPerSecond,
            "电机反馈车体横向速度");
        NumericGuard.EnsureFinite(
            rawBodyOmegaRadiansPerSecond,
            "电机反馈车体角速度");

        // The timestamp is taken after the chassis read, so the dt between reads includes the time
        // each read takes.
        sampleTimestampSeconds = _wheelSpeedClock.Elapsed.TotalSeconds;

        UpdateBodyVelocityFilters(
            rawBodyVxMetersPerSecond,
            rawBodyVyMetersPerSecond,
            rawBodyOmegaRadiansPerSecond,
            sampleTimestampSeconds,
            out double filteredBodyVxMetersPerSecond,
            out double filteredBodyVyMetersPerSecond,
            out double filteredBodyOmegaRadiansPerSecond,
            out hasValidWheelSpeedEstimate);

        filteredTwistInBody = new Twist2D(
            filteredBodyVxMetersPerSecond,
            filteredBodyVyMetersPerSecond,
            filteredBodyOmegaRadiansPerSecond);
        _latestRawWheelBodyVxMetersPerSecond = rawBodyVxMetersPerSecond;
        _latestFilteredWheelBodyVxMetersPerSecond = filteredBodyVxMetersPerSecond;
        _latestRawWheelBodyVyMetersPerSecond = rawBodyVyMetersPerSecond;
        _latestFilteredWheelBodyVyMetersPerSecond = filteredBodyVyMetersPerSecond;
        _latestRawWheelBodyOmegaRadiansPerSecond = rawBodyOmegaRadiansPerSecond;
        _latestFilteredWheelBodyOmegaRadiansPerSecond = filteredBodyOmegaRadiansPerSecond;
        _latestWheelSampleTimestampSeconds = sampleTimestampSeconds;
        _latestWheelVelocityValid = hasValidWheelSpeedEstimate;
        _latestWheelFeedbackReadSucceeded = true;
    }

    /// <summary>
    /// Keeps the filters' dt in step with the wheel clock. The first sample seeds all three filters
    /// with the raw values and reports them unfiltered as invalid, and a non-positive dt reseeds
    /// the same way. Otherwise each filter advances by dt and the estimate is valid.
    /// </summary>
    private void UpdateBodyVelocityFilters(
        double rawBodyVxMetersPerSecond,
        double rawBodyVyMetersPerSecond,
        double rawBodyOmegaRadiansPerSecond,
        double timestampSeconds,
        out double filteredBodyVxMetersPerSecond,
        out double filteredBodyVyMetersPerSecond,
        out double filteredBodyOmegaRadiansPerSecond,
        out bool hasValidWheelSpeedEstimate)
    {
        NumericGuard.EnsureFiniteNonNegative(
            timestampSeconds,
            nameof(timestampSeconds));

        if (!_hasPreviousTimestamp)
        {
            _longitudinalSpeedFilter.Reset(rawBodyVxMetersPerSecond);
            _lateralSpeedFilter.Reset(rawBodyVyMetersPerSecond);
            _angularSpeedFilter.Reset(rawBodyOmegaRadiansPerSecond);
            _previousTimestampSeconds = timestampSeconds;
            _hasPreviousTimestamp = true;

            hasValidWheelSpeedEstimate = false;
            filteredBodyVxMetersPerSecond = rawBodyVxMetersPerSecond;
            filteredBodyVyMetersPerSecond = rawBodyVyMetersPerSecond;
            filteredBodyOmegaRadiansPerSecond = rawBodyOmegaRadiansPerSecond;
            return;
        }

        double dtSeconds = timestampSeconds - _previousTimestampSeconds;
        // The previous timestamp is stored before the dt check, so a sample that does not advance
        // still becomes the base for the next one.
        _previousTimestampSeconds = timestampSeconds;

        if (dtSeconds <= 0.0)
        {
            _longitudinalSpeedFilter.Reset(rawBodyVxMetersPerSecond);
            _lateralSpeedFilter.Reset(rawBodyVyMetersPerSecond);
            _angularSpeedFilter.Reset(rawBodyOmegaRadiansPerSecond);

            hasValidWheelSpeedEstimate = false;
            filteredBodyVxMetersPerSecond = rawBodyVxMetersPerSecond;
            filteredBodyVyMetersPerSecond = rawBodyVyMetersPerSecond;
            filteredBodyOmegaRadiansPerSecond = rawBodyOmegaRadiansPerSecond;
            return;
        }

        // Example: with tau 0.1 s, dt 0.02 s, a filtered vx of 0.5 and a raw 0.8 m/s, alpha is
        // about 0.167 and the output is 0.55 m/s.
        hasValidWheelSpeedEstimate = true;
        filteredBodyVxMetersPerSecond = _longitudinalSpeedFilter.Update(
            rawBodyVxMetersPerSecond,
            dtSeconds);
        filteredBodyVyMetersPerSecond = _lateralSpeedFilter.Update(
            rawBodyVyMetersPerSecond,
            dtSeconds);
        filteredBodyOmegaRadiansPerSecond = _angularSpeedFilter.Update(
            rawBodyOmegaRadiansPerSecond,
            dtSeconds);
    }
}
