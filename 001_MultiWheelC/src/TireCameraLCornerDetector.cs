/*
 * Finds an L-shaped corner in a 2D lidar scan on each side of the X axis, one at positive Y and
 * one at negative Y, and returns the segment joining them when their separation fits the expected
 * width. For each side, FindSide splits the points in sliding lateral bands into X-contiguous
 * runs. It fits a line along each run and a second line across it just outward of the run's tip,
 * then intersects the two into a scored candidate. Fit, FrontQuality, HasFrontSupport,
 * Extrapolation and PredictionVariance grade those lines. Detect then pairs the sides and records
 * each stage's counts and reject reasons in a fresh Diagnostics object.
 */
using System.Numerics;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

namespace MultiWheelC;

internal static class TireCameraLCornerDetector
{
    /// <summary>
    /// Non-robust entry point: it forwards with robust off, so local front segments and gap
    /// recovery stay off and the other defaults apply; the diagnostics are discarded.
    /// </summary>
    internal static LineSegment? Detect(
        IReadOnlyList<LidarPoint2D> scan,
        float guessX,
        float innerWidth,
        float widthError,
        out Corner? left,
        out Corner? right)
    {
        return Detect(scan, guessX, innerWidth, widthError, robust: false, out left, out right, out _);
    }

    /// <summary>
    /// Each side searches around |Y| = innerWidth / 2, inside an X window of ±searchHalfLengthMm
    /// around guessX. Returns null with diagnostics.RejectReason set when a side is missing, when
    /// no pair passes, or when the pair is ambiguous or out of tolerance.
    /// </summary>
    internal static LineSegment? Detect(
        IReadOnlyList<LidarPoint2D> scan,
        float guessX,
        float innerWidth,
        float widthError,
        bool robust,
        out Corner? left,
        out Corner? right,
        out Diagnostics diagnostics,
        float minPairCostMarginMm = 100f,
        float frontMinOutwardMm = 65f,
        bool localFrontSegment = false,
        float searchHalfLengthMm = 900f)
    {
        // FindSide fills the per-side counters of this object through its out fields.
        diagnostics = new Diagnostics();
        // side = 1 searches positive Y and side = -1 (below) searches negative Y; both use the
        // same half-width as the expected |Y|.
        left = FindSide(
            scan, 1, guessX, innerWidth / 2f, widthError, robust, frontMinOutwardMm,
            localFrontSegment, searchHalfLengthMm, out diagnostics.LeftCandidates,
            out diagnostics.LeftSide, out var leftOptions);
        right = FindSide(
            scan, -1, guessX, innerWidth / 2f, widthError, robust, frontMinOutwardMm,
            localFrontSegment, searchHalfLengthMm, out diagnostics.RightCandidates,
            out diagnostics.RightSide, out var rightOptions);
        // Only a missing side is retried, this time with wider X gaps tolerated inside a run.
        // Passing the first pass's SideDiagnostics makes the stage counters accumulate across both
        // passes, while the candidate count and options are replaced by the retry's.
        if (robust && localFrontSegment && left == null)
        {
            left = FindSide(
                scan, 1, guessX, innerWidth / 2f, widthError, robust, frontMinOutwardMm,
                localFrontSegment, searchHalfLengthMm, out diagnostics.LeftCandidates,
                out diagnostics.LeftSide, out leftOptions, recoverGaps: true, previousStages: diagnostics.LeftSide);
        }
        if (robust && localFrontSegment && right == null)
        {
            right = FindSide(
                scan, -1, guessX, innerWidth / 2f, widthError, robust, frontMinOutwardMm,
                localFrontSegment, searchHalfLengthMm, out diagnostics.RightCandidates,
                out diagnostics.RightSide, out rightOptions, recoverGaps: true, previousStages: diagnostics.RightSide);
        }
        if (left == null || right == null)
        {
            diagnostics.RejectReason = left == null && right == null
                ? "both_sides_missing"
                : left == null ? "left_side_missing" : "right_side_missing";
            return null;
        }

        if (robust)
        {
            // Robust mode re-pairs from all deduplicated options, not just each side's best. A
            // pair qualifies when its distance is within widthError of innerWidth and its X offset
            // is at most 250 mm. Cost, where lower is better, adds the midpoint's distance from
            // guessX, half the width error and a quarter of the X offset, minus 5% of both scores.
            // Example: midpoint 20 mm off, width 1620 vs 1600, X offset 40, scores 400 and 450
            // give 20 + 10 + 10 - 42.5 = -2.5.
            var pairs = (from l in leftOptions
                         from r in rightOptions
                         let sep = Vector2.Distance(l.Point, r.Point)
                         where Math.Abs(sep - innerWidth) <= widthError && Math.Abs(l.Point.X - r.Point.X) <= 250f
                         select new
                         {
                             Left = l,
                             Right = r,
                             Cost = Math.Abs((l.Point.X + r.Point.X) / 2f - guessX) + Math.Abs(sep - innerWidth) * 0.5 + Math.Abs(l.Point.X - r.Point.X) * 0.25 - (l.Score + r.Score) * 0.05
                         }).OrderBy(pair => pair.Cost).ToArray();
            diagnostics.ValidPairs = pairs.Length;
            if (pairs.Length == 0)
            {
                diagnostics.RejectReason = "no_same_axle_pair";
                return null;
            }

            left = pairs[0].Left;
            right = pairs[0].Right;
            diagnostics.PairWidthMm = Vector2.Distance(left.Point, right.Point);
            diagnostics.PairLongitudinalGapMm = Math.Abs(left.Point.X - right.Point.X);
            // The runner-up is the cheapest later pair whose midpoint X lies more than 300 mm from
            // the winner's, a competitor at another position along X rather than a near-duplicate.
            // If its cost exceeds the winner's by less than minPairCostMarginMm (floored at 0),
            // the result is rejected as ambiguous; with no such pair, no margin is recorded.
            var alternative = pairs.Skip(1).FirstOrDefault(p => Math.Abs((p.Left.Point.X + p.Right.Point.X - pairs[0].Left.Point.X - pairs[0].Right.Point.X) / 2f) > 300f);
            if (alternative != null)
            {
                diagnostics.PairCostMarginMm = alternative.Cost - pairs[0].Cost;
                if (diagnostics.PairCostMarginMm < Math.Max(0f, minPairCostMarginMm))
                {
                    diagnostics.RejectReason = "ambiguous_axle_pair";
                    return null;
                }
            }
        }

        // In robust mode the pair filter has already enforced these two limits; they take effect
        // on the non-robust path, where left and right are each side's single best corner.
        var pairWidth = Vector2.Distance(left.Point, right.Point);
        diagnostics.PairWidthMm = pairWidth;
        diagnostics.PairLongitudinalGapMm = Math.Abs(left.Point.X - right.Point.X);
        if (Math.Abs(pairWidth - innerWidth) > widthError)
        {
            diagnostics.RejectReason = "pair_width";
            return null;
        }
        if (Math.Abs(left.Point.X - right.Point.X) > 250f)
        {
            diagnostics.RejectReason = "pair_longitudinal_gap";
            return null;
        }

        diagnostics.RejectReason = "accepted";
        // The segment is ordered so that the cross product Src × Dst about the origin is
        // non-negative. Example: left (1000, 800) and right (1000, -800) give 1000·(-800) -
        // 800·1000 < 0, so they swap and Src becomes the right corner; with both at X = -1000 the
        // left corner stays first.
        var lineSegment = new LineSegment(left.Point, right.Point);
        if (lineSegment.Src.X * lineSegment.Dst.Y - lineSegment.Src.Y * lineSegment.Dst.X < 0)
        {
            (lineSegment.Src, lineSegment.Dst) = (lineSegment.Dst, lineSegment.Src);
        }
        return lineSegment;
    }

