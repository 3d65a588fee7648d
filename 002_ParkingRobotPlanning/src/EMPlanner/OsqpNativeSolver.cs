/*
 * Runs one quadratic program through the native OSQP solver and returns a result with
 * phase-by-phase timing. Solve validates its inputs, gets the entry points from OsqpNativeLoader,
 * copies the problem into private arrays and pins them, then writes CSC matrices and settings into
 * native setup memory. It then calls setup, an optional warm start and solve in that order, each
 * only while no failure result exists yet. ReadSolveResult follows the solver's leading pointers
 * to the info and solution blocks. The finally block always releases the native solver, setup
 * memory and pins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class OsqpNativeSolver : IQpSolver
{
    public QpSolveResult Solve(
        QuadraticProgram problem,
        QpSolverSettings settings,
        IReadOnlyList<double>? warmStart,
        CancellationToken cancellationToken)
    {
        // wallStart anchors the total time. phaseStart is reset after each measured phase, so each
        // tick count covers only the work since the previous checkpoint.
        long wallStart = Stopwatch.GetTimestamp();
        long phaseStart = wallStart;
        // Cancellation is checked only here and after the native solve returns, because the token
        // does not interrupt the native call. These first three returns carry no timing.
        if (cancellationToken.IsCancellationRequested)
        {
            return CreateFailure(
                QpSolveStatus.Cancelled,
                "OSQP solve was cancelled before native setup.");
        }

        if (problem is null)
        {
            return CreateFailure(QpSolveStatus.InvalidProblem, "A quadratic program is required.");
        }

        if (settings is null)
        {
            return CreateFailure(QpSolveStatus.InvalidProblem, "Solver settings are required.");
        }

        // A load failure is held in earlyFailure so the load time can still be measured and
        // attached before returning.
        QpSolveResult? earlyFailure = null;
        long libraryLoadingTicks = 0;
        if (!OsqpNativeLoader.TryGetLoadedApi(out OsqpNativeApi? maybeApi, out OsqpNativeLoadResult loadResult))
        {
            earlyFailure = CreateFailure(
                loadResult.Status,
                loadResult.Diagnostic,
                loadResult.Version);
        }
        long loadedTimestamp = Stopwatch.GetTimestamp();
        libraryLoadingTicks = loadedTimestamp - phaseStart;
        phaseStart = loadedTimestamp;
        if (earlyFailure is not null)
        {
            long finalizeStart = Stopwatch.GetTimestamp();
            // Only library loading and the total time are known on this path, so every other phase
            // is reported as zero.
            var failureTiming = new QpSolveTiming(
                FromTimestamp(libraryLoadingTicks),
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                FromTimestamp(finalizeStart - wallStart),
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero);
            return earlyFailure.AttachTiming(failureTiming);
        }

        // Non-null here because TryGetLoadedApi returned true.
        OsqpNativeApi api = maybeApi!;
        var pinnedArrays = new OsqpPinnedArrays();
        OsqpNativeSetupMemory? setupMemory = null;
        IntPtr solver = IntPtr.Zero;
        IntPtr warmStartPointer = IntPtr.Zero;
        // Ticks for phases that never run stay zero. For example, a setup failure reports zero for
        // warm start, solve and result reading.
        long arrayMarshallingTicks = 0;
        long settingsPreparationTicks = 0;
        long setupInvocationTicks = 0;
        long warmStartInvocationTicks = 0;
        long solveInvocationTicks = 0;
        long resultReadingTicks = 0;
        long cleanupTicks = 0;
        TimeSpan nativeReportedSetup = TimeSpan.Zero;
        TimeSpan nativeReportedSolve = TimeSpan.Zero;
        TimeSpan nativeReportedUpdate = TimeSpan.Zero;
        TimeSpan nativeReportedPolishing = TimeSpan.Zero;
        TimeSpan nativeReportedRun = TimeSpan.Zero;
        QpSolveResult? result = null;

        try
        {
            // Runs inside the marshalling phase, so its time counts toward arrayMarshallingTicks.
            // On failure no arrays are copied or pinned.
            if (!TryCopyWarmStart(warmStart, problem.VariableCount, out double[]? copiedWarmStart, out string warmStartDiagnostic))
            {
                result = CreateFailure(QpSolveStatus.InvalidProblem, warmStartDiagnostic);
            }
            else
            {
                // Each input list is copied into a fresh array, so the memory handed to native
                // code is a stable snapshot independent of the caller's collections.
                double[] upperTriangularPValues = Copy(problem.UpperTriangularP.Values);
                int[] upperTriangularPRows = Copy(problem.UpperTriangularP.RowIndices);
                int[] upperTriangularPColumns = Copy(problem.UpperTriangularP.ColumnPointers);
                double[] linearCost = Copy(problem.LinearCost);
                double[] constraintValues = Copy(problem.ConstraintMatrix.Values);
                int[] constraintRows = Copy(problem.ConstraintMatrix.RowIndices);
                int[] constraintColumns = Copy(problem.ConstraintMatrix.ColumnPointers);
                double[] lowerBounds = Copy(problem.LowerBounds);
                double[] upperBounds = Copy(problem.UpperBounds);

                arrayMarshallingTicks = Stopwatch.GetTimestamp() - phaseStart;
                phaseStart = Stopwatch.GetTimestamp();
                // Empty arrays pin to IntPtr.Zero with no handle. All handles are released by
                // pinnedArrays.Dispose in the finally block, so these pointers are valid only
                // until then.
                IntPtr upperTriangularPValuesPointer = pinnedArrays.Pin(upperTriangularPValues);
                IntPtr upperTriangularPRowsPointer = pinnedArrays.Pin(upperTriangularPRows);
                IntPtr upperTriangularPColumnsPointer = pinnedArrays.Pin(upperTriangularPColumns);
                IntPtr linearCostPointer = pinnedArrays.Pin(linearCost);
                IntPtr constraintValuesPointer = pinnedArrays.Pin(constraintValues);
                IntPtr constraintRowsPointer = pinnedArrays.Pin(constraintRows);
                IntPtr constraintColumnsPointer = pinnedArrays.Pin(constraintColumns);
                IntPtr lowerBoundsPointer = pinnedArrays.Pin(lowerBounds);
                IntPtr upperBoundsPointer = pinnedArrays.Pin(upperBounds);
                // A null copy (no warm start given) or zero variables yields IntPtr.Zero, and that
                // later skips the warm-start call.
                warmStartPointer = pinnedArrays.Pin(copiedWarmStart!);

                // Holds the two matrix structs and the settings block whose pointers go to
                // osqp_setup. It is disposed in the finally block.
                setupMemory = OsqpNativeStructures.AllocateSetupMemory(api.SetDefaultSettings);
                // fDeleteOld is false because the target memory holds no earlier marshaled data to
                // release.
                Marshal.StructureToPtr(
                    CreateCsc(
                        problem.UpperTriangularP,
                        upperTriangularPColumnsPointer,
                        upperTriangularPRowsPointer,
                        upperTriangularPValuesPointer),
                    setupMemory.UpperTriangularP,
                    false);
                Marshal.StructureToPtr(
                    CreateCsc(
                        problem.ConstraintMatrix,
                        constraintColumnsPointer,
                        constraintRowsPointer,
                        constraintValuesPointer),
                    setupMemory.Constraints,
                    false);

                // The settings block is read back, edited and written again, so any field not
                // assigned below keeps the value already stored there.
                var nativeSettings = (OsqpSettings)Marshal.PtrToStructure(
                    setupMemory.Settings,
                    typeof(OsqpSettings))!;
                // Boolean switches become 0 or 1, and TimeLimit is converted to seconds; for
                // example, a 50 ms TimeSpan becomes 0.05.
                nativeSettings.Verbose = 0;
                nativeSettings.WarmStarting = settings.EnableWarmStart ? 1 : 0;
                nativeSettings.Polishing = settings.EnablePolishing ? 1 : 0;
                nativeSettings.MaximumIterations = settings.MaximumIterations;
                nativeSettings.AbsoluteTolerance = settings.AbsoluteTolerance;
                nativeSettings.RelativeTolerance = settings.RelativeTolerance;
                nativeSettings.CheckDualityGap = settings.EnableDualityGapTermination ? 1 : 0;
                nativeSettings.TimeLimit = settings.TimeLimit.TotalSeconds;
                Marshal.StructureToPtr(
                    nativeSettings,
                    setupMemory.Settings,
                    false);

                settingsPreparationTicks = Stopwatch.GetTimestamp() - phaseStart;
                phaseStart = Stopwatch.GetTimestamp();
                int setupStatus = api.Setup(
                    out solver,
                    setupMemory.UpperTriangularP,
                    linearCostPointer,
                    setupMemory.Constraints,
                    lowerBoundsPointer,
                    upperBoundsPointer,
                    problem.ConstraintCount,
                    problem.VariableCount,
                    setupMemory.Settings);
                setupInvocationTicks = Stopwatch.GetTimestamp() - phaseStart;
                phaseStart = Stopwatch.GetTimestamp();

                // A zero status with a null handle still counts as a failure, because the later
                // calls need a solver.
                if (setupStatus != 0 || solver == IntPtr.Zero)
                {
                    result = CreateFailure(
                        QpSolveStatus.NativeError,
                        $"OSQP setup failed with code {setupStatus}.",
                        $"setup={setupStatus}");
                }
            }

            // Warm start runs only when settings request it and a non-empty guess was pinned.
            // Otherwise OSQP starts from its own initial point.
            if (result is null && settings.EnableWarmStart && warmStartPointer != IntPtr.Zero)
            {
                int warmStartStatus = api.WarmStart(
                    solver,
                    warmStartPointer,
                    IntPtr.Zero);
                warmStartInvocationTicks = Stopwatch.GetTimestamp() - phaseStart;
                phaseStart = Stopwatch.GetTimestamp();
                if (warmStartStatus != 0)
                {
                    result = CreateFailure(
                        QpSolveStatus.NativeError,
                        $"OSQP warm start failed with code {warmStartStatus}.",
                        $"warm_start={warmStartStatus}");
                }
            }

            if (result is null)
            {
                // A non-zero return means the call itself failed. The algorithm's own status, such
                // as infeasibility, is read from the info block by ReadSolveResult.
                int solveStatus = api.Solve(solver);
                solveInvocationTicks = Stopwatch.GetTimestamp() - phaseStart;
                phaseStart = Stopwatch.GetTimestamp();
                if (solveStatus != 0)
                {
                    result = CreateFailure(
                        QpSolveStatus.NativeError,
                        $"OSQP solve failed with code {solveStatus}.",
                        $"solve={solveStatus}");
                }
                else if (cancellationToken.IsCancellationRequested)
                {
                    // A cancellation that arrives during the native solve discards the finished
                    // solution.
                    result = CreateFailure(
                        QpSolveStatus.Cancelled,
                        "OSQP solve was cancelled after native completion.");
                }
                else
                {
                    NativeSolveRead read = ReadSolveResult(
                        solver,
                        problem.VariableCount);
                    resultReadingTicks = Stopwatch.GetTimestamp() - phaseStart;
                    phaseStart = Stopwatch.GetTimestamp();
                    result = read.Result;
                    nativeReportedSetup = read.NativeReportedSetup;
                    nativeReportedSolve = read.NativeReportedSolve;
                    nativeReportedUpdate = read.NativeReportedUpdate;
                    nativeReportedPolishing = read.NativeReportedPolishing;
                    nativeReportedRun = read.NativeReportedRun;
                }
            }
        }
        catch (Exception exception)
        {
            // Exceptions from copying, marshaling or the delegates become NativeError, and the
            // finally block still releases everything.
            result = CreateFailure(
                QpSolveStatus.NativeError,
                $"OSQP native solve failed: {exception.Message}");
        }
        finally
        {
            // Native cleanup runs first, and any exception from it is swallowed so that setup
            // memory and pins are always released afterwards.
            if (solver != IntPtr.Zero)
            {
                try
                {
                    api.Cleanup(solver);
                }
                catch
                {
                }
            }

            if (setupMemory is not null)
            {
                setupMemory.Dispose();
            }
            pinnedArrays.Dispose();
            // Covers native cleanup, freeing the setup memory and unpinning.
            cleanupTicks = Stopwatch.GetTimestamp() - phaseStart;
            phaseStart = Stopwatch.GetTimestamp();
        }

        if (result is null)
        {
            result = CreateFailure(
                QpSolveStatus.NativeError,
                "OSQP native solve produced no result.");
        }

        long finishTimestamp = Stopwatch.GetTimestamp();
        // The total runs from wallStart to just before returning, so it also includes the gaps
        // between measured phases.
        return result.AttachTiming(new QpSolveTiming(
            FromTimestamp(libraryLoadingTicks),
            FromTimestamp(arrayMarshallingTicks),
            FromTimestamp(settingsPreparationTicks),
            FromTimestamp(setupInvocationTicks),
            FromTimestamp(warmStartInvocationTicks),
            FromTimestamp(solveInvocationTicks),
            FromTimestamp(resultReadingTicks),
            FromTimestamp(cleanupTicks),
            FromTimestamp(finishTimestamp - wallStart),
            nativeReportedSetup,
            nativeReportedSolve,
            nativeReportedUpdate,
            nativeReportedPolishing,
            nativeReportedRun));
    }

    /// <summary>
    /// Reads the solver's leading pointers as OsqpSolverPrefix, then the info block for status,
    /// metrics and native timings, then the primal vector. A missing info block gives NativeError
    /// with zero timings. Failures after that point keep the native timings.
    /// </summary>
    private static NativeSolveRead ReadSolveResult(
        IntPtr solver,
        int variableCount)
    {
        var solverPrefix = (OsqpSolverPrefix)Marshal.PtrToStructure(
            solver,
            typeof(OsqpSolverPrefix))!;

        if (solverPrefix.Info == IntPtr.Zero)
        {
            return new NativeSolveRead(
                CreateFailure(QpSolveStatus.NativeError, "OSQP solve returned no information block."),
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero,
                TimeSpan.Zero);
        }

        var info = (OsqpInfo)Marshal.PtrToStructure(
            solverPrefix.Info,
            typeof(OsqpInfo))!;
        TimeSpan nativeReportedSetup = ToSolveTime(info.SetupTime);
        TimeSpan nativeReportedSolve = ToSolveTime(info.SolveTime);
        TimeSpan nativeReportedUpdate = ToSolveTime(info.UpdateTime);
        TimeSpan nativeReportedPolishing = ToSolveTime(info.PolishingTime);
        TimeSpan nativeReportedRun = ToSolveTime(info.RunTime);
        // Falls back to the numeric status when the native text buffer is empty.
        string nativeStatus = ReadNativeStatus(info);
        QpSolveStatus mappedStatus = OsqpStatusMapper.Map(info.StatusValue);

        // When the primal read fails the result is an error, unless the solver reported
        // infeasibility, which leaves no primal. The native timings are still reported.
        if (!TryReadPrimal(
                solverPrefix.Solution,
                variableCount,
                out double[] primal,
                out string primalDiagnostic))
        {
            bool infeasible = mappedStatus == QpSolveStatus.PrimalInfeasible || mappedStatus == QpSolveStatus.DualInfeasible;
            return new NativeSolveRead(
                CreateFailure(infeasible ? mappedStatus : QpSolveStatus.NativeError, primalDiagnostic, nativeStatus),
                nativeReportedSetup,
                nativeReportedSolve,
                nativeReportedUpdate,
                nativeReportedPolishing,
                nativeReportedRun);
        }

        // Each non-finite metric is replaced by 0, but only the first one is named in diagnostic.
        // For example, a NaN objective and an infinite dual residual give 0 for both and a
        // diagnostic naming only the objective.
        string diagnostic = string.Empty;
        double objective = ToFiniteMetric(info.ObjectiveValue, "objective", ref diagnostic);
        double primalResidual = ToFiniteMetric(
            info.PrimalResidual,
            "primal residual",
            ref diagnostic);
        double dualResidual = ToFiniteMetric(
            info.DualResidual,
            "dual residual",
            ref diagnostic);

        // Negative iteration counts are clamped to 0. The native solve time also becomes the
        // result's own duration.
        return new NativeSolveRead(
            new QpSolveResult(
                mappedStatus,
                primal,
                objective,
                primalResidual,
                dualResidual,
                Math.Max(0, info.Iterations),
                ToSolveTime(info.SolveTime),
                nativeStatus,
                diagnostic),
            nativeReportedSetup,
            nativeReportedSolve,
            nativeReportedUpdate,
            nativeReportedPolishing,
            nativeReportedRun);
    }

    /// <summary>
    /// Copies exactly variableCount doubles from the solution's primal pointer, so the native
    /// vector must hold at least that many. With zero variables it succeeds with an empty array
    /// even if the primal pointer is null. Any NaN or infinity fails the whole read.
    /// </summary>
    private static bool TryReadPrimal(
        IntPtr solutionPointer,
        int variableCount,
        out double[] primal,
        out string diagnostic)
    {
        primal = Array.Empty<double>();
        diagnostic = string.Empty;

        if (solutionPointer == IntPtr.Zero)
        {
            diagnostic = "OSQP solve returned no solution block.";
            return false;
        }

        var solution = (OsqpSolution)Marshal.PtrToStructure(
            solutionPointer,
            typeof(OsqpSolution))!;

        if (variableCount == 0)
        {
            return true;
        }

        if (solution.Primal == IntPtr.Zero)
        {
            diagnostic = "OSQP solve returned no primal vector.";
            return false;
        }

        primal = new double[variableCount];
        Marshal.Copy(solution.Primal, primal, 0, primal.Length);
        for (int index = 0; index < primal.Length; index++)
        {
            if (!NumericGuard.IsFinite(primal[index]))
            {
                diagnostic = "OSQP solve returned a non-finite primal value.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Describes a managed CSC matrix to native code using the pinned pointers. MaximumNonZeroCount
    /// is the stored value count, and NonZeroCount -1 marks compressed-column rather than triplet
    /// form. OwnsData 0 leaves the buffers with the managed side, which releases them by unpinning.
    /// </summary>
    private static OsqpCscMatrix CreateCsc(
        SparseCscMatrix matrix,
        IntPtr columnPointers,
        IntPtr rowIndices,
        IntPtr values)
    {
        return new OsqpCscMatrix
        {
            RowCount = matrix.RowCount,
            ColumnCount = matrix.ColumnCount,
            ColumnPointers = columnPointers,
            RowIndices = rowIndices,
            Values = values,
            MaximumNonZeroCount = matrix.Values.Count,
            NonZeroCount = -1,
            OwnsData = 0
        };
    }

    /// <summary>
    /// A null guess succeeds with a null copy, which means no warm start. Otherwise the length must
    /// equal variableCount and every value must be finite; for example, 3 variables with a
    /// 2-element guess fail as InvalidProblem.
    /// </summary>
    private static bool TryCopyWarmStart(
        IReadOnlyList<double>? warmStart,
        int variableCount,
        out double[]? copiedWarmStart,
        out string diagnostic)
    {
        copiedWarmStart = null;
        diagnostic = string.Empty;
        if (warmStart is null)
        {
            return true;
        }

        if (warmStart.Count != variableCount)
        {
            diagnostic = "OSQP warm start length must match the quadratic-program variable count.";
            return false;
        }

        copiedWarmStart = Copy(warmStart);
        for (int index = 0; index < copiedWarmStart.Length; index++)
        {
            if (!NumericGuard.IsFinite(copiedWarmStart[index]))
            {
                diagnostic = "OSQP warm start values must be finite.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Element-by-element copy that accepts any IReadOnlyList, not only arrays.
    /// </summary>
    private static T[] Copy<T>(IReadOnlyList<T> values)
    {
        var copy = new T[values.Count];
        for (int index = 0; index < copy.Length; index++)
        {
            copy[index] = values[index];
        }

        return copy;
    }

    /// <summary>
    /// The status field is a fixed byte buffer holding NUL-terminated ASCII. Bytes up to the first
    /// 0 are decoded and trimmed. A buffer that starts with 0 decodes to empty, and then the
    /// numeric form, such as "status=3", is returned instead.
    /// </summary>
    private static string ReadNativeStatus(OsqpInfo info)
    {
        byte[] bytes = info.Status ?? Array.Empty<byte>();
        int length = 0;
        while (length < bytes.Length && bytes[length] != 0)
        {
            length++;
        }

        string status = Encoding.ASCII.GetString(bytes, 0, length).Trim();
        return string.IsNullOrEmpty(status) ? $"status={info.StatusValue}" : status;
    }

    private static double ToFiniteMetric(double value, string metricName, ref string diagnostic)
    {
        if (NumericGuard.IsFinite(value))
        {
            return value;
        }

        diagnostic = string.IsNullOrEmpty(diagnostic)
            ? $"OSQP returned a non-finite {metricName}; the planner-neutral diagnostic was normalized to zero."
            : diagnostic;
        return 0.0;
    }

    /// <summary>
    /// Converts native seconds to a TimeSpan. NaN, infinity, zero and negative values give zero,
    /// and values beyond TimeSpan's range saturate at MaxValue instead of making FromSeconds throw.
    /// </summary>
    private static TimeSpan ToSolveTime(double seconds)
    {
        if (!NumericGuard.IsFinite(seconds) || seconds <= 0.0)
        {
            return TimeSpan.Zero;
        }

        if (seconds >= TimeSpan.MaxValue.TotalSeconds)
        {
            return TimeSpan.MaxValue;
        }

        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Failure results carry an empty primal, zero metrics and zero iterations. nativeStatus names
    /// the failing call and its code when there is one, such as "setup=7".
    /// </summary>
    private static QpSolveResult CreateFailure(
        QpSolveStatus status,
        string diagnostic,
        string nativeStatus = "")
    {
        return new QpSolveResult(
            status,
            Array.Empty<double>(),
            0.0,
            0.0,
            0.0,
            0,
            TimeSpan.Zero,
            nativeStatus,
            diagnostic);
    }

    /// <summary>
    /// Converts Stopwatch ticks to TimeSpan ticks. When the frequency is not 10 MHz, whole seconds
    /// and the remainder are converted separately, with the remainder scaled in decimal, so the
    /// multiplication cannot overflow a long. At 1 GHz, 2,500,000,000 ticks split into 2 seconds
    /// and 500,000,000, which scales to 5,000,000, for a total of 25,000,000 ticks (2.5 s).
    /// Non-positive input gives zero.
    /// </summary>
    private static TimeSpan FromTimestamp(long elapsedTicks)
    {
        if (elapsedTicks <= 0)
        {
            return TimeSpan.Zero;
        }

        long frequency = Stopwatch.Frequency;
        if (frequency == TimeSpan.TicksPerSecond)
        {
            return TimeSpan.FromTicks(elapsedTicks);
        }

        long wholeSeconds = Math.DivRem(
            elapsedTicks,
            frequency,
            out long remainingTicks);
        long convertedRemainder = (long)((decimal)remainingTicks *
                                        TimeSpan.TicksPerSecond /
                                        frequency);
        return TimeSpan.FromTicks(checked(wholeSeconds * TimeSpan.TicksPerSecond + convertedRemainder));
    }

    /// <summary>
    /// Carries a result out of ReadSolveResult together with the five native-reported durations
    /// that Solve places into the timing record.
    /// </summary>
    private readonly struct NativeSolveRead
    {
        internal NativeSolveRead(
            QpSolveResult result,
            TimeSpan nativeReportedSetup,
            TimeSpan nativeReportedSolve,
            TimeSpan nativeReportedUpdate,
            TimeSpan nativeReportedPolishing,
            TimeSpan nativeReportedRun)
        {
            Result = result;
            NativeReportedSetup = nativeReportedSetup;
            NativeReportedSolve = nativeReportedSolve;
            NativeReportedUpdate = nativeReportedUpdate;
            NativeReportedPolishing = nativeReportedPolishing;
            NativeReportedRun = nativeReportedRun;
        }

        internal QpSolveResult Result { get; }

        internal TimeSpan NativeReportedSetup { get; }

        internal TimeSpan NativeReportedSolve { get; }

        internal TimeSpan NativeReportedUpdate { get; }

        internal TimeSpan NativeReportedPolishing { get; }

        internal TimeSpan NativeReportedRun { get; }
    }

    /// <summary>
    /// Pins managed arrays for the length of one solve and records each handle so Dispose can
    /// release them all. Null or empty arrays get IntPtr.Zero and no handle. Dispose frees in
    /// reverse order, skips handles that are no longer allocated and clears the list, so a second
    /// call does nothing.
    /// </summary>
    private sealed class OsqpPinnedArrays : IDisposable
    {
        private readonly List<GCHandle> handles = new();

        public IntPtr Pin<T>(T[] values) where T : struct
        {
            if (values is null || values.Length == 0)
            {
                return IntPtr.Zero;
            }

            var handle = GCHandle.Alloc(values, GCHandleType.Pinned);
            handles.Add(handle);
            return handle.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            for (int index = handles.Count - 1; index >= 0; index--)
            {
                if (handles[index].IsAllocated)
                {
                    handles[index].Free();
                }
            }

            handles.Clear();
        }
    }
}
