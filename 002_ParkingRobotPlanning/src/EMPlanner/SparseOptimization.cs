using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>Immutable CSC matrix for convex-QP constraints and upper-triangular Hessians.</summary>
public sealed class SparseCscMatrix
{
    /// <summary>Creates a validated immutable compressed-sparse-column matrix.</summary>
    /// <param name="rowCount">Number of matrix rows.</param>
    /// <param name="columnCount">Number of matrix columns.</param>
    /// <param name="values">Finite non-zero values in column-major order.</param>
    /// <param name="rowIndices">Zero-based row indices matching <paramref name="values"/>.</param>
    /// <param name="columnPointers">Zero-based column offsets with one additional final value.</param>
    public SparseCscMatrix(
        int rowCount,
        int columnCount,
        IReadOnlyList<double> values,
        IReadOnlyList<int> rowIndices,
        IReadOnlyList<int> columnPointers)
    {
        if (rowCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount));
        }
        if (columnCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columnCount));
        }
        if (values is null)
        {
            throw new ArgumentNullException(nameof(values));
        }
        if (rowIndices is null)
        {
            throw new ArgumentNullException(nameof(rowIndices));
        }
        if (columnPointers is null)
        {
            throw new ArgumentNullException(nameof(columnPointers));
        }
        if (values.Count != rowIndices.Count)
        {
            throw new ArgumentException("CSC values and row indices must have the same length.", nameof(rowIndices));
        }
        if (columnPointers.Count != columnCount + 1)
        {
            throw new ArgumentException("CSC column-pointer count must equal column count plus one.", nameof(columnPointers));
        }
        // The length check above guarantees columnCount + 1 pointers, so both index 0 and index
        // columnCount exist here.
        if (columnPointers[0] != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columnPointers), "The first CSC column pointer must be zero.");
        }
        if (columnPointers[columnCount] != values.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(columnPointers), "The final CSC column pointer must equal the nonzero count.");
        }
        // With the first pointer at zero, the last at the nonzero count and each step
        // non-decreasing, every column slice from pointers[c] up to pointers[c+1] lies inside the
        // value arrays. An empty column has equal neighbouring pointers.
        for (var column = 0; column < columnCount; column++)
        {
            if (columnPointers[column] > columnPointers[column + 1])
            {
                throw new ArgumentOutOfRangeException(nameof(columnPointers), "CSC column pointers must be monotonic.");
            }
            if (columnPointers[column] < 0 || columnPointers[column + 1] > values.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(columnPointers), "CSC column pointers must stay within the nonzero count.");
            }
        }
        for (var index = 0; index < values.Count; index++)
        {
            if (!NumericGuard.IsFinite(values[index]))
            {
                throw new ArgumentOutOfRangeException(nameof(values), "CSC values must be finite.");
            }
            if (rowIndices[index] < 0 || rowIndices[index] >= rowCount)
            {
                throw new ArgumentOutOfRangeException(nameof(rowIndices), "CSC row indices must be within matrix bounds.");
            }
        }
        // Strictly ascending rows also reject a repeated row within one column. For example, rows
        // 0, 2, 2 fail at the second 2, while the next column may start again from any row.
        for (var column = 0; column < columnCount; column++)
        {
            var previousRow = -1;
            for (var index = columnPointers[column]; index < columnPointers[column + 1]; index++)
            {
                if (rowIndices[index] <= previousRow)
                {
                    throw new ArgumentException("CSC row indices must be strictly ascending in each column.", nameof(rowIndices));
                }
                previousRow = rowIndices[index];
            }
        }
        // Storage is copied only after every check passes, so the instance holds its own read-only
        // lists and later changes to the caller's lists do not reach it.
        RowCount = rowCount;
        ColumnCount = columnCount;
        Values = Copy(values);
        RowIndices = Copy(rowIndices);
        ColumnPointers = Copy(columnPointers);
    }

    /// <summary>
    /// Skips all CSC validation and stores the given lists as they are. Callers must pass storage
    /// that already meets the invariants above and that nothing else will modify, and the flag must
    /// be true.
    /// </summary>
    internal SparseCscMatrix(
        int rowCount,
        int columnCount,
        IReadOnlyList<double> values,
        IReadOnlyList<int> rowIndices,
        IReadOnlyList<int> columnPointers,
        bool owned)
    {
        if (!owned)
        {
            throw new ArgumentException("This constructor is only available for owned matrix storage.");
        }
        RowCount = rowCount;
        ColumnCount = columnCount;
        Values = values ?? throw new ArgumentNullException(nameof(values));
        RowIndices = rowIndices ?? throw new ArgumentNullException(nameof(rowIndices));
        ColumnPointers = columnPointers ?? throw new ArgumentNullException(nameof(columnPointers));
    }

    /// <summary>Gets the number of matrix rows.</summary>
    public int RowCount { get; }

    /// <summary>Gets the number of matrix columns.</summary>
    public int ColumnCount { get; }

    /// <summary>Gets the immutable finite non-zero values in column-major order.</summary>
    public IReadOnlyList<double> Values { get; }

    /// <summary>Gets the immutable zero-based row indices matching <see cref="Values"/>.</summary>
    public IReadOnlyList<int> RowIndices { get; }

    /// <summary>Gets the immutable zero-based CSC column offsets.</summary>
    public IReadOnlyList<int> ColumnPointers { get; }

    private static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> source)
    {
        var values = new List<T>(source.Count);
        for (var index = 0; index < source.Count; index++)
        {
            values.Add(source[index]);
        }
        return new ReadOnlyCollection<T>(values);
    }
}

