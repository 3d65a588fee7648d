/*
 * Runs a bounded sequential trust-region optimization over longitudinal knot states: position,
 * speed and acceleration at each knot, and jerk on each interval. Optimize first checks the input,
 * settings and time budget, then gets a speed envelope and a strictly validated anchor, which is
 * either the schedule's strict reference or a seed built here. Each outer pass builds a trust
 * region and a trusted QP around the current best candidate and calls SolveTrustedProblem, which
 * runs at most two solver calls. A solution replaces the anchor only after the QP audit and strict
 * validation pass and the objective does not get worse. Time comes from a shared component
 * deadline when one is given and from a local stopwatch otherwise. Every return from Optimize
 * passes through CompleteResult, which closes the preparation statistics exactly once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Optimizes longitudinal knot states with the previous strict candidate retained as the trust-region center.
/// </summary>
public sealed class SequentialLongitudinalOptimizer
{
    /// <summary>
    /// Subtracted from the remaining time, together with the post-solve reserve, to get the time
    /// limit for each solver call. For example, 500 ms remaining with a 100 ms reserve leaves 340
    /// ms for the solver. The value is also written into every trace entry.
    /// </summary>
    private static readonly TimeSpan QpCallOverheadGuard =
        TimeSpan.FromMilliseconds(60.0);
    /// <summary>
    /// Caps how many solver results can replace the anchor in one run. It is combined with the
    /// configured outer-iteration count through Math.Min, both in TryCreateSettings and again in
    /// Optimize.
    /// </summary>
    private const int MaximumAcceptedAnchorUpdates = 5;
    /// <summary>
    /// Hard cap on solver calls across the whole run, retries included. The outer loop checks it,
    /// and SolveTrustedProblem receives whatever calls are left.
    /// </summary>
    private const int MaximumQpSolveCalls = 12;
    /// <summary>
    /// Smallest trust-region width accepted. It is passed both to the trust-region builder and to
    /// CanShrinkTo before each shrink.
    /// </summary>
    private const double MinimumTrustRegionWidthMeters = 0.001;
    /// <summary>
    /// Relative slack used by IsObjectiveAccepted. It is scaled by max(1, |anchor objective|), so
    /// very small objectives get an absolute slack of 1e-9.
    /// </summary>
    private const double ObjectiveAcceptanceRelativeTolerance = 1.0e-9;
    /// <summary>
    /// On the retry attempt, the absolute and relative tolerances are set to the smaller of the
    /// configured value and this one. Because of Math.Min the retry never loosens a tolerance that
    /// is already tighter.
    /// </summary>
    private const double HighPrecisionRetryTolerance = 1.0e-5;
    /// <summary>
    /// Also serves as the general small tolerance in this class. It is used when comparing a
    /// precomputed envelope, when testing for speed-cap overshoot in seeds, when checking for
    /// uniform time steps and zero initial acceleration, and when rejecting a degenerate null-space
    /// direction.
    /// </summary>
    private const double PrecomputedSpeedLimitTolerance = 1.0e-12;
    /// <summary>
    /// Scales tried in order for each anchor update. After a SuccessWithFallback, the loop moves to
    /// the next scale only if CanShrinkTo allows it. After a promotion the scale loop restarts at
    /// 1.0 around the new anchor.
    /// </summary>
    private static readonly double[] TrustRegionScales = new[]
    {
        1.0, 0.5, 0.25, 0.125
    };

    /// <summary>
    /// Called once per solve attempt, so at most twice per SolveTrustedProblem call and at most
    /// MaximumQpSolveCalls times per run.
    /// </summary>
    private readonly IQpSolver _qpSolver;
    /// <summary>
    /// Used only when the caller does not pass a compatible precomputed envelope.
    /// </summary>
    private readonly PathSpeedLimitBuilder _speedLimitBuilder;
    /// <summary>
    /// Created per optimizer instance; neither constructor lets a caller replace it.
    /// </summary>
    private readonly LongitudinalEnvelopeTrustRegionBuilder _trustRegionBuilder =
        new LongitudinalEnvelopeTrustRegionBuilder();
    /// <summary>
    /// Builds the trusted QP around the current best candidate and trust region, using the strict
    /// residual tolerance.
    /// </summary>
    private readonly LongitudinalConstraintBuilder _constraintBuilder;
    /// <summary>
    /// Strict gate for everything that can become an anchor: a supplied reference, the initial
    /// seed, each solver candidate, and the structured exact-stop seeds.
    /// </summary>
    private readonly LongitudinalSolutionValidator _solutionValidator;

    /// <summary>
    /// Wires the default collaborators; the constraint builder gets its own new objective builder.
    /// </summary>
    public SequentialLongitudinalOptimizer(IQpSolver qpSolver)
        : this(
            qpSolver,
            new PathSpeedLimitBuilder(),
            new LongitudinalConstraintBuilder(new LongitudinalObjectiveBuilder()),
            new LongitudinalSolutionValidator())
    {
    }

    /// <summary>
    /// Lets a caller inject collaborators. Any null argument throws ArgumentNullException before
    /// the object is usable.
    /// </summary>
    internal SequentialLongitudinalOptimizer(
        IQpSolver qpSolver,
        PathSpeedLimitBuilder speedLimitBuilder,
        LongitudinalConstraintBuilder constraintBuilder,
        LongitudinalSolutionValidator solutionValidator)
    {
        _qpSolver = qpSolver ?? throw new ArgumentNullException(nameof(qpSolver));
        _speedLimitBuilder = speedLimitBuilder ?? throw new ArgumentNullException(nameof(speedLimitBuilder));
        _constraintBuilder = constraintBuilder ?? throw new ArgumentNullException(nameof(constraintBuilder));
        _solutionValidator = solutionValidator ?? throw new ArgumentNullException(nameof(solutionValidator));
    }

    /// <summary>
    /// Runs with no precomputed envelope and no shared deadline, so time is limited only by the
    /// configured solver timeout on a local stopwatch.
    /// </summary>
    public LongitudinalPlanningResult Optimize(
        LongitudinalPlanningInput input,
        CancellationToken cancellationToken)
    {
        return Optimize(input, null, null, cancellationToken);
    }

    /// <summary>
    /// Runs under a shared component deadline and always builds the speed envelope itself.
    /// </summary>
    internal LongitudinalPlanningResult Optimize(
        LongitudinalPlanningInput input,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken)
    {
        return Optimize(input, null, componentDeadline, cancellationToken);
    }

    /// <summary>
    /// Full entry point. Checks run in a fixed order: null input, cancellation, expired deadline,
    /// settings, deadline clamp, envelope, anchor, then the trust-region loop. The order decides
    /// which status the caller sees. For example, a cancelled call with bad settings returns
    /// Cancelled, not InvalidInput.
    /// </summary>
    internal LongitudinalPlanningResult Optimize(
        LongitudinalPlanningInput input,
        PathSpeedLimit precomputedSpeedLimit,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken)
    {
        // Created before any check so that every early return can still build a result;
        // CompleteResult throws if either object is null.
        var preparationStatistics = new LongitudinalPreparationStatistics();
        var solveTrace = new LongitudinalSolveTrace();
        // StartOptimizer has to run before any CompleteResult call on the deadline path, because
        // CompleteResult throws InvalidOperationException when no start offset is recorded.
        if (componentDeadline != null)
        {
            var openedTimestamp = componentDeadline.Now();
            preparationStatistics.StartOptimizer(openedTimestamp, componentDeadline);
        }

        // Taken from the deadline clock when one exists, otherwise in Stopwatch ticks. It opens
        // the optimizer-preflight phase recorded after the anchor is chosen.
        var operationStart = componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
        if (input == null)
        {
            return CompleteResult(
                EmPlanningStatus.InvalidInput,
                null,
                "Longitudinal planning input is required.",
                solveTrace,
                preparationStatistics,
                componentDeadline);
        }
        if (cancellationToken.IsCancellationRequested)
        {
            return CompleteResult(
                EmPlanningStatus.Cancelled,
                null,
                "Longitudinal optimization was cancelled.",
                solveTrace,
                preparationStatistics,
                componentDeadline);
        }
        // An expired shared deadline is reported as SolverTimedOut, not as an input problem, even
        // though nothing has been solved yet.
        if (componentDeadline != null && componentDeadline.IsExpired)
        {
            return CompleteResult(
                EmPlanningStatus.SolverTimedOut,
                null,
                "The shared longitudinal component deadline expired before optimizer preparation.",
                solveTrace,
                preparationStatistics,
                componentDeadline);
        }
        // Produces the normal solver settings, a local budget equal to the solver timeout minus
        // the time spent building the reference, the strict residual tolerance, and the
        // outer-iteration limit.
        if (!TryCreateSettings(
            input,
            out var normalSettings,
            out var totalBudget,
            out var convergenceTolerance,
            out var iterationLimit,
            out var settingsFailure))
        {
            return CompleteResult(
                EmPlanningStatus.InvalidInput,
                null,
                settingsFailure,
                solveTrace,
                preparationStatistics,
                componentDeadline);
        }
        // With a shared deadline, the local budget is lowered to what the component has left. For
        // example, a 0.5 s timeout with 0.1 s of reference time gives 0.4 s; if the deadline has
        // 0.25 s left, the budget becomes 0.25 s.
        if (componentDeadline != null)
        {
            var componentBudget = componentDeadline.Remaining;
            // Checked again here because the deadline can expire while the settings are being
            // prepared.
            if (componentBudget <= TimeSpan.Zero)
            {
                return CompleteResult(
                    EmPlanningStatus.SolverTimedOut,
                    null,
                    "The shared longitudinal component deadline expired before optimizer preparation.",
                    solveTrace,
                    preparationStatistics,
                    componentDeadline);
            }
            if (componentBudget < totalBudget)
            {
                totalBudget = componentBudget;
            }
        }
        PathSpeedLimit speedLimit;
        // The envelope is either built here, in which case any non-success status and its text are
        // returned unchanged, or reused after a compatibility check.
        if (precomputedSpeedLimit == null)
        {
            var status = _speedLimitBuilder.Build(input, out speedLimit, out var failure);
            if (status != EmPlanningStatus.Success)
            {
                return CompleteResult(
                    status,
                    null,
                    failure,
                    solveTrace,
                    preparationStatistics,
                    componentDeadline);
            }
        }
        else
        {
            if (!IsCompatiblePrecomputedSpeedLimit(input, precomputedSpeedLimit))
            {
                return CompleteResult(
                    EmPlanningStatus.InvalidInput,
                    null,
                    "The supplied longitudinal speed envelope does not match the planning input.",
                    solveTrace,
                    preparationStatistics,
                    componentDeadline);
            }
            // A compatible precomputed envelope is used as given; its per-sample limits are not
            // rebuilt.
            speedLimit = precomputedSpeedLimit;
        }

        // Started after preparation, so the local budget does not include preflight time. When a
        // shared deadline exists, RemainingBudget ignores this stopwatch.
        var stopwatch = Stopwatch.StartNew();
        LongitudinalCandidate anchor;
        // Full-direction exact-stop planning must use the schedule's strict reference.
        // CreateExactStopSeed throws for full-direction scope, so this branch keeps that
        // combination off the seed path.
        if (input.PlanningScope == EmPlanningScope.FullDirectionSegment &&
            input.Mode == EmLongitudinalMode.ExactStopAtBoundary)
        {
            anchor = input.KnotSchedule.StrictReference;
            if (anchor == null)
            {
                return CompleteResult(
                    EmPlanningStatus.InvalidInput,
                    null,
                    "Full-direction exact-stop planning requires an owned strict reference.",
                    solveTrace,
                    preparationStatistics,
                    componentDeadline);
            }
            // A prevalidated reference is used as it is. Otherwise the validator's output replaces
            // the reference, and a failure returns the validator's own status.
            if (!input.KnotSchedule.StrictReferenceIsPrevalidated)
            {
                // Directly supplied references are not silently promoted;
                // they must pass strict validation first.
                if (!_solutionValidator.TryValidate(
                    input,
                    speedLimit,
                    anchor,
                    out var validatedReference,
                    out var validationStatus,
                    out var referenceFailure))
                {
                    return CompleteResult(
                        validationStatus,
                        null,
                        "The owned strict reference failed production preflight: " + referenceFailure,
                        solveTrace,
                        preparationStatistics,
                        componentDeadline);
                }
                anchor = validatedReference;
            }
        }
        else
        {
            // The validator's output, not the raw seed, becomes the anchor. A seed that fails
            // validation ends the run with the validator's status and no candidate.
            var initialIterate = CreateInitialIterate(input, speedLimit);
            if (!_solutionValidator.TryValidate(
                input,
                speedLimit,
                initialIterate,
                out anchor,
                out var validationStatus,
                out var failureReason))
            {
                return CompleteResult(
                    validationStatus,
                    null,
                    "No strictly validated longitudinal candidate was found. " + failureReason,
                    solveTrace,
                    preparationStatistics,
                    componentDeadline);
            }
        }

        // bestCandidate is both the trust-region center and the QP warm start. It changes only
        // when a solve attempt is accepted, which is why the result can fall back to it on a
        // timeout.
        var bestCandidate = CopyCandidate(anchor);
        // Knot index passed to the trust-region builder and to both QP feasibility audits.
        var stabilizationStart = GetStabilizationStart(input);
        var totalQpSolveCount = 0;
        var trustShrinkCount = 0;
        var acceptedAnchorCount = 0;
        var bestTrustScale = 1.0;
        // lastRejection always holds the most recent failure text for the run diagnostic.
        // phaseCode names the stage reported when the deadline expires at the top of a scale.
        var lastRejection = string.Empty;
        var phaseCode = "strict-reference preflight";
        // Limits promotions to the smaller of 5 and the iteration limit. For example,
        // MaximumOuterIterations = 3 allows at most three anchor updates.
        var candidateLimit = Math.Min(
            MaximumAcceptedAnchorUpdates,
            iterationLimit);
        // Records preflight as one exclusive phase from operationStart to now, with zero visits.
        if (componentDeadline != null)
        {
            var closingTimestamp = componentDeadline.Now();
            preparationStatistics.RecordPhase(
                "optimizer-preflight",
                operationStart,
                closingTimestamp,
                "completed",
                "exclusive",
                visitCount: 0,
                componentDeadline);
        }

        // Each outer pass tries to produce one promotion. The loop ends when the promotion cap or
        // the solve-call cap is reached, or when a whole pass of scales promotes nothing.
        while (acceptedAnchorCount < candidateLimit &&
               totalQpSolveCount < MaximumQpSolveCalls)
        {
            var candidateImproved = false;
            for (var scaleIndex = 0; scaleIndex < TrustRegionScales.Length; scaleIndex++)
            {
                var trustScale = TrustRegionScales[scaleIndex];
                // Holds the last scale tried, which is not necessarily the scale of the last
                // promotion. It is reported as trustScale in the diagnostic.
                bestTrustScale = trustScale;
                // Cancellation and budget are checked at every scale, before any trust-region or
                // QP work starts.
                if (cancellationToken.IsCancellationRequested ||
                    RemainingBudget(totalBudget, stopwatch, componentDeadline) <= TimeSpan.Zero)
                {
                    // Only a deadline expiry marks the statistics as truncated (ordinal 0);
                    // cancellation leaves lastRejection unchanged.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        lastRejection =
                            "The shared longitudinal component deadline expired during " +
                            phaseCode + ".";
                        RecordComponentExpiry(componentDeadline, preparationStatistics, 0);
                    }
                    // FinishFromAnchor returns Cancelled if cancelled, Success with bestCandidate
                    // if at least one promotion happened, and otherwise the given zero-promotion
                    // status, here SolverTimedOut.
                    return FinishFromAnchor(
                        bestCandidate,
                        acceptedAnchorCount,
                        totalQpSolveCount,
                        trustShrinkCount,
                        bestTrustScale,
                        cancelled: cancellationToken.IsCancellationRequested,
                        lastRejection,
                        solveTrace,
                        zeroPromotionFailureStatus:
                            cancellationToken.IsCancellationRequested
                                ? null
                                : EmPlanningStatus.SolverTimedOut,
                        preparationStatistics,
                        componentDeadline);
                }

                phaseCode = "trust-region construction";
                // The statistics from the builder are merged below whatever status it returns, so
                // partial preparation work is still counted.
                var trustRegionStatus = _trustRegionBuilder.TryBuild(
                    speedLimit,
                    bestCandidate,
                    input.KnotSchedule.ReferencePathS,
                    stabilizationStart,
                    trustScale,
                    MinimumTrustRegionWidthMeters,
                    input.KnotSchedule.StoppingEnvelopeCertificate,
                    componentDeadline,
                    cancellationToken,
                    out var trustRegionPreparation,
                    out var trustRegion,
                    out var trustRegionFailure);
                preparationStatistics.Absorb(trustRegionPreparation);
                // A builder timeout keeps any anchor already promoted, because FinishFromAnchor
                // returns Success when acceptedAnchorCount > 0.
                if (trustRegionStatus == LongitudinalPreparationStatus.SolverTimedOut)
                {
                    lastRejection =
                        "The shared longitudinal component deadline expired during " +
                        "trust-region construction.";
                    return FinishFromAnchor(
                        bestCandidate,
                        acceptedAnchorCount,
                        totalQpSolveCount,
                        trustShrinkCount,
                        bestTrustScale,
                        cancelled: false,
                        lastRejection,
                        solveTrace,
                        EmPlanningStatus.SolverTimedOut,
                        preparationStatistics,
                        componentDeadline);
                }
                // A builder cancellation returns Cancelled with no candidate, even when earlier
                // passes promoted an anchor.
                if (trustRegionStatus == LongitudinalPreparationStatus.Cancelled)
                {
                    return CompleteResult(
                        EmPlanningStatus.Cancelled,
                        null,
                        CreateRunDiagnostic(
                            totalQpSolveCount,
                            trustShrinkCount,
                            acceptedAnchorCount,
                            bestTrustScale,
                            lastRejection,
                            solveTrace),
                        solveTrace,
                        preparationStatistics,
                        componentDeadline);
                }
                // Any other builder failure leaves this pass without a promotion, so the outer
                // loop also ends and the final FinishFromAnchor decides the status.
                if (trustRegionStatus != LongitudinalPreparationStatus.Success)
                {
                    lastRejection = trustRegionFailure;
                    break;
                }

                phaseCode = "trusted-QP construction";
                // Builds the QP for the current trust region from the input, envelope, anchor and
                // strict tolerance; its statistics are merged just as for the trust region.
                var constraintStatus = _constraintBuilder.TryBuildTrusted(
                    input,
                    speedLimit,
                    bestCandidate,
                    trustRegion,
                    convergenceTolerance,
                    componentDeadline,
                    cancellationToken,
                    out var constraintPreparation,
                    out var trustedProblem,
                    out var constraintFailureReason);
                preparationStatistics.Absorb(constraintPreparation);
                if (constraintStatus == LongitudinalPreparationStatus.SolverTimedOut)
                {
                    lastRejection =
                        "The shared longitudinal component deadline expired during " +
                        "trusted-QP construction.";
                    return FinishFromAnchor(
                        bestCandidate,
                        acceptedAnchorCount,
                        totalQpSolveCount,
                        trustShrinkCount,
                        bestTrustScale,
                        cancelled: false,
                        lastRejection,
                        solveTrace,
                        EmPlanningStatus.SolverTimedOut,
                        preparationStatistics,
                        componentDeadline);
                }
                if (constraintStatus == LongitudinalPreparationStatus.Cancelled)
                {
                    return CompleteResult(
                        EmPlanningStatus.Cancelled,
                        null,
                        CreateRunDiagnostic(
                            totalQpSolveCount,
                            trustShrinkCount,
                            acceptedAnchorCount,
                            bestTrustScale,
                            lastRejection,
                            solveTrace),
                        solveTrace,
                        preparationStatistics,
                        componentDeadline);
                }
                if (constraintStatus != LongitudinalPreparationStatus.Success)
                {
                    lastRejection = constraintFailureReason;
                    break;
                }
                // Checked once more after QP construction and before the solve, so construction
                // time that used up the budget never reaches the solver. Ordinal 7 is recorded as
                // the truncated phase.
                if (RemainingBudget(totalBudget, stopwatch, componentDeadline) <= TimeSpan.Zero)
                {
                    lastRejection =
                        "The shared longitudinal component deadline expired during " +
                        "trusted-QP construction.";
                    RecordComponentExpiry(componentDeadline, preparationStatistics, 7);
                    return FinishFromAnchor(
                        bestCandidate,
                        acceptedAnchorCount,
                        totalQpSolveCount,
                        trustShrinkCount,
                        bestTrustScale,
                        cancelled: false,
                        lastRejection,
                        solveTrace,
                        EmPlanningStatus.SolverTimedOut,
                        preparationStatistics,
                        componentDeadline);
                }
                // Refreshes the elapsed and remaining tick counters right before the solver work
                // starts.
                RecordComponentProgress(componentDeadline, preparationStatistics);

                phaseCode = "normal QP solve";
                // Passes the solve calls left under the global cap and the count of calls so far,
                // so trace ordinals continue across the whole run.
                var attemptResult = SolveTrustedProblem(
                    trustedProblem,
                    input,
                    speedLimit,
                    bestCandidate,
                    normalSettings,
                    totalBudget,
                    stopwatch,
                    convergenceTolerance,
                    stabilizationStart,
                    MaximumQpSolveCalls - totalQpSolveCount,
                    solveTrace,
                    totalQpSolveCount,
                    acceptedAnchorCount,
                    trustScale,
                    optionalImprovement: acceptedAnchorCount > 0,
                    componentDeadline,
                    cancellationToken,
                    preparationStatistics);
                // Solve calls are added even when the attempt fails. lastRejection takes the
                // attempt's reason, which is empty on acceptance.
                totalQpSolveCount += attemptResult.SolveCount;
                lastRejection = attemptResult.FailureReason;
                if (attemptResult.Status == EmPlanningStatus.Cancelled)
                {
                    return CompleteResult(
                        EmPlanningStatus.Cancelled,
                        null,
                        CreateRunDiagnostic(
                            totalQpSolveCount,
                            trustShrinkCount,
                            acceptedAnchorCount,
                            bestTrustScale,
                            lastRejection,
                            solveTrace),
                        solveTrace,
                        preparationStatistics,
                        componentDeadline);
                }

                // On acceptance the new candidate becomes the anchor and the scale loop restarts
                // at full width around it.
                if (attemptResult.Accepted)
                {
                    bestCandidate = CopyCandidate(attemptResult.Candidate);
                    acceptedAnchorCount++;
                    candidateImproved = true;
                    break;
                }

                // Any status other than SuccessWithFallback ends the run. For example, NoProgress
                // on the first update returns NoProgress with no candidate; on the second update
                // it returns Success with the first promoted anchor.
                if (attemptResult.Status != EmPlanningStatus.SuccessWithFallback)
                {
                    if (acceptedAnchorCount > 0)
                    {
                        return FinishFromAnchor(
                            bestCandidate,
                            acceptedAnchorCount,
                            totalQpSolveCount,
                            trustShrinkCount,
                            bestTrustScale,
                            cancelled: false,
                            lastRejection,
                            solveTrace,
                            preparationStatistics: preparationStatistics,
                            componentDeadline: componentDeadline);
                    }

                    return CompleteResult(
                        attemptResult.Status,
                        null,
                        CreateRunDiagnostic(
                            totalQpSolveCount,
                            trustShrinkCount,
                            acceptedAnchorCount,
                            bestTrustScale,
                            lastRejection,
                            solveTrace),
                        solveTrace,
                        preparationStatistics,
                        componentDeadline);
                }

                // SuccessWithFallback moves on to the next smaller scale, but only if CanShrinkTo
                // approves. trustShrinkCount counts approved shrinks only. After the last scale no
                // shrink is tried and the pass ends.
                if (scaleIndex + 1 < TrustRegionScales.Length)
                {
                    var nextScale = TrustRegionScales[scaleIndex + 1];
                    if (!trustRegion.CanShrinkTo(
                        nextScale,
                        MinimumTrustRegionWidthMeters,
                        out var shrinkFailure))
                    {
                        lastRejection = shrinkFailure;
                        break;
                    }
                    trustShrinkCount++;
                }
            }

            // A pass with no promotion ends the outer loop.
            if (!candidateImproved)
            {
                break;
            }
        }

        // Normal end after the caps are reached or a pass fails to improve. Cancellation is read
        // again here, so a late cancel still wins over promotions.
        return FinishFromAnchor(
            bestCandidate,
            acceptedAnchorCount,
            totalQpSolveCount,
            trustShrinkCount,
            bestTrustScale,
            cancelled: cancellationToken.IsCancellationRequested,
            lastRejection,
            solveTrace,
            preparationStatistics: preparationStatistics,
            componentDeadline: componentDeadline);
    }

    /// <summary>
    /// The envelope must have at least two samples starting exactly at s = 0, the same
    /// stop-boundary flag, and an upper bound and direction speed limit within 1e-12 of the
    /// input's.
    /// </summary>
    private static bool IsCompatiblePrecomputedSpeedLimit(
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit)
    {
        return speedLimit.PathS.Count >= 2 &&
               speedLimit.PathS[0] == 0.0 &&
               Math.Abs(speedLimit.PathUpperBoundS - input.PathUpperBoundS) <=
                   PrecomputedSpeedLimitTolerance &&
               speedLimit.HasStopBoundary == input.HasStopBoundary &&
               Math.Abs(
                   speedLimit.DirectionMaximumSpeedMetersPerSecond -
                   input.DirectionMaximumSpeedMetersPerSecond) <=
                   PrecomputedSpeedLimitTolerance;
    }

    /// <summary>
    /// Runs up to two solver calls on one trusted QP: a normal solve, then a retry with tightened
    /// tolerances. The result is Success and accepted when a candidate is promoted,
    /// SuccessWithFallback when the caller may shrink the region, and a terminal status otherwise.
    /// Every path after a solver call adds one trace entry.
    /// </summary>
    private TrustedSolveAttempt SolveTrustedProblem(
        QuadraticProgram problem,
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit,
        LongitudinalCandidate anchor,
        QpSolverSettings settings,
        TimeSpan totalBudget,
        Stopwatch stopwatch,
        double strictTolerance,
        int stabilizationStart,
        int remainingCallCount,
        LongitudinalSolveTrace solveTrace,
        int solveOrdinalOffset,
        int anchorUpdateIndex,
        double trustScale,
        bool optionalImprovement,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        LongitudinalPreparationStatistics preparationStatistics)
    {
        var solveCount = 0;
        // The anchor's objective under this QP is the bar a candidate must not exceed. If it is
        // not finite, the method returns LongitudinalInfeasible before any solver call.
        var anchorObjective = EvaluateObjective(problem, ToPrimal(anchor));
        if (!IsFinite(anchorObjective))
        {
            return new TrustedSolveAttempt(
                EmPlanningStatus.LongitudinalInfeasible,
                null,
                solveCount,
                false,
                "The strict anchor objective is non-finite for the trusted QP.");
        }

        // The first warm start is the anchor's primal. It changes only after a first attempt with
        // clean residuals fails promotion; a residual failure keeps the old warm start for the
        // retry.
        var initialPrimal = ToPrimal(anchor);
        var lastRejection = string.Empty;
        for (var attemptIndex = 0; attemptIndex < 2; attemptIndex++)
        {
            // Enforces the global call cap inside the attempt loop. For example, with one call
            // left the retry is refused with SolverTimedOut, carrying the first attempt's
            // rejection text if it set one.
            if (solveCount >= remainingCallCount)
            {
                return new TrustedSolveAttempt(
                    EmPlanningStatus.SolverTimedOut,
                    null,
                    solveCount,
                    false,
                    string.IsNullOrWhiteSpace(lastRejection)
                        ? "The longitudinal QP solve-call cap was reached."
                        : lastRejection);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return new TrustedSolveAttempt(
                    EmPlanningStatus.Cancelled,
                    null,
                    solveCount,
                    false,
                    "Longitudinal optimization was cancelled before the trusted QP solve.");
            }
            // Entry snapshot: taken from the component deadline when one exists, otherwise derived
            // from the local budget and stopwatch.
            var solveEntry = CaptureComponentSnapshot(componentDeadline, totalBudget, stopwatch);
            if (solveEntry.IsExpired)
            {
                return new TrustedSolveAttempt(
                    EmPlanningStatus.SolverTimedOut,
                    null,
                    solveCount,
                    false,
                    "Longitudinal optimization exhausted its shared solve budget.");
            }
            // The reserve is held back for the work after the solve. The solver's time limit is
            // what is left after both the reserve and the 60 ms overhead guard, and it must be
            // positive.
            var postSolveReserve = TimeSpan.FromSeconds(
                input.Configuration.LongitudinalFeasibility.PostSolveReserveSeconds);
            if (!TryGetSolveAdmissionBudget(
                solveEntry.Remaining, postSolveReserve, out var solveBudget))
            {
                return new TrustedSolveAttempt(
                    EmPlanningStatus.SolverTimedOut,
                    null,
                    solveCount,
                    false,
                    "The longitudinal post-solve reserve is unavailable for solver admission.");
            }
            // The admission offset is measured only on the component clock; without a deadline it
            // stays zero and nothing is recorded for it.
            var admissionStartOffset = TimeSpan.Zero;
            if (componentDeadline != null)
            {
                var entryTimestamp = componentDeadline.Now();
                admissionStartOffset = componentDeadline.ToComponentOffset(entryTimestamp);
            }
            var attemptIsRetry = attemptIndex == 1;
            var attemptTolerance = attemptIsRetry
                ? Math.Min(settings.AbsoluteTolerance, HighPrecisionRetryTolerance)
                : settings.AbsoluteTolerance;
            var attemptRelativeTolerance = attemptIsRetry
                ? Math.Min(settings.RelativeTolerance, HighPrecisionRetryTolerance)
                : settings.RelativeTolerance;
            // Each attempt gets fresh settings whose time limit is the admission budget rather
            // than the whole run budget; the other flags are copied unchanged.
            var attemptSettings = new QpSolverSettings(
                settings.MaximumIterations,
                attemptTolerance,
                attemptRelativeTolerance,
                solveBudget,
                settings.EnableWarmStart,
                settings.EnablePolishing,
                settings.EnableNativeVerboseOutput,
                settings.EnableDualityGapTermination);

            long? callStartTimestamp = null;
            long? callEndTimestamp = null;
            var solverCallStartOffset = default(TimeSpan?);
            var canonicalSolverCallEndOffset = default(TimeSpan?);
            QpSolveResult solved;
            TimeSpan solveElapsed;
            // On the deadline path, the call is bracketed by component timestamps so that the
            // solver's duration is measured on the same clock as the deadline.
            if (componentDeadline != null)
            {
                callStartTimestamp = componentDeadline.Now();
                solverCallStartOffset =
                    componentDeadline.ToComponentOffset(callStartTimestamp.Value);
                // Admission is Success only when nothing is cancelled and the call starts strictly
                // before the deadline timestamp.
                var admissionStatus = ClassifySolveAdmission(
                    cancellationToken.IsCancellationRequested,
                    callStartTimestamp.Value,
                    componentDeadline);
                // Records the admission window with the QP variable count as the visit count,
                // mapping any non-success, non-cancel status to truncated.
                preparationStatistics.RecordPhase(
                    "solve-admission",
                    admissionStartOffset,
                    solverCallStartOffset.Value,
                    admissionStatus switch
                    {
                        LongitudinalPreparationStatus.Cancelled => "cancelled",
                        LongitudinalPreparationStatus.Success => "completed",
                        _ => "truncated"
                    },
                    "exclusive",
                    visitCount: problem.VariableCount);
                // A refused admission never calls the solver, so solveCount is not increased and
                // no trace entry is written. The skip hint is set only if no earlier step has set
                // one.
                if (admissionStatus != LongitudinalPreparationStatus.Success)
                {
                    if (string.IsNullOrEmpty(preparationStatistics.SkippedSuccessorHint))
                    {
                        preparationStatistics.SetSkippedSuccessorHint("solver-full-call");
                    }
                    return new TrustedSolveAttempt(
                        admissionStatus == LongitudinalPreparationStatus.Cancelled
                            ? EmPlanningStatus.Cancelled
                            : EmPlanningStatus.SolverTimedOut,
                        null,
                        solveCount,
                        false,
                        admissionStatus == LongitudinalPreparationStatus.Cancelled
                            ? "Longitudinal optimization was cancelled at solver-call admission."
                            : "The shared longitudinal component deadline expired at solver-call admission.");
                }

                solved = _qpSolver.Solve(
                    problem,
                    attemptSettings,
                    initialPrimal,
                    cancellationToken);
                callEndTimestamp = componentDeadline.Now();
                canonicalSolverCallEndOffset =
                    componentDeadline.ToComponentOffset(callEndTimestamp.Value);
                // The whole solver call is recorded as a single-visit completed substep, whatever
                // status the solver returns.
                RecordCompletedSubstep(
                    "solver-full-call",
                    callStartTimestamp.Value,
                    callEndTimestamp.Value,
                    "completed",
                    1,
                    preparationStatistics,
                    componentDeadline);
                solveElapsed = componentDeadline.ElapsedBetween(
                    callStartTimestamp.Value, callEndTimestamp.Value);
            }
            else
            {
                // Without a deadline, a separate stopwatch times the call so that the elapsed
                // value is monotonic.
                var monotonicStopwatch = Stopwatch.StartNew();
                solved = _qpSolver.Solve(
                    problem,
                    attemptSettings,
                    initialPrimal,
                    cancellationToken);
                monotonicStopwatch.Stop();
                solveElapsed = monotonicStopwatch.Elapsed;
            }
            // On the deadline path, elapsed becomes the difference between the component-clock
            // offsets; otherwise the measured value is kept.
            solveElapsed = CanonicalSolverElapsed(
                solverCallStartOffset,
                canonicalSolverCallEndOffset,
                solveElapsed);
            var solveReturn = CaptureComponentSnapshot(componentDeadline, totalBudget, stopwatch);
            // Counted right after the return snapshot, so every trace entry below includes this
            // call.
            solveCount++;
            // The post-solve check substep runs from the solver return to now. Without a deadline,
            // RecordCompletedSubstep records nothing.
            var solverReturnTimestamp =
                callEndTimestamp ?? componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
            var postConstructionTimestamp = componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
            RecordCompletedSubstep(
                "post-solve-deadline-check",
                solverReturnTimestamp,
                postConstructionTimestamp,
                "completed",
                1,
                preparationStatistics,
                componentDeadline);
            // Trace defaults: the objective stays NaN unless promotion evaluation runs, constraint
            // families stay empty unless an audit runs, and the validation observation stays null
            // unless strict validation runs.
            var candidateObjective = double.NaN;
            IReadOnlyList<LongitudinalQpConstraintResidual> constraintFamilies =
                Array.Empty<LongitudinalQpConstraintResidual>();
            LongitudinalCandidateValidationObservation candidateValidation = null;

            // The post-solve reserve is checked before result finiteness, residuals,
            // timeout codes, candidate reconstruction, or strict validation. Expiry
            // before solver return is a timeout, not a normal infeasibility result.
            if (solveReturn.Remaining < postSolveReserve)
            {
                // Unlike the admission path, this hint is set without checking for an earlier one,
                // so it overwrites any hint already present.
                if (componentDeadline != null)
                {
                    preparationStatistics.SetSkippedSuccessorHint("candidate-reconstruction");
                }
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false,
                    "The longitudinal post-solve reserve was exhausted before candidate reconstruction.",
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.SolverTimedOut,
                    null,
                    solveCount,
                    false,
                    "The longitudinal post-solve reserve was exhausted before candidate reconstruction.");
            }
            // A cancel seen after the solver returns is reported as Cancelled, even if the solver
            // produced a usable result.
            if (cancellationToken.IsCancellationRequested)
            {
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false,
                    "Longitudinal optimization was cancelled after the trusted QP solve.",
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.Cancelled,
                    null,
                    solveCount,
                    false,
                    "Longitudinal optimization was cancelled after the trusted QP solve.");
            }
            // A null result is reported as Failed; the trace entry records the null result as
            // well.
            if (solved == null)
            {
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false,
                    "The longitudinal QP solver returned no result.",
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.Failed,
                    null,
                    solveCount,
                    false,
                    "The longitudinal QP solver returned no result.");
            }
            // Solver statuses map as follows: Cancelled to Cancelled, TimeLimit and
            // MaximumIterations to SolverTimedOut, primal or dual infeasibility to
            // LongitudinalInfeasible, unavailable to SolverUnavailable, and anything else that is
            // not solved to Failed. None of these is retried.
            if (solved.Status == QpSolveStatus.Cancelled)
            {
                var rejection =
                    "The longitudinal QP solver was cancelled: " + solved.Diagnostic;
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false, rejection,
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.Cancelled,
                    null,
                    solveCount,
                    false,
                    rejection);
            }
            if (solved.Status == QpSolveStatus.TimeLimit ||
                solved.Status == QpSolveStatus.MaximumIterations)
            {
                var rejection =
                    "The longitudinal QP solver timed out (status=" +
                    solved.NativeStatus +
                    ", iterations=" + solved.Iterations +
                    ", primal=" + solved.PrimalResidual +
                    ", dual=" + solved.DualResidual +
                    "): " + solved.Diagnostic;
                // For a timed-out or iteration-capped solve, the partial primal is audited only
                // for the trace, and only when every value is finite. It is never promoted.
                var residualAuditTimestamp =
                    componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
                LongitudinalQpAuditResult incompleteSolveAudit = null;
                if (TryCreateFiniteCandidate(
                    anchor.KnotTimes,
                    solved.Primal,
                    out var incompleteSolveCandidate))
                {
                    incompleteSolveAudit = LongitudinalQpFeasibilityAudit.Evaluate(
                        problem,
                        incompleteSolveCandidate,
                        strictTolerance,
                        new LongitudinalVariableLayout(incompleteSolveCandidate.KnotTimes.Count),
                        stabilizationStart,
                        hasCertifiedStoppingEnvelope:
                            input.KnotSchedule.StoppingEnvelopeCertificate != null,
                        input.Configuration);
                }
                var residualAuditEndTimestamp =
                    componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
                RecordCompletedSubstep(
                    "diagnostic-qp-residual-audit",
                    residualAuditTimestamp,
                    residualAuditEndTimestamp,
                    "completed",
                    incompleteSolveAudit?.ConstraintFamilies.Count ?? 0,
                    preparationStatistics,
                    componentDeadline);
                constraintFamilies = incompleteSolveAudit?.ConstraintFamilies
                    ?? Array.Empty<LongitudinalQpConstraintResidual>();
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false, rejection,
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.SolverTimedOut,
                    null,
                    solveCount,
                    false,
                    rejection);
            }
            if (solved.Status == QpSolveStatus.PrimalInfeasible ||
                solved.Status == QpSolveStatus.DualInfeasible)
            {
                // The text tags this as a solver numerical anomaly because the QP was built around
                // a strictly validated anchor.
                var rejection =
                    "The preflight-feasible longitudinal QP solver reported infeasibility;" +
                    "solverNumericalAnomaly=true;status=" + solved.NativeStatus +
                    ": " + solved.Diagnostic;
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false, rejection,
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.LongitudinalInfeasible,
                    null,
                    solveCount,
                    false,
                    rejection);
            }
            if (solved.Status == QpSolveStatus.SolverUnavailable)
            {
                var rejection =
                    "The longitudinal QP solver is unavailable: " +
                    solved.Diagnostic;
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false, rejection,
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.SolverUnavailable,
                    null,
                    solveCount,
                    false,
                    rejection);
            }
            // SolvedInaccurate passes this gate but still has to pass the residual check, the QP
            // audit, strict validation and the objective check.
            if (solved.Status != QpSolveStatus.Solved &&
                solved.Status != QpSolveStatus.SolvedInaccurate)
            {
                var rejection =
                    "The longitudinal QP solver failed (status=" +
                    solved.NativeStatus + "): " + solved.Diagnostic;
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false, rejection,
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                return new TrustedSolveAttempt(
                    EmPlanningStatus.Failed,
                    null,
                    solveCount,
                    false,
                    rejection);
            }

            // Both residuals must be non-negative and no larger than the strict tolerance. For
            // example, with tolerance 1e-6, a primal residual of 3e-6 fails. A first-attempt
            // failure falls through to the retry; a retry failure returns SuccessWithFallback.
            if (!HasStrictResiduals(solved, strictTolerance))
            {
                var rejection =
                    "The longitudinal QP solver residual exceeds the strict acceptance tolerance " +
                    "(tolerance=" +
                    strictTolerance.ToString("R", CultureInfo.InvariantCulture) +
                    ", primal=" +
                    solved.PrimalResidual.ToString("R", CultureInfo.InvariantCulture) +
                    ", dual=" +
                    solved.DualResidual.ToString("R", CultureInfo.InvariantCulture) + ").";
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false, rejection,
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                if (attemptIsRetry)
                {
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.SuccessWithFallback,
                        null,
                        solveCount,
                        false,
                        rejection);
                }
            }
            else
            {
                // Return is already a solver-termination boundary. If that return
                // has expired, postprocessing does not need a second expiry probe.
                var returnExpired = solveReturn.IsExpired;
                if (returnExpired)
                {
                    // Only the deadline path marks reconstruction as skipped; the trace entry is
                    // written either way.
                    if (componentDeadline != null)
                    {
                        preparationStatistics.SetSkippedSuccessorHint(
                            "candidate-reconstruction");
                    }
                    RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                        anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                        solveElapsed, solved, anchorObjective, candidateObjective, false,
                        "The shared longitudinal component deadline expired before the solver result could be promoted.",
                        componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                        solverCallStartOffset,
                        canonicalSolverCallEndOffset,
                        constraintFamilies,
                        postSolveReserve,
                        QpCallOverheadGuard,
                        candidateValidation);
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.SolverTimedOut,
                        null,
                        solveCount,
                        false,
                        "The shared longitudinal component deadline expired before the solver result could be promoted.");
                }

                // Reconstruction maps the primal back to knot states through the variable layout.
                // If that fails, SuccessWithFallback is returned at once, even on the first
                // attempt, so no retry follows.
                var reconstructionStart = postConstructionTimestamp;
                if (!TryCreateCandidate(
                    anchor.KnotTimes,
                    solved.Primal,
                    out var solverCandidate))
                {
                    var reconstructionEnd = componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
                    RecordCompletedSubstep(
                        "candidate-reconstruction",
                        reconstructionStart,
                        reconstructionEnd,
                        "truncated",
                        1,
                        preparationStatistics,
                        componentDeadline);
                    if (componentDeadline != null)
                    {
                        preparationStatistics.SetSkippedSuccessorHint("strict-candidate-validation");
                    }
                    const string malformedPrimalRejection =
                        "The solver primal does not match the ST variable layout or contains non-finite values.";
                    RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                        anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                        solveElapsed, solved, anchorObjective, candidateObjective, false,
                        malformedPrimalRejection,
                        componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                        solverCallStartOffset,
                        canonicalSolverCallEndOffset,
                        constraintFamilies,
                        postSolveReserve,
                        QpCallOverheadGuard,
                        candidateValidation);
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.SuccessWithFallback,
                        null,
                        solveCount,
                        false,
                        malformedPrimalRejection);
                }
                var reconstructionCompletion = componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
                RecordCompletedSubstep(
                    "candidate-reconstruction",
                    reconstructionStart,
                    reconstructionCompletion,
                    "completed",
                    1,
                    preparationStatistics,
                    componentDeadline);

                var validationStart = reconstructionCompletion;
                // The fast check audits the candidate against the rows of this QP; its constraint
                // families go into the trace whether it passes or not.
                var fastValidated = TryFastValidateCandidate(
                    problem,
                    solverCandidate,
                    strictTolerance,
                    stabilizationStart,
                    input.Configuration,
                    hasCertifiedStoppingEnvelope:
                        input.KnotSchedule.StoppingEnvelopeCertificate != null,
                    out var qpAudit,
                    out var audit);
                constraintFamilies = qpAudit?.ConstraintFamilies
                    ?? Array.Empty<LongitudinalQpConstraintResidual>();
                // Strict validation runs even when the fast audit has failed, so the trace always
                // gets the validator's observation for a reconstructed candidate.
                var strictValidated = _solutionValidator.TryValidate(
                    input,
                    speedLimit,
                    solverCandidate,
                    out var validatedSolverCandidate,
                    out candidateValidation,
                    out var strictValidationStatus,
                    out var validationFailureReason);
                // In Optimize, NoProgress is a terminal status: it ends the run, returning Success
                // if an earlier update was promoted and NoProgress otherwise.
                if (!strictValidated && strictValidationStatus == EmPlanningStatus.NoProgress)
                {
                    // A no-progress verdict ends this attempt immediately rather
                    // than spending the remaining solve-call budget.
                    RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                        anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                        solveElapsed, solved, anchorObjective, candidateObjective, false,
                        validationFailureReason,
                        componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                        solverCallStartOffset,
                        canonicalSolverCallEndOffset,
                        constraintFamilies,
                        postSolveReserve,
                        QpCallOverheadGuard,
                        candidateValidation);
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.NoProgress,
                        null,
                        solveCount,
                        false,
                        validationFailureReason);
                }
                // Even for numerically inaccurate termination, both the QP audit
                // and strict validation are required before promotion.
                var promotionCandidateValidated = fastValidated;
                // When both checks fail, the audit's reason replaces the validator's. When only
                // strict validation fails, the validator's reason is kept.
                if (!fastValidated)
                {
                    promotionCandidateValidated = false;
                    validationFailureReason = audit;
                }
                if (!strictValidated)
                {
                    promotionCandidateValidated = false;
                }
                var strictValidationEnd = componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
                RecordCompletedSubstep(
                    "strict-candidate-validation",
                    validationStart,
                    strictValidationEnd,
                    "completed",
                    1,
                    preparationStatistics,
                    componentDeadline);
                var objectiveStart = strictValidationEnd;
                // The objective is evaluated on the validator's output, which may differ from the
                // raw solver candidate, and compared against the anchor's objective under the same
                // QP.
                if (promotionCandidateValidated)
                {
                    candidateObjective = EvaluateObjective(
                        problem,
                        ToPrimal(validatedSolverCandidate));
                    if (!IsObjectiveAccepted(anchorObjective, candidateObjective))
                    {
                        promotionCandidateValidated = false;
                        validationFailureReason =
                            "The strictly valid candidate worsens the current trusted-QP objective " +
                            "(anchor=" +
                            anchorObjective.ToString("R", CultureInfo.InvariantCulture) +
                            ", candidate=" +
                            candidateObjective.ToString("R", CultureInfo.InvariantCulture) + ").";
                    }
                }
                // The objective-acceptance substep is recorded even when it was skipped because
                // validation failed.
                var objectiveEnd = componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
                RecordCompletedSubstep(
                    "objective-acceptance",
                    objectiveStart,
                    objectiveEnd,
                    "completed",
                    1,
                    preparationStatistics,
                    componentDeadline);
                // Cancellation and the remaining budget are checked before a
                // candidate can become the next anchor.
                if (promotionCandidateValidated && cancellationToken.IsCancellationRequested)
                {
                    RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                        anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                        solveElapsed, solved, anchorObjective, candidateObjective, false,
                        "Longitudinal optimization was cancelled before strict-anchor promotion.",
                        componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                        solverCallStartOffset,
                        canonicalSolverCallEndOffset,
                        constraintFamilies,
                        postSolveReserve,
                        QpCallOverheadGuard,
                        candidateValidation);
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.Cancelled,
                        null,
                        solveCount,
                        false,
                        "Longitudinal optimization was cancelled before strict-anchor promotion.");
                }
                // A candidate that has passed every check still cannot become the anchor once the
                // budget is used up; the run then falls back to the existing anchor.
                if (promotionCandidateValidated &&
                    RemainingBudget(totalBudget, stopwatch, componentDeadline) <= TimeSpan.Zero)
                {
                    RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                        anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                        solveElapsed, solved, anchorObjective, candidateObjective, false,
                        "Longitudinal optimization exhausted its shared solve budget before strict-anchor promotion.",
                        componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                        solverCallStartOffset,
                        canonicalSolverCallEndOffset,
                        constraintFamilies,
                        postSolveReserve,
                        QpCallOverheadGuard,
                        candidateValidation);
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.SolverTimedOut,
                        null,
                        solveCount,
                        false,
                        "Longitudinal optimization exhausted its shared solve budget before strict-anchor promotion.");
                }
                // Promotion records the commit substep and a trace entry marked promoted, then
                // returns the validator's candidate as accepted.
                if (promotionCandidateValidated)
                {
                    var promotionStart = objectiveEnd;
                    var promotionCompletion = componentDeadline?.Now() ?? Stopwatch.GetTimestamp();
                    RecordCompletedSubstep(
                        "promotion-commit",
                        promotionStart,
                        promotionCompletion,
                        "completed",
                        1,
                        preparationStatistics,
                        componentDeadline);
                    RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                        anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                        solveElapsed, solved, anchorObjective, candidateObjective, true,
                        string.Empty,
                        componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                        solverCallStartOffset,
                        canonicalSolverCallEndOffset,
                        constraintFamilies,
                        postSolveReserve,
                        QpCallOverheadGuard,
                        candidateValidation);
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.Success,
                        validatedSolverCandidate,
                        solveCount,
                        true,
                        string.Empty);
                }

                // A retry that was solved but not promoted gives up this scale with the last
                // reason, letting the caller shrink the region.
                if (attemptIsRetry)
                {
                    RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                        anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                        solveElapsed, solved, anchorObjective, candidateObjective, false,
                        validationFailureReason,
                        componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                        solverCallStartOffset,
                        canonicalSolverCallEndOffset,
                        constraintFamilies,
                        postSolveReserve,
                        QpCallOverheadGuard,
                        candidateValidation);
                    return new TrustedSolveAttempt(
                        EmPlanningStatus.SuccessWithFallback,
                        null,
                        solveCount,
                        false,
                        validationFailureReason);
                }

                // A first attempt that was solved but rejected warm-starts the retry from the raw
                // reconstructed candidate, not from the anchor.
                RecordAttempt(solveTrace, attemptIndex, solveOrdinalOffset, solveCount,
                    anchorUpdateIndex, trustScale, solveBudget, solveEntry, solveReturn,
                    solveElapsed, solved, anchorObjective, candidateObjective, false,
                    validationFailureReason,
                    componentDeadline?.TimestampFrequency ?? Stopwatch.Frequency,
                    solverCallStartOffset,
                    canonicalSolverCallEndOffset,
                    constraintFamilies,
                    postSolveReserve,
                    QpCallOverheadGuard,
                    candidateValidation);
                lastRejection = validationFailureReason;
                initialPrimal = ToPrimal(solverCandidate);
            }
        }

        return new TrustedSolveAttempt(
            EmPlanningStatus.SuccessWithFallback,
            null,
            solveCount,
            false,
            lastRejection);
    }

    /// <summary>
    /// Computes 0.5·xᵀPx + qᵀx from the upper triangle of P in compressed-column form. Diagonal
    /// terms are halved and each off-diagonal entry is counted once at full weight, which stands
    /// for both symmetric halves. For example, P00 = 2, P01 = 1, x = (1, 2) and q = 0 gives 1 + 2 =
    /// 3. A null input, a length mismatch, a non-finite value or overflow all give NaN.
    /// </summary>
    private static double EvaluateObjective(
        QuadraticProgram problem,
        IReadOnlyList<double> primal)
    {
        if (problem == null || primal == null || primal.Count != problem.VariableCount)
        {
            return double.NaN;
        }

        var objective = 0.0;
        var matrix = problem.UpperTriangularP;
        for (var column = 0; column < matrix.ColumnCount; column++)
        {
            var primalColumn = primal[column];
            if (!IsFinite(primalColumn))
            {
                return double.NaN;
            }

            for (var index = matrix.ColumnPointers[column];
                 index < matrix.ColumnPointers[column + 1];
                 index++)
            {
                var row = matrix.RowIndices[index];
                var value = matrix.Values[index] * primal[row] * primalColumn;
                // Row equal to column means a diagonal entry; any other row lies above the
                // diagonal here, so its value stands for both symmetric terms.
                objective += row == column ? 0.5 * value : value;
                if (!IsFinite(objective))
                {
                    return double.NaN;
                }
            }

            objective += problem.LinearCost[column] * primalColumn;
            if (!IsFinite(objective))
            {
                return double.NaN;
            }
        }

        return objective;
    }

    private static bool IsObjectiveAccepted(
        double anchorObjective,
        double candidateObjective)
    {
        if (!IsFinite(anchorObjective) || !IsFinite(candidateObjective))
        {
            return false;
        }
        // For example, anchor 250 gives a slack of 2.5e-7, so 250.0000002 passes; anchor 0.3 gives
        // a slack of 1e-9. A NaN on either side always rejects.
        var tolerance = ObjectiveAcceptanceRelativeTolerance *
                        Math.Max(1.0, Math.Abs(anchorObjective));
        return candidateObjective <= anchorObjective + tolerance;
    }

    /// <summary>
    /// For modes other than exact stop, returns the knot count, an index past every knot.
    /// Full-direction exact stop uses the schedule's terminal hold index. Otherwise the index is
    /// derived from the knot times and the output time step.
    /// </summary>
    private static int GetStabilizationStart(LongitudinalPlanningInput input)
    {
        if (input.Mode != EmLongitudinalMode.ExactStopAtBoundary)
        {
            return input.KnotSchedule.KnotTimes.Count;
        }

        if (input.PlanningScope == EmPlanningScope.FullDirectionSegment)
        {
            return input.KnotSchedule.TerminalHoldStartIndex;
        }

        return LongitudinalTerminalSchedule.GetStabilizationStartIndex(
            input.KnotSchedule.KnotTimes,
            input.Configuration.Scheduling.OutputTimeStepSeconds);
    }

    /// <summary>
    /// Wraps the QP feasibility audit. An ArgumentException from the audit becomes a failure text.
    /// An infeasible result reports the worst row, its category, its residual with unit, and the
    /// tolerance.
    /// </summary>
    private static bool TryFastValidateCandidate(
        QuadraticProgram problem,
        LongitudinalCandidate candidate,
        double strictTolerance,
        int stabilizationStart,
        EmPlannerConfiguration configuration,
        bool hasCertifiedStoppingEnvelope,
        out LongitudinalQpAuditResult audit,
        out string failureReason)
    {
        audit = null;
        failureReason = string.Empty;
        var layout = new LongitudinalVariableLayout(candidate.KnotTimes.Count);
        try
        {
            audit = LongitudinalQpFeasibilityAudit.Evaluate(
                problem,
                candidate,
                strictTolerance,
                layout,
                stabilizationStart,
                hasCertifiedStoppingEnvelope,
                configuration);
        }
        catch (ArgumentException exception)
        {
            failureReason =
                "The candidate cannot be audited against the current trusted QP: " +
                exception.Message;
            return false;
        }
        if (audit.IsFeasible)
        {
            return true;
        }

        failureReason =
            "The candidate violates the current trusted QP;row=" +
            audit.WorstRow.ToString() +
            ";category=" + audit.Category +
            ";residual=" +
            audit.MaximumResidual.ToString("R", CultureInfo.InvariantCulture) +
            audit.Unit +
            ";tolerance=" +
            strictTolerance.ToString("R", CultureInfo.InvariantCulture);
        return false;
    }

    private static string CreateRunDiagnostic(
        int qpSolveCount,
        int trustShrinkCount,
        int acceptedAnchorCount,
        double finalTrustScale,
        string lastRejection,
        LongitudinalSolveTrace solveTrace)
    {
        // For example:
        // "qpSolves=3,trustShrinks=1,acceptedAnchors=1,trustScale=0.5;lastRejection=...;solveTrace=...".
        // Each optional section is left out when its text is blank or empty.
        return "qpSolves=" + qpSolveCount.ToString() +
               ",trustShrinks=" + trustShrinkCount.ToString() +
               ",acceptedAnchors=" + acceptedAnchorCount.ToString() +
               ",trustScale=" + finalTrustScale.ToString("R", CultureInfo.InvariantCulture) +
               (string.IsNullOrWhiteSpace(lastRejection)
                   ? string.Empty
                   : ";lastRejection=" + lastRejection) +
               (string.IsNullOrEmpty(solveTrace.Format())
                   ? string.Empty
                   : ";solveTrace=" + solveTrace.Format());
    }

    /// <summary>
    /// With a deadline, returns the deadline's remaining time and ignores the local budget.
    /// Otherwise returns the budget minus stopwatch time, floored at zero; for example, 0.4 s
    /// budget and 0.45 s elapsed gives zero.
    /// </summary>
    private static TimeSpan RemainingBudget(
        TimeSpan totalBudget,
        Stopwatch stopwatch,
        LongitudinalComponentDeadline componentDeadline)
    {
        if (componentDeadline != null)
        {
            return componentDeadline.Remaining;
        }
        var remaining = totalBudget - stopwatch.Elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Without a deadline, builds the snapshot from the local budget. For example, a 0.4 s budget
    /// with 0.1 s used gives elapsed 0.1 s and remaining 0.3 s; after expiry it gives 0.4 s and 0.
    /// </summary>
    private static LongitudinalDeadlineSnapshot CaptureComponentSnapshot(
        LongitudinalComponentDeadline componentDeadline,
        TimeSpan totalBudget,
        Stopwatch stopwatch)
    {
        if (componentDeadline != null)
        {
            return componentDeadline.Capture();
        }

        var remaining = RemainingBudget(totalBudget, stopwatch, null);
        var elapsed = totalBudget - remaining;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        return LongitudinalDeadlineSnapshot.FromDurations(elapsed, remaining);
    }

    /// <summary>
    /// Prefers component-clock offsets when both exist. An end offset before the start offset
    /// throws, so the solver duration can never come out negative.
    /// </summary>
    internal static TimeSpan CanonicalSolverElapsed(
        TimeSpan? startOffset,
        TimeSpan? endOffset,
        TimeSpan measuredElapsed)
    {
        if (!startOffset.HasValue || !endOffset.HasValue)
        {
            return measuredElapsed;
        }
        if (endOffset.Value < startOffset.Value)
        {
            throw new ArgumentOutOfRangeException(nameof(endOffset));
        }
        return endOffset.Value - startOffset.Value;
    }

    /// <summary>
    /// Passes the remaining time through as the budget; zero or negative remaining time fails with
    /// a zero budget.
    /// </summary>
    internal static bool TryGetOptionalSolveBudget(
        TimeSpan remaining,
        out TimeSpan solveBudget)
    {
        solveBudget = remaining;
        if (solveBudget <= TimeSpan.Zero)
        {
            solveBudget = TimeSpan.Zero;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Budget = remaining − reserve − 60 ms. For example, 1 s remaining with a 0.2 s reserve gives
    /// 0.74 s; 0.25 s remaining with a 0.2 s reserve gives −0.01 s, so it fails. A negative reserve
    /// is rejected as well.
    /// </summary>
    internal static bool TryGetSolveAdmissionBudget(
        TimeSpan remaining,
        TimeSpan postSolveReserve,
        out TimeSpan solveBudget)
    {
        solveBudget = remaining - postSolveReserve - QpCallOverheadGuard;
        if (remaining <= TimeSpan.Zero ||
            postSolveReserve < TimeSpan.Zero ||
            solveBudget <= TimeSpan.Zero)
        {
            solveBudget = TimeSpan.Zero;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Cancellation always wins. Without a deadline only cancellation matters. With one, a start
    /// timestamp equal to the deadline already counts as timed out.
    /// </summary>
    internal static LongitudinalPreparationStatus ClassifySolveAdmission(
        bool cancellationRequested,
        long callStartTimestamp,
        LongitudinalComponentDeadline componentDeadline)
    {
        if (componentDeadline == null)
        {
            return cancellationRequested
                ? LongitudinalPreparationStatus.Cancelled
                : LongitudinalPreparationStatus.Success;
        }
        if (cancellationRequested)
        {
            return LongitudinalPreparationStatus.Cancelled;
        }
        return callStartTimestamp < componentDeadline.DeadlineTimestamp
            ? LongitudinalPreparationStatus.Success
            : LongitudinalPreparationStatus.SolverTimedOut;
    }

    /// <summary>
    /// Budget is the grant minus the time spent building the reference. For example, a 0.5 s grant
    /// with 0.2 s used gives 0.3 s. A negative reference time or a non-positive result fails with
    /// zero.
    /// </summary>
    internal static bool TryGetNormalSolveBudget(
        TimeSpan componentGrant,
        TimeSpan referenceElapsed,
        out TimeSpan solveBudget)
    {
        solveBudget = componentGrant - referenceElapsed;
        if (componentGrant <= TimeSpan.Zero ||
            referenceElapsed < TimeSpan.Zero ||
            solveBudget <= TimeSpan.Zero)
        {
            solveBudget = TimeSpan.Zero;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the inputs, then applies the admission rule to what the grant leaves. For example, a
    /// 0.5 s grant, 0.1 s reference time and 0.1 s reserve gives 0.24 s after the 60 ms guard.
    /// </summary>
    internal static bool TryGetNormalSolveBudget(
        TimeSpan componentGrant,
        TimeSpan referenceElapsed,
        TimeSpan postSolveReserve,
        out TimeSpan solveBudget)
    {
        if (componentGrant <= TimeSpan.Zero ||
            referenceElapsed < TimeSpan.Zero ||
            postSolveReserve < TimeSpan.Zero)
        {
            solveBudget = TimeSpan.Zero;
            return false;
        }

        return TryGetSolveAdmissionBudget(
            componentGrant - referenceElapsed, postSolveReserve, out solveBudget);
    }

    /// <summary>
    /// True when a budget exists and the measured duration is either non-positive or fits in it.
    /// For example, 0.3 s remaining with a 0.35 s measured duration returns false while the budget
    /// is still 0.3 s.
    /// </summary>
    internal static bool TryGetOptionalSolveBudget(
        TimeSpan remaining,
        TimeSpan measuredSolveDuration,
        out TimeSpan solveBudget)
    {
        if (!TryGetOptionalSolveBudget(remaining, out solveBudget))
        {
            return false;
        }

        return measuredSolveDuration <= TimeSpan.Zero ||
               measuredSolveDuration <= solveBudget;
    }

    /// <summary>
    /// Cancellation beats promotions, and promotions beat the zero-promotion status. With no
    /// promotions and no status given, the result is LongitudinalOptimizationNotConverged with no
    /// candidate.
    /// </summary>
    private static LongitudinalPlanningResult FinishFromAnchor(
        LongitudinalCandidate anchor,
        int acceptedAnchorCount,
        int qpSolveCount,
        int trustShrinkCount,
        double finalTrustScale,
        bool cancelled,
        string lastRejection,
        LongitudinalSolveTrace solveTrace,
        EmPlanningStatus? zeroPromotionFailureStatus = null,
        LongitudinalPreparationStatistics preparationStatistics = null,
        LongitudinalComponentDeadline componentDeadline = null)
    {
        var diagnostic = CreateRunDiagnostic(
            qpSolveCount,
            trustShrinkCount,
            acceptedAnchorCount,
            finalTrustScale,
            lastRejection,
            solveTrace);
        if (cancelled)
        {
            return CompleteResult(
                EmPlanningStatus.Cancelled,
                null,
                diagnostic,
                solveTrace,
                preparationStatistics,
                componentDeadline);
        }
        if (acceptedAnchorCount > 0)
        {
            return CompleteResult(
                EmPlanningStatus.Success,
                anchor,
                diagnostic,
                solveTrace,
                preparationStatistics,
                componentDeadline);
        }

        return CompleteResult(
            zeroPromotionFailureStatus ??
                EmPlanningStatus.LongitudinalOptimizationNotConverged,
            null,
            diagnostic,
            solveTrace,
            preparationStatistics,
            componentDeadline);
    }

    /// <summary>
    /// Single exit that builds the result from a snapshot of the trace. On the deadline path it
    /// requires a recorded start, refuses an end that is already recorded (so a second completion
    /// throws), and adds a zero-length finalization phase unless the statistics are truncated.
    /// </summary>
    private static LongitudinalPlanningResult CompleteResult(
        EmPlanningStatus status,
        LongitudinalCandidate candidate,
        string reason,
        LongitudinalSolveTrace solveTrace,
        LongitudinalPreparationStatistics preparationStatistics,
        LongitudinalComponentDeadline componentDeadline)
    {
        if (solveTrace == null)
        {
            throw new ArgumentNullException(nameof(solveTrace));
        }
        if (preparationStatistics == null)
        {
            throw new ArgumentNullException(nameof(preparationStatistics));
        }
        if (componentDeadline != null)
        {
            if (!preparationStatistics.OptimizerStartOffset.HasValue)
            {
                throw new System.InvalidOperationException(
                    "Shared-deadline optimizer completion requires a start boundary.");
            }
            if (preparationStatistics.OptimizerEndOffset.HasValue)
            {
                throw new System.InvalidOperationException(
                    "Optimizer end boundary must be owned by one completion gateway.");
            }
            var closingTimestamp = componentDeadline.Now();
            if (!preparationStatistics.Truncated)
            {
                preparationStatistics.RecordPhase(
                    "optimizer-outcome-finalization",
                    closingTimestamp,
                    closingTimestamp,
                    "completed",
                    "exclusive",
                    visitCount: 1,
                    componentDeadline);
            }
            preparationStatistics.FinishOptimizer(
                closingTimestamp, componentDeadline);
        }
        return new LongitudinalPlanningResult(
            status,
            candidate,
            reason,
            solveTrace.Snapshot(),
            preparationStatistics);
    }

    /// <summary>
    /// The out values get defaults first so that they are defined on every failure path. Config
    /// sections must exist; counts must be positive; absolute tolerance, strict tolerance, timeout
    /// and reserve must be positive and finite; the relative tolerance may be zero.
    /// </summary>
    private static bool TryCreateSettings(
        LongitudinalPlanningInput input,
        out QpSolverSettings settings,
        out TimeSpan totalBudget,
        out double convergenceTolerance,
        out int iterationLimit,
        out string failureReason)
    {
        settings = null;
        totalBudget = TimeSpan.Zero;
        convergenceTolerance = 0.0;
        iterationLimit = 0;
        failureReason = string.Empty;
        if (input.Configuration == null ||
            input.Configuration.LongitudinalSolver == null ||
            input.Configuration.Scheduling == null ||
            input.Configuration.LongitudinalFeasibility == null)
        {
            failureReason = "Longitudinal solver configuration is required.";
            return false;
        }

        var solver = input.Configuration.LongitudinalSolver;
        var scheduling = input.Configuration.Scheduling;
        if (solver.MaximumOuterIterations <= 0 ||
            solver.MaximumOsqpIterations <= 0 ||
            !IsPositiveFinite(solver.AbsoluteTolerance) ||
            !IsNonNegativeFinite(solver.RelativeTolerance) ||
            !IsPositiveFinite(solver.StrictResidualTolerance) ||
            !IsPositiveFinite(scheduling.SolverTimeoutSeconds) ||
            !IsPositiveFinite(input.Configuration.LongitudinalFeasibility.PostSolveReserveSeconds))
        {
            failureReason = "Longitudinal solver configuration is invalid.";
            return false;
        }

        // Any ArgumentException raised while computing the budget or building the settings turns
        // into a failure text instead of propagating.
        try
        {
            // A missing knot schedule counts as zero reference time, so the whole timeout becomes
            // the budget.
            if (!TryGetNormalSolveBudget(
                TimeSpan.FromSeconds(scheduling.SolverTimeoutSeconds),
                input.KnotSchedule?.ReferenceBuildElapsed ?? TimeSpan.Zero,
                out totalBudget))
            {
                failureReason =
                    "The deterministic reference exhausted the caller-owned longitudinal component grant.";
                return false;
            }
            settings = new QpSolverSettings(
                solver.MaximumOsqpIterations,
                solver.AbsoluteTolerance,
                solver.RelativeTolerance,
                totalBudget,
                solver.WarmStart,
                solver.Polish,
                solver.NativeVerbose,
                solver.EnableDualityGapTermination);
            convergenceTolerance = solver.StrictResidualTolerance;
            iterationLimit = Math.Min(
                MaximumAcceptedAnchorUpdates,
                solver.MaximumOuterIterations);
            return true;
        }
        catch (ArgumentException exception)
        {
            failureReason = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Picks a seed by mode. An unknown mode throws ArgumentOutOfRangeException, which Optimize
    /// does not catch.
    /// </summary>
    private LongitudinalCandidate CreateInitialIterate(
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit)
    {
        var times = input.KnotSchedule.KnotTimes;
        switch (input.Mode)
        {
            case EmLongitudinalMode.RollingContinuation:
                return CreateRollingSeed(input, times, speedLimit);
            case EmLongitudinalMode.ApproachStopBoundary:
                return CreateApproachSeed(input, times, speedLimit);
            case EmLongitudinalMode.ExactStopAtBoundary:
                return CreateExactStopSeed(input, times, speedLimit);
            default:
                throw new ArgumentOutOfRangeException(nameof(input.Mode));
        }
    }


    /// <summary>
    /// Delegates unchanged to the envelope seed.
    /// </summary>
    private static LongitudinalCandidate CreateRollingSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        PathSpeedLimit speedLimit)
    {
        return CreateEnvelopeSeed(input, times, speedLimit);
    }

    /// <summary>
    /// Delegates unchanged to the envelope seed; it is also the last fallback for exact-stop
    /// seeding.
    /// </summary>
    private static LongitudinalCandidate CreateApproachSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        PathSpeedLimit speedLimit)
    {
        return CreateEnvelopeSeed(input, times, speedLimit);
    }

    /// <summary>
    /// Steps forward one interval at a time, choosing a constant jerk and integrating exactly, then
    /// rebuilds the whole candidate from the same initial state and jerks.
    /// </summary>
    private static LongitudinalCandidate CreateEnvelopeSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        PathSpeedLimit speedLimit)
    {
        var configuration = input.Configuration.Longitudinal;
        var jerks = new double[times.Count - 1];
        var s = 0.0;
        var u = input.InitialProgressSpeedMetersPerSecond;
        var a = input.InitialAccelerationMetersPerSecondSquared;
        for (var knot = 0; knot < jerks.Length; knot++)
        {
            var duration = times[knot + 1] - times[knot];
            var speedCap = speedLimit.MaximumSpeedAt(Math.Max(0.0, Math.Min(input.PathUpperBoundS, s)));
            // By default the target holds the initial speed under the local cap. Full-direction
            // scope instead takes the smallest of the direction's desired speed, the reference
            // speed at the interval's start knot, and the cap.
            var targetSpeed = Math.Min(input.InitialProgressSpeedMetersPerSecond, speedCap);
            if (input.PlanningScope == EmPlanningScope.FullDirectionSegment)
            {
                var desiredSpeed = input.Direction == CoarsePath.TravelDirection.Forward
                    ? configuration.DesiredForwardSpeedMetersPerSecond
                    : configuration.DesiredReverseSpeedMetersPerSecond;
                var referenceSpeed = input.KnotSchedule.ReferenceSpeedMetersPerSecond[knot];
                targetSpeed = Math.Min(desiredSpeed, Math.Min(referenceSpeed, speedCap));
            }
            // The jerk bounds keep acceleration inside its limits at the end of the interval. The
            // bound below also keeps the end speed non-negative, since u + a·d + 0.5·j·d² ≥ 0
            // gives j ≥ −2(u + a·d)/d².
            var lowerJerk = Math.Max(
                -configuration.MaximumJerkMetersPerSecondCubed,
                (-configuration.MaximumDecelerationMetersPerSecondSquared - a) / duration);
            lowerJerk = Math.Max(lowerJerk, -2.0 * (u + a * duration) / (duration * duration));
            var upperJerk = Math.Min(
                configuration.MaximumJerkMetersPerSecondCubed,
                (configuration.MaximumAccelerationMetersPerSecondSquared - a) / duration);
            // This jerk reaches the target speed at the end of the interval, from u + a·d +
            // 0.5·j·d² = target. For example, u = 1, a = 0, d = 0.1 and target 1.2 gives 40, which
            // is then clamped to the jerk and acceleration limits.
            var jerk = Clamp(2.0 * (targetSpeed - u - a * duration) / (duration * duration), lowerJerk, upperJerk);
            IntegrateStep(s, u, a, jerk, duration, out var nextS, out var nextU, out var nextA);
            // If the end speed breaks the envelope at the end position, bisection finds the
            // largest jerk that fits. If even the lower bound overshoots, the result converges to
            // the lower bound.
            if (nextU > speedLimit.MaximumSpeedAt(Math.Max(0.0, Math.Min(input.PathUpperBoundS, nextS))) +
                PrecomputedSpeedLimitTolerance)
            {
                var lowerFeasibleJerk = lowerJerk;
                var upperFeasibleJerk = jerk;
                for (var iteration = 0; iteration < 48; iteration++)
                {
                    var midpoint = 0.5 * (lowerFeasibleJerk + upperFeasibleJerk);
                    IntegrateStep(
                        s, u, a, midpoint, duration,
                        out var midS, out var midU, out var midA);
                    var speedLimitAtMid = speedLimit.MaximumSpeedAt(
                        Math.Max(0.0, Math.Min(input.PathUpperBoundS, midS)));
                    if (midU <= speedLimitAtMid)
                    {
                        lowerFeasibleJerk = midpoint;
                    }
                    else
                    {
                        upperFeasibleJerk = midpoint;
                    }
                }
                jerk = lowerFeasibleJerk;
                IntegrateStep(s, u, a, jerk, duration,
                    out nextS, out nextU, out nextA);
            }
            jerks[knot] = jerk;
            s = nextS;
            u = nextU;
            a = nextA;
        }

        return LongitudinalCandidate.Integrate(
            times,
            0.0,
            input.InitialProgressSpeedMetersPerSecond,
            input.InitialAccelerationMetersPerSecondSquared,
            jerks);
    }

    /// <summary>
    /// Used only outside full-direction scope. Tries a validated cruise-then-brake profile first,
    /// then the least-squares exact-jerk seed, then the approach seed, which Optimize validates
    /// afterwards.
    /// </summary>
    private LongitudinalCandidate CreateExactStopSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        PathSpeedLimit speedLimit)
    {
        if (input.PlanningScope == EmPlanningScope.FullDirectionSegment)
        {
            throw new InvalidOperationException(
                "Full-direction exact-stop planning requires the initial feasibility projection.");
        }

        var stabilizationStart = LongitudinalTerminalSchedule.GetStabilizationStartIndex(
            times,
            input.Configuration.Scheduling.OutputTimeStepSeconds);
        // Only the knots up to the stabilization start carry motion; the rest are filled with the
        // held stop state.
        var motionTimes = new double[stabilizationStart + 1];
        for (var index = 0; index < motionTimes.Length; index++)
        {
            motionTimes[index] = times[index];
        }

        if (TryCreateCruiseThenBrakeSeed(
            input,
            motionTimes,
            input.StopBoundaryPathS,
            out var cruiseThenBrake))
        {
            var cruiseCandidate = AppendExactStopTail(
                times,
                stabilizationStart,
                input.StopBoundaryPathS,
                cruiseThenBrake);
            if (_solutionValidator.TryValidate(
                input,
                speedLimit,
                cruiseCandidate,
                out var validatedCruiseCandidate,
                out _))
            {
                return validatedCruiseCandidate;
            }
        }

        if (TryCreateExactJerkSeed(
            input,
            times,
            stabilizationStart,
            speedLimit,
            out var structuredSeed))
        {
            return structuredSeed;
        }

        // Fall back to the approach seed when neither structured exact-stop
        // seed validates.
        return CreateApproachSeed(input, times, speedLimit);
    }

    /// <summary>
    /// Builds a closed-form stop: constant-speed steps, then jerkSteps intervals of −j, cruiseSteps
    /// of constant deceleration, and jerkSteps of +j back to zero acceleration. It needs positive
    /// initial speed, zero initial acceleration and uniform steps.
    /// </summary>
    private static bool TryCreateCruiseThenBrakeSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        double stopBoundaryPathS,
        out LongitudinalCandidate candidate)
    {
        candidate = null;
        var initialSpeed = input.InitialProgressSpeedMetersPerSecond;
        var initialAcceleration = input.InitialAccelerationMetersPerSecondSquared;
        if (initialSpeed <= 0.0 ||
            Math.Abs(initialAcceleration) > PrecomputedSpeedLimitTolerance)
        {
            return false;
        }

        var duration = times[1] - times[0];
        for (var index = 1; index < times.Count - 1; index++)
        {
            if (Math.Abs(times[index + 1] - times[index] - duration) >
                PrecomputedSpeedLimitTolerance)
            {
                return false;
            }
        }

        var configuration = input.Configuration.Longitudinal;
        var knotCount = times.Count - 1;
        // For example, a deceleration limit of 1, a jerk limit of 2 and d = 0.1 gives floor(5) =
        // 5, further capped at half the interval count. The checked cast throws OverflowException
        // instead of wrapping.
        var maximumJerkSteps = Math.Min(
            knotCount / 2,
            checked((int)Math.Floor(
                configuration.MaximumDecelerationMetersPerSecondSquared /
                (configuration.MaximumJerkMetersPerSecondCubed * duration))));
        // Longer ramps and shorter cruises are tried first, and the first profile that lands
        // exactly is returned.
        for (var jerkSteps = maximumJerkSteps; jerkSteps >= 1; jerkSteps--)
        {
            for (var cruiseSteps = 0; 2 * jerkSteps + cruiseSteps <= knotCount; cruiseSteps++)
            {
                // The speed lost equals the area under the trapezoidal deceleration, j·k·d·(k +
                // c)·d, so setting it equal to the initial speed gives j.
                var jerk = initialSpeed /
                           (jerkSteps * (jerkSteps + cruiseSteps) * duration * duration);
                var brakingDeceleration = jerk * jerkSteps * duration;
                if (jerk > configuration.MaximumJerkMetersPerSecondCubed +
                    PrecomputedSpeedLimitTolerance ||
                    brakingDeceleration > configuration.MaximumDecelerationMetersPerSecondSquared +
                    PrecomputedSpeedLimitTolerance)
                {
                    continue;
                }

                var motionSteps = 2 * jerkSteps + cruiseSteps;
                // Speed falls along a point-symmetric curve, so the average speed is half the
                // initial speed. For example, v = 1, k = 2, c = 1 and d = 0.1 gives 0.25 m.
                var motionDistance =
                    0.5 * initialSpeed * motionSteps * duration;
                if (motionDistance > stopBoundaryPathS +
                    PrecomputedSpeedLimitTolerance)
                {
                    continue;
                }

                // Leading constant-speed steps cover the gap before braking. The 1e-12 term keeps
                // the floor from rounding down, for instance when 0.3/0.1 evaluates to
                // 2.9999999999999996. The result is clamped so the profile fits.
                var firstJerkIndex = Math.Min(
                    knotCount - motionSteps,
                    Math.Max(
                        0,
                        checked((int)Math.Floor(
                            (stopBoundaryPathS - motionDistance) /
                            (initialSpeed * duration) +
                            PrecomputedSpeedLimitTolerance))));
                var jerks = new double[knotCount];
                var index = firstJerkIndex;
                for (var acceleratingIndex = 0; acceleratingIndex < jerkSteps; acceleratingIndex++)
                {
                    jerks[index++] = -jerk;
                }
                index += cruiseSteps;
                for (var deceleratingIndex = 0; deceleratingIndex < jerkSteps; deceleratingIndex++)
                {
                    jerks[index++] = jerk;
                }

                var motion = LongitudinalCandidate.Integrate(
                    times,
                    0.0,
                    initialSpeed,
                    0.0,
                    jerks);
                var terminalIndex = motion.S.Count - 1;
                // The profile is accepted only if it ends at the boundary at rest, within 1e-10.
                // This holds only when the gap is close to a whole number of v·d steps.
                if (Math.Abs(motion.S[terminalIndex] - stopBoundaryPathS) <= 1.0e-10 &&
                    Math.Abs(motion.U[terminalIndex]) <= 1.0e-10 &&
                    Math.Abs(motion.A[terminalIndex]) <= 1.0e-10)
                {
                    candidate = motion;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Runs with an unreachable deadline, so the null-space scan always runs in full.
    /// </summary>
    private bool TryCreateExactJerkSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        int stabilizationStart,
        PathSpeedLimit speedLimit,
        out LongitudinalCandidate candidate)
    {
        return TryCreateExactJerkSeed(
            input,
            times,
            stabilizationStart,
            speedLimit,
            Stopwatch.StartNew(),
            TimeSpan.MaxValue,
            out candidate);
    }

    /// <summary>
    /// Finds the minimum-norm jerk correction to a reference profile that makes the terminal
    /// acceleration, speed and position match a stop at the boundary. If that correction fails
    /// validation, it then searches directions that keep those terminal values fixed. At least
    /// three motion intervals are needed for the three terminal conditions.
    /// </summary>
    private bool TryCreateExactJerkSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        int stabilizationStart,
        PathSpeedLimit speedLimit,
        Stopwatch stopwatch,
        TimeSpan deadline,
        out LongitudinalCandidate candidate)
    {
        candidate = null;
        var motionIntervalCount = stabilizationStart;
        if (motionIntervalCount < 3)
        {
            return false;
        }

        var motionTimes = new double[stabilizationStart + 1];
        for (var index = 0; index < motionTimes.Length; index++)
        {
            motionTimes[index] = times[index];
        }
        var referenceSeed = CreateScheduleReferenceSeed(input, motionTimes, speedLimit);
        // Integration is linear in jerk for a fixed initial state, so each column is the terminal
        // response to a unit jerk on one interval, starting from rest.
        var influence = new double[3, motionIntervalCount];
        for (var basisIndex = 0; basisIndex < motionIntervalCount; basisIndex++)
        {
            var jerks = new double[motionIntervalCount];
            jerks[basisIndex] = 1.0;
            var response = LongitudinalCandidate.Integrate(
                motionTimes,
                0.0,
                0.0,
                0.0,
                jerks);
            var terminalIndex = response.S.Count - 1;
            influence[0, basisIndex] = response.A[terminalIndex];
            influence[1, basisIndex] = response.U[terminalIndex];
            influence[2, basisIndex] = response.S[terminalIndex];
        }

        var terminalResidual = new[]
        {
            -referenceSeed.A[referenceSeed.A.Count - 1],
            -referenceSeed.U[referenceSeed.U.Count - 1],
            input.StopBoundaryPathS - referenceSeed.S[referenceSeed.S.Count - 1]
        };
        // Builds G·Gᵀ. Solving (G·Gᵀ)·λ = r and adding Gᵀ·λ moves the terminal state by exactly
        // the residual with the smallest jerk change; a singular matrix means no seed.
        var gram = new double[3, 3];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                for (var index = 0; index < motionIntervalCount; index++)
                {
                    gram[row, column] += influence[row, index] * influence[column, index];
                }
            }
        }
        if (!TrySolveThreeByThree(gram, terminalResidual, out var multipliers))
        {
            return false;
        }

        var jerk = new double[motionIntervalCount];
        for (var index = 0; index < motionIntervalCount; index++)
        {
            jerk[index] = referenceSeed.J[index];
            for (var constraint = 0; constraint < 3; constraint++)
            {
                jerk[index] += influence[constraint, index] * multipliers[constraint];
            }
        }

        if (TryValidateExactSeed(input, times, stabilizationStart, speedLimit, jerk, out candidate))
        {
            return true;
        }

        // Search along endpoint-preserving null-space directions for a jerk
        // profile with a smaller violation. The scan is bounded and deterministic.
        var bestJerk = jerk;
        // The violation score guides the search; sample zero reproduces the current best, so the
        // best violation never grows.
        var bestViolation = CalculateExactSeedViolation(
            input,
            speedLimit,
            CreateExactCandidate(input, times, stabilizationStart, jerk));
        var maximumJerk = input.Configuration.Longitudinal.MaximumJerkMetersPerSecondCubed;
        for (var pass = 0; pass < 4; pass++)
        {
            for (var basisIndex = 0; basisIndex < motionIntervalCount; basisIndex++)
            {
                if (HasReachedDeadline(stopwatch, deadline))
                {
                    return false;
                }
                // Each basis vector is projected onto the null space of the terminal map, so
                // moving along it leaves the terminal state unchanged up to rounding.
                var nullspace = CreateEndpointNullspaceDirection(
                    influence, gram, basisIndex);
                if (nullspace == null)
                {
                    continue;
                }

                var localBestJerk = bestJerk;
                var localBestViolation = bestViolation;
                // There are 513 samples spaced maximumJerk/256 apart across [−maximumJerk,
                // maximumJerk]. Ties keep the earlier best because the comparison is strict.
                for (var sample = -256; sample <= 256; sample++)
                {
                    if (HasReachedDeadline(stopwatch, deadline))
                    {
                        return false;
                    }
                    var scale = maximumJerk * sample / 256.0;
                    var sampledJerk = new double[motionIntervalCount];
                    for (var index = 0; index < motionIntervalCount; index++)
                    {
                        sampledJerk[index] = bestJerk[index] + scale * nullspace[index];
                    }
                    var sampledCandidate = CreateExactCandidate(
                        input, times, stabilizationStart, sampledJerk);
                    var sampledViolation = CalculateExactSeedViolation(
                        input, speedLimit, sampledCandidate);
                    if (sampledViolation < localBestViolation)
                    {
                        localBestViolation = sampledViolation;
                        localBestJerk = sampledJerk;
                    }
                }
                bestJerk = localBestJerk;
                bestViolation = localBestViolation;
                // Strict validation is retried after every basis direction, so the scan stops at
                // the first profile that passes.
                if (TryValidateExactSeed(
                    input,
                    times,
                    stabilizationStart,
                    speedLimit,
                    bestJerk,
                    out candidate))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool HasReachedDeadline(Stopwatch stopwatch, TimeSpan deadline)
    {
        return stopwatch.Elapsed >= deadline;
    }

    /// <summary>
    /// Discards the validator's failure text and keeps only the pass result and the candidate.
    /// </summary>
    private bool TryValidateExactSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        int motionStopIndex,
        PathSpeedLimit speedLimit,
        IReadOnlyList<double> jerk,
        out LongitudinalCandidate candidate)
    {
        return TryValidateExactSeed(
            input,
            times,
            motionStopIndex,
            speedLimit,
            jerk,
            out candidate,
            out _);
    }

    /// <summary>
    /// Builds the full candidate with its stop tail and lets the strict validator decide.
    /// </summary>
    private bool TryValidateExactSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        int motionStopIndex,
        PathSpeedLimit speedLimit,
        IReadOnlyList<double> jerk,
        out LongitudinalCandidate candidate,
        out string failureReason)
    {
        var motion = CreateExactCandidate(input, times, motionStopIndex, jerk);
        return _solutionValidator.TryValidate(
            input,
            speedLimit,
            motion,
            out candidate,
            out failureReason);
    }

    /// <summary>
    /// Integrates the jerks over the motion knots from the input's initial state, then fills the
    /// remaining knots with the held stop state.
    /// </summary>
    private static LongitudinalCandidate CreateExactCandidate(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        int motionStopIndex,
        IReadOnlyList<double> jerk)
    {
        var motionTimes = new double[motionStopIndex + 1];
        for (var index = 0; index < motionTimes.Length; index++)
        {
            motionTimes[index] = times[index];
        }
        var motion = LongitudinalCandidate.Integrate(
            motionTimes,
            0.0,
            input.InitialProgressSpeedMetersPerSecond,
            input.InitialAccelerationMetersPerSecondSquared,
            jerk);
        return AppendExactStopTail(times, motionStopIndex, input.StopBoundaryPathS, motion);
    }

    /// <summary>
    /// Uses the same one-interval jerk rule as the envelope seed, but targets the reference speed
    /// at the interval's end knot. Only jerk and acceleration limits are applied.
    /// </summary>
    private static LongitudinalCandidate CreateScheduleReferenceSeed(
        LongitudinalPlanningInput input,
        IReadOnlyList<double> times,
        PathSpeedLimit speedLimit)
    {
        var configuration = input.Configuration.Longitudinal;
        var jerks = new double[times.Count - 1];
        var s = 0.0;
        var u = input.InitialProgressSpeedMetersPerSecond;
        var a = input.InitialAccelerationMetersPerSecondSquared;
        for (var knot = 0; knot < jerks.Length; knot++)
        {
            var duration = times[knot + 1] - times[knot];
            var targetSpeed = input.KnotSchedule.ReferenceSpeedMetersPerSecond[knot + 1];
            var lowerJerk = Math.Max(
                -configuration.MaximumJerkMetersPerSecondCubed,
                (-configuration.MaximumDecelerationMetersPerSecondSquared - a) / duration);
            var upperJerk = Math.Min(
                configuration.MaximumJerkMetersPerSecondCubed,
                (configuration.MaximumAccelerationMetersPerSecondSquared - a) / duration);
            var jerk = Clamp(2.0 * (targetSpeed - u - a * duration) / (duration * duration), lowerJerk, upperJerk);
            jerks[knot] = jerk;
            IntegrateStep(s, u, a, jerk, duration, out s, out u, out a);
        }
        return LongitudinalCandidate.Integrate(times, 0.0, input.InitialProgressSpeedMetersPerSecond,
            input.InitialAccelerationMetersPerSecondSquared, jerks);
    }

    /// <summary>
    /// Computes eᵢ − Gᵀ(G·Gᵀ)⁻¹G·eᵢ, scaled so its largest entry is 1. Returns null when the Gram
    /// matrix is singular or the projection is nearly zero, meaning eᵢ lies in the span of the
    /// terminal map.
    /// </summary>
    private static double[] CreateEndpointNullspaceDirection(
        double[,] influence,
        double[,] gram,
        int basisIndex)
    {
        var motionIntervalCount = influence.GetLength(1);
        var basisResidual = new[]
        {
            influence[0, basisIndex],
            influence[1, basisIndex],
            influence[2, basisIndex]
        };
        if (!TrySolveThreeByThree(gram, basisResidual, out var basisMultipliers))
        {
            return null;
        }

        var direction = new double[motionIntervalCount];
        var maximumMagnitude = 0.0;
        for (var index = 0; index < motionIntervalCount; index++)
        {
            direction[index] = index == basisIndex ? 1.0 : 0.0;
            for (var row = 0; row < 3; row++)
            {
                direction[index] -=
                    influence[row, index] * basisMultipliers[row];
            }
            maximumMagnitude = Math.Max(
                maximumMagnitude, Math.Abs(direction[index]));
        }
        if (maximumMagnitude <= PrecomputedSpeedLimitTolerance)
        {
            return null;
        }
        for (var index = 0; index < motionIntervalCount; index++)
        {
            direction[index] /= maximumMagnitude;
        }
        return direction;
    }

    /// <summary>
    /// Adds the squared excess beyond the kinematic tolerance for each bound: path range, monotonic
    /// position, non-negative speed, acceleration limits, speed envelope, jerk-limited stopping
    /// distance to the boundary, and jerk magnitude. Any non-finite state or failed stopping
    /// calculation returns +∞.
    /// </summary>
    private static double CalculateExactSeedViolation(
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit,
        LongitudinalCandidate candidate)
    {
        var tolerance = input.Configuration.Validation.KinematicTolerance;
        var maximumAccel = input.Configuration.Longitudinal.MaximumAccelerationMetersPerSecondSquared;
        var maximumDecel = input.Configuration.Longitudinal.MaximumDecelerationMetersPerSecondSquared;
        var maximumJerk = input.Configuration.Longitudinal.MaximumJerkMetersPerSecondCubed;
        var violation = 0.0;
        // Starting at −∞ makes the monotonic term zero for the first knot.
        var previousS = double.NegativeInfinity;
        for (var index = 0; index < candidate.S.Count; index++)
        {
            var s = candidate.S[index];
            var u = candidate.U[index];
            var a = candidate.A[index];
            if (!IsFinite(s) || !IsFinite(u) || !IsFinite(a))
            {
                return double.PositiveInfinity;
            }
            violation += SquaredExcess(0.0 - s, tolerance);
            violation += SquaredExcess(s - input.PathUpperBoundS, tolerance);
            violation += SquaredExcess(previousS - s, tolerance);
            violation += SquaredExcess(0.0 - u, tolerance);
            violation += SquaredExcess(a - maximumAccel, tolerance);
            violation += SquaredExcess(-maximumDecel - a, tolerance);
            var speedCap = speedLimit.MaximumSpeedAt(
                Math.Max(0.0, Math.Min(input.PathUpperBoundS, s)));
            violation += SquaredExcess(u - speedCap, tolerance);
            if (!JerkLimitedStoppingMath.TryCalculate(
                u,
                a,
                maximumDecel,
                maximumJerk,
                out var stoppingProfile,
                out _))
            {
                return double.PositiveInfinity;
            }
            // Penalizes any knot whose jerk-limited stopping distance would carry it past the stop
            // boundary.
            violation += SquaredExcess(
                s + stoppingProfile.DistanceMeters - input.StopBoundaryPathS,
                tolerance);
            previousS = s;
        }
        for (var index = 0; index < candidate.J.Count; index++)
        {
            if (!IsFinite(candidate.J[index]))
            {
                return double.PositiveInfinity;
            }
            violation += SquaredExcess(Math.Abs(candidate.J[index]) - maximumJerk, tolerance);
        }
        return violation;
    }

    /// <summary>
    /// For example, an actual value of 0.3 with tolerance 0.1 gives 0.04; anything at or below the
    /// tolerance gives 0.
    /// </summary>
    private static double SquaredExcess(double actual, double tolerance)
    {
        var excess = Math.Max(0.0, actual - tolerance);
        return excess * excess;
    }

    /// <summary>
    /// Copies motion states and jerks up to the stabilization start, then sets every knot from that
    /// index on to s = boundary and zero speed and acceleration, with zero tail jerks from array
    /// initialization.
    /// </summary>
    private static LongitudinalCandidate AppendExactStopTail(
        IReadOnlyList<double> times,
        int stabilizationStart,
        double stopBoundaryPathS,
        LongitudinalCandidate motion)
    {
        var s = new double[times.Count];
        var u = new double[times.Count];
        var a = new double[times.Count];
        var j = new double[times.Count - 1];
        for (int index = 0, count = Math.Min(stabilizationStart + 1, motion.S.Count);
             index < count;
             index++)
        {
            s[index] = motion.S[index];
            u[index] = motion.U[index];
            a[index] = motion.A[index];
        }
        for (var index = 0; index < Math.Min(stabilizationStart, motion.J.Count); index++)
        {
            j[index] = motion.J[index];
        }
        // The knot at stabilizationStart is copied and then overwritten, so the candidate holds
        // the stop state there wherever the motion itself ended.
        for (var index = stabilizationStart; index < times.Count; index++)
        {
            s[index] = stopBoundaryPathS;
            u[index] = 0.0;
            a[index] = 0.0;
        }
        return new LongitudinalCandidate(times, s, u, a, j);
    }

    /// <summary>
    /// Gauss–Jordan elimination with partial pivoting on a 3×4 augmented copy, so the caller's
    /// matrix is untouched. Any pivot at or below 1e-14 returns false.
    /// </summary>
    private static bool TrySolveThreeByThree(
        double[,] matrix,
        IReadOnlyList<double> rightHandSide,
        out double[] solution)
    {
        solution = new double[3];
        var temporary = new double[3, 4];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                temporary[row, column] = matrix[row, column];
            }
            temporary[row, 3] = rightHandSide[row];
        }

        for (var column = 0; column < 3; column++)
        {
            var pivot = column;
            for (var row = column + 1; row < 3; row++)
            {
                if (Math.Abs(temporary[row, column]) > Math.Abs(temporary[pivot, column]))
                {
                    pivot = row;
                }
            }
            if (Math.Abs(temporary[pivot, column]) <= 1.0e-14)
            {
                return false;
            }
            if (pivot != column)
            {
                for (var index = column; index < 4; index++)
                {
                    var value = temporary[column, index];
                    temporary[column, index] = temporary[pivot, index];
                    temporary[pivot, index] = value;
                }
            }
            var divisor = temporary[column, column];
            for (var index = column; index < 4; index++)
            {
                temporary[column, index] /= divisor;
            }
            for (var row = 0; row < 3; row++)
            {
                if (row == column)
                {
                    continue;
                }
                var factor = temporary[row, column];
                for (var index = column; index < 4; index++)
                {
                    temporary[row, index] -= factor * temporary[column, index];
                }
            }
        }
        for (var row = 0; row < 3; row++)
        {
            solution[row] = temporary[row, 3];
        }
        return true;
    }

    /// <summary>
    /// Adds a finiteness check on every state and jerk; it is used only for the diagnostic audit of
    /// incomplete solves.
    /// </summary>
    private static bool TryCreateFiniteCandidate(
        IReadOnlyList<double> times,
        IReadOnlyList<double> primal,
        out LongitudinalCandidate candidate)
    {
        if (!TryCreateCandidate(times, primal, out candidate))
        {
            return false;
        }
        for (var index = 0; index < candidate.S.Count; index++)
        {
            if (!IsFinite(candidate.S[index]) || !IsFinite(candidate.U[index]) ||
                !IsFinite(candidate.A[index]))
            {
                candidate = null;
                return false;
            }
        }
        for (var index = 0; index < candidate.J.Count; index++)
        {
            if (!IsFinite(candidate.J[index]))
            {
                candidate = null;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The primal length must equal the layout's variable count. An ArgumentException from the
    /// layout or the candidate constructor returns false; values are not checked for finiteness.
    /// </summary>
    private static bool TryCreateCandidate(
        IReadOnlyList<double> times,
        IReadOnlyList<double> primal,
        out LongitudinalCandidate candidate)
    {
        candidate = null;
        if (primal == null)
        {
            return false;
        }
        try
        {
            var layout = new LongitudinalVariableLayout(times.Count);
            if (primal.Count != layout.VariableCount)
            {
                return false;
            }
            var s = new double[layout.KnotCount];
            var u = new double[layout.KnotCount];
            var a = new double[layout.KnotCount];
            var j = new double[layout.KnotCount - 1];
            for (var knot = 0; knot < layout.KnotCount; knot++)
            {
                s[knot] = primal[layout.S(knot)];
                u[knot] = primal[layout.U(knot)];
                a[knot] = primal[layout.A(knot)];
            }
            for (var interval = 0; interval < layout.KnotCount - 1; interval++)
            {
                j[interval] = primal[layout.J(interval)];
            }
            candidate = new LongitudinalCandidate(times, s, u, a, j);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Inverse of TryCreateCandidate under the same layout, used for warm starts and for objective
    /// evaluation.
    /// </summary>
    private static double[] ToPrimal(LongitudinalCandidate candidate)
    {
        var layout = new LongitudinalVariableLayout(candidate.KnotTimes.Count);
        var primal = new double[layout.VariableCount];
        for (var knot = 0; knot < layout.KnotCount; knot++)
        {
            primal[layout.S(knot)] = candidate.S[knot];
            primal[layout.U(knot)] = candidate.U[knot];
            primal[layout.A(knot)] = candidate.A[knot];
        }
        for (var interval = 0; interval < layout.KnotCount - 1; interval++)
        {
            primal[layout.J(interval)] = candidate.J[interval];
        }
        return primal;
    }

    /// <summary>
    /// A NaN residual fails because every comparison with NaN is false; the tolerance must itself
    /// be positive and finite.
    /// </summary>
    private static bool HasStrictResiduals(QpSolveResult result, double tolerance)
    {
        return IsPositiveFinite(tolerance) &&
               result.PrimalResidual >= 0.0 &&
               result.DualResidual >= 0.0 &&
               result.PrimalResidual <= tolerance &&
               result.DualResidual <= tolerance;
    }

    /// <summary>
    /// Does nothing without a deadline; every optimizer substep is tagged as exclusive time.
    /// </summary>
    private static void RecordCompletedSubstep(
        string name,
        long startTimestamp,
        long endTimestamp,
        string outcome,
        int visitCount,
        LongitudinalPreparationStatistics preparationStatistics,
        LongitudinalComponentDeadline componentDeadline)
    {
        if (componentDeadline != null)
        {
            preparationStatistics.RecordPhase(
                name,
                startTimestamp,
                endTimestamp,
                outcome,
                "exclusive",
                visitCount,
                componentDeadline);
        }
    }

    /// <summary>
    /// The caller passes its local solve count as anchorUpdateOrdinal, so offset +
    /// anchorUpdateOrdinal is the run-wide one-based solver call number. For example, 2 earlier
    /// calls plus this method's second call gives 4.
    /// </summary>
    private static void RecordAttempt(
        LongitudinalSolveTrace trace,
        int attemptIndex,
        int offset,
        int anchorUpdateOrdinal,
        int anchorUpdateIndex,
        double trustScale,
        TimeSpan budget,
        LongitudinalDeadlineSnapshot entry,
        LongitudinalDeadlineSnapshot exit,
        TimeSpan elapsed,
        QpSolveResult result,
        double anchorObjective,
        double candidateObjective,
        bool anchorPromoted,
        string rejection,
        long timestampFrequency,
        TimeSpan? solverCallStartOffset,
        TimeSpan? solverCallEndOffset,
        IReadOnlyList<LongitudinalQpConstraintResidual> constraintFamilies,
        TimeSpan postSolveReserve,
        TimeSpan qpCallOverheadGuard,
        LongitudinalCandidateValidationObservation candidateValidation)
    {
        trace.Add(
            attemptIndex == 0 ? "normal" : "retry",
            offset + anchorUpdateOrdinal,
            anchorUpdateIndex,
            trustScale,
            budget,
            entry,
            exit,
            elapsed,
            result,
            anchorObjective,
            candidateObjective,
            anchorPromoted,
            rejection,
            timestampFrequency,
            solverCallStartOffset,
            solverCallEndOffset,
            constraintFamilies,
            postSolveReserve,
            qpCallOverheadGuard,
            candidateValidation);
    }

    /// <summary>
    /// Marks the statistics as truncated, so CompleteResult skips the finalization phase record. It
    /// also stores the phase ordinal, the ticks elapsed since the component start, and zero
    /// remaining ticks.
    /// </summary>
    private static void RecordComponentExpiry(
        LongitudinalComponentDeadline componentDeadline,
        LongitudinalPreparationStatistics statistics,
        int truncatedPhaseOrdinal)
    {
        if (componentDeadline == null || statistics == null)
        {
            return;
        }

        var now = componentDeadline.Now();
        statistics.Truncated = true;
        statistics.TruncatedPhaseOrdinal = truncatedPhaseOrdinal;
        statistics.ComponentElapsedTicks = now - componentDeadline.StartTimestamp;
        statistics.ComponentRemainingTicks = 0L;
    }

    /// <summary>
    /// Refreshes the tick counters, flooring the remaining ticks at zero.
    /// </summary>
    private static void RecordComponentProgress(
        LongitudinalComponentDeadline componentDeadline,
        LongitudinalPreparationStatistics statistics)
    {
        if (componentDeadline == null || statistics == null)
        {
            return;
        }

        var now = componentDeadline.Now();
        statistics.ComponentElapsedTicks = now - componentDeadline.StartTimestamp;
        statistics.ComponentRemainingTicks = Math.Max(0L, componentDeadline.DeadlineTimestamp - now);
    }

    /// <summary>
    /// Rebuilds the candidate through its constructor from the source's knot times and state lists.
    /// </summary>
    private static LongitudinalCandidate CopyCandidate(LongitudinalCandidate source)
    {
        return new LongitudinalCandidate(
            source.KnotTimes,
            source.S,
            source.U,
            source.A,
            source.J);
    }

    private static bool IsPositiveFinite(double value)
    {
        return IsFinite(value) && value > 0.0;
    }

    private static bool IsNonNegativeFinite(double value)
    {
        return IsFinite(value) && value >= 0.0;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// If the minimum exceeds the maximum, the minimum wins; this settles conflicting jerk bounds
    /// in the seed builders.
    /// </summary>
    private static double Clamp(double value, double minimum, double maximum)
    {
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    /// <summary>
    /// Exact integration under constant jerk. For example, s = 0, u = 1, a = 0, j = 2 and d = 0.1
    /// gives s ≈ 0.10033, u = 1.01 and a = 0.2.
    /// </summary>
    private static void IntegrateStep(
        double s,
        double u,
        double a,
        double jerk,
        double duration,
        out double nextS,
        out double nextU,
        out double nextA)
    {
        nextS = s + u * duration + 0.5 * a * duration * duration + jerk * duration * duration * duration / 6.0;
        nextU = u + a * duration + 0.5 * jerk * duration * duration;
        nextA = a + jerk * duration;
    }

    /// <summary>
    /// Result of one SolveTrustedProblem call. Accepted is true only together with Success and the
    /// promoted candidate, and a null reason becomes an empty string.
    /// </summary>
    private readonly struct TrustedSolveAttempt
    {
        internal TrustedSolveAttempt(
            EmPlanningStatus status,
            LongitudinalCandidate candidate,
            int solveCount,
            bool accepted,
            string failureReason)
        {
            Status = status;
            Candidate = candidate;
            SolveCount = solveCount;
            Accepted = accepted;
            FailureReason = failureReason ?? string.Empty;
        }

        internal EmPlanningStatus Status { get; }

        internal LongitudinalCandidate Candidate { get; }

        internal int SolveCount { get; }

        internal bool Accepted { get; }

        internal string FailureReason { get; }
    }
}
