/*
 * Holds a path's speed envelope as parallel per-station arrays and answers "how fast may the robot
 * go at this PathS" by linear interpolation between stations. Construction validates and copies
 * every input: stations must be finite and strictly increasing, each limit array must match the
 * station count, and every speed must be finite and nonnegative. The short constructors chain into
 * the full one, either deriving the hard maximum or passing nulls for the optional task reference
 * and additional limits. Every per-station query goes through one shared interpolation routine,
 * which rejects queries outside the station range apart from a tiny tolerance.
 */
using System.Collections.ObjectModel;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class PathSpeedLimit
{
    /// <summary>
    /// Slack allowed past either end of the station range, so a query that misses the first or last
    /// station by rounding gets the end value instead of an exception.
    /// </summary>
    internal const double StationDomainToleranceMeters = 1e-12;

    /// <summary>
    /// Derives the hard maximum per station as the smallest of the direction maximum, the lateral
    /// limit and the curvature-rate limit, e.g. 1.5, 2.0 and 0.8 give 0.8. A count mismatch between
    /// the two lists throws before the main constructor validates anything.
    /// </summary>
    internal PathSpeedLimit(
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> maximumSpeed,
        IReadOnlyList<double> lateralAccelerationLimit,
        IReadOnlyList<double> curvatureRateLimit,
        IReadOnlyList<double> stoppingLimit,
        double directionMaximumSpeedMetersPerSecond,
        bool hasStopBoundary)
        : this(pathS, maximumSpeed, lateralAccelerationLimit, curvatureRateLimit, stoppingLimit,
            CreateHardMaximum(lateralAccelerationLimit, curvatureRateLimit, directionMaximumSpeedMetersPerSecond),
            directionMaximumSpeedMetersPerSecond, hasStopBoundary)
    {
    }

    /// <summary>
    /// Same as the full constructor, with no task reference and no additional limits.
    /// </summary>
    internal PathSpeedLimit(
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> maximumSpeed,
        IReadOnlyList<double> lateralAccelerationLimit,
        IReadOnlyList<double> curvatureRateLimit,
        IReadOnlyList<double> stoppingLimit,
        IReadOnlyList<double> hardMaximumSpeed,
        double directionMaximumSpeedMetersPerSecond,
        bool hasStopBoundary)
        : this(pathS, maximumSpeed, lateralAccelerationLimit, curvatureRateLimit, stoppingLimit,
            hardMaximumSpeed, directionMaximumSpeedMetersPerSecond, hasStopBoundary, null)
    {
    }

    internal PathSpeedLimit(
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> maximumSpeed,
        IReadOnlyList<double> lateralAccelerationLimit,
        IReadOnlyList<double> curvatureRateLimit,
        IReadOnlyList<double> stoppingLimit,
        IReadOnlyList<double> hardMaximumSpeed,
        double directionMaximumSpeedMetersPerSecond,
        bool hasStopBoundary,
        TrustedReferencePath? taskReference)
        : this(pathS, maximumSpeed, lateralAccelerationLimit, curvatureRateLimit, stoppingLimit,
            hardMaximumSpeed, directionMaximumSpeedMetersPerSecond, hasStopBoundary, taskReference, null)
    {
    }

    /// <summary>
    /// Each array is copied and checked against the station count in turn, so the first bad
    /// argument decides which exception is thrown.
    /// </summary>
    internal PathSpeedLimit(
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> maximumSpeed,
        IReadOnlyList<double> lateralAccelerationLimit,
        IReadOnlyList<double> curvatureRateLimit,
        IReadOnlyList<double> stoppingLimit,
        IReadOnlyList<double> hardMaximumSpeed,
        double directionMaximumSpeedMetersPerSecond,
        bool hasStopBoundary,
        TrustedReferencePath? taskReference,
        IReadOnlyList<double>? additionalSpeedLimits)
    {
        PathS = CopyStrictStations(pathS, nameof(pathS));
        MaximumSpeedMetersPerSecond = CopyFiniteNonnegative(maximumSpeed, PathS.Count, nameof(maximumSpeed));
        HardMaximumSpeedMetersPerSecond = CopyFiniteNonnegative(hardMaximumSpeed, PathS.Count, nameof(hardMaximumSpeed));
        LateralAccelerationSpeedLimitsMetersPerSecond = CopyFiniteNonnegative(lateralAccelerationLimit, PathS.Count, nameof(lateralAccelerationLimit));
        CurvatureRateSpeedLimitsMetersPerSecond = CopyFiniteNonnegative(curvatureRateLimit, PathS.Count, nameof(curvatureRateLimit));
        StoppingSpeedLimitsMetersPerSecond = CopyFiniteNonnegative(stoppingLimit, PathS.Count, nameof(stoppingLimit));
        // Zero is rejected here, although individual limit values of zero are allowed.
        if (!IsFinite(directionMaximumSpeedMetersPerSecond) || directionMaximumSpeedMetersPerSecond <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(directionMaximumSpeedMetersPerSecond));
        }

        // With a stop boundary, both the combined maximum and the stopping limit must be exactly
        // zero at the last station, not merely close to it.
        if (hasStopBoundary &&
            (MaximumSpeedMetersPerSecond[^1] != 0.0 || StoppingSpeedLimitsMetersPerSecond[^1] != 0.0))
        {
            throw new ArgumentException("A real stop boundary must have an exact zero speed limit.");
        }

        DirectionMaximumSpeedMetersPerSecond = directionMaximumSpeedMetersPerSecond;
        HasStopBoundary = hasStopBoundary;
        TaskReference = taskReference;
        // Optional; when given it goes through the same count and range checks as the other
        // limits.
        AdditionalSpeedLimits = additionalSpeedLimits is null
            ? null
            : CopyFiniteNonnegative(additionalSpeedLimits, PathS.Count, nameof(additionalSpeedLimits));
    }

    internal TrustedReferencePath? TaskReference { get; }
    internal IReadOnlyList<double>? AdditionalSpeedLimits { get; }
    /// <summary>
    /// Interpolates the optional additional limits, so it can be used only when
    /// AdditionalSpeedLimits was supplied.
    /// </summary>
    internal double AdditionalMaximumSpeedAt(double pathS)
        => Interpolate(AdditionalSpeedLimits!, pathS);

    public IReadOnlyList<double> PathS { get; }
    public IReadOnlyList<double> MaximumSpeedMetersPerSecond { get; }
    public IReadOnlyList<double> HardMaximumSpeedMetersPerSecond { get; }
    public IReadOnlyList<double> LateralAccelerationSpeedLimitsMetersPerSecond { get; }
    public IReadOnlyList<double> CurvatureRateSpeedLimitsMetersPerSecond { get; }
    public IReadOnlyList<double> StoppingSpeedLimitsMetersPerSecond { get; }
    public double DirectionMaximumSpeedMetersPerSecond { get; }
    public bool HasStopBoundary { get; }
    /// <summary>
    /// PathS always has at least two strictly increasing stations, so the last entry is the largest
    /// station.
    /// </summary>
    public double PathUpperBoundS => PathS[^1];
    public double TerminalPathS => PathUpperBoundS;

    public double MaximumSpeedAt(double pathS)
        => Interpolate(MaximumSpeedMetersPerSecond, pathS);

    public double HardMaximumSpeedAt(double pathS)
        => Interpolate(HardMaximumSpeedMetersPerSecond, pathS);

    public double LateralAccelerationLimitAt(double pathS)
        => Interpolate(LateralAccelerationSpeedLimitsMetersPerSecond, pathS);

    public double CurvatureRateLimitAt(double pathS)
        => Interpolate(CurvatureRateSpeedLimitsMetersPerSecond, pathS);

    public double StoppingLimitAt(double pathS)
        => Interpolate(StoppingSpeedLimitsMetersPerSecond, pathS);

    /// <summary>
    /// Linear interpolation that returns the end values unchanged when pathS hits a station
    /// exactly, so an exact zero at a stop boundary is not disturbed by rounding. Example: stations
    /// 0 and 4 with values 2 and 6, queried at 1, give fraction 0.25 and value 2 + 4 × 0.25 = 3.
    /// </summary>
    internal static double InterpolateSegment(
        double leftPathS,
        double rightPathS,
        double leftValue,
        double rightValue,
        double pathS)
    {
        if (pathS == leftPathS)
        {
            return leftValue;
        }

        if (pathS == rightPathS)
        {
            return rightValue;
        }

        double fraction = (pathS - leftPathS) / (rightPathS - leftPathS);
        return leftValue + (rightValue - leftValue) * fraction;
    }

    internal static bool IsWithinStationDomain(
        double pathS,
        double minimumPathS,
        double maximumPathS)
    {
        // Non-finite inputs or reversed bounds give false rather than an exception.
        return IsFinite(pathS)
            && IsFinite(minimumPathS)
            && IsFinite(maximumPathS)
            && minimumPathS <= maximumPathS
            && pathS >= minimumPathS - StationDomainToleranceMeters
            && pathS <= maximumPathS + StationDomainToleranceMeters;
    }

    /// <summary>
    /// Range check first; values within tolerance of either end clamp to that end; otherwise a
    /// linear scan finds the first station at or above pathS and interpolates over the segment
    /// ending there.
    /// </summary>
    private double Interpolate(IReadOnlyList<double> values, double pathS)
    {
        if (!IsWithinStationDomain(pathS, PathS[0], PathUpperBoundS))
        {
            throw new ArgumentOutOfRangeException(nameof(pathS));
        }

        if (pathS <= PathS[0])
        {
            return values[0];
        }

        if (pathS >= PathUpperBoundS)
        {
            return values[^1];
        }

        for (int index = 1; index < PathS.Count; index++)
        {
            if (pathS <= PathS[index])
            {
                return InterpolateSegment(PathS[index - 1], PathS[index],
                    values[index - 1], values[index], pathS);
            }
        }

        // Reached only if no station is at or above pathS, which the upper-bound check above
        // already handles.
        return values[^1];
    }

    /// <summary>
    /// Starting previous at negative infinity lets any finite first station pass, while equal
    /// neighbours fail the strict comparison. The result is a new read-only list, so later changes
    /// to the source do not reach this object.
    /// </summary>
    private static IReadOnlyList<double> CopyStrictStations(
        IReadOnlyList<double> source,
        string parameterName)
    {
        if (source is null || source.Count < 2)
        {
            throw new ArgumentException("At least two PathS stations are required.", parameterName);
        }

        var result = new List<double>(source.Count);
        double previous = double.NegativeInfinity;
        for (int index = 0; index < source.Count; index++)
        {
            if (!IsFinite(source[index]) || source[index] <= previous)
            {
                throw new ArgumentException(
                    "PathS stations must be finite and strictly increasing.", parameterName);
            }

            result.Add(source[index]);
            previous = source[index];
        }

        return new ReadOnlyCollection<double>(result);
    }

    /// <summary>
    /// Zero is accepted, so a station may forbid motion entirely; negative, NaN and infinite values
    /// throw.
    /// </summary>
    private static IReadOnlyList<double> CopyFiniteNonnegative(
        IReadOnlyList<double> source,
        int expectedCount,
        string parameterName)
    {
        if (source is null || source.Count != expectedCount)
        {
            throw new ArgumentException("Speed limit count must match PathS stations.", parameterName);
        }

        var result = new List<double>(source.Count);
        for (int index = 0; index < source.Count; index++)
        {
            if (!IsFinite(source[index]) || source[index] < 0.0)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }

            result.Add(source[index]);
        }

        return new ReadOnlyCollection<double>(result);
    }

    /// <summary>
    /// Values are not range-checked here; the full constructor checks the result like the other
    /// arrays.
    /// </summary>
    private static IReadOnlyList<double> CreateHardMaximum(
        IReadOnlyList<double> lateralAccelerationLimit,
        IReadOnlyList<double> curvatureRateLimit,
        double directionMaximumSpeedMetersPerSecond)
    {
        if (lateralAccelerationLimit is null || curvatureRateLimit is null ||
            lateralAccelerationLimit.Count != curvatureRateLimit.Count)
        {
            throw new ArgumentException("Hard speed limit counts must match.");
        }

        double[] result = new double[lateralAccelerationLimit.Count];
        for (int index = 0; index < result.Length; index++)
        {
            result[index] = Math.Min(directionMaximumSpeedMetersPerSecond,
                Math.Min(lateralAccelerationLimit[index], curvatureRateLimit[index]));
        }

        return result;
    }

    /// <summary>
    /// False for NaN and both infinities.
    /// </summary>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
