/*
 * Records one entry per longitudinal QP solve attempt, holding timing, solver status, objectives
 * and whether the anchor was promoted, and renders the entries as a single delimited text line; it
 * also defines two validated containers for speed inputs. LongitudinalSolveTrace is a fixed buffer
 * of at most twelve entries. Its shorter Add overloads fill in defaults and pass inward to the
 * full overload, which turns a possibly null QpSolveResult into status, iteration and residual
 * fields and then builds a LongitudinalSolveTraceEntry. The entry constructor checks timing and
 * promotion rules, derives the unaccounted return time and copies the residual list. Trace output
 * joins entries with '|', and each entry writes comma-separated key:value fields.
 */
using System.Diagnostics;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// One immutable record of a single solve call, built only through its constructors and read back
/// through the properties or Format.
/// </summary>
internal sealed class LongitudinalSolveTraceEntry
{
    /// <summary>
    /// Short form for callers that only know the budget and the component time remaining at entry.
    /// Elapsed-at-entry is budget minus remaining, clamped to zero so the nonnegativity check
    /// cannot trip. For example, a 40 ms budget with 25 ms remaining gives 15 ms, while 50 ms
    /// remaining against a 40 ms budget gives zero. After-solve timings are zero and solver timing
    /// is Empty.
    /// </summary>
    internal LongitudinalSolveTraceEntry(string phase, int callOrdinal, int anchorUpdateIndex, double trustScale, TimeSpan remainingBudget, TimeSpan componentRemainingAtSolveEntry, TimeSpan elapsed, string status, int iterations, double primalResidual, double dualResidual, double anchorObjective, double candidateObjective, bool anchorPromoted, string rejection)
        : this(phase, callOrdinal, anchorUpdateIndex, trustScale, remainingBudget, remainingBudget >= componentRemainingAtSolveEntry ? remainingBudget - componentRemainingAtSolveEntry : TimeSpan.Zero, componentRemainingAtSolveEntry, TimeSpan.Zero, TimeSpan.Zero, elapsed, status, iterations, primalResidual, dualResidual, anchorObjective, candidateObjective, QpSolveTiming.Empty, anchorPromoted, rejection)
    { }

    /// <summary>
    /// Fills the tick frequency with Stopwatch.Frequency, which the full constructor uses as the
    /// tolerance when comparing solver-accounted time against the caller's measured wall time.
    /// </summary>
    internal LongitudinalSolveTraceEntry(string phase, int callOrdinal, int anchorUpdateIndex, double trustScale, TimeSpan remainingBudget, TimeSpan componentElapsedAtSolveEntry, TimeSpan componentRemainingAtSolveEntry, TimeSpan componentElapsedAfterSolve, TimeSpan componentRemainingAfterSolve, TimeSpan elapsed, string status, int iterations, double primalResidual, double dualResidual, double anchorObjective, double candidateObjective, QpSolveTiming solverTiming, bool anchorPromoted, string rejection, TimeSpan? componentSolverCallStartOffset = null, TimeSpan? componentSolverCallEndOffset = null, IReadOnlyList<LongitudinalQpConstraintResidual>? constraintResiduals = null, TimeSpan? postSolveReserve = null, TimeSpan? qpCallOverheadGuard = null, LongitudinalCandidateValidationObservation? candidateValidation = null)
        : this(phase, callOrdinal, anchorUpdateIndex, trustScale, remainingBudget, componentElapsedAtSolveEntry, componentRemainingAtSolveEntry, componentElapsedAfterSolve, componentRemainingAfterSolve, elapsed, status, iterations, primalResidual, dualResidual, anchorObjective, candidateObjective, solverTiming, Stopwatch.Frequency, anchorPromoted, rejection, componentSolverCallStartOffset, componentSolverCallEndOffset, constraintResiduals, postSolveReserve, qpCallOverheadGuard, candidateValidation)
    { }

