/*
 * Marks the cells of an EnvironmentGridMap that a circle, an axis-aligned rectangle or an oriented
 * rectangle touches, and defines the first two shapes. TryRasterize checks its arguments and the
 * budget, then dispatches on the obstacle's type. Each shape routine asks GetCandidateRange for a
 * row and column window, tests each cell's world bounds against the shape and calls MarkOccupied
 * on a hit. A budget stop ends the scan early, and cells already marked stay marked. Rasterize is
 * the public entry: it runs with an unlimited budget and treats any stop as an error.
 */
using System;
using System.Threading;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

/// <summary>
/// Axis-aligned rectangular obstacle.
/// </summary>
public sealed class AxisAlignedRectangleObstacle : IMapObstacle
{
    /// <summary>Creates an axis-aligned rectangle.</summary>
    public AxisAlignedRectangleObstacle(float xMin, float xMax, float yMin, float yMax)
    {
        // The constructor does no validation, so inverted or non-finite bounds are stored as given
        // and only rejected when TryRasterize reads IsValid.
        XMin = xMin;
        XMax = xMax;
        YMin = yMin;
        YMax = yMax;
    }

    /// <summary>Minimum X.</summary>
    public float XMin { get; }

    /// <summary>Maximum X.</summary>
    public float XMax { get; }

    /// <summary>Minimum Y.</summary>
    public float YMin { get; }

    /// <summary>Maximum Y.</summary>
    public float YMax { get; }

    /// <inheritdoc />
    public bool IsValid =>
        NumericGuard.IsFinite(XMin)
        && NumericGuard.IsFinite(XMax)
        && NumericGuard.IsFinite(YMin)
        && NumericGuard.IsFinite(YMax)
        && XMax >= XMin
        && YMax >= YMin;
}

/// <summary>
/// Circular obstacle.
/// </summary>
public sealed class CircleObstacle : IMapObstacle
{
    /// <summary>Creates a circular obstacle.</summary>
    public CircleObstacle(float centerX, float centerY, float radiusMm)
    {
        // A negative or non-finite radius is accepted here and rejected later through IsValid.
        CenterX = centerX;
        CenterY = centerY;
        RadiusMm = radiusMm;
    }

    /// <summary>Center X.</summary>
    public float CenterX { get; }

    /// <summary>Center Y.</summary>
    public float CenterY { get; }

    /// <summary>Radius in millimeters.</summary>
    public float RadiusMm { get; }

    /// <inheritdoc />
    public bool IsValid =>
        NumericGuard.IsFinite(CenterX)
        && NumericGuard.IsFinite(CenterY)
        && NumericGuard.IsFinite(RadiusMm)
        && RadiusMm >= 0f;
}

/// <summary>
/// Rasterizes obstacle labels into an existing occupancy map.
/// </summary>
public static class MapObstacleRasterizer
{
    /// <summary>
    /// Marks every cell touched by the obstacle.
    /// </summary>
    public static void Rasterize(EnvironmentGridMap map, IMapObstacle obstacle)
    {
        // The budget has no timeout and CancellationToken.None, so a stop reason here can only
        // come from the budget itself.
        if (!TryRasterize(map, obstacle, PlanningOperationBudget.Unlimited(CancellationToken.None), out _))
        {
            throw new InvalidOperationException("Unbounded rasterization unexpectedly stopped.");
        }
    }

    internal static bool TryRasterize(
        EnvironmentGridMap map,
        IMapObstacle obstacle,
        PlanningOperationBudget budget,
        out PlanningOperationStopReason stopReason)
    {
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }
        // A null or invalid obstacle throws instead of returning false, so a false result always
        // means the budget stopped the work.
        if (obstacle == null || !obstacle.IsValid)
        {
            throw new ArgumentException("Obstacle must be valid.", nameof(obstacle));
        }
        if (budget == null)
        {
            throw new ArgumentNullException(nameof(budget));
        }

        // Checks once before any cell is visited, so an already-exhausted budget leaves the map
        // untouched.
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
        {
            return false;
        }

