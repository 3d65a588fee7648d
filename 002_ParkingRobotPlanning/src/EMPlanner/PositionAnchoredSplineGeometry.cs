/*
 * Turns a piecewise quintic Hermite curve into a driveable lateral path, checks it against a
 * reference segment and its corridor, and resamples it by arc length. The constructor turns
 * per-knot position, first- and second-derivative samples into per-interval polynomials. The
 * spline parameter is measured in the same units as the reference station, so knots also serve as
 * station guesses. TryValidate may cut the curve at a rejected join, samples and certifies it, and
 * fills the parameter and arc-length tables. Interpolate reads those tables, so it needs a prior
 * TryValidate call.
 */
using ParkingRobot.Planning.CoarsePath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class PositionAnchoredSplineGeometry : IExecutionPathGeometry
{
    private readonly double[] knots;
    /// <summary>
    /// Six numbers per knot: x, x', x'' then y, y', y'', all taken with respect to the spline
    /// parameter; positions exclude the offset.
    /// </summary>
    private readonly double[] values;
    /// <summary>
    /// Offset added only to evaluated positions; derivatives and Bézier control points stay in
    /// offset-free coordinates.
    /// </summary>
    private readonly double ox, oy;
    private readonly TrustedReferencePath trusted;
    private readonly double[][] coefficients;
    /// <summary>
    /// Parallel arrays filled by TryValidate: sampled spline parameters and the cumulative arc
    /// length at each of them, starting at zero.
    /// </summary>
    private double[] parameters;
    private double[] distances;
    /// <summary>
    /// Starts at the last knot; TryValidate moves it back to the first rejected join, and every
    /// later lookup treats it as the curve's end.
    /// </summary>
    private double endParameter;
    /// <summary>
    /// Each join check in TryValidate appends a ';'-prefixed entry; nothing here clears it.
    /// </summary>
    internal string JoinDiagnostic { get; private set; } = "";

    internal PositionAnchoredSplineGeometry(double[] knots, double[] values, double ox, double oy, TrustedReferencePath trusted)
    {
        this.knots = knots; this.values = values; this.ox = ox; this.oy = oy; this.trusted = trusted; endParameter = knots.Last();
        // For each interval and axis, builds a quintic in local s in [0,1]: c0..c2 come from the
        // left knot's value, slope and curvature scaled by h, and c3..c5 are chosen so the value,
        // first and second derivatives match the right knot at s=1.
        coefficients = new double[2 * (knots.Length - 1)][]; for (int i = 0; i < knots.Length - 1; i++) for (int j = 0; j < 2; j++) { double h = knots[i + 1] - knots[i]; int k = 6 * i + 3 * j; double[] c = new double[6]; c[0] = values[k]; c[1] = h * values[k + 1]; c[2] = h * h * values[k + 2] / 2d; double p = values[k + 6] - c[0] - c[1] - c[2], g = h * values[k + 7] - c[1] - 2 * c[2], x = h * h * values[k + 8] - 2 * c[2]; c[3] = 10 * p - 4 * g + x / 2; c[4] = -15 * p + 7 * g - x; c[5] = 6 * p - 3 * g + x / 2; coefficients[2 * i + j] = c; }
    }

    private double[] Evaluate(double u, int derivative, bool fromLeft = false)
    {
        // An exact knot hit selects the interval that starts there, or with fromLeft the one that
        // ends there; the clamp keeps u at or past the last knot in the last interval.
        int i = System.Array.BinarySearch(knots, u); if (i < 0) i = ~i - 1; else if (fromLeft && i > 0) i--; i = Math.Clamp(i, 0, knots.Length - 2); double h = knots[i + 1] - knots[i], s = (u - knots[i]) / h; var result = new double[2];
        // At an interval end, derivatives up to the second come straight from the stored samples.
        // Otherwise Horner's rule evaluates the derivative polynomial, with the k(k-1)... factor,
        // then divides by h^derivative to convert from s to u.
        for (int j = 0; j < 2; j++) { if (derivative < 3 && (s == 0 || s == 1)) { result[j] = values[6 * (s == 0 ? i : i + 1) + 3 * j + derivative]; continue; } double[] c = coefficients[2 * i + j]; for (int k = 5; k >= derivative; k--) { double m = c[k]; for (int d = 0; d < derivative; d++) m *= k - d; result[j] = result[j] * s + m; } result[j] /= Math.Pow(h, derivative); }
        if (derivative == 0) { result[0] += ox; result[1] += oy; } return result;
    }
    private double Project(double x, double y, double guess)
    {
        // Newton search for the station whose reference normal passes through (x, y), meaning the
        // point's offset along the reference travel direction is zero.
        double u = Math.Clamp(guess, knots[0], knots.Last());
        for (int iteration = 0; iteration < 20; iteration++)
        {
            FrenetReferencePoint p = ReferencePathInterpolator.Interpolate(trusted.Segment, u); double err = (x - p.X) * Math.Cos(p.TravelYaw) + (y - p.Y) * Math.Sin(p.TravelYaw); if (Math.Abs(err) < 1e-10) return u;
            // The slope of that tangential error comes from a central difference of width 2e-5,
            // clamped to the knot range. A flat or non-finite slope, or a step that does not move
            // u, ends the search and leads to the throw below.
            double lo = Math.Max(knots[0], u - 1e-5), hi = Math.Min(knots.Last(), u + 1e-5), e0 = (x - ReferencePathInterpolator.Interpolate(trusted.Segment, lo).X) * Math.Cos(ReferencePathInterpolator.Interpolate(trusted.Segment, lo).TravelYaw) + (y - ReferencePathInterpolator.Interpolate(trusted.Segment, lo).Y) * Math.Sin(ReferencePathInterpolator.Interpolate(trusted.Segment, lo).TravelYaw), e1 = (x - ReferencePathInterpolator.Interpolate(trusted.Segment, hi).X) * Math.Cos(ReferencePathInterpolator.Interpolate(trusted.Segment, hi).TravelYaw) + (y - ReferencePathInterpolator.Interpolate(trusted.Segment, hi).Y) * Math.Sin(ReferencePathInterpolator.Interpolate(trusted.Segment, hi).TravelYaw), slope = (e1 - e0) / (hi - lo); if (!double.IsFinite(slope) || Math.Abs(slope) < 0.01) break; double next = Math.Clamp(u - err / slope, knots[0], knots.Last()); if (next == u) break; u = next;
        } throw new InvalidOperationException("Position-anchored curve has no local normal projection to the task reference.");
    }
    /// <summary>
    /// Away from a free join, a stored fixed point decides. At a free join, the section ending at u
    /// (fromLeft) or starting at u decides, and it counts as fixed when it has no lateral freedom.
    /// </summary>
    private bool UsesFixedGeometry(double u, bool fromLeft = false) => !trusted.IsFreeFixedJoin(u) ? trusted.TryGetFixedPoint(u, out _) : !(fromLeft ? trusted.Sections.First(s => Math.Abs(s.EndS - u) < 1e-12) : trusted.Sections.First(s => Math.Abs(s.StartS - u) < 1e-12)).HasLateralFreedom;
    private (double X, double Y, double Yaw, double Curvature, double Derivative, double Speed) Geometry(double u, bool fromLeft = false)
    {
        // Fixed stretches report the reference point itself with unit speed. The curvature
        // derivative is negated for reverse travel.
        if (UsesFixedGeometry(u, fromLeft) && trusted.TryGetFixedPoint(u, out FrenetReferencePoint fixedP)) { int fixedDir = trusted.Segment.Direction == ParkingRobot.Planning.CoarsePath.TravelDirection.Reverse ? -1 : 1; return (fixedP.X, fixedP.Y, fixedP.TravelYaw, fixedP.GeometricCurvature, fixedDir * fixedP.VehicleCurvatureDerivative, 1); }
        var p = Evaluate(u, 0, fromLeft); var d1 = Evaluate(u, 1, fromLeft); var d2 = Evaluate(u, 2, fromLeft); var d3 = Evaluate(u, 3, fromLeft); double speedSquared = d1[0] * d1[0] + d1[1] * d1[1], speed = Math.Sqrt(speedSquared), cross = d1[0] * d2[1] - d1[1] * d2[0];
        // Yaw is the tangent angle and curvature is v×a/|v|³. The fifth value is dκ/du divided by
        // |v|, so it is a rate per unit arc length.
        return (p[0], p[1], Math.Atan2(d1[1], d1[0]), cross / (speedSquared * speed), (d1[0] * d3[1] - d1[1] * d3[0]) / (speedSquared * speedSquared) - 3 * cross * (d1[0] * d2[0] + d1[1] * d2[1]) / (speedSquared * speedSquared * speedSquared), speed);
    }
    private (double L, double Derivative, double SecondDerivative) LateralDerivatives(double u, double s, double l)
    {
        // At the cut end, both the reference bracket and the spline are taken from the interval on
        // the left.
        bool fromLeft = u == endParameter;
        var points = trusted.Segment.ReferencePoints;
        int j = 1; while (j < points.Count - 1 && (fromLeft ? points[j].ReferenceS < s : points[j].ReferenceS <= s)) j++;
        FrenetReferencePoint a = points[j - 1], b = points[j]; double h = b.ReferenceS - a.ReferenceS;
        var p = ReferencePathInterpolator.Interpolate(trusted.Segment, s);
        // Between the two bracketing reference points, the reference is treated as having chord
        // slope (ax, ay) and a constant yaw rate ak.
        double ct = Math.Cos(p.TravelYaw), st = Math.Sin(p.TravelYaw), ax = (b.X - a.X) / h, ay = (b.Y - a.Y) / h;
        double ak = LateralPathInterpolator.NormalizeYaw(b.TravelYaw - a.TravelYaw) / h;
        var d = Evaluate(u, 1, fromLeft); var u2 = Evaluate(u, 2, fromLeft); var u3 = Evaluate(u, 3, fromLeft);
        // m is the station's rate with respect to u, from the tangential part of the first
        // derivative divided by q. lp is the lateral offset's rate with respect to station, from
        // the normal part. Later terms differentiate these relations with the second and third
        // spline derivatives.
        double q = ct * ax + st * ay - ak * l, r = -st * ax + ct * ay, m = (ct * d[0] + st * d[1]) / q, lp = (-st * d[0] + ct * d[1]) / m - r, mp = (ct * u2[0] + st * u2[1] + 2 * ak * lp * m * m) / q, m2 = (-st * u2[0] + ct * u2[1] - (r + lp) * mp) / (m * m) + ak * ak * l;
        double m3 = (ct * u3[0] + st * u3[1] - (ak * ak * ak * l - 3 * ak * m2) * m * m * m + 6 * ak * lp * m * mp) / q;
        double lpp = (-st * u3[0] + ct * u3[1] - 3 * (m2 - ak * ak * l) * m * mp - (r + lp) * m3) / (m * m * m) + 3 * ak * ak * lp;
        // Returned in order (lp, m2, lpp), which TryValidate passes as the three lateral
        // derivative fields.
        return (lp, m2, lpp);
    }
    private double[][] Controls(double a, double b)
    {
        // Requires a and b to lie in one knot interval. TryValidate samples always include every
        // knot, and its bisection keeps both halves inside that interval.
        int i = System.Array.BinarySearch(knots, a); if (i < 0) i = ~i - 1; i = Math.Clamp(i, 0, knots.Length - 2); double h = knots[i + 1] - knots[i]; var c = new double[6][];
        // Hermite-to-Bézier conversion of the quintic: the inner controls are the end value plus
        // or minus h·q'/5, and h·2q'/5 with h²q''/20.
        for (int j = 0; j < 6; j++) c[j] = new double[2]; for (int j = 0; j < 2; j++) { int k = 6 * i + 3 * j; double q = values[k], qp = values[k + 1], qpp = values[k + 2]; int s = k + 6; double rq = values[s], rqp = values[s + 1], rqpp = values[s + 2]; c[0][j] = q; c[1][j] = q + h * qp / 5; c[2][j] = q + 2 * h * qp / 5 + h * h * qpp / 20; c[5][j] = rq; c[4][j] = rq - h * rqp / 5; c[3][j] = rq - 2 * h * rqp / 5 + h * h * rqpp / 20; }
        // Two de Casteljau splits isolate [a,b]. For example, fa=0.25 and fb=0.5 first keep
        // [0,0.5], then split that at 0.5 to keep its right half.
        double fa = (a - knots[i]) / h, fb = (b - knots[i]) / h; Split(c, fb, out var left, out _); if (fa <= 0) return left; Split(left, fa / fb, out _, out var seg); return seg;
    }
    private static void Split(double[][] p, double t, out double[][] left, out double[][] right)
    {
        // Works on a deep copy so the caller's controls stay intact. Each round saves the current
        // first and last points as the next left and right controls.
        var work = p.Select(v => (double[])v.Clone()).ToArray(); left = new double[p.Length][]; right = new double[p.Length][]; for (int r = 0; r < p.Length; r++) { left[r] = (double[])work[0].Clone(); right[p.Length - 1 - r] = (double[])work[p.Length - 1 - r].Clone(); for (int i = 0; i < p.Length - 1 - r; i++) for (int j = 0; j < 2; j++) work[i][j] += (work[i + 1][j] - work[i][j]) * t; }
    }
    private static double MinimumDot(double x, double y, double thetaA, double thetaB)
    {
        double pathYaw = Math.Atan2(y, x), deltaA = Math.Abs(LateralPathInterpolator.NormalizeYaw(thetaA - pathYaw)), deltaB = Math.Abs(LateralPathInterpolator.NormalizeYaw(thetaB - pathYaw));
        // Returns the vector length times the cosine of its larger angular distance to the two
        // yaws, or -1 once that distance reaches a right angle.
        return Math.Max(deltaA, deltaB) >= Math.PI / 2 ? -1 : Math.Sqrt(x * x + y * y) * Math.Cos(Math.Max(deltaA, deltaB));
    }
    private bool Certify(double a, double b, double sa, double sb, double la, double lb, double maximumCurvature, System.Action check, int depth = 0)
    {
        check();
        // Midpoints in fixed regions pass without checks, because fixed geometry comes from the
        // reference itself.
        if (trusted.IsFixed((a + b) / 2)) return true; double[][] c = Controls(a, b); double h = b - a; var v1 = new double[5][]; var v2 = new double[4][];
        // v1 and v2 are the Bézier control points of the first and second derivatives. By the
        // convex hull property they bound the derivatives everywhere on [a,b].
        for (int i = 0; i < 5; i++) v1[i] = new[] { 5 * (c[i + 1][0] - c[i][0]) / h, 5 * (c[i + 1][1] - c[i][1]) / h };
        for (int i = 0; i < 4; i++) v2[i] = new[] { 4 * (v1[i + 1][0] - v1[i][0]) / h, 4 * (v1[i + 1][1] - v1[i][1]) / h };
        // minSpeed is a lower bound on speed along the midpoint yaw, maxSpeed bounds |v| from
        // above, and maxDot bounds |v×a|.
        var middle = Geometry((a + b) / 2); double minSpeed = v1.Min(v => v[0] * Math.Cos(middle.Yaw) + v[1] * Math.Sin(middle.Yaw)), maxSpeed = v1.Max(v => Math.Sqrt(v[0] * v[0] + v[1] * v[1])), maxDot = 0; foreach (var q in v1) foreach (var qq in v2) maxDot = Math.Max(maxDot, Math.Abs(q[0] * qq[1] - q[1] * qq[0]));
        // Curvature is |v×a|/|v|³, so maxDot ≤ κmax·minSpeed³ bounds curvature over the whole
        // piece.
        bool ok = minSpeed > 0.01 && maxDot <= maximumCurvature * minSpeed * minSpeed * minSpeed; double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
        // The corridor is the intersection of the limits of every section overlapping the open
        // station range.
        foreach (TrustedRouteSection section in trusted.Sections) if (section.EndS > sa + 1e-12 && section.StartS < sb - 1e-12) { lo = Math.Max(lo, section.MinimumL); hi = Math.Min(hi, section.MaximumL); }
        // rate is a trial bound on how fast L can change per unit of u, and it is raised until it
        // bounds itself.
        double rate = 2 * maxSpeed; bool fixedChild = false;
        for (int attempt = 0; ok && attempt < 12; attempt++)
        {
            // Assumes |L| inside the piece exceeds the larger endpoint |L| by at most rate·h/2.
            double margin = Math.Max(Math.Abs(la), Math.Abs(lb)) + rate * h / 2, requiredSpeed = maxSpeed;
            var reference = trusted.Segment.ReferencePoints; for (int i = 1; i < reference.Count; i++)
            {
                double s0 = reference[i - 1].ReferenceS, s1 = reference[i].ReferenceS; if (s1 <= sa || s0 >= sb) continue;
                var p0 = ReferencePathInterpolator.Interpolate(trusted.Segment, Math.Max(sa, s0)); var p1 = ReferencePathInterpolator.Interpolate(trusted.Segment, Math.Min(sb, s1));
                double rx = (reference[i].X - reference[i - 1].X) / (s1 - s0), ry = (reference[i].Y - reference[i - 1].Y) / (s1 - s0), rk = Math.Abs(LateralPathInterpolator.NormalizeYaw(reference[i].TravelYaw - reference[i - 1].TravelYaw) / (s1 - s0));
                // minimum is a lower bound on the station-progress factor for this reference
                // piece, reduced by margin times the yaw rate. A non-positive value, or any
                // hodograph control vector pointing at or beyond a right angle to either reference
                // yaw, fails the piece.
                double minimum = MinimumDot(rx, ry, p0.TravelYaw, p1.TravelYaw) - margin * rk; if (minimum <= 0 || v1.Any(v => MinimumDot(v[0], v[1], p0.TravelYaw, p1.TravelYaw) <= 0)) { ok = false; break; } requiredSpeed = Math.Max(requiredSpeed, maxSpeed * (1 + Math.Sqrt(rx * rx + ry * ry) / minimum));
            }
            // Accept once the needed rate fits inside the assumed one. Otherwise retry with 5%
            // headroom, up to 12 times.
            if (!ok) break; if (requiredSpeed <= rate) { fixedChild = true; break; } rate = requiredSpeed * 1.05;
        }
        // Widens the endpoint L values by the rate bound and tests them against the corridor with
        // a 1e-7 tolerance. Up to nine levels of bisection follow, so at most 512 sub-pieces.
        ok &= fixedChild && Math.Min(la, lb) - rate * h / 2 >= lo - 1e-7 && Math.Max(la, lb) + rate * h / 2 <= hi + 1e-7; if (ok) return true; if (depth >= 9) return false;
        double sm = (a + b) / 2; double middleProjected;
        try { middleProjected = Project(middle.X, middle.Y, sm); }
        catch (InvalidOperationException) { return false; }
        // The midpoint's station must fall strictly between the piece's stations, or progress is
        // not monotone.
        if (middleProjected <= sa || middleProjected >= sb) return false;
        var middleReference = ReferencePathInterpolator.Interpolate(trusted.Segment, middleProjected);
        // The midpoint's signed normal offset becomes the shared endpoint L of both halves.
        double middleL = -(middle.X - middleReference.X) * Math.Sin(middleReference.TravelYaw) + (middle.Y - middleReference.Y) * Math.Cos(middleReference.TravelYaw);
        return Certify(a, sm, sa, middleProjected, la, middleL, maximumCurvature, check, depth + 1) && Certify(sm, b, middleProjected, sb, middleL, lb, maximumCurvature, check, depth + 1);
    }
    internal bool TryValidate(LateralPlanningInput input, System.Action check, out List<LateralPathPoint> points, out string reason)
    {
        points = new(); reason = "";
        foreach (TrustedRouteSection join in trusted.Sections)
        {
            double stationJoin = join.EndS;
            // Only free joins strictly inside the knot range are compared, using geometry from
            // each side.
            if (stationJoin <= knots[0] || stationJoin >= knots.Last() || !trusted.IsFreeFixedJoin(stationJoin)) continue; var before = Geometry(stationJoin, true); var after = Geometry(stationJoin); string diagnostic;
            bool accepted = trusted.AcceptsJoin(stationJoin, before.Yaw, before.Curvature, after.Yaw, after.Curvature, out diagnostic);
            JoinDiagnostic += ";" + diagnostic;
            // The curvature jump divided by one output time step is treated as a curvature rate
            // and limited like one.
            double curvatureRate = Math.Abs(before.Curvature - after.Curvature) / input.Configuration.Scheduling.OutputTimeStepSeconds; double curvatureRateLimit = input.Configuration.Longitudinal.MaximumCurvatureRatePerMeterPerSecond; double rateTolerance = input.Configuration.Validation.KinematicTolerance;
            if (accepted && curvatureRate > curvatureRateLimit + rateTolerance) { JoinDiagnostic += FormattableString.Invariant($";mixedJoinDynamic S={stationJoin:R}m;curvatureJumpRate={curvatureRate:R};curvatureRateLimit={curvatureRateLimit:R};curvatureRateTolerance={rateTolerance:R};decision=stop"); accepted = false; }
            // The first rejected join cuts the curve there, and no later joins are checked.
            if (!accepted) { endParameter = stationJoin; break; }
        }
        double maximumCurvature = input.Vehicle.MaximumCurvaturePerMeter ?? 1d / input.Vehicle.MinimumTurningRadiusMeters.Value;
        // Samples start from every knot, which is what keeps consecutive samples inside one knot
        // interval.
        var parameterSet = new SortedSet<double>(knots);
        foreach (TrustedRouteSection section in trusted.Sections) if (!section.HasLateralFreedom)
        {
            var fixedGeometry = section.FixedGeometry ?? trusted.Segment;
            // Stations from a section's own fixed geometry are shifted by the section start.
            // Stations from the main segment are used as they are.
            foreach (var point in fixedGeometry.ReferencePoints) { double value = point.ReferenceS + (section.FixedGeometry == null ? 0 : section.StartS); if (value > section.StartS && value < section.EndS && value > knots[0] && value < knots.Last()) parameterSet.Add(value); }
        }
        // Free intervals are cut into equal pieces no longer than 0.005. An interval of 0.012
        // becomes three pieces with two added points, and one of 0.005 or less gets none.
        for (int i = 0; i < knots.Length - 1; i++) if (!trusted.IsFixed((knots[i] + knots[i + 1]) / 2)) for (int j = Math.Max(1, (int)Math.Ceiling((knots[i + 1] - knots[i]) / 0.005)), k = 1; k < j; k++) parameterSet.Add(knots[i] + (knots[i + 1] - knots[i]) * k / j);
        parameters = parameterSet.Where(u => u <= endParameter).ToArray(); distances = new double[parameters.Length]; double cu = parameters[0], total = 0, lastS = double.NegativeInfinity; int sign = trusted.Segment.Direction == ParkingRobot.Planning.CoarsePath.TravelDirection.Reverse ? -1 : 1;
        try
        {
            for (int index = 0; index < parameters.Length; index++)
            {
                // The caller's check runs every 32 samples. At the cut end, geometry is read from
                // the left.
                if (index % 32 == 0) check(); double u = parameters[index]; var g = Geometry(u, u == endParameter);
                if (!double.IsFinite(g.Curvature) || !double.IsFinite(g.Derivative) || g.Speed < .01 || Math.Abs(g.Curvature) > maximumCurvature + 1e-8) { reason = "Position-anchored curve has a cusp or exceeds the vehicle curvature limit."; return false; }
                bool fixedPoint = UsesFixedGeometry(u, u == endParameter);
                // Stations match u on fixed stretches and come from projection elsewhere. Stations
                // within 1e-12 of a fixed station snap to it, and the first and last are pinned to
                // the input's first station and the cut end.
                double stationCandidate = fixedPoint ? u : Project(g.X, g.Y, u); foreach (double stationCorner in trusted.FixedStationReferenceS) if (Math.Abs(u - stationCorner) < 1e-12) { stationCandidate = stationCorner; break; } if (index == 0) stationCandidate = input.ReferenceStations[0]; if (index == parameters.Length - 1) stationCandidate = endParameter;
                // Stations must rise strictly; an equal station also fails.
                if (stationCandidate <= lastS) { reason = "Position-anchored curve reverses original route progress."; return false; }
                var p = ReferencePathInterpolator.Interpolate(trusted.Segment, stationCandidate);
                // L is the signed normal offset from the reference and is zero on fixed stretches.
                double L = fixedPoint ? 0 : -(g.X - p.X) * Math.Sin(p.TravelYaw) + (g.Y - p.Y) * Math.Cos(p.TravelYaw);
                trusted.GetLimits(stationCandidate, out double minimumL, out double maximumL, out _, out _);
                if (L < minimumL - 1e-7 || L > maximumL + 1e-7) { reason = "Position-anchored curve leaves the script corridor at S=" + stationCandidate + ", L=" + L; return false; }
                // Certifies the whole stretch between consecutive samples, not only the samples.
                if (index > 0 && !Certify(cu, u, lastS, stationCandidate, points[index - 1].L, L, maximumCurvature, check)) { reason = "Position-anchored continuous corridor/curvature/progress verification failed near S=" + stationCandidate; return false; }
                // Simpson's rule on speed gives the arc length. For example, speeds 1, 1.2 and 1.1
                // over a du of 0.006 add 0.006/6·(1+4.8+1.1)=0.0069.
                if (index > 0) total += (u - cu) / 6 * (Geometry(cu).Speed + 4 * Geometry((u + cu) / 2).Speed + Geometry(u, true).Speed); distances[index] = total;
                var l1 = fixedPoint ? (0d, 0d, 0d) : LateralDerivatives(u, stationCandidate, L);
                // In reverse the heading is turned by π, the second curvature and its derivative
                // take the direction sign, and the geometric curvature keeps its own sign.
                points.Add(new LateralPathPoint(stationCandidate, total, L, l1.Item1, l1.Item2, l1.Item3, g.X, g.Y, LateralPathInterpolator.NormalizeYaw(g.Yaw + (sign < 0 ? Math.PI : 0)), g.Curvature, sign * g.Curvature, sign * g.Derivative));
                lastS = stationCandidate; cu = u;
            }
        }
        catch (InvalidOperationException exception) { reason = exception.Message; return false; } return true;
    }
    public InterpolatedLateralPathPoint Interpolate(double pathS)
    {
        // Lengths up to 1e-10 outside [0, total] are accepted.
        if (pathS < -1e-10 || pathS > distances.Last() + 1e-10) throw new ArgumentOutOfRangeException(nameof(pathS));
        // Between samples, u is found by linear interpolation on the arc-length table. Clamping
        // keeps the lookup inside the last sample pair.
        int i = System.Array.BinarySearch(distances, pathS); double u; if (i >= 0) u = parameters[i]; else { i = Math.Clamp(~i - 1, 0, distances.Length - 2); double f = Math.Clamp((pathS - distances[i]) / (distances[i + 1] - distances[i]), 0, 1); u = parameters[i] + f * (parameters[i + 1] - parameters[i]); }
        var g = Geometry(u, u == endParameter); int sign = trusted.Segment.Direction == ParkingRobot.Planning.CoarsePath.TravelDirection.Reverse ? -1 : 1;
        // Fixed stretches report u as the station, and other points are projected with u as the
        // starting guess.
        double projectedS = UsesFixedGeometry(u, u == endParameter) ? u : Project(g.X, g.Y, u); return new InterpolatedLateralPathPoint(projectedS, g.X, g.Y, LateralPathInterpolator.NormalizeYaw(g.Yaw + (sign < 0 ? Math.PI : 0)), sign * g.Curvature);
    }
}
