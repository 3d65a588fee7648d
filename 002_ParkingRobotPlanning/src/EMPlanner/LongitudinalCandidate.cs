/*
 * Represents a longitudinal jerk profile on timed knots, together with the time accounting around
 * the longitudinal component. LongitudinalCandidate is built either from explicit lists, which are
 * validated and copied, or by Integrate, which propagates a start state through piecewise-constant
 * jerk; CreateKnotTimes supplies the knot schedule. Integrate uses the same cubic update that the
 * constraint builder writes as equality rows. LongitudinalComponentDeadline fixes a start and a
 * deadline timestamp from a grant and converts source ticks to TimeSpan, feeding snapshots and
 * phase offsets. LongitudinalTimingTickMath gives the one-source-tick tolerance for comparing an
 * accounted duration with an elapsed one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// One longitudinal profile on a knot schedule: progress S, speed U and acceleration A per knot and one
/// constant jerk J per interval. The constructor copies every list and rejects mismatched lengths,
/// non-finite values and knot times that do not start at 0 and strictly increase.
/// </summary>
public sealed class LongitudinalCandidate
{
    public LongitudinalCandidate(
        IReadOnlyList<double> knotTimes,
        IReadOnlyList<double> s,
        IReadOnlyList<double> u,
        IReadOnlyList<double> a,
        IReadOnlyList<double> j)
    {
        if (knotTimes is null || s is null || u is null || a is null || j is null)
        {
            throw new ArgumentNullException(knotTimes is null ? nameof(knotTimes) : nameof(s));
        }

        // With n knots there are n-1 intervals, so J holds one value fewer than the other lists;
        // at least two knots are needed to form one interval.
        if (knotTimes.Count < 2 || s.Count != knotTimes.Count || u.Count != knotTimes.Count ||
            a.Count != knotTimes.Count || j.Count != knotTimes.Count - 1)
        {
            throw new ArgumentException("Longitudinal candidate lists must match the knot count.");
        }

        // The comparison is exact: the first knot must be 0.0 itself, not merely close to it.
        if (knotTimes[0] != 0.0)
        {
            throw new ArgumentException("Longitudinal knot times must start at 0.", nameof(knotTimes));
        }

        for (var index = 1; index < knotTimes.Count; index++)
        {
            // The negated comparison also rejects NaN; knot 0 is already pinned to 0, so only the
            // later knots need the finiteness test here.
            if (!(knotTimes[index] > knotTimes[index - 1]) || !double.IsFinite(knotTimes[index]))
            {
                throw new ArgumentException("Longitudinal knot times must strictly increase.", nameof(knotTimes));
            }
        }

        // CopyFinite writes into fresh arrays, so later changes to the caller's lists do not reach
        // the candidate, and it throws on any NaN or infinity.
        KnotTimes = CopyFinite(knotTimes, nameof(knotTimes));
        S = CopyFinite(s, nameof(s));
        U = CopyFinite(u, nameof(u));
        A = CopyFinite(a, nameof(a));
        J = CopyFinite(j, nameof(j));
    }

    public IReadOnlyList<double> KnotTimes { get; }

    public IReadOnlyList<double> S { get; }

    public IReadOnlyList<double> U { get; }

    public IReadOnlyList<double> A { get; }

    public IReadOnlyList<double> J { get; }

    /// <summary>
    /// Integrates constant jerk exactly over each interval from the start state (s0, u0, a0).
    /// </summary>
    public static LongitudinalCandidate Integrate(
        IReadOnlyList<double> times,
        double s0,
        double u0,
        double a0,
        IReadOnlyList<double> jerks)
    {
        if (times is null || jerks is null || times.Count < 2 || jerks.Count != times.Count - 1)
        {
            throw new ArgumentException("Integration needs one jerk per knot interval.");
        }

        var s = new double[times.Count];
        var u = new double[times.Count];
        var a = new double[times.Count];
        s[0] = s0;
        u[0] = u0;
        a[0] = a0;
        // Each step is the exact expansion under constant jerk over duration d. Example: d = 0.5,
        // s = 0, u = 1, a = 0, j = 2 gives s = 0.5 + 2·0.125/6 ≈ 0.5417, u = 1 + 0.5·2·0.25 = 1.25
        // and a = 1.
        for (var index = 0; index < jerks.Count; index++)
        {
            var d = times[index + 1] - times[index];
            var j = jerks[index];
            s[index + 1] = s[index] + u[index] * d + 0.5 * a[index] * d * d + j * d * d * d / 6.0;
            u[index + 1] = u[index] + a[index] * d + 0.5 * j * d * d;
            a[index + 1] = a[index] + j * d;
        }

        // The constructor rechecks the knot times and rejects any non-finite result, such as an
        // overflow from very large jerks.
        return new LongitudinalCandidate(times, s, u, a, jerks);
    }

    /// <summary>
    /// Knots 0, step, 2·step, ... ending exactly at the horizon (the last interval may be shorter).
    /// </summary>
    public static IReadOnlyList<double> CreateKnotTimes(double horizonSeconds, double stepSeconds)
    {
        if (!double.IsFinite(horizonSeconds) || !double.IsFinite(stepSeconds) ||
            horizonSeconds <= 0.0 || stepSeconds <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(stepSeconds));
        }

        var times = new List<double> { 0.0 };
        // Subtracting 1e-9 stops a ratio that floating-point division pushes just above an integer
        // from adding a sliver interval. Example: horizon 1.0 and step 0.3 give ceil(3.33) = 4
        // intervals and knots 0, 0.3, 0.6, 0.9, 1.0; a horizon shorter than the step gives only 0
        // and the horizon.
        var intervals = (int)Math.Ceiling(horizonSeconds / stepSeconds - 1e-9);
        for (var index = 1; index < intervals; index++)
        {
            times.Add(index * stepSeconds);
        }

        // The horizon is appended as given rather than as intervals·step, so the last knot lands
        // exactly on it.
        times.Add(horizonSeconds);
        return times.ToArray();
    }

    private static double[] CopyFinite(IReadOnlyList<double> values, string name)
    {
        var copy = new double[values.Count];
        for (var index = 0; index < copy.Length; index++)
        {
            if (!double.IsFinite(values[index]))
            {
                throw new ArgumentException("Longitudinal candidate values must be finite.", name);
            }

            copy[index] = values[index];
        }

        return copy;
    }
}

/// <summary>
/// What the candidate validation saw about the hard and stopping speed envelopes.
/// </summary>
internal sealed class LongitudinalCandidateValidationObservation
{
    public LongitudinalCandidateValidationObservation(
        bool hardEnvelopePassed,
        double maximumHardEnvelopeExcessMetersPerSecond,
        double maximumStoppingEnvelopeExcessMetersPerSecond,
        double stoppingPublicationCapMetersPerSecond,
        bool stoppingCertificatePassed,
        string rejectionFamily)
    {
        HardEnvelopePassed = hardEnvelopePassed;
        MaximumHardEnvelopeExcessMetersPerSecond = maximumHardEnvelopeExcessMetersPerSecond;
        MaximumStoppingEnvelopeExcessMetersPerSecond = maximumStoppingEnvelopeExcessMetersPerSecond;
        StoppingPublicationCapMetersPerSecond = stoppingPublicationCapMetersPerSecond;
        StoppingCertificatePassed = stoppingCertificatePassed;
        RejectionFamily = rejectionFamily ?? string.Empty;
    }

    public bool HardEnvelopePassed { get; }
    public double MaximumHardEnvelopeExcessMetersPerSecond { get; }
    public double MaximumStoppingEnvelopeExcessMetersPerSecond { get; }
    public double StoppingPublicationCapMetersPerSecond { get; }
    public bool StoppingCertificatePassed { get; }
    public string RejectionFamily { get; }
}

/// <summary>
/// Time grant of the longitudinal component, measured on a monotonic timestamp source.
/// </summary>
internal sealed class LongitudinalComponentDeadline
{
    /// <summary>
    /// Every reading of the current time goes through this provider, so a caller-supplied source
    /// can replace the Stopwatch default.
    /// </summary>
    private readonly Func<long> _timestampProvider;

    public LongitudinalComponentDeadline(TimeSpan grant)
        : this(Stopwatch.GetTimestamp, Stopwatch.Frequency, grant)
    {
    }

    public LongitudinalComponentDeadline(Func<long> timestampProvider, long frequency, TimeSpan grant)
    {
        if (timestampProvider is null)
        {
            throw new ArgumentNullException(nameof(timestampProvider));
        }

        if (frequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frequency));
        }

        if (grant < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(grant));
        }

        _timestampProvider = timestampProvider;
        TimestampFrequency = frequency;
        ComponentGrantForObservation = grant;
        StartTimestamp = timestampProvider();
        // The grant is converted to source ticks, rounded up and added to the start; checked makes
        // an overflowing deadline throw instead of wrapping. Example: 0.5 s at 1000 ticks per
        // second puts the deadline 500 ticks after the start.
        DeadlineTimestamp = checked(StartTimestamp + (long)Math.Ceiling(grant.TotalSeconds * frequency));
    }

    public long StartTimestamp { get; }

    public long DeadlineTimestamp { get; }

    public long TimestampFrequency { get; }

    public TimeSpan ComponentGrantForObservation { get; }

    /// <summary>
    /// Because this uses &gt;=, a zero grant is already expired as soon as the source reads the
    /// start timestamp again.
    /// </summary>
    public bool IsExpired => Now() >= DeadlineTimestamp;

    public TimeSpan Remaining
    {
        get
        {
            // Zero or negative remaining ticks report TimeSpan.Zero, never a negative span.
            var left = DeadlineTimestamp - Now();
            return left <= 0 ? TimeSpan.Zero : ToTimeSpan(left);
        }
    }

    public long Now() => _timestampProvider();

    public TimeSpan ToComponentOffset(long timestamp) => ElapsedBetween(StartTimestamp, timestamp);

    public TimeSpan ElapsedBetween(long startTimestamp, long endTimestamp)
    {
        var ticks = endTimestamp - startTimestamp;
        return ticks <= 0 ? TimeSpan.Zero : ToTimeSpan(ticks);
    }

    public LongitudinalDeadlineSnapshot Capture()
    {
        // Elapsed and remaining both come from one reading of the source, so they describe the
        // same instant.
        var now = Now();
        var left = DeadlineTimestamp - now;
        return LongitudinalDeadlineSnapshot.FromDurations(
            ToComponentOffset(now),
            left <= 0 ? TimeSpan.Zero : ToTimeSpan(left));
    }

    private TimeSpan ToTimeSpan(long sourceTicks)
    {
        // Splitting the count into whole seconds and a remainder keeps the multiplication by
        // TicksPerSecond small, so large tick counts do not overflow. Example: frequency 3 and 7
        // source ticks give 2 s plus 1·10,000,000/3 = 3,333,333 TimeSpan ticks.
        long wholeSeconds = Math.DivRem(sourceTicks, TimestampFrequency, out long remainder);
        return TimeSpan.FromTicks(wholeSeconds * TimeSpan.TicksPerSecond +
                                  remainder * TimeSpan.TicksPerSecond / TimestampFrequency);
    }
}

internal readonly struct LongitudinalDeadlineSnapshot
{
    private LongitudinalDeadlineSnapshot(TimeSpan elapsed, TimeSpan remaining)
    {
        Elapsed = elapsed;
        Remaining = remaining;
    }

    public TimeSpan Elapsed { get; }

    public TimeSpan Remaining { get; }

    public bool IsExpired => Remaining <= TimeSpan.Zero;

    public static LongitudinalDeadlineSnapshot FromDurations(TimeSpan elapsed, TimeSpan remaining)
    {
        // Negative durations are clamped to zero, so IsExpired is true exactly when no time
        // remains.
        return new LongitudinalDeadlineSnapshot(
            elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed,
            remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining);
    }
}

/// <summary>
/// One timed phase of the longitudinal component, as offsets from the component start.
/// </summary>
internal sealed class LongitudinalComponentPhaseObservation
{
    public LongitudinalComponentPhaseObservation(
        string name,
        long ordinal,
        TimeSpan componentStartOffset,
        TimeSpan elapsed,
        TimeSpan componentEndOffset,
        string outcome,
        string scope,
        int visitCount)
    {
        // Null texts are stored as empty strings, here and in the validation observation.
        Name = name ?? string.Empty;
        Ordinal = ordinal;
        ComponentStartOffset = componentStartOffset;
        Elapsed = elapsed;
        ComponentEndOffset = componentEndOffset;
        Outcome = outcome ?? string.Empty;
        Scope = scope ?? string.Empty;
        VisitCount = visitCount;
    }

    public string Name { get; }
    public long Ordinal { get; }
    public TimeSpan ComponentStartOffset { get; }
    public TimeSpan Elapsed { get; }
    public TimeSpan ComponentEndOffset { get; }
    public string Outcome { get; }
    public string Scope { get; }
    public int VisitCount { get; }

    /// <summary>
    /// Returns a copy that differs only in Ordinal; the instance itself never changes.
    /// </summary>
    public LongitudinalComponentPhaseObservation WithOrdinal(long ordinal)
    {
        return new LongitudinalComponentPhaseObservation(
            Name, ordinal, ComponentStartOffset, Elapsed, ComponentEndOffset, Outcome, Scope, VisitCount);
    }
}

internal static class LongitudinalTimingTickMath
{
    /// <summary>
    /// TimeSpan ticks covered by one tick of a source running at the given frequency (rounded up).
    /// </summary>
    public static long AllowedTimeSpanTicks(long frequency)
    {
        if (frequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frequency));
        }

        // This is integer ceiling division: frequency 3 gives (10,000,000 + 2)/3 = 3,333,334
        // TimeSpan ticks, while frequency 1,000,000,000 gives 1.
        return Math.Max(1, (TimeSpan.TicksPerSecond + frequency - 1) / frequency);
    }

    public static bool ExceedsOneSourceTick(TimeSpan accounted, TimeSpan elapsed, long frequency)
    {
        // True when the accounted and elapsed durations differ, in either direction, by more than
        // one source tick's worth of TimeSpan ticks.
        return Math.Abs((accounted - elapsed).Ticks) > AllowedTimeSpanTicks(frequency);
    }
}