    /// <summary>
    /// Full constructor. It checks every precondition before assigning any property, so an invalid
    /// argument leaves no partially built entry.
    /// </summary>
    internal LongitudinalSolveTraceEntry(string phase, int callOrdinal, int anchorUpdateIndex, double trustScale, TimeSpan remainingBudget, TimeSpan componentElapsedAtSolveEntry, TimeSpan componentRemainingAtSolveEntry, TimeSpan componentElapsedAfterSolve, TimeSpan componentRemainingAfterSolve, TimeSpan elapsed, string status, int iterations, double primalResidual, double dualResidual, double anchorObjective, double candidateObjective, QpSolveTiming solverTiming, long timestampFrequency, bool anchorPromoted, string rejection, TimeSpan? componentSolverCallStartOffset = null, TimeSpan? componentSolverCallEndOffset = null, IReadOnlyList<LongitudinalQpConstraintResidual>? constraintResiduals = null, TimeSpan? postSolveReserve = null, TimeSpan? qpCallOverheadGuard = null, LongitudinalCandidateValidationObservation? candidateValidation = null)
    {
        // A null phase or rejection becomes empty, so the promotion checks below compare real
        // strings and Format prints a missing rejection as "none".
        string normalizedPhase = phase ?? string.Empty;
        string normalizedRejection = rejection ?? string.Empty;
        // The exception always names componentElapsedAtSolveEntry, even when one of the other
        // three values is the negative one.
        if (componentElapsedAtSolveEntry < TimeSpan.Zero || componentRemainingAtSolveEntry < TimeSpan.Zero ||
            componentElapsedAfterSolve < TimeSpan.Zero || componentRemainingAfterSolve < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(componentElapsedAtSolveEntry),
                "Component deadline timing values must be nonnegative.");
        // Promotion is allowed only for the exact, case-sensitive phase strings "normal" and
        // "retry".
        if (anchorPromoted && normalizedPhase != "normal" && normalizedPhase != "retry")
            throw new ArgumentException("Only a normal or retry solve can promote an anchor.", nameof(anchorPromoted));
        // A promoted entry must have an empty rejection; any non-empty text, even whitespace,
        // makes it fail.
        if (anchorPromoted && normalizedRejection.Length > 0)
            throw new ArgumentException("A promoted anchor cannot carry a rejection reason.", nameof(anchorPromoted));
        // The two offsets travel as a pair. The null-forgiving access in the next check relies on
        // this guard having passed.
        if (componentSolverCallStartOffset.HasValue != componentSolverCallEndOffset.HasValue)
            throw new ArgumentException("Solver-call offsets must be both present or both absent.", nameof(componentSolverCallStartOffset));
        // Equal start and end offsets are accepted; only a negative offset or an end before the
        // start is rejected.
        if (componentSolverCallStartOffset is not null &&
            (componentSolverCallStartOffset.Value < TimeSpan.Zero || componentSolverCallEndOffset!.Value < TimeSpan.Zero ||
             componentSolverCallEndOffset.Value < componentSolverCallStartOffset.Value))
            throw new ArgumentOutOfRangeException(nameof(componentSolverCallStartOffset),
                "Solver-call offsets must be nonnegative and ordered.");
        // Absent reservations count as zero, so only an explicitly negative value throws.
        if ((postSolveReserve ?? TimeSpan.Zero) < TimeSpan.Zero || (qpCallOverheadGuard ?? TimeSpan.Zero) < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(postSolveReserve), "QP timing reservations must be nonnegative.");

        Phase = normalizedPhase;
        CallOrdinal = callOrdinal;
        AnchorUpdateIndex = anchorUpdateIndex;
        TrustScale = trustScale;
        RemainingBudget = remainingBudget;
        ComponentElapsedAtSolveEntry = componentElapsedAtSolveEntry;
        ComponentRemainingAtSolveEntry = componentRemainingAtSolveEntry;
        ComponentElapsedAfterSolve = componentElapsedAfterSolve;
        ComponentRemainingAfterSolve = componentRemainingAfterSolve;
        Elapsed = elapsed;
        Status = status ?? string.Empty;
        Iterations = iterations;
        PrimalResidual = primalResidual;
        DualResidual = dualResidual;
        AnchorObjective = anchorObjective;
        CandidateObjective = candidateObjective;
        SolverTiming = solverTiming ?? QpSolveTiming.Empty;
        PostSolveReserve = postSolveReserve ?? TimeSpan.Zero;
        QpCallOverheadGuard = qpCallOverheadGuard ?? TimeSpan.Zero;
        // The time left over after the solver's accounted lifecycle is the caller's elapsed time
        // minus that lifecycle. A negative gap throws only when
        // LongitudinalTimingTickMath.ExceedsOneSourceTick reports it is larger than one tick at
        // the given frequency.
        var accountedLifecycle = SolverTiming.AccountedLifecycleWall;
        var unclassifiedBeforeReturn = elapsed - accountedLifecycle;
        if (unclassifiedBeforeReturn < TimeSpan.Zero &&
            LongitudinalTimingTickMath.ExceedsOneSourceTick(accountedLifecycle, elapsed, timestampFrequency))
            throw new InvalidOperationException("Solver accounted lifecycle exceeds caller full-call wall.");
        // A negative gap within tolerance is clamped to zero. Otherwise the remainder is kept:
        // elapsed 5.0 ms with 4.2 ms accounted stores 0.8 ms.
        SolverFinalReturnWall = unclassifiedBeforeReturn < TimeSpan.Zero
            ? TimeSpan.Zero : unclassifiedBeforeReturn;
        AnchorPromoted = anchorPromoted;
        Rejection = normalizedRejection;
        ComponentSolverCallStartOffset = componentSolverCallStartOffset;
        ComponentSolverCallEndOffset = componentSolverCallEndOffset;
        // The residual list is copied into a new read-only list, so later changes to the caller's
        // list do not alter this entry. A null list becomes empty.
        ConstraintResiduals = new List<LongitudinalQpConstraintResidual>(constraintResiduals ?? Array.Empty<LongitudinalQpConstraintResidual>()).AsReadOnly();
        CandidateValidation = candidateValidation;
    }

