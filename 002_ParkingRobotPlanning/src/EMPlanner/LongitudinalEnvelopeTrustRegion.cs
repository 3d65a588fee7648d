/*
 * Holds, for each anchor knot, a station interval from MinimumPathS to MaximumPathS, the affine
 * speed lines that apply there in the form speed = slope * s + intercept, the envelope segment the
 * knot was assigned to, and the scale the intervals were built at. Both internal constructors pass
 * through one private constructor. The five-list form reuses its single line as both the hard and
 * the stopping line, gives zero allowances, and leaves HasCertifiedStoppingEnvelope false. The
 * seven-list form takes separate lines and sets it true. Every list is copied into a read-only
 * collection, so later writes to the caller's arrays do not reach the region.
 */
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Immutable envelope interval for each fixed longitudinal anchor knot.  Same-segment
/// knots share one affine speed line so no interpolation breakpoint is introduced.
/// </summary>
internal sealed class LongitudinalEnvelopeTrustRegion
{
    /// <summary>
    /// Uncertified form. The `?? 0` keeps a null speedSlope from failing while the arguments are
    /// evaluated, so the private constructor can report it as an ArgumentNullException for
    /// hardSpeedSlope.
    /// </summary>
    internal LongitudinalEnvelopeTrustRegion(
        IReadOnlyList<double> minimumPathS,
        IReadOnlyList<double> maximumPathS,
        IReadOnlyList<double> speedSlope,
        IReadOnlyList<double> speedIntercept,
        IReadOnlyList<int> envelopeSegmentIndex,
        double scale)
        : this(
            minimumPathS,
            maximumPathS,
            speedSlope,
            speedIntercept,
            speedSlope,
            speedIntercept,
            new double[speedSlope?.Count ?? 0],
            envelopeSegmentIndex,
            scale,
            hasCertifiedStoppingEnvelope: false)
    {
    }

    /// <summary>
    /// Certified form: the hard and stopping lines are supplied separately, with a per-knot
    /// stopping allowance in metres per second.
    /// </summary>
    internal LongitudinalEnvelopeTrustRegion(
        IReadOnlyList<double> minimumPathS,
        IReadOnlyList<double> maximumPathS,
        IReadOnlyList<double> hardSpeedSlope,
        IReadOnlyList<double> hardSpeedIntercept,
        IReadOnlyList<double> stoppingSpeedSlope,
        IReadOnlyList<double> stoppingSpeedIntercept,
        IReadOnlyList<double> stoppingAllowanceMetersPerSecond,
        IReadOnlyList<int> envelopeSegmentIndex,
        double scale)
        : this(
            minimumPathS,
            maximumPathS,
            hardSpeedSlope,
            hardSpeedIntercept,
            stoppingSpeedSlope,
            stoppingSpeedIntercept,
            stoppingAllowanceMetersPerSecond,
            envelopeSegmentIndex,
            scale,
            hasCertifiedStoppingEnvelope: true)
    {
    }

    /// <summary>
    /// Copies each list in turn. Only null is rejected; list lengths are not checked against each
    /// other.
    /// </summary>
    private LongitudinalEnvelopeTrustRegion(
        IReadOnlyList<double> minimumPathS,
        IReadOnlyList<double> maximumPathS,
        IReadOnlyList<double> hardSpeedSlope,
        IReadOnlyList<double> hardSpeedIntercept,
        IReadOnlyList<double> stoppingSpeedSlope,
        IReadOnlyList<double> stoppingSpeedIntercept,
        IReadOnlyList<double> stoppingAllowanceMetersPerSecond,
        IReadOnlyList<int> envelopeSegmentIndex,
        double scale,
        bool hasCertifiedStoppingEnvelope)
    {
        // Copy throws ArgumentNullException with the given parameter name, so the first null list
        // in this order is the one reported.
        MinimumPathS = Copy(minimumPathS, nameof(minimumPathS));
        MaximumPathS = Copy(maximumPathS, nameof(maximumPathS));
        // SpeedSlope and HardSpeedSlope are filled from the same source but as separate
        // collections, so their contents match.
        SpeedSlope = Copy(hardSpeedSlope, nameof(hardSpeedSlope));
        SpeedIntercept = Copy(hardSpeedIntercept, nameof(hardSpeedIntercept));
        HardSpeedSlope = Copy(hardSpeedSlope, nameof(hardSpeedSlope));
        HardSpeedIntercept = Copy(hardSpeedIntercept, nameof(hardSpeedIntercept));
        StoppingSpeedSlope = Copy(stoppingSpeedSlope, nameof(stoppingSpeedSlope));
        StoppingSpeedIntercept = Copy(stoppingSpeedIntercept, nameof(stoppingSpeedIntercept));
        StoppingAllowanceMetersPerSecond = Copy(
            stoppingAllowanceMetersPerSecond,
            nameof(stoppingAllowanceMetersPerSecond));
        EnvelopeSegmentIndex = Copy(envelopeSegmentIndex, nameof(envelopeSegmentIndex));
        Scale = scale;
        HasCertifiedStoppingEnvelope = hasCertifiedStoppingEnvelope;
    }

