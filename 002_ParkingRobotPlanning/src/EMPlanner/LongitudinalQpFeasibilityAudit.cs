/*
 * Audits a longitudinal speed-profile candidate against the rows of a quadratic program. The
 * candidate's knot values are scattered into a primal vector, the compressed-column constraint
 * matrix multiplies it into row activities, and each row's bound violation is labelled by its
 * position in a fixed row order that GetRowCategory walks. Evaluate builds a full report: the
 * overall worst row, plus the worst row of each category-and-unit family with its allowed
 * tolerance, limiter label and physical excess after any stopping linearization allowance.
 * TryAdmitAnchorEnvelopeBudget instead stops at the first row that exceeds a strict tolerance,
 * unless that row is a source envelope within a wider budget. Category labels are only meaningful
 * when the QP's rows follow the order GetRowCategory walks.
 */
namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// A row-wise residual in its source unit. Equality rows retain the same formula
/// as <see cref="LongitudinalQpAuditResult.MaximumResidual"/>: positive values are
/// violations, while inactive one-sided inequalities remain zero.
/// </summary>
internal sealed class LongitudinalQpConstraintResidual
{
    /// <summary>
    /// Short form: the allowed residual is set to the residual itself, the row scale to 1, the
    /// numerical gate to false and the limiter source to the category, then the 11-argument form
    /// fills in the physical fields.
    /// </summary>
    internal LongitudinalQpConstraintResidual(
        string category,
        string unit,
        double maximumResidual,
        int worstRow,
        double activity,
        double lowerBound,
        double upperBound)
        : this(category, unit, maximumResidual, worstRow, activity, lowerBound,
            upperBound, maximumResidual, 1.0, false, category)
    {
    }

    /// <summary>
    /// Delegates with a zero stopping linearization allowance, so the physical excess equals the
    /// raw residual and the physical verdict copies the numerical gate.
    /// </summary>
    internal LongitudinalQpConstraintResidual(
        string category,
        string unit,
        double maximumResidual,
        int worstRow,
        double activity,
        double lowerBound,
        double upperBound,
        double allowedResidual,
        double rowScale,
        bool passesNumericalGate,
        string limiterSource)
        : this(category, unit, maximumResidual, worstRow, activity, lowerBound,
            upperBound, allowedResidual, rowScale, passesNumericalGate, limiterSource,
            0.0, maximumResidual, passesNumericalGate)
    {
    }

    internal LongitudinalQpConstraintResidual(
        string category,
        string unit,
        double maximumResidual,
        int worstRow,
        double activity,
        double lowerBound,
        double upperBound,
        double allowedResidual,
        double rowScale,
        bool passesNumericalGate,
        string limiterSource,
        double stoppingLinearizationAllowanceMetersPerSecond,
        double physicalExcessMetersPerSecond,
        bool passesPhysical)
    {
        // Null strings become empty strings; numeric fields are stored exactly as given, with no
        // range checks.
        Category = category ?? string.Empty;
        Unit = unit ?? string.Empty;
        MaximumResidual = maximumResidual;
        WorstRow = worstRow;
        Activity = activity;
        LowerBound = lowerBound;
        UpperBound = upperBound;
        AllowedResidual = allowedResidual;
        RowScale = rowScale;
        PassesNumericalGate = passesNumericalGate;
        LimiterSource = limiterSource ?? string.Empty;
        StoppingLinearizationAllowanceMetersPerSecond = stoppingLinearizationAllowanceMetersPerSecond;
        PhysicalExcessMetersPerSecond = physicalExcessMetersPerSecond;
        PassesPhysical = passesPhysical;
    }

