/*
 * Builds a sparse convex quadratic program for lateral planning around one linearization candidate
 * that shares the input's stations. The objective comes from the injected objective builder, then
 * constraint rows are appended in a fixed order: offset bounds, derivative bounds, curvature
 * bounds, start equalities, exact dynamics and optional terminal equalities. Every helper shares
 * one row counter passed by reference and appends one lower and one upper bound per row, so bound
 * index and row index stay equal. Invalid configuration or geometry is reported through
 * failureReason, and when an initial geometric curvature is supplied the finished program is
 * reduced by start-state elimination.
 */
namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Converts lateral geometry, endpoints, dynamics, and curvature into a sparse convex QP.
/// </summary>
/// <remarks>
/// The builder owns all one-sided Frenet Jacobian denominator constraints, exact recurrence rows,
/// endpoint equalities, and linearized curvature records.
/// </remarks>
public sealed class LateralConstraintBuilder
{
    /// <summary>
    /// Shared tolerance for matching candidate stations to input stations and for accepting nearly
    /// touching offset intervals.
    /// </summary>
    private const double Epsilon = 1.0e-12;
    private readonly LateralObjectiveBuilder _objectiveBuilder;

    /// <summary>
    /// Stores the objective assembler used before the constraint rows are added.
    /// </summary>
    /// <param name="objectiveBuilder">Reusable weighted lateral objective assembler.</param>
    public LateralConstraintBuilder(LateralObjectiveBuilder objectiveBuilder)
    {
        _objectiveBuilder =
            objectiveBuilder ?? throw new ArgumentNullException(nameof(objectiveBuilder));
    }

    /// <summary>
    /// Builds static and linearized lateral constraints around one finite reference candidate.
    /// The evaluation layout lets nonlinear records be replaced without changing variable packing.
    /// </summary>
    /// <param name="input">Finite dense lateral problem.</param>
    /// <param name="linearization">Finite candidate on exactly the same stations.</param>
    /// <param name="problem">Convex sparse QP when the method returns true; otherwise null.</param>
    /// <param name="failureReason">Deterministic bound failure or invalid-input reason.</param>
    /// <returns>True when every finite row and the explicit objective were assembled.</returns>
    public bool TryBuild(
        LateralPlanningInput input,
        LateralCandidate linearization,
        out QuadraticProgram? problem,
        out string failureReason)
    {
        problem = null;
        failureReason = string.Empty;
        if (input is null || linearization is null)
        {
            failureReason = "Lateral input and linearization are required.";
            return false;
        }

        if (!TryValidateCandidateStations(input, linearization, out failureReason))
        {
            return false;
        }

        try
        {
            var layout = new LateralVariableLayout(input.ReferenceStations.Count);
            var quadratic = new SparseTripletBuilder(layout.VariableCount, layout.VariableCount, true);
            var linearObjective = new double[layout.VariableCount];
            // The objective is assembled first and is linearized around the candidate, so its
            // terms depend on the same state vector that the offset trust region is centred on.
            _objectiveBuilder.AddTerms(input, layout, linearization, quadratic, linearObjective);

            int terminalRows = input.TerminalType == LateralTerminalType.Free ? 0 : 2;
            // Rows per N stations: N offset, 2N slope and second derivative, N-1 third derivative,
            // 2 start, 3(N-1) dynamics, which gives 7N-2, so the formula assumes the curvature
            // builder adds exactly N rows. For N = 3 this is 3 + 6 + 2 + 3 + 2 + 6 = 22 = 8*3-2,
            // plus 2 when the terminal type is not Free.
            int expectedRows = 8 * layout.StationCount - 2 + terminalRows;
            var constraints = new SparseTripletBuilder(expectedRows, layout.VariableCount);
            var lower = new List<double>();
            var upper = new List<double>();
            int row = 0;
            // Only the offset bounds report an empty intersection through a return value; the
            // later helpers signal bad input by throwing ArgumentException.
            if (!TryAddLateralBounds(input, layout, linearization, constraints, lower, upper, ref row,
                out failureReason))
            {
                return false;
            }
            AddDerivativeBounds(input, layout, constraints, lower, upper, ref row);
            AddCurvatureBounds(input, layout, linearization, constraints, lower, upper, ref row);
            AddStartConstraints(input, layout, constraints, lower, upper, ref row);
            AddExactDynamics(input.ReferenceStations, layout, constraints, lower, upper, ref row);
            if (input.TerminalType != LateralTerminalType.Free)
            {
                AddTerminalConstraints(layout, constraints, lower, upper, ref row);
            }

            // InvalidOperationException is not an ArgumentException, so an accounting mismatch
            // escapes the catch below rather than becoming a failure reason.
            if (row != expectedRows)
            {
                throw new InvalidOperationException("Lateral constraint row accounting is inconsistent.");
            }

            problem = new QuadraticProgram(
                quadratic.Build(),
                linearObjective,
                constraints.Build(),
                lower,
                upper);
            // Elimination runs only after the full program is built, so the row accounting above
            // always describes the unreduced layout.
            if (input.InitialGeometricCurvaturePerMeter.HasValue)
            {
                problem = new LateralStartStateElimination(input).Reduce(problem);
            }
            return true;
        }
        catch (ArgumentException exception)
        {
            // ArgumentOutOfRangeException from the Require helpers derives from ArgumentException,
            // so a bad configuration value also ends here and its message becomes the failure
            // reason.
            failureReason = exception.Message;
            return false;
        }
    }

