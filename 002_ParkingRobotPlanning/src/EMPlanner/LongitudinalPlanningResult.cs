/*
 * Carries the outcome of a longitudinal plan: a status, a candidate that is present exactly when
 * the status is a success, a failure reason, a solve trace and optional preparation statistics.
 * The constructor counts the trace entries whose anchor was promoted. CanAssemble then accepts
 * either a plain success with at least one such anchor or a strict-reference fallback with none.
 * TryCreateStrictReferenceFallback builds that fallback after a failed full-segment exact-stop
 * plan: it checks the schedule's strict reference and wraps it in a SuccessWithFallback result
 * that keeps this result's trace and statistics.
 */
namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class LongitudinalPlanningResult
    {
        /// <summary>
        /// Public form with an empty trace, so AcceptedAnchorCount stays 0 and
        /// IsStrictReferenceFallback stays false, which means results built this way never satisfy
        /// CanAssemble.
        /// </summary>
        public LongitudinalPlanningResult(EmPlanningStatus status, LongitudinalCandidate candidate, string failureReason)
            : this(status, candidate, failureReason, Array.Empty<LongitudinalSolveTraceEntry>())
        {
        }

        internal LongitudinalPlanningResult(
            EmPlanningStatus status,
            LongitudinalCandidate candidate,
            string failureReason,
            IReadOnlyList<LongitudinalSolveTraceEntry> solveTrace,
            LongitudinalPreparationStatistics preparationStatistics = null)
        {
            if (!Enum.IsDefined(typeof(EmPlanningStatus), status))
                throw new ArgumentOutOfRangeException(nameof(status));
            // Success and SuccessWithFallback must carry a candidate, and every other status must
            // not.
            bool success = status == EmPlanningStatus.Success ||
                status == EmPlanningStatus.SuccessWithFallback;
            if (success && candidate == null)
                throw new ArgumentException("Successful longitudinal results require a candidate.", nameof(candidate));
            if (!success && candidate != null)
                throw new ArgumentException("Failed longitudinal results cannot expose a candidate.", nameof(candidate));
            Status = status;
            // The candidate is rebuilt from its arrays instead of keeping the caller's instance.
            Candidate = candidate == null
                ? null
                : new LongitudinalCandidate(
                    candidate.KnotTimes, candidate.S, candidate.U,
                    candidate.A, candidate.J);
            FailureReason = failureReason ?? string.Empty;
            // Trace entries go into a new array, and a null trace gives an empty one; each entry
            // with AnchorPromoted adds one to AcceptedAnchorCount.
            var entries = new LongitudinalSolveTraceEntry[
                solveTrace == null ? 0 : solveTrace.Count];
            for (int index = 0; index < entries.Length; ++index)
            {
                entries[index] = solveTrace[index];
                if (entries[index].AnchorPromoted)
                    ++AcceptedAnchorCount;
            }
            SolveTrace = Array.AsReadOnly(entries);
            // Stored as a Snapshot, or null when no statistics were given.
            PreparationStatistics = preparationStatistics?.Snapshot();
        }

        public EmPlanningStatus Status { get; }
        public LongitudinalCandidate Candidate { get; }
        public string FailureReason { get; }
        internal int AcceptedAnchorCount { get; }
        /// <summary>
        /// Set to true only by the object initializer in TryCreateStrictReferenceFallback.
        /// </summary>
        internal bool IsStrictReferenceFallback { get; private set; }
        internal bool CanAssemble
        {
            get
            {
                // A Success whose trace has no promoted anchor returns false, and a
                // SuccessWithFallback passes only as a strict-reference fallback with zero
                // promoted anchors.
                return Candidate != null && (
                    (Status == EmPlanningStatus.Success && AcceptedAnchorCount > 0) ||
                    (Status == EmPlanningStatus.SuccessWithFallback &&
                        IsStrictReferenceFallback && AcceptedAnchorCount == 0));
            }
        }

        /// <summary>
        /// Returns false with fallback null unless this result failed with a listed status, no
        /// candidate, no promoted anchor and at least one trace entry, for a full-segment
        /// exact-stop input whose schedule carries a strict reference. Once the validator runs, the
        /// status and reason outputs are whatever it returned.
        /// </summary>
        internal bool TryCreateStrictReferenceFallback(
            LongitudinalPlanningInput input,
            PathSpeedLimit speedLimit,
            out LongitudinalPlanningResult fallback,
            out EmPlanningStatus failureStatus,
            out string failureReason)
        {
            fallback = null;
            failureStatus = Status;
            failureReason = FailureReason;
            if (input == null ||
                input.PlanningScope != EmPlanningScope.FullDirectionSegment ||
                input.Mode != EmLongitudinalMode.ExactStopAtBoundary ||
                input.KnotSchedule.StrictReference == null ||
                Candidate != null || AcceptedAnchorCount != 0 ||
                SolveTrace.Count == 0 ||
                (Status != EmPlanningStatus.SolverTimedOut &&
                    Status != EmPlanningStatus.LongitudinalInfeasible &&
                    Status != EmPlanningStatus.LongitudinalOptimizationNotConverged &&
                    Status != EmPlanningStatus.NoProgress &&
                    Status != EmPlanningStatus.SolverUnavailable &&
                    Status != EmPlanningStatus.Failed))
                return false;
            QpSolveStatus lastQpStatus;
            // The last trace entry's status text must parse as a QpSolveStatus, or no fallback is
            // made.
            if (!Enum.TryParse(SolveTrace[SolveTrace.Count - 1].Status, out lastQpStatus))
                return false;
            // A last QP status of Cancelled or InvalidProblem rules out the fallback.
            if (lastQpStatus == QpSolveStatus.Cancelled ||
                lastQpStatus == QpSolveStatus.InvalidProblem)
                return false;
            LongitudinalCandidate referenceCandidate;
            // A new validator checks the strict reference against the input and speed limit, and
            // the candidate it returns becomes the fallback's.
            if (!new LongitudinalSolutionValidator().TryValidate(
                input, speedLimit, input.KnotSchedule.StrictReference,
                out referenceCandidate, out failureStatus, out failureReason))
                return false;
            // Status SolverTimedOut with reason x gives
            // "source=StrictReference;qpFailure=SolverTimedOut;x". The reused trace has no
            // promoted anchor, so the new result's CanAssemble is true.
            fallback = new LongitudinalPlanningResult(
                EmPlanningStatus.SuccessWithFallback, referenceCandidate,
                "source=StrictReference;qpFailure=" + Status + ";" +
                FailureReason, SolveTrace, PreparationStatistics)
            { IsStrictReferenceFallback = true };
            return true;
        }

        internal IReadOnlyList<LongitudinalSolveTraceEntry> SolveTrace { get; }
        internal LongitudinalPreparationStatistics PreparationStatistics { get; }
    }
}
