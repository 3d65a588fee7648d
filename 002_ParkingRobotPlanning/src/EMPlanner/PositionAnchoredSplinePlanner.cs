/*
 * Plans a lateral path as a piecewise quintic Hermite spline in x and y, solved as one quadratic
 * program. Plan places knots on the reference-S range, pins some knot values (anchors, fixed
 * points, the start state) through a calibration dictionary, and sums quadrature costs that pull
 * the spline toward the reference and penalise its derivatives. It adds sampled corridor and
 * forward-progress constraints, solves the program, and validates the expanded geometry. Row gives
 * the basis coefficients that link a knot's values to a point on an interval, and SplineQp folds
 * the pinned values into constants. Each knot owns six values at 6·i + 3·axis + derivative: x, x',
 * x'', y, y', y''. Positions are measured relative to the start reference point.
 */
namespace ParkingRobot.Planning.EMPlanner;

internal sealed class PositionAnchoredSplinePlanner
{
    private readonly IQpSolver _solver;
    internal PositionAnchoredSplinePlanner(IQpSolver solver) { _solver = solver; }
    internal LateralPlanningResult Plan(LateralPlanningInput input, CancellationToken token)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var budget = input.Configuration.Lateral.SolverTimeoutSeconds;
        // Called between stages. Cancellation and using up the lateral time budget both surface as
        // exceptions that the catch clauses below turn into failure results.
        void Check() { token.ThrowIfCancellationRequested(); if (watch.Elapsed.TotalSeconds >= budget) throw new TimeoutException(); }
        try
        {
            Check();
            var trusted = input.TrustedPath;
            var w = input.Configuration.Lateral.PositionAnchoredWeights;
            // Every weight must be finite and non-negative, and at least one of length, bending or
            // variation must be positive. A reference weight alone is rejected.
            if (w is null || new[] { w.Reference, w.Length, w.Bending, w.Variation }.Any(v => !double.IsFinite(v) || v < 0)
                || w.Length + w.Bending + w.Variation <= 0)
                return Fail(EmPlanningStatus.LateralInfeasible, "Invalid position-anchored weights; a geometry objective is required.");
            var firstStation = input.ReferenceStations[0]; var lastStation = input.ReferenceStations.Last();
            var sorted = new SortedSet<double> { firstStation, lastStation };
            // Seed knots are the range ends plus every fixed station and section end strictly
            // inside the range. The sorted set removes duplicates.
            foreach (var s in trusted.FixedStationReferenceS.Where(s => s > firstStation && s < lastStation)) sorted.Add(s);
            foreach (var section in trusted.Sections.Where(s => s.EndS > firstStation && s.EndS < lastStation)) sorted.Add(section.EndS);
            var knots = new List<double>();
            var seeds = sorted.ToArray();
            for (var i = 0; i < seeds.Length - 1; i++)
            {
                var h = seeds[i + 1] - seeds[i];
                // An interval whose midpoint is fixed stays one piece. Otherwise it is split into
                // ceil(h/0.75) equal pieces, for example h = 2.0 gives 3 pieces of about 0.667.
                var n = trusted.IsFixed((seeds[i] + seeds[i + 1]) / 2)
                    ? 1 : Math.Max(1, (int)Math.Ceiling(h / 0.75));
                for (var j = 0; j < n; j++) knots.Add(seeds[i] + (seeds[i + 1] - seeds[i]) * j / n);
            }
            knots.Add(lastStation);
            if (knots.Count > 512) return Fail(EmPlanningStatus.LateralInfeasible, "Position-anchored spline exceeds its knot budget.");
            var reference = trusted.Segment;
            var start = ReferencePathInterpolator.Interpolate(reference, firstStation);
            var startX = start.X; var startY = start.Y;
            var qpSize = 6 * knots.Count;
            var calibration = new Dictionary<int, double>();
            for (var i = 0; i < knots.Count; i++)
            {
                // Only seed knots get their positions pinned to the reference path. Knots added by
                // subdivision stay free.
                if (!sorted.Contains(knots[i])) continue;
                var anchor = ReferencePathInterpolator.Interpolate(reference, knots[i]);
                calibration[6 * i] = anchor.X - startX;
                calibration[6 * i + 3] = anchor.Y - startY;
            }
            for (var i = 0; i < knots.Count; i++)
            {
                // Knots that are fixed points, other than free joins, also pin their derivatives.
                // The first derivative is the unit heading (cos, sin). The second derivative is
                // curvature times the left normal (-sin, cos).
                if (!trusted.TryGetFixedPoint(knots[i], out var fixedPoint) || trusted.IsFreeFixedJoin(knots[i])) continue;
                var c = Math.Cos(fixedPoint.TravelYaw); var s = Math.Sin(fixedPoint.TravelYaw);
                calibration[6 * i] = fixedPoint.X - startX; calibration[6 * i + 3] = fixedPoint.Y - startY;
                calibration[6 * i + 1] = c; calibration[6 * i + 4] = s;
                calibration[6 * i + 2] = -s * fixedPoint.GeometricCurvature;
                calibration[6 * i + 5] = c * fixedPoint.GeometricCurvature;
            }
            var q0 = input.StartProjection.LateralOffset;
            // Written after the loops, so the start overrides any earlier entry at knot 0. Its
            // position is the lateral offset along the reference normal.
            calibration[0] = -Math.Sin(start.TravelYaw) * q0;
            calibration[3] = Math.Cos(start.TravelYaw) * q0;
            var startHeading = start.TravelYaw + input.StartProjection.HeadingError;
            // When the start heading is not optimised, x' and y' at the start are pinned to the
            // vehicle heading, which is the reference yaw plus the heading error.
            if (!trusted.OptimizeStartHeading)
            {
                calibration[1] = Math.Cos(startHeading); calibration[4] = Math.Sin(startHeading);
            }
            if (input.InitialGeometricCurvaturePerMeter is { } k0)
            {
                calibration[2] = -Math.Sin(startHeading) * k0;
                calibration[5] = Math.Cos(startHeading) * k0;
            }
            var qp = new SplineQp(qpSize, calibration);
            for (var interval = 0; interval < knots.Count - 1; interval++)
            {
                Check();
                var s0 = knots[interval]; var h = knots[interval + 1] - s0;
                // Intervals whose midpoint is fixed get neither cost terms nor corridor rows.
                if (trusted.IsFixed(s0 + h / 2)) continue;
                // Five-point Gauss–Legendre nodes and weights on [-1, 1]. They are mapped to t in
                // [0, 1], and the h/2 factor scales them to the interval length.
                var nodes = new[] { -0.9061798459386640, -0.5384693101056831, 0.0, .5384693101056831, .9061798459386640 };
                var weights = new[] { .2369268850561891, .4786286704993665, .5688888888888889, .4786286704993665, .2369268850561891 };
                for (var q = 0; q < nodes.Length; q++)
                {
                    var t = (nodes[q] + 1) / 2; var s = s0 + h * t; var scale = weights[q] * h / 2;
                    var local = ReferencePathInterpolator.Interpolate(reference, s);
                    for (var axis = 0; axis < 2; axis++)
                    {
                        // Each call adds weight·(row·x + constant)². The reference term uses the
                        // negated local reference offset, so its residual is position minus
                        // reference. Derivative orders 1, 2 and 3 penalise length, bending and
                        // variation.
                        qp.Cost(Row(interval, axis, t, h, 0), -(axis == 0 ? local.X - startX : local.Y - startY), w.Reference * scale);
                        qp.Cost(Row(interval, axis, t, h, 1), 0, w.Length * scale);
                        qp.Cost(Row(interval, axis, t, h, 2), 0, w.Bending * scale);
                        qp.Cost(Row(interval, axis, t, h, 3), 0, w.Variation * scale);
                    }
                }
                var exact = new SortedSet<double> { s0, s0 + h };
                // Corridor samples are at most 0.025 apart, for example h = 0.75 gives 30 steps.
                // Reference points inside the interval are added as well.
                for (var i = 1; i < Math.Max(1, (int)Math.Ceiling(h / .025)); i++) exact.Add(s0 + h * i / Math.Max(1, (int)Math.Ceiling(h / .025)));
                foreach (var station in reference.ReferencePoints)
                    if (station.ReferenceS > s0 && station.ReferenceS < s0 + h) exact.Add(station.ReferenceS);
                foreach (var s in exact)
                {
                    var local = ReferencePathInterpolator.Interpolate(reference, s);
                    trusted.GetLimits(s, out var lo, out var hi, out _, out _);
                    var local_n = Math.Sin(local.TravelYaw);
                    var local_tau = Math.Cos(local.TravelYaw);
                    var u = (s - s0) / h;
                    // n·p with n = (-sin yaw, cos yaw). The bound shift n·(ref - start) turns the
                    // corridor limits, taken relative to the reference point, into limits on the
                    // start-relative spline position.
                    var normal = Combine(Row(interval, 0, u, h, 0), -local_n, Row(interval, 1, u, h, 0), local_tau);
                    var offset = -(local.X - startX) * local_n + (local.Y - startY) * local_tau;
                    qp.Constraint(normal, lo + offset, hi + offset);
                    // The derivative's projection onto the local tangent must be at least 0.05, so
                    // the spline keeps moving forward along the reference.
                    qp.Constraint(
                        Combine(Row(interval, 0, u, h, 1), local_tau, Row(interval, 1, u, h, 1), local_n),
                        .05,
                        QuadraticProgram.MaximumFiniteBound);
                }
            }
            Check();
            var solver = input.Configuration.Solver;
            // The solver gets whatever remains of the lateral budget, with a minimum of 1e-6 s.
            var solved = _solver.Solve(qp.Build(), new QpSolverSettings(
                solver.MaximumOsqpIterations, solver.AbsoluteTolerance, solver.RelativeTolerance,
                TimeSpan.FromSeconds(Math.Max(1e-6, budget - watch.Elapsed.TotalSeconds)),
                solver.WarmStart, solver.Polish, solver.NativeVerbose, solver.EnableDualityGapTermination), null, token);
            Check();
            if (solved.Status == QpSolveStatus.SolverUnavailable) return Fail(EmPlanningStatus.SolverUnavailable, solved.Diagnostic);
            if (solved.Status is QpSolveStatus.TimeLimit or QpSolveStatus.MaximumIterations) return Fail(EmPlanningStatus.SolverTimedOut, solved.Diagnostic);
            // An inaccurate solution is accepted only if both residuals are within the strict
            // tolerance. The negated comparisons also reject NaN residuals.
            if (solved.Status != QpSolveStatus.Solved
                && (solved.Status != QpSolveStatus.SolvedInaccurate
                    || !(solved.PrimalResidual <= solver.StrictResidualTolerance)
                    || !(solved.DualResidual <= solver.StrictResidualTolerance)))
                return Fail(EmPlanningStatus.LateralInfeasible, $"Position-anchored QP: {solved.Status};{solved.Diagnostic}");
            var geometry = new PositionAnchoredSplineGeometry(knots.ToArray(), qp.Expand(solved.Primal), startX, startY, trusted);
            if (!geometry.TryValidate(input, Check, out var path, out var reason))
                return Fail(EmPlanningStatus.LateralInfeasible, reason);
            Check();
            return new LateralPlanningResult(
                EmPlanningStatus.Success,
                new LateralPath(path!, true, geometry),
                $"geometry=PositionAnchoredC2;headings={(trusted.OptimizeStartHeading ? "free-including-station-start" : "free-except-start")}{geometry.JoinDiagnostic}");
        }
        catch (TimeoutException) { return Fail(EmPlanningStatus.SolverTimedOut, "Position-anchored geometry exceeded the lateral budget."); }
        catch (OperationCanceledException) { return Fail(EmPlanningStatus.Cancelled, "Position-anchored geometry cancelled."); }
    }
    private static LateralPlanningResult Fail(EmPlanningStatus status, string message) { return new LateralPlanningResult(status, null, message); }
    /// <summary>
    /// Returns the coefficients that map the twelve values of the interval's two end knots on one
    /// axis to that axis's derivative-th derivative with respect to s, at normalised t. The six
    /// coefficient rows are the quintic Hermite bases in powers t⁰…t⁵. For example, row 0 at t = 1
    /// gives 1 - 10 + 15 - 6 = 0.
    /// </summary>
    internal static Dictionary<int, double> Row(int interval, int axis, double t, double h, int derivative)
    {
        var coefficient = new[] { new[] { 1.0, 0, 0, -10, 15, -6 }, new[] { 0.0, 1, 0, -6, 8, -3 }, new[] { 0.0, 0, .5, -1.5, 1.5, -.5 }, new[] { 0.0, 0, 0, 10, -15, 6 }, new[] { 0.0, 0, 0, -4, 7, -3 }, new[] { 0.0, 0, 0, .5, -1, .5 } };
        var row = new Dictionary<int, double>();
        for (var c = 0; c < 6; c++)
        {
            var value = 0.0;
            for (var power = 5; power >= derivative; power--)
            {
                // Horner's method on the differentiated polynomial, with each power's coefficient
                // multiplied by its falling factorial.
                var poly = coefficient[c][power]; for (var d = 0; d < derivative; d++) poly *= power - d;
                value = value * t + poly;
            }
            // Knot derivative data of order k enters as h^k, and each derivative with respect to s
            // divides by h once.
            value *= Math.Pow(h, c % 3 - derivative);
            // c/3 selects the interval's start or end knot. Example: interval 2, axis 1, c = 4
            // gives key 22, the y' of knot 3.
            row[6 * (interval + c / 3) + axis * 3 + c % 3] = value;
        }
        return row;
    }
    /// <summary>
    /// Changes x in place: it scales x's entries by a and then writes y's entries times b,
    /// overwriting any shared key. Callers pass x and y rows for different axes, so their keys
    /// never overlap.
    /// </summary>
    private static Dictionary<int, double> Combine(Dictionary<int, double> x, double a, Dictionary<int, double> y, double b)
    {
        foreach (var key in x.Keys.ToArray()) x[key] *= a;
        foreach (var pair in y) x[pair.Key] = pair.Value * b;
        return x;
    }
    /// <summary>
    /// Holds the QP in reduced coordinates. _map gives -1 for calibrated indices and numbers the
    /// others in order, and terms that involve pinned values become constants.
    /// </summary>
    private sealed class SplineQp
    {
        private readonly int[] _map; private readonly Dictionary<int, double> _fixed; private readonly SparseTripletBuilder _p;
        private readonly double[] _q; private readonly List<Dictionary<int, double>> _rows = new();
        private readonly List<double> _lo = new(), _hi = new();
        internal SplineQp(int size, Dictionary<int, double> fixedValues)
        {
            _fixed = fixedValues; _map = new int[size];
            var next = 0;
            for (var i = 0; i < size; i++) _map[i] = fixedValues.ContainsKey(i) ? -1 : next++;
            _p = new SparseTripletBuilder(next, next, true); _q = new double[next];
        }
        /// <summary>
        /// Adds the contribution of pinned values to c and drops zero coefficients.
        /// </summary>
        private Dictionary<int, double> Reduce(Dictionary<int, double> row, ref double c)
        {
            var result = new Dictionary<int, double>();
            foreach (var pair in row)
                if (_map[pair.Key] < 0) c += pair.Value * _fixed[pair.Key];
                else if (pair.Value != 0) result[_map[pair.Key]] = pair.Value;
            return result;
        }
        internal void Cost(Dictionary<int, double> row, double constant, double weight)
        {
            var variable = Reduce(row, ref constant);
            foreach (var first in variable)
            {
                // The expansion of w(a·x + c)². The linear term is 2wc·aᵢ. Only the upper triangle
                // is stored, and 2w·aᵢaⱼ there gives both the diagonal wa² and the cross term
                // 2w·aᵢaⱼ under the ½xᵀPx form.
                _q[first.Key] += 2 * weight * constant * first.Value;
                foreach (var second in variable) if (first.Key <= second.Key) _p.Add(first.Key, second.Key, 2 * weight * first.Value * second.Value);
            }
        }
        internal void Constraint(Dictionary<int, double> row, double min, double max)
        {
            var c = 0.0; var variable = Reduce(row, ref c);
            // A row with no free variables is only checked, with 1e-8 slack. The ArgumentException
            // it throws is not caught in Plan. Bounds of kept rows are clamped to
            // ±MaximumFiniteBound.
            if (variable.Count == 0) { if (c < min - 1e-8 || c > max + 1e-8) throw new ArgumentException("Fixed spline boundary violates its task corridor."); return; }
            _rows.Add(variable); _lo.Add(Math.Max(-QuadraticProgram.MaximumFiniteBound, min - c)); _hi.Add(Math.Min(QuadraticProgram.MaximumFiniteBound, max - c));
        }
        internal QuadraticProgram Build()
        {
            var constraints = new SparseTripletBuilder(_rows.Count, _q.Length);
            for (var r = 0; r < _rows.Count; r++) for (var c = 0; c < _rows[r].Count; c++) { var entry = _rows[r].ElementAt(c); constraints.Add(r, entry.Key, entry.Value); }
            return new QuadraticProgram(_p.Build(), _q, constraints.Build(), _lo, _hi);
        }
        internal double[] Expand(IReadOnlyList<double> values)
        {
            var result = new double[_map.Length];
            for (var i = 0; i < result.Length; i++) result[i] = _map[i] < 0 ? _fixed[i] : values[_map[i]];
            return result;
        }
    }
}
