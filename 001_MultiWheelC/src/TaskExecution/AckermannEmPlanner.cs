/*
 * Turns a slice of a multi-road route, given as route progress from originRouteS to targetRouteS,
 * into an Ackermann motion plan. BuildReference samples the roads and checks that adjacent roads
 * join. It then stitches them into one Frenet reference with a section per road and trims it to
 * the requested interval. ConfigureScriptCorridor widens the lateral corridor and rescales lateral
 * weights to fit those sections. Plan and PlanFromStation hand the request to the EM planning
 * service, while PlanWithApproach hands it to a path-connection planner that may add an approach
 * from the actual pose. Each entry point checks the returned candidate's identity and start state,
 * reports diagnostics and recording events, and records any failure before rethrowing it.
 */
using System.Diagnostics;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.PathConnection;

namespace MultiWheelC.TaskExecution;

/// <summary>
/// Plans a route interval as the canonical Ackermann bicycle using an explicit
/// finite-length vehicle and route-wide Frenet references.
/// </summary>
public sealed class AckermannEmPlanner : IAckermannPlanner
{
    /// <summary>
    /// Slack in metres when comparing route progress with road boundaries, so a road ending within
    /// this distance of the origin, or starting within it of the target, is not selected.
    /// </summary>
    internal const double ProgressRoundoffMeters = 1e-9;
    /// <summary>
    /// Maximum gap in metres between one road's end and the next road's start; also the position
    /// tolerance for a candidate's first point when the start is moving or captured in the future.
    /// </summary>
    private const double JoinPositionToleranceMeters = 1e-6;
    /// <summary>
    /// Maximum difference allowed between a supplied H curvature and the curvature at the start of
    /// the control trajectory.
    /// </summary>
    internal const double JoinCurvatureTolerancePerMeter = 1e-9;

    /// <summary>
    /// Private copy built in the constructor from the caller's vehicle, so later assignments to the
    /// caller's object do not change plans made here.
    /// </summary>
    private readonly VehicleParameters vehicle;
    private readonly EmPlannerConfiguration configuration;
    /// <summary>
    /// Frame given to the reference path and required on every returned trajectory's metadata.
    /// </summary>
    private readonly string coordinateFrameId;
    /// <summary>
    /// Planner used by Plan and PlanFromStation; PlanWithApproach does not use it.
    /// </summary>
    private readonly IEmPlanningService service;
    private readonly AckermannRoadJoinTolerance roadJoinTolerance;
    /// <summary>
    /// Optional receiver of operator diagnostic text; every call to it sits in a try block whose
    /// exceptions are swallowed.
    /// </summary>
    private readonly Action<string>? corridorDiagnosticSink;
    /// <summary>
    /// When true, a join from a section with lateral freedom into a fixed section also takes the
    /// fixed section's first point; the flag is also passed into the reference path.
    /// </summary>
    private readonly bool matchFixedSectionDerivatives;

    /// <summary>
    /// Optional sink for input, result and failure records; passed to AckermannPlanningRecording
    /// whether null or not.
    /// </summary>
    private readonly MotionRecording? recording;

