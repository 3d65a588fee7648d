/*
 * Plans a master AGV trajectory for a clamped dual-AGV assembly by chaining a coarse path search,
 * path smoothing and one EM trajectory solve per direction segment. TryAdaptInput first validates
 * the request and turns the world velocity into a signed path speed and a curvature in the
 * virtual-master frame. Plan then maps the body goal into that frame, tightens the goal tolerances
 * and runs the stages, turning each stage failure or caught exception into a status result.
 * Segment solves run in order, each starting at rest from the previous segment's terminal pose.
 * Accept checks that the first point matches the measured master pose and twist, and that the last
 * point maps onto the body goal.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.PathSmoothing.Facade;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.DualAgvPlanning;

/// <summary>
/// Plans the motion of the locked master virtual body-center vehicle from one
/// already coherent measurement snapshot. Slave synchronisation is not performed.
/// </summary>
public sealed class DualAgvPlanningService
{
    /// <summary>
    /// Built in the constructor around the caller's QP solver; the coarse planner and the smoother
    /// are created here without arguments.
    /// </summary>
    private readonly EmPlanningService emPlanner;
    private readonly CoarsePathPlanningService coarsePlanner = new();
    private readonly PathSmoothingService smoother = new();

    /// <param name="qpSolver">Implementation of the EM-FHSP QP solver.</param>
    public DualAgvPlanningService(IQpSolver qpSolver)
    {
        // A null solver is rejected at construction, so Plan never reaches the EM stage without
        // one.
        emPlanner = new EmPlanningService(qpSolver ?? throw new ArgumentNullException(nameof(qpSolver)));
    }

    public static ClampedAssemblyGeometry LockGeometry(Pose2D actualMasterPose, Pose2D actualSlavePose)
        => LockGeometry(actualMasterPose, actualSlavePose, PassengerVehicleGeometryConfiguration.CreateDefault());

    public static ClampedAssemblyGeometry LockGeometry(Pose2D actualMasterPose, Pose2D actualSlavePose,
        PassengerVehicleGeometryConfiguration vehicle)
    {
        if (vehicle is null) throw new ArgumentNullException(nameof(vehicle));
        // Derives the virtual master from both actual poses and FrontAxleToBodyCenterMeters, then
        // stores the virtual master and the slave relative to the actual master.
        var virtualMaster = CoordinateTransform.PoseAlongBaseline(
            actualMasterPose, actualSlavePose, vehicle.FrontAxleToBodyCenterMeters);
        // Each locked geometry gets a fresh id in "N" format (32 hex digits). The heading offset
        // is the actual heading minus the virtual heading, normalized; Plan subtracts it to move
        // poses into the virtual frame.
        return new ClampedAssemblyGeometry(
            Guid.NewGuid().ToString("N"),
            CoordinateTransform.RelativePose(actualMasterPose, virtualMaster),
            CoordinateTransform.RelativePose(actualMasterPose, actualSlavePose),
            AngleMath.NormalizeRadians(actualMasterPose.Heading - virtualMaster.Heading),
            vehicle);
    }

    /// <summary>
    /// Executes mapping (inside Coarse Path), Hybrid A*, smoothing and a required
    /// sequence of initial-capable EM segment solves. The server/UI thread must call
    /// this on a bounded background worker and apply only a coherent returned snapshot.
    /// </summary>
    public DualAgvPlanningResult Plan(DualAgvPlanningRequest input, CancellationToken cancellationToken = default)
        => Plan(input, null, cancellationToken);

    /// <summary>Plans with an optional post-commit progress observer.</summary>
    public DualAgvPlanningResult Plan(DualAgvPlanningRequest input,
        Action<DualAgvPlanningStageSnapshot>? observer, CancellationToken cancellationToken)
    {
        try
        {
            // A cancellation raised here or at any later check is reported as Cancelled by the
            // first catch below.
            cancellationToken.ThrowIfCancellationRequested();
            if (input is null)
                return Failure(DualAgvPlanningStatus.InvalidInput, "A planning request is required.");

            // All later reads go through the object returned by Snapshot, not through the caller's
            // request.
            var request = input.Snapshot();
            if (!TryAdaptInput(request, out var start, out var speed, out var curvature, out var reason))
                return Failure(DualAgvPlanningStatus.InvalidInput, reason);

            // Safe to dereference because TryAdaptInput returns false when Geometry is null.
            var geometry = request.Geometry!;
            // Turns the body goal into a master goal, then shifts it by the negative heading
            // offset so it lies in the same virtual frame as the start pose.
            var mappedGoal = CoordinateTransform.WithHeadingOffset(
                geometry.GetMasterGoal(request.BodyGoal), -geometry.MasterHeadingOffsetRadians);
            var effectiveLimit = request.MaximumReferenceCurvaturePerMeter;
            // The footprint is offset along x by the axle-to-body-center distance, with no lateral
            // offset; the curvature limit comes from the request's reference limit.
            var vehicle = new VehicleParameters
            {
                LengthMeters = geometry.Vehicle.LengthMeters,
                WidthMeters = geometry.Vehicle.WidthMeters,
                SafetyMarginMeters = geometry.Vehicle.SafetyMarginMeters,
                FootprintOffsetXMeters = geometry.Vehicle.FrontAxleToBodyCenterMeters,
                FootprintOffsetYMeters = 0,
                MaximumCurvaturePerMeter = effectiveLimit,
            };

            // Tolerances are tightened on the Copy() result, while Accept later checks against the
            // values in request.CoarseConfiguration.
            var coarseConfiguration = request.CoarseConfiguration!.Copy();
            var bodyOffset = Math.Abs(geometry.Vehicle.FrontAxleToBodyCenterMeters);
            coarseConfiguration.GoalPositionToleranceMeters *= 0.5;
            // A heading error θ moves a point |offset| away by about |offset|·θ, so the heading
            // cap keeps that shift near a quarter of the original position tolerance. Example:
            // position tolerance 0.2 m, offset 1 m and heading tolerance 0.1 rad give a cap of
            // 0.2/4 = 0.05 rad, and the result is min(0.05, 0.05) = 0.05 rad. The 1e-6 floor
            // prevents division by zero when the offset is zero.
            var mappedGoalSafePoseTolerance = request.CoarseConfiguration.GoalPositionToleranceMeters
                / (4d * Math.Max(bodyOffset, 1e-6));
            coarseConfiguration.GoalHeadingToleranceRadians = Math.Min(
                coarseConfiguration.GoalHeadingToleranceRadians * 0.5,
                mappedGoalSafePoseTolerance);
            var movementTolerance = request.EmConfiguration!.Validation.KinematicTolerance;
            // A speed beyond the kinematic tolerance fixes the start direction by its sign; near
            // zero, the request's StartDirection (which may be null) is passed through instead.
            var startDirection = Math.Abs(speed) > movementTolerance
                ? (speed > 0 ? TravelDirection.Forward : TravelDirection.Reverse)
                : request.StartDirection;
            var coarseResult = coarsePlanner.Plan(new CoarsePathPlanningJob
            {
                MapRequest = request.MapRequest!,
                Start = start,
                Goal = mappedGoal,
                Vehicle = vehicle,
                Configuration = coarseConfiguration,
                StartVehicleCurvature = curvature,
                StartDirection = startDirection,
                GoalDirection = request.GoalDirection,
            }, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // The observer sees the coarse stage even when it failed, because the status check
            // comes afterwards. The cancellation checks on both sides of the call mean a
            // cancellation raised while the observer ran is still honoured.
            Observe(observer, DualAgvPlanningStage.CoarsePath, coarseResult.MapResult.Map,
                coarseResult.PlanningResult, null);
            cancellationToken.ThrowIfCancellationRequested();
            if (coarseResult.PlanningResult.Status != PlanningStatus.Success)
            {
                var failed = Failure(DualAgvPlanningStatus.CoarsePathFailed,
                    $"{coarseResult.PlanningResult.Status}: {coarseResult.PlanningResult.Diagnostics.TerminationReason}");
                return failed;
            }

            var map = coarseResult.MapResult.Map;
            // A path with fewer than two points means the start already meets the goal. This is
            // accepted only when speed and initial acceleration are both within tolerance; it
            // reads Path[0], so the path must have at least one point.
            if (coarseResult.PlanningResult.Path.Count < 2)
            {
                if (Math.Abs(speed) > movementTolerance ||
                    Math.Abs(request.InitialPathAccelerationMetersPerSecondSquared ?? 0) > movementTolerance)
                {
                    return Failure(DualAgvPlanningStatus.TrajectoryFailed,
                        "A moving initial state requires a nonzero stopping path.");
                }

                return Stationary(request, start, coarseResult.PlanningResult.Path[0].Direction, vehicle, map,
                    cancellationToken);
            }

            // Smoothing takes the coarse path together with its segments, the map, and the vehicle
            // built above.
            var smoothingResult = smoother.Smooth(new PathSmoothingRequest(
                coarseResult.PlanningResult.Path, coarseResult.PlanningResult.Segments, map, vehicle,
                request.SmoothingConfiguration!), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            Observe(observer, DualAgvPlanningStage.Smoothing, map, coarseResult.PlanningResult, smoothingResult);
            cancellationToken.ThrowIfCancellationRequested();
            // Only an empty smoothed path is treated as a failure; a nonempty result with any
            // status continues, and that status is recorded as the "G2" diagnostic.
            if (smoothingResult.Path.Count == 0)
            {
                return Failure(DualAgvPlanningStatus.SmoothingFailed,
                    $"{smoothingResult.Status}: {smoothingResult.Diagnostics.TerminationReason}");
            }

            IReadOnlyList<DirectionSegmentView> segments = ReferencePathSegmenter.Create(smoothingResult);
            var trajectories = new List<EmTrajectory>(segments.Count);
            var diagnostics = new List<string> { $"G2: {smoothingResult.Status}" };
            // The first segment starts from the measured speed and acceleration; later segments
            // replace this state inside the loop.
            var vehicleState = new VehicleMotionState(
                start, speed, request.InitialPathAccelerationMetersPerSecondSquared,
                request.StateCapturedAtUtc, request.StateSequenceId);
            // Every segment shares this id, and each segment's own id is this id plus ':' and the
            // index, giving <id>:0, <id>:1 and so on.
            var sharedTrajectoryId = Guid.NewGuid().ToString("N");
            var accumulatedTime = 0.0;
            for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each segment targets EffectiveAtUtc plus the summed durations of earlier
                // segments; for example, segments of 4 s and 6 s put a third segment's target at
                // +10 s.
                var targetTime = request.EffectiveAtUtc.AddSeconds(accumulatedTime);
                var emResult = emPlanner.Plan(new EmPlanningRequest(
                    smoothingResult, map, vehicle, vehicleState, request.EmConfiguration!,
                    segmentIndex, null, request.RequestedAtUtc, targetTime,
                    $"{sharedTrajectoryId}:{segmentIndex}", sharedTrajectoryId, null, default(EmMotionModel),
                    EmPlanningScope.FullDirectionSegment, null, cancellationToken, default), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // One failed segment fails the whole plan, and the trajectories already built are
                // discarded.
                if (emResult.Trajectory is null)
                {
                    return Failure(DualAgvPlanningStatus.TrajectoryFailed,
                        $"EM segment {segmentIndex}: {emResult.Status}: {emResult.FailureReason}");
                }

                trajectories.Add(emResult.Trajectory);
                diagnostics.Add($"EM[{segmentIndex}]: {emResult.Status}");
                // The TimeFromStart of the last point is taken as the segment's duration.
                var terminal = emResult.Trajectory.Points[^1];
                accumulatedTime += terminal.TimeFromStart;
                var terminalPose = new Pose2D(terminal.X, terminal.Y, terminal.Yaw);
                // The next segment starts from this terminal pose at zero speed and zero
                // acceleration, so consecutive segments meet at rest.
                vehicleState = new VehicleMotionState(
                    terminalPose, 0, 0, request.EffectiveAtUtc.AddSeconds(accumulatedTime),
                    request.StateSequenceId);
            }

            MasterAgvTrajectory output;
            // An ArgumentException from combining the segments becomes TrajectoryFailed, instead
            // of the InvalidInput that the outer catch would report.
            try { output = new MasterAgvTrajectory(geometry, trajectories); }
            catch (ArgumentException ex) { return Failure(DualAgvPlanningStatus.TrajectoryFailed, ex.Message); }
            return Accept(request, output, string.Join("; ", diagnostics), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return Failure(DualAgvPlanningStatus.Cancelled, "Dual AGV planning was cancelled.");
        }
        catch (ArgumentException ex)
        {
            return Failure(DualAgvPlanningStatus.InvalidInput, ex.Message);
        }
        catch (Exception ex)
        {
            return Failure(DualAgvPlanningStatus.Failed, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void Observe(Action<DualAgvPlanningStageSnapshot>? observer,
        DualAgvPlanningStage stage, PlanningGridMap map, PlanningResult coarsePath,
        PathSmoothingResult? smoothing)
    {
        // Without an observer, no stage snapshot is built.
        if (observer is null) return;
        try { observer(new DualAgvPlanningStageSnapshot(stage, map, coarsePath, smoothing)); }
        catch (Exception)
        {
            // The caller-owned worker thread must not be unwound by a presentation-layer observer bug.
        }
    }

    /// <summary>
    /// Checks completeness and finiteness first, then the age of the state, then the velocity,
    /// curvature and direction. The out values are meaningful only when the method returns true,
    /// and reason explains the first check that failed.
    /// </summary>
    private static bool TryAdaptInput(DualAgvPlanningRequest request, out Pose2D start,
        out double speed, out double curvature, out string reason)
    {
        start = null!;
        speed = 0;
        curvature = 0;
        reason = "Incomplete or invalid dual AGV planning input.";
        var emConfiguration = request.EmConfiguration;
        var coarseConfiguration = request.CoarseConfiguration;
        var velocity = request.MasterWorldVelocity;
        if (request.Geometry is null || !CoordinateTransform.IsFinitePose(request.CurrentMasterPose) ||
            !CoordinateTransform.IsFinitePose(request.BodyGoal) || request.MapRequest is null ||
            coarseConfiguration is null || request.SmoothingConfiguration is null ||
            emConfiguration?.Validation is null || emConfiguration.Scheduling is null || emConfiguration.Longitudinal is null ||
            !NumericGuard.IsPositiveFinite(request.MaximumReferenceCurvaturePerMeter) ||
            !NumericGuard.IsPositiveFinite(coarseConfiguration.GoalPositionToleranceMeters) ||
            !NumericGuard.IsPositiveFinite(coarseConfiguration.GoalHeadingToleranceRadians) ||
            !NumericGuard.IsFinite(emConfiguration.Validation.KinematicTolerance) ||
            emConfiguration.Validation.KinematicTolerance < 0 ||
            !NumericGuard.IsPositiveFinite(emConfiguration.Scheduling.MaximumVehicleStateAgeSeconds) ||
            !NumericGuard.IsFinite(velocity.VxMetersPerSecond) || !NumericGuard.IsFinite(velocity.VyMetersPerSecond) ||
            !NumericGuard.IsFinite(velocity.OmegaRadiansPerSecond) || request.StateSequenceId < 0 ||
            request.StateCapturedAtUtc == default || request.RequestedAtUtc == default ||
            request.EffectiveAtUtc == default ||
            request.InitialPathAccelerationMetersPerSecondSquared is not null &&
            !NumericGuard.IsFinite(request.InitialPathAccelerationMetersPerSecondSquared.Value))
        {
            return false;
        }

        // The age is request time minus capture time; for example, a state captured 0.3 s earlier
        // fails a 0.25 s limit. A capture time later than the request gives a negative age, which
        // passes.
        var latestLimit = request.RequestedAtUtc - request.StateCapturedAtUtc;
        if (latestLimit.TotalSeconds > emConfiguration.Scheduling.MaximumVehicleStateAgeSeconds)
        {
            reason = "StaleVehicleState: the initial snapshot predates the request freshness limit.";
            return false;
        }

        var geometry = request.Geometry!;
        start = CoordinateTransform.WithHeadingOffset(request.CurrentMasterPose,
            -geometry.MasterHeadingOffsetRadians);
        var c = Math.Cos(start.Heading);
        var s = Math.Sin(start.Heading);
        // Speed is the velocity projected onto the virtual heading, and lateral is the
        // perpendicular part. For example, at a heading of 90°, (0, 1.5) gives speed 1.5 and
        // lateral 0, while (1.5, 0) gives speed 0 and lateral −1.5, which is rejected.
        speed = velocity.VxMetersPerSecond * c + velocity.VyMetersPerSecond * s;
        var lateral = -velocity.VxMetersPerSecond * s + velocity.VyMetersPerSecond * c;
        var kinematicTolerance = emConfiguration.Validation.KinematicTolerance;
        if (!NumericGuard.IsFinite(speed) || Math.Abs(lateral) > kinematicTolerance)
        {
            reason = "Incoming world velocity is not aligned with the locked virtual heading.";
            return false;
        }

        // When moving, curvature is ω divided by speed; for example, 0.3 rad/s at −1.5 m/s gives
        // −0.2 per meter. Near rest it falls back to the supplied start curvature, or 0 if none is
        // given.
        curvature = Math.Abs(speed) > kinematicTolerance
            ? velocity.OmegaRadiansPerSecond / speed
            : request.StartReferenceCurvaturePerMeter ?? 0;
        // The ω − speed·curvature test holds by construction when moving, and near rest it mainly
        // limits ω. Any supplied start curvature must also agree with the derived curvature.
        if (!NumericGuard.IsFinite(curvature) || Math.Abs(curvature) > request.MaximumReferenceCurvaturePerMeter ||
            Math.Abs(velocity.OmegaRadiansPerSecond - speed * curvature) > kinematicTolerance ||
            request.StartReferenceCurvaturePerMeter is not null &&
            (!NumericGuard.IsFinite(request.StartReferenceCurvaturePerMeter.Value) ||
             Math.Abs(request.StartReferenceCurvaturePerMeter.Value - curvature) > kinematicTolerance))
        {
            reason = "Initial curvature and world angular velocity are incompatible with the virtual motion model.";
            return false;
        }

        // A supplied direction must be a defined enum value. When moving, it must also match the
        // sign of speed (!= binds tighter than &&); near rest, any direction is accepted.
        if (request.StartDirection is not null && (!Enum.IsDefined(typeof(TravelDirection),
            request.StartDirection.Value) ||
            Math.Abs(speed) > kinematicTolerance && speed > 0 !=
            (request.StartDirection == TravelDirection.Forward)))
        {
            reason = "Initial direction conflicts with the incoming velocity.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Builds a one-point trajectory at the start pose with zero velocity, time and path length,
    /// marked as a goal stop. It validates that point against the map and vehicle, then passes it
    /// through Accept like a planned result.
    /// </summary>
    private static DualAgvPlanningResult Stationary(DualAgvPlanningRequest request,
        Pose2D start, TravelDirection direction, VehicleParameters vehicle, PlanningGridMap map,
        CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("N");
        var metadata = new EmTrajectoryMetadata(id, request.RequestedAtUtc, request.EffectiveAtUtc,
            map.SnapshotId, id, request.StateSequenceId, null, 0, direction, EmTerminalType.Goal,
            EmLongitudinalMode.ExactStopAtBoundary, EmPlanningScope.FullDirectionSegment);
        var point = new EmTrajectoryPoint(start.X, start.Y, start.Heading, 0, 0, 0, 0, 0, 0,
            direction, EmBoundaryType.Goal, 0, 0);
        var trajectory = new EmTrajectory(metadata, [point]);
        var contact = new EmTrajectoryValidator().Validate(trajectory, map, vehicle,
            request.EmConfiguration!, 0, 0, 0, start, EmBoundaryType.Goal);
        if (!contact.IsValid) return Failure(DualAgvPlanningStatus.TrajectoryFailed, contact.Message);
        var output = new MasterAgvTrajectory(request.Geometry!, [trajectory]);
        return Accept(request, output, "Already at body goal.", cancellationToken);
    }

    /// <summary>
    /// Compares the first trajectory point with request.CurrentMasterPose: position within the
    /// spatial tolerance, and heading and each world-twist component within the kinematic
    /// tolerance.
    /// </summary>
    private static DualAgvPlanningResult Accept(DualAgvPlanningRequest request,
        MasterAgvTrajectory trajectory, string diagnostic,
        CancellationToken cancellationToken)
    {
        var start = trajectory.Points[0];
        var movementTolerance = request.EmConfiguration!.Validation!.KinematicTolerance;
        var poseTolerance = request.EmConfiguration.Validation.SpatialToleranceMeters;
        if (Math.Abs(start.Pose.X - request.CurrentMasterPose.X) > poseTolerance ||
            Math.Abs(start.Pose.Y - request.CurrentMasterPose.Y) > poseTolerance ||
            Math.Abs(AngleMath.NormalizeRadians(start.Pose.Heading - request.CurrentMasterPose.Heading))
                > movementTolerance ||
            Math.Abs(start.WorldVelocity.VxMetersPerSecond - request.MasterWorldVelocity.VxMetersPerSecond) > movementTolerance ||
            Math.Abs(start.WorldVelocity.VyMetersPerSecond - request.MasterWorldVelocity.VyMetersPerSecond) > movementTolerance ||
            Math.Abs(start.WorldVelocity.OmegaRadiansPerSecond - request.MasterWorldVelocity.OmegaRadiansPerSecond) > movementTolerance)
        {
            return Failure(DualAgvPlanningStatus.TrajectoryFailed,
                "InitialStateMismatch: optimized trajectory does not preserve the supplied master pose and world twist.");
        }

        var terminal = trajectory.Points[^1];
        // Maps the final master pose back to the body and compares its distance and wrapped
        // heading error with the request's untightened tolerances, not the halved ones used for
        // the search. A NaN value fails the IsFinite tests.
        var mapped = request.Geometry!.GetBodyPose(terminal.Pose);
        var dx = mapped.X - request.BodyGoal.X;
        var dy = mapped.Y - request.BodyGoal.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        var heading = Math.Abs(AngleMath.NormalizeRadians(mapped.Heading - request.BodyGoal.Heading));
        if (!NumericGuard.IsFinite(distance) || distance > request.CoarseConfiguration!.GoalPositionToleranceMeters ||
            !NumericGuard.IsFinite(heading) || heading > request.CoarseConfiguration.GoalHeadingToleranceRadians)
        {
            return Failure(DualAgvPlanningStatus.BodyGoalMismatch,
                $"Mapped body goal mismatch: positionM={distance}; yawRad={heading}");
        }

        // A cancellation that arrives after all checks have passed still discards the result.
        cancellationToken.ThrowIfCancellationRequested();
        return new DualAgvPlanningResult(DualAgvPlanningStatus.Success, diagnostic, trajectory);
    }

    /// <summary>
    /// Failure results never carry a trajectory.
    /// </summary>
    private static DualAgvPlanningResult Failure(DualAgvPlanningStatus status, string reason)
        => new(status, reason, null);
}