    internal string Phase { get; }
    internal int CallOrdinal { get; }
    internal int AnchorUpdateIndex { get; }
    internal double TrustScale { get; }
    internal TimeSpan RemainingBudget { get; }
    internal TimeSpan ComponentElapsedAtSolveEntry { get; }
    internal TimeSpan ComponentRemainingAtSolveEntry { get; }
    internal TimeSpan ComponentElapsedAfterSolve { get; }
    internal TimeSpan ComponentRemainingAfterSolve { get; }
    internal TimeSpan Elapsed { get; }
    internal string Status { get; }
    internal int Iterations { get; }
    internal double PrimalResidual { get; }
    internal double DualResidual { get; }
    internal double AnchorObjective { get; }
    internal double CandidateObjective { get; }
    internal QpSolveTiming SolverTiming { get; }
    internal TimeSpan PostSolveReserve { get; }
    internal TimeSpan QpCallOverheadGuard { get; }
    internal TimeSpan SolverFinalReturnWall { get; }
    internal bool AnchorPromoted { get; }
    internal string Rejection { get; }
    internal TimeSpan? ComponentSolverCallStartOffset { get; }
    internal TimeSpan? ComponentSolverCallEndOffset { get; }
    internal IReadOnlyList<LongitudinalQpConstraintResidual> ConstraintResiduals { get; }
    internal LongitudinalCandidateValidationObservation? CandidateValidation { get; }
    /// <summary>
    /// Builds the fields in a fixed order using invariant culture. Doubles use round-trip "R" and
    /// millisecond values use "F3". Booleans are lowercased and absent optional values print as
    /// "none". Free-text fields pass through Sanitize so they cannot inject the '|' entry
    /// separator.
    /// </summary>
    internal string Format() =>
        "phase:" + Phase +
        ",call:" + CallOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture) +
        ",anchor:" + AnchorUpdateIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
        ",scale:" + TrustScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
        ",budgetMs:" + RemainingBudget.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",postSolveReserveMs:" + PostSolveReserve.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",qpCallOverheadGuardMs:" + QpCallOverheadGuard.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",componentElapsedAtSolveEntryMs:" + ComponentElapsedAtSolveEntry.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",componentRemainingAtSolveEntryMs:" + ComponentRemainingAtSolveEntry.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",componentElapsedAfterSolveMs:" + ComponentElapsedAfterSolve.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",componentRemainingAfterSolveMs:" + ComponentRemainingAfterSolve.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",elapsedMs:" + Elapsed.TotalMilliseconds.ToString(
            "F3", System.Globalization.CultureInfo.InvariantCulture) +
        ",status:" + Status +
        ",iterations:" + Iterations.ToString(System.Globalization.CultureInfo.InvariantCulture) +
        ",primal:" + PrimalResidual.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
        ",dual:" + DualResidual.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
        ",anchorObj:" + AnchorObjective.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
        ",candidateObj:" + CandidateObjective.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
        ",promoted:" + AnchorPromoted.ToString().ToLowerInvariant() +
        ",solverCallStartMs:" + (ComponentSolverCallStartOffset?.TotalMilliseconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "none") +
        ",solverCallEndMs:" + (ComponentSolverCallEndOffset?.TotalMilliseconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "none") +
        ",rejection:" + Sanitize(Rejection) +
        ",candidateHardExcessMps:" + FormatNullable(CandidateValidation?.MaximumHardEnvelopeExcessMetersPerSecond) +
        ",candidateStoppingExcessMps:" + FormatNullable(CandidateValidation?.MaximumStoppingEnvelopeExcessMetersPerSecond) +
        ",stoppingPublicationCapMps:" + FormatNullable(CandidateValidation?.StoppingPublicationCapMetersPerSecond) +
        ",hardEnvelopePassed:" + FormatNullable(CandidateValidation?.HardEnvelopePassed) +
        ",stoppingCertificatePassed:" + FormatNullable(CandidateValidation?.StoppingCertificatePassed) +
        ",candidateRejectionFamily:" + Sanitize(CandidateValidation?.RejectionFamily) +
        FormatRejectedConstraint();
    /// <summary>
    /// Describes only the first residual, in list order, that fails its numerical gate, or
    /// ",rowCategory:none" when none fails. The violation excess is the residual minus the allowed
    /// value: 0.003 against 0.001 gives 0.002.
    /// </summary>
    private string FormatRejectedConstraint()
    {
        LongitudinalQpConstraintResidual? firstRejected = null;
        foreach (var residual in ConstraintResiduals)
            if (!residual.PassesNumericalGate) { firstRejected = residual; break; }
        if (firstRejected is null) return ",rowCategory:none";
        return ",rowCategory:" + Sanitize(firstRejected.Category) +
            ",rowIndex:" + firstRejected.WorstRow.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",rowUnit:" + Sanitize(firstRejected.Unit) +
            ",rowResidual:" + firstRejected.MaximumResidual.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
            ",rowAllowedResidual:" + firstRejected.AllowedResidual.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
            ",rowViolationExcess:" + (firstRejected.MaximumResidual - firstRejected.AllowedResidual).ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
            ",rowActivity:" + firstRejected.Activity.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
            ",rowLower:" + firstRejected.LowerBound.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
            ",rowUpper:" + firstRejected.UpperBound.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
            ",rowLimiter:" + Sanitize(firstRejected.LimiterSource);
    }

    /// <summary>
    /// Null prints as "none"; other values use round-trip formatting in invariant culture.
    /// </summary>
    private static string FormatNullable(double? value) => value is null ? "none" : value.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null prints as "none"; other values print as lowercase "true" or "false".
    /// </summary>
    private static string FormatNullable(bool? value) => value is null ? "none" : value.Value.ToString().ToLowerInvariant();

    /// <summary>
    /// Null or empty text becomes "none". Semicolons, pipes and line breaks become '/' so one entry
    /// stays on one line and does not break the separators used between entries.
    /// </summary>
    private static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "none";
        return text
            .Replace(';', '/')
            .Replace('|', '/')
            .Replace('\r', '/')
            .Replace('\n', '/');
    }
}

