/*
 * Converts a full lateral quadratic program into a smaller one in which the start state at station
 * 0 (offset, first and second derivative) is fixed and removed as a variable. The constructor
 * derives that state from the start projection and the given initial curvature, rejects states
 * that are not finite or admissible, and builds an index map in which the three pinned slots are
 * -1. Reduce moves the pinned values' cost and constraint terms into the linear cost and the
 * bounds. ReduceCandidate maps a full candidate into reduced coordinates, and Expand puts the
 * pinned values back into a solver result.
 */
namespace ParkingRobot.Planning.EMPlanner;

internal sealed class LateralStartStateElimination
{
    private readonly LateralVariableLayout _layout;
    /// <summary>
    /// Indexed by full-layout position: the slot in the reduced vector, or -1 for L(0), DL(0) and
    /// DDL(0). Every read of _fixedValues goes through this check.
    /// </summary>
    private readonly int[] _reducedIndex;
    /// <summary>
    /// Full-layout length, but only the three pinned slots are written; the free slots stay zero.
    /// </summary>
    private readonly double[] _fixedValues;
    private readonly int _variableCount;

    internal LateralStartStateElimination(LateralPlanningInput input)
    {
        if (input is null || input.InitialGeometricCurvaturePerMeter is null)
        {
            throw new ArgumentException("An explicit initial geometric curvature is required.", nameof(input));
        }

        _layout = new LateralVariableLayout(input.ReferenceStations.Count);
        // The reduced problem has exactly three fewer variables than the full layout.
        _variableCount = _layout.VariableCount - 3;
        InitialL = input.StartProjection.LateralOffset;
        // Frenet relation l' = (1 - κl)·tan(heading error). Here κ comes from the projection's
        // reference point, while the later terms use the curvature interpolated at station 0.
        // Example: l = 0.2, κ = 0.5, error = 0.1 rad gives 0.9·0.1003 ≈ 0.0903.
        var oneMinusK = 1 - input.StartProjection.ReferencePoint.GeometricCurvature * InitialL;
        InitialDL = oneMinusK * Math.Tan(input.StartProjection.HeadingError);
        var geometry = ReferencePathInterpolator.Interpolate(input.ReferenceSegment, input.ReferenceStations[0]);
        var oneMinusKappaL = 1 - geometry.GeometricCurvature * InitialL;
        var discriminant = (1 - geometry.GeometricCurvature * InitialL)
            * (1 - geometry.GeometricCurvature * InitialL) + InitialDL * InitialDL;
        // For reverse travel the sign of the curvature-derivative term in l'' is flipped.
        var direction = input.ReferenceSegment.Direction == CoarsePath.TravelDirection.Forward ? 1.0 : -1.0;
        // Solves the curvature relation for l'', using D = (1 - κl)² + l'². The target curvature
        // is scaled by D^1.5, then the reference-curvature, curvature-derivative and 2κl'² terms
        // are subtracted, and the result is divided by 1 - κl.
        InitialDDL = (input.InitialGeometricCurvaturePerMeter.Value * discriminant * Math.Sqrt(discriminant)
            - (1 - geometry.GeometricCurvature * InitialL)
            * (1 - geometry.GeometricCurvature * InitialL)
            * geometry.GeometricCurvature
            - direction * geometry.VehicleCurvatureDerivative * InitialL * InitialDL
            - 2 * geometry.GeometricCurvature * InitialDL * InitialDL)
            / oneMinusKappaL;
        // 1 - κl must be finite, positive and no smaller than the configured Frenet minimum, and
        // both derivatives must be finite. Otherwise construction fails.
        if (!Finite(oneMinusKappaL) || oneMinusKappaL < input.Configuration.Frenet.MinimumFrenetDenominator
            || oneMinusKappaL <= 0 || !Finite(InitialDL) || !Finite(InitialDDL))
        {
            throw new ArgumentException(
                "The initial curvature cannot be represented by a finite admissible Frenet state.",
                nameof(input));
        }

        _reducedIndex = new int[_layout.VariableCount];
        _fixedValues = new double[_layout.VariableCount];
        _fixedValues[_layout.L(0)] = InitialL;
        _fixedValues[_layout.DL(0)] = InitialDL;
        _fixedValues[_layout.DDL(0)] = InitialDDL;
        var next = 0;
        // Example with 3 stations (11 variables): full 0, 3 and 6 map to -1; 1→0, 2→1, 4→2, 5→3,
        // 7→4, and 8–10→5–7.
        for (var index = 0; index < _reducedIndex.Length; index++)
        {
            _reducedIndex[index] = index == _layout.L(0)
                || index == _layout.DL(0)
                || index == _layout.DDL(0)
                    ? -1
                    : next++;
        }
    }

    internal double InitialL { get; }
    internal double InitialDL { get; }
    internal double InitialDDL { get; }

