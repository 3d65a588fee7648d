using System;

namespace ParkingRobot.Planning.Mapping;

/// <summary>
/// Oriented rectangular obstacle for mapping consumers.
/// </summary>
public sealed class OrientedRectangleObstacle : IMapObstacle
{
    /// <summary>Creates an oriented rectangle.</summary>
    public OrientedRectangleObstacle(double centerX, double centerY, double lengthMm, double widthMm, double headingRadians)
    {
        // Nothing is validated here. IsValid and GetBounds do the checks. Any finite heading works
        // because only its sine and cosine are used.
        CenterX = centerX;
        CenterY = centerY;
        LengthMm = lengthMm;
        WidthMm = widthMm;
        HeadingRadians = headingRadians;
    }

    /// <summary>Center X.</summary>
    public double CenterX { get; }

    /// <summary>Center Y.</summary>
    public double CenterY { get; }

    /// <summary>Positive length.</summary>
    public double LengthMm { get; }

    /// <summary>Positive width.</summary>
    public double WidthMm { get; }

    /// <summary>Counter-clockwise heading in radians.</summary>
    public double HeadingRadians { get; }

    /// <summary>Half X extent of the AABB that bounds this oriented rectangle.</summary>
    public double HalfExtentX =>
        ((Math.Abs(Math.Cos(HeadingRadians)) * LengthMm) + (Math.Abs(Math.Sin(HeadingRadians)) * WidthMm)) / 2d;

    /// <summary>Half Y extent of the AABB that bounds this oriented rectangle.</summary>
    public double HalfExtentY =>
        ((Math.Abs(Math.Sin(HeadingRadians)) * LengthMm) + (Math.Abs(Math.Cos(HeadingRadians)) * WidthMm)) / 2d;

    /// <summary>True for finite geometry and headings with positive dimensions.</summary>
    public bool IsValid =>
        Finite(CenterX)
        && Finite(CenterY)
        && Finite(HeadingRadians)
        && Finite(LengthMm)
        && Finite(WidthMm)
        && LengthMm > 0d
        && WidthMm > 0d
        && Math.Abs(CenterX) + HalfExtentX < float.MaxValue
        && Math.Abs(CenterY) + HalfExtentY < float.MaxValue;

    /// <summary>Computes a conservative rotated AABB.</summary>
    public MapBoundsMm GetBounds()
    {
        // The float.MaxValue limits in IsValid keep the float casts below finite. Example: heading
        // pi/2, length 400, width 200 give HalfExtentX 100 and HalfExtentY 200.
        if (!IsValid)
        {
            throw new ArgumentException("Rotated rectangle must be finite with positive dimensions.");
        }

        return new MapBoundsMm(
            (float)(CenterX - HalfExtentX),
            (float)(CenterX + HalfExtentX),
            (float)(CenterY - HalfExtentY),
            (float)(CenterY + HalfExtentY));
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