    /// <summary>
    /// Returns the highest-scoring corner on one side, or null. In robust mode options collects
    /// every distinct candidate, merged within 120 mm; otherwise it holds only the best.
    /// recoverGaps switches to a stricter pass that accepts only runs containing an X gap over 100
    /// mm.
    /// </summary>
    private static Corner? FindSide(
        IReadOnlyList<LidarPoint2D> scan, int side, float guessX, float expectedAbsY,
        float widthError, bool robust, float frontMinOutwardMm,
        bool localFrontSegment, float searchHalfLengthMm, out int candidateCount,
        out SideDiagnostics stages, out List<Corner> options,
        bool recoverGaps = false, SideDiagnostics? previousStages = null)
    {
        candidateCount = 0;
        stages = previousStages ?? new SideDiagnostics();
        options = [];
        // Example: expectedAbsY 800 and widthError 200 give a tolerance of 250, so bands cover |Y|
        // 550..1050, while points are kept out to 1450 so the front search can reach 400 mm
        // outward. The lower bound never drops below 100 mm.
        float heightTolerance = widthError / 2f + 150f;
        float minY = Math.Max(100f, expectedAbsY - heightTolerance);
        float maxY = expectedAbsY + heightTolerance;
        // Keeps points with d above 10 and finite coordinates inside the X window; side * p.y
        // turns both sides into positive lateral distances.
        var points = scan
            .Where(p => p.d > 10f && !float.IsNaN(p.x) && !float.IsInfinity(p.x) &&
                        !float.IsNaN(p.y) && !float.IsInfinity(p.y) &&
                        Math.Abs(p.x - guessX) <= searchHalfLengthMm && side * p.y >= minY &&
                        side * p.y <= maxY + 400f)
            .Select(p => new Vector2(p.x, p.y)).ToArray();

        Corner? best = null;
        double bestCost = double.NegativeInfinity;
        // Bands are 80 mm tall (±40) but step by only 15 mm, so the same run is seen by several
        // bands; the robust options merge below absorbs those repeats.
        for (float absY = minY; absY <= maxY; absY += 15f)
        {
            var band = points.Where(p => Math.Abs(side * p.Y - absY) <= 40f)
                .OrderBy(p => p.X).ToArray();
            int index = 0;
            while (index < band.Length)
            {
                // Find true discontinuities only; otherwise a contact segment can stretch
                // between the wall and a distant unrelated object and distort the normal fit.
                int end = index + 1;
                // A run grows while neighbours in sorted X are at most 100 mm apart, or 150 mm in
                // the recovery pass.
                while (end < band.Length && band[end].X - band[end - 1].X <=
                       (recoverGaps ? 150 : 100)) end++;
                var inner = band.Skip(index).Take(end - index).ToArray();
                index = end;
                float innerSpanX = inner[^1].X - inner[0].X;
                // A run needs at least 5 points and 100 mm of X extent before it is fitted.
                if (inner.Length < 5 || innerSpanX < 100f)
                {
                    stages.Reject(inner.Length < 5 ? "inner_support" : "inner_span", inner.Length, innerSpanX);
                    continue;
                }
                // Lists indices i where a gap over 100 mm lies between points i-1 and i. The
                // recovery pass accepts only runs the first pass would have split: at least one
                // such gap, an X extent of at most 600 mm, and at least two points on each side of
                // every gap.
                var recoveredGaps = Enumerable.Range(1, inner.Length - 1).Where(i => inner[i].X - inner[i - 1].X > 100f).ToArray();
                if (recoverGaps && (recoveredGaps.Length == 0 ||
                    innerSpanX > 600f || recoveredGaps.Any(i => i < 2 || inner.Length - i < 2)))
                {
                    stages.Reject("inner_gap_support", inner.Length, innerSpanX);
                    continue;
                }
                stages.InnerSegments++;
                // Upper median of the run's Y (index Length/2), used as the run's lateral level
                // for the front search and the apex check.
                float medianY = inner.Select(p => p.Y).OrderBy(y => y).ElementAt(inner.Length / 2);
                // tipX is the run's lower-X end when guessX ≥ 0, otherwise its higher-X end.
                // Robust mode skips about 10% of the points at that end, at least one and never
                // past the last; e.g. 25 points give tipTrim 2, the third point.
                int tipTrim = robust ? Math.Min(inner.Length - 1, Math.Max(1, inner.Length / 10)) : 0;
                float tipX = guessX >= 0 ? inner[tipTrim].X : inner[^(1 + tipTrim)].X;
                // Points within 50 mm of the tip are left out of the inner fit so the bend into
                // the front line does not tilt it; if fewer than 5 would remain, the whole run is
                // used.
                var innerCore = inner.Where(p => (guessX >= 0 ? p.X - tipX : tipX - p.X) >= 50f).ToArray();
                if (innerCore.Length < 5) innerCore = inner;
                // The inner line is Y = innerSlope·X + innerOffset and must stay within slope 0.35
                // and 30 mm RMS. The reject call refits only to tell a degenerate fit apart from a
                // slope or RMS failure.
                if (!Fit(innerCore, true, robust, out var innerSlope, out var innerOffset,
                         out var innerRms, out var innerSupport) || Math.Abs(innerSlope) > 0.35 ||
                    innerRms > 30)
                {
                    stages.Reject(
                        !Fit(innerCore, true, robust, out _, out _, out _, out _)
                            ? "inner_degenerate" : Math.Abs(innerSlope) > 0.35
                                ? "inner_slope" : "inner_rms",
                        innerCore.Length, innerCore.Max(p => p.X) - innerCore.Min(p => p.X),
                        innerSlope, innerRms);
                    continue;
                }
                stages.InnerFits++;
                // The recovery pass tightens the inner line: at least 8 inlier points spanning
                // under 180 mm, slope up to 0.25, RMS up to 12 mm, and every core point within 25
                // mm of the line.
                if (recoverGaps && ((innerSupport.Length < 8 || innerSupport.Max(p => p.X) -
                        innerSupport.Min(p => p.X) >= 180f || Math.Abs(innerSlope) > 0.25 || innerRms > 12 ||
                        innerCore.Any(p => Math.Abs(p.Y - (innerSlope * p.X + innerOffset)) > 25))))
                {
                    stages.Reject("inner_gap_geometry", innerCore.Length,
                        innerSpanX, innerSlope, innerRms);
                    continue;
                }

                // Front points lie within 75 mm of tipX and between frontMinOutwardMm and 400 mm
                // outward of medianY. They are sorted outward, so front[0] is nearest the inner
                // line. They need 5 points and 100 mm of lateral extent, or 40 mm with
                // localFrontSegment.
                var front = points.Where(p => Math.Abs(p.X - tipX) <= 75f &&
                        side * (p.Y - medianY) >= frontMinOutwardMm &&
                        side * (p.Y - medianY) <= 400f)
                    .OrderBy(p => side * p.Y).ToArray();
                if (front.Length < 5 || side * (front[^1].Y - front[0].Y) < (localFrontSegment ? 40 : 100))
                {
                    stages.Reject("front_support", front.Length,
                        front.Length < 2 ? 0 : Math.Abs(front[^1].Y - front[0].Y));
                    continue;
                }
                stages.FrontSegments++;
                // frontSupport keeps the full outward set; front may later be replaced by a
                // shorter prefix, and comparing the two references sets FrontFitMode.
                var frontSupport = front;
                // The front line is X = frontSlope·Y + frontOffset, accepted up to slope 0.4 and
                // 30 mm RMS; frontCore receives its inliers.
                bool frontFit = Fit(front, false, robust,
                    out var frontSlope, out var frontOffset, out var frontRms, out var frontCore) &&
                    Math.Abs(frontSlope) <= 0.4 && frontRms <= 30;
                if (!frontFit)
                    stages.Reject(
                        !Fit(front, false, robust, out _, out _, out _, out _)
                            ? "front_degenerate" : Math.Abs(frontSlope) > 0.4
                                ? "front_slope" : "front_rms",
                        front.Length, Math.Abs(front[^1].Y - front[0].Y), frontSlope, frontRms);
                // In robust local mode the full fit must also pass HasFrontSupport.
                if (frontFit && robust && localFrontSegment)
                    frontFit = HasFrontSupport(frontCore, innerSlope, innerOffset, frontSlope, frontOffset, frontRms, stages);
                if (localFrontSegment)
                {
                    // Tries prefixes of the front set reaching 180, 140, 100 and 60 mm outward
                    // from its first point. Each needs 5 points, fewer points than the full set,
                    // 40 mm of extent and RMS up to 20 mm. Lower FrontQuality wins, but once some
                    // front fit exists a prefix must beat the current best by at least max(1, 20%
                    // of it). If the full fit failed, its quality is infinity and the first finite
                    // prefix is taken.
                    var fullQuality = frontFit
                        ? FrontQuality(frontCore, innerSlope, innerOffset, frontSlope, frontOffset, frontRms)
                        : double.PositiveInfinity;
                    foreach (var length in new[] { 180f, 140f, 100f, 60f })
                    {
                        var segment = frontSupport.Where(p => side * (p.Y - frontSupport[0].Y) <= length).ToArray();
                        if (segment.Length < 5 || segment.Length == frontSupport.Length) continue;
                        var candidateLength = side * (segment[^1].Y - segment[0].Y);
                        if (candidateLength < 40) continue;
                        if (!Fit(segment, false, robust, out var localSlope, out var localOffset,
                             out var localRms, out var localSupport) || Math.Abs(localSlope) > 0.4 ||
                            localRms > 20)
                        {
                            stages.Reject(
                                !Fit(segment, false, robust, out _, out _, out _, out _)
                                    ? "local_front_degenerate" : Math.Abs(localSlope) > 0.4
                                        ? "local_front_slope" : "local_front_rms",
                                segment.Length, candidateLength, localSlope, localRms);
                            continue;
                        }
                        if (robust && !HasFrontSupport(
                                localSupport, innerSlope, innerOffset, localSlope, localOffset, localRms,
                                stages))
                            continue;
                        var localQuality = FrontQuality(localSupport, innerSlope, innerOffset,
                            localSlope, localOffset, localRms);
                        if (localQuality >= fullQuality || (frontFit &&
                            fullQuality - localQuality < Math.Max(1.0, Math.Abs(fullQuality) * 0.2))) continue;
                        fullQuality = localQuality;
                        front = segment;
                        frontSlope = localSlope;
                        frontOffset = localOffset;
                        frontRms = localRms;
                        frontCore = localSupport;
                        frontFit = true;
                    }
                }
                // Last resort when nothing has fitted: walk prefixes from all but one point down
                // to 5 points and take the longest one spanning 40..180 mm that fits with RMS up
                // to 20 mm.
                if (!frontFit && localFrontSegment)
                {
                    for (int count = front.Length - 1; count >= 5; count--)
                    {
                        var segment = front.Take(count).ToArray();
                        var candidateLength = side * (segment[^1].Y - segment[0].Y);
                        if (candidateLength < 40 || candidateLength > 180) continue;
                        if (!Fit(segment, false, robust, out var localSlope, out var localOffset,
                                 out var localRms, out var localSupport) || Math.Abs(localSlope) > 0.4 ||
                            localRms > 20) continue;
                        if (robust && !HasFrontSupport(
                                localSupport, innerSlope, innerOffset, localSlope, localOffset, localRms,
                                stages)) continue;
                        front = segment;
                        frontSlope = localSlope;
                        frontOffset = localOffset;
                        frontRms = localRms;
                        frontCore = localSupport;
                        frontFit = true;
                        break;
                    }
                }
                if (!frontFit)
                {
                    continue;
                }
                stages.FrontFits++;

                // Intersecting Y = a·X + b with X = c·Y + d, the variable x receives the lateral
                // coordinate (a·d + b)/(1 − a·c) and y the longitudinal one, which is why Point is
                // built as (y, x).
                double denominator = 1 - innerSlope * frontSlope;
                // Near-parallel lines give no stable intersection.
                if (Math.Abs(denominator) < 0.5) continue;

                double x = (innerSlope * frontOffset + innerOffset) / denominator;
                double y = frontSlope * x + frontOffset;
                // Fitted supports can extrapolate beyond the detected wall. Keep the apex near the
                // local normal tip, where a single rigid wall cannot adopt a parallel object edge.
                if (double.IsNaN(y) || double.IsInfinity(y) ||
                    double.IsNaN(x) || double.IsInfinity(x) ||
                    Math.Abs(y - tipX) > 100 || Math.Abs(x - medianY) > 100)
                {
                    stages.Reject("intersection_outside_tip", front.Length,
                        Math.Max(Math.Abs(y - tipX), Math.Abs(x - medianY)));
                    continue;
                }
                candidateCount++;
                stages.Corners++;
                var innerSpan = inner[^1].X - inner[0].X;
                var frontSpan = side * (front[^1].Y - front[0].Y);
                // Higher score wins. It adds the inner X extent, 3 per inner point up to 20 and a
                // fifth of the outward front extent. It subtracts 0.3 per mm the run's level
                // misses expectedAbsY, plus both RMS values. Example: 400 mm, 30 points, a 150 mm
                // front, 50 mm off level, RMS 5 and 8 give 400 + 60 + 30 − 15 − 13 = 462.
                var score = innerSpan + Math.Min(inner.Length, 20) * 3 + frontSpan * 0.2
                          - Math.Abs(side * medianY - expectedAbsY) * 0.3 - innerRms - frontRms;
                // InnerStart/End are the inner line evaluated at the run's X ends, and
                // FrontStart/End the front line at the front set's Y ends. PredictionNoise
                // combines each line's prediction variance at the apex, weighted by one plus the
                // other line's squared slope, then divided by |1 − a·c|.
                var candidate = new Corner
                {
                    Point = new((float)y, (float)x),
                    InnerStart = new(inner[0].X, (float)(innerSlope * inner[0].X + innerOffset)),
                    InnerEnd = new(inner[^1].X, (float)(innerSlope * inner[^1].X + innerOffset)),
                    FrontStart = new((float)(frontSlope * front[0].Y + frontOffset), front[0].Y),
                    FrontEnd = new((float)(frontSlope * front[^1].Y + frontOffset), front[^1].Y),
                    InnerPoints = innerCore.Length, FrontPoints = front.Length,
                    InnerRms = innerRms, FrontRms = frontRms,
                    InnerSpan = innerSupport.Max(p => p.X) - innerSupport.Min(p => p.X),
                    FrontSpan = frontCore.Max(p => p.Y) - frontCore.Min(p => p.Y),
                    InnerExtrapolation = Extrapolation(innerSupport.Select(p => (double)p.X), y),
                    FrontExtrapolation = Extrapolation(frontCore.Select(p => (double)p.Y), x),
                    InnerSlope = innerSlope, FrontSlope = frontSlope,
                    FrontFitMode = front == frontSupport ? "full" : "local",
                    InnerGapRecovery = recoverGaps, InnerSupport = innerSupport, FrontSupport = frontCore,
                    PredictionNoise = Math.Sqrt(
                        PredictionVariance(innerSupport.Select(p => (double)p.X), y, innerRms) * (1 + frontSlope * frontSlope) +
                        PredictionVariance(frontCore.Select(p => (double)p.Y), x, frontRms) * (1 + innerSlope * innerSlope)) /
                        Math.Abs(denominator),
                    Score = score
                };
                // Only robust local mode penalises the score by apex noise and by how far the apex
                // lies beyond either support.
                if (robust && localFrontSegment)
                {
                    score -= 0.25 * candidate.PredictionNoise +
                        0.01 * (candidate.InnerExtrapolation + candidate.FrontExtrapolation);
                    candidate.Score = score;
                }
                if (robust)
                {
                    // A candidate within 120 mm of an existing option replaces it only with a
                    // higher score, so repeat detections from overlapping bands collapse to one.
                    var existingIndex = options.FindIndex(existing =>
                        Vector2.Distance(existing.Point, candidate.Point) <= 120f);
                    if (existingIndex < 0) options.Add(candidate);
                    else if (candidate.Score > options[existingIndex].Score) options[existingIndex] = candidate;
                }
                // Ties keep the earlier candidate.
                if (score <= bestCost)
                    continue;
                bestCost = score;
                best = candidate;
            }
        }
        // Without robust mode, options holds only the best corner, if there is one.
        if (!robust && best != null) options.Add(best);
        return best;
    }