    private static bool TryValidateCandidateStations(
        LateralPlanningInput input,
        LateralCandidate candidate,
        out string failureReason)
    {
        failureReason = string.Empty;
        if (candidate.ReferenceStations.Count != input.ReferenceStations.Count)
        {
            failureReason = "Linearization station count does not match the lateral input.";
            return false;
        }

        for (int index = 0; index < input.ReferenceStations.Count; index++)
        {
            // Stations may differ by up to Epsilon, which absorbs rounding when the candidate was
            // integrated from a copy of the input stations.
            if (Math.Abs(candidate.ReferenceStations[index] - input.ReferenceStations[index]) > Epsilon)
            {
                failureReason = "Linearization stations do not match the lateral input.";
                return false;
            }
        }

        return true;
    }

    private static bool TryAddLateralBounds(
        LateralPlanningInput input,
        LateralVariableLayout layout,
        LateralCandidate linearization,
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row,
        out string failureReason)
    {
        failureReason = string.Empty;
        // Each configuration limit is validated when read; a non-positive trust region or
        // denominator floor throws and TryBuild turns it into a failure.
        double maximumOffset = RequireNonnegative(
            input.Configuration.Corridor.MaximumLateralOffsetMeters,
            "maximum lateral offset");
        double trustRegion = RequirePositive(
            input.Configuration.Lateral.MaximumLateralStepPerIterationMeters,
            "lateral trust region");
        double minimumDenominator = RequirePositive(
            input.Configuration.Frenet.MinimumFrenetDenominator,
            "minimum Frenet denominator");
        for (int index = 0; index < layout.StationCount; index++)
        {
            LateralInterval interval = input.Corridor.Stations[index];
            // The offset bound intersects the corridor interval, the symmetric global limit and a
            // trust region around the candidate offset. Example: corridor [-1, 2], limit 1.5,
            // candidate L 0.2 and trust region 0.5 give [-0.3, 0.7].
            double lowerOffset = Math.Max(
                interval.MinimumL,
                Math.Max(-maximumOffset, linearization.L[index] - trustRegion));
            double upperOffset = Math.Min(
                interval.MaximumL,
                Math.Min(maximumOffset, linearization.L[index] + trustRegion));
            // The Frenet denominator 1 - L * kappa must stay at or above the configured minimum.
            FrenetReferencePoint referencePoint = ReferencePathInterpolator.Interpolate(
                input.ReferenceSegment,
                input.ReferenceStations[index]);
            double kappa = referencePoint.GeometricCurvature;
            // With positive curvature, 1 - L*kappa >= m becomes L <= (1 - m)/kappa; with kappa 0.5
            // and m 0.1 that is L <= 1.8. Negative curvature flips the inequality when dividing,
            // so it tightens the lower bound instead, for example L >= -1.8 at kappa -0.5. Zero
            // curvature adds no limit.
            if (kappa > 0.0)
            {
                upperOffset = Math.Min(upperOffset, (1.0 - minimumDenominator) / kappa);
            }
            else if (kappa < 0.0)
            {
                lowerOffset = Math.Max(lowerOffset, (1.0 - minimumDenominator) / kappa);
            }

            // The failure message names the first station whose intersection is empty, so the same
            // input always reports the same station.
            if (!IsFinite(lowerOffset) || !IsFinite(upperOffset) || lowerOffset > upperOffset + Epsilon)
            {
                failureReason =
                    "The lateral corridor, offset, trust-region, and Frenet denominator bounds do not intersect at station "
                    + index + ".";
                return false;
            }
            AddSingleVariableRow(
                constraints,
                lower,
                upper,
                ref row,
                layout.L(index),
                lowerOffset,
                upperOffset);
        }

        return true;
    }