/// <summary>
/// Collects the solve entries for one longitudinal planning run, in call order, and can copy or
/// format them.
/// </summary>
internal sealed class LongitudinalSolveTrace
{
    /// <summary>
    /// Hard cap on entries. Add throws once this many are stored instead of overwriting older ones.
    /// </summary>
    private const int MaximumEntries = 12;

    private readonly LongitudinalSolveTraceEntry[] entries = new LongitudinalSolveTraceEntry[MaximumEntries];
    /// <summary>
    /// Number of filled slots at the front of entries. Snapshot and Format read only this prefix.
    /// </summary>
    private int count;

    /// <summary>
    /// Convenience overload that records no solver-call offsets.
    /// </summary>
    internal void Add(string phase, int callOrdinal, int anchorUpdateIndex,
        double trustScale, TimeSpan remainingBudget,
        LongitudinalDeadlineSnapshot solveEntry,
        LongitudinalDeadlineSnapshot solveReturn, TimeSpan elapsed,
        QpSolveResult? result, double anchorObjective,
        double candidateObjective, bool anchorPromoted,
        string rejection)
    {
        Add(phase, callOrdinal, anchorUpdateIndex, trustScale, remainingBudget, solveEntry, solveReturn, elapsed, result, anchorObjective, candidateObjective, anchorPromoted, rejection,
            null, null);
    }

