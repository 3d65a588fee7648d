/*
 * Runs one planning observation session over the bootstrap's direction segments. It turns vehicle
 * states into planning requests, lets the segment tracker decide which segment is active, and asks
 * an executor for a command against whatever trajectory is currently published. Behaviour splits
 * on settings.PlanningScope. In FullDirectionSegment scope each segment gets one solve attempt,
 * and while the tracker waits for a direction change a separate pending coordinator solves the
 * next segment; TryAdvanceSegment then promotes that result, rebased to the cross-over time. In
 * other scopes the coordinator's own schedule decides when to replan, and every advance starts a
 * fresh coordinator. The loop calls TryAdvanceSegment, ShouldStartCycle, StartCycle and Observe in
 * that order on each tick.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Preparation;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// Owns one observation session. Each direction segment has its own cold-start coordinator.
    /// The full straight/mixed plan remains visible until the real planner-owned direction
    /// route has been detected and the replacement plan is successfully published.
    /// </summary>
    public sealed class TrajectoryObservationController
    {
        /// <summary>
        /// Supplies the segments, smoothed path, map, vehicle and deadline factory; the constructor
        /// rejects a bootstrap whose Succeeded is false.
        /// </summary>
        private readonly PlanningBootstrapResult bootstrap;
        /// <summary>
        /// Holds the result of CreateValidatedSnapshot rather than the caller's argument, so every
        /// later read goes through the validated values.
        /// </summary>
        private readonly TrajectoryObservationSettings settings;
        /// <summary>
        /// Built from the defaults with the session settings laid over them. Requests receive a
        /// Copy, so the per-cycle timeout reduction in StartCycle never changes this instance.
        /// </summary>
        private readonly EmPlannerConfiguration configuration;
        private readonly IEmPlanningService planningService;
        /// <summary>
        /// Single source of the active segment index, the phase and the expected direction used by
        /// every other member.
        /// </summary>
        private readonly TrajectoryObservationSegmentTracker segmentTracker;
        /// <summary>
        /// Coordinator for the active segment. On an advance it is replaced either by the promoted
        /// pending coordinator or by a new one.
        /// </summary>
        private EmPlanningCoordinator coordinator;
        private TrajectoryExecutor executor;
        /// <summary>
        /// Set only on a segment advance, to the trajectory that was published just before the
        /// switch.
        /// </summary>
        private EmTrajectory previousTrajectoryForVisualization;
        /// <summary>
        /// Read by PublishedTrajectory only in FullDirectionSegment scope. It is filled by the
        /// selection callback of an active-segment solve, or by promotion in TryAdvanceSegment, and
        /// stays null until one of those happens.
        /// </summary>
        private EmTrajectory activeFullDirectionTrajectory;
        /// <summary>
        /// Solves segment i+1 while the tracker is in WaitingForDirection. It is null outside that
        /// window and is handed over to coordinator on promotion.
        /// </summary>
        private EmPlanningCoordinator pendingFullDirectionCoordinator;
        private readonly string sessionId;
        /// <summary>
        /// Incremented with Interlocked before use, so the first request of a session gets cycle 1.
        /// </summary>
        private long cycleId;
        /// <summary>
        /// Together with planAttemptedForActiveSegment, limits FullDirectionSegment scope to one
        /// solve attempt per active segment.
        /// </summary>
        private int plannedSegmentIndex;
        private bool planAttemptedForActiveSegment;
        private bool pendingFullDirectionPlanAttempted;
        /// <summary>
        /// -1 means no pending next-segment solve has been set up.
        /// </summary>
        private int pendingFullDirectionSegmentIndex = -1;

        public TrajectoryObservationController(
            PlanningBootstrapResult bootstrap,
            TrajectoryObservationSettings settings,
            IEmPlanningService planningService,
            string sessionId)
        {
            this.bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
            if (!bootstrap.Succeeded) throw new ArgumentException("A successful planning bootstrap is required.", nameof(bootstrap));
            if (settings is null) throw new ArgumentNullException(nameof(settings));
            if (planningService is null) throw new ArgumentNullException(nameof(planningService));
            if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("A session ID is required.", nameof(sessionId));

            // Everything after this point reads normalizedSettings, never the raw settings
            // argument.
            TrajectoryObservationSettings normalizedSettings = settings.CreateValidatedSnapshot();
            this.settings = normalizedSettings;
            configuration = EmPlannerConfiguration.CreateDefault();
            // Copies the validated timing, solver-iteration, motion-limit and clearance values
            // into the default configuration. Planner defaults that the settings do not cover are
            // kept as they are.
            configuration.Scheduling.ReplanPeriodSeconds = normalizedSettings.ReplanPeriodSeconds;
            configuration.Scheduling.SolverTimeoutSeconds = normalizedSettings.SolverTimeoutSeconds;
            configuration.Solver.MaximumOsqpIterations = normalizedSettings.MaximumOsqpIterations;
            configuration.Longitudinal.MaximumAccelerationMetersPerSecondSquared =
                normalizedSettings.MaximumAccelerationMetersPerSecondSquared;
            configuration.Longitudinal.MaximumDecelerationMetersPerSecondSquared =
                normalizedSettings.MaximumDecelerationMetersPerSecondSquared;
            configuration.Longitudinal.MaximumJerkMetersPerSecondCubed =
                normalizedSettings.MaximumJerkMetersPerSecondCubed;
            configuration.Longitudinal.MaximumLateralAccelerationMetersPerSecondSquared =
                normalizedSettings.MaximumLateralAccelerationMetersPerSecondSquared;
            configuration.Corridor.AdditionalClearanceReserveMeters =
                normalizedSettings.AdditionalClearanceReserveMeters;
            configuration.Scheduling.TimeHorizonSeconds = normalizedSettings.TimeHorizonSeconds;
            configuration.Scheduling.OutputTimeStepSeconds = normalizedSettings.OutputTimeStepSeconds;

            this.planningService = planningService;
            coordinator = new EmPlanningCoordinator(planningService);
            executor = new TrajectoryExecutor(configuration);
            // The tracker's stop detection uses the speed tolerance from the default
            // configuration, not a session setting.
            segmentTracker = new TrajectoryObservationSegmentTracker(
                bootstrap.Segments,
                normalizedSettings,
                configuration.Longitudinal.StopSpeedToleranceMetersPerSecond);
            this.sessionId = sessionId;
        }

        /// <summary>
        /// In FullDirectionSegment scope the coordinator's own publication is not shown directly;
        /// only a trajectory passed through the selection callback or promotion becomes visible.
        /// </summary>
        public EmTrajectory PublishedTrajectory =>
            settings.PlanningScope == EmPlanningScope.FullDirectionSegment
                ? activeFullDirectionTrajectory
                : coordinator.PublishedTrajectory;

        /// <summary>
        /// Indexes bootstrap.Segments by the tracker's ActiveSegmentIndex. Callers compare the
        /// view's SegmentIndex property, not the list position.
        /// </summary>
        public DirectionSegmentView ActiveSegment => bootstrap.Segments[segmentTracker.State.ActiveSegmentIndex];

        public TrajectoryObservationSegmentState SegmentState => segmentTracker.State;

        public EmTrajectory PreviousTrajectoryForVisualization => previousTrajectoryForVisualization;

        /// <summary>Internal deterministic-equality seam. Public accessors cannot expose mutable vendor nodes.</summary>
        internal EmPlannerConfiguration CreateEffectiveConfigurationSnapshot() => configuration.Copy();

        /// <summary>
        /// Reports the effective configuration built in the constructor, including the settings
        /// overrides.
        /// </summary>
        public TrajectoryObservationDiagnostic CreateConfigurationDiagnostic() =>
            TrajectoryObservationDiagnostics.CreateConfiguration(configuration);

        /// <summary>
        /// Starts a cold per-segment cycle only during cruise. During a gear wait no new
        /// segment selection is logged, and the old path remains published until its own deadline expires.
        /// </summary>
        public bool ShouldStartCycle(DateTimeOffset now)
        {
            // In FullDirectionSegment scope `now` is ignored, and the answer depends only on
            // whether an attempt has already been made.
            if (settings.PlanningScope == EmPlanningScope.FullDirectionSegment)
            {
                // When the active segment changes, the attempt flag is cleared so the new segment
                // gets exactly one attempt.
                if (plannedSegmentIndex != ActiveSegment.SegmentIndex)
                {
                    plannedSegmentIndex = ActiveSegment.SegmentIndex;
                    planAttemptedForActiveSegment = false;
                }

                if (TryGetPendingFullDirectionSegmentIndex(out int pendingSegmentIndex))
                {
                    // Example: the tracker is waiting at segment 2, so the pending index is 3
                    // while pendingFullDirectionSegmentIndex is still -1, and this returns true.
                    // After StartCycle sets the index to 3 and marks it attempted, this returns
                    // false until the pending index changes.
                    return pendingFullDirectionSegmentIndex != pendingSegmentIndex ||
                           !pendingFullDirectionPlanAttempted;
                }

                // Reached outside the direction wait, or when no next segment exists.
                return !planAttemptedForActiveSegment;
            }

            // Other scopes leave replan timing to the coordinator's schedule.
            return coordinator.ShouldStartCycle(now);
        }

        /// <summary>
        /// Forms a fresh request and publishes only its own winning plan.
        /// If the request leaves the current segment before planning completes, the cycle is rejected.
        /// </summary>
        public async Task<PlanningCycleResult> StartCycle(
            DateTimeOffset now,
            VehicleMotionState state,
            CancellationToken cancellationToken)
        {
            using PlanningDeadline deadline = bootstrap.CreateDeadline(
                TimeSpan.FromSeconds(settings.SolverTimeoutSeconds),
                cancellationToken);
            // The deadline is disposed only after the awaited cycle finishes, so it stays valid
            // for the whole solve.
            return await StartCycle(now, state, deadline, cancellationToken).ConfigureAwait(false);
        }

        internal static PlanningCycleResult RewriteDeadlineCancellation(
            PlanningCycleResult result,
            PlanningDeadline deadline,
            bool callerCancellationRequested)
        {
            if (deadline is null) throw new ArgumentNullException(nameof(deadline));
            // Delegates to the deadline, passing along whether the caller's own cancellation was
            // requested.
            return deadline.RewriteDeadlineCancellation(result, callerCancellationRequested);
        }

        public async Task<PlanningCycleResult> StartCycle(
            DateTimeOffset now,
            VehicleMotionState state,
            PlanningDeadline deadline,
            CancellationToken cancellationToken)
        {
            if (state is null) throw new ArgumentNullException(nameof(state));
            if (deadline is null) throw new ArgumentNullException(nameof(deadline));

            using CancellationTokenSource observationLinkedCts =
                CancellationTokenSource.CreateLinkedTokenSource(deadline.CallerToken, cancellationToken);
            // Targets the active segment unless the direction wait below redirects the request to
            // the next one.
            int requestedSegmentIndex = ActiveSegment.SegmentIndex;
            int pendingSegmentIndex = -1;
            // True only in FullDirectionSegment scope, during WaitingForDirection, when a next
            // segment exists.
            bool planningNextFullDirectionSegment =
                settings.PlanningScope == EmPlanningScope.FullDirectionSegment &&
                TryGetPendingFullDirectionSegmentIndex(out pendingSegmentIndex);

            if (planningNextFullDirectionSegment)
            {
                requestedSegmentIndex = pendingSegmentIndex;
                // Reuses the pending coordinator while the pending index stays the same. A new
                // index, or no coordinator yet, starts a fresh one with the attempted flag
                // cleared.
                if (pendingFullDirectionSegmentIndex != requestedSegmentIndex ||
                    pendingFullDirectionCoordinator is null)
                {
                    pendingFullDirectionSegmentIndex = requestedSegmentIndex;
                    pendingFullDirectionPlanAttempted = false;
                    pendingFullDirectionCoordinator = new EmPlanningCoordinator(planningService);
                }

                // Marked before solving, so even a cancelled or failed cycle counts as the single
                // attempt and ShouldStartCycle will not repeat it.
                pendingFullDirectionPlanAttempted = true;
            }
            else
            {
                // Same single-attempt rule for the active segment. Outside FullDirectionSegment
                // scope these flags are not consulted, because ShouldStartCycle delegates to the
                // coordinator there.
                planAttemptedForActiveSegment = true;
                plannedSegmentIndex = ActiveSegment.SegmentIndex;
            }

            long requestCycleId = Interlocked.Increment(ref cycleId);
            // Only this copy gets the shortened timeout; the stored configuration keeps the
            // configured value.
            EmPlannerConfiguration requestConfiguration = configuration.Copy();
            TimeSpan configuredSolverTimeout =
                TimeSpan.FromSeconds(configuration.Scheduling.SolverTimeoutSeconds);

            // Apply the remaining cycle deadline only when it is smaller than the configured value.
            // Unconstrained cycles retain the configured solver timeout.
            TimeSpan cycleRemaining = deadline.Remaining;
            // Example: with 0.5 s configured, 0.2 s remaining gives 0.2 s. With 0.4995 s remaining
            // the value is not below 0.499 s, so 0.5 s is kept. A zero or negative remainder also
            // keeps 0.5 s and is caught by the deadline check below.
            if (cycleRemaining > TimeSpan.Zero &&
                cycleRemaining < configuredSolverTimeout - TimeSpan.FromMilliseconds(1.0))
            {
                requestConfiguration.Scheduling.SolverTimeoutSeconds = cycleRemaining.TotalSeconds;
            }

            // A next-segment solve starts cold without a reference, while an active-segment solve
            // is referenced to the coordinator's current publication.
            EmTrajectory referenceTrajectory =
                planningNextFullDirectionSegment
                    ? null
                    : coordinator.PublishedTrajectory;

            // Trajectory IDs are "{sessionId}-trajectory-{N}". The reference trajectory ID is the
            // empty string when no reference exists, and `now` is passed for both time arguments.
            EmPlanningRequest request = deadline.CreateRequest(
                bootstrap.SmoothedPath,
                bootstrap.Map,
                bootstrap.Vehicle,
                state,
                requestConfiguration,
                requestedSegmentIndex,
                referenceTrajectory,
                now,
                now,
                $"{sessionId}-trajectory-{requestCycleId}",
                $"{sessionId}-reference",
                referenceTrajectory?.Metadata.TrajectoryId ?? string.Empty,
                default(EmMotionModel),
                settings.PlanningScope,
                observationLinkedCts.Token);

            // Cancellation seen after the request is built returns a Cancelled result without
            // calling any coordinator. The attempt flags set above remain set.
            if (observationLinkedCts.IsCancellationRequested)
            {
                EmPlanningResult failure = deadline.CreateFailure(
                    EmPlanningStatus.Cancelled,
                    "callerCancellation=true;phase=request");
                return new PlanningCycleResult(
                    requestCycleId,
                    PlanningCycleIdentity.FromRequest(request),
                    failure,
                    false,
                    failure.FailureReason);
            }

            // A cycle deadline that expired during request construction is reported separately.
            // Its reason records the remaining time in milliseconds with three decimals, formatted
            // with the invariant culture.
            if (deadline.DeadlineCancellationRequested)
            {
                EmPlanningResult failure = deadline.CreateFailure(
                    EmPlanningStatus.CycleDeadlineExpired,
                    "cycleDeadlineExpired=true;phase=request;" +
                    $"remainingMs={cycleRemaining.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture)}");
                return new PlanningCycleResult(
                    requestCycleId,
                    PlanningCycleIdentity.FromRequest(request),
                    failure,
                    false,
                    failure.FailureReason);
            }

            // Only an active-segment solve in FullDirectionSegment scope may write
            // activeFullDirectionTrajectory. A pending next-segment solve never replaces the
            // visible route; it becomes visible only through promotion in TryAdvanceSegment.
            Action<EmTrajectory> publishFullDirectionWhenSelected =
                settings.PlanningScope == EmPlanningScope.FullDirectionSegment && !planningNextFullDirectionSegment
                    ? trajectory => activeFullDirectionTrajectory = trajectory
                    : null;

            // Routes the solve to the pending coordinator for the next segment; otherwise the
            // active one is used.
            EmPlanningCoordinator coordinatorForResult =
                planningNextFullDirectionSegment ? pendingFullDirectionCoordinator : coordinator;
            PlanningCycleResult cycleResult = await coordinatorForResult.PlanLatestAsync(
                new PlanningCycleInput(request, now),
                observationLinkedCts.Token,
                publishFullDirectionWhenSelected).ConfigureAwait(false);
            // Passes whether the linked token, covering either caller source, was cancelled, so
            // the deadline can tell caller cancellation apart from its own expiry.
            return TrajectoryObservationController.RewriteDeadlineCancellation(
                cycleResult,
                deadline,
                observationLinkedCts.IsCancellationRequested);
        }

        /// <summary>
        /// For the accepted straight/mixed path, advances past the direction wait and publishes the exact pending full-direction
        /// trajectory at the measured cross-over. The old route stays visible during the pre-cross-over deadline wait.
        /// Step-segmentation mode clears state and starts its existing per-segment cold-start cycle.
        /// </summary>
        public bool TryAdvanceSegment(DateTimeOffset now, VehicleMotionState state)
        {
            if (state is null) throw new ArgumentNullException(nameof(state));

            // While waiting for direction, the tracker is not even updated until a pending
            // trajectory matching the next segment and direction exists, so an advance can never
            // leave the controller without a replacement.
            if (settings.PlanningScope == EmPlanningScope.FullDirectionSegment &&
                segmentTracker.State.Phase == TrajectoryObservationSegmentPhase.WaitingForDirection &&
                !HasPendingFullDirectionTrajectory())
            {
                return false;
            }

            // Captured before Update, so it becomes the visualization's previous trajectory if the
            // advance succeeds.
            EmTrajectory previousTrajectory = PublishedTrajectory;
            TrajectoryObservationSegmentUpdate update = segmentTracker.Update(now, state, previousTrajectory);
            if (!update.Advanced) return false;

            if (settings.PlanningScope == EmPlanningScope.FullDirectionSegment)
            {
                // Reads the next-segment solve that HasPendingFullDirectionTrajectory matched
                // against segment index and direction.
                EmTrajectory pendingTrajectory = pendingFullDirectionCoordinator.PublishedTrajectory;
                previousTrajectoryForVisualization = previousTrajectory;
                // Only the effective time changes to the cross-over moment `now`; all other
                // metadata and the points are kept.
                activeFullDirectionTrajectory = RebaseEffectiveAt(pendingTrajectory, now);
                // The pending coordinator becomes active together with its published state, and
                // the pending slot is reset to its empty state, with index -1.
                coordinator = pendingFullDirectionCoordinator;
                pendingFullDirectionCoordinator = null;
                pendingFullDirectionSegmentIndex = -1;
                pendingFullDirectionPlanAttempted = false;
                // A new executor is created so that executor state from the old segment does not
                // carry into the new trajectory.
                executor = new TrajectoryExecutor(configuration);

                // The promoted coordinator already holds the exact segment-(i+1) solve.
                // Do not start a superseding cold solve from the handoff snapshot.
                plannedSegmentIndex = segmentTracker.State.ActiveSegmentIndex;
                planAttemptedForActiveSegment = true;
                return true;
            }

            // Other scopes discard the old coordinator and clear the attempt flag, so the new
            // segment starts a cold solve.
            previousTrajectoryForVisualization = coordinator.PublishedTrajectory;
            coordinator = new EmPlanningCoordinator(planningService);
            executor = new TrajectoryExecutor(configuration);
            plannedSegmentIndex = segmentTracker.State.ActiveSegmentIndex;
            planAttemptedForActiveSegment = false;
            return true;
        }

        /// <summary>
        /// Reads the stored route at the current physical projection without additional lookahead,
        /// SOH sampling, or controllers. At a gate both detected and expected directions are exposed.
        /// </summary>
        public TrajectoryObservationObservation Observe(DateTimeOffset now, VehicleMotionState state)
        {
            if (state is null) throw new ArgumentNullException(nameof(state));

            // With nothing published, the observation carries only the time and the state, and the
            // executor is not run.
            EmTrajectory trajectory = PublishedTrajectory;
            if (trajectory is null)
            {
                return new TrajectoryObservationObservation(now, state, null, null, null, null);
            }

            TrajectoryObservationSegmentState segmentState = segmentTracker.State;
            // The detected direction comes from the active segment; at a gate the tracker may
            // expect a different one.
            TravelDirection detectedDirection = ActiveSegment.Direction;
            bool atDirectionGate =
                segmentState.Phase == TrajectoryObservationSegmentPhase.WaitingForStop ||
                segmentState.Phase == TrajectoryObservationSegmentPhase.WaitingForDirection;
            TravelDirection expectedDirection =
                atDirectionGate && segmentState.ExpectedDirection.HasValue
                    ? segmentState.ExpectedDirection.Value
                    : detectedDirection;

            // The last argument is true only outside the WaitingForStop and WaitingForDirection
            // phases.
            TrajectoryControlCommand command = executor.UpdateCommand(
                now,
                state,
                trajectory,
                expectedDirection,
                detectedDirection,
                !atDirectionGate);
            // The selected point is taken from the executor's state after this update.
            TrajectoryExecutionState executionState = executor.State;
            return new TrajectoryObservationObservation(
                now,
                state,
                trajectory,
                executionState.SelectedPoint,
                command,
                executionState);
        }

        private bool TryGetPendingFullDirectionSegmentIndex(out int pendingSegmentIndex)
        {
            pendingSegmentIndex = -1;
            // Example with 4 segments: an active index of 3 gives 3 + 1 >= 4, so the result is
            // false. An active index of 1 yields pending index 2.
            if (settings.PlanningScope != EmPlanningScope.FullDirectionSegment ||
                segmentTracker.State.Phase != TrajectoryObservationSegmentPhase.WaitingForDirection ||
                segmentTracker.State.ActiveSegmentIndex + 1 >= bootstrap.Segments.Count)
            {
                return false;
            }

            pendingSegmentIndex = segmentTracker.State.ActiveSegmentIndex + 1;
            return true;
        }

        /// <summary>
        /// True only for the exact next segment and direction at the direction wait. A trajectory for
        /// segment-zero reverse, another segment, or another direction can never promote.
        /// </summary>
        private bool HasPendingFullDirectionTrajectory()
        {
            if (!TryGetPendingFullDirectionSegmentIndex(out int pendingSegmentIndex) ||
                pendingFullDirectionSegmentIndex != pendingSegmentIndex ||
                pendingFullDirectionCoordinator is null)
            {
                return false;
            }

            EmTrajectory pending = pendingFullDirectionCoordinator.PublishedTrajectory;
            DirectionSegmentView segment = bootstrap.Segments[pendingSegmentIndex];
            // Both the segment index and the direction in the metadata must match the bootstrap
            // segment; any mismatch blocks promotion.
            return pending is not null &&
                   pending.Metadata.SegmentIndex == segment.SegmentIndex &&
                   pending.Metadata.Direction == segment.Direction;
        }

        /// <summary>
        /// Solves explicitly record effective time. A queued trajectory is therefore rebased to the
        /// detected cross-over; pending waiting metadata therefore never becomes an active overwrite.
        /// </summary>
        private static EmTrajectory RebaseEffectiveAt(EmTrajectory source, DateTimeOffset effectiveAtUtc)
        {
            // The other fields, including GeneratedAtUtc and the IDs, carry over unchanged, and
            // the source's Points and ExecutionPath objects are passed through as they are.
            if (source is null) throw new ArgumentNullException(nameof(source));

            EmTrajectoryMetadata metadata = source.Metadata;
            return new EmTrajectory(
                new EmTrajectoryMetadata(
                    metadata.TrajectoryId,
                    metadata.GeneratedAtUtc,
                    effectiveAtUtc,
                    metadata.MapSnapshotId,
                    metadata.ReferencePathId,
                    metadata.VehicleStateSequenceId,
                    metadata.PreviousTrajectoryId,
                    metadata.SegmentIndex,
                    metadata.Direction,
                    metadata.TerminalType,
                    metadata.LongitudinalMode,
                    metadata.PlanningScope,
                    metadata.CoordinateFrameId),
                source.Points,
                source.ExecutionPath);
        }
    }
}
