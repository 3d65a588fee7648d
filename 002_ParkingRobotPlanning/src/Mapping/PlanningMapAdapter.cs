/*
 * Turns a row-major occupancy byte grid, where nonzero means occupied, into an immutable planning
 * snapshot. An exact squared Euclidean distance transform runs a one-dimensional lower-envelope
 * pass along every row and then along every column. Its output becomes a conservative metric
 * obstacle distance per cell. A compressed per-row list of occupied columns answers box queries.
 * PlanningMapAdapter.TryCreate runs these steps in order: copy the cells, build the distance
 * field, build the index, then wrap everything in a PlanningGridMap with placeholder metadata.
 * Each long loop polls the shared budget and returns false with its stop reason; the non-Try entry
 * points pass Unlimited(CancellationToken.None) and throw if a stop is still reported.
 */
using System;
using System.Threading;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

/// <summary>
/// Exact Euclidean distance transform. Values are squared distances in grid cells.
/// </summary>
internal static class EuclideanDistanceTransform
{
    /// <summary>
    /// Result index is row * cols + col: occupied cells get 0, free cells get the squared distance
    /// in cells to the nearest occupied cell. On a grid with no occupied cell every value stays at
    /// or above the sentinel, so ObstacleDistanceField handles that case separately.
    /// </summary>
    public static double[] ComputeSquaredDistances(byte[] occupied, int rows, int cols)
    {
        if (!TryComputeSquaredDistances(
                occupied,
                rows,
                cols,
                PlanningOperationBudget.Unlimited(CancellationToken.None),
                out var result,
                out _))
            throw new InvalidOperationException("Unbounded Euclidean distance transform unexpectedly stopped.");

        return result;
    }