    /// <summary>
    /// Held knots have equal minimum and maximum, giving zero width; CanShrinkTo skips such knots.
    /// </summary>
    internal IReadOnlyList<double> MinimumPathS { get; }

    internal IReadOnlyList<double> MaximumPathS { get; }

    // Compatibility names: both expose the same hard line as HardSpeedSlope and
    // HardSpeedIntercept.
    internal IReadOnlyList<double> SpeedSlope { get; }

    internal IReadOnlyList<double> SpeedIntercept { get; }

    internal IReadOnlyList<double> HardSpeedSlope { get; }

    internal IReadOnlyList<double> HardSpeedIntercept { get; }

    internal IReadOnlyList<double> StoppingSpeedSlope { get; }

    internal IReadOnlyList<double> StoppingSpeedIntercept { get; }

    /// <summary>
    /// Per-knot stopping allowance; every entry is zero in the uncertified form.
    /// </summary>
    internal IReadOnlyList<double> StoppingAllowanceMetersPerSecond { get; }

    internal IReadOnlyList<int> EnvelopeSegmentIndex { get; }

    /// <summary>
    /// Fraction of the available run distance that the intervals were built from; CanShrinkTo
    /// accepts only a strictly smaller positive value.
    /// </summary>
    internal double Scale { get; }

    internal bool HasCertifiedStoppingEnvelope { get; }

    /// <summary>
    /// Predicts each interval's width at nextScale by scaling its current width by nextScale /
    /// Scale, without building a new region. Example: width 0.4 m at scale 0.5, next scale 0.25,
    /// ratio 0.5, predicted width 0.2 m, which fails when the minimum is 0.25 m.
    /// </summary>
    internal bool CanShrinkTo(
        double nextScale,
        double minimumActiveWidthMeters,
        out string failureReason)
    {
        failureReason = string.Empty;
        // The explicit finiteness check is needed because comparisons with NaN are false and would
        // otherwise pass these bounds. A nextScale equal to the current Scale is rejected.
        if (!IsFinite(nextScale) || nextScale <= 0.0 || nextScale >= Scale)
        {
            failureReason = "Next trust-region scale must be finite, positive, and smaller than the current scale.";
            return false;
        }

        if (!IsFinite(minimumActiveWidthMeters) || minimumActiveWidthMeters <= 0.0)
        {
            failureReason = "Minimum active width must be finite and positive.";
            return false;
        }

        // Because of the checks above, the ratio lies strictly between 0 and 1.
        var ratio = nextScale / Scale;
        for (var index = 0; index < MinimumPathS.Count; index++)
        {
            var width = MaximumPathS[index] - MinimumPathS[index];
            // Only knots with positive width are checked, so held zero-width knots can never block
            // a shrink.
            if (width > 0.0 && width * ratio < minimumActiveWidthMeters)
            {
                failureReason =
                    $"The next trust-region scale would fall below the minimum width at knot {index}.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Null-checked element-by-element copy wrapped in a read-only view.
    /// </summary>
    private static IReadOnlyList<double> Copy(IReadOnlyList<double> source, string parameterName)
    {
        if (source is null)
        {
            throw new ArgumentNullException(parameterName);
        }

        var copied = new List<double>(source.Count);
        for (var index = 0; index < source.Count; index++)
        {
            copied.Add(source[index]);
        }

        return new ReadOnlyCollection<double>(copied);
    }

    /// <summary>
    /// Integer overload of the same copy, used for segment indices.
    /// </summary>
    private static IReadOnlyList<int> Copy(IReadOnlyList<int> source, string parameterName)
    {
        if (source is null)
        {
            throw new ArgumentNullException(parameterName);
        }

        var copied = new List<int>(source.Count);
        for (var index = 0; index < source.Count; index++)
        {
            copied.Add(source[index]);
        }

        return new ReadOnlyCollection<int>(copied);
    }

    /// <summary>
    /// True for any value that is neither NaN nor an infinity.
    /// </summary>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