    internal string Category { get; }
    internal string Unit { get; }
    /// <summary>
    /// In Evaluate this is the largest residual seen in the family, and Activity, LowerBound and
    /// UpperBound are the values of WorstRow, the row that produced it.
    /// </summary>
    internal double MaximumResidual { get; }
    internal int WorstRow { get; }
    internal double Activity { get; }
    internal double LowerBound { get; }
    internal double UpperBound { get; }
    /// <summary>
    /// NaN when the row's tolerance could not be formed; a NaN allowance fails both the numerical
    /// and the physical gate.
    /// </summary>
    internal double AllowedResidual { get; }
    internal double RowScale { get; }
    internal bool PassesNumericalGate { get; }
    internal string LimiterSource { get; }
    internal double StoppingLinearizationAllowanceMetersPerSecond { get; }
    /// <summary>
    /// Residual minus the linearization allowance, floored at zero; it is positive infinity when
    /// the residual is not finite.
    /// </summary>
    internal double PhysicalExcessMetersPerSecond { get; }
    internal bool PassesPhysical { get; }
}

/// <summary>
/// Overall verdict from Evaluate, with the single worst row and one worst-row record per constraint
/// family.
/// </summary>
internal sealed class LongitudinalQpAuditResult
{
    internal LongitudinalQpAuditResult(
        bool isFeasible,
        double maximumResidual,
        int worstRow,
        string category,
        string unit,
        System.Collections.Generic.IReadOnlyList<LongitudinalQpConstraintResidual>
            constraintFamilies)
    {
        IsFeasible = isFeasible;
        MaximumResidual = maximumResidual;
        WorstRow = worstRow;
        Category = category;
        Unit = unit;
        // Copies the families into a new list before wrapping it read-only, so later edits to the
        // caller's list do not show through; null gives an empty list. Category and unit are kept
        // exactly as passed.
        ConstraintFamilies = new System.Collections.Generic.List<
            LongitudinalQpConstraintResidual>(
            constraintFamilies ?? System.Array.Empty<LongitudinalQpConstraintResidual>())
            .AsReadOnly();
    }

    internal bool IsFeasible { get; }
    internal double MaximumResidual { get; }
    internal int WorstRow { get; }
    internal string Category { get; }
    internal string Unit { get; }
    internal System.Collections.Generic.IReadOnlyList<LongitudinalQpConstraintResidual>
        ConstraintFamilies { get; }
}

/// <summary>
/// Audit for a selected QP candidate. Every row block is evaluated against its
/// bounds and grouped by constraint family.
/// </summary>
internal static class LongitudinalQpFeasibilityAudit
{
    /// <summary>
    /// Uses the uncertified row layout, with one speed envelope row per knot after the first, and
    /// the default configuration.
    /// </summary>
    internal static LongitudinalQpAuditResult Evaluate(
        QuadraticProgram problem,
        LongitudinalCandidate candidate,
        double tolerance,
        LongitudinalVariableLayout layout,
        int stabilizationStart)
    {
        return Evaluate(problem, candidate, tolerance, layout, stabilizationStart,
            false);
    }

    internal static LongitudinalQpAuditResult Evaluate(
        QuadraticProgram problem,
        LongitudinalCandidate candidate,
        double tolerance,
        LongitudinalVariableLayout layout,
        int stabilizationStart,
        bool hasCertifiedStoppingEnvelope)
    {
        // Tolerances other than the caller's come from EmPlannerConfiguration.CreateDefault.
        return Evaluate(problem, candidate, tolerance, layout, stabilizationStart,
            hasCertifiedStoppingEnvelope, EmPlannerConfiguration.CreateDefault());
    }