    internal static bool TryComputeSquaredDistances(
        byte[] occupied,
        int rows,
        int cols,
        PlanningOperationBudget budget,
        out double[] squaredDistances,
        out PlanningOperationStopReason stopReason)
    {
        if (occupied == null) throw new ArgumentNullException(nameof(occupied));
        if (budget == null) throw new ArgumentNullException(nameof(budget));

        squaredDistances = null;
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
            return false;

        // Larger than every occupied-squared distance, including rectangular maps.
        double infinity = ((double)rows * rows) + ((double)cols * cols) + 1.0;
        double[] intermediate = new double[occupied.Length];
        double[] result = new double[occupied.Length];
        // Both scratch buffers are sized to the longer side so the row pass and the column pass
        // can reuse them; TryTransform1D only touches the first length entries.
        double[] column = new double[Math.Max(rows, cols)];
        double[] transformed = new double[Math.Max(rows, cols)];
        // One counter is passed by reference through every loop and into TryTransform1D, so budget
        // polling keeps counting across both passes instead of restarting per row.
        int workItemCount = 0;

        // First pass: for each row, the 1D transform gives the squared horizontal distance to the
        // nearest occupied cell in that same row, or a value at or above the sentinel if the row
        // has none.
        for (int row = 0; row < rows; row++)
        {
            int offset = row * cols;
            for (int col = 0; col < cols; col++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
                // Occupied cells start at 0 and free cells at the sentinel. For a 3x4 map the
                // sentinel is 9 + 16 + 1 = 26, while the largest real squared distance is 2² + 3²
                // = 13.
                column[col] = occupied[offset + col] == 0 ? infinity : 0;
            }
            if (!TryTransform1D(column, cols, transformed, budget, ref workItemCount, out stopReason))
                return false;
            for (int col = 0; col < cols; col++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
                intermediate[offset + col] = transformed[col];
            }
        }

        // Second pass: along each column it minimises (row - r')² + intermediate[r', col], which
        // yields the exact 2D squared distance because squared Euclidean distance splits into row
        // and column terms.
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
                column[row] = intermediate[row * cols + col];
            }
            if (!TryTransform1D(column, rows, transformed, budget, ref workItemCount, out stopReason))
                return false;
            for (int row = 0; row < rows; row++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
                result[row * cols + col] = transformed[row];
            }
        }

        squaredDistances = result;
        stopReason = PlanningOperationStopReason.None;
        return true;
    }

    /// <summary>
    /// Computes result[q] = min over v of (q - v)² + f[v] using the lower envelope of parabolas.
    /// vertices[0..k] holds the apex positions kept in the envelope, and vertex k is the minimum on
    /// [boundaries[k], boundaries[k+1]]. length must be at least 1, because vertices[0] is written
    /// unconditionally.
    /// </summary>
    private static bool TryTransform1D(
        double[] f,
        int length,
        double[] result,
        PlanningOperationBudget budget,
        ref int workItemCount,
        out PlanningOperationStopReason stopReason)
    {
        var vertices = new int[length];
        var boundaries = new double[length + 1];
        int k = 0;
        vertices[0] = 0;
        boundaries[0] = double.NegativeInfinity;
        boundaries[1] = double.PositiveInfinity;

        for (int q = 1; q < length; q++)
        {
            stopReason = budget.CheckEvery(ref workItemCount);
            if (stopReason != PlanningOperationStopReason.None)
                return false;

            double s;
            do
            {
                int vertex = vertices[k];
                // s is where parabola q meets the parabola at vertices[k]. Example: f[0] = 0 and
                // f[4] = 0 give s = (16 - 0) / 8 = 2, so they meet midway.
                s = ((f[q] + (double)q * q) - (f[vertex] + (double)vertex * vertex)) / (2.0 * (q - vertex));
                // If the crossing lies right of where vertex k starts to win, vertex k still owns
                // part of the line and q is appended after it; otherwise vertex k is hidden
                // everywhere and is popped.
                if (s > boundaries[k]) break;
                k--;
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
            } while (k >= 0);

            if (k < 0)
            {
                k = 0;
                vertices[0] = q;
                boundaries[0] = double.NegativeInfinity;
                boundaries[1] = double.PositiveInfinity;
            }
            else
            {
                // q takes over from s onward and owns everything to the right until a later
                // parabola cuts it.
                k++;
                vertices[k] = q;
                boundaries[k] = s;
                boundaries[k + 1] = double.PositiveInfinity;
            }
        }

        // Second sweep: q only increases, so k only moves forward, and the whole sweep is linear.
        // Example: the row [occupied, free, free, free, occupied] gives [0, 1, 4, 1, 0].
        k = 0;
        for (int q = 0; q < length; q++)
        {
            stopReason = budget.CheckEvery(ref workItemCount);
            if (stopReason != PlanningOperationStopReason.None)
                return false;
            while (boundaries[k + 1] < q) k++;
            double distance = q - vertices[k];
            result[q] = distance * distance + f[vertices[k]];
        }
        stopReason = PlanningOperationStopReason.None;
        return true;
    }
}

/// <summary>
/// Per-cell metric distance to the nearest occupied cell centre, reduced by one cell diagonal and
/// clamped at 0. Every cell is positive infinity when the grid has no occupied cell.
/// </summary>
internal sealed class ObstacleDistanceField
{
    private readonly double[] _conservativeDistances;

    private ObstacleDistanceField(double[] conservativeDistances)
    {
        _conservativeDistances = conservativeDistances;
    }

    public static ObstacleDistanceField Create(byte[] occupied, int rows, int cols, double resolutionMeters)
    {
        if (!TryCreate(
                occupied,
                rows,
                cols,
                resolutionMeters,
                PlanningOperationBudget.Unlimited(CancellationToken.None),
                out var result,
                out _))
            throw new InvalidOperationException("Unbounded distance-field creation unexpectedly stopped.");

        return result!;
    }

