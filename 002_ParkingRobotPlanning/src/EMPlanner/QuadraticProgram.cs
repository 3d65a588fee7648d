/*
 * Validates a convex quadratic program (an upper-triangular Hessian, a linear cost, a constraint
 * matrix and paired bounds) and snapshots it into an immutable object. The public constructor runs
 * the shared pipeline with no deadline and lets argument faults throw, while TryCreateMeasured
 * runs the same pipeline under a deadline and cancellation token and turns argument faults into an
 * Infeasible status. The pipeline checks dimensions first, then validates the upper triangle, the
 * finiteness of q and the bounds, then copies both matrices and the three vectors. Each step's end
 * timestamp becomes the next step's start. Deadline and cancellation are polled before each loop,
 * every 256 visits and after each loop, and phase timings accumulate in a statistics object that
 * accepts at most 64 phases and none after a cancelled or truncated one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>Immutable convex-QP problem consumed by the sparse planning solver.</summary>
public sealed class QuadraticProgram
{
    /// <summary>Largest finite magnitude accepted for constraint bounds (10^30).</summary>
    public const double MaximumFiniteBound = 1e30;
    /// <summary>
    /// Deadline and cancellation are polled once per 256 element visits instead of on every
    /// element. For example, 600 elements are checked before the loop, at visits 256 and 512, and
    /// once after the loop.
    /// </summary>
    private const int DeadlineCheckBatchSize = 256;

    /// <summary>Creates a validated immutable convex-QP program with exactly upper-triangular <c>P</c>.</summary>
    /// <param name="upperTriangularP">Square <c>P</c> storing only <c>row &lt;= column</c> entries.</param>
    /// <param name="q">Finite linear objective vector.</param>
    /// <param name="a">Constraint matrix whose columns match the objective dimension.</param>
    /// <param name="lowerBounds">Finite lower constraint bounds no greater than their upper bounds.</param>
    /// <param name="upperBounds">Finite upper constraint bounds; equality constraints have equal bounds.</param>
    public QuadraticProgram(
        SparseCscMatrix upperTriangularP,
        IReadOnlyList<double> q,
        SparseCscMatrix a,
        IReadOnlyList<double> lowerBounds,
        IReadOnlyList<double> upperBounds)
    {
        // With no deadline and an uncancellable token, every phase check passes. Invalid input
        // therefore surfaces as an ArgumentException rethrown from TryCreateCore (measured is
        // false), not as a non-success status.
        if (TryCreateCore(
                upperTriangularP,
                q,
                a,
                lowerBounds,
                upperBounds,
                measured: false,
                deadline: null,
                CancellationToken.None,
                out var problem,
                out _,
                out var failureReason) != LongitudinalPreparationStatus.Success)
        {
            throw new InvalidOperationException("Unexpected QP construction failure: " + failureReason);
        }
        // Fields are taken from the instance built by the private constructor, so this object
        // holds the freshly copied read-only lists rather than the caller's collections.
        UpperTriangularP = problem.UpperTriangularP;
        LinearCost = problem.LinearCost;
        ConstraintMatrix = problem.ConstraintMatrix;
        LowerBounds = problem.LowerBounds;
        UpperBounds = problem.UpperBounds;
        VariableCount = problem.VariableCount;
        ConstraintCount = problem.ConstraintCount;
    }

    /// <summary>Gets the upper-triangular Hessian.</summary>
    public SparseCscMatrix UpperTriangularP { get; }

    /// <summary>Gets the linear objective vector.</summary>
    public IReadOnlyList<double> LinearCost { get; }

    /// <summary>Gets the linear constraint matrix.</summary>
    public SparseCscMatrix ConstraintMatrix { get; }

    /// <summary>Gets the lower constraint bounds.</summary>
    public IReadOnlyList<double> LowerBounds { get; }

    /// <summary>Gets the upper constraint bounds.</summary>
    public IReadOnlyList<double> UpperBounds { get; }

    /// <summary>Gets the decision variable count.</summary>
    public int VariableCount { get; }

    /// <summary>Gets the constraint count.</summary>
    public int ConstraintCount { get; }

    /// <summary>
    /// Runs the same pipeline as the public constructor but never throws for argument faults. Null,
    /// size, triangle, finiteness and bound violations return Infeasible with the exception
    /// message, and an expired deadline or a cancelled token returns SolverTimedOut or Cancelled.
    /// Statistics are returned even on failure and hold any phases recorded so far, but phases are
    /// only recorded when a deadline object is present.
    /// </summary>
    internal static LongitudinalPreparationStatus TryCreateMeasured(
        SparseCscMatrix upperTriangularP,
        IReadOnlyList<double> q,
        SparseCscMatrix a,
        IReadOnlyList<double> lowerBounds,
        IReadOnlyList<double> upperBounds,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        out QuadraticProgram problem,
        out QuadraticProgramConstructionStatistics statistics,
        out string failureReason)
    {
        return TryCreateCore(
            upperTriangularP,
            q,
            a,
            lowerBounds,
            upperBounds,
            measured: true,
            deadline,
            cancellationToken,
            out problem,
            out statistics,
            out failureReason);
    }

    /// <summary>
    /// All outputs are assigned up front, so every early return leaves problem null, statistics
    /// non-null, and failureReason either empty or describing the stop.
    /// </summary>
    private static LongitudinalPreparationStatus TryCreateCore(
        SparseCscMatrix upperTriangularP,
        IReadOnlyList<double> q,
        SparseCscMatrix a,
        IReadOnlyList<double> lowerBounds,
        IReadOnlyList<double> upperBounds,
        bool measured,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        out QuadraticProgram problem,
        out QuadraticProgramConstructionStatistics statistics,
        out string failureReason)
    {
        problem = null;
        statistics = new QuadraticProgramConstructionStatistics();
        failureReason = string.Empty;
        try
        {
            // Dimension and null checks run before any timestamp is taken and are not counted in
            // any phase. They throw, and the exception is handled by the catch clauses below.
            ValidateDimensions(upperTriangularP, q, a, lowerBounds, upperBounds);
            // The deadline's clock is used when one exists, otherwise Stopwatch. TryCheckPhase
            // reads the same source, so every timestamp difference in this run is taken on one
            // clock.
            var phaseStart = deadline?.Now() ?? Stopwatch.GetTimestamp();
            // The three validators are sub-steps of the single qp-contract-validation phase, each
            // starting where the previous one ended. If ValidateFinite times out, the truncated
            // phase it records spans only from upperEnd, not from phaseStart.
            var status = ValidateUpperTriangle(
                upperTriangularP,
                deadline,
                cancellationToken,
                statistics,
                phaseStart,
                out var upperEnd,
                out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            // Only q is checked for finiteness in this step; the matrix values are not rechecked
            // here.
            status = ValidateFinite(q, nameof(q), deadline, cancellationToken, statistics, upperEnd, out var qEnd, out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            status = ValidateBounds(
                lowerBounds,
                upperBounds,
                deadline,
                cancellationToken,
                statistics,
                qEnd,
                out var boundsEnd,
                out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            // The visit count is the sum of the three validators' counters. For example, 10
            // Hessian nonzeros, 5 cost entries and 3 bound pairs record 18 visits.
            RecordCompletedPhase(
                statistics,
                deadline,
                "qp-contract-validation",
                phaseStart,
                boundsEnd,
                statistics.UpperTriangleVisits + statistics.FiniteVectorVisits + statistics.BoundPairVisits);

            // Copying begins at the timestamp where validation ended, so phase intervals are
            // contiguous.
            var copyStart = boundsEnd;
            status = CopyMatrix(
                upperTriangularP,
                deadline,
                cancellationToken,
                statistics,
                copyStart,
                out var copiedP,
                out var copyPEnd,
                out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            // A is copied after P, and the matrix counters are incremented with +=, so they total
            // both matrices. For example, P with 4 values, 4 row indices and 4 pointers plus A
            // with 6, 6 and 4 gives 28 visits for the matrix-copy phase.
            status = CopyMatrix(
                a,
                deadline,
                cancellationToken,
                statistics,
                copyPEnd,
                out var copiedA,
                out var copyMatrixEnd,
                out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            RecordCompletedPhase(
                statistics,
                deadline,
                "qp-matrix-copy",
                copyStart,
                copyMatrixEnd,
                statistics.MatrixScalarElementsCopied
                    + statistics.MatrixIndexElementsCopied
                    + statistics.MatrixPointerElementsCopied);
            // The three vector copies share one phase. VectorElementsCopied accumulates across
            // them, so n variables and m constraints give n + 2m.
            var copyVectorStart = copyMatrixEnd;
            status = CopyVector(
                q,
                deadline,
                cancellationToken,
                statistics,
                copyVectorStart,
                out var copiedQ,
                out var copyVectorQEnd,
                out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            status = CopyVector(
                lowerBounds,
                deadline,
                cancellationToken,
                statistics,
                copyVectorQEnd,
                out var copiedLowerBounds,
                out var copyLowerEnd,
                out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            status = CopyVector(
                upperBounds,
                deadline,
                cancellationToken,
                statistics,
                copyLowerEnd,
                out var copiedUpperBounds,
                out var copyVectorEnd,
                out failureReason);
            if (status != LongitudinalPreparationStatus.Success)
            {
                return status;
            }
            RecordCompletedPhase(
                statistics,
                deadline,
                "qp-vector-copy",
                copyVectorStart,
                copyVectorEnd,
                statistics.VectorElementsCopied);
            // The private constructor stores the copied lists directly instead of copying them a
            // second time.
            problem = new QuadraticProgram(
                copiedP,
                copiedQ,
                copiedA,
                copiedLowerBounds,
                copiedUpperBounds,
                owned: true);
            return LongitudinalPreparationStatus.Success;
        }
        catch (ArgumentException) when (!measured)
        {
            throw;
        }
        catch (ArgumentException exception)
        {
            // In measured mode every argument fault, including a null input, maps to Infeasible
            // and carries the exception message.
            failureReason = exception.Message;
            return LongitudinalPreparationStatus.Infeasible;
        }
    }

    /// <summary>
    /// Stores already-copied storage without validation. The owned flag must be true or the
    /// constructor throws, which keeps this path limited to the copy pipeline.
    /// </summary>
    private QuadraticProgram(
        SparseCscMatrix upperTriangularP,
        IReadOnlyList<double> q,
        SparseCscMatrix a,
        IReadOnlyList<double> lowerBounds,
        IReadOnlyList<double> upperBounds,
        bool owned)
    {
        if (!owned)
        {
            throw new ArgumentException("Only owned QP construction may use this constructor.");
        }
        UpperTriangularP = upperTriangularP;
        LinearCost = q;
        ConstraintMatrix = a;
        LowerBounds = lowerBounds;
        UpperBounds = upperBounds;
        // The variable count comes from P's columns and the constraint count from A's rows.
        // ValidateDimensions has already tied q and both bound lists to these sizes.
        VariableCount = UpperTriangularP.ColumnCount;
        ConstraintCount = ConstraintMatrix.RowCount;
    }

    /// <summary>
    /// Null checks run in parameter order before any shape check, so the first null argument is the
    /// one reported.
    /// </summary>
    private static void ValidateDimensions(
        SparseCscMatrix upperTriangularP,
        IReadOnlyList<double> q,
        SparseCscMatrix a,
        IReadOnlyList<double> lowerBounds,
        IReadOnlyList<double> upperBounds)
    {
        if (upperTriangularP is null)
        {
            throw new ArgumentNullException(nameof(upperTriangularP));
        }
        if (q is null)
        {
            throw new ArgumentNullException(nameof(q));
        }
        if (a is null)
        {
            throw new ArgumentNullException(nameof(a));
        }
        if (lowerBounds is null)
        {
            throw new ArgumentNullException(nameof(lowerBounds));
        }
        if (upperBounds is null)
        {
            throw new ArgumentNullException(nameof(upperBounds));
        }
        if (upperTriangularP.RowCount != upperTriangularP.ColumnCount)
        {
            throw new ArgumentOutOfRangeException(nameof(upperTriangularP), "The quadratic Hessian must be square.");
        }
        if (q.Count != upperTriangularP.ColumnCount)
        {
            throw new ArgumentOutOfRangeException(nameof(q), "The linear cost length must match the variable count.");
        }
        if (a.ColumnCount != upperTriangularP.ColumnCount)
        {
            throw new ArgumentOutOfRangeException(nameof(a), "Constraint columns must match the variable count.");
        }
        // Both bound lists are compared with A's row count. A mismatch in either list is reported
        // under the lowerBounds parameter name.
        if (lowerBounds.Count != a.RowCount || upperBounds.Count != a.RowCount)
        {
            throw new ArgumentOutOfRangeException(nameof(lowerBounds), "Constraint bounds must match the constraint count.");
        }
    }

    /// <summary>
    /// Walks each column's CSC range and rejects any stored row index greater than the column,
    /// which is a below-diagonal entry. Diagonal entries are allowed: in column 1, rows 0 and 1
    /// pass, while row 2 throws.
    /// </summary>
    private static LongitudinalPreparationStatus ValidateUpperTriangle(
        SparseCscMatrix matrix,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        QuadraticProgramConstructionStatistics statistics,
        long phaseStart,
        out long phaseEnd,
        out string failureReason)
    {
        phaseEnd = phaseStart;
        failureReason = string.Empty;
        var visitCount = 0;
        // A check at visit 0 stops the run before the loop when the token is already cancelled or
        // the deadline has already passed.
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out var phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        for (var column = 0; column < matrix.ColumnCount; column++)
        {
            for (var index = matrix.ColumnPointers[column]; index < matrix.ColumnPointers[column + 1]; index++)
            {
                visitCount++;
                if (matrix.RowIndices[index] > column)
                {
                    throw new ArgumentOutOfRangeException(nameof(matrix), "The quadratic Hessian must store only its upper triangle.");
                }
                // phaseEnd is only refreshed at these batch checks, so mid-loop it reflects the
                // last check rather than the current time.
                if (visitCount % DeadlineCheckBatchSize == 0 &&
                    !TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
                {
                    return phaseStatus;
                }
            }
        }
        // The counter is stored only when the full traversal finishes; a truncated traversal
        // leaves it at zero.
        statistics.UpperTriangleVisits = visitCount;
        // The closing check supplies the phaseEnd that becomes the next step's start. It can still
        // report a timeout after the whole matrix was scanned.
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        return LongitudinalPreparationStatus.Success;
    }

    /// <summary>
    /// Throws for any value NumericGuard.IsFinite rejects and reports it under the caller-supplied
    /// parameter name.
    /// </summary>
    private static LongitudinalPreparationStatus ValidateFinite(
        IReadOnlyList<double> values,
        string parameterName,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        QuadraticProgramConstructionStatistics statistics,
        long phaseStart,
        out long phaseEnd,
        out string failureReason)
    {
        phaseEnd = phaseStart;
        failureReason = string.Empty;
        var visitCount = 0;
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out var phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        for (var index = 0; index < values.Count; index++)
        {
            visitCount++;
            if (!NumericGuard.IsFinite(values[index]))
            {
                throw new ArgumentOutOfRangeException(parameterName, "Values must be finite.");
            }
            if (visitCount % DeadlineCheckBatchSize == 0 &&
                !TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
            {
                return phaseStatus;
            }
        }
        // Plain assignment rather than +=, so this counter reflects only the most recent vector
        // validated.
        statistics.FiniteVectorVisits = visitCount;
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        return LongitudinalPreparationStatus.Success;
    }

    /// <summary>
    /// Pairs bounds by index; ValidateDimensions has already made both lists the same length.
    /// </summary>
    private static LongitudinalPreparationStatus ValidateBounds(
        IReadOnlyList<double> lowerBounds,
        IReadOnlyList<double> upperBounds,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        QuadraticProgramConstructionStatistics statistics,
        long phaseStart,
        out long phaseEnd,
        out string failureReason)
    {
        phaseEnd = phaseStart;
        failureReason = string.Empty;
        var visitCount = 0;
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out var phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        for (var index = 0; index < lowerBounds.Count; index++)
        {
            visitCount++;
            var lower = lowerBounds[index];
            var upper = upperBounds[index];
            // A pair fails if either value is non-finite, lower is below -1e30, upper is above
            // 1e30, or lower exceeds upper. Equal bounds pass and form an equality row: 0 and 0
            // passes, 2 and 1 throws. Because lower must not exceed upper, both values end up
            // inside the range.
            if (!NumericGuard.IsFinite(lower) ||
                !NumericGuard.IsFinite(upper) ||
                lower < -MaximumFiniteBound ||
                upper > MaximumFiniteBound ||
                lower > upper)
            {
                throw new ArgumentOutOfRangeException(nameof(lowerBounds), "Constraint bounds must be finite, within the supported range, and ordered.");
            }
            if (visitCount % DeadlineCheckBatchSize == 0 &&
                !TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
            {
                return phaseStatus;
            }
        }
        statistics.BoundPairVisits = visitCount;
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-contract-validation", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        return LongitudinalPreparationStatus.Success;
    }

    /// <summary>
    /// Copies values, row indices and column pointers into fresh lists presized from the source
    /// counts. One visit counter runs across all three arrays, so batch checks cross array
    /// boundaries: with 200 values, the check at visit 256 falls inside the row indices.
    /// </summary>
    private static LongitudinalPreparationStatus CopyMatrix(
        SparseCscMatrix source,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        QuadraticProgramConstructionStatistics statistics,
        long phaseStart,
        out SparseCscMatrix copy,
        out long phaseEnd,
        out string failureReason)
    {
        copy = null;
        phaseEnd = phaseStart;
        failureReason = string.Empty;
        var values = new List<double>(source.Values.Count);
        var rowIndices = new List<int>(source.RowIndices.Count);
        var columnPointers = new List<int>(source.ColumnPointers.Count);
        var visitCount = 0;
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-matrix-copy", phaseStart, visitCount, out phaseEnd, out var phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        foreach (var value in source.Values)
        {
            values.Add(value);
            visitCount++;
            if (visitCount % DeadlineCheckBatchSize == 0 &&
                !TryCheckPhase(deadline, cancellationToken, statistics, "qp-matrix-copy", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
            {
                return phaseStatus;
            }
        }
        foreach (var index in source.RowIndices)
        {
            rowIndices.Add(index);
            visitCount++;
            if (visitCount % DeadlineCheckBatchSize == 0 &&
                !TryCheckPhase(deadline, cancellationToken, statistics, "qp-matrix-copy", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
            {
                return phaseStatus;
            }
        }
        foreach (var pointer in source.ColumnPointers)
        {
            columnPointers.Add(pointer);
            visitCount++;
            if (visitCount % DeadlineCheckBatchSize == 0 &&
                !TryCheckPhase(deadline, cancellationToken, statistics, "qp-matrix-copy", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
            {
                return phaseStatus;
            }
        }
        // Counters are added only after all three arrays are copied, so a truncated copy
        // contributes nothing.
        statistics.MatrixScalarElementsCopied += source.Values.Count;
        statistics.MatrixIndexElementsCopied += source.RowIndices.Count;
        statistics.MatrixPointerElementsCopied += source.ColumnPointers.Count;
        // The owned constructor skips CSC validation. The source is already a SparseCscMatrix, and
        // the copy repeats its counts and order exactly.
        copy = new SparseCscMatrix(
            source.RowCount,
            source.ColumnCount,
            new ReadOnlyCollection<double>(values),
            new ReadOnlyCollection<int>(rowIndices),
            new ReadOnlyCollection<int>(columnPointers),
            owned: true);
        // The closing check's timestamp ends this matrix's copy and starts the next step.
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-matrix-copy", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        return LongitudinalPreparationStatus.Success;
    }

    /// <summary>
    /// Copies any read-only list into a new list wrapped in ReadOnlyCollection, polling every 256
    /// elements. The element counter is added only after a full copy.
    /// </summary>
    private static LongitudinalPreparationStatus CopyVector(
        IReadOnlyList<double> source,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        QuadraticProgramConstructionStatistics statistics,
        long phaseStart,
        out IReadOnlyList<double> copy,
        out long phaseEnd,
        out string failureReason)
    {
        copy = null;
        phaseEnd = phaseStart;
        failureReason = string.Empty;
        var values = new List<double>(source.Count);
        var visitCount = 0;
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-vector-copy", phaseStart, visitCount, out phaseEnd, out var phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        foreach (var value in source)
        {
            values.Add(value);
            visitCount++;
            if (visitCount % DeadlineCheckBatchSize == 0 &&
                !TryCheckPhase(deadline, cancellationToken, statistics, "qp-vector-copy", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
            {
                return phaseStatus;
            }
        }
        statistics.VectorElementsCopied += source.Count;
        copy = new ReadOnlyCollection<double>(values);
        if (!TryCheckPhase(deadline, cancellationToken, statistics, "qp-vector-copy", phaseStart, visitCount, out phaseEnd, out phaseStatus, out failureReason))
        {
            return phaseStatus;
        }
        return LongitudinalPreparationStatus.Success;
    }

    /// <summary>
    /// Reads one timestamp and tests cancellation before the deadline, so when both hold the run
    /// reports Cancelled. On success the timestamp is still returned, and callers use it as their
    /// phase end.
    /// </summary>
    private static bool TryCheckPhase(
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        QuadraticProgramConstructionStatistics statistics,
        string phaseName,
        long phaseStart,
        int visitCount,
        out long checkTimestamp,
        out LongitudinalPreparationStatus status,
        out string failureReason)
    {
        checkTimestamp = deadline?.Now() ?? Stopwatch.GetTimestamp();
        if (cancellationToken.IsCancellationRequested)
        {
            RecordTerminalPhase(statistics, deadline, phaseName, phaseStart, checkTimestamp, "cancelled", visitCount);
            status = LongitudinalPreparationStatus.Cancelled;
            failureReason = "QuadraticProgram construction was cancelled.";
            return false;
        }
        // The deadline counts as reached when the timestamp equals DeadlineTimestamp, not only
        // when it exceeds it. A null deadline imposes no time limit, so only cancellation can stop
        // the run.
        if (deadline is not null && checkTimestamp >= deadline.DeadlineTimestamp)
        {
            RecordTerminalPhase(statistics, deadline, phaseName, phaseStart, checkTimestamp, "truncated", visitCount);
            status = LongitudinalPreparationStatus.SolverTimedOut;
            failureReason = "The shared longitudinal component deadline expired during QP materialization.";
            return false;
        }
        status = LongitudinalPreparationStatus.Success;
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Does nothing without a deadline, so unmeasured runs record no phases. Otherwise it converts
    /// both timestamps to component-relative offsets and derives elapsed time from the tick
    /// frequency.
    /// </summary>
    private static void RecordTerminalPhase(
        QuadraticProgramConstructionStatistics statistics,
        LongitudinalComponentDeadline deadline,
        string name,
        long startTimestamp,
        long endTimestamp,
        string outcome,
        int visitCount)
    {
        if (deadline is null)
        {
            return;
        }

        var start = deadline.ToComponentOffset(startTimestamp);
        var end = deadline.ToComponentOffset(endTimestamp);
        // Elapsed is the tick difference divided by ticks per second: 2,500,000 ticks at
        // 10,000,000 per second gives 0.25 s. A negative result is clamped to zero.
        var elapsed = TimeSpan.FromSeconds((endTimestamp - startTimestamp) / (double)deadline.TimestampFrequency);
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        // RecordPhase recomputes the end offset from start plus elapsed, so the end converted
        // above is replaced there.
        statistics.RecordPhase(name, start, elapsed, end, outcome, "exclusive", visitCount);
    }

    /// <summary>
    /// Records with outcome completed, which RecordPhase does not treat as terminal, so later
    /// phases can still follow.
    /// </summary>
    private static void RecordCompletedPhase(
        QuadraticProgramConstructionStatistics statistics,
        LongitudinalComponentDeadline deadline,
        string name,
        long startTimestamp,
        long endTimestamp,
        int visitCount)
    {
        RecordTerminalPhase(statistics, deadline, name, startTimestamp, endTimestamp, "completed", visitCount);
    }
}

/// <summary>
/// Mutable accumulator for one construction run, holding visit and copy counters and an ordered
/// list of phase observations. Each known phase name also keeps its latest observation in a named
/// property.
/// </summary>
internal sealed class QuadraticProgramConstructionStatistics
{
    /// <summary>
    /// RecordPhase throws InvalidOperationException once 64 phases are stored.
    /// </summary>
    private const int MaximumPhaseCount = 64;
    /// <summary>
    /// List order is recording order, and each observation's index is its position in this list.
    /// </summary>
    private readonly List<LongitudinalComponentPhaseObservation> _phases = [];

    /// <summary>
    /// Holds the name of the phase that ended with a non-completed outcome, or stays empty when
    /// every phase completed.
    /// </summary>
    internal string TruncatedSubphase { get; set; } = string.Empty;

    internal LongitudinalComponentPhaseObservation ContractValidation { get; private set; }

    internal LongitudinalComponentPhaseObservation MatrixCopy { get; private set; }

    internal LongitudinalComponentPhaseObservation VectorCopy { get; private set; }

    internal int UpperTriangleVisits { get; set; }

    internal int FiniteVectorVisits { get; set; }

    internal int BoundPairVisits { get; set; }

    internal int MatrixScalarElementsCopied { get; set; }

    internal int MatrixIndexElementsCopied { get; set; }

    internal int MatrixPointerElementsCopied { get; set; }

    internal int VectorElementsCopied { get; set; }

    /// <summary>
    /// AsReadOnly wraps the live list, so phases recorded after this property is read still appear
    /// through the wrapper.
    /// </summary>
    internal IReadOnlyList<LongitudinalComponentPhaseObservation> Phases => _phases.AsReadOnly();

    internal void RecordPhase(
        string name,
        TimeSpan componentStartOffset,
        TimeSpan elapsed,
        TimeSpan componentEndOffset,
        string outcome,
        string scope,
        int visitCount)
    {
        // The capacity check runs before the terminal check, so a full list reports capacity even
        // when a terminal phase exists.
        if (_phases.Count >= MaximumPhaseCount)
        {
            throw new InvalidOperationException("QP construction phase capacity has been exceeded.");
        }
        // Once a cancelled or truncated phase is stored, any further recording throws.
        // TryCreateCore returns immediately after a failed check, so it never records a second
        // terminal phase.
        if (TryGetTerminal(_phases, out _))
        {
            throw new InvalidOperationException("A terminal QP construction phase has already been recorded.");
        }
        // The supplied end is ignored: a start of 1.0 s with 0.25 s elapsed always yields an end
        // of 1.25 s.
        componentEndOffset = componentStartOffset + elapsed;
        // The sequence index is the list count before adding, so the first phase gets index 0.
        var phase = new LongitudinalComponentPhaseObservation(
            name,
            _phases.Count,
            componentStartOffset,
            elapsed,
            componentEndOffset,
            outcome,
            scope,
            visitCount);
        _phases.Add(phase);
        // Names other than the three known phases are kept only in the list.
        if (name == "qp-contract-validation")
        {
            ContractValidation = phase;
        }
        else if (name == "qp-matrix-copy")
        {
            MatrixCopy = phase;
        }
        else if (name == "qp-vector-copy")
        {
            VectorCopy = phase;
        }
        // Any outcome other than completed, such as cancelled or truncated, marks this phase as
        // the truncated subphase.
        if (phase.Outcome != "completed")
        {
            TruncatedSubphase = name;
        }
    }

    /// <summary>
    /// Scans from the newest observation backward for one whose outcome is not completed. Because
    /// RecordPhase refuses entries after such a phase, at most one can exist.
    /// </summary>
    private static bool TryGetTerminal(
        IReadOnlyList<LongitudinalComponentPhaseObservation> phases,
        out LongitudinalComponentPhaseObservation terminal)
    {
        for (var index = phases.Count - 1; index >= 0; index--)
        {
            if (phases[index].Outcome != "completed")
            {
                terminal = phases[index];
                return true;
            }
        }
        terminal = null;
        return false;
    }
}
