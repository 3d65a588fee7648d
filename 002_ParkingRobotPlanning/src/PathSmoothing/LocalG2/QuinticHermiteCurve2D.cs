using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// Planar quintic Hermite curve on u in [0, 1] that matches position, first and second derivative
/// at both ends. Stored in power form: p(u) = c0 + c1·u + ... + c5·u⁵ per coordinate, with the end
/// conditions at u = 1 kept as given: the coefficient sum leaves a rounding residue there (about
/// 1e-15 for a zero end curvature), and the builder's derivative certification counts the segment
/// between two control points that close as touching the origin and rejects the curve.
/// </summary>
internal sealed class QuinticHermiteCurve2D
{
    private readonly double[] _x;
    private readonly double[] _y;
    private readonly double[] _end;

    private QuinticHermiteCurve2D(double[] x, double[] y, double[] end)
    {
        _x = x;
        _y = y;
        _end = end;
    }

    /// <summary>
    /// Fails, with a reason, when any input or coefficient is not finite.
    /// </summary>
    internal static bool TryCreate(
        double x0, double y0, double dx0, double dy0, double ddx0, double ddy0,
        double x1, double y1, double dx1, double dy1, double ddx1, double ddy1,
        out QuinticHermiteCurve2D curve,
        out string reason)
    {
        curve = null!;
        reason = string.Empty;
        double[] x = Coefficients(x0, dx0, ddx0, x1, dx1, ddx1);
        double[] y = Coefficients(y0, dy0, ddy0, y1, dy1, ddy1);
        for (int index = 0; index < 6; index++)
        {
            if (!NumericGuard.IsFinite(x[index]) || !NumericGuard.IsFinite(y[index]))
            {
                reason = "五次 Hermite 曲线端点条件包含非法数值。";
                return false;
            }
        }

        curve = new QuinticHermiteCurve2D(x, y, new[] { x1, y1, dx1, dy1, ddx1, ddy1 });
        return true;
    }

    internal void Evaluate(double u, out double x, out double y, out double dx, out double dy, out double ddx, out double ddy)
    {
        if (u == 1.0)
        {
            (x, y, dx, dy, ddx, ddy) = (_end[0], _end[1], _end[2], _end[3], _end[4], _end[5]);
            return;
        }

        EvaluateAxis(_x, u, out x, out dx, out ddx);
        EvaluateAxis(_y, u, out y, out dy, out ddy);
    }

    private static double[] Coefficients(double p0, double v0, double a0, double p1, double v1, double a1)
    {
        double chord = p1 - p0;
        return new[]
        {
            p0,
            v0,
            0.5 * a0,
            (10.0 * chord) - (6.0 * v0) - (4.0 * v1) - (1.5 * a0) + (0.5 * a1),
            (-15.0 * chord) + (8.0 * v0) + (7.0 * v1) + (1.5 * a0) - a1,
            (6.0 * chord) - (3.0 * v0) - (3.0 * v1) - (0.5 * a0) + (0.5 * a1),
        };
    }

    private static void EvaluateAxis(double[] c, double u, out double value, out double first, out double second)
    {
        value = c[0] + (u * (c[1] + (u * (c[2] + (u * (c[3] + (u * (c[4] + (u * c[5])))))))));
        first = c[1] + (u * ((2.0 * c[2]) + (u * ((3.0 * c[3]) + (u * ((4.0 * c[4]) + (u * 5.0 * c[5])))))));
        second = (2.0 * c[2]) + (u * ((6.0 * c[3]) + (u * ((12.0 * c[4]) + (u * 20.0 * c[5])))));
    }
}
