/*
 * Defines the immutable value types around a QP solve: the result, the solver settings and a
 * per-phase timing breakdown. Each constructor validates its inputs and throws on the first bad
 * one. A result copies its primal values into a read-only list. AttachTiming later builds a second
 * result that reuses that list instead of copying it again. Timing checks that every phase is
 * nonnegative and that the accounted lifecycle covers the sum of the exclusive wall phases.
 */
using System.Collections.ObjectModel;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Immutable owned result from a native QP solve. Returned primal values are never aliased to native memory.
/// </summary>
public sealed class QpSolveResult
{
    /// <summary>
    /// Overload without timing; it forwards QpSolveTiming.Empty, so every timing value on the
    /// result is zero.
    /// </summary>
    public QpSolveResult(
        QpSolveStatus status,
        IReadOnlyList<double> primal,
        double objective,
        double primalResidual,
        double dualResidual,
        int iterations,
        TimeSpan solveTime,
        string nativeStatus,
        string diagnostic)
        : this(
            status,
            primal,
            objective,
            primalResidual,
            dualResidual,
            iterations,
            solveTime,
            nativeStatus,
            diagnostic,
            QpSolveTiming.Empty)
    {
    }

    /// <summary>
    /// Public entry with timing; it passes ownedPrimal false, so the caller's primal list is always
    /// checked and copied.
    /// </summary>
    public QpSolveResult(
        QpSolveStatus status,
        IReadOnlyList<double> primal,
        double objective,
        double primalResidual,
        double dualResidual,
        int iterations,
        TimeSpan solveTime,
        string nativeStatus,
        string diagnostic,
        QpSolveTiming timing)
        : this(status, primal, objective, primalResidual, dualResidual, iterations, solveTime, nativeStatus, diagnostic, timing, false)
    {
    }

    /// <summary>
    /// ownedPrimal true skips the finite check and the copy. In the shown code, only AttachTiming
    /// passes true, handing over a list that an earlier construction already checked and copied.
    /// </summary>
    private QpSolveResult(
        QpSolveStatus status,
        IReadOnlyList<double> primal,
        double objective,
        double primalResidual,
        double dualResidual,
        int iterations,
        TimeSpan solveTime,
        string nativeStatus,
        string diagnostic,
        QpSolveTiming timing,
        bool ownedPrimal)
    {
        // Rejects cast integers that match no declared member, e.g. (QpSolveStatus)99.
        if (!Enum.IsDefined(typeof(QpSolveStatus), status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        if (primal == null)
        {
            throw new ArgumentNullException(nameof(primal));
        }

        if (iterations < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(iterations));
        }

        if (solveTime < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(solveTime));
        }

        // NaN or infinity in any of the three metrics throws, and the exception carries the
        // objective parameter name whichever of the three failed.
        if (!NumericGuard.IsFinite(objective) || !NumericGuard.IsFinite(primalResidual) || !NumericGuard.IsFinite(dualResidual))
        {
            throw new ArgumentOutOfRangeException(nameof(objective), "Solver metrics must be finite.");
        }

        // Copying decouples the result from later changes to the caller's list. Every element is
        // checked first, so with primal [1.0, NaN] the loop throws at index 1 and no result is
        // built. An empty list gives an empty Primal.
        if (!ownedPrimal)
        {
            var copiedPrimal = new List<double>(primal.Count);
            for (var index = 0; index < primal.Count; index++)
            {
                if (!NumericGuard.IsFinite(primal[index]))
                {
                    throw new ArgumentOutOfRangeException(nameof(primal), "Primal values must be finite.");
                }

                copiedPrimal.Add(primal[index]);
            }

            Primal = new ReadOnlyCollection<double>(copiedPrimal);
        }
        else
        {
            Primal = primal ?? throw new ArgumentNullException(nameof(primal));
        }

        Status = status;
        Objective = objective;
        PrimalResidual = primalResidual;
        DualResidual = dualResidual;
        Iterations = iterations;
        SolveTime = solveTime;
        // Null status text and diagnostic become empty strings, whereas a null timing throws.
        NativeStatus = nativeStatus ?? string.Empty;
        Diagnostic = diagnostic ?? string.Empty;
        Timing = timing ?? throw new ArgumentNullException(nameof(timing));
    }

    public QpSolveStatus Status { get; }
    public IReadOnlyList<double> Primal { get; }
    public double Objective { get; }
    public double PrimalResidual { get; }
    public double DualResidual { get; }
    public int Iterations { get; }
    public TimeSpan SolveTime { get; }
    public string NativeStatus { get; }
    public string Diagnostic { get; }
    public QpSolveTiming Timing { get; }

