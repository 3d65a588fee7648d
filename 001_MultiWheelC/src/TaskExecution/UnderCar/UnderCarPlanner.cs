/*
 * Plans one motion, with no change of direction, that drives the chassis from a confirmed
 * standstill to a goal pose, using only the obstacle polygons the caller passes in. PlanAsync
 * checks the input and the time budget, then runs BuildJob and the map/coarse-path/smoothing
 * bootstrap on the thread pool under a bootstrap deadline, and VerifyRaster confirms that the
 * built map matches the expected occupancy grid. It then solves EM once at the reference speed,
 * time-scales the result with Retime, rechecks it under a configuration built for the real speed
 * limit and through ValidateTrajectory, and converts it to a control trajectory. The polygon
 * helpers (ValidatePolygon, IntersectsCell, Contains, SegmentsIntersect, OnSegment) all rely on
 * the tolerance-based Side test. CheckBudget runs between steps and inside the raster and polygon
 * loops, so cancellation or an expired deadline stops planning with an exception instead of
 * returning a partial plan.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using MultiWheelC.ControllerIntegration.Planning;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Preparation;

namespace MultiWheelC.TaskExecution.UnderCar
{
    /// <summary>
    /// 独立钻车规划器：执行预算与可执行总时长使用实际限速，EM 按配置的参考限速求解。
    /// 完整 Path/ST/EM 按参考限速求得后，再用唯一正缩放因子重写时间、线速度、加速度和加加速度。
    /// </summary>
    internal sealed class UnderCarPlanner
    {
        /// <summary>
        /// Returns a plan only if every stage passes; any failure is an exception, and cancellation
        /// can surface through CheckBudget, the awaited tasks or the explicit token checks.
        /// </summary>
        public async Task<UnderCarPlan> PlanAsync(UnderCarPlanningInput input, CancellationToken token)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            PilotConfig c = input.Configuration;
            // Configuration and Start are read on every later step, so both must be present before
            // anything else is checked.
            if (c == null || input.Start == null) throw new ArgumentException("钻车规划输入不完整。", nameof(input));
            token.ThrowIfCancellationRequested();
            ValidatePose(input.Start.Pose); ValidatePose(input.Goal);
            // A negative pose sequence is rejected along with non-finite velocities, because the
            // sequence is passed unchanged into the VehicleMotionState below.
            if (!double.IsFinite(input.Start.VxMetersPerSecond) || !double.IsFinite(input.Start.VyMetersPerSecond) ||
                !double.IsFinite(input.Start.OmegaRadiansPerSecond) || input.Start.PoseSequence < 0L)
                throw new ArgumentException("钻车规划初态或版本无效。", nameof(input));
            // Planar speed from both velocity components; together with the yaw-rate test it
            // requires the robot to be standing still within the configured thresholds before a
            // plan may start.
            double actualState = Math.Sqrt(input.Start.VxMetersPerSecond * input.Start.VxMetersPerSecond + input.Start.VyMetersPerSecond * input.Start.VyMetersPerSecond);
            if (actualState > c.UnderCarStoppedSpeedMetersPerSecond ||
                Math.Abs(input.Start.OmegaRadiansPerSecond) > c.UnderCarStoppedAngularSpeedRadiansPerSecond)
                throw new InvalidOperationException("钻车规划必须从已确认停稳的实际状态开始。");
            // The effective limit is the smaller of the caller's limit and the configured
            // under-car maximum, so the caller can only lower the speed, never raise it.
            double maximumSpeed = Math.Min(input.MaximumSpeedMetersPerSecond, c.UnderCarMaximumSpeedMetersPerSecond);
            if (!double.IsFinite(maximumSpeed) || maximumSpeed <= 0d) throw new ArgumentOutOfRangeException(nameof(input.MaximumSpeedMetersPerSecond));
            // Only the two stage values are accepted, and the stage's integer value becomes part
            // of the trajectory identity and the obstacle source id.
            if (input.OperationId == Guid.Empty || input.Stage is not (UnderCarStage.MoveIn or UnderCarStage.MoveOut))
                throw new ArgumentException("钻车规划任务或阶段身份无效。", nameof(input));

            double referenceSpeed = c.UnderCarReferencePlanningSpeedMetersPerSecond;
            if (!double.IsFinite(referenceSpeed) || referenceSpeed <= 0d) throw new ArgumentOutOfRangeException(nameof(c.UnderCarReferencePlanningSpeedMetersPerSecond));
            // Scaling factor q, capped at 1: with a 0.3 m/s limit and a 0.6 m/s reference, q = 0.5
            // and the final motion runs at half speed over twice the time; with a limit above the
            // reference, q = 1 and the EM result is used unscaled.
            double timeDilation = Math.Min(1d, maximumSpeed / referenceSpeed);
            // The EM solve runs at reference-speed time, so the measured initial speed is divided
            // by q here and multiplied back by q in Retime, which gives the measured value again.
            double virtualInitialSpeed = input.Start.VxMetersPerSecond / timeDilation;
            // Also guards 1/q and the virtual speed, because a tiny q can make either overflow
            // even though q itself is positive.
            if (!double.IsFinite(timeDilation) || timeDilation <= 0d || !double.IsFinite(1d / timeDilation) ||
                !double.IsFinite(virtualInitialSpeed))
                throw new InvalidOperationException("钻车限速无法构成有限的规划时间尺度。");
            double dxToGoal = (input.Goal.XMillimeters - input.Start.Pose.XMillimeters) / 1000d;
            double dyToGoal = (input.Goal.YMillimeters - input.Start.Pose.YMillimeters) / 1000d;
            // Straight-line distance divided by the speed limit is a lower bound on travel time: 3
            // m at 0.5 m/s needs at least 6 s, so a 5 s execution budget is rejected before any
            // planning work.
            double minimumDuration = Math.Sqrt(dxToGoal * dxToGoal + dyToGoal * dyToGoal) / maximumSpeed;
            if (!double.IsFinite(minimumDuration) || minimumDuration > c.UnderCarExecutionTimeoutSeconds)
                throw new InvalidOperationException("钻车距离与限速的理论最短时程已超过执行预算。");

            // One timestamp serves as the state capture time and both request times, so every
            // stage sees the same moment.
            DateTimeOffset capturedAt = DateTimeOffset.UtcNow;
            var state = new VehicleMotionState(
                ToPlanningPose(input.Start.Pose), virtualInitialSpeed, null, capturedAt,
                input.Start.PoseSequence);

            PlanningBootstrapResult bootstrap;
            // The bootstrap deadline is disposed once the map and smoothed path are built; the EM
            // stage gets its own deadline created from the bootstrap result.
            using (PlanningDeadline deadline = new PlanningDeadline(
                TimeSpan.FromSeconds(c.UnderCarBootstrapTimeoutSeconds), token))
            {
                // 只处理调用方提供的障碍快照。
                bootstrap = await Task.Run(() =>
                {
                    // BuildJob also returns the occupancy grid it rasterized, which VerifyRaster
                    // compares later against the map the bootstrapper actually built.
                    var job = BuildJob(input, deadline, token, out bool[] occupied);
                    CheckBudget(deadline, token);
                    PlanningBootstrapResult result = new PlanningBootstrapper().Bootstrap(
                        job, deadline, c.UnderCarAdditionalClearanceReserveMeters, token);
                    CheckBudget(deadline, token);
                    if (!result.Succeeded) throw new InvalidOperationException("钻车地图/粗路径/平滑失败：" + result.FailureReason);
                    // Runs before the result leaves the worker, so a map that differs from the
                    // projected obstacles is never used for EM.
                    VerifyRaster(result.Map, occupied, deadline, token);
                    return result;
                }, token).ConfigureAwait(false);
            }
            // A single segment ending at TailTerminal means the smoothed path has no direction
            // change; anything else is refused.
            if (bootstrap.Segments.Count != 1 || bootstrap.Segments[0].EndBoundary.BoundaryType !=
                EmBoundaryType.TailTerminal)
                throw new InvalidOperationException("钻车单阶段路径包含换向，未接管底盘。");

            // 先在参考限速下求解一次 EM。实际运动等价于对 q=v/v_ref 的同一几何轨迹做时间比例尺度。
            EmPlannerConfiguration configuration = CreateConfiguration(
                c, referenceSpeed);
            // 发布采样数上界为执行预算对应的采样数加四个。
            double boundedSamples = Math.Ceiling(c.UnderCarExecutionTimeoutSeconds /
                c.UnderCarOutputTimeStepSeconds) + 4d;
            // Needs a finite bound of at least three; for example a 30 s budget with a 0.1 s step
            // gives ceil(300) + 4 = 304.
            if (!double.IsFinite(boundedSamples) || boundedSamples < 3d) throw new InvalidOperationException("钻车执行预算不能构成有效采样上界。");
            // Can only lower the default sample cap, never raise it.
            configuration.Scheduling.MaximumPublishedSampleCount = (int)Math.Min((double)configuration.Scheduling.MaximumPublishedSampleCount, boundedSamples);
            // Identity is "under-car-", the operation id as 32 hex digits, "-", and the stage's
            // integer value; the suffixes "-trajectory" and "-reference" derive the request ids
            // from it.
            string identity = "under-car-" + input.OperationId.ToString("N") + "-" + ((int)input.Stage).ToString();
            var coordinator = new EmPlanningCoordinator(new EmPlanningService(new OsqpNativeSolver(), null), null);
            EmTrajectory trajectory;
            using (PlanningDeadline deadline = bootstrap.CreateDeadline(
                TimeSpan.FromSeconds(c.UnderCarSolverTimeoutSeconds), token))
            {
                EmPlanningRequest request = deadline.CreateRequest(
                    bootstrap.SmoothedPath, bootstrap.Map, bootstrap.Vehicle, state, configuration, 0, null,
                    capturedAt, capturedAt, identity + "-trajectory", identity + "-reference", string.Empty,
                    EmMotionModel.Kinematic, EmPlanningScope.CurrentSegmentSeed, token);
                PlanningCycleResult cycle = await coordinator.PlanLatestAsync(
                    new PlanningCycleInput(request, capturedAt), token).ConfigureAwait(false);
                CheckBudget(deadline, token);
                // A cycle counts only if it reports Published and the coordinator actually holds a
                // trajectory; the failure text falls back to the diagnostic when no result is
                // attached.
                if (!cycle.Published || coordinator.PublishedTrajectory == null)
                    throw new InvalidOperationException("钻车 EM 发布失败：" + (cycle.Result?.FailureReason ?? cycle.Diagnostic));
                EmTrajectory nominal = coordinator.PublishedTrajectory;
                // Retiming changes only time and its derivatives; the geometry is unchanged, so
                // the nominal end point below still describes the retimed end.
                trajectory = Retime(nominal, timeDilation, token);
                EmTrajectoryPoint nominalEnd = nominal.Points[nominal.Points.Count - 1];
                // Validation uses limits built from the actual speed, so the scaled trajectory is
                // checked against the real limits rather than the reference ones used for solving.
                EmPlannerConfiguration finalConfiguration = CreateConfiguration(
                    c, maximumSpeed);
                EmTrajectoryValidationResult validation = new EmTrajectoryValidator().Validate(
                    trajectory, bootstrap.Map, bootstrap.Vehicle, finalConfiguration, 0,
                    nominalEnd.SegmentLocalS, nominalEnd.PathS,
                    new Pose2D(nominalEnd.X, nominalEnd.Y, nominalEnd.Yaw), EmBoundaryType.TailTerminal);
                CheckBudget(deadline, token);
                if (!validation.IsValid) throw new InvalidOperationException("钻车时间缩放后的完整轨迹复核失败：" + validation.Message);
                // Multiplying the virtual initial speed by q should give the measured Vx back; a
                // difference above 1e-8 means EM did not keep the given initial speed, and the
                // plan is rejected.
                if (Math.Abs(trajectory.Points[0].SignedLongitudinalVelocity - input.Start.VxMetersPerSecond) > 1e-8)
                    throw new InvalidOperationException("钻车时间缩放未保持实测初始纵向速度。");
            }
            // Runs after the EM deadline is disposed; it checks the budget, the goal and the
            // per-point limits in the final time scale.
            ValidateTrajectory(trajectory, input.Goal, maximumSpeed, c);
            token.ThrowIfCancellationRequested();
            var controlTrajectory = new EmControlTrajectoryAdapter().CreateVehicleTrajectory(trajectory);
            token.ThrowIfCancellationRequested();
            return new UnderCarPlan(input.Start.Pose, input.Goal, controlTrajectory);
        }

        /// <summary>
        /// Uniform time scaling t' = t/q: speed scales by q, acceleration by q² and jerk by q³.
        /// With q = 0.5, 0.6 m/s, 0.4 m/s² and 0.8 m/s³ become 0.3, 0.1 and 0.1, and a point at 4 s
        /// moves to 8 s.
        /// </summary>
        private static EmTrajectory Retime(EmTrajectory nominal, double q, CancellationToken token)
        {
            var points = new System.Collections.Generic.List<EmTrajectoryPoint>(nominal.Points.Count);
            double q2 = q * q;
            double q3 = q2 * q;
            foreach (EmTrajectoryPoint p in nominal.Points)
            {
                token.ThrowIfCancellationRequested();
                points.Add(new EmTrajectoryPoint(p.X, p.Y, p.Yaw,
                    p.SignedLongitudinalVelocity * q, p.TimeFromStart / q, p.VehicleCurvature,
                    p.SegmentIndex, p.SegmentLocalS, p.PathS, p.Direction, p.BoundaryType,
                    p.LongitudinalAcceleration * q2, p.LongitudinalJerk * q3));
            }
            // Metadata and execution path are reused from the nominal trajectory as they are; only
            // the point list is new.
            return new EmTrajectory(nominal.Metadata, points, nominal.ExecutionPath);
        }

        /// <summary>
        /// Starts from the default EM configuration and applies the under-car settings; PlanAsync
        /// calls it once with the reference speed for solving and once with the actual limit for
        /// validation.
        /// </summary>
        internal static EmPlannerConfiguration CreateConfiguration(
            PilotConfig c, double maximumSpeed)
        {
            if (!double.IsFinite(maximumSpeed) || maximumSpeed <= 0d) throw new ArgumentOutOfRangeException(nameof(maximumSpeed));
            var result = EmPlannerConfiguration.CreateDefault();
            // A fixed two-second horizon, independent of the configured values.
            result.Scheduling.TimeHorizonSeconds = 2d;
            result.Scheduling.SolverTimeoutSeconds = c.UnderCarSolverTimeoutSeconds;
            result.Scheduling.OutputTimeStepSeconds = c.UnderCarOutputTimeStepSeconds;
            result.Solver.MaximumOsqpIterations = c.UnderCarMaximumOsqpIterations;
            result.Corridor.AdditionalClearanceReserveMeters = c.UnderCarAdditionalClearanceReserveMeters;
            var l = result.Longitudinal;
            l.MaximumAccelerationMetersPerSecondSquared = c.UnderCarMaximumAccelerationMetersPerSecondSquared;
            l.MaximumDecelerationMetersPerSecondSquared = c.UnderCarMaximumDecelerationMetersPerSecondSquared;
            l.MaximumJerkMetersPerSecondCubed = c.UnderCarMaximumJerkMetersPerSecondCubed;
            l.MaximumLateralAccelerationMetersPerSecondSquared =
                c.UnderCarMaximumLateralAccelerationMetersPerSecondSquared;
            // Speed limits can only drop to maximumSpeed; a default already lower than it is kept.
            l.MaximumForwardSpeedMetersPerSecond = Math.Min(l.MaximumForwardSpeedMetersPerSecond, maximumSpeed);
            l.MaximumReverseSpeedMetersPerSecond = Math.Min(l.MaximumReverseSpeedMetersPerSecond, maximumSpeed);
            // Desired speeds are capped after the maxima change, so a desired speed never exceeds
            // its maximum.
            l.DesiredForwardSpeedMetersPerSecond = Math.Min(
                l.DesiredForwardSpeedMetersPerSecond, l.MaximumForwardSpeedMetersPerSecond);
            l.DesiredReverseSpeedMetersPerSecond = Math.Min(
                l.DesiredReverseSpeedMetersPerSecond, l.MaximumReverseSpeedMetersPerSecond);
            // The minimum executable speed is kept no higher than the smaller of the two maxima,
            // so a low cap cannot leave it above the allowed speed.
            l.MinimumExecutableSpeedMetersPerSecond = Math.Min(
                l.MinimumExecutableSpeedMetersPerSecond, Math.Min(
                    l.MaximumForwardSpeedMetersPerSecond, l.MaximumReverseSpeedMetersPerSecond));
            return result;
        }

        /// <summary>
        /// Builds the coarse-path job with a map window around start and goal, rasterizes every
        /// obstacle polygon into occupied, then encodes each horizontal run of occupied cells as
        /// one rectangle obstacle.
        /// </summary>
        internal static CoarsePathPlanningJob BuildJob(UnderCarPlanningInput input,
            PlanningDeadline deadline, CancellationToken token, out bool[] occupied)
        {
            CheckBudget(deadline, token);
            // Every limit below is read from this frozen configuration, not from
            // input.Configuration directly.
            PilotConfig c = input.Configuration.FreezeUnderCar();
            if (input.Obstacles == null || input.Obstacles.Count > c.UnderCarMaximumObstacleCount)
                throw new ArgumentException("钻车障碍快照缺失或数量超限。");
            Pose2D start = ToPlanningPose(input.Start.Pose), goal = ToPlanningPose(input.Goal);
            // Padding is in metres and becomes millimetres; the window is the start-goal bounding
            // box grown on every side by this amount.
            double padding = c.UnderCarMapPaddingMeters * 1000d;
            float resolution = c.UnderCarMapResolutionMm;
            double left = Math.Min(start.X, goal.X) * 1000d - padding;
            double right = Math.Max(start.X, goal.X) * 1000d + padding;
            double bottom = Math.Min(start.Y, goal.Y) * 1000d - padding;
            double top = Math.Max(start.Y, goal.Y) * 1000d + padding;
            var job = new CoarsePathPlanningJob
            {
                MapRequest = new PlanningMapRequest
                {
                    Bounds = new MapBoundsMm(AlignMapBound(left, resolution, false), AlignMapBound(right, resolution, true),
                        AlignMapBound(bottom, resolution, false), AlignMapBound(top, resolution, true)),
                    ResolutionMm = resolution,
                    ObstacleSources = Array.Empty<IMapObstacleSource>(),
                    AllowExplicitEmptyMap = true
                },
                Start = start, Goal = goal,
                Vehicle = new VehicleParameters
                {
                    LengthMeters = c.UnderCarVehicleLengthMeters,
                    WidthMeters = c.UnderCarVehicleWidthMeters,
                    SafetyMarginMeters = c.UnderCarSafetyMarginMeters,
                    MaximumCurvaturePerMeter = c.UnderCarMaximumCurvaturePerMeter
                },
                Configuration = new HybridAStarConfiguration(), StartDirection = null,
                GoalDirection = GoalDirectionConstraint.FinalTerminalOnly
            };
            MapBoundsMm bounds = job.MapRequest.Bounds;
            float actualResolution = job.MapRequest.ResolutionMm;
            bounds.GetDimensions(actualResolution, out int rows, out int cols);
            // The product is formed in long so an oversized map is rejected here rather than
            // overflowing the int multiplication below.
            if ((long)rows * (long)cols > c.UnderCarMaximumRasterCells)
                throw new InvalidOperationException("钻车地图超过配置的最大栅格数。");
            occupied = new bool[checked(rows * cols)];
            foreach (UnderCarObstacle obstacle in input.Obstacles)
            {
                CheckBudget(deadline, token);
                var polygon = ValidatePolygon(obstacle, c.UnderCarMaximumPolygonVertices, deadline, token);
                double minX = polygon[0].XMillimeters, maxX = minX, minY = polygon[0].YMillimeters, maxY = minY;
                foreach (UnderCarPoint vertex in polygon)
                {
                    minX = Math.Min(minX, vertex.XMillimeters); maxX = Math.Max(maxX, vertex.XMillimeters);
                    minY = Math.Min(minY, vertex.YMillimeters); maxY = Math.Max(maxY, vertex.YMillimeters);
                }
                // Obstacles whose bounding box lies entirely outside the map are skipped.
                if (maxX < bounds.XMin || minX > bounds.XMax || maxY < bounds.YMin || minY > bounds.YMax) continue;
                // The start row and column are one lower than the box start, because the cell
                // tests are inclusive: a polygon whose edge lies exactly on a grid line also
                // touches the neighbouring cell.
                int startRow = Math.Max(0, (int)Math.Floor((Math.Max(minY, bounds.YMin) - bounds.YMin) / actualResolution) - 1);
                int endRow = Math.Min(rows - 1, (int)Math.Floor((Math.Min(maxY, bounds.YMax) - bounds.YMin) / actualResolution));
                int startCol = Math.Max(0, (int)Math.Floor((Math.Max(minX, bounds.XMin) - bounds.XMin) / actualResolution) - 1);
                int endCol = Math.Min(cols - 1, (int)Math.Floor((Math.Min(maxX, bounds.XMax) - bounds.XMin) / actualResolution));
                for (int row = startRow; row <= endRow; row++)
                {
                    CheckBudget(deadline, token);
                    for (int col = startCol; col <= endCol; col++)
                    {
                        // The deadline is also checked every 32 columns, so a very wide row cannot
                        // overrun it.
                        if ((col & 31) == 0) CheckBudget(deadline, token);
                        int index = row * cols + col;
                        // Cells already marked by an earlier polygon are not tested again.
                        if (occupied[index]) continue;
                        GetCell(bounds, actualResolution, row, col, out float l, out float r, out float b, out float t);
                        occupied[index] = IntersectsCell(polygon, l, r, b, t);
                    }
                }
            }
            // 合并同一行的连续障碍格。
            var obstacles = new System.Collections.Generic.List<IMapObstacle>();
            for (int row = 0; row < rows; row++)
            {
                CheckBudget(deadline, token);
                for (int col = 0; col < cols; col++)
                {
                    if (!occupied[row * cols + col]) continue;
                    int endCol = col;
                    while (endCol + 1 < cols && occupied[row * cols + endCol + 1]) endCol++;
                    GetCell(bounds, actualResolution, row, col, out float l, out float r, out float b, out float t);
                    GetCell(bounds, actualResolution, row, endCol, out float endLeft, out float endRight, out _, out _);
                    float currentLeft = (float)(l + 0.25 * ((double)r - l));
                    float currentRight = (float)(endRight - 0.25 * ((double)endRight - endLeft));
                    float currentBottom = (float)(b + 0.25 * ((double)t - b));
                    float currentTop = (float)(t - 0.25 * ((double)t - b));
                    // If float rounding leaves a quarter-cell offset on or outside a cell edge,
                    // the rectangle could mark the wrong cells, so this case is refused.
                    if (!(currentLeft > l && currentLeft < r && currentRight > endLeft && currentRight < endRight &&
                        currentBottom > b && currentTop < t && currentLeft < currentRight) || !(currentBottom < currentTop))
                        throw new InvalidOperationException("世界坐标精度不足，无法安全编码钻车占据栅格。");
                    obstacles.Add(new AxisAlignedRectangleObstacle(currentLeft, currentRight, currentBottom, currentTop));
                    // Jumps to the run's end; the loop increment then moves past it.
                    col = endCol;
                }
            }
            job.MapRequest.ObstacleSources = obstacles.Count == 0 ? Array.Empty<IMapObstacleSource>() :
                new IMapObstacleSource[] { new ManualObstacleSource(
                    "under-car-" + input.OperationId.ToString("N"), (long)input.Stage, true, obstacles.AsReadOnly()) };
            // An explicitly empty map is allowed only when no cell was occupied.
            job.MapRequest.AllowExplicitEmptyMap = obstacles.Count == 0;
            // The coarse search gets the whole bootstrap timeout; the goal heading tolerance is
            // converted from degrees to radians.
            job.Configuration.SearchTimeout = TimeSpan.FromSeconds(c.UnderCarBootstrapTimeoutSeconds);
            job.Configuration.GoalPositionToleranceMeters = c.UnderCarPlanningGoalPositionToleranceMeters;
            job.Configuration.GoalHeadingToleranceRadians =
                c.UnderCarPlanningGoalHeadingToleranceDegrees * Math.PI / 180.0;
            return job;
        }

        /// <summary>
        /// Rounds down for lower edges and up for upper edges, so the aligned window always
        /// contains the requested one, and fails if the result cannot be a finite float.
        /// </summary>
        private static float AlignMapBound(double millimeters, float resolution, bool upper)
        {
            double cells = millimeters / resolution;
            double aligned = (upper ? Math.Ceiling(cells) : Math.Floor(cells)) * resolution;
            if (!double.IsFinite(aligned) || aligned < float.MinValue || aligned > float.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(millimeters), "钻车地图边界无法表示为有限毫米坐标。");
            return (float)aligned;
        }

        /// <summary>
        /// Accepts a simple polygon with 3 to maximumVertices vertices, finite coordinates, no
        /// zero-length edges, no touching non-adjacent edges and non-zero area; returns the
        /// vertices without a repeated closing point.
        /// </summary>
        private static UnderCarPoint[] ValidatePolygon(
            UnderCarObstacle obstacle, int maximumVertices, PlanningDeadline deadline, CancellationToken token)
        {
            if (obstacle == null || obstacle.Vertices == null || obstacle.Vertices.Count < 3 || obstacle.Vertices.Count > maximumVertices)
                throw new ArgumentException("障碍多边形顶点数量无效。");
            int count = obstacle.Vertices.Count;
            // A repeated first vertex at the end is dropped only when more than three remain; a
            // three-vertex list closed this way then fails the zero-length-edge check.
            if (count > 3 && SamePoint(obstacle.Vertices[0], obstacle.Vertices[count - 1])) count--;
            var polygon = new UnderCarPoint[count];
            for (int i = 0; i < count; i++)
            {
                UnderCarPoint point = obstacle.Vertices[i];
                if (!double.IsFinite(point.XMillimeters) || !double.IsFinite(point.YMillimeters))
                    throw new ArgumentException("障碍多边形包含无效坐标。");
                polygon[i] = point;
            }
            double area = 0d;
            for (int i = 0; i < count; i++)
            {
                CheckBudget(deadline, token);
                UnderCarPoint a = polygon[i], b = polygon[(i + 1) % count];
                if (SamePoint(a, b)) throw new ArgumentException("障碍多边形包含零长度边。");
                // Shoelace sum taken relative to polygon[0], which keeps the products small; the
                // result is twice the signed area. The triangle (0,0),(1000,0),(0,1000) gives
                // 1,000,000.
                area += (a.XMillimeters - polygon[0].XMillimeters) * (b.YMillimeters - polygon[0].YMillimeters) -
                    (a.YMillimeters - polygon[0].YMillimeters) * (b.XMillimeters - polygon[0].XMillimeters);
                for (int j = i + 1; j < count; j++)
                {
                    // Adjacent edges share a vertex by design, including the first and last edges,
                    // which meet at polygon[0], so those pairs are not tested.
                    if (j == i + 1 || (i == 0 && j == count - 1)) continue;
                    UnderCarPoint c = polygon[j], d = polygon[(j + 1) % count];
                    if (SegmentsIntersect(a.XMillimeters, a.YMillimeters, b.XMillimeters, b.YMillimeters,
                        c.XMillimeters, c.YMillimeters, d.XMillimeters, d.YMillimeters))
                        throw new ArgumentException("障碍多边形自交或非相邻边接触。");
                }
            }
            // A zero sum means all vertices are collinear; a non-finite sum means the coordinate
            // span overflowed.
            if (!double.IsFinite(area) || area == 0d) throw new ArgumentException("障碍多边形退化或坐标跨度无效。");
            return polygon;
        }

        /// <summary>
        /// A polygon touches a cell if one of its vertices lies in the cell, a cell corner lies in
        /// or on the polygon, or one of its edges meets a cell edge; together these cover both
        /// "polygon inside cell" and "cell inside polygon" without an area test.
        /// </summary>
        private static bool IntersectsCell(UnderCarPoint[] polygon, double left, double right, double bottom, double top)
        {
            foreach (UnderCarPoint p in polygon)
                if (p.XMillimeters >= left && p.XMillimeters <= right && p.YMillimeters >= bottom && p.YMillimeters <= top)
                    return true;
            if (Contains(polygon, left, bottom) || Contains(polygon, left, top) || Contains(polygon, right, bottom) ||
                Contains(polygon, right, top)) return true;
            for (int i = 0; i < polygon.Length; i++)
            {
                UnderCarPoint a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                if (SegmentsIntersect(a.XMillimeters, a.YMillimeters, b.XMillimeters, b.YMillimeters, left, bottom, right, bottom) ||
                    SegmentsIntersect(a.XMillimeters, a.YMillimeters, b.XMillimeters, b.YMillimeters, right, bottom, right, top) ||
                    SegmentsIntersect(a.XMillimeters, a.YMillimeters, b.XMillimeters, b.YMillimeters, right, top, left, top) ||
                    SegmentsIntersect(a.XMillimeters, a.YMillimeters, b.XMillimeters, b.YMillimeters, left, top, left, bottom))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Even-odd ray casting toward +x, where any point on an edge counts as inside.
        /// </summary>
        private static bool Contains(UnderCarPoint[] polygon, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                UnderCarPoint a = polygon[j], b = polygon[i];
                if (OnSegment(a.XMillimeters, a.YMillimeters, b.XMillimeters, b.YMillimeters, x, y)) return true;
                // The half-open test on y (one endpoint strictly above, the other not) counts a
                // vertex lying on the ray once; because the two y values differ, the division
                // cannot be by zero.
                if ((a.YMillimeters > y) != (b.YMillimeters > y) &&
                    x < a.XMillimeters + (y - a.YMillimeters) * (b.XMillimeters - a.XMillimeters) / (b.YMillimeters - a.YMillimeters))
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// True for a proper crossing and also when an endpoint lies on the other segment, so
        /// touching and collinear overlap count as intersecting.
        /// </summary>
        private static bool SegmentsIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            int o1 = Side(ax, ay, bx, by, cx, cy), o2 = Side(ax, ay, bx, by, dx, dy);
            int o3 = Side(cx, cy, dx, dy, ax, ay), o4 = Side(cx, cy, dx, dy, bx, by);
            return (o1 * o2 < 0 && o3 * o4 < 0) || (o1 == 0 && OnSegment(ax, ay, bx, by, cx, cy)) ||
                (o2 == 0 && OnSegment(ax, ay, bx, by, dx, dy)) || (o3 == 0 && OnSegment(cx, cy, dx, dy, ax, ay)) ||
                (o4 == 0 && OnSegment(cx, cy, dx, dy, bx, by));
        }

        private static int Side(double ax, double ay, double bx, double by, double x, double y)
        {
            double cross = (bx - ax) * (y - ay) - (by - ay) * (x - ax);
            // The collinearity tolerance grows with the size of the two cross-product terms, plus
            // one, so nearly collinear points give 0 whatever their coordinate scale.
            double scale = 7.105427357601002e-15 * (Math.Abs((bx - ax) * (y - ay)) + Math.Abs((by - ay) * (x - ax)) + 1d);
            if (!double.IsFinite(cross) || !double.IsFinite(scale)) throw new ArgumentException("障碍几何运算溢出。");
            return cross > scale ? 1 : cross < -scale ? -1 : 0;
        }

        /// <summary>
        /// The box test limits a collinear point to the segment itself rather than its extension.
        /// </summary>
        private static bool OnSegment(double ax, double ay, double bx, double by, double x, double y) =>
            Side(ax, ay, bx, by, x, y) == 0 && x >= Math.Min(ax, bx) && x <= Math.Max(ax, bx) &&
            y >= Math.Min(ay, by) && y <= Math.Max(ay, by);

        /// <summary>
        /// Exact equality; near-equal points count as distinct.
        /// </summary>
        private static bool SamePoint(UnderCarPoint a, UnderCarPoint b) =>
            a.XMillimeters == b.XMillimeters && a.YMillimeters == b.YMillimeters;

        /// <summary>
        /// The last row and column are cut back to the map bounds; a cell whose float edges
        /// collapse onto each other is refused.
        /// </summary>
        private static void GetCell(MapBoundsMm bounds, float resolution, int row, int col,
            out float left, out float right, out float bottom, out float top)
        {
            left = bounds.XMin + col * resolution;
            bottom = bounds.YMin + row * resolution;
            right = Math.Min(bounds.XMax, left + resolution);
            top = Math.Min(bounds.YMax, bottom + resolution);
            if (!(right > left) || !(top > bottom)) throw new InvalidOperationException("钻车地图栅格边界精度不足。");
        }

        private static void VerifyRaster(
            PlanningGridMap map, bool[] expected, PlanningDeadline deadline, CancellationToken token)
        {
            // Grid size and every cell must match the map the bootstrapper built, using the same
            // row-major index as BuildJob.
            if (map == null || expected.Length != checked(map.Rows * map.Cols))
                throw new InvalidOperationException("钻车障碍地图与预期栅格尺寸不一致。");
            for (int row = 0; row < map.Rows; row++)
            {
                CheckBudget(deadline, token);
                for (int col = 0; col < map.Cols; col++)
                    if (map.IsOccupied(row, col) != expected[row * map.Cols + col])
                        throw new InvalidOperationException("钻车障碍投影与最终规划地图不一致，拒绝执行。");
            }
        }

        /// <summary>
        /// The final trajectory must have at least two points and end in a stop within tolerance
        /// inside the execution budget, at the goal pose with zero speed, and no point may exceed
        /// the linear or angular speed limit.
        /// </summary>
        private static void ValidateTrajectory(
            EmTrajectory trajectory, UnderCarPose goal, double maximumSpeed, PilotConfig c)
        {
            if (trajectory == null || trajectory.Points.Count < 2 || trajectory.Metadata.TerminalType != EmTerminalType.StopWithinTolerance)
                throw new InvalidOperationException("钻车规划没有发布完整目标停车轨迹。");
            EmTrajectoryPoint end = trajectory.Points[trajectory.Points.Count - 1];
            if (!double.IsFinite(end.TimeFromStart) || end.TimeFromStart < 0d ||
                !double.IsFinite(c.UnderCarExecutionTimeoutSeconds) || c.UnderCarExecutionTimeoutSeconds <= 0d ||
                end.TimeFromStart > c.UnderCarExecutionTimeoutSeconds)
                throw new InvalidOperationException("钻车规划时程超过执行预算，拒绝执行。");
            double dx = end.X - goal.XMillimeters / 1000d, dy = end.Y - goal.YMillimeters / 1000d;
            // Wraps the heading error into [-π, π] with atan2 of its sine and cosine, so 359°
            // against 1° counts as 2°.
            double yaw = Math.Abs(Math.Atan2(Math.Sin(end.Yaw - goal.YawRadians), Math.Cos(end.Yaw - goal.YawRadians)));
            if (Math.Sqrt(dx * dx + dy * dy) > c.UnderCarPlanningGoalPositionToleranceMeters + 1e-8 ||
                yaw > c.UnderCarPlanningGoalHeadingToleranceDegrees * Math.PI / 180d + 1e-8 ||
                Math.Abs(end.SignedLongitudinalVelocity) > 1e-8)
                throw new InvalidOperationException("钻车规划端点没有满足目标位姿和零速要求。");
            // The yaw-rate cap is the smaller of the angular limit and speed times maximum
            // curvature: 0.4 m/s with 0.5 1/m allows at most 0.2 rad/s.
            foreach (EmTrajectoryPoint point in trajectory.Points)
                if (!double.IsFinite(point.SignedLongitudinalVelocity) || !double.IsFinite(point.YawRate) ||
                    Math.Abs(point.SignedLongitudinalVelocity) > maximumSpeed + 1e-8 ||
                    Math.Abs(point.YawRate) > Math.Min(
                        c.UnderCarMaximumAngularSpeedRadiansPerSecond,
                        maximumSpeed * c.UnderCarMaximumCurvaturePerMeter) + 1e-8)
                    throw new InvalidOperationException("钻车发布轨迹超过调度线速度或角速度上限，拒绝执行。");
        }

        /// <summary>
        /// Converts millimetres to metres; yaw stays in radians.
        /// </summary>
        private static Pose2D ToPlanningPose(UnderCarPose pose) =>
            new Pose2D(pose.XMillimeters / 1000d, pose.YMillimeters / 1000d, pose.YawRadians);

        private static void ValidatePose(UnderCarPose pose)
        {
            if (!double.IsFinite(pose.XMillimeters) || !double.IsFinite(pose.YMillimeters) || !double.IsFinite(pose.YawRadians))
                throw new ArgumentException("钻车目标或实际位姿无效。");
        }

        /// <summary>
        /// Cancellation is checked first, so a cancelled token gives OperationCanceledException
        /// rather than TimeoutException when both apply.
        /// </summary>
        private static void CheckBudget(PlanningDeadline deadline, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (deadline.IsExpired) throw new TimeoutException("钻车规划预算已耗尽。");
        }
    }
}