    /// <summary>
    /// Supplies Stopwatch.Frequency as the tick frequency used by the entry's timing tolerance
    /// check.
    /// </summary>
    internal void Add(string phase, int callOrdinal, int anchorUpdateIndex,
        double trustScale, TimeSpan remainingBudget,
        LongitudinalDeadlineSnapshot solveEntry,
        LongitudinalDeadlineSnapshot solveReturn, TimeSpan elapsed,
        QpSolveResult? result, double anchorObjective,
        double candidateObjective, bool anchorPromoted,
        string rejection, TimeSpan? componentSolverCallStartOffset,
        TimeSpan? componentSolverCallEndOffset)
        => Add(phase, callOrdinal, anchorUpdateIndex, trustScale, remainingBudget, solveEntry, solveReturn, elapsed, result, anchorObjective, candidateObjective, anchorPromoted, rejection, Stopwatch.Frequency,
            componentSolverCallStartOffset, componentSolverCallEndOffset);

    /// <summary>
    /// Full overload that every other Add reaches. It converts the optional result and appends one
    /// entry.
    /// </summary>
    internal void Add(string phase, int callOrdinal, int anchorUpdateIndex,
        double trustScale, TimeSpan remainingBudget,
        LongitudinalDeadlineSnapshot solveEntry,
        LongitudinalDeadlineSnapshot solveReturn, TimeSpan elapsed,
        QpSolveResult? result, double anchorObjective,
        double candidateObjective, bool anchorPromoted,
        string rejection, long timestampFrequency, TimeSpan? componentSolverCallStartOffset,
        TimeSpan? componentSolverCallEndOffset,
        IReadOnlyList<LongitudinalQpConstraintResidual>? constraintResiduals = null,
        TimeSpan? postSolveReserve = null,
        TimeSpan? qpCallOverheadGuard = null,
        LongitudinalCandidateValidationObservation? candidateValidation = null)
    {
        // The thirteenth call throws; entries already stored are kept.
        if (count >= MaximumEntries)
            throw new InvalidOperationException("Longitudinal solve trace exceeded the twelve-call cap.");
        // A null result is recorded as status "null", iterations -1, NaN residuals and Empty
        // timing, so a solve that produced no result still leaves a trace line.
        string status = result is null ? "null" : result.Status.ToString();
        int iterations = result?.Iterations ?? -1;
        double primal = result?.PrimalResidual ?? double.NaN;
        double dual = result?.DualResidual ?? double.NaN;
        // The post-increment stores the entry at the current count, then advances count.
        entries[count++] = new LongitudinalSolveTraceEntry(phase, callOrdinal, anchorUpdateIndex,
            trustScale, remainingBudget, solveEntry.Elapsed, solveEntry.Remaining,
            solveReturn.Elapsed, solveReturn.Remaining,
            elapsed, status, iterations, primal, dual, anchorObjective, candidateObjective,
            result?.Timing ?? QpSolveTiming.Empty, timestampFrequency, anchorPromoted, rejection,
            componentSolverCallStartOffset, componentSolverCallEndOffset, constraintResiduals,
            postSolveReserve, qpCallOverheadGuard, candidateValidation);
    }

