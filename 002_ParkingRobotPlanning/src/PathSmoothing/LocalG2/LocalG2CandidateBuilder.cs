/*
 * Builds candidate replacement geometry for one curvature-transition region of a direction
 * segment. For each window variant and each of three derivative-scale multipliers, it places
 * boundary nodes at the window ends and at the interior transitions, joins consecutive nodes with
 * quintic Hermite spans, and samples those spans into path points. Window-end positions come from
 * the prepared reference by arc length, and node curvatures come from the transitions or the
 * segment's start curvature, so the two spans that share a node receive the same first and second
 * derivative data for it. Each span must pass a convex-hull certificate that its first derivative
 * stays away from zero; it is then bisected in parameter until every chord fits the output
 * spacing. A failure discards only that one candidate, and the total built is capped. A nested
 * TestHooks class runs named scenarios against this builder, the window planner, the region work
 * order and the path splicer.
 */
namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.Utils;

/// <summary>
/// Builds exact-position, curvature-judged Local G2 candidate geometry for all valid endpoint window variants.
/// </summary>
internal sealed class LocalG2CandidateBuilder
{
    /// <summary>
    /// Each window variant is tried with the nominal derivative scale and with scales 15% shorter
    /// and 15% longer. This list's length also enters the candidate cap in Build: 3 × 4 = 12.
    /// </summary>
    private static readonly double[] DerivativeScaleMultipliers = new[] { 1D, 0.85D, 1.15D };
    /// <summary>
    /// The smallest accepted first-derivative length in TryGetDerivatives, TryEvaluate and the hull
    /// certificate. SameArc reuses it as its tolerance, in metres and in curve parameter alike.
    /// </summary>
    private const double MinimumDerivativeNorm = 1.0E-10D;
    /// <summary>
    /// Limits the bisection depth of the derivative hull certificate. Reaching it without a
    /// certificate rejects the span.
    /// </summary>
    private const int MaximumDerivativeCertificationDepth = 40;
    /// <summary>
    /// A budget shared by every recursive call for one span. It caps the total number of
    /// certificate intervals visited, independent of depth.
    /// </summary>
    private const int MaximumDerivativeCertificationIntervals = 8192;
    /// <summary>
    /// Used as a distance tolerance in several places: for dropping coincident output points, as
    /// the base of the hull margin, and in the test comparisons.
    /// </summary>
    private const double DerivativeCertificationMargin = 1.0E-12D;
    /// <summary>
    /// Bounds the bisection in TrySubdivide. A span whose chords still exceed the spacing at this
    /// depth fails.
    /// </summary>
    private const int MaximumSubdivisionDepth = 32;

    /// <summary>
    /// Returns the candidates for one region in the order they were built; each candidate's index
    /// is its position in that list. Invalid input or an empty variant list gives an empty
    /// read-only list rather than null. Cancellation throws OperationCanceledException instead of
    /// returning a partial result.
    /// </summary>
    internal IReadOnlyList<LocalG2CandidateGeometry> Build(
        PreparedDirectionSegment originalSegment,
        LocalG2SmoothingRegion region,
        double outputSpacingMeters,
        LocalG2OptionsSnapshot options,
        CancellationToken cancellationToken)
    {
        // The region and segment must agree on segment index. The segment needs at least two
        // points, and the region at least one transition, all on the same segment.
        if (!IsValidInput(originalSegment, region, outputSpacingMeters, options))
        {
            return Empty();
        }

        // Only successful attempts are added, so candidate indices stay consecutive even when some
        // variant/multiplier pairs fail.
        List<LocalG2CandidateGeometry> candidates = new List<LocalG2CandidateGeometry>();
        // Windows form the outer loop and multipliers the inner one. Each window's nominal scale
        // is tried before its shrunk and stretched versions.
        for (int variantIndex = 0; variantIndex < region.WindowVariants.Count; variantIndex++)
        {
            LocalG2WindowVariant window = region.WindowVariants[variantIndex];
            for (int multiplierIndex = 0; multiplierIndex < DerivativeScaleMultipliers.Length; multiplierIndex++)
            {
                // Checked before each attempt, so a long region reacts to cancellation between
                // candidates as well as inside the sampling loops.
                cancellationToken.ThrowIfCancellationRequested();
                // The cap is the smaller of the configured limit and 12. For example, a configured
                // limit of 20 still stops at 12, and a limit of 2 stops after two successes.
                // Because the check comes before the next attempt, the list never grows past the
                // cap.
                if (candidates.Count >= Math.Min(options.MaximumCandidatesPerRegion, DerivativeScaleMultipliers.Length * 4))
                {
                    return ReadOnly(candidates);
                }

                LocalG2CandidateGeometry? candidate;
                // The current count is passed as the candidate index. A false return leaves the
                // out value null, so the null-forgiving add below is reached only on success.
                if (TryBuildCandidate(candidates.Count, originalSegment, region, window, DerivativeScaleMultipliers[multiplierIndex], outputSpacingMeters, cancellationToken, out candidate))
                {
                    candidates.Add(candidate!);
                }
            }
        }

        // Reached when every window and multiplier has been tried without hitting the cap.
        return ReadOnly(candidates);
    }