    internal static LongitudinalQpAuditResult Evaluate(
        QuadraticProgram problem,
        LongitudinalCandidate candidate,
        double tolerance,
        LongitudinalVariableLayout layout,
        int stabilizationStart,
        bool hasCertifiedStoppingEnvelope,
        EmPlannerConfiguration configuration)
    {
        if (problem == null) throw new System.ArgumentNullException(nameof(problem));
        if (candidate == null) throw new System.ArgumentNullException(nameof(candidate));
        if (layout == null) throw new System.ArgumentNullException(nameof(layout));
        // The tolerance lookups read both sub-configurations without null checks, so both are
        // required up front.
        if (configuration == null || configuration.LongitudinalSolver == null ||
            configuration.LongitudinalFeasibility == null)
        {
            throw new System.ArgumentException("The QP audit requires complete solver and longitudinal feasibility configuration.", nameof(configuration));
        }
        // S, U and A need one value per knot and J one per interval, so J is one shorter than the
        // others.
        if (problem.VariableCount != layout.VariableCount ||
            candidate.S.Count != layout.KnotCount ||
            candidate.U.Count != layout.KnotCount ||
            candidate.A.Count != layout.KnotCount ||
            candidate.J.Count != layout.KnotCount - 1)
        {
            throw new System.ArgumentException("The QP, candidate, and longitudinal layout must have matching dimensions.");
        }

        double[] x = ToPrimal(candidate, layout);
        double[] rows = new double[problem.ConstraintCount];
        // A non-finite tolerance marks the result infeasible, but the audit still runs so the
        // report stays complete.
        bool feasible = IsFinite(tolerance);
        var matrix = problem.ConstraintMatrix;
        // Compressed-column product: entries ColumnPointers[c] up to ColumnPointers[c+1] hold the
        // row index and coefficient of column c, and each one adds coefficient times x[c] to its
        // row. A non-finite x only clears the feasible flag, and its NaN or infinity flows on into
        // the row sums.
        for (int column = 0; column < matrix.ColumnCount; column++)
        {
            double value = x[column];
            feasible &= IsFinite(value);
            for (int entry = matrix.ColumnPointers[column];
                 entry < matrix.ColumnPointers[column + 1];
                 entry++)
            {
                rows[matrix.RowIndices[entry]] +=
                    matrix.Values[entry] * value;
            }
        }

        double maximum = 0.0;
        // With no rows the worst row stays -1 and the maximum stays 0.
        int worstRow = problem.ConstraintCount == 0 ? -1 : 0;
        bool numericalFeasibility = true;
        var families =
            new System.Collections.Generic.Dictionary<string,
                LongitudinalQpConstraintResidual>(
                System.StringComparer.Ordinal);
        for (int row = 0; row < problem.ConstraintCount; row++)
        {
            double residual;
            // A non-finite activity counts as an infinite residual, so it fails every gate below.
            if (!IsFinite(rows[row]))
            {
                feasible = false;
                residual = double.PositiveInfinity;
            }
            else
            {
                // Distance outside [lower, upper], zero inside. With lower 0 and upper 2, an
                // activity of 2.3 gives 0.3, and an activity of 1 gives 0.
                residual = System.Math.Max(0.0, System.Math.Max(
                    problem.LowerBounds[row] - rows[row],
                    rows[row] - problem.UpperBounds[row]));
            }
            // Row 0 always seeds the maximum. The strict comparison keeps the earliest row on
            // ties.
            if (row == 0 || residual > maximum)
            {
                maximum = residual;
                worstRow = row;
            }
            GetRowCategory(row, layout.KnotCount, stabilizationStart,
                out var category, out var unit, hasCertifiedStoppingEnvelope);
            // Scale from the finite activity and the finite bounds; NaN when the activity is not
            // finite.
            double rowScale = SolverStyleRowScale(rows[row],
                problem.LowerBounds[row], problem.UpperBounds[row]);
            double allowed = AllowedResidual(category, unit, rows[row],
                problem.LowerBounds[row], problem.UpperBounds[row], tolerance,
                configuration, rowScale, out var limiterSource);
            // A NaN allowance or an infinite residual fails here, whatever the other value is.
            bool passesNumericalGate = IsFinite(residual) && IsFinite(allowed) &&
                residual <= allowed;
            numericalFeasibility &= passesNumericalGate;

            // The NUL separator joins category and unit, so exact dynamics, exact start and exact
            // stop each split into one family per unit.
            string key = category + "\0" + unit;
            // A family is replaced only by a strictly larger residual, so ties keep the earlier
            // row. The physical fields are computed only for the row that is stored.
            if (!families.TryGetValue(key, out var current) ||
                residual > current.MaximumResidual)
            {
                // Only stopping envelope rows receive the configured linearization allowance;
                // every other family gets zero.
                double linearizationAllowance =
                    category == "stopping envelope"
                        ? configuration.LongitudinalFeasibility
                            .MaximumStoppingLinearizationErrorMetersPerSecond
                        : 0.0;
                // With an allowance of 0.05 m/s, a residual of 0.06 gives an excess of 0.01, while
                // a residual of 0.03 gives 0. The physical check then compares that excess with
                // the row's allowed residual.
                double physicalExcess = IsFinite(residual)
                    ? System.Math.Max(0.0, residual - linearizationAllowance)
                    : double.PositiveInfinity;
                bool passesPhysical = IsFinite(physicalExcess) &&
                    physicalExcess <= allowed;
                families[key] = new LongitudinalQpConstraintResidual(category, unit,
                    residual, row, rows[row], problem.LowerBounds[row],
                    problem.UpperBounds[row], allowed, rowScale, passesNumericalGate,
                    limiterSource, linearizationAllowance, physicalExcess,
                    passesPhysical);
            }
        }
        // Labels the overall worst row with the same layout walk that was used for the families.
        DescribeRow(worstRow, layout.KnotCount, stabilizationStart,
            hasCertifiedStoppingEnvelope, out string worstCategory,
            out string worstUnit);
        var ordered = new System.Collections.Generic.List<
            LongitudinalQpConstraintResidual>(families.Values);
        // Every row belongs to exactly one family, so the worst-row indices differ and sorting by
        // them gives a fixed order.
        ordered.Sort((left, right) => left.WorstRow.CompareTo(right.WorstRow));
        // Feasible needs a finite tolerance, finite primal values and activities, and every row
        // inside its numerical gate. The physical verdicts are reported but do not enter this
        // flag.
        return new LongitudinalQpAuditResult(feasible && numericalFeasibility, maximum, worstRow,
            worstCategory, worstUnit, ordered);
    }