    /// <summary>
    /// Expects the full QP in the same layout as the constructor input. The cost is taken as ½xᵀPx
    /// + qᵀx with only P's upper triangle stored.
    /// </summary>
    internal QuadraticProgram Reduce(QuadraticProgram full)
    {
        if (full.VariableCount != _layout.VariableCount)
        {
            throw new ArgumentException("The QP does not match the lateral variable layout.", nameof(full));
        }

        var pBuilder = new SparseTripletBuilder(_variableCount, _variableCount, upperTriangleOnly: true);
        var q = new double[_variableCount];
        for (var index = 0; index < _reducedIndex.Length; index++)
        {
            if (_reducedIndex[index] >= 0) q[_reducedIndex[index]] = full.LinearCost[index];
        }

        var p = full.UpperTriangularP;
        for (var column = 0; column < p.ColumnCount; column++)
        {
            for (var cursor = p.ColumnPointers[column]; cursor < p.ColumnPointers[column + 1]; cursor++)
            {
                var row = p.RowIndices[cursor];
                var reducedRow = _reducedIndex[row];
                var reducedColumn = _reducedIndex[column];
                var value = p.Values[cursor];
                if (reducedRow >= 0 && reducedColumn >= 0)
                {
                    pBuilder.Add(reducedRow, reducedColumn, value);
                }
                else if (reducedRow >= 0)
                {
                    // A stored off-diagonal entry stands for both symmetric halves, so its cross
                    // term P·xf·xr has gradient P·xf with respect to the free variable. Adding it
                    // once is enough. Entries between two pinned slots only add a constant and are
                    // dropped.
                    q[reducedRow] += value * _fixedValues[column];
                }
                else if (reducedColumn >= 0)
                {
                    q[reducedColumn] += value * _fixedValues[row];
                }
            }
        }

        var aBuilder = new SparseTripletBuilder(full.ConstraintCount, _variableCount);
        var fixedContribution = new double[full.ConstraintCount];
        var hasReducedEntry = new bool[full.ConstraintCount];
        var A = full.ConstraintMatrix;
        for (var column = 0; column < A.ColumnCount; column++)
        {
            for (var cursor = A.ColumnPointers[column]; cursor < A.ColumnPointers[column + 1]; cursor++)
            {
                var row = A.RowIndices[cursor];
                var value = A.Values[cursor];
                if (_reducedIndex[column] < 0)
                {
                    // Pinned columns are moved into the row's bounds as a constant offset.
                    fixedContribution[row] += value * _fixedValues[column];
                }
                else
                {
                    aBuilder.Add(row, _reducedIndex[column], value);
                    // Flags rows that still contain at least one nonzero free coefficient. The
                    // others reduce to the fixed check 0 ∈ [lower, upper].
                    hasReducedEntry[row] |= value != 0;
                }
            }
        }

        var lower = new double[full.ConstraintCount];
        var upper = new double[full.ConstraintCount];
        for (var row = 0; row < full.ConstraintCount; row++)
        {
            lower[row] = full.LowerBounds[row] - fixedContribution[row];
            upper[row] = full.UpperBounds[row] - fixedContribution[row];
            // Example: a row that constrains only L(0) to [-0.1, 0.1] with InitialL = 0.3 becomes
            // [-0.4, -0.2]. That excludes 0, so the start state contradicts the constraint and an
            // exception is thrown. Such rows are otherwise kept in the reduced QP as all-zero
            // rows.
            if (!hasReducedEntry[row] && (lower[row] > 0 || upper[row] < 0))
            {
                throw new ArgumentException(
                    $"The initial curvature state conflicts with lateral hard constraint row {row}.");
            }
        }

        return new QuadraticProgram(
            pBuilder.Build(),
            q,
            aBuilder.Build(),
            lower,
            upper);
    }

    internal double[] ReduceCandidate(LateralCandidate candidate)
    {
        // Lays out the candidate as in LateralVariableLayout, then copies only the free slots. The
        // candidate's station-0 values are dropped rather than checked against the pinned state.
        var full = new double[_layout.VariableCount];
        for (var index = 0; index < _layout.StationCount; index++)
        {
            full[_layout.L(index)] = candidate.L[index];
            full[_layout.DL(index)] = candidate.DL[index];
            full[_layout.DDL(index)] = candidate.DDL[index];
            // The third derivative has one value per interval, so the last station has none.
            if (index < _layout.StationCount - 1) full[_layout.DDDL(index)] = candidate.DDDL[index];
        }

        var reduced = new double[_variableCount];
        for (var index = 0; index < _reducedIndex.Length; index++)
        {
            if (_reducedIndex[index] >= 0) reduced[_reducedIndex[index]] = full[index];
        }

        return reduced;
    }

    internal IReadOnlyList<double> Expand(IReadOnlyList<double> reduced)
    {
        // A null or wrongly sized input returns an empty list instead of throwing.
        if (reduced is null || reduced.Count != _variableCount) return Array.Empty<double>();
        var full = new double[_layout.VariableCount];
        for (var index = 0; index < _reducedIndex.Length; index++)
        {
            full[index] = _reducedIndex[index] < 0 ? _fixedValues[index] : reduced[_reducedIndex[index]];
        }

        return full;
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