    private static void AddDerivativeBounds(
        LateralPlanningInput input,
        LateralVariableLayout layout,
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row)
    {
        double slope = RequirePositive(input.Configuration.Lateral.MaximumLateralSlope, "maximum lateral slope");
        double second = RequirePositive(
            input.Configuration.Lateral.MaximumLateralSecondDerivativePerMeter,
            "maximum lateral second derivative");
        double third = RequirePositive(
            input.Configuration.Lateral.MaximumLateralThirdDerivativePerSquareMeter,
            "maximum lateral third derivative");
        for (int index = 0; index < layout.StationCount; index++)
        {
            // Fixed stations of the trusted path pin slope and second derivative to zero.
            bool fixedElbow = input.TrustedPath?.IsFixed(input.ReferenceStations[index]) ?? false;
            // When no trusted path is set, no station is fixed and the configured slope and
            // second-derivative limits apply everywhere.
            double lateralSlopeBound = fixedElbow ? 0.0 : slope;
            double secondDerivativeBound = fixedElbow ? 0.0 : second;
            AddSingleVariableRow(
                constraints,
                lower,
                upper,
                ref row,
                layout.DL(index),
                -lateralSlopeBound,
                lateralSlopeBound);
            AddSingleVariableRow(
                constraints,
                lower,
                upper,
                ref row,
                layout.DDL(index),
                -secondDerivativeBound,
                secondDerivativeBound);
        }

        // Third derivatives are piecewise constant per segment, so there are N-1 of these rows
        // rather than N.
        for (int segment = 0; segment < layout.StationCount - 1; segment++)
        {
            AddSingleVariableRow(
                constraints,
                lower,
                upper,
                ref row,
                layout.DDDL(segment),
                -third,
                third);
        }
    }

    private static void AddCurvatureBounds(
        LateralPlanningInput input,
        LateralVariableLayout layout,
        LateralCandidate linearization,
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row)
    {
        double maximum = LateralCurvatureLinearization.GetMaximumVehicleCurvature(input.Vehicle);
        IReadOnlyList<LateralCurvatureLinearization> rows = LateralCurvatureLinearization.Create(
            input,
            layout,
            linearization);
        for (int index = 0; index < rows.Count; index++)
        {
            LateralCurvatureLinearization bound = rows[index];
            // Each record models curvature as Constant plus Gradient times the variables, so the
            // bound |curvature| <= maximum becomes a row range shifted by Constant. Example:
            // maximum 0.2 and Constant 0.05 give [-0.25, 0.15].
            AddRow(
                constraints,
                lower,
                upper,
                ref row,
                -maximum - bound.Constant,
                maximum - bound.Constant,
                bound.VariableIndices,
                bound.Gradient);
        }
    }

    private static void AddStartConstraints(
        LateralPlanningInput input,
        LateralVariableLayout layout,
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row)
    {
        // Uses the Frenet relation dl = (1 - kappa*l) * tan(headingError), the inverse of the
        // atan2 used in reconstruction. Example: kappa 0.1, l 1 and heading error pi/4 give 0.9 *
        // 1 = 0.9.
        double startSlope = (1.0 - input.StartProjection.ReferencePoint.GeometricCurvature * input.StartProjection.LateralOffset)
            * Math.Tan(input.StartProjection.HeadingError);
        if (!IsFinite(startSlope))
        {
            // Thrown as ArgumentException so that TryBuild reports it as a failure instead of
            // propagating it.
            throw new ArgumentException("The start lateral slope is non-finite.", nameof(input));
        }

        // The start offset and slope are equality rows whose lower and upper bounds coincide,
        // pinning the first station to the measured pose.
        AddSingleVariableRow(
            constraints,
            lower,
            upper,
            ref row,
            layout.L(0),
            input.StartProjection.LateralOffset,
            input.StartProjection.LateralOffset);
        AddSingleVariableRow(constraints, lower, upper, ref row, layout.DL(0), startSlope, startSlope);
    }

