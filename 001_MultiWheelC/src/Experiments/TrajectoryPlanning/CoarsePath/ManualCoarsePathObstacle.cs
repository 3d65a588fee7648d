/*
 * Describes one obstacle as either a circle or an axis-aligned rectangle, with values in
 * millimeters that cannot change once built. Callers can create instances only through the Circle
 * and AxisAlignedRectangle factories. The factories reject non-finite centers and non-positive or
 * non-finite sizes before the private constructor stores the values. The shape is then read back
 * through Kind together with the two shared size fields.
 */
using System;

namespace MultiWheelC.Experiments.TrajectoryPlanning.CoarsePath;

/// <summary>
/// Identifies the two obstacle shapes.
/// </summary>
public enum ManualCoarsePathObstacleKind
{
    Circle,
    AxisAlignedRectangle
}

/// <summary>
/// Immutable north-up obstacle description. Values are millimeters.
/// </summary>
public sealed class ManualCoarsePathObstacle
{
    /// <summary>
    /// Private, so every instance has passed a factory's checks; it stores the values as given and
    /// validates nothing itself.
    /// </summary>
    private ManualCoarsePathObstacle(
        ManualCoarsePathObstacleKind kind,
        double centerXMillimeters,
        double centerYMillimeters,
        double sizeXMillimeters,
        double sizeYMillimeters)
    {
        Kind = kind;
        CenterXMillimeters = centerXMillimeters;
        CenterYMillimeters = centerYMillimeters;
        SizeXMillimeters = sizeXMillimeters;
        SizeYMillimeters = sizeYMillimeters;
    }

    public ManualCoarsePathObstacleKind Kind { get; }

    public double CenterXMillimeters { get; }

    public double CenterYMillimeters { get; }

    /// <summary>
    /// Radius for circles; x-axis length for rectangles.
    /// </summary>
    public double SizeXMillimeters { get; }

    /// <summary>
    /// Radius for circles; y-axis width for rectangles.
    /// </summary>
    public double SizeYMillimeters { get; }

    /// <summary>
    /// Creates a finite circular obstacle.
    /// </summary>
    public static ManualCoarsePathObstacle Circle(
        double centerXMillimeters,
        double centerYMillimeters,
        double radiusMillimeters)
    {
        EnsureFinite(centerXMillimeters, nameof(centerXMillimeters));
        EnsureFinite(centerYMillimeters, nameof(centerYMillimeters));
        // A circle has only one radius, so the same value goes into both SizeX and SizeY below,
        // and readers can use either.
        EnsurePositiveFinite(radiusMillimeters, nameof(radiusMillimeters));

        return new ManualCoarsePathObstacle(
            ManualCoarsePathObstacleKind.Circle,
            centerXMillimeters,
            centerYMillimeters,
            radiusMillimeters,
            radiusMillimeters);
    }

    /// <summary>
    /// Creates a finite north-up rectangle.
    /// </summary>
    public static ManualCoarsePathObstacle AxisAlignedRectangle(
        double centerXMillimeters,
        double centerYMillimeters,
        double lengthXMillimeters,
        double widthYMillimeters)
    {
        EnsureFinite(centerXMillimeters, nameof(centerXMillimeters));
        EnsureFinite(centerYMillimeters, nameof(centerYMillimeters));
        // Length and width are stored as passed, so 400 and 200 give SizeX 400 and SizeY 200. Zero
        // or negative values throw, so a zero-area rectangle cannot be built.
        EnsurePositiveFinite(lengthXMillimeters, nameof(lengthXMillimeters));
        EnsurePositiveFinite(widthYMillimeters, nameof(widthYMillimeters));

        return new ManualCoarsePathObstacle(
            ManualCoarsePathObstacleKind.AxisAlignedRectangle,
            centerXMillimeters,
            centerYMillimeters,
            lengthXMillimeters,
            widthYMillimeters);
    }

    private static void EnsureFinite(double value, string parameterName)
    {
        // Rejects NaN and both infinities, and the exception carries the caller's parameter name.
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(parameterName, "Value must be finite.");
    }

    private static void EnsurePositiveFinite(double value, string parameterName)
    {
        // The finite check has to come first. NaN compares false with 0.0 and positive infinity is
        // greater than zero, so the sign test alone would let both through.
        EnsureFinite(value, parameterName);
        if (value <= 0.0)
            throw new ArgumentOutOfRangeException(parameterName, "Value must be positive.");
    }
}
