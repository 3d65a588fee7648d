/*
 * Turns a validated lateral path and the longitudinal configuration into a PathSpeedLimit, or
 * returns a failure status with a reason. Every public Build overload funnels into BuildCore,
 * which validates input and limits, checks that a jerk-limited stop fits before the last path
 * point, and then samples each path segment at the optimization step. Stations are also inserted
 * where the stopping envelope passes fixed fractions of the direction maximum. Each sample gets
 * lateral, curvature-rate and stopping limits, optionally lowered by a reference path and by
 * caller-supplied limits. A backward deceleration pass then lowers earlier stations so each later
 * limit can be reached by braking. The combined maximum is the per-station minimum, forced to zero
 * at a stop boundary.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class PathSpeedLimitBuilder
{
    /// <summary>
    /// Floor for curvature and curvature gradient magnitudes, so straight sections give a very
    /// large finite speed that is then clamped to the direction maximum instead of dividing by
    /// zero.
    /// </summary>
    internal const double CurvatureEpsilon = 1e-10;
    /// <summary>
    /// A 1e-8 slack used for the stop-distance check and also when comparing the initial speed and
    /// acceleration with their configured bounds.
    /// </summary>
    private const double StopDistanceToleranceMeters = 1e-08;
    /// <summary>
    /// Stations closer than this are treated as the same station, which keeps the output strictly
    /// increasing as PathSpeedLimit requires.
    /// </summary>
    private const double StationMergeToleranceMeters = 1e-12;

    public EmPlanningStatus Build(
        LongitudinalPlanningInput input,
        out PathSpeedLimit? speedLimit,
        out string failureReason)
    {
        // A null input gets its own early return; BuildCore would otherwise dereference it when
        // reading its fields.
        if (input is null)
        {
            speedLimit = null;
            failureReason = "Longitudinal planning input is required.";
            return EmPlanningStatus.InvalidInput;
        }

        return BuildCore(input.Path, input.Direction, input.InitialProgressSpeedMetersPerSecond, input.InitialAccelerationMetersPerSecondSquared, input.TerminalType,
            input.Configuration, out speedLimit, out failureReason);
    }

    /// <summary>
    /// Assumes zero initial acceleration.
    /// </summary>
    public EmPlanningStatus Build(
        LateralPath path,
        TravelDirection direction,
        double initialProgressSpeedMetersPerSecond,
        EmTerminalType terminalType,
        EmPlannerConfiguration configuration,
        out PathSpeedLimit? speedLimit,
        out string failureReason)
    {
        return BuildCore(path, direction, initialProgressSpeedMetersPerSecond,
            0.0, terminalType, configuration, out speedLimit, out failureReason);
    }

    public EmPlanningStatus Build(
        LateralPath path,
        TravelDirection direction,
        double initialProgressSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        EmTerminalType terminalType,
        EmPlannerConfiguration configuration,
        out PathSpeedLimit? speedLimit,
        out string failureReason,
        TrustedReferencePath? trustedPath = null)
    {
        return BuildCore(path, direction, initialProgressSpeedMetersPerSecond,
            initialAccelerationMetersPerSecondSquared, terminalType,
            configuration, out speedLimit, out failureReason, trustedPath);
    }

    /// <summary>
    /// Extra hook: the callback is called once with the path and must return one limit per path
    /// point.
    /// </summary>
    internal EmPlanningStatus Build(
        LateralPath path,
        TravelDirection direction,
        double initialProgressSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        EmTerminalType terminalType,
        EmPlannerConfiguration configuration,
        out PathSpeedLimit? speedLimit,
        out string failureReason,
        TrustedReferencePath? trustedPath,
        Func<LateralPath, IReadOnlyList<double>>? additionalSpeedLimits)
    {
        return BuildCore(path, direction, initialProgressSpeedMetersPerSecond,
            initialAccelerationMetersPerSecondSquared, terminalType,
            configuration, out speedLimit, out failureReason, trustedPath, additionalSpeedLimits);
    }

    /// <summary>
    /// Order matters: validation and the stop-distance feasibility check come before any sampling,
    /// and the additional-limit callback runs only after the scheduling step has been checked.
    /// </summary>
    private EmPlanningStatus BuildCore(
        LateralPath path,
        TravelDirection direction,
        double initialProgressSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        EmTerminalType terminalType,
        EmPlannerConfiguration configuration,
        out PathSpeedLimit? speedLimit,
        out string failureReason,
        TrustedReferencePath? trustedPath = null,
        Func<LateralPath, IReadOnlyList<double>>? additionalSpeedLimits = null)
    {
        speedLimit = null;
        failureReason = string.Empty;
        // Initial speed must be finite and nonnegative; initial acceleration only has to be finite
        // here and is range-checked further down.
        if (path is null || !path.IsIndependentlyValidated || path.Points.Count < 2 ||
            !Enum.IsDefined(typeof(TravelDirection), direction) ||
            !Enum.IsDefined(typeof(EmTerminalType), terminalType) ||
            configuration is null ||
            !IsFinite(initialProgressSpeedMetersPerSecond) || initialProgressSpeedMetersPerSecond < 0.0 ||
            !IsFinite(initialAccelerationMetersPerSecondSquared))
        {
            failureReason = "Longitudinal planning input is required.";
            return EmPlanningStatus.InvalidInput;
        }

        if (configuration.Longitudinal is null || configuration.Validation is null)
        {
            failureReason = configuration.Longitudinal is null
                ? "Longitudinal configuration is required."
                : "Validation configuration is required.";
            return EmPlanningStatus.InvalidInput;
        }

        var longitudinal = configuration.Longitudinal;
        // Any direction other than Forward uses the reverse maximum.
        double directionMaximum = direction == TravelDirection.Forward
            ? longitudinal.MaximumForwardSpeedMetersPerSecond
            : longitudinal.MaximumReverseSpeedMetersPerSecond;
        double maximumAcceleration = longitudinal.MaximumAccelerationMetersPerSecondSquared;
        double maximumDeceleration = longitudinal.MaximumDecelerationMetersPerSecondSquared;
        double maximumJerk = longitudinal.MaximumJerkMetersPerSecondCubed;
        double maximumLateralAcceleration = longitudinal.MaximumLateralAccelerationMetersPerSecondSquared;
        double maximumCurvatureRate = longitudinal.MaximumCurvatureRatePerMeterPerSecond;
        if (!IsPositiveFinite(directionMaximum) || !IsPositiveFinite(maximumAcceleration) ||
            !IsPositiveFinite(maximumDeceleration) || !IsPositiveFinite(maximumJerk) ||
            !IsPositiveFinite(maximumLateralAcceleration) || !IsPositiveFinite(maximumCurvatureRate))
        {
            failureReason = "Longitudinal limits must be positive and finite.";
            return EmPlanningStatus.InvalidInput;
        }

        // Initial acceleration may be negative down to minus the deceleration limit, with the
        // shared small slack on every bound.
        if (initialProgressSpeedMetersPerSecond > directionMaximum + StopDistanceToleranceMeters ||
            initialAccelerationMetersPerSecondSquared < -maximumDeceleration - StopDistanceToleranceMeters ||
            initialAccelerationMetersPerSecondSquared > maximumAcceleration + StopDistanceToleranceMeters)
        {
            failureReason = "The initial longitudinal state violates the configured hard bounds.";
            return EmPlanningStatus.InvalidInput;
        }

        // The validation spatial tolerance becomes the minimum interval for the curvature-gradient
        // profile; a failure reason comes from the profile builder.
        if (!TryBuildCurvatureGradientProfile(path, configuration.Validation.SpatialToleranceMeters,
            out SpatialCurvatureGradientProfile curvatureGradientProfile, out failureReason))
        {
            return EmPlanningStatus.InvalidInput;
        }

        // Every terminal type except RollingSafetyStop means a stop at the last path point.
        bool hasStopBoundary = terminalType != EmTerminalType.RollingSafetyStop;
        double stopBoundaryPathS = path.Points[^1].PathS;
        if (hasStopBoundary)
        {
            JerkLimitedStoppingProfile stopProfile;
            // Computes the distance a jerk-limited stop needs from the current speed and
            // acceleration. Example: if that distance is 3.2 m and the last point is at PathS 3.0,
            // the check below fails with StoppingDistanceInsufficient.
            if (!JerkLimitedStoppingMath.TryCalculate(initialProgressSpeedMetersPerSecond,
                    initialAccelerationMetersPerSecondSquared, maximumDeceleration, maximumJerk,
                    out stopProfile, out failureReason))
            {
                return EmPlanningStatus.InvalidInput;
            }

            if (stopProfile.DistanceMeters + StopDistanceToleranceMeters > stopBoundaryPathS)
            {
                failureReason = "The available actual PathS distance is insufficient for the jerk-limited stop.";
                return EmPlanningStatus.StoppingDistanceInsufficient;
            }
        }

        if (configuration.Scheduling is null ||
            !IsPositiveFinite(configuration.Scheduling.MaximumOptimizationSpatialStepMeters))
        {
            failureReason = "The optimization spatial step required to refine the PathS speed envelope is invalid.";
            return EmPlanningStatus.InvalidInput;
        }
        double[]? additionalLimitsPerPoint = null;
        if (additionalSpeedLimits is not null)
        {
            // A null result or a count that differs from the number of path points is reported as
            // invalid input rather than thrown.
            IReadOnlyList<double>? suppliedLimits = additionalSpeedLimits(path);
            if (suppliedLimits is null || suppliedLimits.Count != path.Points.Count)
            {
                failureReason = "Additional speed limits must match the actual path points.";
                return EmPlanningStatus.InvalidInput;
            }

            additionalLimitsPerPoint = new double[suppliedLimits.Count];
            bool hasFiniteAdditionalLimit = false;
            for (int index = 0; index < additionalLimitsPerPoint.Length; index++)
            {
                double value = suppliedLimits[index];
                // Positive infinity passes and means no limit at that point; zero, negatives and
                // NaN are rejected.
                if (double.IsNaN(value) || value <= 0.0)
                {
                    failureReason = "Additional speed limits must be positive, or positive infinity for no limit.";
                    return EmPlanningStatus.InvalidInput;
                }
                hasFiniteAdditionalLimit |= double.IsFinite(value);
                // Capping at the direction maximum keeps every stored value finite, so
                // interpolating between an infinite and a finite point cannot produce infinity or
                // NaN.
                additionalLimitsPerPoint[index] = Math.Min(directionMaximum, value);
            }

            // If every value was infinite, the additional limits are dropped, as though no
            // callback had been given.
            if (!hasFiniteAdditionalLimit)
            {
                additionalLimitsPerPoint = null;
            }
        }

        double optimizationStep = configuration.Scheduling.MaximumOptimizationSpatialStepMeters;
        var stations = new List<double>();
        var maximum = new List<double>();
        var lateral = new List<double>();
        var hardMaximum = new List<double>();
        var curvatureRate = new List<double>();
        var stopping = new List<double>();
        var combinedMaximum = new List<double>();
        var combinedLimits = additionalLimitsPerPoint is null ? null : new List<double>();
        // Sorted stations where the stop-only speed crosses fixed fractions of the direction
        // maximum; adding them as samples makes the curved stopping envelope show up in the
        // piecewise-linear result.
        IReadOnlyList<double> jerkStationsByLimit = hasStopBoundary
            ? CreateJerkLimitedStoppingStations(stopBoundaryPathS, directionMaximum,
                maximumDeceleration, maximumJerk)
            : Array.Empty<double>();
        int nextStoppingStation = 0;
        for (int pointIndex = 0; pointIndex < path.Points.Count - 1; pointIndex++)
        {
            LateralPathPoint left = path.Points[pointIndex];
            LateralPathPoint right = path.Points[pointIndex + 1];
            double segmentLength = right.PathS - left.PathS;
            // Splits the segment into at least one interval no longer than the step, e.g. 2.5 m
            // with a 1.0 m step gives 3 intervals at fractions 0, 1/3, 2/3 and 1. The checked cast
            // throws on overflow for an extremely small step.
            int intervalCount = Math.Max(1,
                checked((int)Math.Ceiling(segmentLength / optimizationStep)));
            var subdivisionStations = new List<double>(intervalCount + 16);
            // After the first segment, sample 0 is skipped because it equals the previous
            // segment's last station.
            for (int sample = pointIndex == 0 ? 0 : 1; sample <= intervalCount; sample++)
            {
                subdivisionStations.Add(Interpolate(left.PathS, right.PathS,
                    (double)sample / intervalCount));
            }

            // Skips envelope stations before this segment, including any that lie before the path
            // start.
            while (nextStoppingStation < jerkStationsByLimit.Count &&
                jerkStationsByLimit[nextStoppingStation] < left.PathS - StationMergeToleranceMeters)
            {
                nextStoppingStation++;
            }
            // Takes the envelope stations inside this segment, clamped to its ends. The shared
            // cursor means each one is used by only one segment.
            while (nextStoppingStation < jerkStationsByLimit.Count &&
                jerkStationsByLimit[nextStoppingStation] <= right.PathS + StationMergeToleranceMeters)
            {
                subdivisionStations.Add(Math.Max(left.PathS,
                    Math.Min(right.PathS, jerkStationsByLimit[nextStoppingStation])));
                nextStoppingStation++;
            }

            // Sorting merges the stations from both sources; the loop then drops any within the
            // merge tolerance of the last kept one.
            subdivisionStations.Sort();
            double previousAddedStation = double.NegativeInfinity;
            for (int stationIndex = 0; stationIndex < subdivisionStations.Count; stationIndex++)
            {
                double sample = subdivisionStations[stationIndex];
                if (sample <= previousAddedStation + StationMergeToleranceMeters)
                {
                    continue;
                }
                previousAddedStation = sample;
                double fraction = (sample - left.PathS) / segmentLength;
                // Curvature is interpolated linearly between the two path points, matching the
                // fraction used for the station.
                double curvature = Interpolate(left.VehicleCurvature,
                    right.VehicleCurvature, fraction);
                double sampleCurvatureRate = CalculateCurvatureRateLimit(
                    curvatureGradientProfile, pointIndex, sample,
                    maximumCurvatureRate, directionMaximum);
                AddLimitSample(sample, curvature,
                    sampleCurvatureRate, hasStopBoundary, stopBoundaryPathS,
                    directionMaximum, maximumDeceleration, maximumJerk,
                    maximumLateralAcceleration, maximumCurvatureRate,
                    stations, maximum, lateral, hardMaximum, curvatureRate,
                    stopping);
                // Starts at the direction maximum; a reference path replaces it with the third
                // limit output of GetLimits, looked up at the interpolated ReferenceS.
                double sampleCombinedLimit = directionMaximum;
                if (trustedPath is not null)
                {
                    double sampleReferenceS = Interpolate(left.ReferenceS, right.ReferenceS, fraction);
                    trustedPath.GetLimits(sampleReferenceS,
                        out _, out _, out sampleCombinedLimit, out _);
                }
                if (additionalLimitsPerPoint is not null)
                {
                    // The caller's limits are interpolated per sample. combinedLimits records only
                    // these values, while the combined limit also includes the reference path.
                    double additionalLimit = Interpolate(additionalLimitsPerPoint[pointIndex],
                        additionalLimitsPerPoint[pointIndex + 1], fraction);
                    combinedLimits!.Add(additionalLimit);
                    sampleCombinedLimit = Math.Min(sampleCombinedLimit, additionalLimit);
                }

                combinedMaximum.Add(Math.Min(directionMaximum, sampleCombinedLimit));
                // The hard maximum of the sample just added is also lowered by the external limit.
                hardMaximum[^1] = Math.Min(hardMaximum[^1], sampleCombinedLimit);
            }
        }

        // Works on a copy, so the curvature-rate limits stored in the result stay unbraked, while
        // the combined maximum uses the braked version.
        var prebrakedCurvatureRate = new List<double>(curvatureRate);
        // Without a reference path or additional limits, combinedMaximum is the direction maximum
        // at every station, so braking it would change nothing.
        if (trustedPath is not null || additionalLimitsPerPoint is not null)
        {
            ApplyDecelerationPrebraking(stations, combinedMaximum, maximumDeceleration);
        }
        ApplyDecelerationPrebraking(stations, prebrakedCurvatureRate, maximumDeceleration);
        // Each station takes the smallest of the braked external limit, the lateral limit, the
        // braked curvature-rate limit and the stopping limit. The lateral limit is used as
        // sampled, without braking. The last station is forced to exactly zero when there is a
        // stop boundary, which the constructor requires.
        for (int index = 0; index < maximum.Count; index++)
        {
            maximum[index] = hasStopBoundary && index == maximum.Count - 1
                ? 0.0
                : Math.Min(combinedMaximum[index], Math.Min(lateral[index], Math.Min(prebrakedCurvatureRate[index], stopping[index])));
        }

        // Only constructor validation errors are turned into InvalidInput here; exceptions thrown
        // while sampling leave this method.
        try
        {
            speedLimit = new PathSpeedLimit(stations, maximum, lateral, curvatureRate, stopping, hardMaximum,
                directionMaximum, hasStopBoundary, trustedPath, combinedLimits);
            return EmPlanningStatus.Success;
        }
        catch (ArgumentException exception)
        {
            failureReason = exception.Message;
            return EmPlanningStatus.InvalidInput;
        }
    }

    /// <summary>
    /// Reads the same limits as BuildCore, but takes the direction maximum from the input instead
    /// of choosing by direction. It does not check the input itself for null.
    /// </summary>
    internal static bool TryGetLimits(LongitudinalPlanningInput input,
        out double directionMaximum,
        out double maximumAcceleration,
        out double maximumDeceleration,
        out double maximumJerk,
        out double maximumLateralAcceleration,
        out double maximumCurvatureRate,
        out string failureReason)
    {
        directionMaximum = 0.0;
        maximumAcceleration = 0.0;
        maximumDeceleration = 0.0;
        maximumJerk = 0.0;
        maximumLateralAcceleration = 0.0;
        maximumCurvatureRate = 0.0;
        failureReason = string.Empty;
        if (input.Configuration is null || input.Configuration.Longitudinal is null)
        {
            failureReason = "Longitudinal configuration is required.";
            return false;
        }

        var longitudinal = input.Configuration.Longitudinal;
        directionMaximum = input.DirectionMaximumSpeedMetersPerSecond;
        maximumAcceleration = longitudinal.MaximumAccelerationMetersPerSecondSquared;
        maximumDeceleration = longitudinal.MaximumDecelerationMetersPerSecondSquared;
        maximumJerk = longitudinal.MaximumJerkMetersPerSecondCubed;
        maximumLateralAcceleration = longitudinal.MaximumLateralAccelerationMetersPerSecondSquared;
        maximumCurvatureRate = longitudinal.MaximumCurvatureRatePerMeterPerSecond;
        if (!IsPositiveFinite(directionMaximum) || !IsPositiveFinite(maximumAcceleration) ||
            !IsPositiveFinite(maximumDeceleration) || !IsPositiveFinite(maximumJerk) ||
            !IsPositiveFinite(maximumLateralAcceleration) || !IsPositiveFinite(maximumCurvatureRate))
        {
            failureReason = "Longitudinal limits must be positive and finite.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// For 64 speeds from 0 up to 63/64 of the direction maximum, finds the station from which a
    /// stop starting at zero acceleration ends exactly at the boundary. Stations may fall before
    /// the path start, and the merge loop skips those. Sorting lets the caller walk them in order
    /// with a single cursor.
    /// </summary>
    private static IReadOnlyList<double> CreateJerkLimitedStoppingStations(
        double stopBoundaryPathS,
        double directionMaximum,
        double maximumDeceleration,
        double maximumJerk)
    {
        const int sampleCount = 64;
        var result = new List<double>(sampleCount);
        for (int index = 0; index < sampleCount; index++)
        {
            double speed = directionMaximum * index / sampleCount;
            double distance;
            if (!JerkLimitedStoppingMath.TryCalculateStoppingDistance(speed, 0.0,
                    maximumDeceleration, maximumJerk, out distance))
            {
                // Unlike most failures in this class, this is thrown rather than returned as a
                // status.
                throw new ArgumentException(
                    "The configured jerk-limited stop envelope cannot be sampled.");
            }

            result.Add(stopBoundaryPathS - distance);
        }

        result.Sort();
        return result;
    }

    private static void AddLimitSample(double samplePathS, double curvature,
        double curvatureRateLimit, bool hasStopBoundary, double stopBoundaryPathS,
        double directionMaximum, double maximumDeceleration, double maximumJerk,
        double maximumLateralAcceleration, double maximumCurvatureRate,
        IList<double> pathS, IList<double> maximum, IList<double> lateral,
        IList<double> hardMaximum, IList<double> curvatureRate, IList<double> stopping)
    {
        // Because the boundary is the last point's PathS, only the final sample can be inside the
        // terminal envelope.
        bool inTerminalEnvelope = hasStopBoundary && samplePathS >= stopBoundaryPathS;
        // Speed at which lateral acceleration v²·|κ| reaches its limit, e.g. 1.0 m/s² at κ = 0.25
        // /m gives sqrt(4) = 2 m/s.
        double lateralLimit = Math.Sqrt(maximumLateralAcceleration /
            Math.Max(Math.Abs(curvature), CurvatureEpsilon));
        // Highest speed from which a jerk-limited stop still ends by the boundary, given the
        // remaining distance, which is floored at zero.
        double maximalStopOnly = hasStopBoundary
            ? JerkLimitedStoppingMath.MaximumInitialSpeedForDistance(
                Math.Max(0.0, stopBoundaryPathS - samplePathS),
                0.0, maximumDeceleration, maximumJerk, directionMaximum)
            : directionMaximum;
        // ClampFinite throws on a NaN or negative limit, otherwise caps it at the direction
        // maximum.
        double lateralSpeed = ClampFinite(lateralLimit, directionMaximum);
        double curvatureRateSpeed = ClampFinite(curvatureRateLimit, directionMaximum);
        double stoppingSpeed = inTerminalEnvelope ? 0.0 : ClampFinite(maximalStopOnly, directionMaximum);
        // The hard maximum leaves out the stopping limit, so it describes only what the path shape
        // allows.
        double hard = Math.Min(directionMaximum, Math.Min(lateralSpeed, curvatureRateSpeed));
        pathS.Add(samplePathS);
        lateral.Add(lateralSpeed);
        curvatureRate.Add(curvatureRateSpeed);
        stopping.Add(stoppingSpeed);
        hardMaximum.Add(hard);
        // The maximum also includes the stopping limit; BuildCore later lowers it further with
        // braked and external limits.
        maximum.Add(inTerminalEnvelope ? 0.0 : Math.Min(hard, stoppingSpeed));
    }

    /// <summary>
    /// Exposes the private profile builder unchanged.
    /// </summary>
    internal static bool TryBuildCurvatureGradientProfileForTesting(
        LateralPath path,
        double minimumIntervalMeters,
        out SpatialCurvatureGradientProfile profile,
        out string failureReason)
    {
        return TryBuildCurvatureGradientProfile(path, minimumIntervalMeters,
            out profile, out failureReason);
    }

    private static bool TryBuildCurvatureGradientProfile(
        LateralPath path,
        double minimumIntervalMeters,
        out SpatialCurvatureGradientProfile profile,
        out string failureReason)
    {
        profile = null!;
        failureReason = string.Empty;
        // Copies stations and vehicle curvatures into plain arrays for the profile builder, which
        // sets the failure reason if it rejects them.
        if (path is null || path.Points is null)
        {
            failureReason = "Spatial curvature-gradient inputs are invalid.";
            return false;
        }

        var stations = new double[path.Points.Count];
        var curvatures = new double[path.Points.Count];
        for (int index = 0; index < path.Points.Count; index++)
        {
            stations[index] = path.Points[index].PathS;
            curvatures[index] = path.Points[index].VehicleCurvature;
        }

        return SpatialCurvatureGradientProfileBuilder.TryBuild(stations, curvatures,
            minimumIntervalMeters, out profile, out failureReason);
    }

    /// <summary>
    /// The profile's intervals are looked up by the path segment index.
    /// </summary>
    private static double CalculateCurvatureRateLimit(SpatialCurvatureGradientProfile profile,
        int segmentIndex, double samplePathS, double maximumCurvatureRate,
        double directionMaximum)
    {
        SpatialCurvatureGradientInterval interval = profile.Intervals[segmentIndex];
        double limit = LimitFor(interval, maximumCurvatureRate, directionMaximum);
        // A sample at the end of an interval also takes the next interval's limit, so the shared
        // boundary station satisfies both neighbours.
        if (segmentIndex + 1 < profile.Intervals.Count &&
            samplePathS >= interval.EndStation - StationMergeToleranceMeters)
        {
            double nextLimit = LimitFor(profile.Intervals[segmentIndex + 1],
                maximumCurvatureRate, directionMaximum);
            return Math.Min(limit, nextLimit);
        }

        return limit;
    }

    /// <summary>
    /// Speed at which v·|dκ/ds| reaches the curvature-rate limit, e.g. 0.1 /m/s over a gradient of
    /// 0.05 /m² gives 2 m/s, then capped at the direction maximum.
    /// </summary>
    private static double LimitFor(SpatialCurvatureGradientInterval interval,
        double maximumCurvatureRate, double directionMaximum)
    {
        return ClampFinite(maximumCurvatureRate /
            Math.Max(Math.Abs(interval.GradientPerSquareMeter), CurvatureEpsilon),
            directionMaximum);
    }

    /// <summary>
    /// Backward pass: each station is capped at the speed from which braking at maximum
    /// deceleration reaches the next station's limit, v = sqrt(v_next² + 2·a·d). Example: v_next =
    /// 1, a = 0.5, d = 3 gives sqrt(4) = 2. Because the pass runs backward, a low limit lowers
    /// every earlier station it can reach.
    /// </summary>
    private static void ApplyDecelerationPrebraking(IReadOnlyList<double> pathS,
        IList<double> maximum, double maximumDeceleration)
    {
        for (int index = maximum.Count - 2; index >= 0; index--)
        {
            double length = pathS[index + 1] - pathS[index];
            double prebraked = Math.Sqrt(maximum[index + 1] * maximum[index + 1] +
                2.0 * maximumDeceleration * length);
            maximum[index] = Math.Min(maximum[index], prebraked);
        }
    }

    private static double Interpolate(double lower, double upper, double fraction)
        => lower + (upper - lower) * fraction;

    /// <summary>
    /// Throws instead of clamping a NaN or negative value, so a bad limit aborts the build.
    /// </summary>
    private static double ClampFinite(double value, double maximum)
    {
        if (!IsFinite(value) || value < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        return Math.Min(maximum, value);
    }

    private static bool IsPositiveFinite(double value)
        => IsFinite(value) && value > 0.0;

    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
