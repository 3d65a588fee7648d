using System;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

/// <summary>
/// Finite mutually inclusive-open map coordinate bounds.
/// </summary>
public sealed class MapBoundsMm : IEquatable<MapBoundsMm>
{
    /// <summary>
    /// Maximum supported grid cells for this standalone map.
    /// </summary>
    public const int MaximumCellCount = 4_000_000;

    /// <summary>
    /// Creates bounds with a non-degenerate axis-aligned rectangle.
    /// </summary>
    public MapBoundsMm(float xMin, float xMax, float yMin, float yMax)
    {
        // Strict comparisons reject zero-width or zero-height bounds, so GetDimensions always gets
        // a positive extent on both axes.
        if (!NumericGuard.IsFinite(xMin)
            || !NumericGuard.IsFinite(xMax)
            || !NumericGuard.IsFinite(yMin)
            || !NumericGuard.IsFinite(yMax)
            || xMax <= xMin
            || yMax <= yMin)
        {
            throw new ArgumentOutOfRangeException(nameof(xMax), "Map bounds must be finite and non-degenerate.");
        }

        XMin = xMin;
        XMax = xMax;
        YMin = yMin;
        YMax = yMax;
    }

    /// <summary>
    /// Minimum X.
    /// </summary>
    public float XMin { get; }

    /// <summary>
    /// Maximum X.
    /// </summary>
    public float XMax { get; }

    /// <summary>
    /// Minimum Y.
    /// </summary>
    public float YMin { get; }

    /// <summary>
    /// Maximum Y.
    /// </summary>
    public float YMax { get; }

    /// <summary>
    /// Returns true when a coordinate is inside min-inclusive/max-exclusive bounds.
    /// </summary>
    public bool Contains(float xMm, float yMm) => xMm >= XMin && xMm < XMax && yMm >= YMin && yMm < YMax;

    /// <summary>
    /// Computes rows and columns for the requested resolution.
    /// </summary>
    public void GetDimensions(float resolutionMm, out int rows, out int cols)
    {
        if (!NumericGuard.IsInRange(resolutionMm, 20f, 200f))
        {
            throw new ArgumentOutOfRangeException(nameof(resolutionMm), "ResolutionMm must be within [20, 200].");
        }

        // Ceiling keeps a partial last cell. Example: X 0..1000 at 30 mm gives 33.3, so 34
        // columns. The subtraction runs in double so wide float bounds lose less precision.
        var rawCols = Math.Ceiling((XMax - (double)XMin) / resolutionMm);
        var rawRows = Math.Ceiling((YMax - (double)YMin) / resolutionMm);
        // The range check must come before the int casts below, which give no meaningful result
        // for values above int.MaxValue.
        if (rawCols > int.MaxValue || rawRows > int.MaxValue || rawCols <= 0d || rawRows <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(resolutionMm), "Map dimensions are invalid.");
        }

        cols = (int)rawCols;
        rows = (int)rawRows;
        // A long product of two ints cannot overflow. Example: 2000 rows by 2001 columns is
        // 4,002,000 and is rejected.
        var count = (long)rows * cols;
        if (count > MaximumCellCount)
        {
            throw new ArgumentOutOfRangeException(nameof(resolutionMm), "Map cell count exceeds 4,000,000.");
        }
    }

    /// <summary>
    /// Value equality.
    /// </summary>
    public bool Equals(MapBoundsMm other) => other is not null
        && XMin.Equals(other.XMin)
        && XMax.Equals(other.XMax)
        && YMin.Equals(other.YMin)
        && YMax.Equals(other.YMax);

    /// <inheritdoc />
    public override bool Equals(object obj) => Equals(obj as MapBoundsMm);

    /// <inheritdoc />
    public override int GetHashCode() =>
        (((((XMin.GetHashCode() * 31) + XMax.GetHashCode()) * 31) + YMin.GetHashCode()) * 31) + YMax.GetHashCode();
}