    /// <summary>
    /// Builds the conservative distance field without running an unbounded Euclidean transform
    /// after cancellation or deadline expiry.
    /// </summary>
    internal static bool TryCreate(
        byte[] occupied,
        int rows,
        int cols,
        double resolutionMeters,
        PlanningOperationBudget budget,
        out ObstacleDistanceField? field,
        out PlanningOperationStopReason stopReason)
    {
        if (occupied == null) throw new ArgumentNullException(nameof(occupied));
        if (budget == null) throw new ArgumentNullException(nameof(budget));

        field = null;
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
            return false;

        // The scan stops at the first occupied cell. An all-free grid skips the transform, whose
        // values would otherwise sit near the sentinel instead of meaning "no obstacle".
        bool hasObstacle = false;
        int workItemCount = 0;
        for (int index = 0; index < occupied.Length; index++)
        {
            stopReason = budget.CheckEvery(ref workItemCount);
            if (stopReason != PlanningOperationStopReason.None)
                return false;
            if (occupied[index] == 0)
                continue;
            hasObstacle = true;
            break;
        }

        var result = new double[occupied.Length];
        if (!hasObstacle)
        {
            for (int index = 0; index < result.Length; index++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
                result[index] = double.PositiveInfinity;
            }
            field = new ObstacleDistanceField(result);
            stopReason = PlanningOperationStopReason.None;
            return true;
        }

        if (!EuclideanDistanceTransform.TryComputeSquaredDistances(
                occupied,
                rows,
                cols,
                budget,
                out var squared,
                out stopReason))
            return false;

        // Subtracting the cell diagonal keeps the value below the centre-to-centre distance. With
        // 0.05 m cells, a cell 3 cells away gets 0.15 - 0.0707 ≈ 0.079 m. Edge and diagonal
        // neighbours (0.05 and 0.0707 m) clamp to 0.
        double boundaryOffset = Math.Sqrt(2.0) * resolutionMeters;
        for (int index = 0; index < result.Length; index++)
        {
            stopReason = budget.CheckEvery(ref workItemCount);
            if (stopReason != PlanningOperationStopReason.None)
                return false;
            result[index] = Math.Max(0.0, Math.Sqrt(squared[index]) * resolutionMeters - boundaryOffset);
        }
        field = new ObstacleDistanceField(result);
        stopReason = PlanningOperationStopReason.None;
        return true;
    }

    /// <summary>
    /// Returns a clone, so the map that receives it holds an array separate from this field's.
    /// </summary>
    internal double[] CopyDistances() => (double[])_conservativeDistances.Clone();
}

/// <summary>
/// Allocation-free sparse scan for one inclusive query box. It binary-searches the first
/// occupied column of each row in the box and only visits occupied cells in the box.
/// </summary>
internal struct OccupiedCellEnumerator
{
    private readonly int[] _rowOffsets;
    private readonly int[] _occupiedColumns;
    private readonly int _firstColumn;
    private readonly int _lastColumn;
    private readonly int _lastRow;
    /// <summary>
    /// Iteration state: _row is the current row, _nextPosition and _rowEnd bound the unread part of
    /// that row's slice in _occupiedColumns, and _rowStarted records whether that row's lower-bound
    /// search has already run.
    /// </summary>
    private int _row;
    private int _nextPosition;
    private int _rowEnd;
    private bool _rowStarted;
    private bool _finished;

    internal OccupiedCellEnumerator(
        int[] rowOffsets,
        int[] occupiedColumns,
        int firstRow,
        int lastRow,
        int firstColumn,
        int lastColumn)
    {
        _rowOffsets = rowOffsets;
        _occupiedColumns = occupiedColumns;
        _firstColumn = firstColumn;
        _lastColumn = lastColumn;
        _lastRow = lastRow;
        _row = firstRow;
        _nextPosition = _rowEnd = 0;
        _rowStarted = false;
        // An inverted row or column range yields no cells at all.
        _finished = firstRow > lastRow || firstColumn > lastColumn;
        // Row and Column read -1 until MoveNext first returns true.
        Row = Column = -1;
        RowVisitCount = ColumnReadCount = 0L;
    }

    internal int Row { get; private set; }
    internal int Column { get; private set; }
    /// <summary>
    /// RowVisitCount counts rows whose search ran. ColumnReadCount counts every read of
    /// _occupiedColumns, both binary-search probes and forward scans.
    /// </summary>
    internal long RowVisitCount { get; private set; }
    internal long ColumnReadCount { get; private set; }