        // One counter is shared by every cell of this obstacle and passed by reference to the
        // budget's CheckEvery.
        var workItemCount = 0;
        switch (obstacle)
        {
            case CircleObstacle circle:
                return TryRasterizeCircle(map, circle, budget, ref workItemCount, out stopReason);
            case AxisAlignedRectangleObstacle rectangle:
                return TryRasterizeRectangle(map, rectangle, budget, ref workItemCount, out stopReason);
            case OrientedRectangleObstacle rectangle:
                return TryRasterizeOrientedRectangle(map, rectangle, budget, ref workItemCount, out stopReason);
            default:
                // Any other IMapObstacle implementation is rejected even if its IsValid is true.
                throw new NotSupportedException("Unsupported map obstacle geometry.");
        }
    }

    private static bool TryRasterizeCircle(
        EnvironmentGridMap map,
        CircleObstacle circle,
        PlanningOperationBudget budget,
        ref int workItemCount,
        out PlanningOperationStopReason stopReason)
    {
        GetCandidateRange(
            map,
            circle.CenterX - circle.RadiusMm,
            circle.CenterX + circle.RadiusMm,
            circle.CenterY - circle.RadiusMm,
            circle.CenterY + circle.RadiusMm,
            out var minRow,
            out var maxRow,
            out var minCol,
            out var maxCol);

        // Squared in double, so the distance test needs no square root.
        var radiusSquared = (double)circle.RadiusMm * circle.RadiusMm;
        for (var row = minRow; row <= maxRow; row++)
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                // A non-None reason ends the scan at once; cells marked before this point stay
                // marked in the map.
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                {
                    return false;
                }

                map.GetCellBounds(row, col, out var cellXMin, out var cellXMax, out var cellYMin, out var cellYMax);
                // Clamping the centre into the cell gives the cell's nearest point to the centre.
                // For a cell [0,50]x[0,50] and centre (80,20) with radius 30, the nearest point is
                // (50,20), the squared distance 900 equals 900, and the cell is marked, so
                // touching counts.
                double nearestX = Math.Max(cellXMin, Math.Min(circle.CenterX, cellXMax));
                double nearestY = Math.Max(cellYMin, Math.Min(circle.CenterY, cellYMax));
                var dx = circle.CenterX - nearestX;
                var dy = circle.CenterY - nearestY;
                if ((dx * dx) + (dy * dy) <= radiusSquared)
                {
                    map.MarkOccupied(row, col);
                }
            }
        }

        stopReason = PlanningOperationStopReason.None;
        return true;
    }

    private static bool TryRasterizeRectangle(
        EnvironmentGridMap map,
        AxisAlignedRectangleObstacle rectangle,
        PlanningOperationBudget budget,
        ref int workItemCount,
        out PlanningOperationStopReason stopReason)
    {
        GetCandidateRange(
            map,
            rectangle.XMin,
            rectangle.XMax,
            rectangle.YMin,
            rectangle.YMax,
            out var minRow,
            out var maxRow,
            out var minCol,
            out var maxCol);
        for (var row = minRow; row <= maxRow; row++)
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                {
                    return false;
                }

                map.GetCellBounds(row, col, out var cellXMin, out var cellXMax, out var cellYMin, out var cellYMax);
                // A closed overlap test, so a rectangle whose XMax equals a cell's xMin still
                // marks that cell. A zero-size rectangle is valid and marks every cell whose
                // bounds contain its point.
                if (rectangle.XMax >= cellXMin
                    && rectangle.XMin <= cellXMax
                    && rectangle.YMax >= cellYMin
                    && rectangle.YMin <= cellYMax)
                {
                    map.MarkOccupied(row, col);
                }
            }
        }

        stopReason = PlanningOperationStopReason.None;
        return true;
    }

    private static bool TryRasterizeOrientedRectangle(
        EnvironmentGridMap map,
        OrientedRectangleObstacle rectangle,
        PlanningOperationBudget budget,
        ref int workItemCount,
        out PlanningOperationStopReason stopReason)
    {
        // Heading terms are computed once per obstacle and reused for every cell.
        var cosine = Math.Cos(rectangle.HeadingRadians);
        var sine = Math.Sin(rectangle.HeadingRadians);
        var absCosine = Math.Abs(cosine);
        var absSine = Math.Abs(sine);
        var halfLength = rectangle.LengthMm / 2d;
        var halfWidth = rectangle.WidthMm / 2d;
        // The tolerance grows with the centre's magnitude and the rectangle's size, and it widens
        // both the candidate window and each separating-axis test below.
        var tolerance = 3.552713678800501e-15
            * (1d + Math.Abs(rectangle.CenterX) + Math.Abs(rectangle.CenterY) + rectangle.LengthMm + rectangle.WidthMm);
        GetCandidateRange(
            map,
            rectangle.CenterX - rectangle.HalfExtentX - tolerance,
            rectangle.CenterX + rectangle.HalfExtentX + tolerance,
            rectangle.CenterY - rectangle.HalfExtentY - tolerance,
            rectangle.CenterY + rectangle.HalfExtentY + tolerance,
            out var minRow,
            out var maxRow,
            out var minCol,
            out var maxCol);

        for (var row = minRow; row <= maxRow; row++)
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                {
                    return false;
                }

                map.GetCellBounds(row, col, out var cellXMin, out var cellXMax, out var cellYMin, out var cellYMax);
                // GetCellBounds clips the last row and column to the map's maximum, so edge cells
                // can be narrower, and the half sizes and centre are taken from the clipped
                // bounds.
                var halfCellX = (cellXMax - (double)cellXMin) / 2d;
                var halfCellY = (cellYMax - (double)cellYMin) / 2d;
                var cellCenterX = ((double)cellXMin + cellXMax) / 2d;
                var cellCenterY = ((double)cellYMin + cellYMax) / 2d;
                var relativeX = cellCenterX - rectangle.CenterX;
                var relativeY = cellCenterY - rectangle.CenterY;

                // A separating-axis test: the first two checks use the world X and Y axes against
                // the rectangle's bounding box, and any separation skips the cell.
                if (Math.Abs(relativeX) > halfCellX + rectangle.HalfExtentX + tolerance)
                {
                    continue;
                }
                if (Math.Abs(relativeY) > halfCellY + rectangle.HalfExtentY + tolerance)
                {
                    continue;
                }
                // This check projects onto the rectangle's length axis. The cell's projected half
                // size there is halfCellX*|cos| + halfCellY*|sin|.
                if (Math.Abs((relativeX * cosine) + (relativeY * sine))
                    > halfLength + (halfCellX * absCosine) + (halfCellY * absSine) + tolerance)
                {
                    continue;
                }
                // This check uses the width axis, perpendicular to the heading. A cell that passes
                // all four axes overlaps the rectangle and is marked.
                if (Math.Abs((-relativeX * sine) + (relativeY * cosine))
                    > halfWidth + (halfCellX * absSine) + (halfCellY * absCosine) + tolerance)
                {
                    continue;
                }

                map.MarkOccupied(row, col);
            }
        }

        stopReason = PlanningOperationStopReason.None;
        return true;
    }

    private static void GetCandidateRange(
        EnvironmentGridMap map,
        double xMin,
        double xMax,
        double yMin,
        double yMax,
        out int firstRow,
        out int lastRow,
        out int firstCol,
        out int lastCol)
    {
        // A shape box wholly outside the map returns first greater than last, so the caller's
        // loops run zero times.
        if (xMax < map.Bounds.XMin || xMin > map.Bounds.XMax || yMax < map.Bounds.YMin || yMin > map.Bounds.YMax)
        {
            firstRow = 1;
            lastRow = 0;
            firstCol = 1;
            lastCol = 0;
            return;
        }

        // The start index is moved back one so that a cell ending exactly at the shape's minimum
        // stays a candidate. With map XMin 0, resolution 50 and xMin 100, floor gives 2 and the
        // range starts at 1, whose cell [50,100] touches at 100. Clamping keeps indexes inside the
        // grid.
        firstCol = Clamp((int)Math.Floor((xMin - map.Bounds.XMin) / map.ResolutionMm) - 1, 0, map.Cols - 1);
        // Flooring xMax already includes a cell that starts exactly at xMax: xMax 150 gives column
        // 3, the cell [150,200].
        lastCol = Clamp((int)Math.Floor((xMax - map.Bounds.XMin) / map.ResolutionMm), 0, map.Cols - 1);
        firstRow = Clamp((int)Math.Floor((yMin - map.Bounds.YMin) / map.ResolutionMm) - 1, 0, map.Rows - 1);
        lastRow = Clamp((int)Math.Floor((yMax - map.Bounds.YMin) / map.ResolutionMm), 0, map.Rows - 1);
    }

    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