    private static void AddExactDynamics(
        IReadOnlyList<double> stations,
        LateralVariableLayout layout,
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row)
    {
        for (int index = 0; index < layout.StationCount - 1; index++)
        {
            // h is positive because stations are strictly increasing, and these rows encode the
            // same recurrence as the candidate's integration, moved to one side with zero bounds.
            double h = stations[index + 1] - stations[index];
            AddRow(
                constraints,
                lower,
                upper,
                ref row,
                0.0,
                0.0,
                new[] { layout.DDL(index), layout.DDL(index + 1), layout.DDDL(index) },
                new[] { -1.0, 1.0, -h });
            // Example with h = 0.5: this row reads -dl[i] + dl[i+1] - 0.5*ddl[i] - 0.125*dddl[i] =
            // 0.
            AddRow(
                constraints,
                lower,
                upper,
                ref row,
                0.0,
                0.0,
                new[] { layout.DL(index), layout.DL(index + 1), layout.DDL(index), layout.DDDL(index) },
                new[] { -1.0, 1.0, -h, -0.5 * h * h });
            // The offset row completes the cubic Taylor step; its last coefficient is -h^3/6,
            // about -0.0208 for h = 0.5.
            AddRow(
                constraints,
                lower,
                upper,
                ref row,
                0.0,
                0.0,
                new[]
                {
                    layout.L(index),
                    layout.L(index + 1),
                    layout.DL(index),
                    layout.DDL(index),
                    layout.DDDL(index)
                },
                new[] { -1.0, 1.0, -h, -0.5 * h * h, -h * h * h / 6.0 });
        }
    }

    private static void AddTerminalConstraints(
        LateralVariableLayout layout,
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row)
    {
        // Non-free terminals force both the final offset and the final slope to zero, which adds
        // the two rows counted in the expected total.
        AddSingleVariableRow(
            constraints,
            lower,
            upper,
            ref row,
            layout.L(layout.StationCount - 1),
            0.0,
            0.0);
        AddSingleVariableRow(
            constraints,
            lower,
            upper,
            ref row,
            layout.DL(layout.StationCount - 1),
            0.0,
            0.0);
    }

    private static void AddSingleVariableRow(
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row,
        int variable,
        double minimum,
        double maximum)
    {
        // A single-variable row is a coefficient-1 row, so box bounds live in the constraint
        // matrix rather than in separate variable bounds.
        AddRow(
            constraints,
            lower,
            upper,
            ref row,
            minimum,
            maximum,
            new[] { variable },
            new[] { 1.0 });
    }

    private static void AddRow(
        SparseTripletBuilder constraints,
        IList<double> lower,
        IList<double> upper,
        ref int row,
        double minimum,
        double maximum,
        IReadOnlyList<int> variables,
        IReadOnlyList<double> coefficients)
    {
        // Bounds that are non-finite or reversed throw ArgumentException; in TryBuild this becomes
        // a generic invalid-bounds failure.
        if (!IsFinite(minimum) || !IsFinite(maximum) || minimum > maximum || variables.Count != coefficients.Count)
        {
            throw new ArgumentException("Lateral constraint bounds are invalid.");
        }

        for (int index = 0; index < variables.Count; index++)
        {
            constraints.Add(row, variables[index], coefficients[index]);
        }

        // Appending lower, upper and the row increment together keeps the bound lists aligned with
        // the matrix rows for every helper.
        lower.Add(minimum);
        upper.Add(maximum);
        row++;
    }

    /// <summary>
    /// The parameter name passed to the exception is the readable limit name, which is what
    /// TryBuild surfaces through the exception message.
    /// </summary>
    private static double RequirePositive(double value, string name)
    {
        if (!IsFinite(value) || value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(name);
        }

        return value;
    }

    private static double RequireNonnegative(double value, string name)
    {
        // Zero is allowed here, so a zero global offset limit pins every station's offset to zero
        // without failing validation.
        if (!IsFinite(value) || value < 0.0)
        {
            throw new ArgumentOutOfRangeException(name);
        }

        return value;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