    internal bool MoveNext()
    {
        // A default-constructed enumerator has null arrays and simply yields nothing.
        if (_rowOffsets == null || _finished) return false;

        while (_row <= _lastRow)
        {
            if (!_rowStarted)
            {
                RowVisitCount++;
                // The slice for row r is _rowOffsets[r] to _rowOffsets[r + 1], so the offsets
                // array needs rows + 1 entries.
                int position = _rowOffsets[_row];
                int end = _rowOffsets[_row + 1];
                _rowEnd = end;

                // Lower-bound search: the first stored column in the query interval.
                while (position < end)
                {
                    // Example: row columns [2, 5, 9] with _firstColumn 4: middle 1 holds 5 >= 4,
                    // so end = 1; middle 0 holds 2 < 4, so position = 1, and the scan starts at
                    // column 5.
                    int middle = position + ((end - position) >> 1);
                    ColumnReadCount++;
                    if (_occupiedColumns[middle] < _firstColumn) position = middle + 1;
                    else end = middle;
                }
                _nextPosition = position;
                _rowStarted = true;
            }

            // After a hit the method returns with _rowStarted still true, so the next call resumes
            // in the same row without searching again.
            if (_nextPosition < _rowEnd)
            {
                ColumnReadCount++;
                int column = _occupiedColumns[_nextPosition++];
                // Columns are ascending, so the first column past _lastColumn ends this row;
                // control falls through to the next row without reading the rest.
                if (column <= _lastColumn)
                {
                    Row = _row;
                    Column = column;
                    return true;
                }
            }

            _row++;
            _rowStarted = false;
        }

        _finished = true;
        return false;
    }
}

/// <summary>Immutable CSR-style occupied-cell adjacency. Column order is ascending within each row.</summary>
internal sealed class OccupiedCellIndex
{
    /// <summary>
    /// Row r owns _occupiedColumns[_rowOffsets[r] .. _rowOffsets[r + 1]); _rows and _columns are
    /// kept only to range-check queries.
    /// </summary>
    private readonly int[] _rowOffsets;
    private readonly int[] _occupiedColumns;
    private readonly int _rows;
    private readonly int _columns;

    private OccupiedCellIndex(int rows, int columns, int[] rowOffsets, int[] occupiedColumns)
    {
        _rows = rows;
        _columns = columns;
        _rowOffsets = rowOffsets;
        _occupiedColumns = occupiedColumns;
    }

    internal static bool TryCreate(
        byte[] occupied,
        int rows,
        int columns,
        PlanningOperationBudget budget,
        out OccupiedCellIndex? index,
        out PlanningOperationStopReason stopReason)
    {
        if (occupied == null) throw new ArgumentNullException(nameof(occupied));
        if (budget == null) throw new ArgumentNullException(nameof(budget));
        // The product is computed as long so oversized dimensions fail the check instead of
        // overflowing.
        if (rows <= 0 || columns <= 0 || (long)rows * columns != occupied.Length)
            throw new ArgumentException("Occupied dimensions must match the row-major array.");

        index = null;
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
            return false;

        // Two scans: the first counts occupied cells per row to fill the offsets, the second
        // writes column numbers. Example: 2x3 grid [0,1,1 / 1,0,0] gives offsets [0,2,3] and
        // columns [1,2,0].
        var offsets = new int[checked(rows + 1)];
        int count = 0;
        int workItemCount = 0;
        for (int row = 0; row < rows; row++)
        {
            offsets[row] = count;
            int offset = row * columns;
            for (int col = 0; col < columns; col++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
                if (occupied[offset + col] != 0) count++;
            }
        }
        offsets[rows] = count;
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
            return false;

        var columnsByRow = new int[count];
        int cursor = 0;
        for (int row = 0; row < rows; row++)
        {
            int offset = row * columns;
            for (int col = 0; col < columns; col++)
            {
                stopReason = budget.CheckEvery(ref workItemCount);
                if (stopReason != PlanningOperationStopReason.None)
                    return false;
                if (occupied[offset + col] != 0) columnsByRow[cursor++] = col;
            }
        }
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
            return false;

        index = new OccupiedCellIndex(rows, columns, offsets, columnsByRow);
        return true;
    }