    /// <summary>
    /// Produces one candidate for a window and multiplier, or false on the first failing step. The
    /// steps run in order: interpolate the window ends, choose the end curvatures, collect the
    /// interior nodes, assign derivative scales, then build and sample one curve per pair of
    /// adjacent nodes.
    /// </summary>
    private static bool TryBuildCandidate(int candidateIndex,
                                          PreparedDirectionSegment segment,
                                          LocalG2SmoothingRegion region,
                                          LocalG2WindowVariant window,
                                          double multiplier,
                                          double outputSpacingMeters,
                                          CancellationToken cancellationToken,
                                          out LocalG2CandidateGeometry? candidate)
    {
        // Stays null on every failure path.
        candidate = null;
        SmoothingPoint2D startPoint;
        SmoothingPoint2D endPoint;
        string interpolationReason;
        // The window ends are placed exactly on the prepared reference polyline at their arc
        // lengths. These positions become the first and last nodes, which TryAppendPoint later
        // reproduces bit for bit.
        if (!PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, window.StartArcLengthMeters, out startPoint, out interpolationReason) ||
            !PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, window.EndArcLengthMeters, out endPoint, out interpolationReason))
        {
            return false;
        }

        // Reverse travel flips heading by π and negates curvature when converting vehicle
        // quantities to curve geometry. The same sign converts the reported curvatures at the end.
        double directionSign = segment.Direction == TravelDirection.Forward ? 1D : -1D;
        // The region holds at least one transition because IsValidInput rejects an empty list, so
        // both indexings are in range; with a single transition, first and last are the same.
        CurvatureTransition firstTransition = region.Transitions[0];
        CurvatureTransition lastTransition = region.Transitions[region.Transitions.Count - 1];
        // SameArc compares within 1e-10 m.
        bool atStart = SameArc(firstTransition.LocalArcLengthMeters, window.StartArcLengthMeters);
        bool atEnd = SameArc(lastTransition.LocalArcLengthMeters, window.EndArcLengthMeters);
        // The segment's own start curvature replaces the transition's left curvature only when the
        // window begins exactly at the first transition and the segment carries a value. This is
        // the case that StartBoundary exercises with 0.17.
        double startCurvature = atStart && segment.StartVehicleCurvaturePerMeter.HasValue
            ? segment.StartVehicleCurvaturePerMeter.Value
            : firstTransition.LeftVehicleCurvaturePerMeter;
        // The end curvature is always the last transition's right-hand value, whether or not the
        // window ends on that transition.
        double endCurvature = lastTransition.RightVehicleCurvaturePerMeter;
        if (!NumericGuard.IsFinite(startCurvature) || !NumericGuard.IsFinite(endCurvature))
        {
            return false;
        }

        // Nodes are appended in window-start, transition, window-end order. Derivative scales and
        // spans assume ascending arc length from here on.
        List<BoundaryNode> nodes = new List<BoundaryNode>();
        nodes.Add(new BoundaryNode(window.StartArcLengthMeters, startPoint.X, startPoint.Y, startPoint.Heading, startCurvature));
        for (int index = 0; index < region.Transitions.Count; index++)
        {
            CurvatureTransition transition = region.Transitions[index];
            // A transition lying on a window end is skipped. Keeping it would create a second node
            // at the same arc and a zero-length span; StartBoundary's error message refers to this
            // case.
            bool coincidentWithStart = SameArc(transition.LocalArcLengthMeters, window.StartArcLengthMeters);
            bool coincidentWithEnd = SameArc(transition.LocalArcLengthMeters, window.EndArcLengthMeters);
            if (coincidentWithStart || coincidentWithEnd)
            {
                continue;
            }

            // The interior curvature is blended linearly by position within the whole window. For
            // example, a window of 0.25 to 0.75 with a transition at 0.5 and curvatures 0 → 0.4
            // gives leftLength 0.25, totalInterval 0.5, and a node curvature of 0 + 0.4 × 0.25 /
            // 0.5 = 0.2.
            double leftLength = transition.LocalArcLengthMeters - window.StartArcLengthMeters;
            double rightLength = window.EndArcLengthMeters - transition.LocalArcLengthMeters;
            double totalInterval = leftLength + rightLength;
            // totalInterval is the window length, so a window whose end does not lie beyond its
            // start is rejected here.
            if (!NumericGuard.IsPositiveFinite(totalInterval))
            {
                return false;
            }

            double curvature = transition.LeftVehicleCurvaturePerMeter
                + ((transition.RightVehicleCurvaturePerMeter - transition.LeftVehicleCurvaturePerMeter) * leftLength / totalInterval);
            if (!NumericGuard.IsFinite(curvature))
            {
                return false;
            }

            // Interior nodes take their position and heading directly from the transition, not
            // from the reference interpolation used for the window ends.
            nodes.Add(new BoundaryNode(transition.LocalArcLengthMeters, transition.X, transition.Y, transition.VehicleHeadingRadians, curvature));
        }

        nodes.Add(new BoundaryNode(window.EndArcLengthMeters, endPoint.X, endPoint.Y, endPoint.Heading, endCurvature));
        // Fails if any node's scale is not positive, for example when two nodes share an arc
        // length or are out of order. The count check follows, so TryAssignDerivativeScales relies
        // on the start and end nodes always being present.
        if (!TryAssignDerivativeScales(nodes, multiplier) || nodes.Count < 2)
        {
            return false;
        }

        // One list collects the points of all spans, so consecutive spans append onto the shared
        // node without repeating it.
        List<SmoothingPoint2D> regionPoints = new List<SmoothingPoint2D>();
        for (int index = 1; index < nodes.Count; index++)
        {
            // Checked once per span; TrySubdivide also checks at every recursion step.
            cancellationToken.ThrowIfCancellationRequested();
            BoundaryNode left = nodes[index - 1];
            BoundaryNode right = nodes[index];
            QuinticHermiteCurve2D curve;
            // Each span receives the same derivative data for a shared node as its neighbour does,
            // since both read the same BoundaryNode.
            if (!TryCreateCurve(left, right, directionSign, out curve))
            {
                return false;
            }

            // The first span also emits its starting node. Each span then emits its interior
            // samples and its end node.
            if (!TryAppendCurveSamples(curve, left, right, segment, outputSpacingMeters, regionPoints, cancellationToken))
            {
                return false;
            }
        }

        // A window of one degenerate span cannot pass, because at least the start and end must be
        // present.
        if (regionPoints.Count < 2)
        {
            return false;
        }

        // The vehicle-frame curvatures are reported as chosen. The geometric ones are multiplied
        // by the direction sign, so under reverse travel every non-zero pair has opposite signs;
        // the Reverse scenario checks this.
        candidate = new LocalG2CandidateGeometry(candidateIndex,
                                                 segment.SegmentIndex,
                                                 window.StartArcLengthMeters,
                                                 window.EndArcLengthMeters,
                                                 window.LeftWindowLengthMeters,
                                                 window.RightWindowLengthMeters,
                                                 regionPoints,
                                                 startCurvature,
                                                 endCurvature,
                                                 directionSign * startCurvature,
                                                 directionSign * endCurvature,
                                                 true);
        return true;
    }

    /// <summary>
    /// Sets each node's first-derivative length from its arc-length spacing. End nodes use their
    /// single neighbouring gap, and interior nodes use the mean of the two gaps; the result is
    /// multiplied by the multiplier. For nodes at 0.25, 0.5 and 0.75 with multiplier 0.85, every
    /// base scale is 0.25 and every scale is 0.2125.
    /// </summary>
    private static bool TryAssignDerivativeScales(List<BoundaryNode> nodes, double multiplier)
    {
        // A zero, negative, NaN or infinite multiplier fails at once, before any node is
        // rewritten.
        if (!NumericGuard.IsPositiveFinite(multiplier))
        {
            return false;
        }

        for (int index = 0; index < nodes.Count; index++)
        {
            double baseScale;
            // Index 0 reads nodes[1], which TryBuildCandidate guarantees by always adding both
            // window ends.
            if (index == 0)
            {
                baseScale = nodes[1].ArcLengthMeters - nodes[0].ArcLengthMeters;
            }
            else if (index == nodes.Count - 1)
            {
                baseScale = nodes[index].ArcLengthMeters - nodes[index - 1].ArcLengthMeters;
            }
            else
            {
                // The mean of the left and right gaps. For nodes at 0, 0.4 and 0.5, the middle
                // node gets (0.4 + 0.1) / 2 = 0.25.
                baseScale = ((nodes[index].ArcLengthMeters - nodes[index - 1].ArcLengthMeters)
                    + (nodes[index + 1].ArcLengthMeters - nodes[index].ArcLengthMeters)) / 2D;
            }

            // A non-positive gap, such as from coincident or reversed nodes, makes the scale
            // non-positive and rejects the whole candidate.
            double scale = baseScale * multiplier;
            if (!NumericGuard.IsPositiveFinite(scale))
            {
                return false;
            }

            // BoundaryNode is an immutable struct, so the list slot is replaced with a copy that
            // carries the scale.
            nodes[index] = nodes[index].WithDerivativeScale(scale);
        }

        return true;
    }

    /// <summary>
    /// Converts both nodes to position, first-derivative and second-derivative vectors and hands
    /// them to the quintic Hermite factory. The factory's failure reason is discarded, and a
    /// failure simply rejects the candidate.
    /// </summary>
    private static bool TryCreateCurve(BoundaryNode left,
                                       BoundaryNode right,
                                       double directionSign,
                                       out QuinticHermiteCurve2D curve)
    {
        curve = null!;
        double leftDx;
        double leftDy;
        double leftDdx;
        double leftDdy;
        double rightDx;
        double rightDy;
        double rightDdx;
        double rightDdy;
        // Both ends use the same direction sign, so the whole span is built in the geometric frame
        // of the segment's travel direction.
        if (!TryGetDerivatives(left, directionSign, out leftDx, out leftDy, out leftDdx, out leftDdy) ||
            !TryGetDerivatives(right, directionSign, out rightDx, out rightDy, out rightDdx, out rightDdy))
        {
            return false;
        }

        string reason;
        return QuinticHermiteCurve2D.TryCreate(left.X, left.Y, leftDx, leftDy, leftDdx, leftDdy,
                                               right.X, right.Y, rightDx, rightDy, rightDdx, rightDdy,
                                               out curve, out reason);
    }

    /// <summary>
    /// Converts a node into the derivatives of a curve with parameter speed s = DerivativeScale.
    /// The tangent is s·(cos θ, sin θ) and the second derivative is s²·κ·(−sin θ, cos θ), the
    /// curvature term along the left normal with no tangential acceleration. For θ = 0, κ = 0.4 and
    /// s = 0.25, this gives a first derivative of (0.25, 0) and a second of (0, 0.025).
    /// </summary>
    private static bool TryGetDerivatives(BoundaryNode node,
                                          double directionSign,
                                          out double dx,
                                          out double dy,
                                          out double ddx,
                                          out double ddy)
    {
        dx = dy = ddx = ddy = 0D;
        // Under reverse travel, the geometric tangent points opposite the vehicle heading, hence
        // the subtraction of π.
        double baseHeading = directionSign > 0D ? node.VehicleHeadingRadians : node.VehicleHeadingRadians - Math.PI;
        // The curvature sign follows the same frame change: a reverse node with vehicle curvature
        // 0.2 enters the curve as −0.2.
        double baseCurvature = directionSign * node.VehicleCurvaturePerMeter;
        double cosine = Math.Cos(baseHeading);
        double sine = Math.Sin(baseHeading);
        // This unit vector is the left-hand normal of the tangent (cos, sin), rotated by +90°.
        double unitSecondX = -sine;
        double unitSecondY = cosine;

        dx = node.DerivativeScale * cosine;
        dy = node.DerivativeScale * sine;
        ddx = (node.DerivativeScale * node.DerivativeScale) * baseCurvature * unitSecondX;
        ddy = (node.DerivativeScale * node.DerivativeScale) * baseCurvature * unitSecondY;
        // The tangent length equals the scale, so this check rejects a scale below 1e-10 as well
        // as any non-finite component.
        return NumericGuard.IsFinite(dx) && NumericGuard.IsFinite(dy) && NumericGuard.IsFinite(ddx) && NumericGuard.IsFinite(ddy)
            && Math.Sqrt((dx * dx) + (dy * dy)) >= MinimumDerivativeNorm;
    }

    /// <summary>
    /// Samples one span into the output. It first proves that the span's first derivative never
    /// comes near zero, then emits the start point only for the first span, then appends the rest
    /// by recursive bisection. A false return means the span was rejected and leaves the output
    /// partly filled; the caller discards it.
    /// </summary>
    private static bool TryAppendCurveSamples(QuinticHermiteCurve2D curve,
                                              BoundaryNode left,
                                              BoundaryNode right,
                                              PreparedDirectionSegment segment,
                                              double outputSpacingMeters,
                                              List<SmoothingPoint2D> output,
                                              CancellationToken cancellationToken)
    {
        // The certificate covers the entire parameter interval, not only the sampled points, so a
        // span that stops or cusps between samples is refused.
        if (!TryCertifyDerivativeLowerBound(curve))
        {
            return false;
        }

        CurveSample sampleLeft;
        CurveSample sampleRight;
        // The end samples seed the bisection. Evaluating them can also fail on a non-finite or
        // stationary endpoint.
        if (!TryEvaluate(curve, 0D, out sampleLeft) || !TryEvaluate(curve, 1D, out sampleRight))
        {
            return false;
        }

        // Only the first span emits its left end; later spans start where the previous one ended
        // and would otherwise repeat that node.
        if (output.Count == 0 && !TryAppendPoint(sampleLeft, left, right, segment, output))
        {
            return false;
        }

        return TrySubdivide(curve, left, right, segment, outputSpacingMeters, 0D, sampleLeft, 1D, sampleRight,
                            0, output, cancellationToken);
    }

    /// <summary>
    /// Recursively bisects [u0, u1] in parameter until the straight chord between the end samples
    /// is no longer than the output spacing, then appends the right-hand sample. The left half is
    /// recursed before the right, so points arrive in increasing parameter order. The chord test
    /// looks only at the two end samples.
    /// </summary>
    private static bool TrySubdivide(QuinticHermiteCurve2D curve,
                                     BoundaryNode left,
                                     BoundaryNode right,
                                     PreparedDirectionSegment segment,
                                     double outputSpacingMeters,
                                     double u0,
                                     CurveSample sample0,
                                     double u1,
                                     CurveSample sample1,
                                     int depth,
                                     List<SmoothingPoint2D> output,
                                     CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // For a 0.25 m span at about uniform speed with 0.025 m spacing, chords of 0.125, 0.0625
        // and 0.03125 are still too long, and 0.015625 passes. Each leaf sits at depth 4, and the
        // span contributes 16 points.
        if (Distance(sample0, sample1) <= outputSpacingMeters)
        {
            return TryAppendPoint(sample1, left, right, segment, output);
        }

        // At depth 32 the parameter step is 2^-32. A chord that is still too long there rejects
        // the candidate.
        if (depth >= MaximumSubdivisionDepth)
        {
            return false;
        }

        // Appended parameters are therefore dyadic with a denominator of at most 2^32. The nearest
        // ones to 0 and 1 lie 2^-32 ≈ 2.3e-10 away, beyond SameArc's 1e-10, so only true endpoints
        // snap to the node positions.
        double middleParameter = (u0 + u1) * 0.5D;
        CurveSample middle;
        // Short-circuit evaluation stops at the first failure, so later halves are not sampled
        // once a point has been rejected.
        return TryEvaluate(curve, middleParameter, out middle) &&
               TrySubdivide(curve, left, right, segment, outputSpacingMeters, u0, sample0, middleParameter, middle,
                            depth + 1, output, cancellationToken) &&
               TrySubdivide(curve, left, right, segment, outputSpacingMeters, middleParameter, middle, u1, sample1,
                            depth + 1, output, cancellationToken);
    }

    /// <summary>
    /// Converts one curve sample into an output point and appends it, or returns false. Clearance
    /// comes from the reference, position from the curve except at the exact nodes, and heading
    /// from the curve tangent.
    /// </summary>
    private static bool TryAppendPoint(CurveSample sample,
                                       BoundaryNode left,
                                       BoundaryNode right,
                                       PreparedDirectionSegment segment,
                                       List<SmoothingPoint2D> output)
    {
        // Arc length is interpolated linearly in parameter between the node arcs, not measured
        // along the curve. For nodes at 0.25 and 0.5, the parameter 0.5 maps to 0.375.
        double arcLength = left.ArcLengthMeters + ((right.ArcLengthMeters - left.ArcLengthMeters) * sample.Parameter);
        SmoothingPoint2D reference;
        string reason;
        // Only the reference point's body clearance is used. A failed interpolation rejects the
        // point and with it the candidate.
        if (!PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, arcLength, out reference, out reason))
        {
            return false;
        }

        // The interval endpoints are the calculated exact boundary incidence points. Curve evaluations would change
        // an already exact floating-point boundary, while the pass-through reference retains the prepared clearance.
        double x = SameArc(sample.Parameter, 0D) ? left.X : SameArc(sample.Parameter, 1D) ? right.X : sample.X;
        double y = SameArc(sample.Parameter, 0D) ? left.Y : SameArc(sample.Parameter, 1D) ? right.Y : sample.Y;
        // The heading comes from the tangent direction rather than the nodes, so interior samples
        // follow the fitted curve.
        double geometricHeading = Math.Atan2(sample.Dy, sample.Dx);
        // Adding π turns the geometric tangent back into the vehicle heading under reverse travel,
        // mirroring TryGetDerivatives.
        double vehicleHeading = segment.Direction == TravelDirection.Forward ? geometricHeading : geometricHeading + Math.PI;
        if (!NumericGuard.IsFinite(x) || !NumericGuard.IsFinite(y) || !NumericGuard.IsFinite(geometricHeading) || !NumericGuard.IsFinite(vehicleHeading))
        {
            return false;
        }

        // A point within 1e-12 m of the previous one rejects the candidate instead of being
        // silently dropped.
        if (output.Count > 0 && Distance(output[output.Count - 1], x, y) <= DerivativeCertificationMargin)
        {
            return false;
        }

        // The normalized heading and the raw vehicle heading are both stored. The gear-switch flag
        // is false, and each point is tagged as LocalG2Transition.
        output.Add(new SmoothingPoint2D(x,
                                        y,
                                        arcLength,
                                        AngleMath.NormalizeRadians(vehicleHeading),
                                        vehicleHeading,
                                        reference.BodyClearance,
                                        false,
                                        SmoothedPathPointSource.LocalG2Transition));
        return true;
    }

    /// <summary>
    /// Evaluates the curve at one parameter and keeps only the position and first derivative,
    /// failing on any non-finite value or a tangent shorter than 1e-10.
    /// </summary>
    private static bool TryEvaluate(QuinticHermiteCurve2D curve, double parameter, out CurveSample sample)
    {
        sample = default(CurveSample);
        double x;
        double y;
        double dx;
        double dy;
        double ddx;
        double ddy;
        // The second derivatives are read only to be checked for finiteness.
        curve.Evaluate(parameter, out x, out y, out dx, out dy, out ddx, out ddy);
        double norm = Math.Sqrt((dx * dx) + (dy * dy));
        if (!NumericGuard.IsFinite(x) || !NumericGuard.IsFinite(y) || !NumericGuard.IsFinite(dx) || !NumericGuard.IsFinite(dy)
            || !NumericGuard.IsFinite(ddx) || !NumericGuard.IsFinite(ddy) || !NumericGuard.IsFinite(norm) || norm < MinimumDerivativeNorm)
        {
            return false;
        }

        sample = new CurveSample(parameter, x, y, dx, dy);
        return true;
    }

    /// <summary>
    /// Proves that |r′(u)| &gt; 1e-10 on all of [0, 1]. It rewrites the quartic derivative in
    /// Bernstein form, then applies the hull test with bisection under a shared interval budget. A
    /// false return means no proof was found; it does not show that a zero exists.
    /// </summary>
    private static bool TryCertifyDerivativeLowerBound(QuinticHermiteCurve2D curve)
    {
        DerivativeControlPoint d0;
        DerivativeControlPoint d1;
        DerivativeControlPoint d2;
        DerivativeControlPoint d3;
        DerivativeControlPoint d4;
        // Fails if the end or middle evaluations yield non-finite control points.
        if (!TryCreateDerivativeBezierControls(curve, out d0, out d1, out d2, out d3, out d4))
        {
            return false;
        }

        // The counter starts at zero for each span and is passed by reference, so both halves of
        // every split draw on the same 8192 limit.
        int visitedIntervals = 0;
        return TryCertifyDerivativeLowerBound(d0, d1, d2, d3, d4, 0, ref visitedIntervals);
    }

    /// <summary>
    /// Recovers the five Bernstein control points of the quartic r′ from three evaluations. For a
    /// quartic Bézier, B′(0) = 4(d1 − d0) and B′(1) = 4(d4 − d3), which gives d1 = r′(0) + r″(0)/4
    /// and d3 = r′(1) − r″(1)/4. At the midpoint, B(0.5) = (d0 + 4d1 + 6d2 + 4d3 + d4)/16, which is
    /// solved for d2.
    /// </summary>
    private static bool TryCreateDerivativeBezierControls(QuinticHermiteCurve2D curve,
                                                          out DerivativeControlPoint d0,
                                                          out DerivativeControlPoint d1,
                                                          out DerivativeControlPoint d2,
                                                          out DerivativeControlPoint d3,
                                                          out DerivativeControlPoint d4)
    {
        d0 = d1 = d2 = d3 = d4 = default(DerivativeControlPoint);
        double start0;
        double start1;
        double startBeta0;
        double startBeta1;
        double startGamma0;
        double startGamma1;
        // At u = 0, the third and fourth outputs are the first derivative and the last two are the
        // second derivative, following the out-parameter order used in TryEvaluate.
        curve.Evaluate(0D, out start0, out start1, out startBeta0, out startBeta1, out startGamma0, out startGamma1);
        double middle0;
        double middle1;
        double middleBeta0;
        double middleBeta1;
        // Only the midpoint first derivative is needed, for solving d2.
        curve.Evaluate(0.5D, out middle0, out middle1, out middleBeta0, out middleBeta1, out _, out _);
        double end0;
        double end1;
        double endBeta0;
        double endBeta1;
        double endGamma0;
        double endGamma1;
        curve.Evaluate(1D, out end0, out end1, out endBeta0, out endBeta1, out endGamma0, out endGamma1);

        // The end control points equal the derivative values at the span's ends.
        d0 = new DerivativeControlPoint(startBeta0, startBeta1);
        // For example, r′(0) = (0.25, 0) and r″(0) = (0, 0.025) give d1 = (0.25, 0.00625).
        d1 = new DerivativeControlPoint(startBeta0 + startGamma0 / 4D, startBeta1 + startGamma1 / 4D);
        d4 = new DerivativeControlPoint(endBeta0, endBeta1);
        d3 = new DerivativeControlPoint(endBeta0 - endGamma0 / 4D, endBeta1 - endGamma1 / 4D);
        // Solves 16·r′(0.5) = d0 + 4d1 + 6d2 + 4d3 + d4 for d2 in each coordinate.
        d2 = new DerivativeControlPoint((16D * middleBeta0 - d0.X - 4D * d1.X - 4D * d3.X - d4.X) / 6D,
                                        (16D * middleBeta1 - d0.Y - 4D * d1.Y - 4D * d3.Y - d4.Y) / 6D);
        return d0.IsFinite && d1.IsFinite && d2.IsFinite && d3.IsFinite && d4.IsFinite;
    }

    /// <summary>
    /// Certifies one sub-interval given its five control points. It succeeds when the origin lies
    /// farther than 1e-10 plus the margin from their convex hull; otherwise it splits the interval
    /// in half and requires both halves to succeed. It fails when the depth or the shared interval
    /// budget is exhausted.
    /// </summary>
    private static bool TryCertifyDerivativeLowerBound(DerivativeControlPoint d0,
                                                       DerivativeControlPoint d1,
                                                       DerivativeControlPoint d2,
                                                       DerivativeControlPoint d3,
                                                       DerivativeControlPoint d4,
                                                       int depth,
                                                       ref int visitedIntervals)
    {
        // The increment happens before the test, so the 8193rd visited interval fails.
        if (++visitedIntervals > MaximumDerivativeCertificationIntervals)
        {
            return false;
        }

        double originToHullDistance;
        double margin;
        // Fails on non-finite control points or a non-finite distance.
        if (!TryGetOriginToConvexHullDistance(d0, d1, d2, d3, d4, out originToHullDistance, out margin))
        {
            return false;
        }

        // The derivative d'(u) lies inside the convex hull of its Bezier control points for all u in the interval.
        if (originToHullDistance > MinimumDerivativeNorm + margin)
        {
            // The hull bound holds across this whole sub-interval, so no further splitting is
            // needed here.
            return true;
        }

        // A genuine zero of r′ keeps the origin inside some hull at every depth, so such a span
        // always ends here or at the interval budget.
        if (depth >= MaximumDerivativeCertificationDepth)
        {
            return false;
        }

        // One De Casteljau subdivision at u = 0.5 splits the quartic into two halves that share the middle control point;
        // both halves must be certified.
        DerivativeControlPoint left01 = Midpoint(d0, d1);
        // Each level averages adjacent points, and the final average is B(0.5). The left half
        // keeps d0 and the first point of each level; the right half keeps the last point of each
        // level and d4.
        DerivativeControlPoint middle12 = Midpoint(d1, d2);
        DerivativeControlPoint right23 = Midpoint(d2, d3);
        DerivativeControlPoint right34 = Midpoint(d3, d4);
        DerivativeControlPoint left012 = Midpoint(left01, middle12);
        DerivativeControlPoint middle123 = Midpoint(middle12, right23);
        DerivativeControlPoint right234 = Midpoint(right23, right34);
        DerivativeControlPoint left0123 = Midpoint(left012, middle123);
        DerivativeControlPoint right1234 = Midpoint(middle123, right234);
        DerivativeControlPoint middle = Midpoint(left0123, right1234);
        // Averaging large finite values can overflow to infinity, which rejects the span.
        if (!left01.IsFinite || !middle12.IsFinite || !right23.IsFinite || !right34.IsFinite
            || !left012.IsFinite || !middle123.IsFinite || !right234.IsFinite || !left0123.IsFinite
            || !right1234.IsFinite || !middle.IsFinite)
        {
            return false;
        }

        // The left half is fully certified before the right half starts, and each level adds one
        // to the depth.
        return TryCertifyDerivativeLowerBound(d0, left01, left012, left0123, middle, depth + 1, ref visitedIntervals)
            && TryCertifyDerivativeLowerBound(middle, right1234, right234, right34, d4, depth + 1, ref visitedIntervals);
    }

    /// <summary>
    /// Returns the distance from the origin to the convex hull of the five points, or 0 when the
    /// hull contains the origin within tolerance. Non-finite input yields false.
    /// </summary>
    private static bool TryGetOriginToConvexHullDistance(DerivativeControlPoint d0,
                                                         DerivativeControlPoint d1,
                                                         DerivativeControlPoint d2,
                                                         DerivativeControlPoint d3,
                                                         DerivativeControlPoint d4,
                                                         out double distance,
                                                         out double margin)
    {
        distance = 0D;
        margin = 0D;
        // A copy lets the triangle and segment loops index the points.
        DerivativeControlPoint[] points = new DerivativeControlPoint[] { d0, d1, d2, d3, d4 };
        // The scale is the largest absolute coordinate of all points. For a largest coordinate of
        // 250, the margin is 1e-12 × 250 = 2.5e-10; for small data it stays at 1e-12.
        double scale = 0D;
        for (int index = 0; index < points.Length; index++)
        {
            if (!points[index].IsFinite)
            {
                return false;
            }

            scale = Math.Max(scale, Math.Max(Math.Abs(points[index].X), Math.Abs(points[index].Y)));
        }

        if (!NumericGuard.IsFinite(scale))
        {
            return false;
        }

        // The margin scales with the finite derivative data and absorbs only floating-point representation error.
        margin = DerivativeCertificationMargin * Math.Max(1D, scale);
        // A planar hull of five points is the union of the triangles on its points, so testing all
        // ten triples decides containment. On the first hit the distance stays 0, which forces a
        // split.
        for (int first = 0; first < points.Length - 2; first++)
        {
            for (int second = first + 1; second < points.Length - 1; second++)
            {
                for (int third = second + 1; third < points.Length; third++)
                {
                    if (ContainsOrigin(points[first], points[second], points[third], margin))
                    {
                        return true;
                    }
                }
            }
        }

        // When the origin lies outside, its nearest hull point lies on an edge between two control
        // points. Checking every pair and every vertex therefore yields the exact distance.
        distance = double.PositiveInfinity;
        for (int first = 0; first < points.Length; first++)
        {
            // Math.Min returns NaN when either argument is NaN, so one NaN from DistanceToSegment
            // propagates through the loop and fails the final check.
            distance = Math.Min(distance, points[first].Norm);
            for (int second = first + 1; second < points.Length; second++)
            {
                distance = Math.Min(distance, DistanceToSegment(points[first], points[second]));
            }
        }

        return NumericGuard.IsFinite(distance);
    }

    /// <summary>
    /// Tests whether the origin lies in the closed triangle, widened by a tolerance. Any non-finite
    /// intermediate returns true, which makes the caller split the interval rather than accept it.
    /// </summary>
    private static bool ContainsOrigin(DerivativeControlPoint first,
                                       DerivativeControlPoint second,
                                       DerivativeControlPoint third,
                                       double margin)
    {
        // ab and ac are the x offsets of the second and third points from the first, and bc is the
        // y offset of the third.
        double ab = second.X - first.X;
        double ac = third.X - first.X;
        double bc = third.Y - first.Y;
        // Twice the signed area of the triangle. Zero means the three points are collinear.
        double determinant = (ab * bc) - ((second.Y - first.Y) * ac);
        // Cross(p, q) has the sign of the origin's side relative to the edge p→q. The origin is
        // inside when all three share a sign, in either winding.
        double firstCross = Cross(first, second);
        double secondCross = Cross(second, third);
        double thirdCross = Cross(third, first);
        if (!NumericGuard.IsFinite(determinant) || !NumericGuard.IsFinite(firstCross)
            || !NumericGuard.IsFinite(secondCross) || !NumericGuard.IsFinite(thirdCross))
        {
            return true;
        }

        // The tolerance grows with the largest vertex length, for example margin × 3 for a vertex
        // of length 3.
        double scale = margin * Math.Max(1D, Math.Max(first.Norm, Math.Max(second.Norm, third.Norm)));
        if (!NumericGuard.IsFinite(scale))
        {
            return true;
        }

        // For a flat triangle the sign test would be unreliable, so the origin counts as inside
        // only when it lies on one of the three edges.
        if (Math.Abs(determinant) <= scale)
        {
            return IsOriginOnSegment(first, second, margin) || IsOriginOnSegment(second, third, margin)
                || IsOriginOnSegment(third, first, margin);
        }

        // The first clause covers counter-clockwise triangles and the second clockwise ones. Each
        // allows small negative or positive cross values so that the origin on an edge counts as
        // contained.
        return (firstCross >= -scale && secondCross >= -scale && thirdCross >= -scale)
            || (firstCross <= scale && secondCross <= scale && thirdCross <= scale);
    }

    /// <summary>
    /// Reports whether the origin lies on the segment within tolerance. Non-finite input returns
    /// true, keeping ContainsOrigin's cautious answer.
    /// </summary>
    private static bool IsOriginOnSegment(DerivativeControlPoint start, DerivativeControlPoint end, double margin)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        // This is the squared segment length, used both for the perpendicular distance and for the
        // projection range.
        double denominatorSquared = (dx * dx) + (dy * dy);
        if (!NumericGuard.IsFinite(denominatorSquared))
        {
            return true;
        }

        // A zero-length segment is a single point, so the check reduces to its distance from the
        // origin.
        if (denominatorSquared == 0D)
        {
            return start.Norm <= margin;
        }

        double denominator = Math.Sqrt(denominatorSquared);
        // Cross(start, end) equals start × (end − start). Dividing its absolute value by the
        // length gives the origin's distance to the line.
        double cross = Cross(start, end);
        // The projection of the origin onto the segment, scaled by the squared length: t = dot /
        // denominatorSquared must lie in [0, 1].
        double dot = -((start.X * dx) + (start.Y * dy));
        if (!NumericGuard.IsFinite(denominator) || !NumericGuard.IsFinite(cross) || !NumericGuard.IsFinite(dot))
        {
            return true;
        }

        // Both tolerances scale with the segment length. A unit-length segment uses the bare
        // margin; a length-4 segment uses 4 × margin.
        double crossMargin = margin * Math.Max(1D, denominator);
        double parameterMargin = margin * Math.Max(1D, denominator);
        if (!NumericGuard.IsFinite(crossMargin) || !NumericGuard.IsFinite(parameterMargin))
        {
            return true;
        }

        // The perpendicular distance must be within tolerance, and the projection must fall
        // between the ends with some slack at each side.
        return Math.Abs(cross) <= crossMargin && dot >= -parameterMargin && dot <= denominatorSquared + parameterMargin;
    }

    /// <summary>
    /// Returns the Euclidean distance from the origin to the closed segment, or NaN on non-finite
    /// intermediates so the caller fails.
    /// </summary>
    private static double DistanceToSegment(DerivativeControlPoint start, DerivativeControlPoint end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        // The squared segment length.
        double denominator = (dx * dx) + (dy * dy);
        if (!NumericGuard.IsFinite(denominator))
        {
            return double.NaN;
        }

        // A degenerate segment has only its start point.
        if (denominator == 0D)
        {
            return start.Norm;
        }

        // The unclamped projection parameter of the origin onto the line through the segment.
        double parameter = -((start.X * dx) + (start.Y * dy)) / denominator;
        if (!NumericGuard.IsFinite(parameter))
        {
            return double.NaN;
        }

        // Clamping to [0, 1] picks the nearer endpoint when the projection falls outside. For
        // start (1, 1) and end (2, 1), t = −1 clamps to 0, giving √2.
        parameter = Math.Max(0D, Math.Min(1D, parameter));
        double closestX = start.X + (parameter * dx);
        double closestY = start.Y + (parameter * dy);
        return Math.Sqrt((closestX * closestX) + (closestY * closestY));
    }

    /// <summary>
    /// Used by the De Casteljau split at u = 0.5.
    /// </summary>
    private static DerivativeControlPoint Midpoint(DerivativeControlPoint left, DerivativeControlPoint right)
    {
        return new DerivativeControlPoint((left.X + right.X) / 2D, (left.Y + right.Y) / 2D);
    }

    /// <summary>
    /// The z component of the 2D cross product. It is positive when right lies counter-clockwise
    /// from left.
    /// </summary>
    private static double Cross(DerivativeControlPoint left, DerivativeControlPoint right)
    {
        return (left.X * right.Y) - (left.Y * right.X);
    }

    /// <summary>
    /// Checks the preconditions Build relies on. The parameters are nullable here, so null
    /// arguments are rejected rather than dereferenced. Window variants are not inspected; an empty
    /// list simply leads to no candidates.
    /// </summary>
    private static bool IsValidInput(PreparedDirectionSegment? segment,
                                     LocalG2SmoothingRegion? region,
                                     double outputSpacingMeters,
                                     LocalG2OptionsSnapshot? options)
    {
        // The output spacing must be positive and finite because TrySubdivide compares chords
        // against it.
        if (segment == null || region == null || options == null || segment.SegmentIndex != region.SegmentIndex ||
            !NumericGuard.IsPositiveFinite(outputSpacingMeters) || segment.Points == null || segment.Points.Count < 2 ||
            region.Transitions == null || region.Transitions.Count == 0 || region.WindowVariants == null)
        {
            return false;
        }

        // Every transition must exist and belong to the same segment, since its position and
        // heading are used directly as node data.
        for (int index = 0; index < region.Transitions.Count; index++)
        {
            CurvatureTransition transition = region.Transitions[index];
            if (transition == null || transition.SegmentIndex != segment.SegmentIndex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Straight-line distance between two samples, used as the chord in the bisection test.
    /// </summary>
    private static double Distance(CurveSample left, CurveSample right)
    {
        return Distance(left.X, left.Y, right.X, right.Y);
    }

    private static double Distance(SmoothingPoint2D point, double x, double y)
    {
        return Distance(point.X, point.Y, x, y);
    }

    /// <summary>
    /// Plain Euclidean distance shared by the overloads above.
    /// </summary>
    private static double Distance(double x0, double y0, double x1, double y1)
    {
        double dx = x1 - x0;
        double dy = y1 - y0;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Two values within 1e-10 count as equal. This is applied to arc lengths in metres and to
    /// curve parameters.
    /// </summary>
    private static bool SameArc(double left, double right)
    {
        return Math.Abs(left - right) <= MinimumDerivativeNorm;
    }

    /// <summary>
    /// A fresh empty list wrapped read-only, so callers always receive a non-null list.
    /// </summary>
    private static IReadOnlyList<LocalG2CandidateGeometry> Empty()
    {
        return new ReadOnlyCollection<LocalG2CandidateGeometry>(new List<LocalG2CandidateGeometry>());
    }

    /// <summary>
    /// ReadOnlyCollection wraps the list without copying. The builder's local list is not used
    /// again after this call.
    /// </summary>
    private static IReadOnlyList<LocalG2CandidateGeometry> ReadOnly(List<LocalG2CandidateGeometry> values)
    {
        return new ReadOnlyCollection<LocalG2CandidateGeometry>(values);
    }

    /// <summary>
    /// A node of the curve chain: its arc position, its pose, its vehicle-frame curvature, and the
    /// parameter speed of the spans meeting there.
    /// </summary>
    private readonly struct BoundaryNode
    {
        /// <summary>
        /// Leaves DerivativeScale at 0. A node in that state fails TryGetDerivatives, so
        /// TryAssignDerivativeScales must run before any curve is built.
        /// </summary>
        internal BoundaryNode(double arcLengthMeters, double x, double y, double vehicleHeadingRadians, double vehicleCurvaturePerMeter)
        {
            ArcLengthMeters = arcLengthMeters;
            X = x;
            Y = y;
            VehicleHeadingRadians = vehicleHeadingRadians;
            VehicleCurvaturePerMeter = vehicleCurvaturePerMeter;
            DerivativeScale = 0D;
        }

        private BoundaryNode(double arcLengthMeters,
                             double x,
                             double y,
                             double vehicleHeadingRadians,
                             double vehicleCurvaturePerMeter,
                             double derivativeScale)
        {
            ArcLengthMeters = arcLengthMeters;
            X = x;
            Y = y;
            VehicleHeadingRadians = vehicleHeadingRadians;
            VehicleCurvaturePerMeter = vehicleCurvaturePerMeter;
            DerivativeScale = derivativeScale;
        }

        internal double ArcLengthMeters { get; }

        internal double X { get; }

        internal double Y { get; }

        internal double VehicleHeadingRadians { get; }

        internal double VehicleCurvaturePerMeter { get; }

        /// <summary>
        /// The length of the first derivative at this node, in metres per unit parameter.
        /// </summary>
        internal double DerivativeScale { get; }

        /// <summary>
        /// Returns a copy with the scale set; the original value is left unchanged.
        /// </summary>
        internal BoundaryNode WithDerivativeScale(double derivativeScale)
        {
            return new BoundaryNode(ArcLengthMeters, X, Y, VehicleHeadingRadians, VehicleCurvaturePerMeter, derivativeScale);
        }
    }

    /// <summary>
    /// One evaluated point: its parameter, its position, and its first derivative for the heading.
    /// The second derivative is not kept.
    /// </summary>
    private readonly struct CurveSample
    {
        internal CurveSample(double parameter, double x, double y, double dx, double dy)
        {
            Parameter = parameter;
            X = x;
            Y = y;
            Dx = dx;
            Dy = dy;
        }

        internal double Parameter { get; }

        internal double X { get; }

        internal double Y { get; }

        internal double Dx { get; }

        internal double Dy { get; }
    }

    /// <summary>
    /// A 2D vector used as a Bernstein control point of the derivative curve.
    /// </summary>
    private readonly struct DerivativeControlPoint
    {
        internal DerivativeControlPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        internal double X { get; }

        internal double Y { get; }

        /// <summary>
        /// Both coordinates must be finite; any NaN or infinity fails the certificate.
        /// </summary>
        internal bool IsFinite
        {
            get { return NumericGuard.IsFinite(X) && NumericGuard.IsFinite(Y); }
        }

        /// <summary>
        /// Distance from the origin. It can overflow to infinity for very large coordinates.
        /// </summary>
        internal double Norm
        {
            get { return Math.Sqrt((X * X) + (Y * Y)); }
        }
    }

    /// <summary>
    /// Runs named end-to-end scenarios and returns their measured outcomes as a snapshot. Each
    /// scenario throws InvalidOperationException when a required step fails outright. The hooks
    /// call private members of the builder directly, such as TryAppendCurveSamples and
    /// BoundaryNode.
    /// </summary>
    public static class TestHooks
    {
        /// <summary>
        /// A null, empty or whitespace name throws ArgumentException, and an unknown name throws
        /// ArgumentOutOfRangeException. Names are matched case-sensitively by the switch.
        /// </summary>
        public static CandidateTestSnapshot Execute(string scenario)
        {
            if (string.IsNullOrWhiteSpace(scenario))
            {
                throw new ArgumentException("A scenario is required.", nameof(scenario));
            }

            // Each name maps to one builder method. All the scenarios use fixed geometry.
            switch (scenario)
            {
                case "Isolated": return BuildIsolated();
                case "Cluster": return BuildCluster();
                case "Reverse": return BuildReverse();
                case "Spliced": return BuildSpliced();
                case "StartBoundary": return BuildStartBoundary();
                case "InteriorStationaryCurve": return BuildInteriorStationaryCurve();
                case "ConstantVelocityCurve": return BuildConstantVelocityCurve();
                case "ExactSpliceEndpoints": return BuildExactSpliceEndpoints();
                case "GearBoundary": return BuildGearBoundary();
                case "TwoRegionWorkOrder": return BuildTwoRegionWorkOrder();
                case "MultiSegmentWorkOrder": return BuildMultiSegmentWorkOrder();
                default: throw new ArgumentOutOfRangeException(nameof(scenario));
            }
        }

        /// <summary>
        /// Builds a 1 m straight forward segment with one transition at 0.5 and a window of 0.25 to
        /// 0.75. It reports the candidate count, the distance of the first and last output points
        /// from the reference at the window ends, the curvature errors against 0 and 0.4, and
        /// whether any LocalG2 points were produced.
        /// </summary>
        private static CandidateTestSnapshot BuildIsolated()
        {
            PreparedDirectionSegment segment = CreateSegment(TravelDirection.Forward, null);
            // Through CreateRegion, this window has left and right lengths of 0.25 each.
            LocalG2SmoothingRegion region = CreateRegion(new[]
            {
                new CurvatureTransition(0, 1, 2, 0.5D, 0.5D, 0D, 0D, 0D, 0.4D)
            }, 0.25D, 0.75D);
            // With the spacing of 0.025 and nodes at 0.25, 0.5 and 0.75, the blended interior
            // curvature is 0.2.
            IReadOnlyList<LocalG2CandidateGeometry> candidates = new LocalG2CandidateBuilder().Build(
                segment, region, 0.025D, CreateOptions(), CancellationToken.None);
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("The isolated candidate scenario produced no candidate.");
            }

            LocalG2CandidateGeometry candidate = candidates[0];
            SmoothingPoint2D referenceStart;
            SmoothingPoint2D referenceEnd;
            string reason;
            // The reference points are interpolated the same way the builder placed the window
            // ends, so both distances are expected to be zero.
            PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, 0.25D, out referenceStart, out reason);
            PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, 0.75D, out referenceEnd, out reason);
            // Only the first candidate is measured; it comes from the first window with the
            // nominal multiplier whenever that attempt succeeded.
            return new CandidateTestSnapshot(candidates.Count,
                                             Distance(referenceStart, candidate.RegionPoints[0]),
                                             Distance(referenceEnd, candidate.RegionPoints[candidate.RegionPoints.Count - 1]),
                                             Math.Abs(candidate.StartVehicleCurvaturePerMeter - 0D),
                                             Math.Abs(candidate.EndVehicleCurvaturePerMeter - 0.4D),
                                             ContainsLocalG2(candidate.RegionPoints),
                                             0,
                                             false,
                                             string.Empty,
                                             false,
                                             false,
                                             false);
        }

        /// <summary>
        /// Plans regions from two nearby transitions with the window planner, then builds
        /// candidates for the first region. It reports the planned region count and the first
        /// candidate's internal-G2 flag.
        /// </summary>
        private static CandidateTestSnapshot BuildCluster()
        {
            PreparedDirectionSegment segment = CreateSegment(TravelDirection.Forward, null);
            // The two transitions at 0.4 and 0.6 step curvature up to 0.4 and back to 0.
            CurvatureTransition[] transitions = new[]
            {
                new CurvatureTransition(0, 1, 2, 0.4D, 0.4D, 0D, 0D, 0D, 0.4D),
                new CurvatureTransition(0, 2, 3, 0.6D, 0.6D, 0D, 0D, 0.4D, 0D)
            };
            // Both transitions are passed to the planner in one call. The region count shows
            // whether the planner grouped them.
            LocalG2WindowPlanner planner = new LocalG2WindowPlanner();
            IReadOnlyList<LocalG2SmoothingRegion> regions;
            string reason;
            // A planner failure surfaces its reason through the exception.
            if (!planner.TryPlan(new PreparedPath(new[] { segment }), transitions, CreateOptions(), out regions, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            IReadOnlyList<LocalG2CandidateGeometry> candidates = new LocalG2CandidateBuilder().Build(
                segment, regions[0], 0.025D, CreateOptions(), CancellationToken.None);
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("The clustered candidate scenario produced no candidate.");
            }

            // Only the region count and the G2 flag are filled in; the other fields keep their
            // defaults.
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, regions.Count,
                                             candidates[0].InternalConnectionsAreG2, string.Empty, false, false, false);
        }

        /// <summary>
        /// Runs the isolated setup on a reverse segment whose points face π. It checks that the
        /// vehicle and geometric curvatures of the first candidate have opposite signs at both
        /// ends.
        /// </summary>
        private static CandidateTestSnapshot BuildReverse()
        {
            // The reverse segment and transition both carry a heading of π, so the geometric
            // tangent from TryGetDerivatives points along +x.
            PreparedDirectionSegment segment = CreateSegment(TravelDirection.Reverse, null);
            LocalG2SmoothingRegion region = CreateRegion(new[]
            {
                new CurvatureTransition(0, 1, 2, 0.5D, 0.5D, 0D, Math.PI, 0.2D, 0.4D)
            }, 0.25D, 0.75D);
            IReadOnlyList<LocalG2CandidateGeometry> candidates = new LocalG2CandidateBuilder().Build(
                segment, region, 0.025D, CreateOptions(), CancellationToken.None);
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("The reverse candidate scenario produced no candidate.");
            }

            LocalG2CandidateGeometry candidate = candidates[0];
            // Start 0.2 and end 0.4 become −0.2 and −0.4 geometrically, so both products are
            // negative.
            bool opposite = candidate.StartVehicleCurvaturePerMeter * candidate.StartGeometricCurvaturePerMeter < 0D
                && candidate.EndVehicleCurvaturePerMeter * candidate.EndGeometricCurvaturePerMeter < 0D;
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false,
                                             segment.Direction.ToString(), opposite, false, false);
        }

        /// <summary>
        /// Builds a forward candidate, splices it into the first of two segments, and reports
        /// whether the resulting points have no near-duplicates, ascend in arc length, keep the
        /// segment ends and start curvature, and leave the second segment untouched.
        /// </summary>
        private static CandidateTestSnapshot BuildSpliced()
        {
            // The start curvature of 0.17 is not used by the builder here, because the window
            // starts at 0.25 and the transition sits at 0.5.
            PreparedDirectionSegment segment = CreateSegment(TravelDirection.Forward, 0.17D);
            LocalG2SmoothingRegion region = CreateRegion(new[]
            {
                new CurvatureTransition(0, 1, 2, 0.5D, 0.5D, 0D, 0D, 0.17D, 0.4D)
            }, 0.25D, 0.75D);
            IReadOnlyList<LocalG2CandidateGeometry> candidates = new LocalG2CandidateBuilder().Build(
                segment, region, 0.025D, CreateOptions(), CancellationToken.None);
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("The splice candidate scenario produced no candidate.");
            }

            // The second segment is checked by reference identity, so the splicer must reuse it
            // unchanged.
            PreparedDirectionSegment otherSegment = CreateSegment(TravelDirection.Reverse, null);
            PreparedPath path = new PreparedPath(new[] { segment, otherSegment }); string reason;
            PreparedPath replaced;
            // A splice failure surfaces its reason.
            if (!new LocalG2PathSplicer().TryReplace(path, candidates[0], out replaced, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            PreparedDirectionSegment replacedSegment = replaced.Segments[0];
            // Pairs where either point is a gear switch are excluded from the duplicate check.
            bool noDuplicates = true;
            for (int index = 1; index < replacedSegment.Points.Count; index++)
            {
                if (!replacedSegment.Points[index - 1].IsGearSwitchPoint
                    && !replacedSegment.Points[index].IsGearSwitchPoint
                    && Distance(replacedSegment.Points[index - 1], replacedSegment.Points[index]) <= DerivativeCertificationMargin)
                {
                    noDuplicates = false;
                    break;
                }
            }

            // Arc lengths must strictly increase; equal values count as a failure.
            bool ascending = true;
            for (int index = 1; index < replacedSegment.Points.Count; index++)
            {
                if (replacedSegment.Points[index].ArcLength <= replacedSegment.Points[index - 1].ArcLength)
                {
                    ascending = false;
                    break;
                }
            }

            // The outer ends must stay within 1e-12 m, and the start curvature must be exactly
            // equal.
            bool endpointsUnchanged = Distance(segment.Points[0], replacedSegment.Points[0]) <= DerivativeCertificationMargin
                && Distance(segment.Points[segment.Points.Count - 1], replacedSegment.Points[replacedSegment.Points.Count - 1]) <= DerivativeCertificationMargin
                && replacedSegment.StartVehicleCurvaturePerMeter == segment.StartVehicleCurvaturePerMeter;
            // The reference check requires the splicer to pass the untouched second segment
            // through as the same object.
            bool accepted = endpointsUnchanged && ascending && object.ReferenceEquals(otherSegment, replaced.Segments[1]);
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false, string.Empty, false,
                                             noDuplicates, accepted);
        }

        /// <summary>
        /// Places the only transition exactly at the window start, at arc 0. The builder must then
        /// skip it as an interior node and take the segment's start curvature of 0.17. This leaves
        /// two nodes at 0 and 0.5 and a single span.
        /// </summary>
        private static CandidateTestSnapshot BuildStartBoundary()
        {
            PreparedDirectionSegment segment = CreateSegment(TravelDirection.Forward, 0.17D);
            // The window of 0 to 0.5 makes the left length 0, the case SameArc guards against.
            LocalG2SmoothingRegion region = CreateRegion(new[]
            {
                new CurvatureTransition(0, 0, 1, 0D, 0D, 0D, 0D, 0.17D, 0.4D)
            }, 0D, 0.5D);
            // The end curvature is the transition's right value of 0.4.
            IReadOnlyList<LocalG2CandidateGeometry> candidates = new LocalG2CandidateBuilder().Build(
                segment, region, 0.025D, CreateOptions(), CancellationToken.None);
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("The start-boundary transition must not create a zero-length left curve.");
            }

            LocalG2CandidateGeometry candidate = candidates[0];
            // The start curvature error is reported in both the position and curvature slots, and
            // both are expected to be zero.
            return new CandidateTestSnapshot(candidates.Count,
                                             Math.Abs(candidate.StartVehicleCurvaturePerMeter - 0.17D), 0D,
                                             Math.Abs(candidate.StartVehicleCurvaturePerMeter - 0.17D), 0D,
                                             ContainsLocalG2(candidate.RegionPoints), 0, false, string.Empty, false,
                                             false, false);
        }

        /// <summary>
        /// Exercises the builder's derivative certification with a fitted curve whose interior velocity reaches zero.
        /// The endpoint speeds are intentionally non-zero, so the sampled distance criterion is satisfied immediately.
        /// The snapshot reports whether the certifier rejected the curve.
        /// </summary>
        /// <returns>Diagnostic geometry from construction of the certified curve.</returns>
        private static CandidateTestSnapshot BuildInteriorStationaryCurve()
        {
            QuinticHermiteCurve2D curve;
            string reason;
            // The span is 0.00325 long with end tangents of length 0.01 and zero second
            // derivatives, as the summary describes.
            if (!QuinticHermiteCurve2D.TryCreate(0D, 0D, 0.01D, 0D, 0D, 0D, 0.00325D, 0D, 0.01D, 0D, 0D, 0D, out curve, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            SmoothingPoint2D[] points = new[]
            {
                new SmoothingPoint2D(0D, 0D, 0D, 0D, 0D, 1D, false, SmoothedPathPointSource.Anchor),
                new SmoothingPoint2D(0.00325D, 0D, 0.00325D, 0D, 0D, 1D, false, SmoothedPathPointSource.Anchor)
            };
            PreparedDirectionSegment segment = new PreparedDirectionSegment(0, TravelDirection.Forward, points, false, false);
            List<SmoothingPoint2D> samples = new List<SmoothingPoint2D>();
            // Calls the sampler directly, so only the derivative certificate and the sampling
            // decide the outcome.
            bool built = LocalG2CandidateBuilder.TryAppendCurveSamples(
                curve,
                new BoundaryNode(0D, 0D, 0D, 0D, 0D),
                new BoundaryNode(0.00325D, 0.00325D, 0D, 0D, 0D),
                segment,
                0.025D,
                samples,
                CancellationToken.None);
            // Rejected is the negation of built, so true means the certifier refused the curve.
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false, string.Empty, false, false, false,
                                             !built);
        }

        /// <summary>
        /// Exercises a curve traversed at constant velocity with no stop. It must not be rejected
        /// by the derivative certification.
        /// </summary>
        /// <returns>The built geometry diagnostics.</returns>
        private static CandidateTestSnapshot BuildConstantVelocityCurve()
        {
            QuinticHermiteCurve2D curve;
            string reason;
            // The end tangents of 1 over a unit span, with zero second derivatives, describe the
            // constant-speed case.
            if (!QuinticHermiteCurve2D.TryCreate(0D, 0D, 1D, 0D, 0D, 0D, 1D, 0D, 1D, 0D, 0D, 0D, out curve, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            SmoothingPoint2D[] points = new[]
            {
                new SmoothingPoint2D(0D, 0D, 0D, 0D, 0D, 1D, false, SmoothedPathPointSource.Anchor),
                new SmoothingPoint2D(1D, 0D, 1D, 0D, 0D, 1D, false, SmoothedPathPointSource.Anchor)
            };
            PreparedDirectionSegment segment = new PreparedDirectionSegment(0, TravelDirection.Forward, points, false, false);
            List<SmoothingPoint2D> samples = new List<SmoothingPoint2D>();
            // The 0.025 spacing on a 1 m span requires bisection to depth 6 (1/64 ≈ 0.0156),
            // giving 64 appended points after the start.
            bool built = LocalG2CandidateBuilder.TryAppendCurveSamples(
                curve,
                new BoundaryNode(0D, 0D, 0D, 0D, 0D),
                new BoundaryNode(1D, 1D, 0D, 0D, 0D),
                segment,
                0.025D,
                samples,
                CancellationToken.None);
            // The success flag is reported in the Accepted slot.
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false, string.Empty, false, false, false,
                                             false, false, false, built);
        }

        /// <summary>
        /// Replaces a section whose candidate boundary points lie slightly off the prepared reference.
        /// The splice points of the result must be the exact reference positions at the window boundaries.
        /// </summary>
        /// <returns>The diagnostic snapshot for prepared-reference endpoint identity.</returns>
        private static CandidateTestSnapshot BuildExactSpliceEndpoints()
        {
            PreparedDirectionSegment segment = CreateSegment(TravelDirection.Forward, null);
            // The first and last candidate points are offset by 5e-10 from the window ends at 0.25
            // and 0.75.
            LocalG2CandidateGeometry candidate = new LocalG2CandidateGeometry(0, 0, 0.25D, 0.75D, 0.25D, 0.25D,
                new[]
                {
                    Point(0.2500000005D, 0D, 0.25D, false),
                    Point(0.5D, 0D, 0.5D, false),
                    Point(0.7499999995D, 0D, 0.75D, false)
                }, 0D, 0D, 0D, 0D, true);
            PreparedPath path = new PreparedPath(new[] { segment });
            PreparedPath replaced;
            string reason;
            // A splice failure surfaces its reason.
            if (!new LocalG2PathSplicer().TryReplace(path, candidate, out replaced, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            SmoothingPoint2D expectedStart;
            SmoothingPoint2D expectedEnd;
            string referenceReason;
            PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, 0.25D, out expectedStart, out referenceReason);
            PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, 0.75D, out expectedEnd, out referenceReason);
            IReadOnlyList<SmoothingPoint2D> resultPoints = replaced.Segments[0].Points;
            // An exact floating-point comparison is made at the second and second-to-last result
            // points against the reference at the window arcs.
            bool exact = resultPoints[1].X == expectedStart.X && resultPoints[1].Y == expectedStart.Y
                && resultPoints[resultPoints.Count - 2].X == expectedEnd.X && resultPoints[resultPoints.Count - 2].Y == expectedEnd.Y;
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false, string.Empty, false, false, false,
                                             false, exact);
        }

        /// <summary>
        /// Applies a replacement whose geometric boundary retains the prepared gear-transition marker.
        /// </summary>
        /// <returns>The diagnostic snapshot for gear marker preservation.</returns>
        private static CandidateTestSnapshot BuildGearBoundary()
        {
            // The first coarse point is a gear switch, and the segment is flagged to start at one.
            SmoothingPoint2D[] coarse =
            {
                Point(0D, 0D, 0D, true),
                Point(0.25D, 0D, 0.25D, false),
                Point(0.5D, 0D, 0.5D, false)
            };
            PreparedDirectionSegment segment = new PreparedDirectionSegment(0, TravelDirection.Forward, coarse, true, false);
            // The candidate's first point is not flagged, so any preserved marker must come from
            // the prepared segment.
            LocalG2CandidateGeometry candidate = new LocalG2CandidateGeometry(0, 0, 0D, 0.5D, 0D, 0.5D,
                new[] { Point(0D, 0D, 0D, false), Point(0.25D, 0D, 0.25D, false), Point(0.5D, 0D, 0.5D, false) },
                0D, 0D, 0D, 0D, true);
            PreparedPath path = new PreparedPath(new[] { segment });
            PreparedPath replaced;
            string reason;
            if (!new LocalG2PathSplicer().TryReplace(path, candidate, out replaced, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            // Both the segment flag and the first point's flag must survive the splice.
            bool preserved = replaced.Segments[0].StartsAtGearSwitch && replaced.Segments[0].Points[0].IsGearSwitchPoint;
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false, string.Empty, false, false,
                                             false, false, false, preserved);
        }

        /// <summary>
        /// Provides two regions and two length-changing candidates on one segment.
        /// The front region is supplied first; the work order must return the regions in descending arc order.
        /// </summary>
        /// <returns>Deterministic work-order and composed-path diagnostics.</returns>
        private static CandidateTestSnapshot BuildTwoRegionWorkOrder()
        {
            // Thirteen points from 0 to 3 m in steps of 0.25 along the x axis.
            List<SmoothingPoint2D> points = new List<SmoothingPoint2D>();
            for (int index = 0; index <= 12; index++)
            {
                double arc = index * 0.25D;
                points.Add(new SmoothingPoint2D(arc, 0D, arc, 0D, 0D, 1D, false, SmoothedPathPointSource.Anchor));
            }

            PreparedDirectionSegment segment = new PreparedDirectionSegment(0, TravelDirection.Forward, points, false, false);
            PreparedPath path = new PreparedPath(new[] { segment });
            // The front region covers 0.5 to 1 around 0.75 and the back region covers 2 to 2.5
            // around 2.25, both on segment 0.
            LocalG2SmoothingRegion front = CreateOrderedRegion(0.75D, 0.5D, 1D, 0);
            LocalG2SmoothingRegion back = CreateOrderedRegion(2.25D, 2D, 2.5D, 1);
            LocalG2SmoothingRegion[] original = new[] { front, back };
            // The same work order instance is run twice on the same array to check repeatability.
            LocalG2RegionWorkOrder order = new LocalG2RegionWorkOrder();
            IReadOnlyList<LocalG2SmoothingRegion> ordered;
            string reason;
            if (!order.TryCreate(original, out ordered, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            IReadOnlyList<LocalG2SmoothingRegion> repeated;
            if (!order.TryCreate(original, out repeated, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            // The back region must come first. Reference identity shows the work order returns the
            // input objects, not copies, and leaves the input array in its original order.
            bool descending = object.ReferenceEquals(back, ordered[0]) && object.ReferenceEquals(front, ordered[1]);
            bool deterministic = object.ReferenceEquals(ordered[0], repeated[0])
                && object.ReferenceEquals(ordered[1], repeated[1])
                && object.ReferenceEquals(front, original[0])
                && object.ReferenceEquals(back, original[1]);

            // This region is declared on segment 0 but holds a transition for segment 1. An array
            // with a single null element is also passed; both inputs must be rejected.
            CurvatureTransition otherSegmentTransition = new CurvatureTransition(1, 0, 1, 0.75D, 0.75D, 0D, 0D, 0D, 0.4D);
            LocalG2SmoothingRegion otherSegment = new LocalG2SmoothingRegion(0, new[] { otherSegmentTransition }, 0.5D, 1D,
                new[] { new LocalG2WindowVariant(0, 0.5D, 1D, 0.25D, 0.25D) });
            IReadOnlyList<LocalG2SmoothingRegion> rejected;
            bool invalidRejected = !order.TryCreate(new[] { otherSegment }, out rejected, out reason)
                && !order.TryCreate(new LocalG2SmoothingRegion[1], out rejected, out reason);

            // Each candidate lifts its midpoint 0.2 off the axis. Over a 0.5 window this makes the
            // replacement about 2 × √(0.25² + 0.2²) ≈ 0.640 long instead of 0.5.
            LocalG2CandidateGeometry frontCandidate = CreateLengthChangingCandidate(0, 0.5D, 1D);
            LocalG2CandidateGeometry backCandidate = CreateLengthChangingCandidate(1, 2D, 2.5D);
            LocalG2PathSplicer splicer = new LocalG2PathSplicer();
            PreparedPath frontOnly;
            // The first splice applies the back candidate to the untouched path.
            if (!splicer.TryReplace(path, backCandidate, out frontOnly, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            SmoothingPoint2D frontPoint;
            SmoothingPoint2D backOriginalPoint;
            // After only the back region is replaced, arcs 0.5 and 1 must still map to x = 0.5 and
            // x = 1, within 1e-12.
            bool frontArcPreserved = PathReferenceInterpolator.TryInterpolateByArcLength(frontOnly.Segments[0].Points, 0.5D, out frontPoint, out reason)
                && PathReferenceInterpolator.TryInterpolateByArcLength(frontOnly.Segments[0].Points, 1D, out backOriginalPoint, out reason)
                && Math.Abs(frontPoint.X - 0.5D) <= DerivativeCertificationMargin
                && Math.Abs(backOriginalPoint.X - 1D) <= DerivativeCertificationMargin;

            PreparedPath descendingPath;
            // The front candidate is then applied on top, giving back-then-front order.
            if (!splicer.TryReplace(frontOnly, frontCandidate, out descendingPath, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            PreparedPath backOnly;
            // A second back-then-front chain is built independently from the original path for the
            // determinism comparison.
            if (!splicer.TryReplace(path, backCandidate, out backOnly, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            PreparedPath opposedInput;
            if (!splicer.TryReplace(backOnly, frontCandidate, out opposedInput, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            // Counts LocalG2Transition points at each lifted midpoint using exact coordinates.
            // Each must appear exactly once.
            bool frontInterior = false;
            bool backInterior = false;
            int frontCount = 0;
            int backCount = 0;
            for (int index = 0; index < descendingPath.Segments[0].Points.Count; index++)
            {
                SmoothingPoint2D value = descendingPath.Segments[0].Points[index];
                if (value.Source != SmoothedPathPointSource.LocalG2Transition)
                {
                    continue;
                }

                if (value.X == 0.75D && value.Y == 0.2D)
                {
                    frontCount++;
                    frontInterior = true;
                }

                if (value.X == 2.25D && value.Y == 0.2D)
                {
                    backCount++;
                    backInterior = true;
                }
            }

            // Both replacements must survive the second splice, and neither midpoint may be
            // duplicated.
            bool bothRetained = frontInterior && backInterior && frontCount == 1 && backCount == 1;
            // Both paths were produced by the same back-then-front sequence, so this checks that
            // the geometry is identical point by point.
            bool forwardReplacement = HasSameReplacementGeometry(descendingPath, opposedInput);

            PreparedPath badIncidence;
            // Splicing the front region first must succeed on its own.
            if (!splicer.TryReplace(path, frontCandidate, out badIncidence, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            PreparedPath rejectedOrder;
            // Applying the back candidate afterwards is expected to fail.
            bool forwardRejected = !splicer.TryReplace(badIncidence, backCandidate, out rejectedOrder, out reason);
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false, string.Empty, false,
                                             false, false, false, false, false, false, descending, frontArcPreserved,
                                             bothRetained, forwardRejected, deterministic, invalidRejected, forwardReplacement,
                                             false, false);
        }

        /// <summary>
        /// Verifies segment-major ordering across two path records in addition to descending source work order.
        /// </summary>
        /// <returns>The multi-segment order diagnostic snapshot.</returns>
        private static CandidateTestSnapshot BuildMultiSegmentWorkOrder()
        {
            // One region on segment 1 is listed first, followed by two regions on segment 0 with
            // identical arcs. The last argument of CreateOrderedRegion is the segment index.
            LocalG2SmoothingRegion first = CreateOrderedRegion(0.25D, 0D, 0.5D, 0, 1);
            LocalG2SmoothingRegion lowerOnFront = CreateOrderedRegion(0.75D, 0.5D, 1D, 0, 0);
            LocalG2SmoothingRegion upperOnFront = CreateOrderedRegion(0.75D, 0.5D, 1D, 1, 0);
            LocalG2SmoothingRegion[] original = new[] { first, lowerOnFront, upperOnFront };
            IReadOnlyList<LocalG2SmoothingRegion> ordered;
            string reason;
            if (!new LocalG2RegionWorkOrder().TryCreate(original, out ordered, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            // All segment 0 regions must come before the segment 1 region.
            bool segmentsAscending = ordered.Count == 3
                && ordered[0].SegmentIndex == 0
                && ordered[1].SegmentIndex == 0
                && ordered[2].SegmentIndex == 1;
            // The two regions with equal arcs must keep their input order.
            bool equalArcUsesInput = object.ReferenceEquals(lowerOnFront, ordered[0])
                && object.ReferenceEquals(upperOnFront, ordered[1]);
            return new CandidateTestSnapshot(0, 0D, 0D, 0D, 0D, false, 0, false, string.Empty, false,
                                             false, false, false, false, false, false, false, false,
                                             false, false, false, false, false, segmentsAscending,
                                             equalArcUsesInput);
        }

        /// <summary>
        /// Compares two paths by their point counts, segment counts, directions, and the exact X, Y
        /// and Source of every point. Arc length and heading are not compared.
        /// </summary>
        private static bool HasSameReplacementGeometry(PreparedPath first, PreparedPath second)
        {
            // Any null path counts as a mismatch.
            if (first == null || second == null || first.Points.Count != second.Points.Count
                || first.Segments.Count != second.Segments.Count)
            {
                return false;
            }

            // Segments are paired by position.
            for (int segmentIndex = 0; segmentIndex < first.Segments.Count; segmentIndex++)
            {
                PreparedDirectionSegment left = first.Segments[segmentIndex];
                PreparedDirectionSegment right = second.Segments[segmentIndex];
                if (left.Direction != right.Direction || left.Points.Count != right.Points.Count)
                {
                    return false;
                }

                for (int pointIndex = 0; pointIndex < left.Points.Count; pointIndex++)
                {
                    SmoothingPoint2D a = left.Points[pointIndex];
                    SmoothingPoint2D b = right.Points[pointIndex];
                    if (a.X != b.X || a.Y != b.Y || a.Source != b.Source || left.Direction != right.Direction)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a region with one transition at eventArc whose curvature steps from 0 to 0.4. It
        /// has a single window variant spanning startArc to endArc, with left and right lengths
        /// measured from the event. For example, 0.75 in a window of 0.5 to 1 gives 0.25 and 0.25.
        /// </summary>
        private static LocalG2SmoothingRegion CreateOrderedRegion(double eventArc,
                                                                  double startArc,
                                                                  double endArc,
                                                                  int index,
                                                                  int segmentIndex = 0)
        {
            // The segment index is passed to both the transition and the region, so these regions
            // pass the work order's segment check.
            CurvatureTransition transition = new CurvatureTransition(segmentIndex, index, index + 1, eventArc, eventArc,
                                                                     0D, 0D, 0D, 0.4D);
            return new LocalG2SmoothingRegion(segmentIndex, new[] { transition }, startArc, endArc,
                new[] { new LocalG2WindowVariant(0, startArc, endArc, eventArc - startArc, endArc - eventArc) });
        }

        /// <summary>
        /// Creates a three-point candidate on segment 0 with its midpoint lifted 0.2 off the axis.
        /// The replacement is therefore longer than the straight stretch it covers.
        /// </summary>
        private static LocalG2CandidateGeometry CreateLengthChangingCandidate(int candidateIndex,
                                                                              double startArc,
                                                                              double endArc)
        {
            // The midpoint of the window is also used as the transition offset for the left and
            // right lengths.
            double middle = (startArc + endArc) * 0.5D;
            SmoothingPoint2D[] points = new[]
            {
                Point(startArc, 0D, startArc, false),
                Point(middle, 0.2D, middle, false),
                Point(endArc, 0D, endArc, false)
            };
            return new LocalG2CandidateGeometry(candidateIndex, 0, startArc, endArc, middle - startArc,
                                                endArc - middle, points, 0D, 0D, 0D, 0D, true);
        }

        /// <summary>
        /// Creates five points on the x axis at 0, 0.25, 0.5, 0.75 and 1. They face 0 for forward
        /// travel and π for reverse, with a clearance of 1. The optional start curvature is passed
        /// to the segment.
        /// </summary>
        private static PreparedDirectionSegment CreateSegment(TravelDirection direction, double? startCurvature)
        {
            // The heading follows the travel direction, so reverse points face back along the
            // axis.
            double heading = direction == TravelDirection.Forward ? 0D : Math.PI;
            List<SmoothingPoint2D> points = new List<SmoothingPoint2D>();
            for (int index = 0; index <= 4; index++)
            {
                double arc = index * 0.25D;
                points.Add(new SmoothingPoint2D(arc, 0D, arc, heading, heading, 1D, false, SmoothedPathPointSource.Anchor));
            }

            return new PreparedDirectionSegment(0, direction, points, false, false, startCurvature);
        }

        /// <summary>
        /// Wraps the transitions in a segment 0 region with one window variant. The left length
        /// runs from the window start to the first transition, and the right length from the last
        /// transition to the window end.
        /// </summary>
        private static LocalG2SmoothingRegion CreateRegion(IReadOnlyList<CurvatureTransition> transitions,
                                                           double startArcLengthMeters,
                                                           double endArcLengthMeters)
        {
            // The first and last transitions set the two window lengths; transitions in between
            // are not used for them.
            return new LocalG2SmoothingRegion(0, transitions, startArcLengthMeters, endArcLengthMeters,
                new[]
                {
                    new LocalG2WindowVariant(0, startArcLengthMeters, endArcLengthMeters,
                                             transitions[0].LocalArcLengthMeters - startArcLengthMeters,
                                             endArcLengthMeters - transitions[transitions.Count - 1].LocalArcLengthMeters)
                });
        }

        /// <summary>
        /// Built from a default configuration, so the candidate cap in Build depends on its default
        /// MaximumCandidatesPerRegion.
        /// </summary>
        private static LocalG2OptionsSnapshot CreateOptions()
        {
            return new LocalG2OptionsSnapshot(new PathSmoothingConfiguration());
        }

        /// <summary>
        /// True if any point carries the LocalG2Transition source that TryAppendPoint assigns.
        /// </summary>
        private static bool ContainsLocalG2(IReadOnlyList<SmoothingPoint2D> points)
        {
            for (int index = 0; index < points.Count; index++)
            {
                if (points[index].Source == SmoothedPathPointSource.LocalG2Transition)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Euclidean distance between two path points for the test comparisons.
        /// </summary>
        private static double Distance(SmoothingPoint2D left, SmoothingPoint2D right)
        {
            return Math.Sqrt((right.X - left.X) * (right.X - left.X) + (right.Y - left.Y) * (right.Y - left.Y));
        }

        /// <summary>
        /// Creates a test point with heading 0 and clearance 1. The gear flag also selects the
        /// GearSwitch or Anchor source.
        /// </summary>
        private static SmoothingPoint2D Point(double x, double y, double arcLength, bool isGearSwitch)
        {
            return new SmoothingPoint2D(x, y, arcLength, 0D, 0D, 1D, isGearSwitch,
                isGearSwitch ? SmoothedPathPointSource.GearSwitch : SmoothedPathPointSource.Anchor);
        }

        /// <summary>
        /// Collects the outcomes of any scenario into one flat object. Each scenario fills only the
        /// fields it measures, and the rest keep zero, false or empty.
        /// </summary>
        public sealed class CandidateTestSnapshot
        {
            /// <summary>
            /// The trailing optional flags default to false, so earlier scenarios can omit them.
            /// </summary>
            internal CandidateTestSnapshot(int candidateCount, double startPositionError, double endPositionError,
                double startCurvatureError, double endCurvatureError, bool containsLocalG2Source, int outputRegionCount,
                bool internalConnectionsAreG2, string direction, bool vehicleAndGeometricCurvatureSignsAreOpposite,
                bool noDuplicateNonGearPoints, bool endpointsUnchanged, bool rejected = false,
                bool endpointsAreExact = false, bool gearBoundaryMarkerPreserved = false, bool accepted = false,
                bool workOrderDescending = false, bool frontArcPreservedAfterBackReplacement = false,
                bool bothReplacementsRetained = false, bool forwardOrderRejected = false,
                bool deterministicWorkOrder = false, bool invalidWorkOrderRejected = false,
                bool deterministicReplacementGeometry = false, bool segmentOrderAscending = false,
                bool equalArcUsesReportOrder = false)
            {
                CandidateCount = candidateCount;
                StartPositionError = startPositionError;
                EndPositionError = endPositionError;
                StartCurvatureError = startCurvatureError;
                EndCurvatureError = endCurvatureError;
                ContainsLocalG2Source = containsLocalG2Source;
                OutputRegionCount = outputRegionCount;
                InternalConnectionsAreG2 = internalConnectionsAreG2;
                Direction = direction;
                VehicleAndGeometricCurvatureSignsAreOpposite = vehicleAndGeometricCurvatureSignsAreOpposite;
                NoDuplicateNonGearPoints = noDuplicateNonGearPoints;
                EndpointsUnchanged = endpointsUnchanged;
                Rejected = rejected;
                EndpointsAreExact = endpointsAreExact;
                GearBoundaryMarkerPreserved = gearBoundaryMarkerPreserved;
                Accepted = accepted;
                WorkOrderDescending = workOrderDescending;
                FrontArcPreservedAfterBackReplacement = frontArcPreservedAfterBackReplacement;
                BothReplacementsRetained = bothReplacementsRetained;
                ForwardOrderRejected = forwardOrderRejected;
                DeterministicWorkOrder = deterministicWorkOrder;
                InvalidWorkOrderRejected = invalidWorkOrderRejected;
                DeterministicReplacementGeometry = deterministicReplacementGeometry;
                SegmentOrderAscending = segmentOrderAscending;
                EqualArcUsesReportOrder = equalArcUsesReportOrder;
            }

            public int CandidateCount { get; }

            public double StartPositionError { get; }

            public double EndPositionError { get; }

            public double StartCurvatureError { get; }

            public double EndCurvatureError { get; }

            public bool ContainsLocalG2Source { get; }

            public int OutputRegionCount { get; }

            public bool InternalConnectionsAreG2 { get; }

            public string Direction { get; }

            public bool VehicleAndGeometricCurvatureSignsAreOpposite { get; }

            public bool NoDuplicateNonGearPoints { get; }

            public bool EndpointsUnchanged { get; }

            public bool Rejected { get; }

            public bool EndpointsAreExact { get; }

            public bool GearBoundaryMarkerPreserved { get; }

            public bool Accepted { get; }

            public bool WorkOrderDescending { get; }

            public bool FrontArcPreservedAfterBackReplacement { get; }

            public bool BothReplacementsRetained { get; }

            public bool ForwardOrderRejected { get; }

            public bool DeterministicWorkOrder { get; }

            public bool InvalidWorkOrderRejected { get; }

            public bool DeterministicReplacementGeometry { get; }

            public bool SegmentOrderAscending { get; }

            public bool EqualArcUsesReportOrder { get; }
        }
    }
}
