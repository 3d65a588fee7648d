/*
 * Turns a segment's start and end stations plus a packed float descriptor into a line, circular
 * arc or rational Bezier curve, and samples it into path points with position, heading, curvature
 * and accumulated station. Parse validates the descriptor and picks one of two private
 * constructors. Curves keep absolute controls and weights for endpoint analysis, plus
 * start-relative homogeneous controls for interior evaluation and subdivision; arcs keep an Arc
 * instead. Sample chooses parameters by adaptive subdivision for curves or uniform spacing for
 * arcs, then calls Evaluate for each one. Point, Homogeneous and Evaluation constructors reject
 * non-finite values, so overflow anywhere surfaces as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace MultiWheelC.TaskExecution;

internal sealed class AckermannGeometry
{
    /// <summary>
    /// Distance in meters within which two stations count as the same point; arc endpoint checks
    /// add a float rounding allowance on top of it.
    /// </summary>
    private const double EndpointToleranceMeters = 1e-6;
    private const int MaxControlPoints = 32;
    /// <summary>
    /// Caps recursion in Subdivide, so the smallest parameter interval that can be accepted is
    /// 2^-24 of the curve.
    /// </summary>
    private const int MaxSubdivisionDepth = 24;
    private readonly Point start;
    private readonly Point end;
    /// <summary>
    /// Absolute control points and their weights are set only for curves, and EvaluateEndpoint
    /// reads them directly rather than the homogeneous form.
    /// </summary>
    private readonly Point[] controls;
    private readonly double[] weights;
    /// <summary>
    /// Controls relative to start as (x·w, y·w, w), the form that EvaluatePolygon, Derivative and
    /// Split work on; left null for arcs.
    /// </summary>
    private readonly Homogeneous[] homogeneous;
    /// <summary>
    /// Set only for arcs; whether it is non-null is what routes Evaluate and Sample to their arc
    /// branches.
    /// </summary>
    private readonly Arc arc;

    private AckermannGeometry(Point start, Point end, Point[] controls,
        double[] weights)
    {
        this.start = start; this.end = end; this.controls = controls;
        this.weights = weights;
        homogeneous = new Homogeneous[controls.Length];
        for (var i = 0; i < controls.Length; i++)
        {
            // Subtracting start keeps coordinates small; Evaluate adds start back onto the
            // computed position.
            var p = controls[i] - start;
            homogeneous[i] = new Homogeneous(p.X * weights[i], p.Y * weights[i],
                weights[i]);
        }
        // Evaluating both ends here makes construction throw for curves whose endpoint tangent or
        // curvature is undefined, so such curves never reach sampling.
        DepartureHeading = Evaluate(0).Heading;
        ArrivalHeading = Evaluate(1).Heading;
    }

    private AckermannGeometry(Point start, Point end, Arc arc)
    {
        this.start = start; this.end = end; this.arc = arc;
        DepartureHeading = arc.Evaluate(0).Heading;
        ArrivalHeading = arc.Evaluate(1).Heading;
    }

    internal double DepartureHeading { get; }
    internal double ArrivalHeading { get; }

    /// <summary>
    /// Layout: tag 0 is a line with no further values; tag 1 is [1, cx, cy, r, startDeg, endDeg];
    /// tags 2 and 3 are [tag, n, x0, y0, …, xn-1, yn-1], and tag 3 appends n weights. Coordinates
    /// and radius are scaled by 0.001, and the longest accepted array is 2 + 32·3 = 98 values.
    /// </summary>
    internal static AckermannGeometry Parse(double sx, double sy, double ex,
        double ey, float[] raw)
    {
        var start = new Point(sx, sy); var end = new Point(ex, ey);
        if ((end - start).Length <= EndpointToleranceMeters)
            throw new ArgumentException("A segment requires distinct endpoints.");
        if (raw.Length == 0 || raw.Length > 2 + MaxControlPoints * 3)
            throw new ArgumentException(
                "typeInfo requires an explicit type tag and at most 32 control points.");
        // Every raw value is checked here, including values a branch would not read, before any
        // branch runs.
        foreach (var value in raw) EnsureFinite(value);
        if (raw[0] == 0)
        {
            if (raw.Length != 1) throw new ArgumentException(
                "Line typeInfo must be [0].");
            return new AckermannGeometry(start, end, new[] { start, end },
                new[] { 1d, 1d });
        }
        if (raw[0] == 1)
        {
            if (raw.Length != 6 || raw[3] <= 0) throw new ArgumentException(
                "Arc typeInfo requires center, positive radius and two angles in degrees.");
            var center = new Point(raw[1] * .001, raw[2] * .001);
            var radius = raw[3] * .001;
            // Sweep is always taken counterclockwise from the first angle to the second and lands
            // in (0, 360): for 350 and 10, -340 % 360 is -340, and adding 360 gives 20.
            var sweep = ((double)raw[5] - raw[4]) % 360;
            if (sweep < 0) sweep += 360;
            if (sweep == 0) throw new ArgumentException(
                "Zero/full-circle arc must be split into distinct endpoints.");
            var angle = raw[4] % 360d * Math.PI / 180;
            sweep = sweep * Math.PI / 180;
            var declaredStart = center + new Point(Math.Cos(angle) * radius,
                Math.Sin(angle) * radius);
            var declaredEnd = center + new Point(Math.Cos(angle + sweep) * radius,
                Math.Sin(angle + sweep) * radius);
            // The declared angles are tried in both orders; when they meet the stations reversed,
            // the arc starts at the second angle and runs clockwise with negative sweep.
            if (MatchesArcEndpoint(declaredStart, start)
                && MatchesArcEndpoint(declaredEnd, end))
                return new AckermannGeometry(start, end,
                    new Arc(center, radius, angle, sweep));
            if (MatchesArcEndpoint(declaredEnd, start) && MatchesArcEndpoint(declaredStart, end))
                 return new AckermannGeometry(start, end, new Arc(center, radius,
                     angle + sweep, -sweep));
             throw new ArgumentException("Arc endpoints do not match the declared float stations within input roundoff.");
        }
        var ratio = raw[0] == 3;
        if (raw[0] != 2 && !ratio) throw new ArgumentException(
            "Unknown Ackermann typeInfo tag; expected 0, 1, 2 or 3.");
        // raw[1] must be a whole number because it is cast to int below.
        if (raw.Length < 2 || raw[1] < 2 || raw[1] > MaxControlPoints || raw[1] != Math.Truncate(raw[1]))
            throw new ArgumentException(
                "Curve control count must be an integer in 2..32.");
        var count = (int)raw[1];
        // For example, tag 2 with 4 controls needs 2 + 8 = 10 values, and tag 3 with 4 controls
        // needs 2 + 12 = 14.
        if (raw.Length != 2 + count * (ratio ? 3 : 2))
            throw new ArgumentException(
                "Curve coordinates/weights do not match the control count.");
        var points = new Point[count]; var denominator = new double[count];
        var maxMagnitude = 0.0;
        for (var i = 0; i < count; i++)
        {
            points[i] = new Point(raw[2 + 2 * i] * .001, raw[3 + 2 * i] * .001);
            denominator[i] = ratio ? raw[2 + 2 * count + i] : 1;
            maxMagnitude = Math.Max(maxMagnitude, Math.Abs(denominator[i]));
        }
        // Only the end weights are checked here; interior weights may be zero or of the other
        // sign, which Subdivide handles by splitting.
        if (denominator[0] == 0 || denominator[^1] == 0 ||
            Math.Sign(denominator[0]) != Math.Sign(denominator[^1]))
            throw new ArgumentException(
                "Rational endpoint weights must be nonzero and cannot force a denominator zero crossing.");
        // Dividing by the largest magnitude scales every weight into [-1, 1] without changing the
        // curve, because a rational Bezier is unchanged by a common weight factor.
        for (var i = 0; i < count; i++) denominator[i] /= maxMagnitude;
        // Control points listed from end to start are accepted and reversed together with their
        // weights, so the curve always runs from start to end.
        if (!Matches(points[0], start) || !Matches(points[^1], end))
        {
            if (!Matches(points[0], end) || !Matches(points[^1], start))
                throw new ArgumentException(
                    "Curve endpoints do not match the declared stations.");
            Array.Reverse(points); Array.Reverse(denominator);
        }
        // 保持一次浮点微米量化后的精确站点，避免几何终点与轨迹终点不一致。
        points[0] = start; points[^1] = end;
        return new AckermannGeometry(start, end, points, denominator);
    }

    /// <summary>
    /// Euclidean distance test against the fixed tolerance, used for curve endpoints before they
    /// are snapped to the stations.
    /// </summary>
    private static bool Matches(Point a, Point b)
    {
        return (a -
                 b)
               .Length <=
             EndpointToleranceMeters;
    }

    /// <summary>
    /// Per-axis test for arc endpoints rebuilt from center, radius and angles; each axis also
    /// allows half the float spacing of the declared coordinate expressed in thousandths.
    /// </summary>
    private static bool MatchesArcEndpoint(Point expected, Point declared)
    {
        return Math.Abs(expected.X - declared.X) <= EndpointToleranceMeters + FloatHalfUlpMeters(declared.X) &&
               Math.Abs(expected.Y - declared.Y) <= EndpointToleranceMeters +
               FloatHalfUlpMeters(declared.Y);
    }

    /// <summary>
    /// Returns half the float spacing at |meters·1000|, scaled back by 0.001. For 1.0 m the value
    /// is 1000, whose biased exponent is 136, so the spacing is 2^(9-23) ≈ 6.1e-5 and the result is
    /// about 3.05e-8. A biased exponent of 0 uses the smallest spacing, 2^-149.
    /// </summary>
    private static double FloatHalfUlpMeters(double meters)
    {
        var value = (float)Math.Abs(meters * 1000d);
        var biased = (System.BitConverter.ToInt32(System.BitConverter.GetBytes(value), 0) >> 23) & 0xff;
        var ulp = Math.Pow(2, biased == 0 ? -149 : biased - 127 - 23);
        return ulp * .001 / 2;
    }

    /// <summary>
    /// The returned first and last positions are exactly start and end, and station is the running
    /// sum of chord lengths. step bounds spacing, error bounds chord deviation and maxPoints bounds
    /// the point count; an exception is thrown when the budget cannot be met.
    /// </summary>
    internal IReadOnlyList<AckermannPathPoint> Sample(double step, double error,
        int maxPoints)
    {
        EnsureFinite(step); EnsureFinite(error);
        if (step <= 0 || error <= 0 || maxPoints < 2 || maxPoints > 100000)
            throw new ArgumentException(
                "Sampling requires positive limits and 2..100000 maximum points.");
        // Parameters stay ascending and end at 1; each branch appends only interval ends after the
        // initial 0.
        var parameters = new List<double> { 0 };
        switch (arc)
        {
            case null: Subdivide(homogeneous, 0, 1, 0, step, error, maxPoints, parameters);
                break;
            default:
                // Chord angle θ whose sagitta 2r·sin²(θ/4) equals error; the 0.5 cap keeps the
                // asin argument in range, and the result is further capped at π/2. Example: r = 2
                // and error = 0.01 give 4·asin(0.05) ≈ 0.200 rad.
                var chordAngle = Math.Min(Math.PI / 2, 4 * Math.Asin(Math.Sqrt(
                    Math.Min(.5, error / arc.Radius / 2))));
                // The interval count meets both the step and the deviation limit: with sweep π/2,
                // r = 2 and step 0.5, length/step ≈ 6.28 and sweep/θ ≈ 7.85, giving 8 intervals
                // and 9 points.
                var count = Math.Ceiling(Math.Max(Math.Abs(arc.Sweep) * arc.Radius / step,
                    Math.Abs(arc.Sweep) / chordAngle));
                if (double.IsNaN(count) || double.IsInfinity(count) || count > maxPoints - 1)
                    throw new InvalidOperationException("Arc sampling budget exceeded.");
                var intervals = Math.Max(1, (int)count);
                for (var i = 1; i <= intervals; i++) parameters.Add(i / (double)intervals);
                break;
        }
        var points = new List<AckermannPathPoint>(parameters.Count);
        var previous = start; var station = 0.0;
        for (var i = 0; i < parameters.Count; i++)
        {
            var evaluation = Evaluate(parameters[i]);
            // Ends use the exact stations rather than evaluated positions, so rounding in the
            // curve math never moves the path ends; heading and curvature still come from the
            // evaluation.
            var point = i == 0 ? start :
                i == parameters.Count - 1 ? end : evaluation.Position;
            if (i > 0)
            {
                var length = (point - previous).Length;
                // A zero-length chord would repeat a station, so it is rejected.
                if (length <= 0) throw new ArgumentException(
                    "Sampled geometry contains a degenerate interval.");
                station += length; EnsureFinite(station);
            }
            points.Add(new AckermannPathPoint(point.X, point.Y, evaluation.Heading,
                evaluation.Curvature, station));
            previous = point;
        }
        return new ReadOnlyCollection<AckermannPathPoint>(points);
    }

    /// <summary>
    /// Interior points apply the quotient rule to P/W: tangent (P' − x·W')/W, acceleration (P'' −
    /// x·W'' − 2·x'·W')/W, and signed curvature cross(x', x'')/|x'|³. Ends go to EvaluateEndpoint
    /// because the tangent there can vanish.
    /// </summary>
    private Evaluation Evaluate(double t)
    {
        if (arc != null) return arc.Evaluate(t);
        if (t == 0 || t == 1) return EvaluateEndpoint(t == 1);
        var point = EvaluatePolygon(homogeneous, t);
        if (point.W == 0)
            throw new ArgumentException("Rational curve denominator is zero.");
        var position = new Point(point.X / point.W, point.Y / point.W);
        var derivativePolygon = Derivative(homogeneous);
        var derivative = EvaluatePolygon(derivativePolygon, t);
        var tangent = new Point((derivative.X - position.X * derivative.W) / point.W,
            (derivative.Y - position.Y * derivative.W) / point.W);
        // A degree-1 curve has a constant derivative, so its second derivative is zero.
        var second = derivativePolygon.Length > 1
            ? EvaluatePolygon(Derivative(derivativePolygon), t)
            : new Homogeneous(0, 0, 0);
        var acceleration = new Point(
            (second.X - position.X * second.W - 2 * tangent.X * derivative.W) / point.W,
            (second.Y - position.Y * second.W - 2 * tangent.Y * derivative.W) / point.W);
        var speed = tangent.Length;
        if (speed == 0) throw new ArgumentException(
            "Curve has an undefined interior tangent.");
        return new Evaluation(start + position, Math.Atan2(tangent.Y, tangent.X),
            Cross(tangent, acceleration) / (speed * speed * speed));
    }

    /// <summary>
    /// The numerator starts at zero because the end control equals the station. order is the lowest
    /// power with a nonzero term: 1 for a line, 2 when the next control also sits on the endpoint.
    /// The heading follows d[order], and curvature is 2·cross(d[m], d[2m])/|d[m]|³ when every term
    /// between them is parallel to d[m].
    /// </summary>
    private Evaluation EvaluateEndpoint(bool atEnd)
    {
        // 端点处控制顶点可能重合导致切向量为零；改用相对该顶点的有理Taylor级数，
        // 求出有限的极限航向与曲率。
        var n = controls.Length; var degree = n - 1;
        var center = atEnd ? end : start;
        var numerator = new Point[n]; var denominator = new double[n];
        var order = 0;
        for (var i = 0; i < n; i++)
        {
            // At the end, controls are read backwards, which reparametrizes the curve by 1 − t.
            var j = atEnd ? n - 1 - i : i;
            numerator[i] = (controls[j] - center) * weights[j];
            denominator[i] = weights[j];
            // Index 0 is always zero here, so order still being 0 afterwards means every control
            // coincides with the endpoint.
            if (order == 0 && numerator[i].Length > 0) order = i;
        }
        if (order == 0) throw new ArgumentException(
            "Curve endpoint has no defined limit tangent.");
        var needed = 2 * order; var a = new Point[needed + 1]; var w = new double[needed + 1];
        // 由前向差分与二项式系数构造分子、分母的Taylor系数。
        var @base = 1.0;
        for (var k = 0; k <= Math.Min(degree, needed); k++)
        {
            // a[k] and w[k] become C(degree, k)·Δ^k of numerator and denominator at index 0;
            // entries above the degree stay zero.
            a[k] = numerator[0] * @base;
            w[k] = denominator[0] * @base;
            for (var i = 0; i < degree - k; i++)
            {
                numerator[i] = numerator[i + 1] - numerator[i];
                denominator[i] = denominator[i + 1] - denominator[i];
            }
            // 递推二项式系数 C(degree,k+1)
            @base *= (degree - k) / (double)(k + 1);
        }
        var d = new Point[needed + 1];
        for (var j = 1; j <= needed; j++)
        {
            var acc = a[j];
            // Series division: since a = d·w, each d[j] is solved from lower terms; d[0] stays
            // zero because a[0] is zero.
            for (var i = 1; i <= j; i++) acc -= d[j - i] * w[i];
            d[j] = acc * (1 / w[0]);
        }
        var tangent = d[order]; var speed = tangent.Length;
        // A term between order and 2·order that is not parallel to the tangent would make
        // curvature grow without bound near the end.
        for (var k = order + 1; k < needed; k++)
            if (Cross(tangent, d[k]) != 0) throw new ArgumentException(
                "Curve endpoint has unbounded curvature despite a limit tangent.");
        var curvature = 2 * Cross(tangent, d[needed]) / (speed * speed * speed);
        // Reversing the parameter flips both travel direction and curvature sign, so both are
        // negated back.
        if (atEnd) { tangent *= -1; curvature = -curvature; }
        return new Evaluation(center, Math.Atan2(tangent.Y, tangent.X), curvature);
    }

    /// <summary>
    /// Halves the parameter interval until each piece's control polygon is short and flat enough,
    /// appending t1 of every accepted piece. The left half is visited before the right, so
    /// parameters come out ascending.
    /// </summary>
    private static void Subdivide(Homogeneous[] controls, double t0, double t1,
        int depth, double step, double error, int maxPoints, List<double> parameters)
    {
        if (controls[0].W == 0 || controls[^1].W == 0)
            throw new ArgumentException(
                "Rational curve denominator is zero at a subdivision boundary.");
        var sameSign = true;
        var sign = Math.Sign(controls[0].W);
        foreach (var weight in controls)
            if (Math.Sign(weight.W) != sign) { sameSign = false; break; }
        // The flatness test runs only when all weights share one sign, so the denominator cannot
        // reach zero inside the piece; a zero or sign-changing weight forces a split.
        if (sameSign)
        {
            var chordStart = controls[0].Cartesian;
            var chordEnd = controls[^1].Cartesian;
            var polyline = 0.0;
            var previous = chordStart;
            var maximumDeviation = 0.0;
            for (var i = 1; i < controls.Length; i++)
            {
                var point = controls[i].Cartesian;
                polyline += (point - previous).Length;
                previous = point;
                maximumDeviation = Math.Max(maximumDeviation,
                    DistanceToSegment(point, chordStart, chordEnd));
            }
            // A piece is accepted when its control polygon is no longer than step and every
            // control lies within error of the chord.
            if (polyline <= step && maximumDeviation <= error)
            {
                // The count is checked before adding, so parameters, including the initial 0,
                // never exceed maxPoints.
                if (parameters.Count >= maxPoints)
                    throw new InvalidOperationException("Curve sampling point budget exceeded.");
                parameters.Add(t1);
                return;
            }
        }
        // A piece that still fails after 24 halvings, including one whose weights never settle to
        // one sign, ends sampling with an exception.
        if (depth >= MaxSubdivisionDepth)
            throw new InvalidOperationException(
                "Curve sampling subdivision budget exceeded or denominator cannot be bounded away from zero.");
        Split(controls, out var left, out var right);
        var middle = (t0 + t1) / 2;
        Subdivide(left, t0, middle, depth + 1, step, error, maxPoints, parameters);
        Subdivide(right, middle, t1, depth + 1, step, error, maxPoints, parameters);
    }

    /// <summary>
    /// The projection is clamped to [0, length], and a zero-length chord falls back to the distance
    /// from a.
    /// </summary>
    private static double DistanceToSegment(Point point, Point a, Point b)
    {
        var ab = b - a; var length = ab.Length;
        if (length == 0) return (point - a).Length;
        var unit = ab * (1 / length);
        var projection = (point.X - a.X) * unit.X + (point.Y - a.Y) * unit.Y;
        return (point - (a + unit * Math.Max(0, Math.Min(length, projection)))).Length;
    }

    /// <summary>
    /// Z component of the 2D cross product; it is positive when b turns counterclockwise from a.
    /// </summary>
    private static double Cross(Point a, Point b)
    {
        return a.X * b.Y - a.Y * b.X;
    }

    /// <summary>
    /// Hodograph n·(P[i+1] − P[i]), applied to the homogeneous coordinates so the weight derivative
    /// comes along with the position.
    /// </summary>
    private static Homogeneous[] Derivative(Homogeneous[] polygon)
    {
        var order = polygon.Length - 1;
        var result = new Homogeneous[order];
        for (var i = 0; i < order; i++)
            result[i] = (polygon[i + 1] - polygon[i]) * order;
        return result;
    }

    /// <summary>
    /// Runs on a copy, so the caller's polygon is left unchanged.
    /// </summary>
    private static Homogeneous EvaluatePolygon(Homogeneous[] polygon, double t)
    {
        var work = (Homogeneous[])polygon.Clone();
        for (var level = work.Length - 1; level > 0; level--)
            for (var i = 0; i < level; i++)
                work[i] = work[i] * (1 - t) + work[i + 1] * t;
        return work[0];
    }

    /// <summary>
    /// Each averaging level gives its first entry to left and its last remaining entry to right,
    /// yielding two polygons of the same degree for [0, 0.5] and [0.5, 1].
    /// </summary>
    private static void Split(Homogeneous[] polygon, out Homogeneous[] left,
        out Homogeneous[] right)
    {
        var work = (Homogeneous[])polygon.Clone();
        var n = work.Length;
        left = new Homogeneous[n]; right = new Homogeneous[n];
        left[0] = work[0]; right[n - 1] = work[n - 1];
        for (var level = 1; level < n; level++)
        {
            for (var i = 0; i < n - level; i++) work[i] = (work[i] + work[i + 1]) * .5;
            left[level] = work[0]; right[n - 1 - level] = work[n - 1 - level];
        }
    }

    internal static void EnsureFinite(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentException("Geometry and task values must be finite.");
    }

    /// <summary>
    /// Every construction, including results of +, − and *, runs EnsureFinite, so overflow throws
    /// instead of spreading NaN or infinity.
    /// </summary>
    private readonly struct Point
    {
        internal Point(double x, double y)
        {
            EnsureFinite(x); EnsureFinite(y); X = x; Y = y;
        }
        internal double X { get; }
        internal double Y { get; }
        internal double Length
        {
            get
            {
                var value = Math.Sqrt(X * X + Y * Y);
                EnsureFinite(value); return value;
            }
        }
        public static Point operator +(Point a, Point b)
        {
            return new Point(a.X + b.X, a.Y + b.Y);
        }

        public static Point operator -(Point a, Point b)
        {
            return new Point(a.X - b.X, a.Y - b.Y);
        }

        public static Point operator *(Point p, double k)
        {
            return new Point(p.X * k, p.Y * k);
        }
    }

    private readonly struct Evaluation
    {
        internal Evaluation(Point position, double heading, double curvature)
        {
            EnsureFinite(heading); EnsureFinite(curvature);
            Position = position; Heading = heading; Curvature = curvature;
        }
        internal Point Position { get; }
        internal double Heading { get; }
        internal double Curvature { get; }
    }

    /// <summary>
    /// Circle parameterized over t in [0, 1] as angle + sweep·t; positive sweep runs
    /// counterclockwise.
    /// </summary>
    private sealed class Arc(Point center, double radius, double angle, double sweep)
    {
        private readonly Point center = center;

        internal double Radius { get; } = radius;

        internal double Sweep { get; } = sweep;

        internal Evaluation Evaluate(double t)
        {
            var currentAngle = angle + Sweep * t;
            var point = center + new Point(Math.Cos(currentAngle) * Radius,
                Math.Sin(currentAngle) * Radius);
            // The tangent is the radius direction turned a quarter turn toward travel; Atan2 wraps
            // the heading to [-π, π], and curvature is +1/R counterclockwise and −1/R clockwise.
            var tangentAngle = currentAngle + Math.Sign(Sweep) * Math.PI / 2;
            return new Evaluation(point,
                Math.Atan2(Math.Sin(tangentAngle), Math.Cos(tangentAngle)),
                Math.Sign(Sweep) / Radius);
        }
    }

    private readonly struct Homogeneous
    {
        internal Homogeneous(double x, double y, double w)
        {
            EnsureFinite(x); EnsureFinite(y); EnsureFinite(w); X = x; Y = y; W = w;
        }
        internal double X { get; }
        internal double Y { get; }
        internal double W { get; }
        /// <summary>
        /// A zero weight yields a non-finite coordinate, which the Point constructor rejects.
        /// </summary>
        internal Point Cartesian => new(X / W, Y / W);
        public static Homogeneous operator +(Homogeneous a, Homogeneous b)
        {
            return new Homogeneous(a.X + b.X, a.Y + b.Y, a.W + b.W);
        }

        public static Homogeneous operator -(Homogeneous a, Homogeneous b)
        {
            return new Homogeneous(a.X - b.X, a.Y - b.Y, a.W - b.W);
        }

        public static Homogeneous operator *(Homogeneous a, double scale)
        {
            return new Homogeneous(a.X * scale, a.Y * scale, a.W * scale);
        }
    }
}
