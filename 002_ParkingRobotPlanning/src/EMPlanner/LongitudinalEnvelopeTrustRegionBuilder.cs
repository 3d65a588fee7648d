/*
 * Builds a LongitudinalEnvelopeTrustRegion from a speed-limit envelope, the stations of an anchor
 * candidate, and a reference station schedule. It does not integrate speed or call a solver. Every
 * overload ends in the full TryBuild. That method validates the inputs. A first pass over the
 * speed-limit segments merges consecutive segments with identical affine lines into runs. A second
 * pass gives each knot a segment through SelectSegment, using a cursor shared across knots, and
 * sets the knot's interval to a scaled share of the distance from the anchor station to each end
 * of that segment's run. Both passes check the optional deadline and the cancellation token before
 * each step, and statistics record timing and visit counts whatever the outcome.
 */
using System.Diagnostics;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Builds per-knot envelope intervals without integrating speed or consulting a solver.
/// In each affine run, station-sweeping keeps the active envelope segment monotone.
/// At a speed breakpoint, the direction of reference movement selects the segment; a
/// stationary reference selects the incoming segment when it is not narrower.
/// </summary>
internal sealed class LongitudinalEnvelopeTrustRegionBuilder
{
    /// <summary>
    /// Reference movement between consecutive knots smaller than this in magnitude counts as
    /// stationary when a breakpoint has to be resolved.
    /// </summary>
    private const double ScheduleProgressTolerance = 1e-12;
    /// <summary>
    /// An anchor station within this distance of a speed breakpoint counts as lying on it, and the
    /// same distance bounds the clamping of run ends.
    /// </summary>
    private const double StationSelectionTolerance = 1e-12;

    /// <summary>
    /// Convenience form with no deadline, no stopping certificate and no cancellation. Statistics
    /// are discarded, and it returns true only on Success.
    /// </summary>
    internal bool TryBuild(
        PathSpeedLimit speedLimit,
        LongitudinalCandidate anchor,
        IReadOnlyList<double> referencePathS,
        int terminalHoldStartIndex,
        double scale,
        double minimumActiveWidthMeters,
        out LongitudinalEnvelopeTrustRegion region,
        out string failureReason)
    {
        return TryBuild(
            speedLimit,
            anchor,
            referencePathS,
            terminalHoldStartIndex,
            scale,
            minimumActiveWidthMeters,
            stoppingCertificate: null,
            deadline: null,
            cancellationToken: CancellationToken.None,
            out _,
            out region,
            out failureReason) ==
            LongitudinalPreparationStatus.Success;
    }

    /// <summary>
    /// Deadline-aware form without a stopping certificate, so any region it returns has
    /// HasCertifiedStoppingEnvelope false.
    /// </summary>
    internal LongitudinalPreparationStatus TryBuild(
        PathSpeedLimit speedLimit,
        LongitudinalCandidate anchor,
        IReadOnlyList<double> referencePathS,
        int terminalHoldStartIndex,
        double scale,
        double minimumActiveWidthMeters,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        out LongitudinalPreparationStatistics statistics,
        out LongitudinalEnvelopeTrustRegion region,
        out string failureReason)
    {
        return TryBuild(
            speedLimit,
            anchor,
            referencePathS,
            terminalHoldStartIndex,
            scale,
            minimumActiveWidthMeters,
            stoppingCertificate: null,
            deadline,
            cancellationToken,
            out statistics,
            out region,
            out failureReason);
    }

