/*
 * Turns each Detour localization reading (millimetres, degrees, a raw source tick and a
 * localization step) into a continuous vehicle state in a control frame. TryGetState does the work
 * under one lock. It first advances a wheel-twist dead-reckoning prediction and classifies the
 * localization step. It then routes the frame to first-frame, repeated-tick, localization-quality,
 * jump-candidate or normal acceptance handling. UpdateWheelVelocityEstimate supplies the body
 * twist that predictions, plausibility bounds and rotation checks read, while heading reliability
 * is tracked separately. The Detour-to-control transform changes only when a bounded jump
 * candidate is confirmed over several new frames.
 */
namespace MultiWheelC.StateEstimation
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using GallaZa.Shared;

    /// <summary>
    /// Converts Detour absolute pose measurements to the current process
    /// control frame.  The transform starts as identity and is updated only
    /// by an explicit automatic frame shift; it is never re-captured from
    /// the vehicle's current Detour pose on every frame.
    /// </summary>
    public sealed class DetourVehicleStateProvider : IVehicleStateProvider
    {
        /// <summary>
        /// Defaults for the parameterless constructor. For scale, pi/4 rad/s is 45 degrees per
        /// second and pi/36 rad is 5 degrees. The jump, heading-outlier and localization-quality
        /// counts all count new Detour ticks, not calls.
        /// </summary>
        public const double DefaultMaximumLinearSpeedMetersPerSecond = 1.2;
        public const double DefaultMaximumAngularSpeedRadiansPerSecond = Math.PI / 4.0;
        public const double DefaultPositionJumpMarginMeters = 0.03;
        public const double DefaultHeadingJumpMarginRadians = Math.PI / 36.0;
        public const double DefaultVelocityPositionResidualMeters = 0.04;
        public const double DefaultVelocityHeadingResidualRadians = Math.PI / 36.0;
        public const double DefaultStationaryConfirmationSeconds = 0.35;
        public const int DefaultHeadingOutlierConfirmationFrameCount = 3;
        public const double DefaultHeadingOutlierPredictionTimeoutSeconds = 0.3;
        public const int DefaultJumpConfirmationFrameCount = 3;
        public const double DefaultJumpConfirmationTimeoutSeconds = 0.6;
        public const double DefaultMaximumAutomaticFrameShiftMeters = 0.15;
        public const double DefaultMaximumAutomaticHeadingShiftRadians = Math.PI / 36.0;
        public const double DefaultMaximumCachedFrameAgeSeconds = 0.5;
        public const int DefaultLocalizationQualityConfirmationFrameCount = 3;

        /// <summary>
        /// Detour x and y arrive in millimetres, so a raw 1500 becomes 1.5 m.
        /// </summary>
        private const double MillimetersPerMeter = 1000.0;
        /// <summary>
        /// Per-axis tolerances used by ArePosesEquivalent to treat a new tick carrying an unchanged
        /// pose as a repeat.
        /// </summary>
        private const double PositionEqualityToleranceMeters = 1e-9;
        private const double HeadingEqualityToleranceRadians = 1e-8;
        /// <summary>
        /// Shared by the in-place rotation and moving tests; pi/180 rad/s is one degree per second,
        /// about 0.01745 rad/s.
        /// </summary>
        private const double InPlaceRotationLinearSpeedThresholdMetersPerSecond = 0.03;
        private const double InPlaceRotationAngularSpeedThresholdRadiansPerSecond = Math.PI / 180.0;
        /// <summary>
        /// Localization step bands used by ClassifyLocalizationStep: up to 5 is Normal, above 5 up
        /// to 10 is Degraded, above 10 and below 99 is Poor, and 99 or more is Lost.
        /// </summary>
        private const double NormalLocalizationStepUpperBound = 5.0;
        private const double DegradedLocalizationStepUpperBound = 10.0;
        private const double LostLocalizationStepLowerBound = 99.0;

        /// <summary>
        /// Every public and internal entry point locks this object. Because C# lock is re-entrant
        /// for the same thread, TryGetHeadingRadians can call TryGetState while holding it.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Local monotonic clock; every timestamp here is seconds since construction, independent
        /// of the Detour source tick.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly VelocityEstimator2D _velocityEstimator;
        private readonly double _maximumLinearSpeedMetersPerSecond;
        private readonly double _maximumAngularSpeedRadiansPerSecond;
        private readonly double _positionJumpMarginMeters;
        private readonly double _headingJumpMarginRadians;
        private readonly double _velocityPositionResidualMeters;
        private readonly double _velocityHeadingResidualRadians;
        private readonly double _stationaryConfirmationSeconds;
        private readonly int _headingOutlierConfirmationFrameCount;
        private readonly double _headingOutlierPredictionTimeoutSeconds;
        private readonly int _jumpConfirmationFrameCount;
        private readonly double _jumpConfirmationTimeoutSeconds;
        private readonly double _maximumAutomaticFrameShiftMeters;
        private readonly double _maximumAutomaticHeadingShiftRadians;
        private readonly double _maximumCachedFrameAgeSeconds;
        private readonly int _localizationQualityConfirmationFrameCount;

        /// <summary>
        /// Maps Detour poses into the control frame. It is identity at construction and after
        /// Reset, and only the confirmed automatic shift in HandleJumpCandidate assigns it.
        /// </summary>
        private Pose2D _controlFromDetour = Pose2D.Identity;
        /// <summary>
        /// Last pose committed as state; repeated-pose detection compares against it and
        /// GetPredictedPoseInControl falls back to it before any prediction exists.
        /// </summary>
        private Pose2D _acceptedPoseInControl;
        private double _acceptedTimestampSeconds;
        private VehicleState _latestState;
        /// <summary>
        /// Set once a pose has stayed unchanged for the stationary confirmation time; the next
        /// differing pose restarts the velocity estimator instead of updating it.
        /// </summary>
        private bool _stationaryHoldActive;
        private bool _hasObservedDetourFrame;
        /// <summary>
        /// Raw Detour pose and tick of the newest frame read, stored even when that frame is later
        /// rejected, so the next frame's source plausibility is measured against it.
        /// </summary>
        private Pose2D _lastObservedPoseInDetour;
        private long _lastObservedTickRaw;
        private bool _hasDetourSourceFrameInterval;
        private double _lastDetourSourceFrameIntervalSeconds;
        /// <summary>
        /// Local clock time of the last new tick; HandleRepeatedDetourFrame measures cached-frame
        /// age from it.
        /// </summary>
        private double _lastNewDetourFrameTimestampSeconds;
        /// <summary>
        /// Lost-step streak and healthy-recovery streak counters, plus flags for a pending recovery
        /// and for predicting through a short lost stretch.
        /// </summary>
        private int _lostLocalizationStepConsecutiveFrameCount;
        private int _normalLocalizationStepRecoveryFrameCount;
        private bool _localizationStepUnavailable;
        private bool _localizationStepPredictionActive;
        private bool _cachedFramePredictionActive;
        /// <summary>
        /// False until the first accepted pose; while false, prediction is neither advanced nor
        /// preferred over the accepted pose.
        /// </summary>
        private bool _hasMotionPrediction;
        private Pose2D _predictedPoseInControl;
        private double _predictionTimestampSeconds;
        /// <summary>
        /// Latest body-frame twist from the wheels; when the valid flag is false it is ignored by
        /// prediction, bounds and rotation checks.
        /// </summary>
        private Twist2D _latestWheelTwistInBody = Twist2D.Zero;
        private bool _latestWheelVelocityValid;
        /// <summary>
        /// Jump candidate state: a proposed replacement transform, its agreeing-frame count, start
        /// time, estimated offset and whether an automatic shift is allowed.
        /// </summary>
        private bool _jumpCandidateActive;
        private Pose2D _candidateControlFromDetour;
        private int _candidateConsistentFrameCount;
        private double _candidateStartedTimestampSeconds;
        private double _candidateShiftDistanceMeters;
        private double _candidateShiftHeadingRadians;
        private bool _candidateAutomaticShiftForbidden;
        private bool _candidateEligibleForAutomaticShift;
        private bool _postRotationPositionRecoveryActive;
        /// <summary>
        /// Innovation values written by IsPoseInnovationAbnormal when it records diagnostics;
        /// UpdateHeadingObservation and BuildJumpCandidateTriggerReason read them for the same
        /// frame.
        /// </summary>
        private bool _hasInnovationDiagnostics;
        private double _lastPositionInnovationMeters;
        private double _lastAllowedPositionInnovationMeters;
        private double _lastHeadingInnovationRadians;
        private double _lastAllowedHeadingInnovationRadians;
        private string _lastJumpCandidateTriggerReason = string.Empty;
        /// <summary>
        /// Newest heading judged reliable, kept in the Detour frame and mapped through the current
        /// transform only when read.
        /// </summary>
        private bool _hasReliableHeadingObservation;
        private double _latestReliableHeadingInDetourRadians;
        /// <summary>
        /// Heading outlier tracking: how many consecutive new frames had an implausible heading and
        /// when the streak began.
        /// </summary>
        private bool _headingOutlierCandidateActive;
        private int _headingOutlierConsecutiveFrameCount;
        private double _headingOutlierStartedTimestampSeconds;
        private string _headingOutlierCandidateReason = string.Empty;

        /// <summary>
        /// Uses a fresh VelocityEstimator2D and every default constant.
        /// </summary>
        public DetourVehicleStateProvider()
            : this(
                new VelocityEstimator2D(),
                DefaultMaximumLinearSpeedMetersPerSecond,
                DefaultMaximumAngularSpeedRadiansPerSecond,
                DefaultPositionJumpMarginMeters,
                DefaultHeadingJumpMarginRadians,
                DefaultVelocityPositionResidualMeters,
                DefaultVelocityHeadingResidualRadians,
                DefaultStationaryConfirmationSeconds,
                DefaultHeadingOutlierConfirmationFrameCount,
                DefaultHeadingOutlierPredictionTimeoutSeconds,
                DefaultJumpConfirmationFrameCount,
                DefaultJumpConfirmationTimeoutSeconds,
                DefaultMaximumAutomaticFrameShiftMeters,
                DefaultMaximumAutomaticHeadingShiftRadians,
                DefaultMaximumCachedFrameAgeSeconds,
                DefaultLocalizationQualityConfirmationFrameCount)
        {
        }

        /// <summary>
        /// Leaves heading-outlier, jump confirmation, automatic-shift, cached-frame and
        /// localization-quality settings at their defaults.
        /// </summary>
        public DetourVehicleStateProvider(
            VelocityEstimator2D velocityEstimator,
            double maximumLinearSpeedMetersPerSecond,
            double maximumAngularSpeedRadiansPerSecond,
            double positionJumpMarginMeters,
            double headingJumpMarginRadians,
            double velocityPositionResidualMeters,
            double velocityHeadingResidualRadians,
            double stationaryConfirmationSeconds)
            : this(
                velocityEstimator,
                maximumLinearSpeedMetersPerSecond,
                maximumAngularSpeedRadiansPerSecond,
                positionJumpMarginMeters,
                headingJumpMarginRadians,
                velocityPositionResidualMeters,
                velocityHeadingResidualRadians,
                stationaryConfirmationSeconds,
                DefaultHeadingOutlierConfirmationFrameCount,
                DefaultHeadingOutlierPredictionTimeoutSeconds,
                DefaultJumpConfirmationFrameCount,
                DefaultJumpConfirmationTimeoutSeconds,
                DefaultMaximumAutomaticFrameShiftMeters,
                DefaultMaximumAutomaticHeadingShiftRadians,
                DefaultMaximumCachedFrameAgeSeconds,
                DefaultLocalizationQualityConfirmationFrameCount)
        {
        }

        /// <summary>
        /// Leaves only the cached-frame age limit and the localization-quality confirmation count
        /// at their defaults.
        /// </summary>
        public DetourVehicleStateProvider(
            VelocityEstimator2D velocityEstimator,
            double maximumLinearSpeedMetersPerSecond,
            double maximumAngularSpeedRadiansPerSecond,
            double positionJumpMarginMeters,
            double headingJumpMarginRadians,
            double velocityPositionResidualMeters,
            double velocityHeadingResidualRadians,
            double stationaryConfirmationSeconds,
            int headingOutlierConfirmationFrameCount,
            double headingOutlierPredictionTimeoutSeconds,
            int jumpConfirmationFrameCount,
            double jumpConfirmationTimeoutSeconds,
            double maximumAutomaticFrameShiftMeters,
            double maximumAutomaticHeadingShiftRadians)
            : this(
                velocityEstimator,
                maximumLinearSpeedMetersPerSecond,
                maximumAngularSpeedRadiansPerSecond,
                positionJumpMarginMeters,
                headingJumpMarginRadians,
                velocityPositionResidualMeters,
                velocityHeadingResidualRadians,
                stationaryConfirmationSeconds,
                headingOutlierConfirmationFrameCount,
                headingOutlierPredictionTimeoutSeconds,
                jumpConfirmationFrameCount,
                jumpConfirmationTimeoutSeconds,
                maximumAutomaticFrameShiftMeters,
                maximumAutomaticHeadingShiftRadians,
                DefaultMaximumCachedFrameAgeSeconds,
                DefaultLocalizationQualityConfirmationFrameCount)
        {
        }

        /// <summary>
        /// All checks run before any field is set, so a rejected argument throws out of
        /// construction. Jump margins may be zero; every other limit and duration must be finite
        /// and positive.
        /// </summary>
        public DetourVehicleStateProvider(
            VelocityEstimator2D velocityEstimator,
            double maximumLinearSpeedMetersPerSecond,
            double maximumAngularSpeedRadiansPerSecond,
            double positionJumpMarginMeters,
            double headingJumpMarginRadians,
            double velocityPositionResidualMeters,
            double velocityHeadingResidualRadians,
            double stationaryConfirmationSeconds,
            int headingOutlierConfirmationFrameCount,
            double headingOutlierPredictionTimeoutSeconds,
            int jumpConfirmationFrameCount,
            double jumpConfirmationTimeoutSeconds,
            double maximumAutomaticFrameShiftMeters,
            double maximumAutomaticHeadingShiftRadians,
            double maximumCachedFrameAgeSeconds,
            int localizationQualityConfirmationFrameCount)
        {
            _velocityEstimator = velocityEstimator ?? throw new ArgumentNullException(nameof(velocityEstimator));
            NumericGuard.EnsureFinitePositive(maximumLinearSpeedMetersPerSecond, nameof(maximumLinearSpeedMetersPerSecond));
            NumericGuard.EnsureFinitePositive(maximumAngularSpeedRadiansPerSecond, nameof(maximumAngularSpeedRadiansPerSecond));
            NumericGuard.EnsureFiniteNonNegative(positionJumpMarginMeters, nameof(positionJumpMarginMeters));
            NumericGuard.EnsureFiniteNonNegative(headingJumpMarginRadians, nameof(headingJumpMarginRadians));
            NumericGuard.EnsureFinitePositive(velocityPositionResidualMeters, nameof(velocityPositionResidualMeters));
            NumericGuard.EnsureFinitePositive(velocityHeadingResidualRadians, nameof(velocityHeadingResidualRadians));
            NumericGuard.EnsureFinitePositive(stationaryConfirmationSeconds, nameof(stationaryConfirmationSeconds));
            NumericGuard.EnsureFinitePositive(headingOutlierPredictionTimeoutSeconds, nameof(headingOutlierPredictionTimeoutSeconds));
            NumericGuard.EnsureFinitePositive(jumpConfirmationTimeoutSeconds, nameof(jumpConfirmationTimeoutSeconds));
            NumericGuard.EnsureFinitePositive(maximumAutomaticFrameShiftMeters, nameof(maximumAutomaticFrameShiftMeters));
            NumericGuard.EnsureFinitePositive(maximumAutomaticHeadingShiftRadians, nameof(maximumAutomaticHeadingShiftRadians));
            NumericGuard.EnsureFinitePositive(maximumCachedFrameAgeSeconds, nameof(maximumCachedFrameAgeSeconds));
            // Each confirmation count must be at least 2, so a single new frame can never by
            // itself confirm a jump, a heading outlier or a localization-quality change.
            if (jumpConfirmationFrameCount < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(jumpConfirmationFrameCount), "Detour跳变至少需要两个新帧确认。");
            }

            if (headingOutlierConfirmationFrameCount < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(headingOutlierConfirmationFrameCount), "Detour航向异常至少需要两个新帧确认。");
            }

            if (localizationQualityConfirmationFrameCount < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(localizationQualityConfirmationFrameCount), "Detour定位质量失效和恢复至少需要两个新帧确认。");
            }

            _maximumLinearSpeedMetersPerSecond = maximumLinearSpeedMetersPerSecond;
            _maximumAngularSpeedRadiansPerSecond = maximumAngularSpeedRadiansPerSecond;
            _positionJumpMarginMeters = positionJumpMarginMeters;
            _headingJumpMarginRadians = headingJumpMarginRadians;
            _velocityPositionResidualMeters = velocityPositionResidualMeters;
            _velocityHeadingResidualRadians = velocityHeadingResidualRadians;
            _stationaryConfirmationSeconds = stationaryConfirmationSeconds;
            _headingOutlierConfirmationFrameCount = headingOutlierConfirmationFrameCount;
            _headingOutlierPredictionTimeoutSeconds = headingOutlierPredictionTimeoutSeconds;
            _jumpConfirmationFrameCount = jumpConfirmationFrameCount;
            _jumpConfirmationTimeoutSeconds = jumpConfirmationTimeoutSeconds;
            _maximumAutomaticFrameShiftMeters = maximumAutomaticFrameShiftMeters;
            _maximumAutomaticHeadingShiftRadians = maximumAutomaticHeadingShiftRadians;
            _maximumCachedFrameAgeSeconds = maximumCachedFrameAgeSeconds;
            _localizationQualityConfirmationFrameCount = localizationQualityConfirmationFrameCount;
        }

        /// <summary>
        /// Empty after a measured success; predicted and failing results carry a reason here, and
        /// GetDiagnosticStateStatus treats a non-empty reason as not healthy.
        /// </summary>
        public string LastFailureReason { get; private set; } = string.Empty;
        public string LastHeadingFailureReason { get; private set; } = string.Empty;
        /// <summary>
        /// Set from every frame that was read and parsed, including frames later rejected; null
        /// only before the first read or after Reset.
        /// </summary>
        public long? LastDetourTickRaw { get; private set; }
        public double? LastDetourLocalizationStep { get; private set; }
        public DetourLocalizationQuality LocalizationQuality { get; private set; } = DetourLocalizationQuality.Unknown;
        public bool IsJumpCandidateActive => _jumpCandidateActive;
        /// <summary>
        /// Counts confirmed automatic transform shifts; only Reset sets it back to zero.
        /// </summary>
        public int AutomaticFrameShiftCount { get; private set; }

        /// <summary>
        /// Snapshots candidate and status fields under the lock. Before any frame has been read it
        /// returns false with a zero age.
        /// </summary>
        internal bool TryGetLatestDiagnostics(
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
                jumpCandidateActive = _jumpCandidateActive;
                jumpCandidateConsistentFrameCount = _candidateConsistentFrameCount;
                estimatedShiftDistanceMeters = _candidateShiftDistanceMeters;
                estimatedShiftHeadingRadians = _candidateShiftHeadingRadians;
                automaticFrameShiftCount = AutomaticFrameShiftCount;
                stateStatusReason = GetDiagnosticStateStatusReason();
                if (!LastDetourTickRaw.HasValue)
                {
                    detourDataAgeMilliseconds = 0.0;
                    return false;
                }

                // The age is the difference in 100-nanosecond ticks between DateTime.Now.Ticks and
                // the source tick, divided by 10,000 to give milliseconds; a gap of 2,500,000
                // ticks reads as 250 ms.
                detourDataAgeMilliseconds = (DateTime.Now.Ticks - LastDetourTickRaw.Value) / 10000.0;
                return true;
            }
        }

        /// <summary>
        /// Fuller snapshot for diagnostics; the interval and prediction time read as zero until a
        /// source interval or a prediction exists.
        /// </summary>
        internal bool TryGetLatestDiagnostics(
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
                jumpCandidateActive = _jumpCandidateActive;
                jumpCandidateConsistentFrameCount = _candidateConsistentFrameCount;
                estimatedShiftDistanceMeters = _candidateShiftDistanceMeters;
                estimatedShiftHeadingRadians = _candidateShiftHeadingRadians;
                automaticFrameShiftCount = AutomaticFrameShiftCount;
                sourceFrameIntervalSeconds = _hasDetourSourceFrameInterval ? _lastDetourSourceFrameIntervalSeconds : 0.0;
                motionPredictionTimestampSeconds = _hasMotionPrediction ? _predictionTimestampSeconds : 0.0;
                hasInnovationDiagnostics = _hasInnovationDiagnostics;
                positionInnovationMeters = _lastPositionInnovationMeters;
                allowedPositionInnovationMeters = _lastAllowedPositionInnovationMeters;
                headingInnovationRadians = _lastHeadingInnovationRadians;
                allowedHeadingInnovationRadians = _lastAllowedHeadingInnovationRadians;
                jumpCandidateTriggerReason = _lastJumpCandidateTriggerReason;
                stateStatus = GetDiagnosticStateStatus();
                stateStatusReason = GetDiagnosticStateStatusReason();
                if (!LastDetourTickRaw.HasValue)
                {
                    detourDataAgeMilliseconds = 0.0;
                    return false;
                }

                detourDataAgeMilliseconds = (DateTime.Now.Ticks - LastDetourTickRaw.Value) / 10000.0;
                return true;
            }
        }

        /// <summary>
        /// Returns true with either a measured or a wheel-predicted state. It returns false with a
        /// default state and a LastFailureReason when the reading is rejected or unusable.
        /// Exceptions from reading or conversion are caught, so callers see false rather than a
        /// throw.
        /// </summary>
        public bool TryGetState(out VehicleState state)
        {
            lock (_syncRoot)
            {
                try
                {
                    // Reading first means any conversion or validation exception skips all
                    // bookkeeping and lands in the catch, which also drops the reliable heading.
                    DetourObservation observation = ReadDetourObservation();
                    double timestampSeconds = _clock.Elapsed.TotalSeconds;
                    // Brings the prediction up to this instant before anything compares against
                    // it, using the twist in effect since the last advance.
                    AdvanceMotionPrediction(timestampSeconds);
                    LastDetourTickRaw = observation.TickRaw;
                    LastDetourLocalizationStep = observation.LocalizationStep;
                    LocalizationQuality = ClassifyLocalizationStep(observation.LocalizationStep);
                    // Taken only at construction or after Reset, both of which leave the transform
                    // at identity.
                    if (!_hasObservedDetourFrame)
                    {
                        SetLastObservedDetourFrame(observation);
                        _lastNewDetourFrameTimestampSeconds = timestampSeconds;
                        if (LocalizationQuality == DetourLocalizationQuality.Lost)
                        {
                            // An initial lost frame keeps the state unavailable
                            // until repeated healthy frames confirm recovery.
                            _localizationStepUnavailable = true;
                            // Pre-filling the streak means a further lost frame is already at the
                            // confirmation count and stays unavailable. Leaving this state needs
                            // consecutive Normal frames counted in HandleLocalizationStepQuality.
                            _lostLocalizationStepConsecutiveFrameCount = _localizationQualityConfirmationFrameCount;
                            InvalidateHeadingObservation("Detour初始l_step达到丢失定位范围，航向暂不可用。");
                            state = default;
                            LastFailureReason = "Detour初始l_step=" + observation.LocalizationStep.ToString("F0", CultureInfo.InvariantCulture)
                                + "，定位状态不可用。";
                            return false;
                        }

                        // The raw Detour pose is used directly because the transform is still
                        // identity on this path.
                        AcceptReliableHeadingObservation(observation);
                        state = AcceptPoseAfterReset(observation.PoseInDetour, timestampSeconds);
                        LastFailureReason = string.Empty;
                        return true;
                    }

                    // An older tick is rejected without updating the stored frame, so the next
                    // newer tick is compared with the newest frame actually seen.
                    if (observation.TickRaw < _lastObservedTickRaw)
                    {
                        InvalidateHeadingObservation("Detour源时间戳发生倒退，航向暂不可用。");
                        state = default;
                        LastFailureReason = "Detour源时间戳发生倒退，车辆状态暂不可用。";
                        return false;
                    }

                    // An unchanged tick means Detour returned its cached reading, handled by age
                    // and wheel motion rather than as a new measurement.
                    if (observation.TickRaw == _lastObservedTickRaw)
                    {
                        return HandleRepeatedDetourFrame(timestampSeconds, out state);
                    }

                    // Ticks are converted at 10,000,000 per second, so a difference of 1,000,000
                    // ticks is a 0.1 s source interval.
                    double sourceDeltaTimeSeconds = (observation.TickRaw - _lastObservedTickRaw) / 1e7;
                    Pose2D previousPoseInDetour = _lastObservedPoseInDetour;
                    // Stored before any validation, so even a frame rejected below becomes the
                    // reference for the next frame's source plausibility.
                    SetLastObservedDetourFrame(observation);
                    _lastNewDetourFrameTimestampSeconds = timestampSeconds;
                    _cachedFramePredictionActive = false;
                    if (!NumericGuard.IsFinite(sourceDeltaTimeSeconds) || sourceDeltaTimeSeconds <= 0.0)
                    {
                        InvalidateHeadingObservation("Detour新帧时间间隔无效，航向暂不可用。");
                        state = default;
                        LastFailureReason = "Detour新帧时间间隔无效，车辆状态暂不可用。";
                        return false;
                    }

                    // Kept only for diagnostics, which report it as the source frame interval.
                    _lastDetourSourceFrameIntervalSeconds = sourceDeltaTimeSeconds;
                    _hasDetourSourceFrameInterval = true;
                    // A true result means localization-quality handling has decided this frame's
                    // state. The returned value then follows the unavailable flag: a predicted
                    // state during a short lost stretch returns true, while recovery in progress
                    // returns false.
                    if (HandleLocalizationStepQuality(observation, timestampSeconds, out state))
                    {
                        return !_localizationStepUnavailable;
                    }

                    // The observation is mapped with the existing transform; the transform is
                    // never re-captured from the current Detour pose.
                    Pose2D poseUsingCurrentTransform = FrameTransform2D.TransformPose(_controlFromDetour, observation.PoseInDetour);
                    Pose2D predictedPoseInControl = GetPredictedPoseInControl();
                    // Computed before branching so both the jump-candidate path and the normal
                    // path feed the same heading check.
                    bool sourceHeadingPlausible = IsHeadingMotionPlausible(
                        previousPoseInDetour,
                        observation.PoseInDetour,
                        sourceDeltaTimeSeconds);
                    if (_jumpCandidateActive)
                    {
                        // Called for its side effect of recording this frame's innovation, which
                        // UpdateHeadingObservation reads next. Its result is discarded because
                        // HandleJumpCandidate repeats the test.
                        IsPoseInnovationAbnormal(poseUsingCurrentTransform, predictedPoseInControl, sourceDeltaTimeSeconds);
                        UpdateHeadingObservation(observation, sourceHeadingPlausible, timestampSeconds);
                        return HandleJumpCandidate(observation, poseUsingCurrentTransform, predictedPoseInControl, sourceDeltaTimeSeconds, timestampSeconds, out state);
                    }

                    // Tests the raw source step between consecutive Detour frames against physical
                    // speed bounds, independent of the wheel prediction.
                    bool sourceMotionPlausible = IsMotionPlausible(previousPoseInDetour, observation.PoseInDetour, sourceDeltaTimeSeconds);
                    bool poseInnovationAbnormal = IsPoseInnovationAbnormal(poseUsingCurrentTransform, predictedPoseInControl, sourceDeltaTimeSeconds);
                    UpdateHeadingObservation(observation, sourceHeadingPlausible, timestampSeconds);
                    // Either an impossible source step or disagreement with the wheel prediction
                    // opens a candidate. Until it resolves, the state comes from prediction.
                    if (!sourceMotionPlausible || poseInnovationAbnormal)
                    {
                        BeginJumpCandidate(
                            observation.PoseInDetour,
                            poseUsingCurrentTransform,
                            predictedPoseInControl,
                            timestampSeconds,
                            BuildJumpCandidateTriggerReason(sourceMotionPlausible));
                        return ReturnCandidateState(timestampSeconds, out state);
                    }

                    // A new tick carrying the same pose counts toward the stationary hold rather
                    // than feeding the velocity estimator a zero displacement.
                    if (ArePosesEquivalent(poseUsingCurrentTransform, _acceptedPoseInControl))
                    {
                        state = HandleRepeatedPose(timestampSeconds);
                        LastFailureReason = string.Empty;
                        return true;
                    }

                    // After a stationary hold the estimator restarts at the new pose instead of
                    // differencing against the held pose timestamp.
                    state = _stationaryHoldActive
                        ? AcceptPoseAfterReset(poseUsingCurrentTransform, timestampSeconds)
                        : AcceptContinuousPose(poseUsingCurrentTransform, timestampSeconds);
                    LastFailureReason = string.Empty;
                    return true;
                }
                catch (Exception exception)
                {
                    // The exception message goes into both the heading reason and the state
                    // reason.
                    InvalidateHeadingObservation("Detour航向读取失败：" + exception.Message);
                    state = default;
                    LastFailureReason = "Detour车辆状态读取失败：" + exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Refreshes state first and discards it, so the heading rules below see the newest frame's
        /// bookkeeping.
        /// </summary>
        public bool TryGetHeadingRadians(out double headingRadians)
        {
            lock (_syncRoot)
            {
                TryGetState(out _);
                return TryGetLatestReliableHeadingRadians(out headingRadians);
            }
        }

        /// <summary>
        /// Checks run in priority order: prediction modes, then an active heading outlier, then a
        /// missing reliable heading, then the mapped Detour heading.
        /// </summary>
        internal bool TryGetLatestReliableHeadingRadians(out double headingRadians)
        {
            lock (_syncRoot)
            {
                // During cached-frame or lost-step prediction, heading comes from the
                // wheel-integrated pose, but only if a reliable heading existed when prediction
                // began.
                if ((_cachedFramePredictionActive || _localizationStepPredictionActive)
                    && _hasReliableHeadingObservation
                    && _latestWheelVelocityValid
                    && _hasMotionPrediction)
                {
                    headingRadians = GetPredictedPoseInControl().YawRadians;
                    LastHeadingFailureReason = string.Empty;
                    return true;
                }

                if (_headingOutlierCandidateActive)
                {
                    // Measured from the first outlier frame on the local clock; with the default
                    // 0.3 s, a streak that started 0.35 s ago is no longer predicted.
                    double elapsedSeconds = _clock.Elapsed.TotalSeconds - _headingOutlierStartedTimestampSeconds;
                    if (elapsedSeconds >= _headingOutlierPredictionTimeoutSeconds)
                    {
                        // After invalidation, control falls to the no-reliable-heading branch
                        // below, which returns false and keeps this reason.
                        InvalidateHeadingObservation("Detour航向异常短时预测超过"
                            + _headingOutlierPredictionTimeoutSeconds.ToString("F2", CultureInfo.InvariantCulture)
                            + "s，航向暂不可用。");
                    }
                    else if (_hasReliableHeadingObservation && _latestWheelVelocityValid && _hasMotionPrediction)
                    {
                        // While the outlier is being confirmed, use the heading
                        // predicted from the wheel angular velocity.
                        headingRadians = GetPredictedPoseInControl().YawRadians;
                        LastHeadingFailureReason = string.Empty;
                        return true;
                    }
                    else
                    {
                        InvalidateHeadingObservation("Detour航向异常期间缺少有效轮组角速度预测，航向暂不可用。");
                    }
                }

                if (!_hasReliableHeadingObservation)
                {
                    headingRadians = 0.0;
                    // A specific reason already set by an invalidation is kept. Otherwise the
                    // state failure reason is used, or a generic reason when that is empty too.
                    if (string.IsNullOrWhiteSpace(LastHeadingFailureReason))
                    {
                        LastHeadingFailureReason = string.IsNullOrWhiteSpace(LastFailureReason)
                            ? "Detour当前没有可靠航向观测。"
                            : LastFailureReason;
                    }

                    return false;
                }

                // Detour's own "theta" is an absolute external localization
                // heading. The control frame is not re-captured from it; the
                // latest reliable Detour heading is mapped into the control
                // frame through the current transform.
                headingRadians = AngleMath.NormalizeRadians(
                    _controlFromDetour.YawRadians + _latestReliableHeadingInDetourRadians);
                LastHeadingFailureReason = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Has effect only while a jump candidate is active. It lifts the in-place rotation ban and
        /// re-judges eligibility on offset size alone. It also restarts the agreeing-frame count at
        /// zero and the timeout from now, and the recovery flag stops BeginJumpCandidate from
        /// re-imposing the ban on later branch changes until the candidate is cleared.
        /// </summary>
        public void BeginPostRotationPositionRecovery()
        {
            lock (_syncRoot)
            {
                if (!_jumpCandidateActive)
                {
                    return;
                }

                _candidateAutomaticShiftForbidden = false;
                _postRotationPositionRecoveryActive = true;
                _candidateEligibleForAutomaticShift =
                    _candidateShiftDistanceMeters <= _maximumAutomaticFrameShiftMeters
                    && _candidateShiftHeadingRadians <= _maximumAutomaticHeadingShiftRadians;
                _candidateConsistentFrameCount = 0;
                _candidateStartedTimestampSeconds = _clock.Elapsed.TotalSeconds;
                _lastJumpCandidateTriggerReason = AppendDiagnosticToken(_lastJumpCandidateTriggerReason, "PostRotationPositionRecovery");
            }
        }

        /// <summary>
        /// Arguments are validated before the lock, so a non-finite value throws without changing
        /// any state.
        /// </summary>
        internal void UpdateWheelVelocityEstimate(
            double bodyVxMetersPerSecond,
            double bodyVyMetersPerSecond,
            double bodyOmegaRadiansPerSecond,
            bool velocityEstimateValid)
        {
            NumericGuard.EnsureFinite(bodyVxMetersPerSecond, nameof(bodyVxMetersPerSecond));
            NumericGuard.EnsureFinite(bodyVyMetersPerSecond, nameof(bodyVyMetersPerSecond));
            NumericGuard.EnsureFinite(bodyOmegaRadiansPerSecond, nameof(bodyOmegaRadiansPerSecond));
            lock (_syncRoot)
            {
                double timestampSeconds = _clock.Elapsed.TotalSeconds;
                // The prediction is advanced to now with the previous twist before it is replaced,
                // so each interval is integrated with the twist that was in effect during it.
                AdvanceMotionPrediction(timestampSeconds);
                _latestWheelTwistInBody = new Twist2D(
                    bodyVxMetersPerSecond,
                    bodyVyMetersPerSecond,
                    bodyOmegaRadiansPerSecond);
                _latestWheelVelocityValid = velocityEstimateValid;
            }
        }

        /// <summary>
        /// Returns to the state before the first frame: identity transform, no prediction, no
        /// heading, zero shift count. The next TryGetState takes the first-frame path.
        /// </summary>
        public void Reset()
        {
            lock (_syncRoot)
            {
                _velocityEstimator.Reset();
                _acceptedPoseInControl = Pose2D.Identity;
                _acceptedTimestampSeconds = 0.0;
                _latestState = default;
                _stationaryHoldActive = false;
                _hasObservedDetourFrame = false;
                _lastObservedPoseInDetour = Pose2D.Identity;
                _lastObservedTickRaw = 0;
                _hasDetourSourceFrameInterval = false;
                _lastDetourSourceFrameIntervalSeconds = 0.0;
                _lastNewDetourFrameTimestampSeconds = 0.0;
                _controlFromDetour = Pose2D.Identity;
                _lostLocalizationStepConsecutiveFrameCount = 0;
                _normalLocalizationStepRecoveryFrameCount = 0;
                _localizationStepUnavailable = false;
                _localizationStepPredictionActive = false;
                _cachedFramePredictionActive = false;
                _hasMotionPrediction = false;
                _predictedPoseInControl = Pose2D.Identity;
                _predictionTimestampSeconds = 0.0;
                _latestWheelTwistInBody = Twist2D.Zero;
                _latestWheelVelocityValid = false;
                _hasInnovationDiagnostics = false;
                _lastPositionInnovationMeters = 0.0;
                _lastAllowedPositionInnovationMeters = 0.0;
                _lastHeadingInnovationRadians = 0.0;
                _lastAllowedHeadingInnovationRadians = 0.0;
                _lastJumpCandidateTriggerReason = string.Empty;
                _hasReliableHeadingObservation = false;
                _latestReliableHeadingInDetourRadians = 0.0;
                ClearHeadingOutlierCandidate();
                ClearJumpCandidate();
                AutomaticFrameShiftCount = 0;
                LastDetourTickRaw = null;
                LastDetourLocalizationStep = null;
                LocalizationQuality = DetourLocalizationQuality.Unknown;
                LastFailureReason = string.Empty;
                LastHeadingFailureReason = string.Empty;
            }
        }

        /// <summary>
        /// Returns true when it has decided the state and reason for this frame, and false with a
        /// default state when normal processing should continue. With a confirmation count of 3,
        /// the first and second consecutive Lost frames get predicted states, and the third makes
        /// the state unavailable.
        /// </summary>
        private bool HandleLocalizationStepQuality(
            DetourObservation observation,
            double timestampSeconds,
            out VehicleState state)
        {
            if (LocalizationQuality == DetourLocalizationQuality.Lost)
            {
                _normalLocalizationStepRecoveryFrameCount = 0;
                _lostLocalizationStepConsecutiveFrameCount++;
                if (_lostLocalizationStepConsecutiveFrameCount >= _localizationQualityConfirmationFrameCount)
                {
                    _localizationStepUnavailable = true;
                    _localizationStepPredictionActive = false;
                    InvalidateHeadingObservation("Detour l_step连续达到丢失定位范围，航向暂不可用。");
                    state = default;
                    LastFailureReason = "Detour l_step="
                        + observation.LocalizationStep.ToString("F0", CultureInfo.InvariantCulture)
                        + "已连续"
                        + _lostLocalizationStepConsecutiveFrameCount.ToString()
                        + "个新帧达到丢失定位范围，车辆状态暂不可用。";
                    return true;
                }

                // Prediction through a lost frame needs an accepted pose, a valid wheel twist and
                // a reliable heading; if any is missing, the first Lost frame already makes the
                // state unavailable.
                if (!_hasMotionPrediction
                    || !_latestWheelVelocityValid
                    || !_hasReliableHeadingObservation)
                {
                    _localizationStepUnavailable = true;
                    _localizationStepPredictionActive = false;
                    InvalidateHeadingObservation("Detour定位质量异常且缺少可靠轮组预测，航向暂不可用。");
                    state = default;
                    LastFailureReason = "Detour定位质量异常且缺少可靠轮组预测，车辆状态暂不可用。";
                    return true;
                }

                _localizationStepPredictionActive = true;
                state = CreatePredictedState(timestampSeconds);
                LastFailureReason = "Detour l_step达到丢失定位范围，正在等待连续新帧确认，当前使用轮组速度短时预测位姿。";
                return true;
            }

            // Any non-Lost frame breaks the lost streak and ends lost-step prediction.
            _lostLocalizationStepConsecutiveFrameCount = 0;
            _localizationStepPredictionActive = false;

            // No recovery is pending, so the frame goes on to jump and innovation checks.
            if (!_localizationStepUnavailable)
            {
                _normalLocalizationStepRecoveryFrameCount = 0;
                state = default;
                return false;
            }

            if (LocalizationQuality == DetourLocalizationQuality.Normal)
            {
                _normalLocalizationStepRecoveryFrameCount++;
            }
            else
            {
                // Degraded or poor frames are not healthy enough for recovery
                // and restart the healthy confirmation count.
                _normalLocalizationStepRecoveryFrameCount = 0;
            }

            // With a count of 3, Normal frames give 1/3 and 2/3 and the third restores the state;
            // a Degraded or Poor frame in between sends the count back to 0.
            if (_normalLocalizationStepRecoveryFrameCount < _localizationQualityConfirmationFrameCount)
            {
                state = default;
                LastFailureReason = "Detour定位质量正在恢复确认("
                    + _normalLocalizationStepRecoveryFrameCount.ToString()
                    + "/"
                    + _localizationQualityConfirmationFrameCount.ToString()
                    + ")，车辆状态暂不可用。";
                return true;
            }

            _localizationStepUnavailable = false;
            _normalLocalizationStepRecoveryFrameCount = 0;
            // On recovery both the heading and the velocity estimator restart from this frame,
            // mapped through the unchanged transform.
            AcceptReliableHeadingObservation(observation);
            state = AcceptPoseAfterReset(
                FrameTransform2D.TransformPose(_controlFromDetour, observation.PoseInDetour),
                timestampSeconds);
            LastFailureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Order matters: local clock sanity, then pending quality recovery, then cache age, then
        /// an active candidate, then wheel motion; only a stopped vehicle falls through to the
        /// repeated-pose path.
        /// </summary>
        private bool HandleRepeatedDetourFrame(double timestampSeconds, out VehicleState state)
        {
            double elapsedSinceNewFrameSeconds = timestampSeconds - _lastNewDetourFrameTimestampSeconds;
            if (!NumericGuard.IsFinite(elapsedSinceNewFrameSeconds) || elapsedSinceNewFrameSeconds < 0.0)
            {
                InvalidateHeadingObservation("Detour缓存帧本机计时无效，航向暂不可用。");
                state = default;
                LastFailureReason = "Detour缓存帧本机计时无效，车辆状态暂不可用。";
                return false;
            }

            if (_localizationStepUnavailable)
            {
                state = default;
                LastFailureReason = "Detour定位质量尚未通过连续健康新帧恢复确认。";
                return false;
            }

            // With the default 0.5 s, a tick unchanged for 0.6 s of local time fails even when the
            // wheels report the vehicle stopped.
            if (elapsedSinceNewFrameSeconds > _maximumCachedFrameAgeSeconds)
            {
                _cachedFramePredictionActive = false;
                InvalidateHeadingObservation("Detour源tick超过缓存停更上限，航向暂不可用。");
                state = default;
                LastFailureReason = "Detour源tick已连续"
                    + elapsedSinceNewFrameSeconds.ToString("F3", CultureInfo.InvariantCulture)
                    + "s未更新，超过"
                    + _maximumCachedFrameAgeSeconds.ToString("F3", CultureInfo.InvariantCulture)
                    + "s上限，车辆状态暂不可用。";
                return false;
            }

            // While a jump candidate is being confirmed, any cached pose is
            // stale and no longer represents the motion that triggered the
            // candidate. Keep the shared frame-shift restrictions active.
            if (_jumpCandidateActive)
            {
                return ReturnCandidateState(timestampSeconds, out state);
            }

            // A moving vehicle gets a dead-reckoned pose; a stopped one keeps the last pose and
            // reaches the stationary hold once the confirmation time passes.
            if (IsVehicleMovingFromWheelFeedback())
            {
                _cachedFramePredictionActive = true;
                state = CreatePredictedState(timestampSeconds);
                LastFailureReason = "Detour源tick暂未更新，当前使用轮组速度短时预测位姿。";
                return true;
            }

            _cachedFramePredictionActive = false;
            state = HandleRepeatedPose(timestampSeconds);
            LastFailureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Tracks a suspected jump over new frames. It either drops the candidate when observations
        /// agree again, shifts the transform after enough agreeing frames, or restarts the
        /// candidate on a new offset.
        /// </summary>
        private bool HandleJumpCandidate(
            DetourObservation observation,
            Pose2D poseUsingCurrentTransform,
            Pose2D predictedPoseInControl,
            double sourceDeltaTimeSeconds,
            double timestampSeconds,
            out VehicleState state)
        {
            // The observation again agrees with the prediction under the current transform, so no
            // shift is made and the estimator restarts at the observed pose.
            if (!IsPoseInnovationAbnormal(
                poseUsingCurrentTransform,
                predictedPoseInControl,
                sourceDeltaTimeSeconds))
            {
                ClearJumpCandidate();
                state = AcceptPoseAfterReset(poseUsingCurrentTransform, timestampSeconds);
                LastFailureReason = string.Empty;
                return true;
            }

            // Past the timeout, frames keep returning unavailable until one agrees under the
            // current transform or Reset is called.
            double elapsedSeconds = timestampSeconds - _candidateStartedTimestampSeconds;
            if (elapsedSeconds > _jumpConfirmationTimeoutSeconds)
            {
                return ReturnCandidateState(timestampSeconds, out state);
            }

            Pose2D candidatePoseInControl = FrameTransform2D.TransformPose(_candidateControlFromDetour, observation.PoseInDetour);
            // Diagnostics are not recorded here, so the stored innovation stays the
            // current-transform one that the heading check and trigger reason use.
            bool candidateIsAbnormal = IsPoseInnovationAbnormal(candidatePoseInControl, predictedPoseInControl, sourceDeltaTimeSeconds, false);
            if (!candidateIsAbnormal)
            {
                // An inconsistent frame restarts the branch at 1, so this count effectively counts
                // consecutive frames agreeing with the same candidate transform.
                _candidateConsistentFrameCount++;
                if (_candidateEligibleForAutomaticShift
                    && _candidateConsistentFrameCount >= _jumpConfirmationFrameCount)
                {
                    // The new transform is built so that this observation lands on the predicted
                    // pose, and the state continues from the prediction without a step.
                    _controlFromDetour = FrameTransform2D.Compose(
                        predictedPoseInControl,
                        FrameTransform2D.Inverse(observation.PoseInDetour));
                    ClearJumpCandidate();
                    AutomaticFrameShiftCount++;
                    state = AcceptPoseAfterReset(predictedPoseInControl, timestampSeconds);
                    LastFailureReason = string.Empty;
                    return true;
                }
            }
            else
            {
                // A different offset starts a new branch but keeps the original start time, so
                // alternating branches cannot extend the overall timeout. Passing true carries any
                // rotation ban over.
                double originalCandidateStartSeconds = _candidateStartedTimestampSeconds;
                BeginJumpCandidate(
                    observation.PoseInDetour,
                    poseUsingCurrentTransform,
                    predictedPoseInControl,
                    timestampSeconds,
                    AppendDiagnosticToken(BuildJumpCandidateTriggerReason(true), "CandidateBranchChanged"),
                    true);
                _candidateStartedTimestampSeconds = originalCandidateStartSeconds;
            }

            return ReturnCandidateState(timestampSeconds, out state);
        }

        /// <summary>
        /// The offset is the gap between the current-transform pose and the prediction. With
        /// defaults, 0.12 m and 3 degrees is eligible for an automatic shift, while 0.2 m, 6
        /// degrees or an in-place rotation (outside post-rotation recovery) is not.
        /// </summary>
        private void BeginJumpCandidate(
            Pose2D poseInDetour,
            Pose2D poseUsingCurrentTransform,
            Pose2D predictedPoseInControl,
            double timestampSeconds,
            string triggerReason,
            bool preserveAutomaticShiftRestriction = false)
        {
            bool keepAutomaticShiftForbidden = preserveAutomaticShiftRestriction && _candidateAutomaticShiftForbidden;
            GetPoseDifference(poseUsingCurrentTransform, predictedPoseInControl, out _candidateShiftDistanceMeters, out _candidateShiftHeadingRadians);
            _candidateControlFromDetour = FrameTransform2D.Compose(
                predictedPoseInControl,
                FrameTransform2D.Inverse(poseInDetour));
            // Starting at 1 counts the triggering frame, so with a confirmation count of 3 two
            // more agreeing frames complete a shift.
            _candidateConsistentFrameCount = 1;
            _candidateStartedTimestampSeconds = timestampSeconds;
            _candidateAutomaticShiftForbidden = keepAutomaticShiftForbidden
                || (!_postRotationPositionRecoveryActive && IsInPlaceRotationFromWheelFeedback());
            _lastJumpCandidateTriggerReason = _candidateAutomaticShiftForbidden
                ? AppendDiagnosticToken(triggerReason, "AutomaticShiftForbiddenDuringInPlaceRotation")
                : triggerReason;
            _candidateEligibleForAutomaticShift =
                _candidateShiftDistanceMeters <= _maximumAutomaticFrameShiftMeters
                && _candidateShiftHeadingRadians <= _maximumAutomaticHeadingShiftRadians
                && !_candidateAutomaticShiftForbidden;
            _jumpCandidateActive = true;
        }

        /// <summary>
        /// Within the timeout it returns a predicted state and true. Past it, it returns a default
        /// state and false, with a reason that depends on whether the candidate was eligible for an
        /// automatic shift.
        /// </summary>
        private bool ReturnCandidateState(double timestampSeconds, out VehicleState state)
        {
            double elapsedSeconds = timestampSeconds - _candidateStartedTimestampSeconds;
            if (elapsedSeconds > _jumpConfirmationTimeoutSeconds)
            {
                state = default;
                LastFailureReason = _candidateEligibleForAutomaticShift
                    ? string.Format(
                        "Detour疑似坐标跳变未能在{0:F2}s内确认，", _jumpConfirmationTimeoutSeconds)
                        + "车辆状态已置为不可用。"
                    : "Detour位姿偏移在短时确认后仍未恢复，且不能安全地自动连续化："
                        + string.Format("平移{0:F3}m，航向", _candidateShiftDistanceMeters)
                        + string.Format("{0:F2}°。", AngleMath.RadiansToDegrees(_candidateShiftHeadingRadians))
                        + "车辆状态已置为不可用，应停车并重新定位或规划。";
                return false;
            }

            state = CreatePredictedState(timestampSeconds);
            LastFailureReason = _candidateEligibleForAutomaticShift
                ? "Detour疑似坐标跳变正在确认，当前使用轮组速度短时预测位姿。"
                : "Detour位姿暂不连续且当前运动状态禁止自动坐标修正，正在使用轮组速度进行短时恢复确认。";
            return true;
        }

        /// <summary>
        /// With vx 0.01 and vy 0.02 m/s, linear speed is about 0.022 m/s, at or below 0.03, and
        /// omega 0.2 rad/s passes the one-degree-per-second floor, so this is an in-place rotation.
        /// Invalid wheel data never counts as rotation.
        /// </summary>
        private bool IsInPlaceRotationFromWheelFeedback()
        {
            if (!_latestWheelVelocityValid)
            {
                return false;
            }

            double linearSpeed = Math.Sqrt(
                _latestWheelTwistInBody.VxMetersPerSecond * _latestWheelTwistInBody.VxMetersPerSecond
                + _latestWheelTwistInBody.VyMetersPerSecond * _latestWheelTwistInBody.VyMetersPerSecond);
            return linearSpeed <= InPlaceRotationLinearSpeedThresholdMetersPerSecond
                && Math.Abs(_latestWheelTwistInBody.OmegaRadiansPerSecond) >= InPlaceRotationAngularSpeedThresholdRadiansPerSecond;
        }

        /// <summary>
        /// The thresholds are exclusive here but inclusive in the rotation test, so exactly 0.03
        /// m/s with zero turn rate reads as not moving.
        /// </summary>
        private bool IsVehicleMovingFromWheelFeedback()
        {
            if (!_latestWheelVelocityValid)
            {
                return false;
            }

            double linearSpeed = Math.Sqrt(
                _latestWheelTwistInBody.VxMetersPerSecond * _latestWheelTwistInBody.VxMetersPerSecond
                + _latestWheelTwistInBody.VyMetersPerSecond * _latestWheelTwistInBody.VyMetersPerSecond);
            return linearSpeed > InPlaceRotationLinearSpeedThresholdMetersPerSecond
                || Math.Abs(_latestWheelTwistInBody.OmegaRadiansPerSecond) > InPlaceRotationAngularSpeedThresholdRadiansPerSecond;
        }

        /// <summary>
        /// Examples: 3 is Normal, 5 is still Normal, 7 and 10 are Degraded, 50 is Poor, 99 is Lost.
        /// Negative or non-finite steps throw.
        /// </summary>
        public static DetourLocalizationQuality ClassifyLocalizationStep(double localizationStep)
        {
            NumericGuard.EnsureFiniteNonNegative(localizationStep, nameof(localizationStep));
            if (localizationStep >= LostLocalizationStepLowerBound)
            {
                return DetourLocalizationQuality.Lost;
            }

            if (localizationStep > DegradedLocalizationStepUpperBound)
            {
                return DetourLocalizationQuality.Poor;
            }

            return localizationStep > NormalLocalizationStepUpperBound
                ? DetourLocalizationQuality.Degraded
                : DetourLocalizationQuality.Normal;
        }

        /// <summary>
        /// Also ends post-rotation position recovery, so a later candidate can again be banned
        /// during in-place rotation.
        /// </summary>
        private void ClearJumpCandidate()
        {
            _jumpCandidateActive = false;
            _candidateControlFromDetour = Pose2D.Identity;
            _candidateConsistentFrameCount = 0;
            _candidateStartedTimestampSeconds = 0.0;
            _candidateShiftDistanceMeters = 0.0;
            _candidateShiftHeadingRadians = 0.0;
            _candidateAutomaticShiftForbidden = false;
            _candidateEligibleForAutomaticShift = false;
            _postRotationPositionRecoveryActive = false;
        }

        /// <summary>
        /// Reads the external cart location once and converts its fields with the invariant
        /// culture. It throws on non-finite values, a negative step or a non-positive tick. A raw x
        /// of 1500 and theta of 90 become 1.5 m and about 1.5708 rad.
        /// </summary>
        private static DetourObservation ReadDetourObservation()
        {
            var location = ClumsyCore.Interfaces.DetourInterface.getCartLocation();
            double x = Convert.ToDouble(location.x, CultureInfo.InvariantCulture);
            double y = Convert.ToDouble(location.y, CultureInfo.InvariantCulture);
            double thetaDegrees = Convert.ToDouble(location.th, CultureInfo.InvariantCulture);
            long tickRaw = Convert.ToInt64(location.tick, CultureInfo.InvariantCulture);
            double localizationStep = Convert.ToDouble(location.l_step, CultureInfo.InvariantCulture);

            NumericGuard.EnsureFinite(x, "DetourX");
            NumericGuard.EnsureFinite(y, "DetourY");
            NumericGuard.EnsureFinite(thetaDegrees, "DetourTheta");
            NumericGuard.EnsureFiniteNonNegative(localizationStep, "DetourLStep");
            if (tickRaw <= 0)
            {
                throw new InvalidOperationException("Detour源时间戳必须为正整数。");
            }

            return new DetourObservation(
                new Pose2D(
                    x / MillimetersPerMeter,
                    y / MillimetersPerMeter,
                    AngleMath.NormalizeRadians(AngleMath.DegreesToRadians(thetaDegrees))),
                tickRaw,
                localizationStep);
        }

        private void SetLastObservedDetourFrame(DetourObservation observation)
        {
            _lastObservedPoseInDetour = observation.PoseInDetour;
            _lastObservedTickRaw = observation.TickRaw;
            _hasObservedDetourFrame = true;
        }

        /// <summary>
        /// Feeds the pose to the velocity estimator as a continuation, so velocity comes from the
        /// displacement since the previous accepted pose.
        /// </summary>
        private VehicleState AcceptContinuousPose(Pose2D poseInControl, double timestampSeconds)
        {
            _latestState = _velocityEstimator.Update(poseInControl, timestampSeconds);
            _acceptedPoseInControl = poseInControl;
            _acceptedTimestampSeconds = timestampSeconds;
            _stationaryHoldActive = false;
            ResetMotionPrediction(poseInControl, timestampSeconds);
            return _latestState;
        }

        /// <summary>
        /// Restarts the velocity estimator at this pose so no velocity is derived across a gap,
        /// hold or transform change. Like AcceptContinuousPose, it re-anchors the prediction at the
        /// accepted pose.
        /// </summary>
        private VehicleState AcceptPoseAfterReset(Pose2D poseInControl, double timestampSeconds)
        {
            _latestState = _velocityEstimator.Reset(poseInControl, timestampSeconds);
            _acceptedPoseInControl = poseInControl;
            _acceptedTimestampSeconds = timestampSeconds;
            _stationaryHoldActive = false;
            ResetMotionPrediction(poseInControl, timestampSeconds);
            return _latestState;
        }

        /// <summary>
        /// Before the confirmation time it returns the previous state unchanged. With 0.35 s and an
        /// acceptance at 10.0 s, a repeat at 10.2 s returns the 10.0 s state, and one at 10.4 s
        /// emits a zero-twist state stamped 10.4 s, once.
        /// </summary>
        private VehicleState HandleRepeatedPose(double timestampSeconds)
        {
            double elapsedSeconds = timestampSeconds - _acceptedTimestampSeconds;
            if (!_stationaryHoldActive && elapsedSeconds >= _stationaryConfirmationSeconds)
            {
                _latestState = new VehicleState(
                    timestampSeconds,
                    _acceptedPoseInControl,
                    Twist2D.Zero,
                    true);
                _stationaryHoldActive = true;
                ResetMotionPrediction(_acceptedPoseInControl, timestampSeconds);
            }

            return _latestState;
        }

        /// <summary>
        /// The body twist is expressed in the control frame at the predicted pose. Without valid
        /// wheel data the twist is zero and the state's validity flag is false.
        /// </summary>
        private VehicleState CreatePredictedState(double timestampSeconds)
        {
            Pose2D predictedPose = GetPredictedPoseInControl();
            Twist2D twist = _latestWheelVelocityValid
                ? _latestWheelTwistInBody
                : Twist2D.Zero;
            Twist2D twistInControl = FrameTransform2D.TransformTwistAtSamePoint(predictedPose, twist);
            _latestState = new VehicleState(
                timestampSeconds,
                predictedPose,
                twistInControl,
                _latestWheelVelocityValid);
            return _latestState;
        }

        private void ResetMotionPrediction(Pose2D poseInControl, double timestampSeconds)
        {
            _predictedPoseInControl = poseInControl;
            _predictionTimestampSeconds = timestampSeconds;
            _hasMotionPrediction = true;
        }

        /// <summary>
        /// A non-positive or non-finite interval only moves the timestamp. Without valid wheel data
        /// the pose stays frozen but the timestamp still advances, so that interval is never
        /// integrated later.
        /// </summary>
        private void AdvanceMotionPrediction(double timestampSeconds)
        {
            if (!_hasMotionPrediction)
            {
                return;
            }

            double deltaTimeSeconds = timestampSeconds - _predictionTimestampSeconds;
            if (!NumericGuard.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0.0)
            {
                _predictionTimestampSeconds = timestampSeconds;
                return;
            }

            if (_latestWheelVelocityValid)
            {
                _predictedPoseInControl = IntegrateBodyTwist(_predictedPoseInControl, _latestWheelTwistInBody, deltaTimeSeconds);
            }

            _predictionTimestampSeconds = timestampSeconds;
        }

        /// <summary>
        /// Before any accepted pose this returns the accepted-pose field, which is identity after
        /// Reset.
        /// </summary>
        private Pose2D GetPredictedPoseInControl()
        {
            return _hasMotionPrediction ? _predictedPoseInControl : _acceptedPoseInControl;
        }

        /// <summary>
        /// Example: start yaw 0, vx 1 m/s, omega 1 rad/s, dt 0.1 s gives a midpoint yaw of 0.05
        /// rad, so x grows by about 0.0999 m, y by about 0.0050 m, and yaw ends at 0.1 rad.
        /// </summary>
        private static Pose2D IntegrateBodyTwist(
            Pose2D startPoseInControl,
            Twist2D twistInBody,
            double deltaTimeSeconds)
        {
            // Rotate the body velocity into the control frame using the
            // heading at the middle of the interval, then step linearly.
            double yawAtMidPointRadians = startPoseInControl.YawRadians
                + 0.5 * twistInBody.OmegaRadiansPerSecond * deltaTimeSeconds;
            double cos = Math.Cos(yawAtMidPointRadians);
            double sin = Math.Sin(yawAtMidPointRadians);
            double xRateInControl = cos * twistInBody.VxMetersPerSecond
                - sin * twistInBody.VyMetersPerSecond;
            double yRateInControl = sin * twistInBody.VxMetersPerSecond
                + cos * twistInBody.VyMetersPerSecond;

            return new Pose2D(
                startPoseInControl.XMeters + xRateInControl * deltaTimeSeconds,
                startPoseInControl.YMeters + yRateInControl * deltaTimeSeconds,
                AngleMath.NormalizeRadians(startPoseInControl.YawRadians
                    + twistInBody.OmegaRadiansPerSecond * deltaTimeSeconds));
        }

        /// <summary>
        /// With defaults and a 0.1 s interval, the position bound is 1.2*0.1+0.03 = 0.15 m. The
        /// heading bound is about 0.785*0.1+0.087 = 0.166 rad when the wheel turn rate is below
        /// pi/4.
        /// </summary>
        private bool IsMotionPlausible(Pose2D startPose, Pose2D endPose, double deltaTimeSeconds)
        {
            if (!NumericGuard.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0.0)
            {
                return false;
            }

            GetPoseDifference(startPose, endPose, out double positionDifferenceMeters, out double headingDifferenceRadians);
            double maximumPositionDifferenceMeters = _maximumLinearSpeedMetersPerSecond * deltaTimeSeconds + _positionJumpMarginMeters;
            double maximumHeadingDifferenceRadians = GetMaximumHeadingChangeRadians(deltaTimeSeconds);
            return positionDifferenceMeters <= maximumPositionDifferenceMeters
                && headingDifferenceRadians <= maximumHeadingDifferenceRadians;
        }

        private bool IsHeadingMotionPlausible(Pose2D startPose, Pose2D endPose, double deltaTimeSeconds)
        {
            if (!NumericGuard.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0.0)
            {
                return false;
            }

            double headingDifferenceRadians = Math.Abs(AngleMath.ShortestDifferenceRadians(endPose.YawRadians, startPose.YawRadians));
            return headingDifferenceRadians <= GetMaximumHeadingChangeRadians(deltaTimeSeconds);
        }

        /// <summary>
        /// Uses the larger of the configured limit and the measured wheel turn rate, so a turn
        /// faster than the limit still fits. At 1.0 rad/s over 0.1 s the bound is 0.1+0.087 = 0.187
        /// rad.
        /// </summary>
        private double GetMaximumHeadingChangeRadians(double deltaTimeSeconds)
        {
            double currentAngularSpeed = _latestWheelVelocityValid ? Math.Abs(_latestWheelTwistInBody.OmegaRadiansPerSecond) : 0.0;
            double angularSpeedUpperBound = Math.Max(_maximumAngularSpeedRadiansPerSecond, currentAngularSpeed);
            return angularSpeedUpperBound * deltaTimeSeconds + _headingJumpMarginRadians;
        }

        /// <summary>
        /// The position limit is a fixed residual that does not grow with the interval, while the
        /// heading limit grows with the wheel turn rate. With defaults, omega 0.5 rad/s and 0.1 s,
        /// a 0.05 m or 0.15 rad difference is abnormal against limits of 0.04 m and about 0.137
        /// rad.
        /// </summary>
        private bool IsPoseInnovationAbnormal(
            Pose2D observedPoseInControl,
            Pose2D predictedPoseInControl,
            double sourceDeltaTimeSeconds,
            bool recordDiagnostics = true)
        {
            GetPoseDifference(
                observedPoseInControl,
                predictedPoseInControl,
                out double positionDifferenceMeters,
                out double headingDifferenceRadians);
            double totalYawDeltaRadians = _latestWheelVelocityValid
                ? Math.Abs(_latestWheelTwistInBody.OmegaRadiansPerSecond) * sourceDeltaTimeSeconds
                : 0.0;
            double headingResidualLimitRadians = _velocityHeadingResidualRadians + totalYawDeltaRadians;
            if (recordDiagnostics)
            {
                _hasInnovationDiagnostics = true;
                _lastPositionInnovationMeters = positionDifferenceMeters;
                _lastAllowedPositionInnovationMeters = _velocityPositionResidualMeters;
                _lastHeadingInnovationRadians = headingDifferenceRadians;
                _lastAllowedHeadingInnovationRadians = headingResidualLimitRadians;
            }

            return positionDifferenceMeters > _velocityPositionResidualMeters
                || headingDifferenceRadians > headingResidualLimitRadians;
        }

        private void UpdateHeadingObservation(
            DetourObservation observation,
            bool sourceHeadingPlausible,
            double timestampSeconds)
        {
            // Before any innovation has been recorded, only the source step decides heading
            // plausibility.
            bool innovationHeadingPlausible = !_hasInnovationDiagnostics
                || _lastHeadingInnovationRadians <= _lastAllowedHeadingInnovationRadians;
            if (sourceHeadingPlausible && innovationHeadingPlausible)
            {
                AcceptReliableHeadingObservation(observation);
                return;
            }

            string reason = !sourceHeadingPlausible
                ? "Detour单帧航向变化超出物理边界。"
                : "Detour航向创新超过当前动态允许值。";
            BeginOrContinueHeadingOutlierCandidate(timestampSeconds, reason);
        }

        private void AcceptReliableHeadingObservation(DetourObservation observation)
        {
            ClearHeadingOutlierCandidate();
            _latestReliableHeadingInDetourRadians = observation.PoseInDetour.YawRadians;
            _hasReliableHeadingObservation = true;
            LastHeadingFailureReason = string.Empty;
        }

        private void InvalidateHeadingObservation(string reason)
        {
            ClearHeadingOutlierCandidate();
            _hasReliableHeadingObservation = false;
            LastHeadingFailureReason = reason;
        }

        /// <summary>
        /// Without a reliable heading, valid wheel data and a prediction there is nothing to bridge
        /// with, so the heading is invalidated at once. Otherwise, with defaults, the third
        /// consecutive outlier frame or 0.3 s since the first invalidates it.
        /// </summary>
        private void BeginOrContinueHeadingOutlierCandidate(double timestampSeconds, string reason)
        {
            if (!_hasReliableHeadingObservation
                || !_latestWheelVelocityValid
                || !_hasMotionPrediction)
            {
                InvalidateHeadingObservation(reason + " 当前缺少可靠航向或轮组角速度预测，无法短时降级。");
                return;
            }

            if (!_headingOutlierCandidateActive)
            {
                _headingOutlierCandidateActive = true;
                _headingOutlierConsecutiveFrameCount = 1;
                _headingOutlierStartedTimestampSeconds = timestampSeconds;
            }
            else
            {
                _headingOutlierConsecutiveFrameCount++;
            }

            _headingOutlierCandidateReason = "Detour航向异常正在确认("
                + _headingOutlierConsecutiveFrameCount.ToString()
                + "/" + _headingOutlierConfirmationFrameCount.ToString()
                + ")，当前使用轮组Vw短时预测。原因："
                + reason;
            // Cleared so heading reads succeed from prediction during the streak; the progress
            // text lives in the candidate reason for diagnostics.
            LastHeadingFailureReason = string.Empty;
            if (_headingOutlierConsecutiveFrameCount >= _headingOutlierConfirmationFrameCount
                || timestampSeconds - _headingOutlierStartedTimestampSeconds >= _headingOutlierPredictionTimeoutSeconds)
            {
                InvalidateHeadingObservation("Detour航向连续异常达到确认条件，航向暂不可用。最后原因：" + reason);
            }
        }

        private void ClearHeadingOutlierCandidate()
        {
            _headingOutlierCandidateActive = false;
            _headingOutlierConsecutiveFrameCount = 0;
            _headingOutlierStartedTimestampSeconds = 0.0;
            _headingOutlierCandidateReason = string.Empty;
        }

        /// <summary>
        /// Reads the innovation recorded for the current frame. Tokens are joined with a bar, for
        /// example SourceMotionOutsidePhysicalBoundary|PositionInnovationExceeded; a generic token
        /// is used when nothing specific applies.
        /// </summary>
        private string BuildJumpCandidateTriggerReason(bool sourceMotionPlausible)
        {
            string reason = sourceMotionPlausible
                ? string.Empty
                : "SourceMotionOutsidePhysicalBoundary";

            if (_hasInnovationDiagnostics && _lastPositionInnovationMeters > _lastAllowedPositionInnovationMeters)
            {
                reason = AppendDiagnosticToken(reason, "PositionInnovationExceeded");
            }

            if (_hasInnovationDiagnostics && _lastHeadingInnovationRadians > _lastAllowedHeadingInnovationRadians)
            {
                reason = AppendDiagnosticToken(reason, "HeadingInnovationExceeded");
            }

            return string.IsNullOrWhiteSpace(reason) ? "PoseInnovationAbnormal" : reason;
        }

        /// <summary>
        /// The first matching condition wins, so a pending localization recovery outranks
        /// prediction modes, which outrank a jump candidate, a heading outlier and the quality
        /// bands.
        /// </summary>
        private string GetDiagnosticStateStatus()
        {
            if (!LastDetourTickRaw.HasValue)
            {
                return "Uninitialized";
            }

            if (_localizationStepUnavailable)
            {
                return "LocalizationUnavailable";
            }

            if (_localizationStepPredictionActive)
            {
                return "LocalizationStepPrediction";
            }

            if (_cachedFramePredictionActive)
            {
                return "CachedFramePrediction";
            }

            if (_jumpCandidateActive)
            {
                // Uses the current clock, so a candidate past its timeout is reported as
                // unavailable even between frames.
                double elapsedSeconds = _clock.Elapsed.TotalSeconds - _candidateStartedTimestampSeconds;
                return elapsedSeconds > _jumpConfirmationTimeoutSeconds
                    ? _hasReliableHeadingObservation
                        ? "PositionUnavailableHeadingAvailable"
                        : "Unavailable"
                    : "JumpCandidatePrediction";
            }

            if (_headingOutlierCandidateActive)
            {
                return "HeadingOutlierPrediction";
            }

            if (!_hasReliableHeadingObservation)
            {
                return "HeadingUnavailable";
            }

            if (LocalizationQuality == DetourLocalizationQuality.Poor)
            {
                return "LocalizationPoor";
            }

            if (LocalizationQuality == DetourLocalizationQuality.Degraded)
            {
                return "LocalizationDegraded";
            }

            return string.IsNullOrWhiteSpace(LastFailureReason)
                ? "Healthy"
                : "Unavailable";
        }

        /// <summary>
        /// While a heading outlier is being confirmed, its progress text is appended to the state
        /// reason, or used alone when the state reason is empty.
        /// </summary>
        private string GetDiagnosticStateStatusReason()
        {
            if (!_headingOutlierCandidateActive)
            {
                return LastFailureReason;
            }

            return string.IsNullOrWhiteSpace(LastFailureReason)
                ? _headingOutlierCandidateReason
                : LastFailureReason + " " + _headingOutlierCandidateReason;
        }

        /// <summary>
        /// A blank existing string yields just the token; otherwise tokens are joined with a bar.
        /// </summary>
        private static string AppendDiagnosticToken(string existing, string token)
        {
            return string.IsNullOrWhiteSpace(existing) ? token : existing + "|" + token;
        }

        /// <summary>
        /// Returns the Euclidean distance between positions and the absolute shortest angular
        /// difference between yaws.
        /// </summary>
        private static void GetPoseDifference(
            Pose2D firstPose,
            Pose2D secondPose,
            out double positionDifferenceMeters,
            out double headingDifferenceRadians)
        {
            double deltaX = firstPose.XMeters - secondPose.XMeters;
            double deltaY = firstPose.YMeters - secondPose.YMeters;
            positionDifferenceMeters = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            headingDifferenceRadians = Math.Abs(AngleMath.ShortestDifferenceRadians(firstPose.YawRadians, secondPose.YawRadians));
        }

        /// <summary>
        /// Compares each axis separately, so a pose within 1e-9 m on both x and y and 1e-8 rad in
        /// yaw counts as the same pose.
        /// </summary>
        private static bool ArePosesEquivalent(Pose2D firstPose, Pose2D secondPose)
        {
            return Math.Abs(firstPose.XMeters - secondPose.XMeters) <= PositionEqualityToleranceMeters
                && Math.Abs(firstPose.YMeters - secondPose.YMeters) <= PositionEqualityToleranceMeters
                && Math.Abs(AngleMath.ShortestDifferenceRadians(firstPose.YawRadians, secondPose.YawRadians)) <= HeadingEqualityToleranceRadians;
        }

        /// <summary>
        /// One parsed Detour reading, already in metres and normalized radians, with its raw tick
        /// and localization step.
        /// </summary>
        private readonly struct DetourObservation
        {
            public DetourObservation(Pose2D poseInDetour, long tickRaw, double localizationStep)
            {
                PoseInDetour = poseInDetour;
                TickRaw = tickRaw;
                LocalizationStep = localizationStep;
            }

            public Pose2D PoseInDetour { get; }
            public long TickRaw { get; }
            public double LocalizationStep { get; }
        }
    }
}
