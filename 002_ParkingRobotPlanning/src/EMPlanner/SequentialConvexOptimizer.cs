/*
 * Runs a bounded sequential QP loop for the lateral offset profile over fixed reference stations.
 * Each outer iteration builds a program around the current candidate, solves it with the injected
 * IQpSolver under the remaining time budget, and turns the primal vector back into a candidate. It
 * then passes that candidate through geometry evaluation and solution validation. The latest
 * validated path is kept as a fallback, seeded from the initial iterate when a map is present and
 * no trusted path is given. The loop ends on convergence, a solver or budget stop, or the
 * iteration limit, each mapped to a status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Solves the fixed-station quadratic lateral trajectory problem with bounded
/// sequential convex programming. Every QP subproblem is assembled from the
/// same nonlinear curvature model, and each candidate update is bounded in L.
/// </summary>
public sealed class SequentialConvexOptimizer
{
    /// <summary>
    /// Slack for testing whether the seed covers the first and last reference station, and the
    /// smallest seed spacing treated as a real gap.
    /// </summary>
    private const double StationTolerance = 1.0e-12;

    private readonly IQpSolver _qpSolver;
    private readonly LateralConstraintBuilder _constraintBuilder;
    private readonly LateralGeometryEvaluator _geometryEvaluator;
    private readonly LateralSolutionValidator _solutionValidator;

    /// <summary>
    /// Wires default collaborators; the internal overload accepts replacements and rejects any
    /// null.
    /// </summary>
    public SequentialConvexOptimizer(IQpSolver qpSolver)
        : this(qpSolver, new LateralConstraintBuilder(new LateralObjectiveBuilder()), new LateralGeometryEvaluator(), new LateralSolutionValidator())
    {
    }

    internal SequentialConvexOptimizer(
        IQpSolver qpSolver,
        LateralConstraintBuilder constraintBuilder,
        LateralGeometryEvaluator geometryEvaluator,
        LateralSolutionValidator solutionValidator)
    {
        _qpSolver = qpSolver ?? throw new ArgumentNullException(nameof(qpSolver));
        _constraintBuilder = constraintBuilder ?? throw new ArgumentNullException(nameof(constraintBuilder));
        _geometryEvaluator = geometryEvaluator ?? throw new ArgumentNullException(nameof(geometryEvaluator));
        _solutionValidator = solutionValidator ?? throw new ArgumentNullException(nameof(solutionValidator));
    }

    public LateralPlanningResult Optimize(LateralPlanningInput input, CancellationToken cancellationToken)
    {
        if (input == null)
        {
            return Failed(EmPlanningStatus.InvalidInput, "Lateral planning input is required.");
        }

        if (!TryCreateSettings(input, out var requestedSettings, out var solveBudget, out var convergenceTolerance, out var settingsError))
        {
            return Failed(EmPlanningStatus.InvalidInput, settingsError);
        }

        // A start state is eliminated only when an initial geometric curvature is given; an
        // ArgumentException from its constructor is reported as lateral infeasibility rather than
        // thrown.
        LateralStartStateElimination? startState = null;
        try
        {
            if (input.InitialGeometricCurvaturePerMeter.HasValue)
            {
                startState = new LateralStartStateElimination(input);
            }
        }
        catch (ArgumentException exception)
        {
            return Failed(EmPlanningStatus.LateralInfeasible, exception.Message);
        }

        // primalGuess starts as zeros sized for the full layout; with a start state it becomes the
        // reduced candidate, and later solver outputs are expanded through the same start state,
        // so the warm start and the QP share the reduced space.
        var candidate = CreateInitialIterate(input, startState);
        var primalGuess = new double[new LateralVariableLayout(input.ReferenceStations.Count).VariableCount];
        if (startState != null)
        {
            primalGuess = startState.ReduceCandidate(candidate);
        }

        LateralPath? bestPath = null;
        LateralGeometryValidationObservation? bestObservation = null;
        var bestObjective = 0.0;
        var hasPreviousIteration = false;
        var stopwatch = Stopwatch.StartNew();

        // The initial iterate becomes the fallback only if it evaluates and validates, giving a
        // result for stops before any QP iterate validates. bestObjective stays 0 and
        // hasPreviousIteration false, so it does not count as a previous iteration for
        // convergence.
        if (input.Map != null &&
            input.TrustedPath == null &&
            !cancellationToken.IsCancellationRequested &&
            _geometryEvaluator.TryEvaluate(input, candidate, out LateralGeometryEvaluation? initialGeometry, out _)
            && _solutionValidator.TryValidate(input, candidate, initialGeometry, out var fallbackPath, out var fallbackObservation, out _))
        {
            bestPath = CopyPath(fallbackPath);
            bestObservation = fallbackObservation;
        }

        for (var iteration = 0; iteration < input.Configuration.Solver.MaximumOuterIterations; iteration++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return FallbackOrFailure(bestPath, bestObservation, EmPlanningStatus.Cancelled, "Lateral SQP was cancelled.");
            }

            // The first iteration gets the full budget regardless of time spent validating the
            // initial iterate; later ones get what remains since the stopwatch started, e.g. a 0.2
            // s budget with 0.15 s elapsed leaves 0.05 s.
            var remainingBudget = iteration == 0
                ? solveBudget
                : solveBudget - stopwatch.Elapsed;
            if (remainingBudget <= TimeSpan.Zero)
            {
                return FallbackOrFailure(
                    bestPath,
                    bestObservation,
                    EmPlanningStatus.SolverTimedOut,
                    "Lateral SQP exhausted its solve budget.");
            }

            // A constraint-build failure ends the loop at once rather than trying another
            // iteration.
            if (!_constraintBuilder.TryBuild(input, candidate, out var program, out var buildFailure))
            {
                return FallbackOrFailure(
                    bestPath,
                    bestObservation,
                    EmPlanningStatus.LateralInfeasible,
                    "Lateral SQP constraints are infeasible: " + buildFailure);
            }

            // Every requested setting is reused except the time limit, which shrinks to the
            // remaining budget.
            var iterationSettings = new QpSolverSettings(
                requestedSettings.MaximumIterations,
                requestedSettings.AbsoluteTolerance,
                requestedSettings.RelativeTolerance,
                remainingBudget,
                requestedSettings.EnableWarmStart,
                requestedSettings.EnablePolishing,
                requestedSettings.EnableNativeVerboseOutput,
                requestedSettings.EnableDualityGapTermination);
            var result = _qpSolver.Solve(program, iterationSettings, primalGuess, cancellationToken);
            // Cancellation seen after the solve returns a plain failure even with a fallback;
            // FallbackOrFailure does the same for Cancelled, so every Cancelled status is returned
            // without a path.
            if (cancellationToken.IsCancellationRequested)
            {
                return Failed(EmPlanningStatus.Cancelled, "Lateral SQP was cancelled after the QP solve.");
            }

            if (result == null)
            {
                return FallbackOrFailure(bestPath, bestObservation, EmPlanningStatus.Failed, "The lateral QP solver returned no result.");
            }

            // Iteration or time limits map to SolverTimedOut, infeasibility to LateralInfeasible,
            // an unavailable solver to SolverUnavailable, and any other unsolved status to Failed;
            // each returns the fallback path if one exists.
            if (result.Status == QpSolveStatus.TimeLimit || result.Status == QpSolveStatus.MaximumIterations)
            {
                return FallbackOrFailure(bestPath, bestObservation, EmPlanningStatus.SolverTimedOut, "The lateral QP solver timed out: " + result.Diagnostic);
            }

            if (result.Status == QpSolveStatus.Cancelled)
            {
                return FallbackOrFailure(bestPath, bestObservation, EmPlanningStatus.Cancelled, "The lateral QP solver was cancelled: " + result.Diagnostic);
            }

            if (result.Status == QpSolveStatus.PrimalInfeasible || result.Status == QpSolveStatus.DualInfeasible)
            {
                return FallbackOrFailure(
                    bestPath,
                    bestObservation,
                    EmPlanningStatus.LateralInfeasible,
                    "The lateral QP solver reported infeasibility: " + result.Diagnostic);
            }

            if (result.Status == QpSolveStatus.SolverUnavailable)
            {
                return FallbackOrFailure(
                    bestPath,
                    bestObservation,
                    EmPlanningStatus.SolverUnavailable,
                    "The lateral QP solver is unavailable: " + result.Diagnostic);
            }

            if (result.Status != QpSolveStatus.Solved && result.Status != QpSolveStatus.SolvedInaccurate)
            {
                return FallbackOrFailure(
                    bestPath,
                    bestObservation,
                    EmPlanningStatus.Failed,
                    "The lateral QP solver failed: " + result.Diagnostic);
            }

            // An inaccurate solution counts only if both residuals meet the strict tolerance;
            // otherwise the iteration is spent and the next QP is built around the same candidate
            // and warm start.
            if (result.Status == QpSolveStatus.SolvedInaccurate &&
                !HasStrictResiduals(result, input.Configuration.Solver.StrictResidualTolerance))
            {
                continue;
            }

            // The answer is expanded to the full layout when the start state was eliminated; a
            // wrong-length vector or a failed geometry evaluation skips the iteration.
            var reducedPrimal = startState == null ? result.Primal : startState.Expand(result.Primal);
            if (!TryCreateCandidate(input.ReferenceStations, reducedPrimal, out var nextCandidate) ||
                !_geometryEvaluator.TryEvaluate(input, nextCandidate, out LateralGeometryEvaluation? geometry, out _))
            {
                continue;
            }

            // The corridor check decides only whether nextCandidate becomes the linearization
            // point and warm start; validation, lateral change and the best-path update below
            // still use nextCandidate even outside the corridor.
            var previousCandidate = candidate;
            if (RespectsStaticCorridor(input, nextCandidate))
            {
                candidate = nextCandidate;
                primalGuess = CopyValues(result.Primal);
            }

            if (!_solutionValidator.TryValidate(input, nextCandidate, geometry, out var validatedPath, out var observation, out _))
            {
                continue;
            }

            // Change is measured from the candidate before this iteration, adopted or not. The
            // first validated iteration gets an infinite objective change, so at least two
            // validated iterations are needed to converge.
            var lateralChange = MaximumLateralChange(previousCandidate, nextCandidate);
            var objectiveChange = hasPreviousIteration
                ? RelativeObjectiveImprovement(bestObjective, result.Objective)
                : double.PositiveInfinity;
            // The kept path is the latest validated one, not the lowest-objective one.
            bestPath = CopyPath(validatedPath);
            bestObservation = observation;
            bestObjective = result.Objective;
            hasPreviousIteration = true;

            // Both the largest L change in meters and the relative objective change are compared
            // with StrictResidualTolerance. A converged path whose geometry cannot support the
            // configured minimum speed is returned as SuccessWithFallback with the formatted
            // geometry reason.
            if (lateralChange <= convergenceTolerance &&
                objectiveChange <= convergenceTolerance)
            {
                if (!observation.SupportsConfiguredMinimumSpeed)
                {
                    return new LateralPlanningResult(
                        EmPlanningStatus.SuccessWithFallback,
                        bestPath!,
                        FormatGeometryFallback(observation),
                        observation);
                }

                return new LateralPlanningResult(
                    EmPlanningStatus.Success,
                    bestPath!,
                    string.Empty,
                    observation);
            }
        }

        // Iteration limit reached without convergence: a geometry reason takes priority, then a
        // message that depends on whether any QP iterate validated or only the initial geometry
        // did.
        if (bestPath != null)
        {
            return new LateralPlanningResult(
                EmPlanningStatus.SuccessWithFallback,
                bestPath,
                bestObservation is { SupportsConfiguredMinimumSpeed: false }
                    ? FormatGeometryFallback(bestObservation)
                    : hasPreviousIteration
                        ? "Lateral SQP reached its outer-iteration limit before strict convergence."
                        : "No optimized candidate passed validation; using independently validated initial geometry.",
                bestObservation);
        }

        return Failed(EmPlanningStatus.LateralInfeasible, "No independently validated lateral candidate was found.");
    }

    private static bool TryCreateSettings(
        LateralPlanningInput input,
        out QpSolverSettings? settings,
        out TimeSpan totalBudget,
        out double convergenceTolerance,
        out string failureReason)
    {
        settings = null;
        totalBudget = TimeSpan.Zero;
        convergenceTolerance = 0.0;
        failureReason = string.Empty;
        var configuration = input.Configuration.Solver;
        var scheduling = input.Configuration.Scheduling;
        var lateral = input.Configuration.Lateral;
        // Rejects missing sub-configurations, a non-positive outer iteration count, and
        // non-positive or non-finite tolerances or timeout.
        if (configuration == null ||
            scheduling == null ||
            lateral == null ||
            configuration.MaximumOuterIterations <= 0 ||
            !IsPositiveFinite(configuration.AbsoluteTolerance) ||
            !IsPositiveFinite(configuration.RelativeTolerance) ||
            !IsPositiveFinite(configuration.StrictResidualTolerance) ||
            !IsPositiveFinite(lateral.SolverTimeoutSeconds))
        {
            failureReason = "The lateral SQP solver configuration is invalid.";
            return false;
        }

        // An ArgumentException raised while building the budget or the settings becomes the
        // failure reason instead of escaping.
        try
        {
            totalBudget = TimeSpan.FromSeconds(lateral.SolverTimeoutSeconds);
            settings = new QpSolverSettings(
                configuration.MaximumOsqpIterations,
                configuration.AbsoluteTolerance,
                configuration.RelativeTolerance,
                totalBudget,
                configuration.WarmStart,
                configuration.Polish,
                configuration.NativeVerbose,
                configuration.EnableDualityGapTermination);
            // The strict residual tolerance doubles as the convergence tolerance for lateral and
            // objective changes.
            convergenceTolerance = configuration.StrictResidualTolerance;
            return true;
        }
        catch (ArgumentException exception)
        {
            failureReason = exception.Message;
            return false;
        }
    }

    private static LateralCandidate CreateInitialIterate(LateralPlanningInput input, LateralStartStateElimination? startState)
    {
        var count = input.ReferenceStations.Count;
        var l = new double[count];
        var dl = new double[count];
        var ddl = new double[count];
        var dddl = new double[count - 1];
        // A seed is used only if it has at least two points and spans the first to last reference
        // station within StationTolerance. Otherwise each L is zero clamped into its corridor
        // interval, e.g. [0.5, 2.0] gives 0.5. ddl stays zero and dddl has one entry per station
        // interval.
        var hasSeed = input.PreviousTrajectorySeed.Count >= 2 &&
                      input.PreviousTrajectorySeed[0].ReferenceS <= input.ReferenceStations[0] + StationTolerance &&
                      input.PreviousTrajectorySeed[^1].ReferenceS >= input.ReferenceStations[^1] - StationTolerance;
        for (var index = 0; index < count; index++)
        {
            var interval = input.Corridor.Stations[index];
            l[index] = hasSeed
                ? InterpolateSeedL(input.PreviousTrajectorySeed, input.ReferenceStations[index])
                : Clamp(0.0, interval.MinimumL, interval.MaximumL);
        }

        // Station zero follows the measured start through the standard Frenet relation dl = (1 −
        // κ·l)·tan(heading error), e.g. κ = 0.1, l = 1 and an error of 0.1 rad give about 0.090. A
        // start state then overrides l, dl and ddl.
        var directionFactor = 1.0 - input.StartProjection.ReferencePoint.GeometricCurvature * input.StartProjection.LateralOffset;
        l[0] = input.StartProjection.LateralOffset;
        dl[0] = directionFactor * Math.Tan(input.StartProjection.HeadingError);
        if (startState != null)
        {
            l[0] = startState.InitialL;
            dl[0] = startState.InitialDL;
            ddl[0] = startState.InitialDDL;
        }

        return new LateralCandidate(input.ReferenceStations, l, dl, ddl, dddl);
    }

    private static bool TryCreateCandidate(
        IReadOnlyList<double> stations,
        IReadOnlyList<double>? primal,
        out LateralCandidate candidate)
    {
        candidate = null!;
        if (primal == null)
        {
            return false;
        }

        try
        {
            // Variables are read through LateralVariableLayout; a primal of the wrong length, or
            // any ArgumentException from layout or candidate construction, returns false.
            var layout = new LateralVariableLayout(stations.Count);
            if (primal.Count != layout.VariableCount)
            {
                return false;
            }

            var l = new double[layout.StationCount];
            var dl = new double[layout.StationCount];
            var ddl = new double[layout.StationCount];
            var dddl = new double[layout.StationCount - 1];
            for (var index = 0; index < layout.StationCount; index++)
            {
                l[index] = primal[layout.L(index)];
                dl[index] = primal[layout.DL(index)];
                ddl[index] = primal[layout.DDL(index)];
            }

            for (var index = 0; index < dddl.Length; index++)
            {
                dddl[index] = primal[layout.DDDL(index)];
            }

            candidate = new LateralCandidate(stations, l, dl, ddl, dddl);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both residuals must be non-negative and within tolerance; NaN residuals fail every
    /// comparison and are rejected.
    /// </summary>
    private static bool HasStrictResiduals(QpSolveResult result, double tolerance)
    {
        return IsPositiveFinite(tolerance)
            && result.PrimalResidual >= 0.0
            && result.DualResidual >= 0.0
            && result.PrimalResidual <= tolerance
            && result.DualResidual <= tolerance;
    }

    /// <summary>
    /// Infinity norm of the change in L only; derivatives are not compared.
    /// </summary>
    private static double MaximumLateralChange(LateralCandidate previous, LateralCandidate current)
    {
        var maximum = 0.0;
        for (var index = 0; index < previous.L.Count; index++)
        {
            maximum = Math.Max(maximum, Math.Abs(current.L[index] - previous.L[index]));
        }

        return maximum;
    }

    /// <summary>
    /// Checks only L against each station's corridor interval widened by the spatial validation
    /// tolerance on both sides.
    /// </summary>
    private static bool RespectsStaticCorridor(LateralPlanningInput input, LateralCandidate candidate)
    {
        var tolerance = input.Configuration.Validation.SpatialToleranceMeters;
        for (var index = 0; index < candidate.L.Count; index++)
        {
            var interval = input.Corridor.Stations[index];
            if (candidate.L[index] < interval.MinimumL - tolerance || candidate.L[index] > interval.MaximumL + tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Absolute change for objectives below 1 in magnitude, relative above: 0.5 to 0.4 gives 0.1,
    /// and 200 to 190 gives 0.05.
    /// </summary>
    private static double RelativeObjectiveImprovement(double previous, double current)
    {
        return Math.Abs(previous - current) / Math.Max(1.0, Math.Abs(previous));
    }

    private static LateralPlanningResult FallbackOrFailure(
        LateralPath? path,
        LateralGeometryValidationObservation? observation,
        EmPlanningStatus failureStatus,
        string failureReason)
    {
        // Without a path, or on cancellation, the failure status is returned; otherwise the path
        // is reported as SuccessWithFallback, with a geometry reason replacing the given one when
        // the observation cannot support the minimum speed.
        if (failureStatus == EmPlanningStatus.Cancelled || path == null)
        {
            return Failed(failureStatus, failureReason);
        }

        var reason = observation is { SupportsConfiguredMinimumSpeed: false }
            ? FormatGeometryFallback(observation)
            : failureReason;
        return new LateralPlanningResult(
            EmPlanningStatus.SuccessWithFallback,
            path,
            reason,
            observation);
    }

    private static string FormatGeometryFallback(LateralGeometryValidationObservation observation)
    {
        // Builds a semicolon-separated key=value reason with round-trip invariant-culture numbers;
        // the TargetSpeed field carries MinimumExecutableSpeedMetersPerSecond.
        return "GeometrySpeedInfeasible;Peak=" +
               observation.MaximumAbsoluteSpatialGradientPerSquareMeter.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
               ";PeakIntervalIndex=" +
               observation.PeakIntervalIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               ";PeakStartPathS=" +
               observation.PeakStartPathS.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
               ";PeakEndPathS=" +
               observation.PeakEndPathS.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
               ";MaximumExecutableSpeed=" +
               observation.MaximumExecutableSpeedMetersPerSecond.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
               ";TargetSpeed=" +
               observation.MinimumExecutableSpeedMetersPerSecond.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static LateralPlanningResult Failed(EmPlanningStatus status, string reason)
    {
        return new LateralPlanningResult(status, null, reason);
    }

    private static LateralPath CopyPath(LateralPath source)
    {
        // Copies every point into a new LateralPath, so the kept fallback does not share point
        // objects with the validator's output.
        var copy = new List<LateralPathPoint>(source.Points.Count);
        for (var index = 0; index < source.Points.Count; index++)
        {
            var point = source.Points[index];
            copy.Add(new LateralPathPoint(
                point.ReferenceS,
                point.PathS,
                point.L,
                point.DL,
                point.DDL,
                point.DDDL,
                point.X,
                point.Y,
                point.VehicleYaw,
                point.GeometricCurvature,
                point.VehicleCurvature,
                point.VehicleCurvatureDerivative));
        }

        return new LateralPath(copy, true);
    }

    private static double[] CopyValues(IReadOnlyList<double> source)
    {
        // primalGuess gets its own array rather than holding the solver result's list.
        var copy = new double[source.Count];
        for (var index = 0; index < source.Count; index++)
        {
            copy[index] = source[index];
        }

        return copy;
    }

    private static double InterpolateSeedL(IReadOnlyList<FrenetProjection> seed, double referenceS)
    {
        // Below the first seed station the first offset is returned, beyond the last the last
        // offset; otherwise the first seed point at or past referenceS brackets the value.
        if (referenceS <= seed[0].ReferenceS)
        {
            return seed[0].LateralOffset;
        }

        for (var index = 1; index < seed.Count; index++)
        {
            if (referenceS <= seed[index].ReferenceS)
            {
                var left = seed[index - 1];
                var right = seed[index];
                var gap = right.ReferenceS - left.ReferenceS;
                // A gap within StationTolerance returns the right offset instead of dividing by
                // it. E.g. (0 m, 0.2) and (2 m, 0.6) at 0.5 m give 0.3.
                if (gap <= StationTolerance)
                {
                    return right.LateralOffset;
                }

                return left.LateralOffset + (right.LateralOffset - left.LateralOffset) * (referenceS - left.ReferenceS) / gap;
            }
        }

        return seed[seed.Count - 1].LateralOffset;
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        // Argument order is value first; if minimum exceeds maximum the result is minimum.
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    private static bool IsPositiveFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
    }
}