    /// <summary>
    /// Extra checks on a front fit's inliers: at least 5 points over 40 mm of Y, and RMS at most a
    /// fifth of that span (a 60 mm span allows 12 mm). Consecutive points may step at most 60 mm,
    /// and the apex's lateral coordinate may lie at most 60 mm beyond the support's Y range. Each
    /// failure is logged to stages.
    /// </summary>
    private static bool HasFrontSupport(Vector2[] support, double innerSlope, double innerOffset,
        double slope, double offset, double rms, SideDiagnostics stages)
    {
        var span = support.Max(p => p.Y) - support.Min(p => p.Y);
        if (support.Length < 5 || span < 40 || rms > 0.2 * span)
        {
            stages.Reject(support.Length >= 5 && span >= 40 ? "front_relative_rms" : "front_inlier_support",
                support.Length, span, slope, rms);
            return false;
        }
        for (int i = 1; i < support.Length; i++)
        {
            if (Math.Abs(support[i].Y - support[i - 1].Y) > 60)
            {
                stages.Reject("front_support_gap", support.Length, span, slope, rms);
                return false;
            }
        }
        // rawSlope holds the apex's lateral coordinate, the same expression FindSide uses for the
        // intersection.
        double rawSlope = (innerSlope * offset + innerOffset) / (1 - innerSlope * slope);
        if (Extrapolation(support.Select(p => (double)p.Y), rawSlope) > 60)
        {
            stages.Reject("front_extrapolation", support.Length, span, slope, rms);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Lower is better. Returns infinity for nearly parallel lines (|1 − a·c| &lt; 0.5) or for a
    /// support under 5 points or 40 mm. Otherwise it adds twice the prediction standard error at
    /// the apex, the RMS and 5% of the apex's extrapolation, and credits 2% of the span up to 150
    /// mm. Example: standard error 3, RMS 4, no extrapolation, span 100 give 6 + 4 − 2 = 8.
    /// </summary>
    private static double FrontQuality(Vector2[] support, double innerSlope, double innerOffset,
        double slope, double offset, double rms)
    {
        double denominator = 1 - innerSlope * slope;
        if (Math.Abs(denominator) < 0.5) return double.PositiveInfinity;
        double rawSlope = (innerSlope * offset + innerOffset) / denominator;
        var span = support.Max(p => p.Y) - support.Min(p => p.Y);
        if (support.Length < 5 || span < 40) return double.PositiveInfinity;
        return 2 * Math.Sqrt(PredictionVariance(support.Select(p => (double)p.Y), rawSlope, rms)) + rms +
            0.05 * Extrapolation(support.Select(p => (double)p.Y), rawSlope) - 0.02 * Math.Min(span, 150f);
    }

    /// <summary>
    /// Ordinary least squares of b on a, with a = X and b = Y when longitudinal and the reverse
    /// otherwise. Returns false with zeros when a's summed squared deviation is under 1. In robust
    /// mode with at least 8 points it drops points whose residual exceeds max(12, 2.5 × the
    /// upper-median residual). It then refits once, without further trimming, if 5 or more points
    /// remain and at least one was dropped; support then holds those inliers.
    /// </summary>
    private static bool Fit(
        Vector2[] points, bool longitudinal, bool robust, out double slope,
        out double offset, out double rms, out Vector2[] support)
    {
        support = points;
        var a = longitudinal ? points.Select(p => (double)p.X).ToArray() : points.Select(p => (double)p.Y).ToArray();
        var b = longitudinal ? points.Select(p => (double)p.Y).ToArray() : points.Select(p => (double)p.X).ToArray();
        double meanA = a.Average(), meanB = b.Average();
        double denominator = a.Sum(v => (v - meanA) * (v - meanA));
        if (denominator < 1) { slope = offset = rms = 0; return false; }
        slope = a.Zip(b, (av, bv) => (av - meanA) * (bv - meanB)).Sum() / denominator;
        offset = meanB - slope * meanA;
        double error = 0;
        for (int i = 0; i < a.Length; i++) error += Math.Pow(b[i] - (slope * a[i] + offset), 2);
        rms = Math.Sqrt(error / a.Length);
        if (robust && points.Length >= 8)
        {
            double fittedSlope = slope, fittedOffset = offset;
            var residuals = a.Zip(b, (av, bv) =>
                Math.Abs(bv - (fittedSlope * av + fittedOffset))).OrderBy(v => v).ToArray();
            double threshold = Math.Max(12, residuals[residuals.Length / 2] * 2.5);
            var inliers = points.Where(p =>
                Math.Abs((longitudinal ? p.Y - (fittedSlope * p.X + fittedOffset)
                                       : p.X - (fittedSlope * p.Y + fittedOffset))) <= threshold).ToArray();
            if (inliers.Length >= 5 && inliers.Length < points.Length)
                return Fit(inliers, longitudinal, false, out slope, out offset, out rms, out support);
        }
        return true;
    }

    /// <summary>
    /// Distance by which at lies outside the range of values, zero inside it; e.g. values 100..250
    /// and at = 300 give 50.
    /// </summary>
    private static double Extrapolation(IEnumerable<double> values, double at)
    {
        var ordered = values.ToArray();
        return Math.Max(0.0, Math.Max(ordered.Min() - at, at - ordered.Max()));
    }

    /// <summary>
    /// Computes noise variance × (1/n + (at − mean)² / Sxx), with the noise variance floored at 9
    /// and Sxx floored at 1. Example: 10 values, RMS 2 and at equal to the mean give 9 × 0.1 = 0.9.
    /// </summary>
    private static double PredictionVariance(IEnumerable<double> values, double at, double rms)
    {
        var ordered = values.ToArray();
        double mean = ordered.Average();
        double denominator = ordered.Sum(value => (value - mean) * (value - mean));
        // Include residual noise,  fitted-center uncertainty and extrapolation distance.
        return Math.Max(9, rms * rms) * (1.0 / ordered.Length +
            (at - mean) * (at - mean) / Math.Max(1, denominator));
    }

    /// <summary>
    /// One detected corner. Point is the apex as (X, Y); Score is what FindSide and Detect rank by;
    /// InnerSupport and FrontSupport hold the inlier points of the two fits.
    /// </summary>
    internal sealed class Corner
    {
        public Vector2 Point;
        public Vector2 InnerStart;
        public Vector2 InnerEnd;
        public Vector2 FrontStart, FrontEnd;
        public int InnerPoints, FrontPoints;
        public double InnerRms, FrontRms, Score;
        public double InnerSpan, FrontSpan;
        public double InnerExtrapolation, FrontExtrapolation;
        public double PredictionNoise;
        public double InnerSlope, FrontSlope;
        public string? FrontFitMode;
        public bool InnerGapRecovery;
        internal Vector2[]? InnerSupport, FrontSupport;
    }

    /// <summary>
    /// Per-side stage counters and reject tallies. Reject counts every occurrence of a reason but
    /// keeps details in RejectedFits only for its first occurrence.
    /// </summary>
    internal sealed class SideDiagnostics
    {
        public int InnerSegments, InnerFits, FrontSegments, FrontFits, Corners;
        public Dictionary<string, int> Rejections = [];
        public List<object> RejectedFits = [];
        internal void Reject(string reason, int count, double span,
            double? slope = null, double? rms = null)
        {
            Rejections.TryGetValue(reason, out var value);
            Rejections[reason] = value + 1;
            if (value == 0) RejectedFits.Add(new { reason, count, spanMm = span, slope, rmsMm = rms });
        }
    }

    /// <summary>
    /// Filled by Detect. RejectReason ends as "accepted" on success; the pair fields stay null when
    /// a side is missing, and PairCostMarginMm stays null without a competing pair.
    /// </summary>
    internal sealed class Diagnostics
    {
        public int LeftCandidates, RightCandidates, ValidPairs;
        public SideDiagnostics? LeftSide, RightSide;
        public string? RejectReason;
        public float? PairWidthMm, PairLongitudinalGapMm;
        public double? PairCostMarginMm;
    }
}