    /// <summary>
    /// Returns a new result and leaves this one unchanged. The two instances share the same
    /// read-only Primal list. The timing passed in is not compared with SolveTime.
    /// </summary>
    internal QpSolveResult AttachTiming(QpSolveTiming timing)
    {
        return new QpSolveResult(
            Status,
            Primal,
            Objective,
            PrimalResidual,
            DualResidual,
            Iterations,
            SolveTime,
            NativeStatus,
            Diagnostic,
            timing,
            true);
    }
}

/// <summary>
/// Immutable native OSQP settings (explicit tolerance contract; no defaults masking).
/// </summary>
public sealed class QpSolverSettings
{
    /// <summary>
    /// Ranges enforced: maximumIterations at least 1, absoluteTolerance must pass IsPositiveFinite,
    /// relativeTolerance finite and not negative (so 0.0 is accepted), timeLimit strictly positive.
    /// The boolean flags are stored unchecked, and only enableDualityGapTermination has a default
    /// (true).
    /// </summary>
    public QpSolverSettings(
        int maximumIterations,
        double absoluteTolerance,
        double relativeTolerance,
        TimeSpan timeLimit,
        bool enableWarmStart,
        bool enablePolishing,
        bool enableNativeVerboseOutput,
        bool enableDualityGapTermination = true)
    {
        if (maximumIterations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumIterations));
        }

        if (!NumericGuard.IsPositiveFinite(absoluteTolerance))
        {
            throw new ArgumentOutOfRangeException(nameof(absoluteTolerance));
        }

        if (!NumericGuard.IsFinite(relativeTolerance) || relativeTolerance < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(relativeTolerance));
        }

        if (timeLimit <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeLimit));
        }

        MaximumIterations = maximumIterations;
        AbsoluteTolerance = absoluteTolerance;
        RelativeTolerance = relativeTolerance;
        TimeLimit = timeLimit;
        EnableWarmStart = enableWarmStart;
        EnablePolishing = enablePolishing;
        EnableNativeVerboseOutput = enableNativeVerboseOutput;
        EnableDualityGapTermination = enableDualityGapTermination;
    }

    public int MaximumIterations { get; }
    public double AbsoluteTolerance { get; }
    public double RelativeTolerance { get; }
    public TimeSpan TimeLimit { get; }
    public bool EnableWarmStart { get; }
    public bool EnablePolishing { get; }
    public bool EnableNativeVerboseOutput { get; }
    public bool EnableDualityGapTermination { get; }
}

public sealed class QpSolveTiming
{
    /// <summary>
    /// Each value is checked in parameter order, so the exception names the first negative one.
    /// Zero is allowed everywhere. The native-reported times are only checked for sign and take no
    /// part in the lifecycle check.
    /// </summary>
    public QpSolveTiming(
        TimeSpan apiLoadWall,
        TimeSpan managedInputCopyWall,
        TimeSpan managedPinAndMarshalWall,
        TimeSpan nativeSetupCallWall,
        TimeSpan nativeWarmStartCallWall,
        TimeSpan nativeSolveCallWall,
        TimeSpan managedResultReadWall,
        TimeSpan nativeCleanupCallWall,
        TimeSpan accountedLifecycleWall,
        TimeSpan nativeReportedSetup,
        TimeSpan nativeReportedSolve,
        TimeSpan nativeReportedUpdate,
        TimeSpan nativeReportedPolishing,
        TimeSpan nativeReportedRun)
    {
        ApiLoadWall = RequireNonnegative(apiLoadWall, nameof(apiLoadWall));
        ManagedInputCopyWall = RequireNonnegative(managedInputCopyWall, nameof(managedInputCopyWall));
        ManagedPinAndMarshalWall = RequireNonnegative(managedPinAndMarshalWall, nameof(managedPinAndMarshalWall));
        NativeSetupCallWall = RequireNonnegative(nativeSetupCallWall, nameof(nativeSetupCallWall));
        NativeWarmStartCallWall = RequireNonnegative(nativeWarmStartCallWall, nameof(nativeWarmStartCallWall));
        NativeSolveCallWall = RequireNonnegative(nativeSolveCallWall, nameof(nativeSolveCallWall));
        ManagedResultReadWall = RequireNonnegative(managedResultReadWall, nameof(managedResultReadWall));
        NativeCleanupCallWall = RequireNonnegative(nativeCleanupCallWall, nameof(nativeCleanupCallWall));
        AccountedLifecycleWall = RequireNonnegative(accountedLifecycleWall, nameof(accountedLifecycleWall));
        NativeReportedSetup = RequireNonnegative(nativeReportedSetup, nameof(nativeReportedSetup));
        NativeReportedSolve = RequireNonnegative(nativeReportedSolve, nameof(nativeReportedSolve));
        NativeReportedUpdate = RequireNonnegative(nativeReportedUpdate, nameof(nativeReportedUpdate));
        NativeReportedPolishing = RequireNonnegative(nativeReportedPolishing, nameof(nativeReportedPolishing));
        NativeReportedRun = RequireNonnegative(nativeReportedRun, nameof(nativeReportedRun));
        // Runs after all assignments because SolverLocalExclusiveWall reads the properties.
        // Example: if the eight wall phases sum to 8 ms, an accounted lifecycle of 10 ms passes
        // and leaves 2 ms unattributed, while 7 ms throws.
        if (AccountedLifecycleWall < SolverLocalExclusiveWall)
        {
            throw new ArgumentOutOfRangeException(
                nameof(accountedLifecycleWall),
                "Accounted lifecycle wall must contain the mutually exclusive solver phases.");
        }
    }