    /// <summary>
    /// Each bound must lie inside the grid, but firstRow &gt; lastRow or firstCol &gt; lastCol is
    /// accepted and yields an empty enumeration.
    /// </summary>
    internal OccupiedCellEnumerator EnumerateOccupiedCells(int firstRow, int lastRow, int firstCol, int lastCol)
    {
        if (firstRow < 0 || firstRow >= _rows) throw new ArgumentOutOfRangeException(nameof(firstRow));
        if (lastRow < 0 || lastRow >= _rows) throw new ArgumentOutOfRangeException(nameof(lastRow));
        if (firstCol < 0 || firstCol >= _columns) throw new ArgumentOutOfRangeException(nameof(firstCol));
        if (lastCol < 0 || lastCol >= _columns) throw new ArgumentOutOfRangeException(nameof(lastCol));
        return new OccupiedCellEnumerator(_rowOffsets, _occupiedColumns, firstRow, lastRow, firstCol, lastCol);
    }
}

/// <summary>
/// Immutable, read-only planning-map snapshot.
/// </summary>
public sealed class PlanningGridMap
{
    /// <summary>
    /// WithMetadata passes these same arrays and index to each new instance, so snapshots derived
    /// from one map share them.
    /// </summary>
    private readonly byte[] _occupied;
    private readonly OccupiedCellIndex _occupiedCellIndex;
    private readonly double[] _conservativeDistances;

    internal PlanningGridMap(
        MapBoundsMm bounds,
        float resolutionMm,
        int rows,
        int cols,
        byte[] occupied,
        double[] conservativeDistances,
        OccupiedCellIndex occupiedCellIndex,
        long snapshotId,
        bool planningReady,
        string? planningBlockReason,
        string? inputFingerprint,
        string? occupancyHash)
    {
        Bounds = bounds;
        ResolutionMm = resolutionMm;
        Rows = rows;
        Cols = cols;
        _occupied = occupied;
        _conservativeDistances = conservativeDistances;
        _occupiedCellIndex = occupiedCellIndex ?? throw new ArgumentNullException(nameof(occupiedCellIndex));
        SnapshotId = snapshotId;
        PlanningReady = planningReady;
        PlanningBlockReason = planningBlockReason ?? string.Empty;
        InputFingerprint = inputFingerprint ?? string.Empty;
        OccupancyHash = occupancyHash ?? string.Empty;
    }

    public MapBoundsMm Bounds { get; }
    public float ResolutionMm { get; }
    public double ResolutionMeters => ResolutionMm / 1000.0;
    public int Rows { get; }
    public int Cols { get; }
    public long SnapshotId { get; }
    public bool PlanningReady { get; }
    public string PlanningBlockReason { get; }
    public string InputFingerprint { get; }
    public string OccupancyHash { get; }

    /// <summary>
    /// Points outside the map, or outside the grid after conversion, count as occupied.
    /// </summary>
    public bool IsOccupiedWorld(double xMeters, double yMeters)
    {
        return !TryWorldToGrid(xMeters, yMeters, out var row, out var col) || _occupied[row * Cols + col] != 0;
    }

    /// <summary>
    /// Points off the grid get 0, the same as touching an obstacle.
    /// </summary>
    public double GetConservativeObstacleDistanceMeters(double xMeters, double yMeters)
    {
        return TryWorldToGrid(xMeters, yMeters, out var row, out var col)
            ? _conservativeDistances[row * Cols + col] : 0.0;
    }

    /// <summary>
    /// Bounds are half-open in millimetres; x selects the column and y the row. Example: XMin 0, 50
    /// mm cells, x = 0.12 m → 120 mm → col 2. The final range check still rejects indices at or
    /// past Rows or Cols when the bounds are larger than the grid.
    /// </summary>
    public bool TryWorldToGrid(double xMeters, double yMeters, out int row, out int col)
    {
        row = col = -1;
        double xMm = xMeters * 1000.0, yMm = yMeters * 1000.0;
        if (xMm < Bounds.XMin || xMm >= Bounds.XMax || yMm < Bounds.YMin || yMm >= Bounds.YMax)
            return false;
        col = (int)Math.Floor((xMm - Bounds.XMin) / ResolutionMm);
        row = (int)Math.Floor((yMm - Bounds.YMin) / ResolutionMm);
        return row >= 0 && row < Rows && col >= 0 && col < Cols;
    }