    /// <summary>
    /// On any status other than Success, region stays null and failureReason explains why. Invalid
    /// input is reported as Infeasible rather than thrown.
    /// </summary>
    internal LongitudinalPreparationStatus TryBuild(
        PathSpeedLimit speedLimit,
        LongitudinalCandidate anchor,
        IReadOnlyList<double> referencePathS,
        int terminalHoldStartIndex,
        double scale,
        double minimumActiveWidthMeters,
        LongitudinalStoppingEnvelopeCertificate? stoppingCertificate,
        LongitudinalComponentDeadline? deadline,
        CancellationToken cancellationToken,
        out LongitudinalPreparationStatistics statistics,
        out LongitudinalEnvelopeTrustRegion? region,
        out string failureReason)
    {
        region = null;
        failureReason = string.Empty;
        // The frequency comes from the same clock as `now`, so the tick counts stored below can be
        // converted consistently.
        statistics = new LongitudinalPreparationStatistics
        {
            TimestampFrequency = deadline?.TimestampFrequency ?? Stopwatch.Frequency
        };
        // All timestamps come from the deadline's clock when one is given, so elapsed and
        // remaining ticks share its time base.
        Func<long> now = deadline is null ? Stopwatch.GetTimestamp : deadline.Now;
        var startTimestamp = now();
        if (speedLimit is null || anchor is null || referencePathS is null)
        {
            failureReason = "Trust region inputs must be present.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        // Only the halving sequence 1, 0.5, 0.25, 0.125 is accepted, and by exact equality.
        if (!IsSupportedScale(scale))
        {
            failureReason = "Trust-region scale must be one of 1, 0.5, 0.25, or 0.125.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        if (!IsFinite(minimumActiveWidthMeters) || minimumActiveWidthMeters <= 0.0)
        {
            failureReason = "Minimum active width must be finite and positive.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        if (referencePathS.Count != anchor.S.Count)
        {
            failureReason = "Reference PathS count must match the anchor knot count.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        // A certificate must give one maximum excess per speed-limit segment, and there are
        // PathS.Count - 1 segments.
        if (stoppingCertificate is not null &&
            stoppingCertificate.MaximumExcessBySegment.Count != speedLimit.PathS.Count - 1)
        {
            failureReason =
                "Stopping envelope certificate segment count does not match the speed envelope.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        // -1 means no terminal hold. Setting the index to the knot count leaves knot 0 as the only
        // held knot.
        if (terminalHoldStartIndex == -1)
        {
            terminalHoldStartIndex = anchor.S.Count;
        }

        // This check also rejects an empty anchor, because with zero knots no index can satisfy
        // both bounds. The validation below can therefore read anchor.S[0].
        if (terminalHoldStartIndex < 1 ||
            terminalHoldStartIndex > anchor.S.Count)
        {
            failureReason = "Terminal-hold start index is outside the anchor knot range.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        // Validate the full anchor before allocating any objective or envelope data.
        if (!TryValidateAnchorAndReference(
            speedLimit,
            anchor,
            referencePathS,
            out failureReason))
        {
            return LongitudinalPreparationStatus.Infeasible;
        }

        // slopes and intercepts hold the merged run line. The hard and stopping arrays are filled
        // separately when a certificate is present.
        var count = anchor.S.Count;
        var minimum = new double[count];
        var maximum = new double[count];
        var slopes = new double[count];
        var intercepts = new double[count];
        var hardSlopes = new double[count];
        var hardIntercepts = new double[count];
        var stoppingSlopes = new double[count];
        var stoppingIntercepts = new double[count];
        var allowances = new double[count];
        var segmentIndices = new int[count];
        var selectionCursor = 0;
        var stationVisits = 0;
        var segmentLimitCount = speedLimit.PathS.Count - 1;
        // These arrays are indexed by segment. For each segment they give the first and last
        // segment of its run and the run's shared line.
        var interpolationRunStarts = new int[segmentLimitCount];
        var interpolationRunEnds = new int[segmentLimitCount];
        var interpolationRunSlopes = new double[segmentLimitCount];
        var interpolationRunIntercepts = new double[segmentLimitCount];
        var interpolationRunStart = 0;
        var interpolationRunSlope = 0.0;
        var interpolationRunIntercept = 0.0;
        var affineLinesComputed = 0;
        // First pass: segments are merged only while their lines compare exactly equal. Example:
        // segments 0 and 1 share a line and segment 2 differs, so at segment 2 both 0 and 1 are
        // stored with run 0..1 and a new run starts at 2.
        for (var segment = 0; segment < segmentLimitCount; segment++)
        {
            var preIterationTimestamp = now();
            if (deadline is not null)
            {
                if (preIterationTimestamp >= deadline.DeadlineTimestamp)
                {
                    statistics.Truncated = true;
                    statistics.TruncatedPhaseOrdinal = 0;
                    RecordTrustRegionPhase(
                        statistics,
                        deadline,
                        startTimestamp,
                        preIterationTimestamp,
                        "truncated",
                        affineLinesComputed + stationVisits);
                    failureReason = "The shared longitudinal component deadline expired during trust-region construction.";
                    statistics.TrustRegionElapsedTicks = preIterationTimestamp - startTimestamp;
                    statistics.ComponentElapsedTicks = preIterationTimestamp - deadline.StartTimestamp;
                    statistics.ComponentRemainingTicks = 0L;
                    return LongitudinalPreparationStatus.SolverTimedOut;
                }

                statistics.ComponentElapsedTicks = preIterationTimestamp - deadline.StartTimestamp;
                statistics.ComponentRemainingTicks = deadline.DeadlineTimestamp - preIterationTimestamp;
            }

            // The deadline is checked first, so an expired deadline is reported as SolverTimedOut
            // even when cancellation was also requested.
            if (cancellationToken.IsCancellationRequested)
            {
                statistics.Truncated = true;
                statistics.TruncatedPhaseOrdinal = 0;
                RecordTrustRegionPhase(
                    statistics,
                    deadline,
                    startTimestamp,
                    preIterationTimestamp,
                    "cancelled",
                    affineLinesComputed + stationVisits);
                failureReason = "Trust-region construction was cancelled.";
                statistics.TrustRegionElapsedTicks = preIterationTimestamp - startTimestamp;
                statistics.ComponentElapsedTicks = deadline is null
                    ? preIterationTimestamp - startTimestamp
                    : preIterationTimestamp - deadline.StartTimestamp;
                return LongitudinalPreparationStatus.Cancelled;
            }

            // The run grouping uses the MaximumSpeedMetersPerSecond line, not the hard or stopping
            // lines.
            GetAffineLine(speedLimit, segment, out var slope, out var intercept);
            affineLinesComputed++;
            // A changed line closes the run that ended at the previous segment and starts a new
            // one here.
            if (segment > 0 && (slope != interpolationRunSlope || intercept != interpolationRunIntercept))
            {
                for (var index = interpolationRunStart; index < segment; index++)
                {
                    interpolationRunStarts[index] = interpolationRunStart;
                    interpolationRunEnds[index] = segment - 1;
                    interpolationRunSlopes[index] = interpolationRunSlope;
                    interpolationRunIntercepts[index] = interpolationRunIntercept;
                }

                interpolationRunStart = segment;
                interpolationRunSlope = slope;
                interpolationRunIntercept = intercept;
                continue;
            }

            // Segment 0 seeds the first run's line so that segment 1 has something to compare
            // against.
            if (segment == 0)
            {
                interpolationRunSlope = slope;
                interpolationRunIntercept = intercept;
            }
        }

        // Closes the final run, which the loop above never closes because no later segment differs
        // from it.
        for (var index = interpolationRunStart; index < segmentLimitCount; index++)
        {
            interpolationRunStarts[index] = interpolationRunStart;
            interpolationRunEnds[index] = segmentLimitCount - 1;
            interpolationRunSlopes[index] = interpolationRunSlope;
            interpolationRunIntercepts[index] = interpolationRunIntercept;
        }

        // Second pass: one interval per knot. Knots are visited in order so that SelectSegment's
        // cursor can resume from the previous knot instead of searching from segment 0.
        for (var knot = 0; knot < count; knot++)
        {
            var preIterationTimestamp = now();
            if (deadline is not null)
            {
                if (preIterationTimestamp >= deadline.DeadlineTimestamp)
                {
                    statistics.Truncated = true;
                    statistics.TruncatedPhaseOrdinal = 0;
                    RecordTrustRegionPhase(
                        statistics,
                        deadline,
                        startTimestamp,
                        preIterationTimestamp,
                        "truncated",
                        affineLinesComputed + stationVisits);
                    failureReason = "The shared longitudinal component deadline expired during trust-region construction.";
                    statistics.TrustRegionElapsedTicks = preIterationTimestamp - startTimestamp;
                    statistics.ComponentElapsedTicks = preIterationTimestamp - deadline.StartTimestamp;
                    statistics.ComponentRemainingTicks = 0L;
                    return LongitudinalPreparationStatus.SolverTimedOut;
                }

                statistics.ComponentElapsedTicks = preIterationTimestamp - deadline.StartTimestamp;
                statistics.ComponentRemainingTicks = deadline.DeadlineTimestamp - preIterationTimestamp;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                statistics.Truncated = true;
                statistics.TruncatedPhaseOrdinal = 0;
                RecordTrustRegionPhase(
                    statistics,
                    deadline,
                    startTimestamp,
                    preIterationTimestamp,
                    "cancelled",
                    affineLinesComputed + stationVisits);
                failureReason = "Trust-region construction was cancelled.";
                statistics.TrustRegionElapsedTicks = preIterationTimestamp - startTimestamp;
                statistics.ComponentElapsedTicks = deadline is null
                    ? preIterationTimestamp - startTimestamp
                    : preIterationTimestamp - deadline.StartTimestamp;
                return LongitudinalPreparationStatus.Cancelled;
            }

            var anchorS = anchor.S[knot];
            // Knot 0 and every knot from terminalHoldStartIndex onward are pinned to their anchor
            // station.
            var terminalHold = knot == 0 || knot >= terminalHoldStartIndex;
            var segment = SelectSegment(
                speedLimit,
                anchorS,
                referencePathS,
                knot,
                terminalHold,
                ref selectionCursor,
                ref stationVisits);
            // The interval extends across the whole run of equal lines, not just the selected
            // segment, so no speed breakpoint falls inside it.
            var runStart = interpolationRunStarts[segment];
            var runEnd = interpolationRunEnds[segment];
            var runSlope = interpolationRunSlopes[segment];
            var runIntercept = interpolationRunIntercepts[segment];
            var breakpoint = speedLimit.PathS[runStart];
            var runEnd_s = speedLimit.PathS[runEnd + 1];
            // An anchor just below the run start, within tolerance, would make the lower bound
            // exceed the anchor; moving the breakpoint onto the anchor prevents that. The check
            // below does the same at the run end.
            if (anchorS < breakpoint &&
                breakpoint - anchorS <= StationSelectionTolerance)
            {
                breakpoint = anchorS;
            }

            if (anchorS > runEnd_s &&
                anchorS - runEnd_s <= StationSelectionTolerance)
            {
                runEnd_s = anchorS;
            }

            // Example: anchor 3, run from 2 to 8, scale 0.5 gives lower 3 - 0.5 * 1 = 2.5 and
            // upper 3 + 0.5 * 5 = 5.5. At scale 1 the interval is the whole run.
            var lower = terminalHold ? anchorS : anchorS - scale * (anchorS - breakpoint);
            var upper = terminalHold ? anchorS : anchorS + scale * (runEnd_s - anchorS);
            // Only scaled, unheld intervals are checked here, so at scale 1 a zero-width interval
            // is still accepted.
            if (!terminalHold && scale < 1.0 && upper - lower < minimumActiveWidthMeters)
            {
                failureReason =
                    $"Active trust-region interval is narrower than the minimum width at knot {knot}.";
                return LongitudinalPreparationStatus.Infeasible;
            }
            minimum[knot] = lower;
            maximum[knot] = upper;
            slopes[knot] = runSlope;
            intercepts[knot] = runIntercept;
            // Without a certificate the hard and stopping lines equal the run line and allowances
            // stay zero. The region is then built through the five-list constructor, which reuses
            // the run line itself.
            if (stoppingCertificate is null)
            {
                hardSlopes[knot] = runSlope;
                hardIntercepts[knot] = runIntercept;
                stoppingSlopes[knot] = runSlope;
                stoppingIntercepts[knot] = runIntercept;
            }
            else
            {
                // With a certificate the hard and stopping lines come from the single selected
                // segment rather than the merged run, and the region is built from these.
                GetHardAffineLine(speedLimit, segment, out hardSlopes[knot], out hardIntercepts[knot]);
                GetStoppingAffineLine(speedLimit, segment, out stoppingSlopes[knot], out stoppingIntercepts[knot]);
                allowances[knot] = stoppingCertificate.MaximumExcessBySegment[segment];
            }
            segmentIndices[knot] = segment;
        }

        // Even after both passes finish, a deadline that has passed by now discards the finished
        // intervals and reports a timeout.
        var endTimestamp = now();
        if (deadline is not null && endTimestamp >= deadline.DeadlineTimestamp)
        {
            statistics.Truncated = true;
            RecordTrustRegionPhase(
                statistics,
                deadline,
                startTimestamp,
                endTimestamp,
                "truncated",
                affineLinesComputed + stationVisits);
            failureReason = "The shared longitudinal component deadline expired during trust-region construction.";
            statistics.TrustRegionElapsedTicks = endTimestamp - startTimestamp;
            statistics.ComponentElapsedTicks = endTimestamp - deadline.StartTimestamp;
            statistics.ComponentRemainingTicks = 0L;
            return LongitudinalPreparationStatus.SolverTimedOut;
        }

        statistics.TrustRegionElapsedTicks = endTimestamp - startTimestamp;
        statistics.ComponentElapsedTicks = deadline is null
            ? endTimestamp - startTimestamp
            : endTimestamp - deadline.StartTimestamp;
        statistics.ComponentRemainingTicks = deadline is null
            ? 0L
            : Math.Max(0L, deadline.DeadlineTimestamp - endTimestamp);
        // Station visits count breakpoint comparisons in SelectSegment, and affine run visits
        // count lines computed in the first pass.
        statistics.EnvelopeStationVisits = stationVisits;
        statistics.AffineRunVisits = affineLinesComputed;
        RecordTrustRegionPhase(
            statistics,
            deadline,
            startTimestamp,
            endTimestamp,
            "completed",
            affineLinesComputed + stationVisits);
        // The certificate decides which constructor is used, and therefore the value of
        // HasCertifiedStoppingEnvelope.
        region = stoppingCertificate is null
            ? new LongitudinalEnvelopeTrustRegion(
                minimum, maximum, slopes, intercepts, segmentIndices, scale)
            : new LongitudinalEnvelopeTrustRegion(
                minimum,
                maximum,
                hardSlopes,
                hardIntercepts,
                stoppingSlopes,
                stoppingIntercepts,
                allowances,
                segmentIndices,
                scale);
        return LongitudinalPreparationStatus.Success;
    }

    /// <summary>
    /// Checks each knot in order: the anchor starts at exactly 0.0, every anchor station lies
    /// within the speed-limit domain, stations never step back by more than 1e-12 from the previous
    /// knot, and every reference station is finite. Reference stations are not required to be
    /// ordered.
    /// </summary>
    private static bool TryValidateAnchorAndReference(
        PathSpeedLimit speedLimit,
        LongitudinalCandidate anchor,
        IReadOnlyList<double> referencePathS,
        out string failureReason)
    {
        if (anchor.S[0] != 0.0)
        {
            failureReason = "The anchor must begin at exact PathS zero.";
            return false;
        }

        var lowerBound = speedLimit.PathS[0];
        var upperBound = speedLimit.PathS[^1];
        var previousAnchor = double.NegativeInfinity;
        for (var index = 0; index < anchor.S.Count; index++)
        {
            var anchorS = anchor.S[index];
            var reference = referencePathS[index];
            if (!PathSpeedLimit.IsWithinStationDomain(anchorS, lowerBound, upperBound))
            {
                failureReason =
                    $"Anchor PathS is outside the speed-limit range at knot {index}.";
                return false;
            }

            // previousAnchor starts at negative infinity, so the first knot always passes. Each
            // knot is compared only with the one before it.
            if (anchorS < previousAnchor - 1e-12)
            {
                failureReason = "Anchor PathS regresses beyond the strict station tolerance.";
                return false;
            }

            if (!IsFinite(reference))
            {
                failureReason = "Reference PathS must be finite.";
                return false;
            }

            previousAnchor = anchorS;
        }

        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Records the phase only when a deadline is present. Any outcome other than completion also
    /// sets the "objective-terms" skipped-successor hint, unless a hint is already set.
    /// </summary>
    private static void RecordTrustRegionPhase(
        LongitudinalPreparationStatistics statistics,
        LongitudinalComponentDeadline? deadline,
        long startTimestamp,
        long endTimestamp,
        string outcome,
        int visitCount)
    {
        if (deadline is null || statistics is null)
        {
            return;
        }

        statistics.RecordPhase(
            "trust-region",
            startTimestamp,
            endTimestamp,
            outcome,
            "exclusive",
            visitCount,
            deadline);
        if (outcome != "completed" && string.IsNullOrEmpty(statistics.SkippedSuccessorHint))
        {
            statistics.SetSkippedSuccessorHint("objective-terms");
        }
    }

    /// <summary>
    /// Returns the segment containing anchorS and leaves the cursor there for the next knot. The
    /// two end stations map straight to the first or last segment. Otherwise the cursor moves
    /// forward until the anchor lies before the end of its segment or sits on a breakpoint. At a
    /// breakpoint, held knots take the later segment. Forward reference movement takes the later
    /// segment and backward movement the earlier one. A stationary reference takes the later
    /// segment when that segment is at least as wide as the earlier one. stationVisits counts every
    /// breakpoint comparison.
    /// </summary>
    private static int SelectSegment(
        PathSpeedLimit speedLimit,
        double anchorS,
        IReadOnlyList<double> referencePathS,
        int knotIndex,
        bool terminalHold,
        ref int cursor,
        ref int stationVisits)
    {
        // The first and last speed breakpoints are not interior envelope linearity
        // breakpoints.  Keep those stations on their single attached segment so an
        // exact PathS(0) zero speed limit cannot require traversing all segments
        // before the expanded trust region has any positive width.
        var lastSegment = speedLimit.PathS.Count - 2;
        stationVisits++;
        if (Math.Abs(anchorS - speedLimit.PathS[0]) <= StationSelectionTolerance)
        {
            cursor = 0;
            return 0;
        }

        stationVisits++;
        if (Math.Abs(anchorS - speedLimit.PathS[^1]) <= StationSelectionTolerance)
        {
            cursor = lastSegment;
            return lastSegment;
        }

        while (true)
        {
            // Cursor 0 has no interior start breakpoint. For a higher cursor this tests whether
            // the anchor sits on the current segment's start.
            if (cursor >= 1)
            {
                stationVisits++;
                if (Math.Abs(anchorS - speedLimit.PathS[cursor]) <= StationSelectionTolerance)
                {
                    if (terminalHold)
                    {
                        return cursor;
                    }

                    // knotIndex - 1 is valid here because knot 0 is always held and returns
                    // earlier.
                    var interiorMovement = referencePathS[knotIndex] - referencePathS[knotIndex - 1];
                    if (interiorMovement > ScheduleProgressTolerance)
                    {
                        return cursor;
                    }

                    if (interiorMovement < -ScheduleProgressTolerance)
                    {
                        cursor--;
                        return cursor;
                    }

                    // Example with PathS 0, 2, 5, 6, cursor 2 and anchor 5: the earlier segment is
                    // 3 wide and the later one 1 wide, so a stationary reference moves the cursor
                    // back to 1.
                    var outgoingWidth = speedLimit.PathS[cursor] - speedLimit.PathS[cursor - 1];
                    var incomingWidth = speedLimit.PathS[cursor + 1] - speedLimit.PathS[cursor];
                    if (incomingWidth >= outgoingWidth)
                    {
                        return cursor;
                    }

                    cursor--;
                    return cursor;
                }
            }

            stationVisits++;
            // Tests whether the anchor sits on the current segment's end breakpoint. The final
            // station was handled above, so cursor + 2 below is still in range.
            if (Math.Abs(anchorS - speedLimit.PathS[cursor + 1]) <= StationSelectionTolerance)
            {
                if (terminalHold)
                {
                    cursor++;
                    return cursor;
                }

                var interiorMovement = referencePathS[knotIndex] - referencePathS[knotIndex - 1];
                if (interiorMovement > ScheduleProgressTolerance)
                {
                    cursor++;
                    return cursor;
                }

                if (interiorMovement < -ScheduleProgressTolerance)
                {
                    return cursor;
                }

                var outgoingWidth = speedLimit.PathS[cursor + 1] - speedLimit.PathS[cursor];
                var incomingWidth = speedLimit.PathS[cursor + 2] - speedLimit.PathS[cursor + 1];
                if (incomingWidth >= outgoingWidth)
                {
                    cursor++;
                    return cursor;
                }

                return cursor;
            }

            // The anchor lies strictly inside the cursor's segment.
            if (anchorS < speedLimit.PathS[cursor + 1])
            {
                return cursor;
            }

            // Anchors beyond the last breakpoint that passed domain validation are assigned to the
            // last segment.
            if (cursor >= lastSegment)
            {
                return lastSegment;
            }

            cursor++;
        }
    }

    /// <summary>
    /// The line passes through both endpoints of the segment. Example: stations 2 to 6 with speeds
    /// 1 to 3 give slope 0.5 and intercept 1 - 0.5 * 2 = 0.
    /// </summary>
    private static void GetAffineLine(
        PathSpeedLimit limit,
        int segment,
        out double slope,
        out double intercept)
    {
        var startS = limit.PathS[segment];
        var endS = limit.PathS[segment + 1];
        slope = (limit.MaximumSpeedMetersPerSecond[segment + 1] -
            limit.MaximumSpeedMetersPerSecond[segment]) / (endS - startS);
        intercept = limit.MaximumSpeedMetersPerSecond[segment] - slope * startS;
    }

    /// <summary>
    /// Same construction, using the hard maximum speeds.
    /// </summary>
    private static void GetHardAffineLine(
        PathSpeedLimit limit,
        int segment,
        out double slope,
        out double intercept)
    {
        var startS = limit.PathS[segment];
        var endS = limit.PathS[segment + 1];
        slope = (limit.HardMaximumSpeedMetersPerSecond[segment + 1] -
            limit.HardMaximumSpeedMetersPerSecond[segment]) / (endS - startS);
        intercept = limit.HardMaximumSpeedMetersPerSecond[segment] - slope * startS;
    }

    /// <summary>
    /// Same construction, using the stopping speed limits.
    /// </summary>
    private static void GetStoppingAffineLine(
        PathSpeedLimit limit,
        int segment,
        out double slope,
        out double intercept)
    {
        var startS = limit.PathS[segment];
        var endS = limit.PathS[segment + 1];
        slope = (limit.StoppingSpeedLimitsMetersPerSecond[segment + 1] -
            limit.StoppingSpeedLimitsMetersPerSecond[segment]) / (endS - startS);
        intercept = limit.StoppingSpeedLimitsMetersPerSecond[segment] - slope * startS;
    }

    private static bool IsSupportedScale(double scale)
    {
        return scale == 1.0 || scale == 0.5 || scale == 0.25 || scale == 0.125;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
