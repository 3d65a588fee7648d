/*
 * Checks a cubic-jerk longitudinal profile (knots of S, U, A with a constant jerk J per interval)
 * in continuous time, using exact closed-form S, U and A rather than samples. TryValidate walks
 * each interval and rejects non-finite values, negative speed, backward progress and knots that
 * the cubic does not reach. The speed-envelope routines split each interval wherever its path
 * position crosses a PathS station, so each piece faces one affine speed-limit segment. They then
 * check the speed excess at the piece ends and at the interior roots of its derivative. The
 * validating routines stop at the first excess over tolerance, while the measuring routines keep
 * the largest excess overall and per segment. TryCreateStoppingEnvelopeCertificate builds a
 * certificate from those per-segment maxima.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Validates every cubic jerk segment in the continuous ST profile that will be published.
/// S, U, and A are evaluated from their exact closed-form integrals; sampled chords are not a proof.
/// </summary>
internal static class LongitudinalContinuousProfileValidator
{
    /// <summary>
    /// Absolute threshold used in several roles: near-zero jerk and derivative coefficients count
    /// as zero, critical times must lie this far inside an interval, it is the hard-envelope and
    /// default domain tolerance, and it is added to certificate caps to absorb rounding.
    /// </summary>
    private const double NumericTolerance = 1e-12;

    /// <summary>
    /// Applies one tolerance to position, speed and acceleration alike.
    /// </summary>
    public static bool TryValidate(
        LongitudinalCandidate candidate,
        double tolerance,
        out string failureReason)
    {
        return TryValidate(candidate, tolerance, tolerance, tolerance, out failureReason);
    }

    /// <summary>
    /// Returns false with a reason at the first failure. The checks run in interval order, and
    /// within each interval at its start, its interior speed stationary point, its end, and then
    /// the end-knot match.
    /// </summary>
    public static bool TryValidate(
        LongitudinalCandidate candidate,
        double positionTolerance,
        double speedTolerance,
        double accelerationTolerance,
        out string failureReason)
    {
        failureReason = string.Empty;
        if (candidate is null)
        {
            failureReason = "A longitudinal candidate is required.";
            return false;
        }
        if (!IsFinite(positionTolerance) || positionTolerance < 0.0
            || !IsFinite(speedTolerance) || speedTolerance < 0.0
            || !IsFinite(accelerationTolerance) || accelerationTolerance < 0.0)
        {
            failureReason = "Finite nonnegative continuous-profile tolerances are required.";
            return false;
        }

        // Highest S seen so far, seeded from the first knot. Each later point may fall below it by
        // at most positionTolerance.
        var previousHighWaterS = candidate.S[0];
        for (var i = 0; i < candidate.J.Count; i++)
        {
            // Interval i runs from KnotTimes[i] to KnotTimes[i + 1], and its start state is knot
            // i. The collections are indexed to J.Count + 1 entries.
            var duration = candidate.KnotTimes[i + 1] - candidate.KnotTimes[i];
            var s0 = candidate.S[i];
            var u0 = candidate.U[i];
            var a0 = candidate.A[i];
            var jerk = candidate.J[i];
            if (!TryValidateProgressPoint(
                    i, 0.0, s0, u0, a0, jerk,
                    positionTolerance, speedTolerance, ref previousHighWaterS, out failureReason))
            {
                return false;
            }

            // With near-zero jerk the acceleration is constant and the speed is linear, so its
            // minimum lies at an endpoint and no interior point is needed.
            if (Math.Abs(jerk) > NumericTolerance)
            {
                // Acceleration a0 + jerk*t is zero here, which is where the quadratic speed has
                // its only stationary point. Example: a0 = -2 and jerk = 4 give t = 0.5, and for
                // duration 1 that point is checked with speed u0 - 0.5. Together with the two
                // endpoints, this covers the speed minimum on the interval.
                var criticalTime = -a0 / jerk;
                if (criticalTime > NumericTolerance
                    && criticalTime < duration - NumericTolerance
                    && !TryValidateProgressPoint(
                        i, criticalTime, s0, u0, a0, jerk,
                        positionTolerance, speedTolerance, ref previousHighWaterS,
                        out failureReason))
                {
                    return false;
                }
            }

            if (!TryValidateProgressPoint(
                    i, duration, s0, u0, a0, jerk,
                    positionTolerance, speedTolerance, ref previousHighWaterS, out failureReason))
            {
                return false;
            }
            // Integrates the cubic to the interval end and compares it with the stored next knot.
            // This ties knot i + 1 to the motion that actually reaches it, so the next interval
            // starts from a state the profile really attains.
            Evaluate(s0, u0, a0, jerk, duration,
                out var endS, out var endU, out var endA);

            var sError = Math.Abs(endS - candidate.S[i + 1]);
            var uError = Math.Abs(endU - candidate.U[i + 1]);
            var aError = Math.Abs(endA - candidate.A[i + 1]);
            if (!IsFinite(sError) || !IsFinite(uError) || !IsFinite(aError)
                || sError > positionTolerance || uError > speedTolerance
                || aError > accelerationTolerance)
            {
                // The per-channel mismatches are appended to the standard message so each one can
                // be read against its own tolerance.
                var endpointDiagnostic = ";endpointMismatchS=" + Invariant(sError)
                    + ";endpointMismatchU=" + Invariant(uError)
                    + ";endpointMismatchA=" + Invariant(aError);
                failureReason = FormatFailure(
                    "endpoint-mismatch", i, duration, endS, endU, endA, jerk,
                    previousHighWaterS - endS, endpointDiagnostic);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Evaluates the cubic at one local time and applies the speed floor and the
    /// progress-regression rule. On success it raises the shared high-water mark through the ref
    /// argument, so calls must follow increasing time for the regression test to mean anything.
    /// </summary>
    private static bool TryValidateProgressPoint(
        int interval,
        double localTime,
        double initialS,
        double initialU,
        double initialA,
        double jerk,
        double positionTolerance,
        double speedTolerance,
        ref double highWater,
        out string failureReason)
    {
        Evaluate(initialS, initialU, initialA, jerk, localTime,
            out var progress, out var speed, out var acceleration);

        // Positive when this point lies behind the furthest position already reached. Example:
        // high water 5.0 and progress 4.9 give a regression of 0.1, which fails for
        // positionTolerance 0.05.
        var regression = highWater - progress;
        if (!IsFinite(progress) || !IsFinite(speed) || !IsFinite(acceleration)
            || speed < -speedTolerance || regression > positionTolerance)
        {
            // When several conditions hold at once, only one kind is reported: non-finite first,
            // then negative speed, then regression.
            var kind = !IsFinite(progress) || !IsFinite(speed) || !IsFinite(acceleration)
                ? "non-finite"
                : speed < -speedTolerance
                    ? "negative-speed"
                    : "PathS-regression";
            failureReason = FormatFailure(
                kind, interval, localTime, progress, speed, acceleration, jerk, regression,
                string.Empty);
            return false;
        }
        // The mark only rises. A dip within tolerance passes without lowering it, so later points
        // are still compared with the true maximum.
        if (progress > highWater)
        {
            highWater = progress;
        }
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks the composite MaximumSpeed envelope, exactly as TryValidateSpeedEnvelope does.
    /// </summary>
    public static bool TryValidateCurvatureRateEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double tolerance,
        out string failureReason)
    {
        return TryValidateSpeedEnvelope(candidate, speedLimit, tolerance, out failureReason);
    }

    public static bool TryValidateSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double tolerance,
        out string failureReason)
    {
        return TryValidateSpeedEnvelope(
            candidate, speedLimit, tolerance, out _, out failureReason);
    }

    /// <summary>
    /// Also reports the violating interval, position and excess, when one is finite.
    /// </summary>
    internal static bool TryValidateSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double tolerance,
        out LongitudinalSpeedEnvelopeViolation violation,
        out string failureReason)
    {
        return TryValidateSpeedEnvelopeCore(
            candidate, speedLimit, tolerance, false, null, out violation, out failureReason);
    }

    /// <summary>
    /// Checks the hard envelope with only NumericTolerance of allowance.
    /// </summary>
    public static bool TryValidateHardSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        out string failureReason)
    {
        return TryValidateSpeedEnvelopeCore(
            candidate, speedLimit, NumericTolerance, true, null, out _, out failureReason);
    }

    /// <summary>
    /// Hard-envelope check whose allowance is the given cap plus NumericTolerance.
    /// </summary>
    internal static bool TryValidateHardSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double maximumAllowedExcessMetersPerSecond,
        out string failureReason)
    {
        // A certificate cap is a declared bound, not a request for extra optimizer slack. The
        // small absolute tolerance added here absorbs closed-form floating point noise only.
        var effectiveLimit = IsFinite(maximumAllowedExcessMetersPerSecond)
            && maximumAllowedExcessMetersPerSecond >= 0.0
                ? maximumAllowedExcessMetersPerSecond + NumericTolerance
                : maximumAllowedExcessMetersPerSecond;
        // A NaN, infinite or negative cap is passed through unchanged, so the core's tolerance
        // check rejects it.
        return TryValidateSpeedEnvelopeCore(
            candidate, speedLimit, effectiveLimit, true, null,
            out _, out failureReason);
    }

    /// <summary>
    /// Independent publish-side hard-speed guard. Accepts a finite measured excess that does not
    /// exceed the finite nonnegative certificate cap beyond floating-point noise.
    /// </summary>
    internal static bool IsWithinHardSpeedPublicationCap(
        double measuredExcessMetersPerSecond,
        double maximumAllowedExcessMetersPerSecond)
    {
        // Example: with cap 0.05, a measured 0.05 + 5e-13 is accepted, while NaN for either
        // argument or a negative cap is rejected.
        return IsFinite(measuredExcessMetersPerSecond)
            && IsFinite(maximumAllowedExcessMetersPerSecond)
            && maximumAllowedExcessMetersPerSecond >= 0.0
            && measuredExcessMetersPerSecond
                <= maximumAllowedExcessMetersPerSecond + NumericTolerance;
    }

    /// <summary>
    /// Uses NumericTolerance as the domain tolerance and discards the observed maximum.
    /// </summary>
    internal static bool TryCreateStoppingEnvelopeCertificate(
        LongitudinalCandidate strictReference,
        PathSpeedLimit speedLimit,
        double maximumAllowedExcessMetersPerSecond,
        out LongitudinalStoppingEnvelopeCertificate certificate,
        out string failureReason)
    {
        return TryCreateStoppingEnvelopeCertificate(
            strictReference, speedLimit, maximumAllowedExcessMetersPerSecond,
            NumericTolerance, out certificate, out failureReason);
    }

    internal static bool TryCreateStoppingEnvelopeCertificate(
        LongitudinalCandidate strictReference,
        PathSpeedLimit speedLimit,
        double maximumAllowedExcessMetersPerSecond,
        double domainToleranceMeters,
        out LongitudinalStoppingEnvelopeCertificate certificate,
        out string failureReason)
    {
        return TryCreateStoppingEnvelopeCertificate(
            strictReference, speedLimit, maximumAllowedExcessMetersPerSecond,
            domainToleranceMeters, out certificate, out _, out failureReason);
    }

    /// <summary>
    /// Measures the largest excess over the hard envelope, and can be cancelled through
    /// shouldAbort.
    /// </summary>
    internal static bool TryMeasureHardSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        Func<bool>? shouldAbort,
        out double maximumExcessMetersPerSecond,
        out string failureReason)
    {
        return TryMeasureHardSpeedEnvelope(
            candidate, speedLimit, NumericTolerance, shouldAbort,
            out maximumExcessMetersPerSecond, out failureReason);
    }

    /// <summary>
    /// The null-conditional access passes a null list when speedLimit is null, and
    /// TryMeasureEnvelope rejects that.
    /// </summary>
    internal static bool TryMeasureCompositeSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        out double maximumExcessMetersPerSecond,
        out string failureReason)
    {
        return TryMeasureEnvelope(
            candidate, speedLimit, speedLimit?.MaximumSpeedMetersPerSecond,
            "composite MaximumSpeed", NumericTolerance, null,
            out maximumExcessMetersPerSecond, out _, out _, out _, out _,
            out failureReason);
    }

    /// <summary>
    /// domainToleranceMeters sets how far an interval may stray outside the path's S range or run
    /// backward before measurement is refused.
    /// </summary>
    internal static bool TryMeasureHardSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double domainToleranceMeters,
        Func<bool>? shouldAbort,
        out double maximumExcessMetersPerSecond,
        out string failureReason)
    {
        return TryMeasureEnvelope(
            candidate, speedLimit, speedLimit?.HardMaximumSpeedMetersPerSecond,
            "hard speed", domainToleranceMeters, shouldAbort,
            out maximumExcessMetersPerSecond, out _, out _, out _, out _,
            out failureReason);
    }

    internal static bool TryCreateStoppingEnvelopeCertificate(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double maximumAllowedExcessMetersPerSecond,
        out LongitudinalStoppingEnvelopeCertificate certificate,
        out double maximumObservedExcessMetersPerSecond,
        out string failureReason)
    {
        return TryCreateStoppingEnvelopeCertificate(
            candidate, speedLimit, maximumAllowedExcessMetersPerSecond,
            NumericTolerance, out certificate, out maximumObservedExcessMetersPerSecond,
            out failureReason);
    }

    /// <summary>
    /// Measures the profile against the stopping limits and issues a certificate only if the
    /// largest positive excess stays within the cap. The certificate holds the per-segment maxima.
    /// </summary>
    internal static bool TryCreateStoppingEnvelopeCertificate(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double maximumAllowedExcessMetersPerSecond,
        double domainToleranceMeters,
        out LongitudinalStoppingEnvelopeCertificate certificate,
        out double maximumObservedExcessMetersPerSecond,
        out string failureReason)
    {
        // The outputs are reset first, so on any failure the certificate is null and the observed
        // maximum is 0 unless measurement set it.
        certificate = null;
        maximumObservedExcessMetersPerSecond = 0.0;
        failureReason = string.Empty;
        if (candidate is null || speedLimit is null
            || !IsFinite(maximumAllowedExcessMetersPerSecond)
            || maximumAllowedExcessMetersPerSecond < 0.0)
        {
            failureReason = "A candidate, speed envelope, and finite nonnegative stopping certificate cap are required.";
            return false;
        }
        if (!TryMeasureEnvelope(
                candidate, speedLimit, speedLimit.StoppingSpeedLimitsMetersPerSecond,
                "stopping", domainToleranceMeters, null,
                out maximumObservedExcessMetersPerSecond, out var worstSegment,
                out var worstInterval, out var worstLocalTime, out var exactSegmentExtrema,
                out failureReason))
        {
            return false;
        }
        // Strict comparison with no added NumericTolerance. An observed excess equal to the cap is
        // accepted.
        if (maximumObservedExcessMetersPerSecond > maximumAllowedExcessMetersPerSecond)
        {
            failureReason = FormatStoppingCertificateFailure(
                worstSegment, worstInterval, worstLocalTime,
                maximumObservedExcessMetersPerSecond,
                maximumAllowedExcessMetersPerSecond,
                "continuous stopping excess exceeds its certificate cap");
            return false;
        }
        certificate = new LongitudinalStoppingEnvelopeCertificate(exactSegmentExtrema);
        return true;
    }

    internal static bool TryValidateSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double tolerance,
        Func<bool>? shouldAbort,
        out string failureReason)
    {
        return TryValidateSpeedEnvelopeCore(
            candidate, speedLimit, tolerance, false, shouldAbort,
            out _, out failureReason);
    }

    /// <summary>
    /// When stoppingTolerance is given, each piece is also checked against the stopping limits with
    /// that tolerance.
    /// </summary>
    internal static bool TryValidateSpeedEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double tolerance,
        Func<bool>? shouldAbort,
        out LongitudinalSpeedEnvelopeViolation violation,
        out string failureReason,
        double? stoppingTolerance = null)
    {
        return TryValidateSpeedEnvelopeCore(
            candidate, speedLimit, tolerance, false, shouldAbort,
            out violation, out failureReason, stoppingTolerance);
    }

    /// <summary>
    /// Walks each interval through the PathS segments it covers. On each piece it checks the
    /// selected envelope, and the stopping envelope when requested, at both piece ends and at
    /// interior excess extrema. Cancellation is polled before each interval and each piece.
    /// </summary>
    private static bool TryValidateSpeedEnvelopeCore(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        double tolerance,
        bool hardEnvelope,
        Func<bool>? shouldAbort,
        out LongitudinalSpeedEnvelopeViolation violation,
        out string failureReason,
        double? stoppingTolerance = null)
    {
        violation = default;
        failureReason = string.Empty;
        if (candidate is null || speedLimit is null || !IsFinite(tolerance) || tolerance < 0.0)
        {
            failureReason = "A candidate, speed envelope, and finite nonnegative tolerance are required.";
            return false;
        }

        var envelopeName = hardEnvelope ? "hard speed" : "composite MaximumSpeed";
        // hardEnvelope chooses between the hard and composite limit arrays. Both are indexed by
        // PathS station.
        IReadOnlyList<double> sampledEnvelope = hardEnvelope
            ? speedLimit.HardMaximumSpeedMetersPerSecond
            : speedLimit.MaximumSpeedMetersPerSecond;
        for (var interval = 0; interval < candidate.J.Count; interval++)
        {
            if (ShouldAbort(shouldAbort, out failureReason))
            {
                return false;
            }

            var duration = candidate.KnotTimes[interval + 1] - candidate.KnotTimes[interval];
            var s0 = candidate.S[interval];
            var u0 = candidate.U[interval];
            var a0 = candidate.A[interval];
            var jerk = candidate.J[interval];
            // A positive duration is required here, because piece splitting and bisection need a
            // non-empty time range.
            if (!IsFinite(duration) || duration <= 0.0)
            {
                failureReason = "Continuous ST " + envelopeName + " envelope received a non-positive interval duration.";
                return false;
            }

            // The interval's end position decides whether the motion reaches the next station
            // boundary at all.
            Evaluate(s0, u0, a0, jerk, duration, out var endS, out _, out _);
            // The first piece starts in the segment that holds the interval's start position.
            var segment = FindEnvelopeSegment(speedLimit, s0);
            var localTime = 0.0;
            while (true)
            {
                if (ShouldAbort(shouldAbort, out failureReason))
                {
                    return false;
                }

                var nextLocalTime = duration;
                var boundary = speedLimit.PathS[segment + 1];
                Evaluate(s0, u0, a0, jerk, localTime, out var currentS,
                    out _, out _);
                // The interval is split only when the segment is not the last one and the boundary
                // lies strictly between the current position and the interval end. Otherwise the
                // piece runs to the interval end.
                if (segment < speedLimit.PathS.Count - 2
                    && endS > boundary && boundary > currentS)
                {
                    if (!TryFindCrossingTime(
                        s0, u0, a0, jerk, boundary, localTime, duration,
                        shouldAbort, out nextLocalTime, out failureReason))
                    {
                        return false;
                    }
                }

                // Runs one pass for the main envelope, plus a second pass for the stopping limits
                // when a stopping tolerance is supplied.
                for (var envelopeIndex = 0;
                     envelopeIndex < (stoppingTolerance.HasValue ? 2 : 1);
                     envelopeIndex++)
                {
                    var isStopping = envelopeIndex == 1;
                    IReadOnlyList<double> allowedValues = isStopping
                        ? speedLimit.StoppingSpeedLimitsMetersPerSecond
                        : sampledEnvelope;
                    var currentTolerance = isStopping ? stoppingTolerance!.Value : tolerance;
                    var currentDescription = isStopping ? "stopping speed" : envelopeName;
                    // The piece's limit is the straight line between the two station values of the
                    // segment, which gives the constant slope that the extrema search relies on.
                    var affineSegment = new AffineEnvelopeSegment(
                        speedLimit.PathS[segment],
                        speedLimit.PathS[segment + 1],
                        allowedValues[segment],
                        allowedValues[segment + 1]);
                    // Checks the piece start, then the piece end, then any interior stationary
                    // points of the excess. The first one over tolerance rejects with its
                    // violation.
                    if (!TryValidateEnvelopePoint(
                            interval, localTime, s0, u0, a0, jerk, affineSegment,
                            currentTolerance, currentDescription, out violation,
                            out failureReason)
                        || !TryValidateEnvelopePoint(
                            interval, nextLocalTime, s0, u0, a0, jerk, affineSegment,
                            currentTolerance, currentDescription,
                            out violation, out failureReason)
                        || !TryValidateEnvelopeExtrema(
                            interval, localTime, nextLocalTime, s0, u0, a0, jerk,
                            affineSegment, currentTolerance, currentDescription,
                            out violation, out failureReason))
                    {
                        return false;
                    }
                }
                // The piece reached the interval end, so the next interval begins.
                if (nextLocalTime >= duration)
                {
                    break;
                }
                // Guards against a crossing time that does not move forward, which would otherwise
                // loop on the same piece.
                if (nextLocalTime <= localTime)
                {
                    failureReason = "Continuous ST composite MaximumSpeed envelope could not advance across a station.";
                    return false;
                }
                // The next piece starts at the crossing, in the following segment.
                localTime = nextLocalTime;
                segment++;
            }
        }
        return true;
    }

    /// <summary>
    /// Same piece walk as the validator, but nothing over the limit is rejected. It records the
    /// largest excess, where it occurred, and the largest excess within each PathS segment. It
    /// fails only on bad inputs, non-finite values, domain violations, a stalled walk or
    /// cancellation.
    /// </summary>
    private static bool TryMeasureEnvelope(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        IReadOnlyList<double> envelopeValues,
        string envelopeDescription,
        double domainToleranceMeters,
        Func<bool>? shouldAbort,
        out double maximumExcessMetersPerSecond,
        out int worstSegment,
        out int worstInterval,
        out double worstLocalTime,
        out double[] maximumExcessBySegment,
        out string failureReason)
    {
        // The running maximum starts at 0, so a profile that stays below the envelope everywhere
        // reports 0 rather than a negative margin.
        maximumExcessMetersPerSecond = 0.0;
        worstSegment = 0;
        worstInterval = 0;
        worstLocalTime = 0.0;
        maximumExcessBySegment = null;
        failureReason = string.Empty;
        if (candidate is null || speedLimit is null || envelopeValues is null
            || envelopeValues.Count != speedLimit.PathS.Count)
        {
            failureReason = "A candidate and finite speed envelope are required for continuous measurement.";
            return false;
        }
        // One entry per segment between consecutive stations, zero-initialized, which also keeps
        // per-segment values nonnegative.
        maximumExcessBySegment = new double[speedLimit.PathS.Count - 1];

        for (var interval = 0; interval < candidate.J.Count; interval++)
        {
            if (ShouldAbort(shouldAbort, out failureReason))
            {
                return false;
            }

            var duration = candidate.KnotTimes[interval + 1] - candidate.KnotTimes[interval];
            var s0 = candidate.S[interval];
            var u0 = candidate.U[interval];
            var a0 = candidate.A[interval];
            var jerk = candidate.J[interval];
            // Evaluating at time 0 gives s0 after the same arithmetic used for the end.
            Evaluate(s0, u0, a0, jerk, 0.0, out var startS, out _, out _);
            Evaluate(s0, u0, a0, jerk, duration, out var endS, out _, out _);
            if (!IsFinite(duration) || duration <= 0.0
                || !IsFinite(startS) || !IsFinite(endS))
            {
                // The segment in this message only locates the failure. The start position is
                // clamped to the path range before the lookup.
                failureReason = FormatEnvelopeMeasurementFailure(
                    envelopeDescription,
                    FindEnvelopeSegment(
                        speedLimit,
                        Math.Max(
                            speedLimit.PathS[0],
                            Math.Min(speedLimit.PathUpperBoundS, startS))),
                    interval, 0.0, double.NaN,
                    "candidate interval is outside the finite forward speed envelope");
                return false;
            }
            // Rejects intervals that leave the path range or run backward beyond the tolerance,
            // and returns clamped start and end positions for segment selection.
            if (!TryResolveEnvelopeDomain(
                    speedLimit, envelopeDescription, interval, startS, endS,
                    domainToleranceMeters, out var effectiveStartS,
                    out var effectiveEndS, out failureReason))
            {
                return false;
            }

            var segment = FindEnvelopeSegment(speedLimit, effectiveStartS);
            var localTime = 0.0;
            while (true)
            {
                if (ShouldAbort(shouldAbort, out failureReason))
                {
                    return false;
                }

                // Split at the PathS station crossing before evaluating the segment extrema,
                // so each piece is measured against a single affine envelope segment.
                var nextLocalTime = duration;
                Evaluate(s0, u0, a0, jerk, localTime, out var currentS,
                    out _, out _);
                var boundary = speedLimit.PathS[segment + 1];
                // The split test uses the clamped end, so motion just past the last station,
                // within tolerance, is not split again.
                if (segment < speedLimit.PathS.Count - 2
                    && effectiveEndS > boundary && boundary > currentS
                    && !TryFindCrossingTime(
                        s0, u0, a0, jerk, boundary, localTime, duration,
                        shouldAbort, out nextLocalTime, out failureReason))
                {
                    return false;
                }

                var affineSegment = new AffineEnvelopeSegment(
                    speedLimit.PathS[segment], speedLimit.PathS[segment + 1],
                    envelopeValues[segment], envelopeValues[segment + 1]);
                // The piece ends are recorded first and then the interior extrema, all into the
                // same running maxima and into this segment's slot.
                if (!TryRecordEnvelopePoint(
                        interval, segment, localTime, s0, u0, a0, jerk, affineSegment,
                        envelopeDescription, ref maximumExcessMetersPerSecond,
                        ref worstSegment, ref worstInterval, ref worstLocalTime,
                        ref maximumExcessBySegment[segment],
                        out failureReason)
                    || !TryRecordEnvelopePoint(
                        interval, segment, nextLocalTime, s0, u0, a0, jerk, affineSegment,
                        envelopeDescription, ref maximumExcessMetersPerSecond,
                        ref worstSegment, ref worstInterval, ref worstLocalTime,
                        ref maximumExcessBySegment[segment],
                        out failureReason)
                    || !TryRecordEnvelopeExtrema(
                        interval, segment, localTime, nextLocalTime, s0, u0, a0, jerk,
                        affineSegment, envelopeDescription, ref maximumExcessMetersPerSecond,
                        ref worstSegment, ref worstInterval, ref worstLocalTime,
                        ref maximumExcessBySegment[segment],
                        out failureReason))
                {
                    return false;
                }
                if (nextLocalTime >= duration)
                {
                    break;
                }
                if (nextLocalTime <= localTime)
                {
                    failureReason = FormatEnvelopeMeasurementFailure(
                        envelopeDescription, segment, interval, localTime, double.NaN,
                        "candidate interval could not advance across a PathS station");
                    return false;
                }
                localTime = nextLocalTime;
                segment++;
            }
        }
        return true;
    }

    /// <summary>
    /// Excess is e(t) = u(t) - L(s(t)), where L is affine with slope k. Its derivative is a(t) -
    /// k*u(t), which is the quadratic -k*j/2 t^2 + (j - k*a0) t + (a0 - k*u0). Interior maxima of e
    /// can only lie at roots of that quadratic. Example: with a flat limit (k = 0), the single root
    /// is -a0/j, so a0 = 2 and j = -4 give t = 0.5, the speed peak.
    /// </summary>
    private static bool TryRecordEnvelopeExtrema(
        int interval,
        int segment,
        double lower,
        double upper,
        double initialS,
        double initialU,
        double initialA,
        double jerk,
        AffineEnvelopeSegment envelopeSegment,
        string envelopeDescription,
        ref double maximumExcessMetersPerSecond,
        ref int worstSegment,
        ref int worstInterval,
        ref double worstLocalTime,
        ref double maximumExcessBySegment,
        out string failureReason)
    {
        var slope = envelopeSegment.Slope;
        var quadratic = -0.5 * slope * jerk;
        var linear = jerk - slope * initialA;
        var constant = initialA - slope * initialU;
        // A negligible t^2 coefficient reduces the derivative to a line. If that line is flat too,
        // the excess is monotone or constant and the piece ends already cover it.
        if (Math.Abs(quadratic) <= NumericTolerance)
        {
            if (Math.Abs(linear) <= NumericTolerance)
            {
                failureReason = string.Empty;
                return true;
            }
            var criticalTime = -constant / linear;
            if (criticalTime > lower + NumericTolerance
                && criticalTime < upper - NumericTolerance)
            {
                return TryRecordEnvelopePoint(
                    interval, segment, criticalTime, initialS, initialU, initialA, jerk,
                    envelopeSegment, envelopeDescription,
                    ref maximumExcessMetersPerSecond, ref worstSegment, ref worstInterval,
                    ref worstLocalTime, ref maximumExcessBySegment, out failureReason);
            }
            failureReason = string.Empty;
            return true;
        }

        // A negative discriminant means the derivative never changes sign on the real line, so the
        // piece ends bound the excess. A non-finite discriminant is also left to the end checks.
        var discriminant = linear * linear - 4.0 * quadratic * constant;
        if (!IsFinite(discriminant) || discriminant < 0.0)
        {
            failureReason = string.Empty;
            return true;
        }
        var sqrtDiscriminant = Math.Sqrt(discriminant);
        // Roots are kept only strictly inside the piece. Roots at the piece ends are already
        // covered by the endpoint records.
        var firstCritical = (-linear - sqrtDiscriminant) / (2.0 * quadratic);
        if (firstCritical > lower + NumericTolerance
            && firstCritical < upper - NumericTolerance
            && !TryRecordEnvelopePoint(
                interval, segment, firstCritical, initialS, initialU, initialA, jerk,
                envelopeSegment, envelopeDescription,
                ref maximumExcessMetersPerSecond, ref worstSegment, ref worstInterval,
                ref worstLocalTime, ref maximumExcessBySegment, out failureReason))
        {
            return false;
        }
        var secondCritical = (-linear + sqrtDiscriminant) / (2.0 * quadratic);
        // A double root is recorded once.
        if (secondCritical > lower + NumericTolerance
            && secondCritical < upper - NumericTolerance
            && Math.Abs(secondCritical - firstCritical) > NumericTolerance
            && !TryRecordEnvelopePoint(
                interval, segment, secondCritical, initialS, initialU, initialA, jerk,
                envelopeSegment, envelopeDescription,
                ref maximumExcessMetersPerSecond, ref worstSegment, ref worstInterval,
                ref worstLocalTime, ref maximumExcessBySegment, out failureReason))
        {
            return false;
        }
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Evaluates the excess at one local time and folds it into the running maxima. The overall
    /// maximum and its location change only on a strictly larger excess, so among equal maxima the
    /// earliest one is kept.
    /// </summary>
    private static bool TryRecordEnvelopePoint(
        int interval,
        int segment,
        double localTime,
        double initialS,
        double initialU,
        double initialA,
        double jerk,
        AffineEnvelopeSegment envelopeSegment,
        string envelopeDescription,
        ref double maximumExcessMetersPerSecond,
        ref int worstSegment,
        ref int worstInterval,
        ref double worstLocalTime,
        ref double maximumExcessBySegment,
        out string failureReason)
    {
        Evaluate(initialS, initialU, initialA, jerk, localTime,
            out var progress, out var speed, out var acceleration);
        var allowedSpeed = envelopeSegment.Evaluate(progress);
        var excess = speed - allowedSpeed;
        if (!IsFinite(progress) || !IsFinite(speed) || !IsFinite(acceleration)
            || !IsFinite(allowedSpeed) || !IsFinite(excess))
        {
            failureReason = FormatEnvelopeMeasurementFailure(
                envelopeDescription, segment, interval, localTime, excess,
                "non-finite continuous envelope excess");
            return false;
        }
        if (excess > maximumExcessMetersPerSecond)
        {
            maximumExcessMetersPerSecond = excess;
            worstSegment = segment;
            worstInterval = interval;
            worstLocalTime = localTime;
        }
        // Per-segment slot, passed by ref from the array, so the same segment visited by several
        // intervals keeps its overall largest excess.
        if (excess > maximumExcessBySegment)
        {
            maximumExcessBySegment = excess;
        }
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Applies the path-range and forward-motion rules to one interval, then clamps its ends into
    /// the path range for segment lookup.
    /// </summary>
    private static bool TryResolveEnvelopeDomain(
        PathSpeedLimit speedLimit,
        string envelopeDescription,
        int interval,
        double startS,
        double endS,
        double domainToleranceMeters,
        out double effectiveStartS,
        out double effectiveEndS,
        out string failureReason)
    {
        effectiveStartS = double.NaN;
        effectiveEndS = double.NaN;
        failureReason = string.Empty;
        if (!IsFinite(domainToleranceMeters) || domainToleranceMeters < 0.0)
        {
            failureReason = "A finite nonnegative envelope domain tolerance is required.";
            return false;
        }

        var lowerBound = speedLimit.PathS[0];
        var upperBound = speedLimit.PathUpperBoundS;
        var belowExcess = lowerBound - startS;
        var aboveExcess = endS - upperBound;
        var descent = startS - endS;
        // Only the first matching failure is reported, checked in the order: below the lower
        // bound, above the upper bound, then start beyond end.
        var domainFailure = belowExcess > domainToleranceMeters
            ? "below-lower-bound"
            : aboveExcess > domainToleranceMeters
                ? "above-upper-bound"
                : descent > domainToleranceMeters
                    ? "interval-regression"
                    : string.Empty;
        // When no failure matched, the chosen value is discarded.
        var domainExcess = domainFailure == "below-lower-bound"
            ? belowExcess
            : domainFailure == "above-upper-bound"
                ? aboveExcess
                : descent;
        if (domainFailure.Length > 0)
        {
            failureReason = FormatEnvelopeDomainFailure(
                envelopeDescription, FindEnvelopeSegment(speedLimit, startS),
                interval, startS, endS, lowerBound, upperBound,
                domainToleranceMeters, domainFailure, domainExcess);
            return false;
        }
        // Example: lower bound 0, upper bound 10, tolerance 1e-12, start -5e-13 and end 10 + 5e-13
        // are accepted and become 0 and 10. The effective end is never below the effective start.
        effectiveStartS = Math.Max(
            lowerBound, Math.Min(upperBound, startS));
        effectiveEndS = Math.Max(effectiveStartS, Math.Max(
            lowerBound, Math.Min(upperBound, endS)));
        return true;
    }

    /// <summary>
    /// Builds a semicolon-separated key=value message naming the domain rule that failed and how
    /// far past it the interval went.
    /// </summary>
    private static string FormatEnvelopeDomainFailure(
        string envelopeDescription,
        int segment,
        int interval,
        double startS,
        double endS,
        double pathLowerBoundS,
        double pathUpperBoundS,
        double domainToleranceMeters,
        string domainFailure,
        double domainExcessMeters)
    {
        return "Continuous ST " + envelopeDescription + " envelope measurement rejected: segment="
            + segment.ToString(CultureInfo.InvariantCulture) + ";interval="
            + interval.ToString(CultureInfo.InvariantCulture) + ";startS="
            + Invariant(startS) + ";endS=" + Invariant(endS)
            + ";pathLowerBoundS=" + Invariant(pathLowerBoundS)
            + ";pathUpperBoundS=" + Invariant(pathUpperBoundS)
            + ";domainToleranceMeters=" + Invariant(domainToleranceMeters)
            + ";domainFailure=" + domainFailure + ";domainExcessMeters="
            + Invariant(domainExcessMeters) + ".";
    }

    /// <summary>
    /// Measurement failure message. The excess is NaN when none could be computed.
    /// </summary>
    private static string FormatEnvelopeMeasurementFailure(
        string envelopeDescription,
        int segment,
        int interval,
        double localTime,
        double excess,
        string detail)
    {
        return "Continuous ST " + envelopeDescription + " envelope measurement rejected: segment="
            + segment.ToString(CultureInfo.InvariantCulture) + ";interval="
            + interval.ToString(CultureInfo.InvariantCulture) + ";localTime="
            + Invariant(localTime) + ";excess=" + Invariant(excess)
            + ";reason=" + detail + ".";
    }

    /// <summary>
    /// Reports where the worst stopping excess occurred next to the cap it exceeded.
    /// </summary>
    private static string FormatStoppingCertificateFailure(
        int segment,
        int interval,
        double localTime,
        double excess,
        double maximumAllowedExcessMetersPerSecond,
        string detail)
    {
        return "Stopping envelope certificate rejected: segment="
            + segment.ToString(CultureInfo.InvariantCulture) + ";interval="
            + interval.ToString(CultureInfo.InvariantCulture) + ";localTime="
            + Invariant(localTime) + ";excess=" + Invariant(excess) + ";cap="
            + Invariant(maximumAllowedExcessMetersPerSecond) + ";reason="
            + detail + ".";
    }

    /// <summary>
    /// Bisection for the time at which S reaches boundary. The caller's entry test gives S(lower)
    /// &lt; boundary &lt; S(upper), and each step keeps S(lower) &lt; boundary &lt;= S(upper). It
    /// returns the midpoint of the final bracket.
    /// </summary>
    private static bool TryFindCrossingTime(
        double initialS,
        double initialU,
        double initialA,
        double jerk,
        double boundary,
        double lower,
        double upper,
        Func<bool>? shouldAbort,
        out double crossing,
        out string failureReason)
    {
        crossing = 0.0;
        failureReason = string.Empty;
        // Sixty-four halvings shrink the bracket by a factor of 2^64, below double resolution for
        // ordinary interval lengths. The loop has a fixed count and no convergence test, and it
        // polls cancellation each step.
        var iterationCount = 64;
        for (var iteration = 0; iteration < iterationCount; iteration++)
        {
            if (ShouldAbort(shouldAbort, out failureReason))
            {
                return false;
            }
            var candidate = 0.5 * (lower + upper);
            Evaluate(initialS, initialU, initialA, jerk, candidate,
                out var progress, out _, out _);
            if (progress < boundary)
            {
                lower = candidate;
            }
            else
            {
                upper = candidate;
            }
        }
        crossing = 0.5 * (lower + upper);
        return true;
    }

    /// <summary>
    /// Same stationary-point analysis as TryRecordEnvelopeExtrema, but the first interior critical
    /// point whose excess exceeds tolerance rejects the profile.
    /// </summary>
    private static bool TryValidateEnvelopeExtrema(
        int interval,
        double lower,
        double upper,
        double initialS,
        double initialU,
        double initialA,
        double jerk,
        AffineEnvelopeSegment envelopeSegment,
        double tolerance,
        string envelopeDescription,
        out LongitudinalSpeedEnvelopeViolation violation,
        out string failureReason)
    {
        violation = default;
        var slope = envelopeSegment.Slope;
        var quadratic = -0.5 * slope * jerk;
        var linear = jerk - slope * initialA;
        var constant = initialA - slope * initialU;
        if (Math.Abs(quadratic) <= NumericTolerance)
        {
            if (Math.Abs(linear) <= NumericTolerance)
            {
                failureReason = string.Empty;
                return true;
            }
            var criticalTime = -constant / linear;
            if (criticalTime > lower + NumericTolerance
                && criticalTime < upper - NumericTolerance)
            {
                return TryValidateEnvelopePoint(
                    interval, criticalTime, initialS, initialU, initialA, jerk, envelopeSegment,
                    tolerance, envelopeDescription, out violation, out failureReason);
            }
            failureReason = string.Empty;
            return true;
        }

        var discriminant = linear * linear - 4.0 * quadratic * constant;
        if (!IsFinite(discriminant) || discriminant < 0.0)
        {
            failureReason = string.Empty;
            return true;
        }
        var sqrtDiscriminant = Math.Sqrt(discriminant);
        var firstCritical = (-linear - sqrtDiscriminant) / (2.0 * quadratic);
        if (firstCritical > lower + NumericTolerance
            && firstCritical < upper - NumericTolerance
            && !TryValidateEnvelopePoint(
                interval, firstCritical, initialS, initialU, initialA, jerk, envelopeSegment,
                tolerance, envelopeDescription, out violation, out failureReason))
        {
            return false;
        }
        var secondCritical = (-linear + sqrtDiscriminant) / (2.0 * quadratic);
        if (secondCritical > lower + NumericTolerance
            && secondCritical < upper - NumericTolerance
            && Math.Abs(secondCritical - firstCritical) > NumericTolerance
            && !TryValidateEnvelopePoint(
                interval, secondCritical, initialS, initialU, initialA, jerk, envelopeSegment,
                tolerance, envelopeDescription, out violation, out failureReason))
        {
            return false;
        }
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Rejects when any evaluated quantity or the limit is non-finite, or when the excess exceeds
    /// tolerance. Equality passes.
    /// </summary>
    private static bool TryValidateEnvelopePoint(
        int interval,
        double localTime,
        double initialS,
        double initialU,
        double initialA,
        double jerk,
        AffineEnvelopeSegment envelopeSegment,
        double tolerance,
        string envelopeDescription,
        out LongitudinalSpeedEnvelopeViolation violation,
        out string failureReason)
    {
        violation = default;
        Evaluate(initialS, initialU, initialA, jerk, localTime,
            out var progress, out var speed, out var acceleration);
        var allowedSpeed = envelopeSegment.Evaluate(progress);
        var excess = speed - allowedSpeed;
        if (!IsFinite(progress) || !IsFinite(speed) || !IsFinite(acceleration)
            || !IsFinite(allowedSpeed) || excess > tolerance)
        {
            // A violation record is produced only for a finite excess at a finite position.
            // Non-finite failures leave it at its default.
            if (IsFinite(progress) && IsFinite(excess) && excess > tolerance)
            {
                violation = new LongitudinalSpeedEnvelopeViolation(interval, progress, excess);
            }
            failureReason = "Continuous ST " + envelopeDescription + " envelope rejected: interval="
                + interval.ToString(CultureInfo.InvariantCulture) + ";localTime="
                + Invariant(localTime) + ";S=" + Invariant(progress) + ";U="
                + Invariant(speed) + ";A=" + Invariant(acceleration) + ";J="
                + Invariant(jerk) + ";limit=" + Invariant(allowedSpeed)
                + ";excess=" + Invariant(excess) + ".";
            return false;
        }
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Clamps pathS into the path range, then binary-searches for the first segment whose right
    /// station lies beyond it, capping at the last segment. Example: PathS = [0, 5, 10] and pathS =
    /// 7 give segment 1. A position exactly at a station, such as 5, goes to the segment on its
    /// right.
    /// </summary>
    private static int FindEnvelopeSegment(PathSpeedLimit speedLimit, double pathS)
    {
        var clamped = Math.Max(
            speedLimit.PathS[0],
            Math.Min(speedLimit.PathUpperBoundS, pathS));
        var left = 0;
        var right = speedLimit.PathS.Count - 2;
        while (left < right)
        {
            var middle = left + (right - left) / 2;
            if (clamped < speedLimit.PathS[middle + 1])
            {
                right = middle;
            }
            else
            {
                left = middle + 1;
            }
        }
        return left;
    }

    /// <summary>
    /// One segment of a piecewise-linear speed limit over path position. The slope is cached for
    /// the extrema algebra, and values come from PathSpeedLimit's interpolation.
    /// </summary>
    private readonly struct AffineEnvelopeSegment
    {
        internal AffineEnvelopeSegment(
            double leftPathS,
            double rightPathS,
            double leftLimit,
            double rightLimit)
        {
            LeftPathS = leftPathS;
            RightPathS = rightPathS;
            LeftLimit = leftLimit;
            RightLimit = rightLimit;
            // Limit change per metre of path. The extrema derivation needs this constant across
            // the segment.
            Slope = (rightLimit - leftLimit) / (rightPathS - leftPathS);
        }

        internal double LeftPathS { get; }
        internal double RightPathS { get; }
        internal double LeftLimit { get; }
        internal double RightLimit { get; }
        internal double Slope { get; }

        internal double Evaluate(double pathS)
        {
            return PathSpeedLimit.InterpolateSegment(
                LeftPathS, RightPathS, LeftLimit, RightLimit, pathS);
        }
    }

    /// <summary>
    /// Exact state of a constant-jerk interval at local time t from its start. Example: s0 = 0, u0
    /// = 1, a0 = 0, j = 6 and t = 1 give a = 6, u = 4, s = 2.
    /// </summary>
    private static void Evaluate(
        double initialS,
        double initialU,
        double initialA,
        double jerk,
        double localTime,
        out double progress,
        out double speed,
        out double acceleration)
    {
        acceleration = initialA + jerk * localTime;
        speed = initialU + initialA * localTime + 0.5 * jerk * localTime * localTime;
        progress = initialS + initialU * localTime + 0.5 * initialA * localTime * localTime
            + jerk * localTime * localTime * localTime / 6.0;
    }

    /// <summary>
    /// The detail text is appended just before the closing period, so any detail must begin with
    /// its own separator.
    /// </summary>
    private static string FormatFailure(
        string kind,
        int interval,
        double localTime,
        double progress,
        double speed,
        double acceleration,
        double jerk,
        double regression,
        string detail)
    {
        return "Continuous ST profile rejected: kind=" + kind
            + ";interval=" + interval.ToString(CultureInfo.InvariantCulture)
            + ";localTime=" + Invariant(localTime)
            + ";S=" + Invariant(progress)
            + ";U=" + Invariant(speed)
            + ";A=" + Invariant(acceleration)
            + ";J=" + Invariant(jerk)
            + ";regression=" + Invariant(regression) + detail + ".";
    }

    /// <summary>
    /// Round-trip format, so a logged value parses back to the same double regardless of the
    /// machine's culture.
    /// </summary>
    private static string Invariant(double value)
    {
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// A null delegate never cancels. Otherwise the delegate is called once per check, and true
    /// yields the cancellation message.
    /// </summary>
    private static bool ShouldAbort(Func<bool>? shouldAbort, out string failureReason)
    {
        if (shouldAbort is null || !shouldAbort())
        {
            failureReason = string.Empty;
            return false;
        }
        failureReason = "Continuous ST composite MaximumSpeed envelope validation was cancelled by its shared deadline.";
        return true;
    }
}