    /// <summary>
    /// Variant for attempts that never promote the anchor; it passes false for anchorPromoted.
    /// </summary>
    internal void Add(string phase, int callOrdinal, int anchorUpdateIndex,
        double trustScale, TimeSpan remainingBudget,
        LongitudinalDeadlineSnapshot solveEntry,
        LongitudinalDeadlineSnapshot solveReturn, TimeSpan elapsed,
        QpSolveResult? result, double anchorObjective,
        double candidateObjective, string rejection)
        => Add(phase, callOrdinal, anchorUpdateIndex, trustScale, remainingBudget,
            solveEntry, solveReturn, elapsed, result, anchorObjective,
            candidateObjective, false, rejection);

    /// <summary>
    /// Variant for callers without deadline snapshots. The entry snapshot is rebuilt from budget
    /// minus remaining, clamped at zero (30 ms budget and 12 ms remaining give 18 ms elapsed). The
    /// return snapshot is all zeros.
    /// </summary>
    internal void Add(string phase, int callOrdinal, int anchorUpdateIndex,
        double trustScale, TimeSpan remainingBudget,
        TimeSpan componentRemainingAtSolveEntry, TimeSpan elapsed,
        QpSolveResult? result, double anchorObjective,
        double candidateObjective, bool anchorPromoted,
        string rejection)
    {
        var componentElapsed = remainingBudget >= componentRemainingAtSolveEntry
            ? remainingBudget - componentRemainingAtSolveEntry : TimeSpan.Zero;
        Add(phase, callOrdinal, anchorUpdateIndex, trustScale, remainingBudget,
            LongitudinalDeadlineSnapshot.FromDurations(componentElapsed, componentRemainingAtSolveEntry),
            LongitudinalDeadlineSnapshot.FromDurations(TimeSpan.Zero, TimeSpan.Zero), elapsed,
            result, anchorObjective, candidateObjective, anchorPromoted, rejection);
    }

    /// <summary>
    /// Non-promoting form of the remaining-only overload above.
    /// </summary>
    internal void Add(string phase, int callOrdinal, int anchorUpdateIndex,
        double trustScale, TimeSpan remainingBudget,
        TimeSpan componentRemainingAtSolveEntry, TimeSpan elapsed,
        QpSolveResult? result, double anchorObjective,
        double candidateObjective, string rejection)
        => Add(phase, callOrdinal, anchorUpdateIndex, trustScale,
            remainingBudget, componentRemainingAtSolveEntry, elapsed,
            result, anchorObjective, candidateObjective, false, rejection);

    /// <summary>
    /// Returns a read-only copy of the filled entries, so later Add calls do not appear in a
    /// snapshot already taken.
    /// </summary>
    internal IReadOnlyList<LongitudinalSolveTraceEntry> Snapshot()
    {
        var copy = new LongitudinalSolveTraceEntry[count];
        Array.Copy(entries, copy, count);
        return Array.AsReadOnly(copy);
    }

    /// <summary>
    /// Returns an empty string when nothing is recorded. Otherwise each entry's Format output is
    /// joined with '|', in the order the entries were added.
    /// </summary>
    internal string Format()
    {
        if (count == 0) return string.Empty;
        var formatted = new string[count];
        for (int index = 0; index < count; index++) formatted[index] = entries[index].Format();
        return string.Join("|", formatted);
    }
}