/// <summary>Builds deterministic CSC matrices from COO/triplet entries.</summary>
public sealed class SparseTripletBuilder
{
    private readonly struct Triplet(int row, int column, double value)
    {
        public int Row { get; } = row;
        public int Column { get; } = column;
        public double Value { get; } = value;
    }

    private readonly int rowCount;
    private readonly int columnCount;
    private readonly bool upperTriangleOnly;
    private readonly List<Triplet> triplets;

    /// <summary>Creates a general sparse matrix triplet builder.</summary>
    /// <param name="rowCount">Number of matrix rows.</param>
    /// <param name="columnCount">Number of matrix columns.</param>
    public SparseTripletBuilder(int rowCount, int columnCount)
        : this(rowCount, columnCount, upperTriangleOnly: false)
    {
    }

    /// <summary>Creates a sparse matrix triplet builder with optional upper-triangle enforcement.</summary>
    /// <param name="rowCount">Number of matrix rows.</param>
    /// <param name="columnCount">Number of matrix columns.</param>
    /// <param name="upperTriangleOnly">Requires entries where <c>row &lt;= column</c>.</param>
    public SparseTripletBuilder(int rowCount, int columnCount, bool upperTriangleOnly)
        : this(rowCount, columnCount, upperTriangleOnly, expectedNonZeroCount: 0)
    {
    }

    /// <summary>Creates a sparse triplet builder with a valid expected nonzero capacity hint.</summary>
    /// <param name="rowCount">Number of matrix rows.</param>
    /// <param name="columnCount">Number of matrix columns.</param>
    /// <param name="upperTriangleOnly">Requires entries where <c>row &lt;= column</c>.</param>
    /// <param name="expectedNonZeroCount">Non-negative admitted allocation capacity hint.</param>
    public SparseTripletBuilder(int rowCount, int columnCount, bool upperTriangleOnly, int expectedNonZeroCount)
    {
        if (rowCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount));
        }
        if (columnCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columnCount));
        }
        if (expectedNonZeroCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedNonZeroCount));
        }
        this.rowCount = rowCount;
        this.columnCount = columnCount;
        this.upperTriangleOnly = upperTriangleOnly;
        // The expected count only presizes the list, and adding more triplets than that still
        // works.
        triplets = new List<Triplet>(expectedNonZeroCount);
    }

    /// <summary>Gets the number of triplets added before deterministic normalization.</summary>
    public int TripletCount => triplets.Count;

    /// <summary>Adds one finite sparse entry; duplicate coordinates are summed by <see cref="Build"/>.</summary>
    /// <param name="row">Zero-based row.</param>
    /// <param name="column">Zero-based column.</param>
    /// <param name="value">Finite entry value.</param>
    public void Add(int row, int column, double value)
    {
        if (row < 0 || row >= rowCount)
        {
            throw new ArgumentOutOfRangeException(nameof(row));
        }
        if (column < 0 || column >= columnCount)
        {
            throw new ArgumentOutOfRangeException(nameof(column));
        }
        if (!NumericGuard.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Sparse triplet values must be finite.");
        }
        // With upper-triangle enforcement, diagonal entries where row equals column are accepted;
        // only row > column is rejected.
        if (upperTriangleOnly && row > column)
        {
            throw new ArgumentOutOfRangeException(nameof(row), "Upper-triangular storage does not accept lower-triangular entries.");
        }
        triplets.Add(new Triplet(row, column, value));
    }

    /// <summary>Builds a canonical CSC matrix, sorting rows and summing duplicates in deterministic order.</summary>
    public SparseCscMatrix Build()
    {
        // Sorting a copy leaves the added triplets untouched, so Build can be called again,
        // including after further Add calls.
        var ordered = new List<Triplet>(triplets);
        ordered.Sort(CompareTriplets);
        var values = new List<double>();
        var indices = new List<int>();
        var pointers = new List<int>(columnCount + 1) { 0 };
        var entry = 0;
        // Each column's pointer is appended after its entries, so a column with no entries repeats
        // the previous pointer. Example: 3 columns with entries only at rows 0 and 2 of column 1
        // give pointers [0, 0, 2, 2].
        for (var column = 0; column < columnCount; column++)
        {
            while (entry < ordered.Count && ordered[entry].Column == column)
            {
                var row = ordered[entry].Row;
                // Sorted order puts equal coordinates next to each other, so this loop folds one
                // run of duplicates into a single sum.
                var sum = 0.0;
                do
                {
                    sum += ordered[entry].Value;
                    entry++;
                } while (entry < ordered.Count && ordered[entry].Column == column && ordered[entry].Row == row);
                // A sum can overflow even when each addend is finite. For example, 1e308 + 1e308
                // becomes infinity and is rejected here.
                if (!NumericGuard.IsFinite(sum))
                {
                    throw new ArgumentOutOfRangeException(nameof(triplets), "Duplicate sparse triplets must sum to a finite value.");
                }
                // Exact zeros are not stored, whether added directly or produced by cancelling
                // duplicates such as 2.0 and -2.0, so the stored pattern depends on the values.
                if (sum != 0.0)
                {
                    indices.Add(row);
                    values.Add(sum);
                }
            }
            pointers.Add(values.Count);
        }
        // The public constructor validates the assembled arrays again and copies them into
        // read-only lists.
        return new SparseCscMatrix(
            rowCount,
            columnCount,
            values,
            indices,
            pointers);
    }

    /// <summary>
    /// Orders by column first, then by row, which is the CSC order the constructor checks for.
    /// </summary>
    private static int CompareTriplets(Triplet left, Triplet right)
    {
        var columnComparison = left.Column.CompareTo(right.Column);
        return columnComparison == 0 ? left.Row.CompareTo(right.Row) : columnComparison;
    }
}
