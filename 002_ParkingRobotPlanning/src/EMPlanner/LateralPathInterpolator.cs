using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Pose and curvature of a lateral path at one actual arc length.
/// </summary>
internal sealed class InterpolatedLateralPathPoint
{
    public InterpolatedLateralPathPoint(double referenceS, double x, double y, double yaw, double vehicleCurvature)
    {
        ReferenceS = referenceS;
        X = x;
        Y = y;
        Yaw = yaw;
        VehicleCurvature = vehicleCurvature;
    }

    public double ReferenceS { get; }

    public double X { get; }

    public double Y { get; }

    public double Yaw { get; }

    public double VehicleCurvature { get; }
}

/// <summary>
/// Samples a lateral path by actual arc length. A path that carries its own execution geometry is
/// sampled through it; otherwise values are linear between the stored points and the yaw takes the
/// shorter way round. Arc lengths outside the path span throw ArgumentOutOfRangeException.
/// </summary>
internal sealed class LateralPathInterpolator : IExecutionPathGeometry
{
    private const double SpanTolerance = 1e-9;
    private readonly IReadOnlyList<LateralPathPoint> points;
    private readonly IExecutionPathGeometry geometry;

    public LateralPathInterpolator(LateralPath path)
    {
        if (path is null || path.Points.Count < 2)
        {
            throw new ArgumentException("Interpolation needs a lateral path with at least two points.", nameof(path));
        }

        points = path.Points;
        geometry = path.SplineGeometry;
    }

    public InterpolatedLateralPathPoint Interpolate(double pathS)
    {
        double first = points[0].PathS;
        double last = points[points.Count - 1].PathS;
        if (double.IsNaN(pathS) || pathS < first - SpanTolerance || pathS > last + SpanTolerance)
        {
            throw new ArgumentOutOfRangeException(nameof(pathS), "PathS lies outside the lateral path span.");
        }

        pathS = Math.Clamp(pathS, first, last);
        if (geometry is not null)
        {
            return geometry.Interpolate(pathS);
        }

        int low = 0;
        int high = points.Count - 1;
        while (high - low > 1)
        {
            int middle = (low + high) / 2;
            if (points[middle].PathS <= pathS)
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        LateralPathPoint a = points[low];
        LateralPathPoint b = points[high];
        double ratio = (pathS - a.PathS) / (b.PathS - a.PathS);
        if (ratio <= 0.0)
        {
            return new InterpolatedLateralPathPoint(a.ReferenceS, a.X, a.Y, NormalizeYaw(a.VehicleYaw), a.VehicleCurvature);
        }

        if (ratio >= 1.0)
        {
            return new InterpolatedLateralPathPoint(b.ReferenceS, b.X, b.Y, NormalizeYaw(b.VehicleYaw), b.VehicleCurvature);
        }

        return new InterpolatedLateralPathPoint(
            a.ReferenceS + ratio * (b.ReferenceS - a.ReferenceS),
            a.X + ratio * (b.X - a.X),
            a.Y + ratio * (b.Y - a.Y),
            NormalizeYaw(a.VehicleYaw + ratio * NormalizeYaw(b.VehicleYaw - a.VehicleYaw)),
            a.VehicleCurvature + ratio * (b.VehicleCurvature - a.VehicleCurvature));
    }

    /// <summary>
    /// Wraps an angle into (−π, π].
    /// </summary>
    public static double NormalizeYaw(double yaw)
    {
        if (!double.IsFinite(yaw))
        {
            return yaw;
        }

        double wrapped = Math.IEEERemainder(yaw, 2.0 * Math.PI);
        return wrapped <= -Math.PI ? wrapped + 2.0 * Math.PI : wrapped;
    }
}
