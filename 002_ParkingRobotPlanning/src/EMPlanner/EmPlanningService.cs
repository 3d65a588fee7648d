/*
 * Plans one trajectory over a single direction segment of a reference path. The stages run in
 * order: request checks, segment choice, Frenet projection of the vehicle pose, horizon selection,
 * corridor construction, lateral optimization, a time-boxed longitudinal component, trajectory
 * assembly, world-space validation and the final status. All three entry points go through
 * PlanStages. A flag stops it after a validated lateral path, and a supplied lateral path skips
 * the lateral solve. Before and after most stages TryTerminalFailure checks for caller
 * cancellation and cycle-deadline expiry, and StartNextPhase records each stage in the optional
 * planning trace. For trusted, position-anchored paths, a failed candidate can be retried once
 * with the trusted path's fixed reference geometry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner
{
    /// <summary>
    /// Only readonly collaborators set at construction are kept here; everything one planning call
    /// needs lives in locals of PlanStages and its local functions.
    /// </summary>
    public sealed class EmPlanningService : IEmPlanningService
    {
        /// <summary>
        /// Upper bound for CycleDeadlineRemaining. A CancellationTokenSource is later built from
        /// the remaining cycle time, and its timer accepts at most Int32.MaxValue milliseconds. The
        /// remaining time never exceeds the configured value, so checking it against this bound
        /// keeps that constructor within range.
        /// </summary>
        private static readonly TimeSpan MaximumCycleDeadlineRemaining =
            TimeSpan.FromMilliseconds(2147483647);
        /// <summary>
        /// Time held back from the cycle for the work after the longitudinal component. The grant
        /// is what is left after subtracting it, and the trusted-reference retry is refused once
        /// the remaining cycle time is at or below it.
        /// </summary>
        private static readonly TimeSpan PublicationReserve = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Default cap for the longitudinal grant, used only when the caller passes no maximum.
        /// PlanStages always passes the configured MaximumLongitudinalSolveSeconds, so this value
        /// matters only to direct callers of the static helpers.
        /// </summary>
        private static readonly TimeSpan MaximumLongitudinalComponentGrant =
            TimeSpan.FromMilliseconds(500);
        private readonly IQpSolver qpSolver;
        private readonly IEmPlannerDebugSink defaultDebugSink;
        /// <summary>
        /// When set, this replaces the per-call stopwatch as the source of elapsed cycle time, so
        /// deadline behaviour can be driven deterministically.
        /// </summary>
        private readonly Func<TimeSpan> cycleElapsedForTesting;
        private readonly LongitudinalConstraintBuilder longitudinalConstraintBuilder;
        /// <summary>
        /// A null provider falls back to Stopwatch.GetTimestamp when the longitudinal component
        /// deadline is built.
        /// </summary>
        private readonly Func<long> componentTimestampProvider;
        /// <summary>
        /// A value of zero or less falls back to Stopwatch.Frequency, so it must match the units
        /// returned by componentTimestampProvider.
        /// </summary>
        private readonly long componentTimestampFrequency;

        /// <summary>
        /// Public entry: uses the real stopwatch for cycle time, Stopwatch timestamps for the
        /// longitudinal deadline, and a default constraint builder.
        /// </summary>
        public EmPlanningService(IQpSolver qpSolver, IEmPlannerDebugSink defaultDebugSink = null)
            : this(qpSolver, defaultDebugSink, null, new LongitudinalConstraintBuilder(
                new LongitudinalObjectiveBuilder()))
        {
        }

        /// <summary>
        /// Injects only the elapsed-cycle clock; the other collaborators get the same defaults as
        /// the public constructor.
        /// </summary>
        internal EmPlanningService(
            IQpSolver qpSolver,
            IEmPlannerDebugSink defaultDebugSink,
            Func<TimeSpan> cycleElapsedForTesting)
            : this(qpSolver, defaultDebugSink, cycleElapsedForTesting,
                new LongitudinalConstraintBuilder(new LongitudinalObjectiveBuilder()))
        {
        }

        /// <summary>
        /// Injects the constraint builder. It passes a null timestamp provider and frequency 0,
        /// which the longitudinal stage turns into the Stopwatch defaults.
        /// </summary>
        internal EmPlanningService(
            IQpSolver qpSolver,
            IEmPlannerDebugSink defaultDebugSink,
            Func<TimeSpan> cycleElapsedForTesting,
            LongitudinalConstraintBuilder longitudinalConstraintBuilder)
            : this(qpSolver, defaultDebugSink, cycleElapsedForTesting,
                longitudinalConstraintBuilder, null, 0)
        {
        }

        /// <summary>
        /// The solver and the constraint builder are required and throw ArgumentNullException when
        /// missing. A null debug sink simply turns EmitDebug into a no-op.
        /// </summary>
        internal EmPlanningService(
            IQpSolver qpSolver,
            IEmPlannerDebugSink defaultDebugSink,
            Func<TimeSpan> cycleElapsedForTesting,
            LongitudinalConstraintBuilder longitudinalConstraintBuilder,
            Func<long> componentTimestampProvider,
            long componentTimestampFrequency)
        {
            this.qpSolver = qpSolver ?? throw new ArgumentNullException(nameof(qpSolver));
            this.defaultDebugSink = defaultDebugSink;
            this.cycleElapsedForTesting = cycleElapsedForTesting;
            this.longitudinalConstraintBuilder = longitudinalConstraintBuilder
                ?? throw new ArgumentNullException(nameof(longitudinalConstraintBuilder));
            this.componentTimestampProvider = componentTimestampProvider;
            this.componentTimestampFrequency = componentTimestampFrequency;
        }

        /// <summary>
        /// Runs the whole pipeline. With geometryOnly false every path in PlanStages returns a
        /// result object, so the caller never receives null.
        /// </summary>
        public EmPlanningResult Plan(
            EmPlanningRequest request,
            CancellationToken cancellationToken)
        {
            return PlanStages(request, cancellationToken, null, false, out _);
        }

        /// <summary>
        /// Runs up to a validated lateral path, including the trusted-reference retry. On success
        /// it returns that lateral result and sets failure to null. Otherwise it returns null and
        /// failure carries the status and reason.
        /// </summary>
        internal LateralPlanningResult PrepareGeometry(
            EmPlanningRequest request,
            CancellationToken token,
            out EmPlanningResult failure)
        {
            failure = PlanStages(request, token, null, true, out var prepared);
            return prepared;
        }

        /// <summary>
        /// Uses the given geometry as a successful lateral result and continues with the
        /// longitudinal stages. Request checks, projection, horizon and corridor construction still
        /// run first, and no trusted-reference retry is attempted on this path.
        /// </summary>
        internal EmPlanningResult PlanPreparedGeometry(
            EmPlanningRequest request,
            LateralPath geometry,
            CancellationToken token)
        {
            return PlanStages(request, token, geometry, false, out _);
        }

        /// <summary>
        /// The phase scope is passed by ref through StartNextPhase, including from the local
        /// functions below. The finally block therefore always disposes whichever scope was opened
        /// last. Only in geometryOnly mode does a success return null, with the lateral result
        /// delivered through prepared.
        /// </summary>
        private EmPlanningResult PlanStages(
            EmPlanningRequest request,
            CancellationToken cancellationToken,
            LateralPath preparedGeometry,
            bool geometryOnly,
            out LateralPlanningResult prepared)
        {
            prepared = null;
            // Both the trace and the request may be null here, so early steps use null-conditional
            // access until the validator has accepted the request.
            var trace = request?.PlanningTrace;
            EmPlanningTrace.EmPlanningPhaseScope phase = trace?.StartPhase("request-validation");
            try
            {
                // Elapsed time is measured from entry to this method, so CycleDeadlineRemaining is
                // read as time left counted from the start of this call.
                var cycleStopwatch = cycleElapsedForTesting == null ? Stopwatch.StartNew() : null;
                var cycleElapsed = cycleElapsedForTesting ?? (() => cycleStopwatch.Elapsed);
                // Cancellation is checked before any input checks, so a cancelled call reports
                // Cancelled even when its deadline value is out of range.
                if (CallerCancellationRequested(request, cancellationToken))
                {
                    return Failure(EmPlanningStatus.Cancelled, request,
                        "Planning was cancelled before request validation.");
                }
                // A deadline of exactly zero passes this range check. DeadlineExpired then sees
                // zero remaining and reports CycleDeadlineExpired for phase "request".
                if (request?.CycleDeadlineRemaining is TimeSpan configuredCycleDeadline &&
                    (configuredCycleDeadline < TimeSpan.Zero ||
                     configuredCycleDeadline > MaximumCycleDeadlineRemaining))
                {
                    return Failure(
                        EmPlanningStatus.InvalidInput,
                        request,
                        "CycleDeadlineRemaining must be between zero and " +
                        MaximumCycleDeadlineRemaining.TotalMilliseconds.ToString() +
                        " milliseconds.");
                }
                if (DeadlineExpired(request, cycleElapsed))
                {
                    return CycleDeadlineFailure(request, "request", CycleRemaining(request, cycleElapsed));
                }
                // Later stages read the configuration from the validator's snapshot rather than
                // from request.Configuration; only EmitDebug looks at the request's own
                // configuration.
                EmPlanningRequestValidationResult validation = EmPlanningRequestValidator.Validate(request);
                if (!validation.IsValid)
                {
                    return Failure(validation.Status, request, validation.FailureReason);
                }
                var configuration = validation.Snapshot.Configuration;
                EmitDebug(request, "request/config validation succeeded");
                // Validation may take measurable time, so cancellation and deadline are checked
                // again before any path work begins.
                if (TryTerminalFailure(request, cancellationToken,
                        cycleElapsed, "request-validation", out EmPlanningResult failure))
                {
                    return failure;
                }
                TimeSpan cycleRemaining = CycleRemaining(request, cycleElapsed);
                // A timer token exists only when a fixed cycle deadline is configured; it fires
                // once CycleRemaining has passed. A deadline coming only from
                // DynamicCycleDeadlineRemaining gets no timer and is noticed only by the polling
                // checks.
                CancellationTokenSource deadlineSource = request.CycleDeadlineRemaining.HasValue
                    ? new CancellationTokenSource(cycleRemaining)
                    : null;
                // A null deadlineSource is allowed in a using statement; it just skips disposal.
                using (deadlineSource)
                {
                    using CancellationTokenSource composite = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        request.CallerCancellationToken,
                        request.CycleDeadlineToken,
                        deadlineSource?.Token ?? CancellationToken.None);
                    var planningCancellationToken = composite.Token;
                    StartNextPhase(trace, ref phase, "segment-and-projection");
                    try
                    {
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "projection", out var deadlineFailure))
                        {
                            return deadlineFailure;
                        }
                        // A trusted path supplies exactly one segment, so only SegmentIndex 0 is
                        // accepted for it; otherwise the reference path is split into its
                        // direction segments.
                        IReadOnlyList<DirectionSegmentView> segments = request.TrustedPath != null
                            ? new[] { request.TrustedPath.Segment }
                            : ReferencePathSegmenter.Create(request.ReferencePath);
                        if (request.SegmentIndex < 0 || request.SegmentIndex >= segments.Count)
                        {
                            return Failure(EmPlanningStatus.InvalidReferencePath, request,
                                "The requested direction segment is unavailable.");
                        }
                        DirectionSegmentView segment = segments[request.SegmentIndex];
                        // The signed vehicle speed must agree with the segment's travel direction
                        // unless it lies within the stop tolerance; see
                        // HasCompatibleStateDirection.
                        if (!HasCompatibleStateDirection(
                                request.VehicleState,
                                segment.Direction,
                                configuration.Longitudinal.StopSpeedToleranceMetersPerSecond))
                        {
                            return Failure(EmPlanningStatus.StateDirectionMismatch, request,
                                "Vehicle signed speed contradicts the selected direction segment.");
                        }
                        EmitDebug(request, "direction-segment selection succeeded");

                        var projector = new FrenetProjector();
                        // For a full direction segment the start search covers only the first part
                        // of the segment. With a length of 30 m and a maximum projection distance
                        // of 5 m, s is searched over [0, 5]. Rolling scope searches the whole
                        // segment length.
                        double projectionMaximum = request.PlanningScope == EmPlanningScope.FullDirectionSegment
                            ? Math.Min(segment.LengthMeters,
                              configuration.Frenet.MaximumProjectionDistanceMeters)
                            : segment.LengthMeters;
                        FrenetProjection projection;
                        // A position-anchored path must start on its first reference point. The
                        // pose offset is rotated into that point's travel frame. With the section
                        // at (0,0), travel yaw 0 and the pose at (0.02, 0.3), the longitudinal
                        // part is 0.02 and the normal part is 0.3. The longitudinal part must lie
                        // within the tolerance, and the normal part within the corridor limits at
                        // s = 0 widened by the tolerance.
                        if (request.TrustedPath?.PositionAnchoredGeometry == true)
                        {
                            FrenetReferencePoint section = segment.ReferencePoints[0];
                            double dx = request.VehicleState.Pose.X - section.X;
                            double dy = request.VehicleState.Pose.Y - section.Y;
                            double longitudinal = dx * Math.Cos(section.TravelYaw) + dy * Math.Sin(section.TravelYaw);
                            double normal = -dx * Math.Sin(section.TravelYaw) + dy * Math.Cos(section.TravelYaw);
                            // The handoff tolerance is used when numerical tolerances are
                            // configured; otherwise the general spatial validation tolerance
                            // applies.
                            double tolerance = configuration.NumericalTolerances?.HandoffPositionToleranceMeters
                                ?? configuration.Validation.SpatialToleranceMeters;
                            request.TrustedPath.GetLimits(0.0, out double lowerNormal, out double upperNormal, out _, out _);
                            if (Math.Abs(longitudinal) > tolerance ||
                                normal < lowerNormal - tolerance ||
                                normal > upperNormal + tolerance)
                            {
                                return Failure(EmPlanningStatus.ProjectionFailed, request,
                                    "Position-anchored input must start on its declared first normal section within the script corridor.");
                            }
                            // When the trusted path optimizes the start heading, the heading error
                            // is forced to 0. Otherwise it is the vehicle heading minus the
                            // section's vehicle yaw, normalized. The last argument is the squared
                            // planar distance from the section point.
                            projection = new FrenetProjection(section, normal,
                                request.TrustedPath.OptimizeStartHeading
                                    ? 0.0
                                    : LateralPathInterpolator.NormalizeYaw(
                                        request.VehicleState.Pose.Heading - section.VehicleYaw),
                                (dx * dx) + (dy * dy));
                        }
                        else if (!projector.TryProject(
                                 request.VehicleState.Pose,
                                 segment,
                                 0.0,
                                 projectionMaximum,
                                 configuration.Frenet.MaximumProjectionDistanceMeters,
                                 0.0,
                                 out projection))
                        {
                            return Failure(EmPlanningStatus.ProjectionFailed, request,
                                "Vehicle pose could not be projected at an admissible start of the selected direction segment.");
                        }
                        // Applies to both projection branches. With OptimizeStartHeading the
                        // heading error is 0, so that case always passes.
                        if (Math.Abs(projection.HeadingError) >= (Math.PI / 2.0))
                        {
                            return Failure(EmPlanningStatus.ProjectionFailed, request,
                                "Vehicle travel heading differs by at least 90 degrees from the selected direction segment.");
                        }
                        EmitDebug(request, "bounded ego projection succeeded");
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "projection", out deadlineFailure))
                        {
                            return deadlineFailure;
                        }

                        StartNextPhase(trace, ref phase, "corridor");
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "corridor", out deadlineFailure))
                        {
                            return deadlineFailure;
                        }
                        // Progress speed along the segment is unsigned, so the absolute signed
                        // speed is passed; a missing acceleration counts as 0.0. For full-segment
                        // planning a nearly stopped state is snapped to exactly zero.
                        CanonicalizeInitialLongitudinalState(
                            request.PlanningScope,
                            Math.Abs(request.VehicleState.SignedLongitudinalSpeedMetersPerSecond),
                            request.VehicleState.LongitudinalAccelerationMetersPerSecondSquared ?? 0.0,
                            configuration,
                            out double initialProgressSpeed,
                            out double initialAcceleration);
                        var horizonSelector = new PlanningHorizonSelector();
                        // The horizon fixes the window end in reference s, the terminal type and
                        // the longitudinal mode used by every later stage.
                        EmPlanningStatus horizonStatus = horizonSelector.Select(
                            segment,
                            projection.ReferenceS,
                            initialProgressSpeed,
                            initialAcceleration,
                            request.PlanningScope,
                            configuration,
                            out PlanningHorizonSelection horizon,
                            out string horizonReason);
                        if (horizonStatus != EmPlanningStatus.Success)
                        {
                            // Among horizon failures, only StoppingDistanceInsufficient is also
                            // recorded as the trace's longitudinal outcome.
                            if (horizonStatus == EmPlanningStatus.StoppingDistanceInsufficient)
                            {
                                trace?.SetLongitudinalOutcome(horizonStatus);
                            }
                            return Failure(horizonStatus, request, horizonReason);
                        }
                        // Without a trusted path the slicer supplies the terminal boundary. With a
                        // trusted path, a window reaching the segment end (within 1e-12 m) uses
                        // the segment's end boundary. Any shorter window gets a synthesized
                        // RollingSafetyStop boundary at the window end, which later skips the
                        // terminal-pose check.
                        ReferenceBoundary horizonBoundary = request.TrustedPath == null
                            ? ReferenceHorizonSlicer.Slice(
                               segment, horizon.WindowEndReferenceS).TerminalBoundary
                            : horizon.WindowEndReferenceS >= segment.LengthMeters - 1e-12
                                ? segment.EndBoundary
                                : new ReferenceBoundary(
                                  0, horizon.WindowEndReferenceS,
                                  EmBoundaryType.RollingSafetyStop,
                                  horizon.WindowEndReferenceS);
                        EmitDebug(request, "exact horizon and terminal selection succeeded");
                        // When the trusted path reports every point between the start s and the
                        // boundary as fixed, the lateral result comes from PlanFixed. Projecting
                        // the previous trajectory would then serve nothing, so it is skipped.
                        bool allTaskPointsFixed = request.TrustedPath?.AllFixed(
                            projection.ReferenceS, horizonBoundary.SegmentLocalS) == true;
                        IReadOnlyList<FrenetProjection> previousSeed = allTaskPointsFixed
                            ? Array.Empty<FrenetProjection>()
                            : ProjectPreviousTrajectorySeed(
                            request.PreviousTrajectory,
                            segment,
                            projection.ReferenceS,
                            horizon.WindowEndReferenceS,
                            configuration.Frenet.MaximumProjectionDistanceMeters);
                        // The corridor builder receives the current projection first, followed by
                        // the previous-trajectory projections in increasing s. The lateral input
                        // later receives only the previous ones.
                        var seedProjections = new List<FrenetProjection>(previousSeed.Count + 1)
                        {
                            projection
                        };
                        for (int seedIndex = 0; seedIndex < previousSeed.Count; seedIndex++)
                        {
                            seedProjections.Add(previousSeed[seedIndex]);
                        }
                        EmitDebug(request, allTaskPointsFixed
                            ? "fixed task range: unused lateral seed projection skipped"
                            : "previous-trajectory seed projection completed");
                        var corridorFactory = new StaticCorridorBuilder();
                        // A trusted path supplies its own corridor for the start-to-boundary
                        // range. Otherwise the corridor stays null until TryBuild fills it from
                        // the map, the vehicle and the seed projections, and a TryBuild failure
                        // ends planning with CorridorInfeasible.
                        StaticCorridor corridor = request.TrustedPath?.CreateCorridor(
                            projection.ReferenceS, horizonBoundary.SegmentLocalS);
                        if (request.TrustedPath == null &&
                            !corridorFactory.TryBuild(
                                segment,
                                projection.ReferenceS,
                                horizonBoundary.SegmentLocalS,
                                seedProjections,
                                request.Map,
                                request.Vehicle,
                                configuration.Corridor,
                                out corridor,
                                out string corridorFailure))
                        {
                            return Failure(EmPlanningStatus.CorridorInfeasible, request, corridorFailure);
                        }
                        EmitDebug(request, "static connected corridor succeeded");
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "corridor", out deadlineFailure))
                        {
                            return deadlineFailure;
                        }

                        StartNextPhase(trace, ref phase, "lateral-optimization");
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "lateral", out deadlineFailure))
                        {
                            return deadlineFailure;
                        }
                        // The lateral solver gets the smaller of its configured timeout and the
                        // cycle time left. For example, 0.2 s configured and 150 ms remaining
                        // gives 0.15 s. The value is written into a copy rather than into the
                        // validated configuration.
                        TimeSpan lateralBudget = SmallerBudget(
                            TimeSpan.FromSeconds(configuration.Lateral.SolverTimeoutSeconds),
                            CycleRemaining(request, cycleElapsed));
                        EmPlannerConfiguration lateralConfiguration = configuration.Copy();
                        lateralConfiguration.Lateral.SolverTimeoutSeconds = lateralBudget.TotalSeconds;
                        var lateralInput = new LateralPlanningInput(
                            segment,
                            corridor,
                            projection,
                            horizon.TerminalType,
                            request.Vehicle,
                            lateralConfiguration,
                            previousSeed,
                            request.TrustedPath,
                            request.Map,
                            request.VehicleState.GeometricCurvaturePerMeter);
                        // Lateral geometry comes from one of three sources, checked in this order:
                        // supplied prepared geometry, the trusted path's fixed plan when all
                        // points are fixed, or a fresh QP-based lateral plan that watches the
                        // linked token.
                        LateralPlanningResult lateral = preparedGeometry != null
                            ? new LateralPlanningResult(EmPlanningStatus.Success,
                                preparedGeometry, "source=PreparedGeometry")
                            : allTaskPointsFixed
                                ? request.TrustedPath!.PlanFixed(lateralInput)
                                : new LateralPlanner(qpSolver).Plan(lateralInput, planningCancellationToken);
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "lateral", out deadlineFailure))
                        {
                            return deadlineFailure;
                        }
                        bool lateralValidated = IsSuccess(lateral.Status);
                        // In geometry-only mode a validated lateral result ends the call here;
                        // prepared carries it and the null return tells PrepareGeometry there is
                        // no failure.
                        if (geometryOnly && lateralValidated)
                        {
                            prepared = lateral;
                            return null;
                        }
                        // A failed lateral plan becomes the candidate failure; it may still be
                        // replaced by the trusted-reference retry below.
                        EmPlanningResult final = lateralValidated
                            ? ContinueFromValidatedLateral()
                            : Failure(lateral.Status, request, lateral.FailureReason);
                        // Prepared geometry is never retried, because its lateral result is not
                        // this call's candidate.
                        if (preparedGeometry != null)
                        {
                            return final;
                        }
                        // The candidate is returned without retry when: it succeeded; there is no
                        // trusted path; the fixed reference was already used; or, for a validated
                        // lateral path, the trusted path is not position-anchored or the failure
                        // was cancellation or deadline expiry. The same holds when a lateral
                        // failure has a status that CanRetryTrustedReference rejects, when the
                        // linked token has fired, or when no more than PublicationReserve remains
                        // (e.g. 200 ms against 250 ms).
                        if ((IsSuccess(final.Status) || request.TrustedPath == null || allTaskPointsFixed ||
                             (lateralValidated
                                 ? (!request.TrustedPath.PositionAnchoredGeometry || final.Status == EmPlanningStatus.Cancelled ||
                                    final.Status == EmPlanningStatus.CycleDeadlineExpired)
                                 : !CanRetryTrustedReference(final.Status)) ||
                             planningCancellationToken.IsCancellationRequested ||
                             CycleRemaining(request, cycleElapsed) <= PublicationReserve))
                        {
                            return final;
                        }
                        StartNextPhase(trace, ref phase,
                            "trusted-reference-lateral-fallback");
                        // Retries with the trusted path's fixed geometry using the same lateral
                        // input that was built for the candidate.
                        LateralPlanningResult referenceFallback = request.TrustedPath.PlanFixed(lateralInput);
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "trusted-reference-lateral-fallback",
                                out deadlineFailure))
                        {
                            return deadlineFailure;
                        }
                        if (!IsSuccess(referenceFallback.Status))
                        {
                            // When the retry is rejected, the original candidate's status is kept
                            // and both reasons are joined into the failure text.
                            return Failure(final.Status, request, final.FailureReason +
                                ";trustedReferenceFallbackRejected=" + referenceFallback.FailureReason);
                        }
                        // Reassigning lateral matters: ContinueFromValidatedLateral captures this
                        // variable, so the second continuation runs on the fallback path and
                        // reports SuccessWithFallback.
                        lateral = new LateralPlanningResult(
                            EmPlanningStatus.SuccessWithFallback, referenceFallback.Path,
                            "source=TrustedReference;originalCandidateStatus=" +
                            final.Status + ";originalCandidateReason=" +
                            final.FailureReason + referenceFallback.FailureReason,
                            referenceFallback.GeometryObservation);
                        // Passing true publishes this notice through the debug sink even when
                        // native verbose logging is off.
                        EmitDebug(request, "[LS] " + final.Status.ToString() +
                            "; source=TrustedReference; lateral validation passed; " +
                            "ST and publication checks remain.", true);
                        if (geometryOnly)
                        {
                            prepared = lateral;
                            return null;
                        }
                        // A failed continuation on the fallback path keeps its own status and adds
                        // the original candidate's status and reason to the text.
                        EmPlanningResult referenceContinuation = ContinueFromValidatedLateral();
                        return IsSuccess(referenceContinuation.Status)
                            ? referenceContinuation
                            : Failure(referenceContinuation.Status, request,
                                referenceContinuation.FailureReason +
                                ";originalCandidateStatus=" + final.Status +
                                ";originalCandidateReason=" + final.FailureReason);

                        // Runs every stage after a validated lateral path. It may run twice per
                        // call, once for the candidate and once for the trusted-reference
                        // fallback. It shares the enclosing locals, including phase,
                        // deadlineFailure and lateral.
                        EmPlanningResult ContinueFromValidatedLateral()
                        {
                            trace?.SetLateralGeometryObservation(lateral.GeometryObservation);
                            // This checks the caller's token directly; firing of the linked token
                            // alone is detected later through TryTerminalFailure or an
                            // OperationCanceledException.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return Failure(EmPlanningStatus.Cancelled, request,
                                    "Planning was cancelled after LS optimization.");
                            }
                            EmitDebug(request, "LS optimization and validation succeeded");

                            StartNextPhase(trace, ref phase, "speed-envelope-and-schedule");
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "envelope", out deadlineFailure))
                            {
                                return deadlineFailure;
                            }
                            // The cycle time left is sampled once at admission; both the grant and
                            // the budget observation recorded at the end use this same value.
                            TimeSpan admissionCycleRemaining = CycleRemaining(request, cycleElapsed);
                            TimeSpan componentGrant = TimeSpan.Zero;
                            LongitudinalComponentDeadline longitudinalDeadline = null;
                            LongitudinalPlanningInput longitudinalInput = null;
                            LongitudinalPlanningResult longitudinalResult = null;
                            LongitudinalPreparationStatistics componentStatistics = null;
                            var componentFinalized = false;
                            var longitudinalPreparationAbsorbed = false;
                            Func<long> timestampProvider = componentTimestampProvider
                                ?? Stopwatch.GetTimestamp;
                            long timestampFrequency = componentTimestampFrequency > 0
                                ? componentTimestampFrequency
                                : Stopwatch.Frequency;
                            // The configured longitudinal solve limit caps the grant instead of
                            // MaximumLongitudinalComponentGrant.
                            TimeSpan componentLimit = TimeSpan.FromSeconds(
                                configuration.Scheduling.MaximumLongitudinalSolveSeconds);
                            // Both helpers compute the same grant, the smaller of the remaining
                            // time minus the reserve and the limit. With 600 ms remaining and a
                            // 0.5 s limit, 350 ms is left after the reserve, so the grant is 350
                            // ms. The second call then turns the grant into a deadline object
                            // based on the timestamp clock.
                            if (!TryGetLongitudinalComponentGrant(
                                admissionCycleRemaining, out componentGrant, componentLimit) ||
                                !TryCreateLongitudinalComponentDeadline(
                                admissionCycleRemaining, timestampProvider, timestampFrequency, out longitudinalDeadline,
                                componentLimit))
                            {
                                // At this point the statistics and possibly the deadline are still
                                // null, so finalizing records only the outcome and the budget
                                // observation.
                                return FinalizeComponent(EmPlanningStatus.SolverTimedOut,
                                    "The cycle deadline leaves no longitudinal component grant after the publication reserve.");
                            }
                            // Statistics share the deadline's timestamp frequency, so the raw
                            // timestamps recorded below convert to the same component offsets.
                            componentStatistics = new LongitudinalPreparationStatistics
                            {
                                TimestampFrequency = longitudinalDeadline.TimestampFrequency
                            };
                            // The longitudinal copy gets the solver timeout set to what remains of
                            // the shared component deadline at this instant, not to the whole
                            // grant.
                            EmPlannerConfiguration longitudinalConfiguration = configuration.Copy();
                            var scheduling = longitudinalConfiguration.Scheduling;
                            scheduling.SolverTimeoutSeconds =
                                longitudinalDeadline.Remaining.TotalSeconds;
                            long speedStart = longitudinalDeadline.Now();
                            EmPlanningStatus speedEnvelope = new PathSpeedLimitBuilder().Build(
                                lateral.Path,
                                segment.Direction,
                                initialProgressSpeed,
                                initialAcceleration,
                                horizon.TerminalType,
                                longitudinalConfiguration,
                                out PathSpeedLimit speedLimit,
                                out string speedReason,
                                request.TrustedPath,
                                request.AdditionalSpeedLimits);
                            long speedEnd = longitudinalDeadline.Now();
                            // The phase counts as truncated if the envelope failed or the
                            // component deadline ran out while it was built, even when the build
                            // itself succeeded.
                            string speedPhaseStatus = speedEnvelope == EmPlanningStatus.Success &&
                                !longitudinalDeadline.IsExpired
                                ? "completed"
                                : "truncated";
                            componentStatistics.RecordPhase("speed-envelope", speedStart,
                                speedEnd, speedPhaseStatus, "exclusive", 0,
                                longitudinalDeadline);
                            if (speedEnvelope != EmPlanningStatus.Success)
                            {
                                return FinalizeComponent(speedEnvelope, speedReason);
                            }
                            if (longitudinalDeadline.IsExpired)
                            {
                                return FinalizeComponent(EmPlanningStatus.SolverTimedOut,
                                    "The shared longitudinal component deadline expired during speed-envelope construction.");
                            }
                            LongitudinalKnotSchedule schedule;
                            // A full direction segment gets a schedule built from the path, the
                            // speed envelope and the desired directional speed, under the
                            // component deadline. Rolling scope uses a fixed grid from the time
                            // horizon and the output step.
                            if (request.PlanningScope == EmPlanningScope.FullDirectionSegment)
                            {
                                var scheduler = new FullDirectionSegmentScheduleBuilder();
                                EmPlanningStatus scheduleStatus = scheduler.TryBuild(
                                    lateral.Path,
                                    speedLimit,
                                    initialProgressSpeed,
                                    initialAcceleration,
                                    DesiredSpeed(longitudinalConfiguration, segment.Direction),
                                    longitudinalConfiguration,
                                    longitudinalDeadline,
                                    planningCancellationToken,
                                    out LongitudinalPreparationStatistics scheduleStatistics,
                                    out schedule,
                                    out string scheduleReason);
                                // Scheduler statistics are absorbed before the status check, so
                                // partial phases from a failed build still reach the trace.
                                componentStatistics.Absorb(scheduleStatistics);
                                if (scheduleStatus != EmPlanningStatus.Success)
                                {
                                    // If cancellation or the cycle deadline explains the scheduler
                                    // failure, that status wins over the scheduler's own status.
                                    if (TryTerminalFailure(request, cancellationToken,
                                            cycleElapsed, "schedule", out EmPlanningResult failureResult))
                                    {
                                        return FinalizeComponent(failureResult.Status,
                                            failureResult.FailureReason);
                                    }
                                    return FinalizeComponent(scheduleStatus, scheduleReason);
                                }
                            }
                            else
                            {
                                long phaseStart = longitudinalDeadline.Now();
                                schedule = LongitudinalKnotSchedule.CreateRolling(
                                    longitudinalConfiguration.Scheduling.TimeHorizonSeconds,
                                    longitudinalConfiguration.Scheduling.OutputTimeStepSeconds);
                                long phaseEnd = longitudinalDeadline.Now();
                                string phaseStatus = longitudinalDeadline.IsExpired
                                    ? "truncated"
                                    : "completed";
                                // The rolling schedule is recorded as an exclusive phase and, only
                                // when completed, also as the inclusive "schedule-total" parent of
                                // the same span.
                                componentStatistics.RecordPhase("schedule-exclusive",
                                    phaseStart, phaseEnd, phaseStatus, "exclusive", 0,
                                    longitudinalDeadline);
                                if (phaseStatus == "completed")
                                {
                                    componentStatistics.RecordPhase("schedule-total",
                                        phaseStart, phaseEnd, phaseStatus,
                                        "inclusive-parent", 0, longitudinalDeadline);
                                }
                            }
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "schedule", out deadlineFailure))
                            {
                                return FinalizeComponent(deadlineFailure.Status, deadlineFailure.FailureReason);
                            }
                            if (longitudinalDeadline.IsExpired)
                            {
                                return FinalizeComponent(EmPlanningStatus.SolverTimedOut,
                                    "The shared longitudinal component deadline expired before longitudinal optimizer preparation.");
                            }
                            long snapshotStart;
                            // The snapshot phase ends at the same timestamp that starts the
                            // previous-seed phase, so consecutive phases leave no gap.
                            snapshotStart = longitudinalDeadline.Now();
                            trace?.SetLongitudinalObservation(
                                lateral.Path,
                                speedLimit,
                                schedule,
                                longitudinalConfiguration.Validation.SpatialToleranceMeters);
                            long previousStart = longitudinalDeadline.Now();
                            componentStatistics.RecordPhase("longitudinal-observation-snapshot", snapshotStart,
                                previousStart, "completed", "exclusive",
                                checked(lateral.Path.Points.Count + speedLimit.PathS.Count + schedule.KnotTimes.Count),
                                longitudinalDeadline);
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "envelope", out deadlineFailure))
                            {
                                return FinalizeComponent(deadlineFailure.Status, deadlineFailure.FailureReason);
                            }
                            var previousSeedBuilder =
                                new LongitudinalPreviousTrajectorySeedBuilder();
                            // The longitudinal seed maps the previous trajectory onto the new
                            // lateral path and schedule, using the request's effective time,
                            // segment index and direction.
                            LongitudinalPreviousTrajectorySeed previousSeed =
                                previousSeedBuilder.Build(
                                    request.PreviousTrajectory,
                                    lateral.Path,
                                    request.EffectiveAtUtc,
                                    schedule,
                                    segment.SegmentIndex,
                                    segment.Direction);
                            long previousEnd = longitudinalDeadline.Now();
                            componentStatistics.RecordPhase("previous-seed-construction",
                                previousStart, previousEnd, "completed", "exclusive",
                                previousSeed.PathS.Count, longitudinalDeadline);
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "envelope", out deadlineFailure))
                            {
                                return FinalizeComponent(deadlineFailure.Status, deadlineFailure.FailureReason);
                            }
                            if (longitudinalDeadline.IsExpired)
                            {
                                return FinalizeComponent(EmPlanningStatus.SolverTimedOut,
                                    "The shared longitudinal component deadline expired before longitudinal optimizer preparation.");
                            }
                            // Input construction starts where previous-seed construction ended,
                            // keeping the phase timeline continuous.
                            long inputStart = previousEnd;
                            longitudinalInput = new LongitudinalPlanningInput(
                                lateral.Path,
                                segment.Direction,
                                initialProgressSpeed,
                                initialAcceleration,
                                horizon.TerminalType,
                                horizon.LongitudinalMode,
                                longitudinalConfiguration,
                                request.PlanningScope,
                                schedule,
                                previousSeed.PathS,
                                previousSeed.ProgressSpeedMetersPerSecond);
                            long inputEnd = longitudinalDeadline.Now();
                            componentStatistics.RecordPhase("longitudinal-input-construction", inputStart,
                                inputEnd, "completed", "exclusive", schedule.KnotTimes.Count,
                                longitudinalDeadline);
                            if (longitudinalDeadline.IsExpired)
                            {
                                return FinalizeComponent(EmPlanningStatus.SolverTimedOut,
                                    "The shared longitudinal component deadline expired before optimizer preparation.");
                            }
                            EmitDebug(request,
                                "PathS speed envelope is shared with the longitudinal optimizer");

                            StartNextPhase(trace, ref phase, "longitudinal-optimization");
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "longitudinal", out deadlineFailure))
                            {
                                return FinalizeComponent(deadlineFailure.Status, deadlineFailure.FailureReason);
                            }
                            // The dispatch start is taken before the planner is constructed and
                            // called, so the construction cost counts toward the dispatch phase.
                            long optimizerDispatchStart = longitudinalDeadline.Now();
                            longitudinalResult = new LongitudinalPlanner(
                                qpSolver,
                                longitudinalConstraintBuilder).Plan(
                                longitudinalInput,
                                speedLimit,
                                longitudinalDeadline,
                                planningCancellationToken);
                            TimeSpan optimizerDispatchStartOffset =
                                longitudinalDeadline.ToComponentOffset(optimizerDispatchStart);
                            // The planner's own statistics mark when optimization actually
                            // started; without them the current time is used, which gives a
                            // dispatch phase covering the whole call.
                            TimeSpan optimizerStart =
                                longitudinalResult.PreparationStatistics?.OptimizerStartOffset ??
                                longitudinalDeadline.ToComponentOffset(longitudinalDeadline.Now());
                            componentStatistics.RecordPhase("optimizer-dispatch",
                                optimizerDispatchStartOffset, optimizerStart,
                                "completed", "exclusive", 1);
                            // The flag stops CompleteComponentObservation from absorbing the same
                            // planner statistics a second time.
                            componentStatistics.Absorb(longitudinalResult.PreparationStatistics);
                            longitudinalPreparationAbsorbed = true;
                            TimeSpan returnEnd = longitudinalDeadline.ToComponentOffset(
                                longitudinalDeadline.Now());
                            // The return phase runs from the optimizer end offset reported by the
                            // planner, or from now when that is missing, up to now. Its status is
                            // truncated unless the longitudinal result succeeded.
                            TimeSpan returnStart = longitudinalResult.PreparationStatistics
                                    ?.OptimizerEndOffset ?? returnEnd;
                            componentStatistics.CompleteOptimizerReturn(
                                returnStart, returnEnd,
                                longitudinalDeadline.ComponentGrantForObservation,
                                IsSuccess(longitudinalResult.Status)
                                    ? "completed" : "truncated",
                                longitudinalResult.PreparationStatistics
                                    ?.SkippedSuccessorHint ?? string.Empty);
                            // The outcome and every QP attempt are recorded before any fallback,
                            // so the trace keeps the optimizer's own result even when a strict
                            // reference replaces it.
                            trace?.SetLongitudinalOutcome(longitudinalResult.Status);
                            AddQpAttempts(trace, longitudinalResult);
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "longitudinal", out deadlineFailure))
                            {
                                return FinalizeComponent(deadlineFailure.Status, deadlineFailure.FailureReason);
                            }
                            // A failed QP result may be replaced by a validated strict reference
                            // built from the same input and envelope; if none can be built, its
                            // status and reason end the component.
                            if (!IsSuccess(longitudinalResult.Status))
                            {
                                LongitudinalPlanningResult qpObservation = longitudinalResult;
                                StartNextPhase(trace, ref phase,
                                    "strict-reference-fallback");
                                if (!qpObservation.TryCreateStrictReferenceFallback(
                                    longitudinalInput, speedLimit,
                                    out longitudinalResult, out var fallbackStatus, out var fallbackReason))
                                {
                                    return FinalizeComponent(fallbackStatus, fallbackReason);
                                }
                                if (TryTerminalFailure(request, cancellationToken,
                                        cycleElapsed, "strict-reference-fallback", out deadlineFailure))
                                {
                                    return FinalizeComponent(deadlineFailure.Status, deadlineFailure.FailureReason);
                                }
                                // The last solve attempt's status text is parsed into
                                // QpSolveStatus. An empty trace or an unknown name raises an
                                // ArgumentException-derived exception, which the outer handler
                                // reports as Failed.
                                QpSolveStatus qpKind = (QpSolveStatus)Enum.Parse(
                                    typeof(QpSolveStatus), qpObservation.SolveTrace[
                                        qpObservation.SolveTrace.Count - 1].Status);
                                // The label is chosen in order: time limit, then iteration limit,
                                // then a component timeout when the planner status is
                                // SolverTimedOut, then native error or inaccurate solution, else
                                // "QP" followed by the status name.
                                string qpReason = qpKind == QpSolveStatus.TimeLimit
                                    ? "QPtimeout"
                                    : qpKind == QpSolveStatus.MaximumIterations
                                        ? "QP迭代上限"
                                        : qpObservation.Status == EmPlanningStatus.SolverTimedOut
                                            ? "ST组件超时"
                                            : qpKind == QpSolveStatus.NativeError
                                              || qpKind ==
                                                 QpSolveStatus.SolvedInaccurate
                                                ? "QP校核未通过"
                                                : "QP" + qpKind.ToString();
                                EmitDebug(request, "[ST] " + qpReason +
                                    "，回退至候选严格参考。", true);
                            }
                            // Whether from the optimizer or from the strict reference, the result
                            // must report CanAssemble before a trajectory is built from it.
                            if (!IsLongitudinalPublicationAuthorized(
                                    longitudinalResult))
                            {
                                return FinalizeComponent(
                                    EmPlanningStatus.LongitudinalOptimizationNotConverged,
                                    "Longitudinal publication requires an accepted QP candidate or a validated strict reference.");
                            }
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return FinalizeComponent(EmPlanningStatus.Cancelled,
                                    "Planning was cancelled after ST optimization.");
                            }
                            // On the success path the component observation is closed here with
                            // the longitudinal status, before assembly and validation. Later
                            // failures therefore do not change it.
                            CompleteComponentObservation(longitudinalResult.Status);
                            if (!longitudinalResult.IsStrictReferenceFallback)
                            {
                                EmitDebug(request, "ST optimization and validation succeeded");
                            }

                            StartNextPhase(trace, ref phase, "trajectory-assembly");
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "assembly", out deadlineFailure))
                            {
                                return deadlineFailure;
                            }
                            // Metadata ties the trajectory to its request, map snapshot, reference
                            // path, state sequence, previous trajectory, segment and coordinate
                            // frame.
                            var metadata = new EmTrajectoryMetadata(
                                request.OutputTrajectoryId,
                                request.RequestedAtUtc,
                                request.EffectiveAtUtc,
                                request.Map?.SnapshotId,
                                request.ReferencePathId,
                                request.VehicleState.SequenceId,
                                request.PreviousTrajectoryId,
                                segment.SegmentIndex,
                                segment.Direction,
                                horizon.TerminalType,
                                horizon.LongitudinalMode,
                                request.PlanningScope,
                                request.TrustedPath?.CoordinateFrameId);
                            // Assembly uses the validated configuration, not the longitudinal copy
                            // whose solver timeout was overwritten.
                            var assembler = new EmTrajectoryAssembler(configuration);
                            EmPlanningStatus assemblyStatus = assembler.TryAssemble(
                                lateral.Path,
                                longitudinalResult,
                                metadata,
                                out EmTrajectory trajectory,
                                out string assemblyReason);
                            if (assemblyStatus != EmPlanningStatus.Success)
                            {
                                return Failure(assemblyStatus, request, assemblyReason);
                            }
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "assembly", out deadlineFailure))
                            {
                                return deadlineFailure;
                            }
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return Failure(EmPlanningStatus.Cancelled, request,
                                    "Planning was cancelled after trajectory assembly.");
                            }
                            EmitDebug(request, "trajectory assembly succeeded");

                            StartNextPhase(trace, ref phase, "world-validation");
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "world-validation", out deadlineFailure))
                            {
                                return deadlineFailure;
                            }
                            EmBoundaryType terminalBoundaryType = horizonBoundary.BoundaryType;
                            // Only goal and gear-switch-approach boundaries require the trajectory
                            // to end at the lateral path's last pose; rolling safety stops have no
                            // expected terminal pose.
                            ParkingRobot.Planning.CoarsePath.Pose2D? expectedTerminalPose =
                                IsRealTerminalBoundary(terminalBoundaryType)
                                    ? TerminalPose(lateral.Path)
                                    : null;
                            var validator = new EmTrajectoryValidator();
                            // Without a trusted path the check runs against the map and the
                            // segment length. With one it runs against the trusted path and the
                            // speed envelope. Both limit path s to the longitudinal input's upper
                            // bound.
                            EmTrajectoryValidationResult validation = request.TrustedPath == null
                                ? validator.Validate(
                                    trajectory,
                                    request.Map,
                                    request.Vehicle,
                                    configuration,
                                    segment.SegmentIndex,
                                    segment.LengthMeters,
                                    longitudinalInput.PathUpperBoundS,
                                    expectedTerminalPose,
                                    terminalBoundaryType)
                                : validator.ValidateTrusted(
                                    trajectory, request.TrustedPath, request.Vehicle, configuration,
                                    longitudinalInput.PathUpperBoundS, expectedTerminalPose,
                                    terminalBoundaryType, speedLimit);
                            if (!validation.IsValid)
                            {
                                // A terminal pose mismatch keeps its own status and every other
                                // validation failure becomes ValidationFailed; the reason names
                                // the failure, the point index and the validator message.
                                return Failure(MapPublicationFailure(validation.Failure), request,
                                    validation.Failure + " at point " + validation.PointIndex +
                                    ": " + validation.Message);
                            }
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "world-validation", out deadlineFailure))
                            {
                                return deadlineFailure;
                            }
                            EmitDebug(request, "world-space publication validation succeeded");

                            StartNextPhase(trace, ref phase, "publication-authorization");
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "publication", out deadlineFailure))
                            {
                                return deadlineFailure;
                            }
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return Failure(EmPlanningStatus.Cancelled, request,
                                    "Planning was cancelled before trajectory publication.");
                            }
                            // The result is SuccessWithFallback if either the lateral or the
                            // longitudinal stage fell back, otherwise Success.
                            EmPlanningStatus finalStatus = lateral.Status ==
                                                            EmPlanningStatus.SuccessWithFallback ||
                                                            longitudinalResult.Status ==
                                                            EmPlanningStatus.SuccessWithFallback
                                ? EmPlanningStatus.SuccessWithFallback
                                : EmPlanningStatus.Success;
                            // The reason starts with the request identifiers and terminal type. It
                            // adds the lateral fallback reason, or the lateral reason when it
                            // contains "mixedJoin", and then any longitudinal reason labelled by
                            // whether it was a fallback.
                            string finalReason = DiagnosticsPrefix(request) +
                                                 ";terminal=" + horizon.TerminalType +
                                                 ";publication=validated";
                            if (lateral.Status == EmPlanningStatus.SuccessWithFallback)
                            {
                                finalReason += ";lateralFallback=" + lateral.FailureReason;
                            }
                            else if (lateral.FailureReason.Contains("mixedJoin"))
                            {
                                finalReason += ";lateral=" + lateral.FailureReason;
                            }
                            if (!string.IsNullOrWhiteSpace(longitudinalResult.FailureReason))
                            {
                                finalReason += longitudinalResult.Status == EmPlanningStatus.SuccessWithFallback
                                    ? ";longitudinalFallback=" + longitudinalResult.FailureReason
                                    : ";longitudinal=" + longitudinalResult.FailureReason;
                            }
                            // One last cancellation and deadline check directly before the result
                            // is returned.
                            if (TryTerminalFailure(request, cancellationToken,
                                    cycleElapsed, "publication", out deadlineFailure))
                            {
                                return deadlineFailure;
                            }
                            trace?.SetCurrentPhaseOutcome(finalStatus.ToString());
                            return new EmPlanningResult(
                                finalStatus,
                                trajectory,
                                finalReason,
                                trace?.Snapshot() ?? EmPlanningTraceSnapshot.Empty);

                            // Closes the longitudinal component's observation at most once per
                            // continuation. It names the phase that was running, absorbs planner
                            // statistics not yet taken, and stores the outcome, statistics and
                            // budget observation on the trace.
                            void CompleteComponentObservation(EmPlanningStatus status)
                            {
                                if (componentFinalized)
                                {
                                    return;
                                }
                                if (componentStatistics != null && longitudinalDeadline != null &&
                                    !componentStatistics.ComponentActualElapsed.HasValue)
                                {
                                    // The running phase is the truncated one when its ordinal is
                                    // in range. Otherwise it is the last recorded phase, or empty
                                    // when nothing was recorded. With three phases and ordinal 1
                                    // it is Phases[1].Name; with ordinal -1 it is Phases[2].Name.
                                    string runningPhase = componentStatistics.TruncatedPhaseOrdinal >= 0 &&
                                        componentStatistics.TruncatedPhaseOrdinal <
                                            componentStatistics.Phases.Count
                                        ? componentStatistics.Phases[
                                            componentStatistics.TruncatedPhaseOrdinal].Name
                                        : componentStatistics.Phases.Count > 0
                                            ? componentStatistics.Phases[
                                                componentStatistics.Phases.Count - 1].Name
                                            : string.Empty;
                                    // Without a successor hint from the statistics, the static
                                    // phase order supplies the next expected phase name.
                                    string hint = componentStatistics.SkippedSuccessorHint;
                                    if (string.IsNullOrEmpty(hint))
                                    {
                                        hint = NextLongitudinalFrontPhase(runningPhase);
                                    }
                                    // With no recorded phase there is nothing to close, so the
                                    // component's actual elapsed time stays unset.
                                    if (!string.IsNullOrEmpty(runningPhase))
                                    {
                                        componentStatistics.CompleteComponent(
                                            longitudinalDeadline.Now(),
                                            longitudinalDeadline,
                                            runningPhase,
                                            hint);
                                    }
                                }
                                // Covers early exits before the planner's statistics were absorbed
                                // in the main flow.
                                if (!longitudinalPreparationAbsorbed)
                                {
                                    if (componentStatistics != null &&
                                        longitudinalResult?.PreparationStatistics != null)
                                    {
                                        componentStatistics.Absorb(
                                            longitudinalResult.PreparationStatistics);
                                    }
                                    longitudinalPreparationAbsorbed = true;
                                }
                                trace?.SetLongitudinalOutcome(status);
                                trace?.SetPreparationStatistics(componentStatistics);
                                // The observation keeps the admission-time remaining, the reserve,
                                // the grant and the time left afterwards, so actual use can be
                                // compared with the grant.
                                TimeSpan cycleRemainingAfterComponent = CycleRemaining(request, cycleElapsed);
                                trace?.SetLongitudinalBudgetObservation(
                                    new LongitudinalBudgetObservation(
                                        admissionCycleRemaining, PublicationReserve,
                                        componentGrant, cycleRemainingAfterComponent));
                                componentFinalized = true;
                            }

                            // Every longitudinal-stage exit uses this so the component observation
                            // is closed before the failure result is built.
                            EmPlanningResult FinalizeComponent(
                                EmPlanningStatus status,
                                string reason)
                            {
                                CompleteComponentObservation(status);
                                return Failure(status, request, reason);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        if (TryTerminalFailure(request, cancellationToken,
                                cycleElapsed, "operation", out EmPlanningResult operationFailure))
                        {
                            return operationFailure;
                        }
                        return Failure(EmPlanningStatus.Cancelled, request, "Planning was cancelled.");
                    }
                    catch (ArgumentException e)
                    {
                        return Failure(EmPlanningStatus.Failed, request, e.Message);
                    }
                    catch (InvalidOperationException e)
                    {
                        return Failure(EmPlanningStatus.Failed, request, e.Message);
                    }
                }
            }
            finally
            {
                phase?.Dispose();
            }
        }

        /// <summary>
        /// Grant = min(cycleRemaining − PublicationReserve, limit). With 300 ms remaining and a 500
        /// ms limit the grant is 50 ms. With 250 ms or less remaining, or a non-positive limit, the
        /// grant is zero and the method returns false.
        /// </summary>
        internal static bool TryGetLongitudinalComponentGrant(
            TimeSpan cycleRemaining,
            out TimeSpan componentGrant,
            TimeSpan? maximumGrant = null)
        {
            TimeSpan available = cycleRemaining - PublicationReserve;
            TimeSpan limit = maximumGrant ?? MaximumLongitudinalComponentGrant;
            if (available <= TimeSpan.Zero || limit <= TimeSpan.Zero)
            {
                componentGrant = TimeSpan.Zero;
                return false;
            }
            componentGrant = available < limit ? available : limit;
            return true;
        }

        /// <summary>
        /// Gives the phase expected after the named one in the longitudinal component's recording
        /// order; an unknown or empty name gives an empty string. It serves only as a hint when the
        /// statistics carry none.
        /// </summary>
        private static string NextLongitudinalFrontPhase(string phase)
        {
            switch (phase)
            {
                case "speed-envelope":
                case "schedule-exclusive":
                    return "longitudinal-observation-snapshot";
                case "schedule-guide-grid":
                    return "strict-reference";
                case "strict-reference":
                    return "schedule-finalization";
                case "schedule-finalization":
                case "longitudinal-observation-snapshot":
                    return "previous-seed-construction";
                case "previous-seed-construction":
                    return "longitudinal-input-construction";
                case "longitudinal-input-construction":
                    return "optimizer-dispatch";
                case "optimizer-dispatch":
                    return "optimizer-return";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only full-direction-segment planning with a configuration that has longitudinal and
        /// validation sections is changed. There, a state at or below the stop speed tolerance with
        /// a small acceleration becomes exactly stopped. With a 0.05 m/s tolerance, a speed of 0.03
        /// and an acceleration within tolerance give 0.0 and 0.0. Every other case returns the
        /// inputs unchanged.
        /// </summary>
        internal static void CanonicalizeInitialLongitudinalState(
            EmPlanningScope scope,
            double initialProgressSpeed,
            double initialAcceleration,
            EmPlannerConfiguration configuration,
            out double canonicalProgressSpeed,
            out double canonicalAcceleration)
        {
            canonicalProgressSpeed = initialProgressSpeed;
            canonicalAcceleration = initialAcceleration;
            if (scope != EmPlanningScope.FullDirectionSegment ||
                configuration?.Longitudinal == null || configuration.Validation == null)
            {
                return;
            }
            // The acceleration tolerance prefers the stopped-acceleration value from numerical
            // tolerances and falls back to the validation kinematic tolerance.
            if (initialProgressSpeed <=
                configuration.Longitudinal.StopSpeedToleranceMetersPerSecond &&
                Math.Abs(initialAcceleration) <=
                (configuration.NumericalTolerances?.StoppedAccelerationToleranceMetersPerSecondSquared
                ?? configuration.Validation.KinematicTolerance))
            {
                canonicalProgressSpeed = 0.0;
                canonicalAcceleration = 0.0;
            }
        }

        /// <summary>
        /// Fails without creating a deadline when no grant remains; otherwise the deadline measures
        /// the grant with the given timestamp source and frequency.
        /// </summary>
        internal static bool TryCreateLongitudinalComponentDeadline(
            TimeSpan cycleRemaining,
            Func<long> timestampProvider,
            long timestampFrequency,
            out LongitudinalComponentDeadline deadline,
            TimeSpan? maximumGrant = null)
        {
            deadline = null;
            if (!TryGetLongitudinalComponentGrant(
                cycleRemaining, out TimeSpan componentGrant, maximumGrant))
            {
                return false;
            }
            deadline = new LongitudinalComponentDeadline(
                timestampProvider, timestampFrequency, componentGrant);
            return true;
        }

        /// <summary>
        /// Disposing before opening keeps at most one phase scope active; with a null trace both
        /// steps are no-ops and current becomes null.
        /// </summary>
        private static void StartNextPhase(
            EmPlanningTrace trace,
            ref EmPlanningTrace.EmPlanningPhaseScope current,
            string name)
        {
            current?.Dispose();
            current = trace?.StartPhase(name);
        }

        /// <summary>
        /// Copies every solve attempt into the trace in attempt order; a null trace or result
        /// records nothing.
        /// </summary>
        private static void AddQpAttempts(
            EmPlanningTrace trace,
            LongitudinalPlanningResult longitudinal)
        {
            if (trace == null || longitudinal == null)
            {
                return;
            }
            for (int i = 0; i < longitudinal.SolveTrace.Count; i++)
            {
                trace.AddQpAttempt(longitudinal.SolveTrace[i]);
            }
        }

        /// <summary>
        /// Caller cancellation is checked before deadline expiry, so a call that is both cancelled
        /// and expired reports Cancelled. The remaining time is read before the expiry check only
        /// for the failure text.
        /// </summary>
        private static bool TryTerminalFailure(
            EmPlanningRequest request,
            CancellationToken cancellationToken,
            Func<TimeSpan> elapsed,
            string phase,
            out EmPlanningResult failure)
        {
            if (CallerCancellationRequested(request, cancellationToken))
            {
                failure = Failure(EmPlanningStatus.Cancelled, request,
                    "callerCancellation=true;phase=" + phase);
                return true;
            }
            TimeSpan remaining = CycleRemaining(request, elapsed);
            if (!DeadlineExpired(request, elapsed))
            {
                failure = null;
                return false;
            }
            failure = CycleDeadlineFailure(request, phase, remaining);
            return true;
        }

        /// <summary>
        /// The caller's own token always counts. A fired method token counts as caller cancellation
        /// unless the cycle deadline token has also fired while the caller has a cancelable token;
        /// in that case the firing is attributed to the deadline. With a non-cancelable caller
        /// token, both firing still counts as cancellation.
        /// </summary>
        private static bool CallerCancellationRequested(
            EmPlanningRequest request,
            CancellationToken cancellationToken)
        {
            if (request?.CallerCancellationToken.IsCancellationRequested == true)
            {
                return true;
            }
            if (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (request?.CycleDeadlineToken.IsCancellationRequested == true)
            {
                return !request.CallerCancellationToken.CanBeCanceled;
            }
            return true;
        }

        /// <summary>
        /// The cycle counts as expired when the deadline token fired, when the request reports
        /// expiry itself, or when a configured deadline leaves no time. A deadline known only
        /// through DynamicCycleDeadlineRemaining is not tested here.
        /// </summary>
        private static bool DeadlineExpired(
            EmPlanningRequest request,
            Func<TimeSpan> elapsed)
        {
            return request?.CycleDeadlineToken.IsCancellationRequested == true ||
                   request?.IsCycleDeadlineExpired() == true ||
                   (request?.CycleDeadlineRemaining is TimeSpan &&
                    CycleRemaining(request, elapsed) <= TimeSpan.Zero);
        }

        /// <summary>
        /// Requires a non-null request. With a configured deadline the remaining time is that value
        /// minus elapsed, clamped at zero, and a smaller dynamic deadline wins. For example, 300 ms
        /// minus 120 ms elapsed gives 180 ms, and a dynamic 100 ms gives 100 ms. Without a
        /// configured deadline the result is TimeSpan.MaxValue unless a dynamic value exists.
        /// </summary>
        private static TimeSpan CycleRemaining(EmPlanningRequest request, Func<TimeSpan> elapsed)
        {
            TimeSpan remaining = TimeSpan.MaxValue;
            if (request.CycleDeadlineRemaining.HasValue)
            {
                remaining = request.CycleDeadlineRemaining.Value - elapsed();
                if (remaining < TimeSpan.Zero)
                {
                    remaining = TimeSpan.Zero;
                }
            }
            return request.DynamicCycleDeadlineRemaining() is TimeSpan dynamic && dynamic < remaining
                ? dynamic
                : remaining;
        }

        /// <summary>
        /// Returns the shorter of the two spans; equal spans return the cycle value.
        /// </summary>
        private static TimeSpan SmallerBudget(TimeSpan configured, TimeSpan cycleRemaining)
        {
            return configured < cycleRemaining ? configured : cycleRemaining;
        }

        /// <summary>
        /// The remaining time is written in milliseconds with three decimals using invariant
        /// culture, e.g. "remainingMs=0.000", so the text does not depend on the host locale.
        /// </summary>
        private static EmPlanningResult CycleDeadlineFailure(
            EmPlanningRequest request,
            string phase,
            TimeSpan remaining)
        {
            return Failure(
                EmPlanningStatus.CycleDeadlineExpired,
                request,
                "cycleDeadlineExpired=true;phase=" + phase +
                    ";remainingMs=" + remaining.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes only when a sink exists and either this is a fallback notice or at least one of
        /// the lateral and longitudinal solver configurations has NativeVerbose set. Exceptions
        /// from the sink are swallowed so debug output cannot end planning.
        /// </summary>
        private void EmitDebug(EmPlanningRequest request, string message, bool fallbackNotice = false)
        {
            if (defaultDebugSink == null || request == null || request.Configuration == null) return;
            SolverConfiguration lateral = request.Configuration.Solver;
            SolverConfiguration longitudinal = request.Configuration.LongitudinalSolver;
            if (!fallbackNotice && 
                (lateral == null && longitudinal == null || 
                 (lateral == null || !lateral.NativeVerbose) &&
                 (longitudinal == null || !longitudinal.NativeVerbose)))
                return;
            try { defaultDebugSink.Write(message ?? string.Empty); } catch { }
        }

        /// <summary>
        /// Projects a previous trajectory onto the segment only when it was planned for the same
        /// segment index and direction. It skips null points, points at or before time zero and
        /// points travelling the other way. Each successful projection raises the lower s bound, so
        /// the results never go backward along s; points that fail to project are dropped.
        /// </summary>
        private static IReadOnlyList<FrenetProjection> ProjectPreviousTrajectorySeed(
            EmTrajectory previousTrajectory,
            DirectionSegmentView segment,
            double minimumReferenceS,
            double maximumReferenceS,
            double maximumDistanceMeters)
        {
            var projected = new List<FrenetProjection>();
            if (previousTrajectory == null ||
                previousTrajectory.Metadata.SegmentIndex != segment.SegmentIndex ||
                previousTrajectory.Metadata.Direction != segment.Direction)
                return projected;
            var projector = new FrenetProjector();
            double lowerBound = minimumReferenceS;
            for (int i = 0; i < previousTrajectory.Points.Count; i++)
            {
                EmTrajectoryPoint point = previousTrajectory.Points[i];
                if (point == null || point.TimeFromStart <= 0.0 || point.Direction != segment.Direction)
                    continue;
                if (projector.TryProject(
                    new Pose2D(point.X, point.Y, point.Yaw),
                    segment,
                    minimumReferenceS,
                    maximumReferenceS,
                    maximumDistanceMeters,
                    lowerBound,
                    out FrenetProjection projection))
                {
                    projected.Add(projection);
                    lowerBound = projection.ReferenceS;
                }
            }
            return projected;
        }

        /// <summary>
        /// A null state or a tolerance that is NaN, infinite or negative is rejected. A speed
        /// within the tolerance fits either direction; otherwise its sign must match. With a 0.05
        /// m/s tolerance, −0.2 m/s fails a forward segment and −0.03 m/s passes.
        /// </summary>
        private static bool HasCompatibleStateDirection(
            VehicleMotionState state,
            TravelDirection direction,
            double stopTolerance)
        {
            if (state == null || double.IsNaN(stopTolerance) ||
                double.IsInfinity(stopTolerance) || stopTolerance < 0.0)
                return false;
            if (Math.Abs(state.SignedLongitudinalSpeedMetersPerSecond) <= stopTolerance)
                return true;
            return direction == TravelDirection.Forward
                ? state.SignedLongitudinalSpeedMetersPerSecond > 0.0
                : state.SignedLongitudinalSpeedMetersPerSecond < 0.0;
        }

        /// <summary>
        /// Picks the forward or reverse desired speed by travel direction; used only for the
        /// full-segment schedule.
        /// </summary>
        private static double DesiredSpeed(
            EmPlannerConfiguration configuration,
            TravelDirection direction)
        {
            return direction == TravelDirection.Forward
                ? configuration.Longitudinal.DesiredForwardSpeedMetersPerSecond
                : configuration.Longitudinal.DesiredReverseSpeedMetersPerSecond;
        }

        /// <summary>
        /// Only these four lateral failure statuses allow the trusted-reference retry; every other
        /// status, including cancellation and deadline expiry, is returned as is.
        /// </summary>
        private static bool CanRetryTrustedReference(EmPlanningStatus status)
        {
            switch (status)
            {
                case EmPlanningStatus.LateralInfeasible:
                case EmPlanningStatus.SolverTimedOut:
                case EmPlanningStatus.SolverUnavailable:
                case EmPlanningStatus.Failed:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsSuccess(EmPlanningStatus status)
        {
            return status == EmPlanningStatus.Success ||
                   status == EmPlanningStatus.SuccessWithFallback;
        }

        /// <summary>
        /// A null result is never authorized; otherwise the result's own CanAssemble flag decides.
        /// </summary>
        internal static bool IsLongitudinalPublicationAuthorized(
            LongitudinalPlanningResult result)
        {
            return result != null && result.CanAssemble;
        }

        internal static EmPlanningStatus MapPublicationFailure(
            EmTrajectoryValidationFailure failure)
        {
            return failure == EmTrajectoryValidationFailure.TerminalPoseMismatch
                ? EmPlanningStatus.TerminalPoseMismatch
                : EmPlanningStatus.ValidationFailed;
        }

        /// <summary>
        /// Only these two boundary types lead to a terminal pose check during world validation.
        /// </summary>
        private static bool IsRealTerminalBoundary(EmBoundaryType boundaryType)
        {
            return boundaryType == EmBoundaryType.Goal ||
                   boundaryType == EmBoundaryType.GearSwitchApproach;
        }

        /// <summary>
        /// Takes the last lateral path point, using the vehicle yaw, as the expected terminal pose;
        /// the path must have at least one point.
        /// </summary>
        private static ParkingRobot.Planning.CoarsePath.Pose2D TerminalPose(
            LateralPath path)
        {
            LateralPathPoint point = path.Points[path.Points.Count - 1];
            return new ParkingRobot.Planning.CoarsePath.Pose2D(
                point.X,
                point.Y,
                point.VehicleYaw);
        }

        /// <summary>
        /// Every failure carries no trajectory, the request's diagnostics prefix with the reason,
        /// and a trace snapshot, or the empty snapshot when there is no request; the status is also
        /// stored as the current phase's outcome.
        /// </summary>
        private static EmPlanningResult Failure(
            EmPlanningStatus status,
            EmPlanningRequest request,
            string reason)
        {
            request?.PlanningTrace.SetCurrentPhaseOutcome(status.ToString());
            return new EmPlanningResult(status, null,
                DiagnosticsPrefix(request) + ";reason=" + (reason ?? string.Empty),
                request?.PlanningTrace.Snapshot() ?? EmPlanningTraceSnapshot.Empty);
        }

        /// <summary>
        /// A null request gives the fixed key list with empty values and no scope key. Otherwise
        /// the prefix lists map snapshot, reference id, state sequence, previous trajectory id,
        /// segment index and scope, with empty text for missing values.
        /// </summary>
        private static string DiagnosticsPrefix(EmPlanningRequest request)
        {
            if (request == null)
            {
                return "map=;reference=;state=;previous=;segment=";
            }
            return "map=" + (request.Map?.SnapshotId.ToString() ?? string.Empty) +
                   ";reference=" + (request.ReferencePathId ?? string.Empty) +
                   ";state=" + (request.VehicleState?.SequenceId.ToString() ?? string.Empty) +
                   ";previous=" + (request.PreviousTrajectoryId ?? string.Empty) +
                   ";segment=" + request.SegmentIndex +
                   ";scope=" + request.PlanningScope;
        }
    }
}