    /// <summary>
    /// Uses the uncertified row layout, in which stopping envelope rows never occur.
    /// </summary>
    internal static bool TryAdmitAnchorEnvelopeBudget(
        QuadraticProgram problem,
        LongitudinalCandidate candidate,
        double strictTolerance,
        double envelopeAdmissionTolerance,
        LongitudinalVariableLayout layout,
        int stabilizationStart,
        out string admissionFailure)
    {
        return TryAdmitAnchorEnvelopeBudget(problem, candidate, strictTolerance,
            envelopeAdmissionTolerance, layout, stabilizationStart, false,
            out admissionFailure);
    }

    internal static bool TryAdmitAnchorEnvelopeBudget(
        QuadraticProgram problem,
        LongitudinalCandidate candidate,
        double strictTolerance,
        double envelopeAdmissionTolerance,
        LongitudinalVariableLayout layout,
        int stabilizationStart,
        bool hasCertifiedStoppingEnvelope,
        out string admissionFailure)
    {
        // The out value is set before any throw or return, so every exit leaves it assigned.
        admissionFailure = string.Empty;
        if (problem == null) throw new System.ArgumentNullException(nameof(problem));
        if (candidate == null) throw new System.ArgumentNullException(nameof(candidate));
        if (layout == null) throw new System.ArgumentNullException(nameof(layout));
        if (problem.VariableCount != layout.VariableCount ||
            candidate.S.Count != layout.KnotCount ||
            candidate.U.Count != layout.KnotCount ||
            candidate.A.Count != layout.KnotCount ||
            candidate.J.Count != layout.KnotCount - 1)
        {
            throw new System.ArgumentException("The QP, candidate, and longitudinal layout must have matching dimensions.");
        }
        // Requires 0 <= strict <= envelope budget, with both finite; otherwise admission fails
        // without evaluating any rows.
        if (!IsFinite(strictTolerance) || strictTolerance < 0.0 || !IsFinite(
                envelopeAdmissionTolerance) || envelopeAdmissionTolerance <
            strictTolerance)
        {
            admissionFailure = "Prevalidated strict anchor admission requires finite ordered tolerances.";
            return false;
        }

        // Same compressed-column product as Evaluate, but the first non-finite primal value ends
        // admission at once.
        double[] x = ToPrimal(candidate, layout);
        double[] rows = new double[problem.ConstraintCount];
        var matrix = problem.ConstraintMatrix;
        for (int column = 0; column < matrix.ColumnCount; column++)
        {
            double value = x[column];
            if (!IsFinite(value))
            {
                admissionFailure = "Prevalidated strict anchor owns a non-finite primal value.";
                return false;
            }
            for (int entry = matrix.ColumnPointers[column];
                 entry < matrix.ColumnPointers[column + 1];
                 entry++)
            {
                rows[matrix.RowIndices[entry]] +=
                    matrix.Values[entry] * value;
            }
        }

        for (int row = 0; row < problem.ConstraintCount; row++)
        {
            if (!IsFinite(rows[row]))
            {
                admissionFailure =
                    "Prevalidated strict anchor owns a non-finite row activity at row " +
                    row.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
                return false;
            }
            double residual = System.Math.Max(0.0, System.Math.Max(
                problem.LowerBounds[row] - rows[row],
                rows[row] - problem.UpperBounds[row]));
            // Rows within the strict tolerance pass whatever their category is.
            if (residual <= strictTolerance)
            {
                continue;
            }

            GetRowCategory(row, layout.KnotCount, stabilizationStart,
                out string category, out string unit, hasCertifiedStoppingEnvelope);
            // Only speed envelope rows, or stopping envelope rows when certified, may use the
            // wider budget; hard speed envelope rows never do. With a strict tolerance of 1e-6 and
            // a budget of 1e-3, a speed envelope residual of 5e-4 is admitted, while the same
            // residual on an acceleration row fails.
            bool sourceEnvelope = category == "speed envelope" ||
                (hasCertifiedStoppingEnvelope && category == "stopping envelope");
            if (!sourceEnvelope || residual > envelopeAdmissionTolerance)
            {
                // Semicolon-separated key=value text with round-trip "R" formatting in the
                // invariant culture; the unit is appended directly after the residual number.
                admissionFailure =
                    "Prevalidated strict anchor exceeds the trusted QP beyond its envelope budget;row=" +
                    row.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ";category=" + category +
                    ";residual=" + residual.ToString("R",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    unit +
                    ";strictTolerance=" + strictTolerance.ToString("R",
                        System.Globalization.CultureInfo.InvariantCulture) +
                    ";envelopeBudget=" + envelopeAdmissionTolerance.ToString("R",
                        System.Globalization.CultureInfo.InvariantCulture) + ".";
                return false;
            }
        }
        // Reached only when every row either met the strict tolerance or was an admitted envelope
        // row.
        return true;
    }

    /// <summary>
    /// Places each knot's S, U and A at the layout's indices for them, leaving any index the layout
    /// does not assign at zero.
    /// </summary>
    private static double[] ToPrimal(LongitudinalCandidate candidate,
        LongitudinalVariableLayout layout)
    {
        double[] values = new double[layout.VariableCount];
        for (int index = 0; index < layout.KnotCount; index++)
        {
            values[layout.S(index)] = candidate.S[index];
            values[layout.U(index)] = candidate.U[index];
            values[layout.A(index)] = candidate.A[index];
        }
        // Jerk lives on intervals, so there is one fewer value than there are knots.
        for (int index = 0; index < layout.KnotCount - 1; index++)
        {
            values[layout.J(index)] = candidate.J[index];
        }
        return values;
    }


    /// <summary>
    /// Thin wrapper that reorders the arguments for GetRowCategory.
    /// </summary>
    private static void DescribeRow(int targetRow, int knotCount, int stabilizationStart, bool hasCertifiedStoppingEnvelope, out string category, out string unit)
    {
        GetRowCategory(targetRow, knotCount, stabilizationStart, out category, out unit, hasCertifiedStoppingEnvelope);
    }

    /// <summary>
    /// Counts rows in a fixed order until the counter hits the target. Per knot it walks PathS
    /// trust, speed, the envelope rows for knots after the first, and acceleration; then jerk,
    /// release, nonnegative speed, progress, dynamics, start, stop. For 3 uncertified knots, knot 1
    /// takes rows 3 to 6 with its speed envelope at row 5, jerk takes rows 11 and 12, and exact
    /// start takes rows 26 to 28.
    /// </summary>
    internal static void GetRowCategory(int targetRow, int knotCount,
        int stabilizationStart, out string category, out string unit,
        bool hasCertifiedStoppingEnvelope = false)
    {
        int row = 0;
        for (int index = 0; index < knotCount; index++)
        {
            if (targetRow == row++) { category = "PathS trust"; unit = "m"; return; }
            if (targetRow == row++) { category = "speed"; unit = "m/s"; return; }
            // Certified knots add two envelope rows here instead of one; the non-short-circuit &
            // gives the same result as && for these two booleans.
            if (index > 0 & hasCertifiedStoppingEnvelope)
            {
                if (targetRow == row++) { category = "hard speed envelope"; unit = "m/s"; return; }
                if (targetRow == row++) { category = "stopping envelope"; unit = "m/s"; return; }
            }
            if (index > 0 && !hasCertifiedStoppingEnvelope) { if (targetRow == row++) { category = "speed envelope"; unit = "m/s"; return; } }
            if (targetRow == row++) { category = "acceleration"; unit = "m/s^2"; return; }
        }
        for (int index = 0; index < knotCount - 1; index++)
        {
            if (targetRow == row++) { category = "jerk"; unit = "m/s^3"; return; }
        }
        for (int index = 0; index < knotCount; index++)
        {
            if (targetRow == row++) { category = "low-speed deceleration release"; unit = "m/s"; return; }
        }
        for (int index = 0; index < knotCount - 1; index++)
        {
            if (targetRow == row++) { category = "continuous nonnegative speed"; unit = "m/s"; return; }
        }
        for (int index = 0; index < knotCount - 1; index++)
        {
            if (targetRow == row++) { category = "monotonic progress"; unit = "m"; return; }
        }
        for (int index = 0; index < knotCount - 1; index++)
        {
            // Three rows per interval, in acceleration, speed, position order, the reverse of the
            // start and stop unit order.
            if (targetRow == row++) { category = "exact dynamics"; unit = "m/s^2"; return; }
            if (targetRow == row++) { category = "exact dynamics"; unit = "m/s"; return; }
            if (targetRow == row++) { category = "exact dynamics"; unit = "m"; return; }
        }
        // Exact start rows come in position, speed, acceleration order.
        string[] varUnits = new[] { "m", "m/s", "m/s^2" };
        for (int i = 0; i < varUnits.Length; i++)
            if (targetRow == row++) { category = "exact start"; unit = varUnits[i]; return; }
        // One triple of exact stop rows per knot from stabilizationStart to the end: 10 knots with
        // a start of 7 give 3 knots and 9 rows. An out-of-range start gives none.
        int stop = stabilizationStart >= 0 && stabilizationStart < knotCount ? knotCount - stabilizationStart : 0;
        for (int s = 0; s < stop; s++)
            for (int i = 0; i < varUnits.Length; i++)
                if (targetRow == row++) { category = "exact stop"; unit = varUnits[i]; return; }
        // Any index past all the counted rows, and any negative index, falls through to this
        // label.
        category = "curvature-rate publication envelope";
        unit = "m/s";
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Maps the category to a limiter label and returns the residual allowed for the row in that
    /// row's own unit.
    /// </summary>
    private static double AllowedResidual(string category, string unit,
        double activity, double lower, double upper, double strictTolerance,
        EmPlannerConfiguration configuration, double rowScale,
        out string limiterSource)
    {
        double solverStyleTolerance = SolverStyleRowTolerance(activity, lower,
            upper, configuration.LongitudinalSolver,
            configuration.LongitudinalFeasibility);
        string source;
        switch (category)
        {
            case "PathS trust":
                source = "trust-region";
                break;
            case "hard speed envelope":
                source = "hard-speed";
                break;
            case "stopping envelope":
                source = "stopping";
                break;
            case "exact dynamics":
                source = "exact-dynamics";
                break;
            case "exact start":
                source = "boundary-start";
                break;
            case "exact stop":
                source = "boundary-stop";
                break;
            default:
                source = category;
                break;
        }
        limiterSource = source;

        // The solver-style tolerance is capped by the configured PathS trust maximum. Math.Min
        // returns NaN when either input is NaN, and the row then fails its gate.
        if (category == "PathS trust")
            return System.Math.Min(solverStyleTolerance,
                configuration.LongitudinalFeasibility
                    .MaximumPathSTrustResidualMeters);
        // Dynamics rows use a fixed tolerance for their unit, independent of the row scale.
        if (category == "exact dynamics")
            return unit == "m"
                ? configuration.LongitudinalFeasibility
                    .DynamicsPositionToleranceMeters
                : unit == "m/s"
                    ? configuration.LongitudinalFeasibility
                        .DynamicsSpeedToleranceMetersPerSecond
                    : configuration.LongitudinalFeasibility
                        .DynamicsAccelerationToleranceMetersPerSecondSquared;
        // Start and stop rows share the same boundary tolerances, chosen by unit.
        if (category == "exact start" || category == "exact stop")
            return unit == "m"
                ? configuration.LongitudinalFeasibility
                    .BoundaryPositionToleranceMeters
                : unit == "m/s"
                    ? configuration.LongitudinalFeasibility
                        .BoundarySpeedToleranceMetersPerSecond
                    : configuration.LongitudinalFeasibility
                        .BoundaryAccelerationToleranceMetersPerSecondSquared;
        // Every other category, including the envelopes, uses the caller's tolerance.
        return strictTolerance;
    }

    /// <summary>
    /// OSQP's documented violation gate is absolute tolerance plus relative
    /// tolerance multiplied by unscaled row activity, clipped below by one.
    /// This preserves the solver contract in metres instead of replacing it
    /// with a residual divided by the local row scale.
    /// </summary>
    private static double SolverStyleRowTolerance(double activity, double lower,
        double upper, SolverConfiguration solver,
        LongitudinalFeasibilityConfiguration feasibility)
    {
        double rowScale = SolverStyleRowScale(activity, lower, upper);
        // A NaN result makes any PathS trust row that uses it fail its gate.
        if (solver == null || feasibility == null || !IsFinite(solver.AbsoluteTolerance)
            || !IsFinite(feasibility.PathSTrustAuditRelativeTolerance))
            return double.NaN;
        // With an absolute tolerance of 1e-4, a relative tolerance of 1e-4 and a row scale of 20,
        // the result is 1e-4 + 2e-3 = 2.1e-3.
        return solver.AbsoluteTolerance +
            feasibility.PathSTrustAuditRelativeTolerance * rowScale;
    }

    /// <summary>
    /// Finite OSQP activity used by the solver-faithful tolerance gate. Solver
    /// infinities are section bounds, not real activity values to be included in
    /// the relative tolerance.
    /// </summary>
    private static double SolverStyleRowScale(double activity, double lower,
        double upper)
    {
        // Finite activity is floored at 1. Math.Max keeps NaN, so a non-finite activity stays NaN
        // even when the bounds are finite.
        double activityScale = IsFinite(activity)
            ? System.Math.Max(1.0, System.Math.Abs(activity))
            : double.NaN;
        // Finite bounds can only raise the scale: an activity of 0.4 with bounds 0 and 3 gives
        // max(1, 0, 3) = 3.
        if (IsFiniteQpBound(lower))
            activityScale = System.Math.Max(activityScale, System.Math.Abs(lower));
        if (IsFiniteQpBound(upper))
            activityScale = System.Math.Max(activityScale, System.Math.Abs(upper));
        return activityScale;
    }

    /// <summary>
    /// Conventional QP solvers use a large finite sentinel for open rows. It is
    /// a section boundary, not physical row activity.
    /// </summary>
    private static bool IsFiniteQpBound(double value)
    {
        // Magnitudes at or above QuadraticProgram.MaximumFiniteBound count as open bounds and are
        // left out of the scale.
        return IsFinite(value) && System.Math.Abs(value) < QuadraticProgram.MaximumFiniteBound;
    }

    /// <summary>
    /// Four ascending values in a read-only wrapper, so callers cannot change the list.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlyList<double>
        DiagnosticThresholds = System.Array.AsReadOnly(new[] { 5e-5, 1e-4, 5e-4, 1e-3 });
}