    /// <summary>
    /// Overload without an API-load phase; it records that phase as zero.
    /// </summary>
    public QpSolveTiming(
        TimeSpan managedInputCopyWall,
        TimeSpan managedPinAndMarshalWall,
        TimeSpan nativeSetupCallWall,
        TimeSpan nativeWarmStartCallWall,
        TimeSpan nativeSolveCallWall,
        TimeSpan managedResultReadWall,
        TimeSpan nativeCleanupCallWall,
        TimeSpan accountedLifecycleWall,
        TimeSpan nativeReportedSetup,
        TimeSpan nativeReportedSolve,
        TimeSpan nativeReportedUpdate,
        TimeSpan nativeReportedPolishing,
        TimeSpan nativeReportedRun)
        : this(TimeSpan.Zero, managedInputCopyWall, managedPinAndMarshalWall, nativeSetupCallWall,
            nativeWarmStartCallWall, nativeSolveCallWall, managedResultReadWall, nativeCleanupCallWall,
            accountedLifecycleWall, nativeReportedSetup, nativeReportedSolve, nativeReportedUpdate,
            nativeReportedPolishing, nativeReportedRun)
    {
    }

    public TimeSpan ApiLoadWall { get; }
    public TimeSpan ManagedInputCopyWall { get; }
    public TimeSpan ManagedPinAndMarshalWall { get; }
    public TimeSpan NativeSetupCallWall { get; }
    public TimeSpan NativeWarmStartCallWall { get; }
    public TimeSpan NativeSolveCallWall { get; }
    public TimeSpan ManagedResultReadWall { get; }
    public TimeSpan NativeCleanupCallWall { get; }
    public TimeSpan AccountedLifecycleWall { get; }

    /// <summary>
    /// Sum of the eight wall-clock phases, excluding the native-reported durations. TimeSpan
    /// addition throws OverflowException if the total exceeds TimeSpan.MaxValue.
    /// </summary>
    public TimeSpan SolverLocalExclusiveWall =>
        ApiLoadWall
        + ManagedInputCopyWall
        + ManagedPinAndMarshalWall
        + NativeSetupCallWall
        + NativeWarmStartCallWall
        + NativeSolveCallWall
        + ManagedResultReadWall
        + NativeCleanupCallWall;

    /// <summary>
    /// Same value as SolverLocalExclusiveWall under a second name.
    /// </summary>
    public TimeSpan ExclusiveChildrenWall => SolverLocalExclusiveWall;
    /// <summary>
    /// The constructor check keeps this at zero or above for any constructed instance.
    /// </summary>
    public TimeSpan LifecycleUnattributedWall => AccountedLifecycleWall - SolverLocalExclusiveWall;
    public TimeSpan NativeReportedSetup { get; }
    public TimeSpan NativeReportedSolve { get; }
    public TimeSpan NativeReportedUpdate { get; }
    public TimeSpan NativeReportedPolishing { get; }
    public TimeSpan NativeReportedRun { get; }

    /// <summary>
    /// Returns the value it checked, so each assignment above validates and stores in one
    /// expression.
    /// </summary>
    private static TimeSpan RequireNonnegative(TimeSpan value, string name)
    {
        if (value < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(name, "Solver timing values must be nonnegative.");
        }

        return value;
    }

    /// <summary>
    /// Shared all-zero instance built through the overload without an API-load phase. It passes the
    /// lifecycle check because 0 is not less than 0. QpSolveResult uses it when no timing is given.
    /// </summary>
    public static QpSolveTiming Empty { get; } = new(
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero,
        TimeSpan.Zero);
}
