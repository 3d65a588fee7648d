/*
 * Runs rolling planning cycles on the thread pool and lets only the newest one publish its
 * trajectory. Each PlanLatestAsync call takes publicationGate, cancels the running cycle's token,
 * bumps the version counter and records the input's identity, start time and replan period. It
 * then hands off to CompleteCycle, which runs the planning service and, back under the same lock,
 * decides whether the result is still current before asking the request to authorize publication.
 * ShouldStartCycle paces callers from the recorded start time and period. SelectHandoff reads the
 * published trajectory under the lock, and an optional sink is notified with the result
 * CompleteCycle builds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class EmPlanningCoordinator
    {
        private readonly IEmPlanningService planningService;
        private readonly IEmPlanningCycleSink sink;
        private readonly TrajectoryHandoffSelector handoffSelector = new TrajectoryHandoffSelector();
        /// <summary>
        /// Lock object shared by the cycle bookkeeping fields and the published trajectory; the
        /// currency check and the publication decision both run while holding it.
        /// </summary>
        private readonly object publicationGate = new object();
        /// <summary>
        /// Incremented once per PlanLatestAsync call; a finishing cycle may publish only if its
        /// version still equals this value.
        /// </summary>
        private long latestCycleVersion;
        private PlanningCycleIdentity latestIdentity;
        /// <summary>
        /// Linked token source of the most recently started cycle; the next PlanLatestAsync cancels
        /// it, and the owning cycle clears it on completion if no newer cycle replaced it.
        /// </summary>
        private CancellationTokenSource latestCancellation;
        private EmTrajectory publishedTrajectory;
        /// <summary>
        /// Null until the first cycle starts, so the first ShouldStartCycle call returns true.
        /// </summary>
        private DateTimeOffset? lastCycleStartedAtUtc;
        /// <summary>
        /// Pacing used before any cycle has run; each PlanLatestAsync replaces it with the input's
        /// sanitized ReplanPeriodSeconds.
        /// </summary>
        private double replanPeriodSeconds = 0.2;

        public EmPlanningCoordinator(IEmPlanningService planningService, IEmPlanningCycleSink sink = null)
        {
            this.planningService = planningService ?? throw new ArgumentNullException(nameof(planningService));
            this.sink = sink;
        }

        public EmTrajectory PublishedTrajectory
        {
            get
            {
                lock (publicationGate)
                {
                    return publishedTrajectory;
                }
            }
        }

        /// <summary>
        /// Compares against the Now of the last submitted input, not the wall clock. With the last
        /// start at 10.00 s and a 0.2 s period, this returns false at 10.15 s and true at 10.20 s,
        /// since the check is inclusive.
        /// </summary>
        public bool ShouldStartCycle(DateTimeOffset now)
        {
            lock (publicationGate)
            {
                return !lastCycleStartedAtUtc.HasValue ||
                    now - lastCycleStartedAtUtc.Value >= TimeSpan.FromSeconds(replanPeriodSeconds);
            }
        }

        /// <summary>
        /// Same as the three-argument overload with no publication callback.
        /// </summary>
        public Task<PlanningCycleResult> PlanLatestAsync(
            PlanningCycleInput input,
            CancellationToken cancellationToken)
        {
            return PlanLatestAsync(input, cancellationToken, null);
        }

        /// <summary>
        /// The bookkeeping is updated synchronously before Task.Run, so a second call made right
        /// after this returns already cancels this cycle and raises the version, and this cycle
        /// then finishes as Superseded. When given, publicationCommit receives the trajectory just
        /// before it becomes PublishedTrajectory.
        /// </summary>
        public Task<PlanningCycleResult> PlanLatestAsync(
            PlanningCycleInput input,
            CancellationToken cancellationToken,
            Action<EmTrajectory> publicationCommit)
        {
            // Null input throws before any bookkeeping changes, so the running cycle is left
            // untouched.
            if (input == null) throw new ArgumentNullException(nameof(input));
            long version;
            CancellationTokenSource cycleCancellation;
            lock (publicationGate)
            {
                // Cancelling lets the older cycle's planning call stop early; that cycle still
                // disposes its own source in CompleteCycle.
                latestCancellation?.Cancel();
                // Linking to the caller's token means caller cancellation also reaches the
                // planning service through the cycle token.
                latestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cycleCancellation = latestCancellation;
                version = ++latestCycleVersion;
                latestIdentity = input.Identity;
                lastCycleStartedAtUtc = input.Now;
                // Taken from this input, so the next ShouldStartCycle check uses the newest
                // configuration's period.
                replanPeriodSeconds = input.ReplanPeriodSeconds;
            }
            return Task.Run(() => CompleteCycle(
                version,
                input,
                cycleCancellation,
                cancellationToken,
                publicationCommit));
        }

        /// <summary>
        /// The published trajectory is read under the lock, but the selector runs outside it. The
        /// selection can therefore be based on a trajectory that a concurrently finishing cycle
        /// replaces right afterwards.
        /// </summary>
        public TrajectoryHandoffSelection SelectHandoff(
            PlanningCycleInput input,
            CoarsePath.TravelDirection expectedDirection)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            EmTrajectory previousTrajectory;
            lock (publicationGate)
            {
                previousTrajectory = publishedTrajectory;
            }
            return handoffSelector.Select(
                previousTrajectory,
                input.Request.VehicleState,
                input.Identity.SegmentIndex,
                expectedDirection,
                input.Now,
                input.Request.Configuration);
        }

        /// <summary>
        /// No planning exception escapes this method. A null service result becomes Failed,
        /// OperationCanceledException becomes Cancelled, and any other exception becomes Failed
        /// carrying its message; each of these takes the request's trace snapshot. Cancellation
        /// here covers both a caller cancel and supersession by a newer cycle.
        /// </summary>
        private PlanningCycleResult CompleteCycle(
            long version,
            PlanningCycleInput input,
            CancellationTokenSource cycleCancellation,
            CancellationToken callerCancellationToken,
            Action<EmTrajectory> publicationCommit)
        {
            EmPlanningResult planned;
            try
            {
                planned = planningService.Plan(input.Request, cycleCancellation.Token);
                if (planned == null)
                {
                    planned = new EmPlanningResult(
                        EmPlanningStatus.Failed,
                        null,
                        "planning service returned no result",
                        input.Request.PlanningTrace.Snapshot());
                }
            }
            catch (OperationCanceledException)
            {
                planned = new EmPlanningResult(
                    EmPlanningStatus.Cancelled,
                    null,
                    "planning cycle cancelled",
                    input.Request.PlanningTrace.Snapshot());
            }
            catch (Exception ex)
            {
                planned = new EmPlanningResult(
                    EmPlanningStatus.Failed,
                    null,
                    "planning service exception: " + ex.Message,
                    input.Request.PlanningTrace.Snapshot());
            }

            PlanningCycleResult completion;
            // The currency check and the publication both happen inside this lock, so no newer
            // PlanLatestAsync can slip between them.
            lock (publicationGate)
            {
                // The field is cleared only while it still refers to this cycle's source; a newer
                // cycle's source must remain reachable so the next call can cancel it.
                if (latestCancellation == cycleCancellation)
                {
                    latestCancellation = null;
                }
                // Each cycle disposes its own source, whether or not a newer cycle already
                // cancelled it.
                cycleCancellation.Dispose();
                // Any later PlanLatestAsync call raises latestCycleVersion, so this cycle then
                // reports Superseded whatever the service returned, keeping only the planner's
                // trace.
                bool current = version == latestCycleVersion && input.Identity.Equals(latestIdentity);
                if (!current)
                {
                    EmPlanningResult superseded = new EmPlanningResult(
                        EmPlanningStatus.Superseded,
                        null,
                        "rolling cycle superseded before publication",
                        planned.PlanningTrace);
                    completion = new PlanningCycleResult(
                        version,
                        input.Identity,
                        superseded,
                        false,
                        superseded.FailureReason);
                }
                else if ((planned.Status == EmPlanningStatus.Success ||
                    planned.Status == EmPlanningStatus.SuccessWithFallback) &&
                    planned.Trajectory != null)
                {
                    // The request decides whether publication may still happen, given the caller
                    // token and the cycle deadline. Inside the delegate the caller's callback runs
                    // first, so a callback that throws prevents the trajectory from being stored
                    // as published.
                    EmPlanningPublicationDecision decision =
                        input.Request.TryAuthorizePublication(
                            callerCancellationToken,
                            () =>
                            {
                                publicationCommit?.Invoke(planned.Trajectory);
                                publishedTrajectory = planned.Trajectory;
                            });
                    // Even a successful plan is downgraded to Cancelled or CycleDeadlineExpired,
                    // with Published false, when the request refuses publication.
                    if (decision == EmPlanningPublicationDecision.CallerCancelled)
                    {
                        EmPlanningResult cancelled = new EmPlanningResult(
                            EmPlanningStatus.Cancelled,
                            null,
                            "callerCancellation=true;phase=publication",
                            planned.PlanningTrace);
                        completion = new PlanningCycleResult(
                            version,
                            input.Identity,
                            cancelled,
                            false,
                            cancelled.FailureReason);
                    }
                    else if (decision == EmPlanningPublicationDecision.DeadlineExpired)
                    {
                        // The remaining time is written as a fixed zero because the deadline has
                        // already passed.
                        EmPlanningResult deadline = new EmPlanningResult(
                            EmPlanningStatus.CycleDeadlineExpired,
                            null,
                            "cycleDeadlineExpired=true;phase=publication;" +
                                "remainingMs=0.000",
                            planned.PlanningTrace);
                        completion = new PlanningCycleResult(
                            version,
                            input.Identity,
                            deadline,
                            false,
                            deadline.FailureReason);
                    }
                    else
                    {
                        // Published is true on this branch only.
                        completion = new PlanningCycleResult(
                            version,
                            input.Identity,
                            planned,
                            true,
                            planned.FailureReason);
                    }
                }
                else
                {
                    // Caller cancellation is checked before the deadline, so a cycle hit by both
                    // reports Cancelled. Either the request's own caller token or the token passed
                    // to PlanLatestAsync counts.
                    if (input.Request.CallerCancellationToken.IsCancellationRequested ||
                        callerCancellationToken.IsCancellationRequested)
                    {
                        EmPlanningResult cancelled = new EmPlanningResult(
                            EmPlanningStatus.Cancelled,
                            null,
                            "callerCancellation=true;phase=publication",
                            planned.PlanningTrace);
                        completion = new PlanningCycleResult(
                            version,
                            input.Identity,
                            cancelled,
                            false,
                            cancelled.FailureReason);
                    }
                    else if (input.Request.CycleDeadlineToken.IsCancellationRequested ||
                        input.Request.IsCycleDeadlineExpired())
                    {
                        EmPlanningResult deadline = new EmPlanningResult(
                            EmPlanningStatus.CycleDeadlineExpired,
                            null,
                            "cycleDeadlineExpired=true;phase=publication;" +
                                "remainingMs=0.000",
                            planned.PlanningTrace);
                        completion = new PlanningCycleResult(
                            version,
                            input.Identity,
                            deadline,
                            false,
                            deadline.FailureReason);
                    }
                    else
                    {
                        // Otherwise the service's own status and reason pass through unchanged and
                        // unpublished.
                        completion = new PlanningCycleResult(
                            version,
                            input.Identity,
                            planned,
                            false,
                            planned.FailureReason);
                    }
                }
            }

            // The sink runs after the lock is released, so a slow sink does not hold up new
            // cycles.
            if (sink != null)
            {
                try
                {
                    sink.OnCycleCompleted(completion);
                }
                catch (Exception ex)
                {
                    // A sink exception is not rethrown; its message is appended to the diagnostic,
                    // for example "planning cycle cancelled; cycle sink exception: boom".
                    string diagnostic = string.IsNullOrEmpty(completion.Diagnostic)
                        ? "cycle sink exception: " + ex.Message
                        : completion.Diagnostic + "; cycle sink exception: " + ex.Message;
                    return completion.WithDiagnostic(diagnostic);
                }
            }
            return completion;
        }
    }
}
