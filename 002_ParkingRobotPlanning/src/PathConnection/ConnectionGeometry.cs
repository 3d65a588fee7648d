/*
 * Joins a start pose to an end pose with a quintic curve whose end headings and curvatures match
 * the inputs, proves its curvature stays under a limit, and samples it into a dense lateral path;
 * it also splices two lateral paths into one. TryConnect builds the Hermite curve and converts it
 * to Bezier control points, Certify bounds curvature from their derivative polygons, and
 * QuinticGeometry samples arc length. Join shifts suffix stations onto the prefix, and
 * JoinedGeometry sends each lookup to the half that owns the station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.PathSmoothing.LocalG2;

namespace ParkingRobot.Planning.PathConnection;

// Layer: PathConnection implementation. Internal quintic and exact-geometry stitching.

/// <summary>
/// Builds the short pre-path segment used only when the actual EM start is not on the requested route.
/// </summary>
internal static class ConnectionGeometry
{
    /// <summary>
    /// Returns null for coincident points, an endpoint curvature already over the limit, a failed
    /// curve build or failed certification. Tangents are as long as the chord, and accelerations
    /// are the unit normal times chord² times curvature, so cross product over speed cubed gives
    /// back the requested curvature at each end; a 2 m chord with curvature 0.25 gives an
    /// acceleration of length 1.
    /// </summary>
    internal static LateralPath? TryConnect(Pose2D start, double startCurvature, Pose2D end, double endCurvature, double maximumCurvature, Action check)
    {
        double chord = Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2));
        if (!double.IsFinite(chord) || chord <= 1e-9)
        {
            return null;
        }
        if (Math.Abs(startCurvature) > maximumCurvature + 1e-9 || Math.Abs(endCurvature) > maximumCurvature + 1e-9)
        {
            return null;
        }
        var startTangent = new V(Math.Cos(start.Heading), Math.Sin(start.Heading)) * chord;
        var endTangent = new V(Math.Cos(end.Heading), Math.Sin(end.Heading)) * chord;
        var startAcceleration = new V(-Math.Sin(start.Heading), Math.Cos(start.Heading)) * (chord * chord * startCurvature);
        var endAcceleration = new V(-Math.Sin(end.Heading), Math.Cos(end.Heading)) * (chord * chord * endCurvature);
        if (!QuinticHermiteCurve2D.TryCreate(start.X, start.Y, startTangent.X, startTangent.Y, startAcceleration.X, startAcceleration.Y, end.X, end.Y, endTangent.X, endTangent.Y, endAcceleration.X, endAcceleration.Y, out QuinticHermiteCurve2D curve, out _))
        {
            return null;
        }
        var startPoint = new V(start.X, start.Y);
        var endPoint = new V(end.X, end.Y);
        // Bezier form of the same quintic: the second and fifth points move a fifth of the tangent
        // inward, and the middle pair add two fifths of the tangent plus a twentieth of the
        // acceleration.
        var controls = new[] { startPoint, startPoint + startTangent / 5.0, startPoint + startTangent * 0.4 + startAcceleration / 20.0, endPoint - endTangent * 0.4 + endAcceleration / 20.0, endPoint - endTangent / 5.0, endPoint };
        V[] first = Derivative(controls), second = Derivative(first);
        if (!Certify(first, second, maximumCurvature, check, 0)) return null;
        return new QuinticGeometry(curve, controls, check).Path;
    }

    /// <summary>
    /// Proves curvature ≤ maxK over the current span with convex-hull bounds. minR, the smallest
    /// projection of the hodograph points onto their summed direction, bounds speed from below, and
    /// the degree-7 Bernstein coefficients of first × second derivative bound |r'×r''| from above.
    /// If the test fails, both polygons are halved and both halves must pass; after 18 halvings it
    /// reports failure.
    /// </summary>
    private static bool Certify(V[] d, V[] e, double maxK, Action check, int depth)
    {
        check();
        var axis = new V(0,0);
        foreach (var v in d) axis += v;
        double norm = axis.Norm;
        double minR = norm > 0 ? d.Min(v => V.Dot(v, axis / norm)) : 0;
        double maxKappaNumerator = 0;
        for (int dn = 0; dn <= 7; dn++)
        {
            double value = 0;
            for (int i = Math.Max(0, dn - 3); i <= Math.Min(4, dn); i++)
            {
                // Product of degree-4 and degree-3 Bernstein forms: the pair (i, dn−i) is weighted
                // by C(4,i)·C(3,dn−i)/C(7,dn), and the loop bounds skip indices outside 0..4 and
                // 0..3.
                value += Choose(4, i) * Choose(3, dn - i) / Choose(7, dn) * V.Cross(d[i], e[dn - i]);
            }
            maxKappaNumerator = Math.Max(maxKappaNumerator, Math.Abs(value));
        }
        // A minR at or below zero means speed may vanish, so such a span is never accepted
        // directly.
        if (minR > 1e-12 && maxKappaNumerator <= (maxK + 1e-9) * minR * minR * minR)
        {
            return true;
        }
        if (depth >= 18) return false;
        Split(d, out var d0, out var d1); Split(e, out var e0, out var e1);
        return Certify(d0, e0, maxK, check, depth + 1) && Certify(d1, e1, maxK, check, depth + 1);
    }

    private static double Choose(int n, int k)
    {
        double result = 1;
        for (int i = 1; i <= k; i++) result = result * (n - i + 1) / i;
        return result;
    }
    /// <summary>
    /// Derivative control points: neighbour differences times the degree, which equals the output
    /// length.
    /// </summary>
    private static V[] Derivative(V[] p)
    {
        var r = new V[p.Length - 1];
        for (int i = 0; i < r.Length; i++) r[i] = (p[i+1]-p[i]) * r.Length;
        return r;
    }
    /// <summary>
    /// De Casteljau split at the midpoint: left keeps the first point of each averaging level and
    /// right the last, so both halves hold the same vectors over half the span.
    /// </summary>
    private static void Split(V[] p, out V[] left, out V[] right)
    {
        var q = (V[])p.Clone(); left = new V[p.Length]; right = new V[p.Length];
        for(int level=0;level<p.Length;level++){ left[level]=q[0]; right[p.Length-1-level]=q[p.Length-1-level]; for(int i=0;i<p.Length-1-level;i++) q[i]=(q[i]+q[i+1])/2; }
    }

    /// <summary>
    /// The prefix's last point is dropped so it is not duplicated; suffix stations are shifted so
    /// its first point lands there, e.g. a prefix ending at PathS 2.0 and a suffix starting at 0
    /// gives suffix stations from 2.0.
    /// </summary>
    internal static LateralPath Join(LateralPath prefix, LateralPath suffix)
    {
        var pB = prefix.Points[^1]; var pA = suffix.Points[0];
        double pathOffset = pB.PathS - pA.PathS; double reference = pB.ReferenceS - pA.ReferenceS;
        var points = prefix.Points.Take(prefix.Points.Count - 1).ToList();
        points.AddRange(suffix.Points.Select(p => new LateralPathPoint(p.ReferenceS+reference,p.PathS+pathOffset,p.L,p.DL,p.DDL,p.DDDL,p.X,p.Y,p.VehicleYaw,p.GeometricCurvature,p.VehicleCurvature,p.VehicleCurvatureDerivative)));
        return new LateralPath(points, true, new JoinedGeometry(prefix, suffix, pathOffset, reference));
    }
    private sealed class JoinedGeometry : IExecutionPathGeometry
    { private readonly LateralPathInterpolator prefix,suffix; private readonly double pathOffset,referenceOffset,boundary; internal JoinedGeometry(LateralPath prefixPath,LateralPath suffixPath,double pathOffset,double referenceOffset){prefix=new LateralPathInterpolator(prefixPath);suffix=new LateralPathInterpolator(suffixPath);this.pathOffset=pathOffset;this.referenceOffset=referenceOffset;boundary=prefixPath.Points[^1].PathS;}
      /// <summary>
      /// From the boundary on, the station is shifted back into suffix coordinates and the
      /// reference station shifted forward again.
      /// </summary>
      public InterpolatedLateralPathPoint Interpolate(double pathS){ if(pathS<boundary)return prefix.Interpolate(pathS); var p=suffix.Interpolate(pathS-pathOffset); return new InterpolatedLateralPathPoint(p.ReferenceS+referenceOffset,p.X,p.Y,p.Yaw,p.VehicleCurvature);} }
    private sealed class QuinticGeometry : IExecutionPathGeometry
    {
        private readonly QuinticHermiteCurve2D curve; private readonly V[] third; private readonly double[] arcs;
        internal LateralPath Path { get; }
        /// <summary>
        /// Samples about every 1 cm of control-polygon length, at least 64 intervals: a 3.2 m
        /// polygon gives 320. Each point uses its cumulative arc length as both PathS and
        /// ReferenceS, with zero lateral offsets.
        /// </summary>
        internal QuinticGeometry(QuinticHermiteCurve2D curve, V[] controls, Action check)
        {
            this.curve = curve; third=Derivative(Derivative(Derivative(controls)));
            double chord=0; for(int i=1;i<controls.Length;i++)chord+=(controls[i]-controls[i-1]).Norm;
            int n=Math.Max(64,(int)Math.Ceiling(chord/0.01)); arcs=new double[n+1]; var points=new List<LateralPathPoint>(n+1);
            for(int i=0;i<=n;i++){check();double u=i/(double)n; if(i>0)arcs[i]=arcs[i-1]+Integral((i-1)/(double)n,u); var s=Evaluate(u); points.Add(new LateralPathPoint(arcs[i],arcs[i],0,0,0,0,s.Item1,s.Item2,s.Item3,s.Item4,s.Item4,s.Item5));}
            Path=new LateralPath(points,true,this);
        }
        /// <summary>
        /// Curvature is (v×a)/|v|³; the fifth value is its derivative with respect to arc length,
        /// and the third derivative comes from its quadratic Bernstein polygon.
        /// </summary>
        private (double X,double Y,double Yaw,double K,double K1,double Speed) Evaluate(double u)
        { curve.Evaluate(u,out double x,out double y,out double vx,out double vy,out double ax,out double ay);
          var ax3=third[0]*((1-u)*(1-u))+third[1]*(2*u*(1-u))+third[2]*(u*u); double speed2=vx*vx+vy*vy,speed=Math.Sqrt(speed2),cross=vx*ay-vy*ax;
          return (x,y,Math.Atan2(vy,vx),cross/(speed2*speed),(vx*ax3.Y-vy*ax3.X)/(speed2*speed2)-3*cross*(vx*ax+vy*ay)/(speed2*speed2*speed2),speed);
        }
        /// <summary>
        /// Five-point Gauss-Legendre quadrature of speed over [a,b], mapped by midpoint m and
        /// half-width h.
        /// </summary>
        private double Integral(double a,double b)
        { double m=(a+b)/2,h=(b-a)/2,s=0; double[] x={-0.906179845938664,-0.538469310105683,0,0.538469310105683,0.906179845938664},w={0.236926885056189,0.478628670499366,0.568888888888889,0.478628670499366,0.236926885056189}; for(int i=0;i<x.Length;i++)s+=w[i]*Evaluate(m+h*x[i]).Item6; return h*s; }
        /// <summary>
        /// Stations more than 1e-10 outside the length throw; exact sample hits map straight to
        /// their parameter, others start from linear interpolation in the bracketing interval and
        /// take up to five Newton steps on the arc-length residual, clamped to that interval.
        /// </summary>
        public InterpolatedLateralPathPoint Interpolate(double pathS)
        { if(pathS<-1e-10||pathS>arcs[^1]+1e-10)throw new ArgumentOutOfRangeException(nameof(pathS)); pathS=Math.Clamp(pathS,0,arcs[^1]); int inserted=Array.BinarySearch(arcs,pathS); double u=inserted>=0?inserted/(double)(arcs.Length-1):0;
          if(inserted<0){int upper=~inserted-1;int lower=Math.Clamp(upper,0,arcs.Length-2);double a=lower/(double)(arcs.Length-1),b=(lower+1)/(double)(arcs.Length-1);u=a+(b-a)*(pathS-arcs[lower])/(arcs[lower+1]-arcs[lower]);for(int i=0;i<5;i++){double residual=arcs[lower]+Integral(a,u)-pathS;if(Math.Abs(residual)<1e-11)break;u=Math.Clamp(u-residual/Evaluate(u).Item6,a,b);}}
          var e=Evaluate(u); return new InterpolatedLateralPathPoint(pathS,e.X,e.Y,e.Yaw,e.K); }
    }
    private readonly struct V
    { internal V(double x,double y){X=x;Y=y;} internal double X{get;} internal double Y{get;} internal double Norm=>Math.Sqrt(X*X+Y*Y); public static V operator+(V a,V b)=>new(a.X+b.X,a.Y+b.Y); public static V operator-(V a,V b)=>new(a.X-b.X,a.Y-b.Y); public static V operator*(V a,double b)=>new(a.X*b,a.Y*b); public static V operator/(V a,double b)=>new(a.X/b,a.Y/b); internal static double Dot(V a,V b)=>a.X*b.X+a.Y*b.Y; internal static double Cross(V a,V b)=>a.X*b.Y-a.Y*b.X; }
}
