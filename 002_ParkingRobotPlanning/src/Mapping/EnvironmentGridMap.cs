using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

/// <summary>
/// Standalone environment occupancy-grid map for future navigation and planning.
/// </summary>
public sealed class EnvironmentGridMap
{
    /// <summary>
    /// Row-major storage: cell (row, col) lives at row * Cols + col. Zero means free and any other
    /// value means occupied.
    /// </summary>
    private readonly byte[] _cells;
    /// <summary>
    /// Kept in step with _cells by MarkOccupied, which counts only free-to-occupied changes, so
    /// marking a cell twice never inflates it.
    /// </summary>
    private int _occupiedCount;

    /// <summary>
    /// Initializes a new environment grid map.
    /// </summary>
    public EnvironmentGridMap(MapBoundsMm bounds, float resolutionMm)
    {
        if (bounds == null)
        {
            throw new ArgumentNullException(nameof(bounds));
        }

        // GetDimensions validates the resolution and the cell count and throws before any property
        // is set.
        bounds.GetDimensions(resolutionMm, out var rows, out var cols);
        Bounds = bounds;
        ResolutionMm = resolutionMm;
        Rows = rows;
        Cols = cols;
        // GetDimensions already caps rows * cols at MapBoundsMm.MaximumCellCount. checked still
        // makes the product throw rather than wrap.
        _cells = new byte[checked(rows * cols)];
    }

    /// <summary>
    /// Map bounds.
    /// </summary>
    public MapBoundsMm Bounds { get; }

    /// <summary>
    /// Cell resolution in millimeters.
    /// </summary>
    public float ResolutionMm { get; }

    /// <summary>
    /// Number of rows.
    /// </summary>
    public int Rows { get; }

    /// <summary>
    /// Number of columns.
    /// </summary>
    public int Cols { get; }

    /// <summary>
    /// Number of occupied cells.
    /// </summary>
    public int OccupiedCount => _occupiedCount;

    /// <summary>
    /// Returns true when row and col are inside the grid.
    /// </summary>
    public bool IsInBounds(int row, int col) => row >= 0 && row < Rows && col >= 0 && col < Cols;

    /// <summary>
    /// Returns true when a world coordinate is inside map bounds.
    /// </summary>
    public bool IsWorldInBounds(float xMm, float yMm) => Bounds.Contains(xMm, yMm);

    /// <summary>
    /// Converts a world coordinate to a grid index. Points on maximum boundaries are out of bounds.
    /// </summary>
    public bool TryWorldToGrid(float xMm, float yMm, out int row, out int col)
    {
        row = -1;
        col = -1;
        // NaN coordinates also fail here, because every comparison in Contains is false for NaN.
        if (!IsWorldInBounds(xMm, yMm))
        {
            return false;
        }

        // Example: XMin 0, resolution 50, x 149.9 gives col 2. The math is done in double to
        // reduce float rounding before the floor.
        col = (int)Math.Floor((xMm - (double)Bounds.XMin) / ResolutionMm);
        row = (int)Math.Floor((yMm - (double)Bounds.YMin) / ResolutionMm);
        // Rechecked because rounding in the division can land exactly on Cols or Rows for a point
        // just below the max bound.
        return IsInBounds(row, col);
    }

    /// <summary>
    /// Returns true for occupied or out-of-range cells.
    /// </summary>
    public bool IsOccupied(int row, int col) => !IsInBounds(row, col) || _cells[(row * Cols) + col] != 0;

    /// <summary>
    /// Returns true for occupied or out-of-bounds world coordinates.
    /// </summary>
    public bool IsOccupiedWorld(float xMm, float yMm) =>
        !TryWorldToGrid(xMm, yMm, out var row, out var col) || IsOccupied(row, col);