    /// <summary>
    /// Indices outside the grid are treated as occupied.
    /// </summary>
    public bool IsOccupied(int row, int col)
    {
        return row < 0 || row >= Rows || col < 0 || col >= Cols || _occupied[row * Cols + col] != 0;
    }

    internal byte[] CopyOccupied() => (byte[])_occupied.Clone();

    internal OccupiedCellEnumerator EnumerateOccupiedCells(int firstRow, int lastRow, int firstCol, int lastCol)
        => _occupiedCellIndex.EnumerateOccupiedCells(firstRow, lastRow, firstCol, lastCol);

    /// <summary>
    /// Compares geometry and every occupancy byte; snapshot id, fingerprints and readiness are
    /// ignored.
    /// </summary>
    internal bool OccupancyEquals(PlanningGridMap? other)
    {
        if (other == null || Rows != other.Rows || Cols != other.Cols || ResolutionMm != other.ResolutionMm ||
            !Bounds.Equals(other.Bounds) || _occupied.Length != other._occupied.Length) return false;
        for (int i = 0; i < _occupied.Length; i++)
            if (_occupied[i] != other._occupied[i]) return false;
        return true;
    }

    /// <summary>
    /// Builds a new snapshot over the same occupancy, distances and index, with only the metadata
    /// replaced.
    /// </summary>
    internal PlanningGridMap WithMetadata(long snapshotId, bool planningReady, string? blockReason, string? inputFingerprint, string? occupancyHash)
    {
        return new PlanningGridMap(
            Bounds,
            ResolutionMm,
            Rows,
            Cols,
            _occupied,
            _conservativeDistances,
            _occupiedCellIndex,
            snapshotId,
            planningReady,
            blockReason,
            inputFingerprint,
            occupancyHash);
    }
}

public static class PlanningMapAdapter
{
    /// <summary>
    /// Throws InvalidOperationException if TryCreate reports a stop even with an
    /// Unlimited(CancellationToken.None) budget.
    /// </summary>
    public static PlanningGridMap Create(EnvironmentGridMap environmentMap)
    {
        if (!TryCreate(
                environmentMap,
                PlanningOperationBudget.Unlimited(CancellationToken.None),
                out var result,
                out _))
            throw new InvalidOperationException("Unbounded planning-map adaptation unexpectedly stopped.");

        return result!;
    }

    internal static bool TryCreate(
        EnvironmentGridMap environmentMap,
        PlanningOperationBudget budget,
        out PlanningGridMap? map,
        out PlanningOperationStopReason stopReason)
    {
        if (environmentMap == null) throw new ArgumentNullException(nameof(environmentMap));
        if (budget == null) throw new ArgumentNullException(nameof(budget));

        map = null;
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
            return false;

        // This one array feeds the distance field, feeds the index, and is then stored in the map.
        var occupied = environmentMap.CopyCells();
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
            return false;
        if (!ObstacleDistanceField.TryCreate(
                occupied,
                environmentMap.Rows,
                environmentMap.Cols,
                environmentMap.ResolutionMm / 1000.0,
                budget,
                out var conservativeDistanceField,
                out stopReason))
            return false;
        if (!OccupiedCellIndex.TryCreate(
                occupied,
                environmentMap.Rows,
                environmentMap.Cols,
                budget,
                out var occupiedCellIndex,
                out stopReason))
            return false;

        // Metadata is a placeholder: the map is not planning-ready and carries a block reason
        // until WithMetadata assigns real values.
        map = new PlanningGridMap(
            environmentMap.Bounds,
            environmentMap.ResolutionMm,
            environmentMap.Rows,
            environmentMap.Cols,
            occupied,
            conservativeDistanceField!.CopyDistances(),
            occupiedCellIndex!,
            snapshotId: 0,
            planningReady: false,
            planningBlockReason: "Map metadata has not been assigned.",
            inputFingerprint: string.Empty,
            occupancyHash: string.Empty);
        // A stop reported after construction still discards the finished map, and callers get
        // null.
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
        {
            map = null;
            return false;
        }
        return true;
    }
}