    public AckermannEmPlanner(
        VehicleParameters vehicle,
        EmPlannerConfiguration configuration,
        string coordinateFrameId,
        IEmPlanningService? planningService = null,
        AckermannRoadJoinTolerance? roadJoinTolerance = null,
        Action<string>? corridorDiagnosticSink = null,
        bool matchFixedSectionDerivatives = false,
        MotionRecording? recording = null)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(configuration);
        // A blank or whitespace frame id is rejected, like a null vehicle or configuration.
        if (string.IsNullOrWhiteSpace(coordinateFrameId))
        {
            throw new ArgumentException("A coordinate frame is required.", nameof(coordinateFrameId));
        }
        // Only these five fields are carried into a fresh VehicleParameters.
        this.vehicle = new VehicleParameters
        {
            LengthMeters = vehicle.LengthMeters,
            WidthMeters = vehicle.WidthMeters,
            SafetyMarginMeters = vehicle.SafetyMarginMeters,
            MaximumCurvaturePerMeter = vehicle.MaximumCurvaturePerMeter,
            MinimumTurningRadiusMeters = vehicle.MinimumTurningRadiusMeters,
        };
        this.configuration = configuration.WithIndependentTolerances();
        this.coordinateFrameId = coordinateFrameId;
        // Without an injected service, EM planning runs through EmPlanningService on the OSQP
        // native solver.
        service = planningService ?? new EmPlanningService(new OsqpNativeSolver());
        // Without an explicit tolerance, road joins are checked with
        // AckermannRoadJoinTolerance.Strict.
        this.roadJoinTolerance = roadJoinTolerance ?? AckermannRoadJoinTolerance.Strict;
        this.corridorDiagnosticSink = corridorDiagnosticSink;
        this.matchFixedSectionDerivatives = matchFixedSectionDerivatives;
        this.recording = recording;
    }

    /// <summary>
    /// Plans from the supplied start state without spatial speed limits and without freeing the
    /// start heading.
    /// </summary>
    public AckermannMotionPlan Plan(
        IReadOnlyList<AckermannSegment> route,
        double originRouteS,
        double targetRouteS,
        VehicleMotionState start,
        CancellationToken cancellationToken,
        TimeSpan? planningBudget = null)
        => Plan(route, originRouteS, targetRouteS, start, cancellationToken, planningBudget, null);

    /// <summary>
    /// Plans from rest at a station. The internal Plan then demands zero speed, zero acceleration
    /// and no H curvature, and may let the optimizer choose the start heading when the first
    /// selected road has lateral freedom.
    /// </summary>
    public AckermannMotionPlan PlanFromStation(
        IReadOnlyList<AckermannSegment> route,
        double originRouteS,
        double targetRouteS,
        VehicleMotionState start,
        CancellationToken cancellationToken,
        TimeSpan? planningBudget = null)
        => Plan(
            route,
            originRouteS,
            targetRouteS,
            start,
            cancellationToken,
            planningBudget,
            null,
            null,
            optimizeStationStartHeading: true);

    /// <summary>
    /// Plans from a start pose that may lie off the route. The EM request starts at rest on the
    /// first reference point, and the path-connection planner decides whether the vehicle first
    /// stops at a connection point or joins continuously. The returned plan always uses the default
    /// heading policy and forward metadata.
    /// </summary>
    public AckermannMotionPlan PlanWithApproach(
        IReadOnlyList<AckermannSegment> route,
        double originRouteS,
        double targetRouteS,
        VehicleMotionState start,
        CancellationToken cancellationToken,
        TimeSpan? planningBudget = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The budget is measured from here, so reference building and validation count against it.
        Stopwatch clock = Stopwatch.StartNew();
        DateTimeOffset requestedAt = DateTimeOffset.UtcNow;
        ValidateState(start);
        // With allowsStationStartHeading true, the reference frees the start heading whenever it
        // is position-anchored and the first road has lateral freedom. ValidateStart is not called
        // on this path, so the start need not lie within the route's lateral limits.
        TrustedReferencePath reference = BuildReference(
            route,
            originRouteS,
            targetRouteS,
            cancellationToken,
            out AckermannHeadingPolicy headingPolicy,
            allowsStationStartHeading: true);
        FrenetReferencePoint firstPoint = reference.Segment.ReferencePoints[0];
        // Planner start: the first reference point's position and vehicle yaw with zero speed and
        // zero acceleration, keeping the supplied timestamp and sequence id.
        VehicleMotionState plannerStart = new(
            new Pose2D(firstPoint.X, firstPoint.Y, firstPoint.VehicleYaw),
            0,
            0,
            start.CapturedAtUtc,
            start.SequenceId);
        // Corridor and weights are rescaled for this reference's sections before the request is
        // built.
        EmPlannerConfiguration plannerConfiguration = ConfigureScriptCorridor(reference);
        // One generated id serves as both trajectory id and reference path id, and the returned
        // metadata must carry it back unchanged.
        string modeledTrajectoryId = Guid.NewGuid().ToString("N");
        EmPlanningRequest request = EmPlanningRequest.ForTrustedPath(
            reference,
            vehicle,
            plannerStart,
            plannerConfiguration,
            null,
            requestedAt,
            requestedAt,
            modeledTrajectoryId,
            modeledTrajectoryId,
            null,
            EmPlanningScope.FullDirectionSegment,
            Remaining(clock, planningBudget),
            cancellationToken);
        // True only for forward travel under a heading policy equivalent to the default; it is
        // passed to the connection planner together with the supplied heading.
        bool localStopHeadingMatchesReference = reference.Segment.Direction == TravelDirection.Forward
            && headingPolicy.IsEquivalentTo(AckermannHeadingPolicy.Default);
        ReportCorridor(modeledTrajectoryId, originRouteS, reference, plannerConfiguration);
        AckermannPlanningRecording.Input(recording, modeledTrajectoryId,
            route, originRouteS, targetRouteS, reference);
        try
        {
        // The path-connection planner gets its own OSQP solver; the injected service is not
        // involved.
        PathConnectionResult connectionResult = new PathConnectionPlanner(new OsqpNativeSolver()).Plan(
            new PathConnectionRequest(
                request,
                start,
                localStopHeadingMatchesReference,
                start.Pose.Heading),
            cancellationToken);
        EmPlanningResult result = connectionResult.PlanningResult;
        cancellationToken.ThrowIfCancellationRequested();
        // The result is discarded: the call only throws TimeoutException if the budget has run
        // out.
        _ = Remaining(clock, planningBudget);
        // Throws typed exceptions for known failure statuses; any other missing trajectory reaches
        // the null check below.
        ThrowIfCandidateUnavailable(result, start);
        if (result?.Trajectory is null)
        {
            throw new InvalidOperationException(
                result is null
                    ? "Path connection returned no result."
                    : result.Status + ": " + result.FailureReason);
        }
        EmTrajectory optimized = result.Trajectory;
        // A candidate is accepted only with this call's generated ids, no map snapshot, this
        // frame, the request time as effective time and forward direction.
        if (optimized.Metadata.TrajectoryId != modeledTrajectoryId
            || optimized.Metadata.ReferencePathId != modeledTrajectoryId
            || optimized.Metadata.MapSnapshotId is not null
            || optimized.Metadata.CoordinateFrameId != coordinateFrameId
            || optimized.Metadata.EffectiveAtUtc != requestedAt
            || optimized.Metadata.Direction != TravelDirection.Forward)
        {
            throw new InvalidOperationException(
                "Path connection returned a candidate with mismatching identity or direction.");
        }

        // Checked against the real start rather than plannerStart, with the heading left free and
        // the position tolerance chosen by the start speed alone.
        ValidateCandidateStart(
            optimized,
            start,
            futureH: false,
            optimizeStartHeading: true);
        // StopAtConnection means the vehicle first drives an approach and stops; any other mode
        // counts as continuous.
        bool approachUsed = connectionResult.Mode == PathConnectionMode.StopAtConnection;
        AckermannStartApproach approach = new(
            approachUsed
                ? AckermannStartApproachMode.Approach
                : AckermannStartApproachMode.Continuous,
            connectionResult.ApproachEndReferenceS,
            connectionResult.ApproachEndPathS);
        // Example: origin 10 m, last execution ReferenceS 6 m and ApproachEndReferenceS 1.5 m give
        // a continuous target of 14.5 m; with an approach the target stays at 10 m.
        double targetStationS = approachUsed
            ? originRouteS
            : originRouteS + optimized.ExecutionPath.Points.Last().ReferenceS
                - connectionResult.ApproachEndReferenceS;
        // The plan carries the trimmed sections so consumers see each road's bounds in reference
        // S.
        AckermannMotionPlan output = new(
            modeledTrajectoryId,
            originRouteS,
            targetStationS,
            optimized,
            AckermannHeadingPolicy.Default,
            approach)
        { RoadSections = reference.Sections };
        cancellationToken.ThrowIfCancellationRequested();
        _ = Remaining(clock, planningBudget);
        try
        {
            // The line is built inside the try, so formatting errors are swallowed along with sink
            // errors.
            corridorDiagnosticSink?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"规划={modeledTrajectoryId}；自动接入={approach.Mode}；"
                + $"几何={connectionResult.GeometryStrategy}；"
                + $"P=({start.Pose.X:F3},{start.Pose.Y:F3})m；"
                + $"A=({firstPoint.X:F3},{firstPoint.Y:F3})m；"
                + $"首向={connectionResult.StartTravelHeadingRadians:F6}rad；"
                + $"连续未采用原因={connectionResult.ContinuousFailureReason}；"
                + $"诊断={result.FailureReason}"));
        }
        catch
        {
            // Operator diagnostics must not alter trajectory publication.
        }
        // Records the requested target alongside the computed target station and the connection
        // strategy.
        AckermannPlanningRecording.Result(
            recording, modeledTrajectoryId, originRouteS, targetRouteS,
            targetStationS, result!, reference, approach,
            connectionResult.GeometryStrategy,
            connectionResult.ContinuousFailureReason);
        return output;
        }
        catch (Exception exception)
        {
            // Records the failure under the generated id, then rethrows the original exception
            // unchanged.
            AckermannPlanningRecording.Failed(
                recording, modeledTrajectoryId, exception);
            throw;
        }
    }

    /// <summary>
    /// Shared path for Plan and PlanFromStation. When spatialSpeedLimits is given, it is wrapped so
    /// each call also receives the heading policy and a reverse flag. cycleRequestedAtUtc overrides
    /// the request time, which otherwise is now.
    /// </summary>
    internal AckermannMotionPlan Plan(
        IReadOnlyList<AckermannSegment> route,
        double originRouteS,
        double targetRouteS,
        VehicleMotionState start,
        CancellationToken cancellationToken,
        TimeSpan? planningBudget,
        Func<LateralPath, AckermannHeadingPolicy, bool, IReadOnlyList<double>>? spatialSpeedLimits,
        DateTimeOffset? cycleRequestedAtUtc = null,
        bool optimizeStationStartHeading = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A zero or negative budget is rejected; null means unlimited.
        if (planningBudget is not null && planningBudget.Value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(planningBudget));
        }
        Stopwatch stages = Stopwatch.StartNew();
        DateTimeOffset requestedAt = cycleRequestedAtUtc ?? DateTimeOffset.UtcNow;
        ValidateState(start);
        // Station planning requires rest: speed exactly zero, acceleration zero or absent, and no
        // H curvature.
        if (optimizeStationStartHeading
            && !(start.SignedLongitudinalSpeedMetersPerSecond == 0
                && start.LongitudinalAccelerationMetersPerSecondSquared.GetValueOrDefault() == 0
                && start.GeometricCurvaturePerMeter is null))
        {
            throw new ArgumentException(
                "Station planning requires a zero-speed, zero-acceleration boundary without H curvature.",
                nameof(start));
        }
        TrustedReferencePath reference = BuildReference(
            route,
            originRouteS,
            targetRouteS,
            cancellationToken,
            out AckermannHeadingPolicy headingPolicy,
            optimizeStationStartHeading);
        // The supplied state is kept so the final curvature and heading checks compare against it
        // rather than the converted state.
        VehicleMotionState suppliedStart = start;
        // Converts the supplied state under the first road's heading policy, given the first
        // reference point's vehicle yaw; ValidateStart and the EM request then use the converted
        // state.
        start = headingPolicy.ToPlanningState(start, reference.Segment.ReferencePoints[0].VehicleYaw);
        ValidateStart(reference, start);
        EmPlannerConfiguration plannerConfiguration = ConfigureScriptCorridor(reference);
        string modeledTrajectoryId = Guid.NewGuid().ToString("N");
        // The effective time is the later of request time and capture time. A capture time after
        // the request also selects the tight start-position tolerance later.
        DateTimeOffset effectiveAt = start.CapturedAtUtc > requestedAt ? start.CapturedAtUtc : requestedAt;
        EmPlanningRequest request = EmPlanningRequest.ForTrustedPath(
            reference,
            spatialSpeedLimits is null
                ? null
                : path => spatialSpeedLimits(
                    path,
                    headingPolicy,
                    reference.Segment.Direction == TravelDirection.Reverse),
            vehicle,
            start,
            plannerConfiguration,
            null,
            requestedAt,
            effectiveAt,
            modeledTrajectoryId,
            modeledTrajectoryId,
            null,
            EmPlanningScope.FullDirectionSegment,
            Remaining(stages, planningBudget),
            cancellationToken);
        ReportCorridor(
            modeledTrajectoryId,
            originRouteS,
            reference,
            plannerConfiguration);
        // Keeps the requested target for the recording, because targetRouteS is overwritten with
        // the achieved one.
        double selectedTargetRouteS = targetRouteS;
        AckermannPlanningRecording.Input(recording, modeledTrajectoryId,
            route, originRouteS, targetRouteS, reference);
        try
        {
        EmPlanningResult result = service.Plan(request, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        _ = Remaining(stages, planningBudget);
        // Some statuses return here when H curvature is supplied. The null check below then throws
        // InvalidOperationException with status and reason, and for StaleVehicleState it appends
        // state age, age limit and both timestamps.
        ThrowIfCandidateUnavailable(result, start);
        if (result is null || result.Trajectory is null)
        {
            throw new InvalidOperationException(
                result is null
                    ? "EM returned no result."
                    : result.Status + ": " + result.FailureReason
                      + (result.Status == EmPlanningStatus.StaleVehicleState
                          ? FormattableString.Invariant(
                              $" stateAgeMs={(requestedAt - start.CapturedAtUtc).TotalMilliseconds:F1};stateAgeLimitMs={configuration.Scheduling.MaximumVehicleStateAgeSeconds * 1000:F1};capturedAtUtc={start.CapturedAtUtc:O};requestedAtUtc={requestedAt:O}")
                          : ""));
        }
        EmTrajectory optimized = result.Trajectory;
        // A candidate is accepted only if it carries this call's generated ids, has no map
        // snapshot, and uses the same frame, effective time and direction.
        if (optimized.Metadata.TrajectoryId != modeledTrajectoryId
            || optimized.Metadata.ReferencePathId != modeledTrajectoryId
            || optimized.Metadata.MapSnapshotId is not null
            || optimized.Metadata.CoordinateFrameId != coordinateFrameId
            || optimized.Metadata.EffectiveAtUtc != effectiveAt
            || optimized.Metadata.Direction != reference.Segment.Direction)
        {
            throw new InvalidOperationException(
                "EM returned a candidate with mismatching identity or direction.");
        }
        // The trimmed reference starts at S zero, so the last execution point's ReferenceS is the
        // distance actually planned; e.g. origin 12 m and last ReferenceS 4.5 m give 16.5 m.
        double actualTargetRouteS = optimized.ExecutionPath.Points[^1].ReferenceS;
        targetRouteS = originRouteS + actualTargetRouteS;
        ValidateCandidateStart(
            optimized,
            start,
            futureH: start.CapturedAtUtc > requestedAt,
            reference.OptimizeStartHeading);
        AckermannMotionPlan output = new(
            modeledTrajectoryId,
            originRouteS,
            targetRouteS,
            optimized,
            headingPolicy)
        { RoadSections = reference.Sections };
        // When H curvature was supplied, the control trajectory must start on it within
        // JoinCurvatureTolerancePerMeter; a non-finite start curvature also fails.
        if (suppliedStart.GeometricCurvaturePerMeter is not null)
        {
            double expectedCurvature = suppliedStart.GeometricCurvaturePerMeter.Value;
            double actualCurvature = output.Control.ControlTrajectory.StartPoint.CurvaturePerMeter;
            if (!Finite(actualCurvature)
                || Math.Abs(actualCurvature - expectedCurvature) > JoinCurvatureTolerancePerMeter)
            {
                throw new AckermannCandidateInfeasibleException(FormattableString.Invariant(
                    $"The control candidate does not preserve H curvature: expected={expectedCurvature:R}, actual={actualCurvature:R}, tolerance={JoinCurvatureTolerancePerMeter:R} 1/m."));
            }
        }
        // Unless the start heading was freed, the control trajectory's starting yaw must match the
        // supplied heading, wrapped, within the handoff heading tolerance.
        if (!reference.OptimizeStartHeading)
        {
            double controlStartHeadingError = Normalize(
                output.Control.ControlTrajectory.StartPoint.PoseInWorld.YawRadians - suppliedStart.Pose.Heading);
            if (Math.Abs(controlStartHeadingError)
                > configuration.NumericalTolerances.HandoffHeadingToleranceRadians)
            {
                throw new InvalidOperationException(
                    "The output body heading does not preserve the supplied start/H state.");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        _ = Remaining(stages, planningBudget);
        try
        {
            // The geometry label comes from finding the trusted-reference fallback marker in the
            // failure reason, otherwise from whether the reference is position-anchored.
            corridorDiagnosticSink?.Invoke(
                "规划=" + modeledTrajectoryId
                + "；实际几何="
                + (result.FailureReason.Contains(
                      "lateralFallback=source=TrustedReference", StringComparison.Ordinal)
                    ? "原始路径回退"
                    : reference.PositionAnchoredGeometry ? "开放段修形/固定段原形" : "原始固定路径")
                + $"；结果={result.Status}；诊断={result.FailureReason}");
        }
        catch
        {
            // Operator diagnostics must not alter trajectory publication.
        }
        AckermannPlanningRecording.Result(recording, modeledTrajectoryId,
            originRouteS, selectedTargetRouteS, targetRouteS, result, reference);
        return output;
        }
        catch (Exception exception)
        {
            AckermannPlanningRecording.Failed(recording, modeledTrajectoryId,
                exception);
            throw;
        }
    }

    /// <summary>
    /// Returns without throwing when there is no result or a trajectory exists, leaving those cases
    /// to callers. Infeasible longitudinal profiles get their own exception. Validation and
    /// stopping-distance failures always become candidate-infeasible. Solver and corridor failures
    /// become candidate-infeasible, and resource or time limits become TimeoutException, but both
    /// groups return silently when H curvature is set. Unlisted statuses also return.
    /// </summary>
    private static void ThrowIfCandidateUnavailable(
        EmPlanningResult? result,
        VehicleMotionState start)
    {
        if (result is null || result.Trajectory is not null)
        {
            return;
        }
        string diagnostic = result.Status + ": " + result.FailureReason;
        switch (result.Status)
        {
            case EmPlanningStatus.LongitudinalInfeasible:
                throw new AckermannLongitudinalInfeasibleException(diagnostic);
            case EmPlanningStatus.LongitudinalOptimizationNotConverged:
            case EmPlanningStatus.CorridorInfeasible:
            case EmPlanningStatus.Failed:
            case EmPlanningStatus.SolverUnavailable:
            case EmPlanningStatus.LateralInfeasible:
                if (start.GeometricCurvaturePerMeter is not null)
                    return;
                throw new AckermannCandidateInfeasibleException(diagnostic);
            case EmPlanningStatus.ValidationFailed:
            case EmPlanningStatus.StoppingDistanceInsufficient:
                throw new AckermannCandidateInfeasibleException(diagnostic);
            case EmPlanningStatus.FullSegmentResourceLimitExceeded:
            case EmPlanningStatus.SolverTimedOut:
                if (start.GeometricCurvaturePerMeter is not null)
                    return;
                throw new TimeoutException(diagnostic);
            default:
                return;
        }
    }

    /// <summary>
    /// Adapts the lateral corridor to the widest L bound among sections with lateral optimization
    /// enabled. Weights are multiplied by the square of that width over the configured half width,
    /// so each weight divided by the squared corridor width stays the same. Example: half width 0.5
    /// m and widest bound 1.5 m give a ratio of 3, weights scaled by 9 and a 1.5 m corridor.
    /// </summary>
    private EmPlannerConfiguration ConfigureScriptCorridor(
        TrustedReferencePath reference)
    {
        EmPlannerConfiguration effective = configuration.WithIndependentTolerances();
        double largestAbsoluteL = 0;
        foreach (TrustedRouteSection section in reference.Sections)
        {
            if (!section.EnableLateralOptimization)
            {
                continue;
            }
            largestAbsoluteL = Math.Max(
                largestAbsoluteL,
                Math.Max(Math.Abs(section.MinimumL), Math.Abs(section.MaximumL)));
        }
        // With no enabled section, or only zero bounds, the derived configuration is returned
        // without rescaling.
        if (largestAbsoluteL <= 0)
        {
            return effective;
        }
        double configuredHalfWidth = effective.Corridor.MaximumLateralOffsetMeters;
        // Checked only when scaling is needed, since the half width is the divisor.
        if (!double.IsFinite(configuredHalfWidth) || configuredHalfWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(configuration),
                "横向代价归一化基准必须为有限正数。");
        }
        double reshape = largestAbsoluteL / configuredHalfWidth;
        double normalizedLpWeightScale = reshape * reshape;
        effective.Lateral.Weights.ReferenceOffset *= normalizedLpWeightScale;
        effective.Lateral.Weights.PreviousTrajectory *= normalizedLpWeightScale;
        effective.Lateral.Weights.RollingTerminal *= normalizedLpWeightScale;
        effective.Corridor.MaximumLateralOffsetMeters = largestAbsoluteL;
        return effective;
    }

    /// <summary>
    /// Writes one diagnostic line with the corridor, geometry mode, each section's local S range
    /// and L bounds, and the start-heading mode. Without a sink it does nothing, and it swallows
    /// any exception.
    /// </summary>
    private void ReportCorridor(
        string planId,
        double origin,
        TrustedReferencePath reference,
        EmPlannerConfiguration effective)
    {
        if (corridorDiagnosticSink is null)
        {
            return;
        }
        try
        {
            corridorDiagnosticSink(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"规划={planId}；来源=S脚本；原始路线起点S(m)={origin:R}；"
                + $"模板归一化基准(m)={configuration.Corridor.MaximumLateralOffsetMeters:R}；"
                + $"本次绝对包络(m)={effective.Corridor.MaximumLateralOffsetMeters:R}；"
                + $"保持weight/scale²不变，求解权重ReferenceOffset={effective.Lateral.Weights.ReferenceOffset:R},"
                + $"PreviousTrajectory={effective.Lateral.Weights.PreviousTrajectory:R},"
                + $"RollingTerminal={effective.Lateral.Weights.RollingTerminal:R}；")
                + "几何模式="
                + (reference.PositionAnchoredGeometry
                    ? "PositionAnchoredC2（旧Frenet权重不参与）"
                    : "Frenet/固定道路")
                + "；"
                + string.Join("；", reference.Sections.Select(section =>
                    FormattableString.Invariant(
                        $"局部S=[{section.StartS:R},{section.EndS:R}]m,横向优化={section.EnableLateralOptimization},L=[{section.MinimumL:R},{section.MaximumL:R}]m")))
                + "；起点航向="
                + (reference.OptimizeStartHeading ? "静止起步自由优化" : "保持输入/H航向")
                + "；各段按自己的边界执行，固定站点与H初态约束保留");
        }
        catch
        {
            // Operator diagnostics must not change trajectory publication.
        }
    }

    /// <summary>
    /// Builds the trimmed reference for [origin, target] in route progress. Roads are sampled and
    /// laid end to end from the snapshot's StartRouteS, or 0, and only those overlapping the
    /// interval are kept. Their points merge into one Frenet list whose S is measured from the
    /// first kept road's start. Direction and headingPolicy come from the first kept road and must
    /// not change across the kept roads.
    /// </summary>
    private TrustedReferencePath BuildReference(
        IReadOnlyList<AckermannSegment> route,
        double origin,
        double target,
        CancellationToken token,
        out AckermannHeadingPolicy headingPolicy,
        bool allowsStationStartHeading)
    {
        if (route is null || route.Count == 0)
        {
            throw new ArgumentException("A frozen route snapshot is required.", nameof(route));
        }
        // The target must lie strictly after the origin; NaN, infinities and negative origins are
        // rejected.
        if (!Finite(origin) || !Finite(target) || origin < 0 || target <= origin)
        {
            throw new ArgumentException("Route progress must be finite, nonnegative and ordered.");
        }

        AckermannSegment[] routeRoads = route.ToArray();
        List<RoadSample> selected = [];
                double routeStart = (route as AckermannRouteSnapshot)?.StartRouteS ?? 0;
        for (int index = 0; index < routeRoads.Length; index++)
        {
            AckermannSegment road = routeRoads[index];
            token.ThrowIfCancellationRequested();
            if (road is null)
            {
                throw new ArgumentException(
                    "The route snapshot contains a null road.",
                    nameof(route));
            }
            // Each road is sampled in its own coordinates; its last point's SegmentSMeters is its
            // length.
            IReadOnlyList<AckermannPathPoint> points = road.Sample(0.1, 0.001, 10000);
            double end = routeStart + points[^1].SegmentSMeters;
            // Keeps a road only if it overlaps the interval beyond roundoff. Example: roads of 5 m
            // and 7 m from S 0, with origin 3 and target 9, keep both; with origin 5 the first
            // road ends at the origin and is skipped.
            if (end > origin + ProgressRoundoffMeters
                && routeStart < target - ProgressRoundoffMeters)
            {
                selected.Add(new RoadSample(road, points, routeStart, end));
            }
            routeStart = end;
        }
        // After the loop routeStart is the route end, so a target past it beyond roundoff is
        // rejected; the clamp below removes any roundoff overshoot.
        if (target > routeStart + ProgressRoundoffMeters || selected.Count == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(target), "The requested interval exceeds the supplied route.");
        }
        target = Math.Min(target, routeStart);
        double s0 = selected[0].Start;
        // If any kept road has lateral freedom, the whole reference is position-anchored: joins
        // beside free roads skip the heading and curvature tolerance, and junction points are
        // rewritten below.
        bool fixedJoints = selected.Any(sample => HasPositionFreedom(sample.Segment));
        bool reverse = selected[0].Segment.Reverse;
        headingPolicy = selected[0].Segment.HeadingPolicy;
        List<RawPoint> raw = [];
        List<TrustedRouteSection> sections = [];
        RoadSample? previous = null;
        foreach (RoadSample sample in selected)
        {
            token.ThrowIfCancellationRequested();
            if (sample.Segment.Reverse != reverse)
            {
                throw new ArgumentException("A direction change requires a stopped execution phase.", nameof(route));
            }
            if (previous is not null)
            {
                ValidateJoin(previous, sample, fixedJoints);
            }
            if (!headingPolicy.IsEquivalentTo(sample.Segment.HeadingPolicy))
            {
                throw new ArgumentException("A body heading policy change requires a stopped execution phase.", nameof(route));
            }

            // Section bounds relative to the first kept road's start.
            double sectionStart = sample.Start - s0;
            double sectionEnd = sample.End - s0;
            // In a position-anchored reference, the previous road's last point is replaced by this
            // road's first point at the section start. The exception is a free previous road
            // followed by a fixed one without derivative matching; there the previous end point
            // stays.
            if (fixedJoints && raw.Count > 0
                && (!(!matchFixedSectionDerivatives && HasPositionFreedom(previous!.Segment)) || HasPositionFreedom(sample.Segment)))
            {
                raw[^1] = new RawPoint(
                    sectionStart,
                    sample.Points[0]);
            }
            // The first point of every road after the first is skipped, since the junction is
            // already held by the kept or replaced last point.
            int firstLocal = raw.Count == 0 ? 0 : 1;
            for (int index = firstLocal; index < sample.Points.Count; index++)
            {
                // The last point is pinned to sectionEnd so consecutive sections meet exactly even
                // when sampled and summed lengths differ by roundoff.
                double localS = index == sample.Points.Count - 1
                    ? sectionEnd
                    : sectionStart + sample.Points[index].SegmentSMeters;
                raw.Add(new RawPoint(localS, sample.Points[index]));
            }
            // Checked after each road, so at most one road's points beyond the budget are gathered
            // before throwing.
            if (raw.Count > 100000)
            {
                throw new ArgumentException("The selected planning reference exceeds the point budget.", nameof(route));
            }
            // L bounds are zeroed for roads without lateral control; fixed geometry is kept only
            // for roads without position freedom.
            sections.Add(new TrustedRouteSection(
                sectionStart,
                sectionEnd,
                sample.Segment.SpeedMetersPerSecond,
                sample.Segment.EnableLateralControl,
                sample.Segment.EnableLateralControl ? sample.Segment.LMinMeters : 0,
                sample.Segment.EnableLateralControl ? sample.Segment.LMaxMeters : 0,
                fixedGeometry: HasPositionFreedom(sample.Segment) ? null : FixedGeometry(sample)));
            previous = sample;
        }

        List<FrenetReferencePoint> frenet = new(raw.Count);
        // In reverse, vehicle yaw is the path heading plus π and vehicle curvature is the negated
        // path curvature.
        double sign = reverse ? -1 : 1;
        double unwrapped = raw[0].Point.PathHeadingRadians + (reverse ? Math.PI : 0);
        for (int index = 0; index < raw.Count; index++)
        {
            AckermannPathPoint point = raw[index].Point;
            if (index > 0)
            {
                // Yaw is unwrapped by adding each wrapped heading step, so it stays continuous
                // across ±π.
                unwrapped += Normalize(point.PathHeadingRadians - raw[index - 1].Point.PathHeadingRadians);
            }
            // Curvature derivative by central difference over neighbouring points, one-sided at
            // either end; e.g. curvatures 0.10 and 0.14 at S 1.0 and 1.2 give 0.2 per square
            // metre, negated in reverse.
            int before = Math.Max(0, index - 1);
            int after = Math.Min(raw.Count - 1, index + 1);
            double derivative = sign * (raw[after].Point.CurvaturePerMeter - raw[before].Point.CurvaturePerMeter)
                / (raw[after].S - raw[before].S);
            frenet.Add(new FrenetReferencePoint(
                raw[index].S,
                point.XMeters,
                point.YMeters,
                unwrapped,
                unwrapped,
                reverse ? TravelDirection.Reverse : TravelDirection.Forward,
                point.CurvaturePerMeter,
                sign * point.CurvaturePerMeter,
                derivative,
                null));
        }

        // Station boundaries are every section start plus the final end, in reference S.
        double[] boundary = [.. sections.Select(section => section.StartS), sections[^1].EndS];
        TrustedReferencePath referencePath = new(
            coordinateFrameId,
            frenet,
            sections,
            boundary,
            fixedJoints,
            fixedJoints && allowsStationStartHeading && HasPositionFreedom(selected[0].Segment),
            matchFixedSectionDerivatives,
            roadJoinTolerance.MaximumHeadingDifferenceRadians,
            roadJoinTolerance.MaximumCurvatureDifferencePerMeter);
        // Origin and target are shifted into reference S before trimming.
        TrustedReferencePath trimmed = Trim(referencePath, origin - s0, target - s0);
        return trimmed;
    }

    /// <summary>
    /// Cuts the reference to [start, end] and rebases S to begin at zero. Sections are intersected
    /// with the interval and dropped when empty, their fixed geometry is clipped in section-local
    /// S, and only station boundaries inside the interval are kept.
    /// </summary>
    private static TrustedReferencePath Trim(TrustedReferencePath source, double start, double end)
    {
        IReadOnlyList<FrenetReferencePoint> points = ClipGeometry(source.Segment, start, end);
        List<TrustedRouteSection> sections = [];
        foreach (TrustedRouteSection section in source.Sections)
        {
            double s0 = Math.Max(start, section.StartS);
            double s1 = Math.Min(end, section.EndS);
            if (s1 <= s0)
            {
                continue;
            }
            sections.Add(new TrustedRouteSection(
                s0 - start, s1 - start, section.SpeedLimit,
                section.EnableLateralOptimization, section.MinimumL, section.MaximumL,
                section.FixedGeometry is null
                    ? null
                    : ClipGeometry(section.FixedGeometry, s0 - section.StartS, s1 - section.StartS)));
        }
        double[] boundaries = source.FixedStationReferenceS
            .Where(s => s >= start && s <= end)
            .Select(s => s - start)
            .ToArray();
        TrustedReferencePath trimmed = new(
            source.CoordinateFrameId, points, sections, boundaries,
            source.PositionAnchoredGeometry, source.OptimizeStartHeading, source.MatchFixedSectionDerivatives,
            source.JoinHeadingToleranceRadians, source.JoinCurvatureTolerancePerMeter);
        return trimmed;
    }

    /// <summary>
    /// Returns interpolated points at start and end plus every original point strictly between
    /// them; the 1e-10 margin keeps an original point lying on either end from being added beside
    /// its interpolated copy.
    /// </summary>
    private static IReadOnlyList<FrenetReferencePoint> ClipGeometry(
        DirectionSegmentView segment,
        double start,
        double end)
    {
        List<FrenetReferencePoint> output =
        [
            Rebase(ReferencePathInterpolator.Interpolate(segment, start), 0),
        ];
        foreach (var point in segment.ReferencePoints)
        {
            if (point.ReferenceS > start + 1e-10 && point.ReferenceS < end - 1e-10)
            {
                output.Add(Rebase(point, point.ReferenceS - start));
            }
        }
        output.Add(Rebase(ReferencePathInterpolator.Interpolate(segment, end), end - start));
        return output;
    }

    /// <summary>
    /// Builds one road's Frenet points in its own SegmentSMeters, with the same yaw unwrapping and
    /// curvature rules as the merged reference. Unlike the merged reference, VehicleYaw is wrapped
    /// here while the unwrapped value is stored separately.
    /// </summary>
    private static IReadOnlyList<FrenetReferencePoint> FixedGeometry(RoadSample road)
    {
        List<FrenetReferencePoint> output = new(road.Points.Count);
        bool reverse = road.Segment.Reverse;
        double sign = reverse ? -1 : 1;
        double unwrapped = road.Points[0].PathHeadingRadians + (reverse ? Math.PI : 0);
        for (int index = 0; index < road.Points.Count; index++)
        {
            AckermannPathPoint point = road.Points[index];
            if (index > 0)
            {
                unwrapped += Normalize(point.PathHeadingRadians - road.Points[index - 1].PathHeadingRadians);
            }
            int before = Math.Max(0, index - 1);
            int after = Math.Min(road.Points.Count - 1, index + 1);
            double derivative = sign * (road.Points[after].CurvaturePerMeter - road.Points[before].CurvaturePerMeter)
                / (road.Points[after].SegmentSMeters - road.Points[before].SegmentSMeters);
            output.Add(new FrenetReferencePoint(
                point.SegmentSMeters,
                point.XMeters,
                point.YMeters,
                Normalize(unwrapped),
                unwrapped,
                reverse ? TravelDirection.Reverse : TravelDirection.Forward,
                point.CurvaturePerMeter,
                sign * point.CurvaturePerMeter,
                derivative,
                null));
        }
        return output;
    }

    /// <summary>
    /// Copies every field and replaces only S.
    /// </summary>
    private static FrenetReferencePoint Rebase(FrenetReferencePoint point, double s)
        => new(s, point.X, point.Y, point.VehicleYaw, point.UnwrappedVehicleYaw, point.Direction,
            point.GeometricCurvature, point.VehicleCurvature, point.VehicleCurvatureDerivative, point.BodyClearance);

    /// <summary>
    /// Adjacent roads must link target station to source station and meet within
    /// JoinPositionToleranceMeters. The heading and curvature tolerance applies only when neither
    /// anchoring case below holds.
    /// </summary>
    private void ValidateJoin(RoadSample previous, RoadSample next, bool positionAnchored)
    {
        AckermannPathPoint a = previous.Points[^1];
        AckermannPathPoint b = next.Points[0];
        if (previous.Segment.TargetStationId != next.Segment.SourceStationId
            || Distance(a.XMeters, a.YMeters, b.XMeters, b.YMeters) > JoinPositionToleranceMeters)
        {
            throw new ArgumentException("Adjacent roads must share the same station and world endpoint.");
        }
        // The join tolerance is not applied where a position-anchored
        // reference meets a road with lateral freedom.
        if (positionAnchored && (HasPositionFreedom(previous.Segment) || HasPositionFreedom(next.Segment)))
        {
            return;
        }
        if (!roadJoinTolerance.Accepts(a, b, out string difference))
        {
            throw new ArgumentException(
                $"Road joint at station {previous.Segment.TargetStationId} requires a stop or a separately planned transition: {difference}.");
        }
    }

    /// <summary>
    /// A road with lateral control but equal LMin and LMax counts as fixed.
    /// </summary>
    internal static bool HasPositionFreedom(AckermannSegment segment)
        => segment.EnableLateralControl && segment.LMinMeters < segment.LMaxMeters;

    /// <summary>
    /// Projects the start onto the first reference point's travel frame, with s along its travel
    /// yaw and l to its left. s must be near zero and l inside the lateral limits at S 0, both
    /// widened by the handoff position tolerance. Heading is checked only where the limits mark it
    /// fixed, and a zero speed fits either direction.
    /// </summary>
    private void ValidateStart(TrustedReferencePath reference, VehicleMotionState state)
    {
        FrenetReferencePoint first = reference.Segment.ReferencePoints[0];
        double dx = state.Pose.X - first.X;
        double dy = state.Pose.Y - first.Y;
        double s = dx * Math.Cos(first.TravelYaw) + dy * Math.Sin(first.TravelYaw);
        double l = -dx * Math.Sin(first.TravelYaw) + dy * Math.Cos(first.TravelYaw);
        NumericalToleranceConfiguration tolerances = configuration.NumericalTolerances;
        reference.GetLimits(0, out double lMin, out double lMax, out _, out bool headingFixed);
        if (Math.Abs(s) > tolerances.HandoffPositionToleranceMeters
            || l < lMin - tolerances.HandoffPositionToleranceMeters
            || l > lMax + tolerances.HandoffPositionToleranceMeters)
        {
            throw new ArgumentException("The supplied start does not match this route origin and its lateral permission.", nameof(state));
        }
        if (headingFixed
            && Math.Abs(Normalize(state.Pose.Heading - first.VehicleYaw))
            > tolerances.HandoffHeadingToleranceRadians)
        {
            throw new ArgumentException("The supplied body heading does not match the fixed reference; align at rest before planning.", nameof(state));
        }
        if ((state.SignedLongitudinalSpeedMetersPerSecond > 0
                && first.Direction == TravelDirection.Reverse)
            || (state.SignedLongitudinalSpeedMetersPerSecond < 0
                && first.Direction == TravelDirection.Forward))
        {
            throw new ArgumentException("The start velocity disagrees with the selected direction.", nameof(state));
        }
    }

    /// <summary>
    /// Compares the candidate's first point with the start. Example: a start at rest with a past
    /// capture time uses the handoff position tolerance, while a moving or future-captured start
    /// must match within 1e-6 m. Heading is skipped when freed, and an absent start acceleration
    /// counts as zero.
    /// </summary>
    private void ValidateCandidateStart(
        EmTrajectory trajectory,
        VehicleMotionState start,
        bool futureH,
        bool optimizeStartHeading)
    {
        EmTrajectoryPoint point = trajectory.Points[0];
        NumericalToleranceConfiguration tolerances = configuration.NumericalTolerances;
        double position = futureH || start.SignedLongitudinalSpeedMetersPerSecond != 0
            ? JoinPositionToleranceMeters
            : tolerances.HandoffPositionToleranceMeters;
        if (Distance(point.X, point.Y, start.Pose.X, start.Pose.Y) > position
            || !optimizeStartHeading
                && Math.Abs(Normalize(point.Yaw - start.Pose.Heading)) > tolerances.HandoffHeadingToleranceRadians
            || Math.Abs(point.SignedLongitudinalVelocity - start.SignedLongitudinalSpeedMetersPerSecond)
            > tolerances.HandoffSpeedToleranceMetersPerSecond
            || Math.Abs(point.LongitudinalAcceleration
                - start.LongitudinalAccelerationMetersPerSecondSquared.GetValueOrDefault())
            > tolerances.HandoffAccelerationToleranceMetersPerSecondSquared)
        {
            throw new InvalidOperationException(
                "The EM candidate does not preserve the supplied start/H state.");
        }
    }

    /// <summary>
    /// Absent acceleration or curvature is allowed, but values that are present must be finite, and
    /// the sequence id must be nonnegative.
    /// </summary>
    private static void ValidateState(VehicleMotionState state)
    {
        if (state is null
            || state.Pose is null
            || state.SequenceId < 0
            || !Finite(state.Pose.X)
            || !Finite(state.Pose.Y)
            || !Finite(state.Pose.Heading)
            || !Finite(state.SignedLongitudinalSpeedMetersPerSecond)
            || state.LongitudinalAccelerationMetersPerSecondSquared is { } acceleration
               && !Finite(acceleration)
            || state.GeometricCurvaturePerMeter is { } curvature && !Finite(curvature))
        {
            throw new ArgumentException("A finite current state or captured H is required.", nameof(state));
        }
    }

    /// <summary>
    /// Returns null without a budget and otherwise the unused budget. Once the budget is used up it
    /// throws TimeoutException, so callers also invoke it with a discarded result as a checkpoint.
    /// </summary>
    private static TimeSpan? Remaining(Stopwatch clock, TimeSpan? planningBudget)
    {
        if (planningBudget is null)
        {
            return null;
        }
        TimeSpan remaining = planningBudget.Value - clock.Elapsed;
        if (remaining <= TimeSpan.Zero)
        {
            throw new TimeoutException("Ackermann planning budget expired, including reference preparation and conversion.");
        }
        return remaining;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Wraps an angle into [-π, π]; e.g. 3π/2 becomes -π/2.
    /// </summary>
    private static double Normalize(double angle) => Math.Atan2(Math.Sin(angle), Math.Cos(angle));
    private static double Distance(double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// A selected road with its sampled points and its start and end in route progress.
    /// </summary>
    private sealed class RoadSample(
        AckermannSegment segment,
        IReadOnlyList<AckermannPathPoint> points,
        double start,
        double end)
    {
        public AckermannSegment Segment { get; } = segment;
        public IReadOnlyList<AckermannPathPoint> Points { get; } = points;
        public double Start { get; } = start;
        public double End { get; } = end;
    }

    /// <summary>
    /// A merged reference point with its S in reference coordinates, which can differ from the
    /// sample's own SegmentSMeters.
    /// </summary>
    private readonly struct RawPoint(double s, AckermannPathPoint point)
    {
        public double S { get; } = s;
        public AckermannPathPoint Point { get; } = point;
    }
}