    /// <summary>
    /// Returns world bounds for a valid grid cell.
    /// </summary>
    public void GetCellBounds(int row, int col, out float xMin, out float xMax, out float yMin, out float yMax)
    {
        if (!IsInBounds(row, col))
        {
            throw new ArgumentOutOfRangeException();
        }

        // The last column or row is partial when the extent is not a multiple of the resolution,
        // and the Min clamps pin its far edge to the map bound. Example: width 130 at resolution
        // 50 gives 3 columns, and the last spans 100..130.
        xMin = Bounds.XMin + (col * ResolutionMm);
        yMin = Bounds.YMin + (row * ResolutionMm);
        xMax = Math.Min(Bounds.XMax, xMin + ResolutionMm);
        yMax = Math.Min(Bounds.YMax, yMin + ResolutionMm);
    }

    /// <summary>
    /// Out-of-range indices are ignored rather than thrown.
    /// </summary>
    internal void MarkOccupied(int row, int col)
    {
        if (!IsInBounds(row, col))
        {
            return;
        }

        var index = (row * Cols) + col;
        if (_cells[index] == 0)
        {
            _cells[index] = 1;
            _occupiedCount++;
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change cells behind _occupiedCount.
    /// </summary>
    internal byte[] CopyCells() => (byte[])_cells.Clone();
}

/// <summary>
/// Builds an independent environment grid map from source snapshots.
/// </summary>
public sealed class EnvironmentMapBuilder
{
    /// <summary>
    /// Builds a map without stopping tokens or timeout checks.
    /// </summary>
    public EnvironmentMapBuildResult Build(MapBuildRequest request)
    {
        return Build(request, PlanningOperationBudget.Unlimited(CancellationToken.None));
    }

    internal EnvironmentMapBuildResult Build(MapBuildRequest request, PlanningOperationBudget budget)
    {
        if (budget == null)
        {
            throw new ArgumentNullException(nameof(budget));
        }

        // Checked before the request is validated, so an already stopped budget reports a stop
        // rather than a failure, even for a null request.
        var stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
        {
            return EnvironmentMapBuildResult.Stopped(stopReason, null);
        }

        if (request == null || request.Bounds == null)
        {
            return EnvironmentMapBuildResult.Failure("Map request and bounds are required.", null);
        }
        if (request.ObstacleSources == null)
        {
            return EnvironmentMapBuildResult.Failure("Obstacle source collection is required.", null);
        }

        // Ordinal sorting by id makes projection order and SourceResults independent of input
        // order and culture. It also places equal ids next to each other, which the single
        // previousId duplicate check depends on. Null sources sort as an empty id so the check
        // below reports them.
        var orderedSources = request.ObstacleSources
            .OrderBy(source => source == null ? string.Empty : source.SourceId, StringComparer.Ordinal)
            .ToArray();
        var projections = new List<ObstacleProjectionResult>();
        string previousId = null;
        for (var index = 0; index < orderedSources.Length; index++)
        {
            // Checked before each source, so a long list can stop between projections and still
            // return the results gathered so far.
            stopReason = budget.GetStopReason();
            if (stopReason != PlanningOperationStopReason.None)
            {
                return EnvironmentMapBuildResult.Stopped(stopReason, projections);
            }

            var source = orderedSources[index];
            // One bad source ends the whole build, whether it is required or not.
            if (source == null || string.IsNullOrWhiteSpace(source.SourceId) || source.SourceVersion < 0)
            {
                return EnvironmentMapBuildResult.Failure("Each source needs a non-empty id and non-negative version.", projections);
            }
            // Comparing only neighbours is enough because the array is sorted with the same
            // ordinal comparison.
            if (string.Equals(previousId, source.SourceId, StringComparison.Ordinal))
            {
                return EnvironmentMapBuildResult.Failure("Obstacle source ids must be unique.", projections);
            }
            previousId = source.SourceId;
            ObstacleProjectionResult projection;
            // A throwing or null-returning source becomes an Invalid projection instead of
            // escaping, so an optional source cannot abort the build.
            try
            {
                projection = source.ProjectToWorld() ?? ObstacleProjectionResult.Invalid("Source returned no projection result.");
            }
            catch (Exception exception)
            {
                projection = ObstacleProjectionResult.Invalid(exception.Message);
            }

            projections.Add(projection);
            // Rechecked after the projection call and before its status is judged.
            stopReason = budget.GetStopReason();
            if (stopReason != PlanningOperationStopReason.None)
            {
                return EnvironmentMapBuildResult.Stopped(stopReason, projections);
            }
            // Only required sources fail the build. An optional Invalid or Unavailable source is
            // kept in the results, and its obstacles are skipped below.
            if (source.IsRequired && (projection.Status == ObstacleSourceStatus.Invalid
                || projection.Status == ObstacleSourceStatus.Unavailable))
            {
                return EnvironmentMapBuildResult.Failure("A required obstacle source failed: " + source.SourceId, projections);
            }
        }

        // The map is created only after every source has projected. Bad bounds or resolution throw
        // from GetDimensions here instead of returning Failure.
        var map = new EnvironmentGridMap(request.Bounds, request.ResolutionMm);
        for (var sourceIndex = 0; sourceIndex < projections.Count; sourceIndex++)
        {
            // Only Applied projections contribute obstacles. Other statuses stay in SourceResults
            // for reporting.
            if (projections[sourceIndex].Status != ObstacleSourceStatus.Applied)
            {
                continue;
            }

            var obstacles = projections[sourceIndex].Obstacles;
            for (var obstacleIndex = 0; obstacleIndex < obstacles.Count; obstacleIndex++)
            {
                // TryRasterize throws for null or invalid obstacles, so false means the budget
                // stopped, and the partly marked map is discarded.
                if (!MapObstacleRasterizer.TryRasterize(map, obstacles[obstacleIndex], budget, out stopReason))
                {
                    return EnvironmentMapBuildResult.Stopped(stopReason, projections);
                }
            }
        }

        return EnvironmentMapBuildResult.Success(map, projections);
    }
}

/// <summary>
/// Result of a standalone map build.
/// </summary>
public sealed class EnvironmentMapBuildResult
{
    private EnvironmentMapBuildResult(
        bool succeeded,
        EnvironmentGridMap map,
        IReadOnlyList<ObstacleProjectionResult> sourceResults,
        string failureReason,
        PlanningOperationStopReason stopReason)
    {
        Succeeded = succeeded;
        Map = map;
        // Null inputs are replaced, so consumers can read both properties without null checks.
        SourceResults = sourceResults ?? Array.Empty<ObstacleProjectionResult>();
        FailureReason = failureReason ?? string.Empty;
        StopReason = stopReason;
    }

    /// <summary>
    /// True when the map was built.
    /// </summary>
    public bool Succeeded { get; }

    /// <summary>
    /// Built map, or null on failure.
    /// </summary>
    public EnvironmentGridMap Map { get; }

    /// <summary>
    /// Source projection results in source id order.
    /// </summary>
    public IReadOnlyList<ObstacleProjectionResult> SourceResults { get; }

    /// <summary>
    /// Non-empty when Succeeded is false.
    /// </summary>
    public string FailureReason { get; }

    internal PlanningOperationStopReason StopReason { get; }

    /// <summary>
    /// Creates a successful build result.
    /// </summary>
    public static EnvironmentMapBuildResult Success(
        EnvironmentGridMap map,
        IReadOnlyList<ObstacleProjectionResult> sourceResults)
    {
        return new EnvironmentMapBuildResult(true, map, sourceResults, null, PlanningOperationStopReason.None);
    }

    /// <summary>
    /// Creates a failed build result.
    /// </summary>
    public static EnvironmentMapBuildResult Failure(
        string reason,
        IReadOnlyList<ObstacleProjectionResult> sourceResults)
    {
        return new EnvironmentMapBuildResult(false, null, sourceResults, reason, PlanningOperationStopReason.None);
    }

    internal static EnvironmentMapBuildResult Stopped(
        PlanningOperationStopReason stopReason,
        IReadOnlyList<ObstacleProjectionResult> sourceResults)
    {
        // None is not a stop. Every reason other than Cancelled gets the second message.
        if (stopReason == PlanningOperationStopReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(stopReason));
        }

        return new EnvironmentMapBuildResult(
            false,
            null,
            sourceResults,
            stopReason == PlanningOperationStopReason.Cancelled ? "地图构建已取消。" : "地图构建已超时。",
            stopReason);
    }
}