/// <summary>
/// Immutable per-station target speeds along the path, together with the speed the profile starts
/// from.
/// </summary>
internal sealed class LongitudinalSpatialSpeedGuide
{
    /// <summary>
    /// Requires at least two stations, target speeds aligned one-to-one with stations, and a
    /// finite, nonnegative initial speed. Station positions and target values themselves are not
    /// range-checked here.
    /// </summary>
    internal LongitudinalSpatialSpeedGuide(IReadOnlyList<double> pathS, IReadOnlyList<double> localTargetSpeedMetersPerSecond, double fixedInitialSpeedMetersPerSecond)
    {
        if (pathS is null || localTargetSpeedMetersPerSecond is null || pathS.Count < 2 ||
            localTargetSpeedMetersPerSecond.Count != pathS.Count ||
            double.IsNaN(fixedInitialSpeedMetersPerSecond) || double.IsInfinity(fixedInitialSpeedMetersPerSecond) || fixedInitialSpeedMetersPerSecond < 0d)
            throw new ArgumentException("Spatial speed guide arrays must be aligned full-grid station arrays.");
        PathS = Copy(pathS);
        LocalTargetSpeedMetersPerSecond = Copy(localTargetSpeedMetersPerSecond);
        FixedInitialSpeedMetersPerSecond = fixedInitialSpeedMetersPerSecond;
    }

    internal IReadOnlyList<double> PathS { get; }
    internal IReadOnlyList<double> LocalTargetSpeedMetersPerSecond { get; }
    internal double FixedInitialSpeedMetersPerSecond { get; }
    /// <summary>
    /// Copies into a new array behind a read-only wrapper, so the guide does not share storage with
    /// the caller's list.
    /// </summary>
    private static IReadOnlyList<double> Copy(IReadOnlyList<double> source)
    {
        var values = new double[source.Count]; for (int i = 0; i < values.Length; i++) values[i] = source[i]; return new System.Collections.ObjectModel.ReadOnlyCollection<double>(values);
    }
}

/// <summary>
/// Sparse reachable-speed limits, each tied to a station index, ending with a required stop.
/// </summary>
internal sealed class LongitudinalSparseSpeedAuthority
{
    /// <summary>
    /// Requires at least two aligned pairs and copies them into read-only arrays.
    /// </summary>
    internal LongitudinalSparseSpeedAuthority(
        IReadOnlyList<int> stationIndices,
        IReadOnlyList<double> reachableSpeedMetersPerSecond)
    {
        if (stationIndices is null || reachableSpeedMetersPerSecond is null ||
            stationIndices.Count < 2 ||
            reachableSpeedMetersPerSecond.Count != stationIndices.Count)
            throw new ArgumentException("Sparse speed authority arrays must contain aligned station indices and speeds.");
        var indices = new int[stationIndices.Count];
        var speeds = new double[reachableSpeedMetersPerSecond.Count];
        // Starting at -1 lets the first index be 0. Each later index must be strictly greater than
        // the one before.
        int previousIndex = -1;
        for (int index = 0; index < indices.Length; index++)
        {
            int stationIndex = stationIndices[index];
            double speed = reachableSpeedMetersPerSecond[index];
            // For example, indices [0, 4, 9] pass, while [0, 4, 4] fails on the repeated 4. A NaN,
            // infinite or negative speed also throws.
            if (stationIndex < 0 || stationIndex <= previousIndex ||
                !IsFinite(speed) || speed < 0d)
                throw new ArgumentException(
                    "Sparse speed authority values must be finite, nonnegative, and ordered.");
            indices[index] = stationIndex;
            speeds[index] = speed;
            previousIndex = stationIndex;
        }
        // The last speed must be exactly zero, so the sequence always ends at a standstill.
        if (speeds[^1] != 0d)
            throw new ArgumentException("Sparse speed authority must own exact terminal zero speed.");
        StationIndices = Array.AsReadOnly(indices);
        ReachableSpeedMetersPerSecond = Array.AsReadOnly(speeds);
    }

    internal IReadOnlyList<int> StationIndices { get; }
    internal IReadOnlyList<double> ReachableSpeedMetersPerSecond { get; }
    /// <summary>
    /// True only for values that are neither NaN nor positive or negative infinity.
    /// </summary>
    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
