/*
 * Prepares and checks the inputs for trajectory observation, and records what the observer sees. A
 * mutable settings object is copied and validated before use. Obstacles given in millimetres as
 * circles, axis-aligned rectangles or oriented rectangles are turned into map obstacles. The
 * factory uses both to build a coarse-path bootstrap job: it pads the box around the start and
 * goal, snaps it outward to the map grid, and requires every obstacle to fit inside it. The
 * handoff analyzer compares the first point of a new trajectory with the previous trajectory
 * sampled at the new trajectory's effective time. Observation objects record the values seen on
 * one observer tick.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// Holds mutable settings with default values. Code that needs a stable copy calls
    /// CreateValidatedSnapshot rather than keeping this instance.
    /// </summary>
    public sealed class TrajectoryObservationSettings
    {
        public EmPlanningScope PlanningScope { get; set; } = EmPlanningScope.RollingHorizon;

        /// <summary>Additional rectangular map margin around the start and goal bounds.</summary>
        public double MapPaddingMeters { get; set; } = 2.0;
        /// <summary>
        /// This is a float in millimetres. The bootstrap factory snaps the map bounds to multiples
        /// of it and passes it on as the map resolution.
        /// </summary>
        public float MapResolutionMillimeters { get; set; } = 50.0f;
        public double ReplanPeriodSeconds { get; set; } = 0.2;
        public double ObserverPeriodSeconds { get; set; } = 0.05;
        public double BootstrapTimeoutSeconds { get; set; } = 15.0;
        public double SolverTimeoutSeconds { get; set; } = 5.0;
        public int MaximumOsqpIterations { get; set; } = 100_000;
        public double MaximumAccelerationMetersPerSecondSquared { get; set; } = 0.2;
        public double MaximumDecelerationMetersPerSecondSquared { get; set; } = 0.3;
        public double MaximumJerkMetersPerSecondCubed { get; set; } = 0.5;
        public double MaximumLateralAccelerationMetersPerSecondSquared { get; set; } = 0.2;
        public double TimeHorizonSeconds { get; set; } = 2.0;
        public double OutputTimeStepSeconds { get; set; } = 0.1;
        public double VehicleLengthMeters { get; set; } = 0.8;
        public double VehicleWidthMeters { get; set; } = 0.6;
        public double SafetyMarginMeters { get; set; } = 0.05;
        public double AdditionalClearanceReserveMeters { get; set; } = 0.02;
        public double MaximumCurvaturePerMeter { get; set; } = 0.8333333333333334;
        public bool EnableNativePainterVisualization { get; set; } = false;
        public double DirectionConfirmationSpeedMetersPerSecond { get; set; } = 0.02;
        public int DirectionConfirmationSamples { get; set; } = 3;
        public double GearSwitchProjectionToleranceMeters { get; set; } = 0.5;
        public double GearSwitchStopHoldSeconds { get; set; } = 0.2;

        /// <summary>
        /// Copies each property into a new instance and validates that copy. The copy that was
        /// checked is the one returned, and later edits to the source do not affect it.
        /// </summary>
        public TrajectoryObservationSettings CreateValidatedSnapshot()
        {
            var snapshot = new TrajectoryObservationSettings
            {
                PlanningScope = PlanningScope,
                MapPaddingMeters = MapPaddingMeters,
                MapResolutionMillimeters = MapResolutionMillimeters,
                ReplanPeriodSeconds = ReplanPeriodSeconds,
                ObserverPeriodSeconds = ObserverPeriodSeconds,
                BootstrapTimeoutSeconds = BootstrapTimeoutSeconds,
                SolverTimeoutSeconds = SolverTimeoutSeconds,
                MaximumOsqpIterations = MaximumOsqpIterations,
                MaximumAccelerationMetersPerSecondSquared = MaximumAccelerationMetersPerSecondSquared,
                MaximumDecelerationMetersPerSecondSquared = MaximumDecelerationMetersPerSecondSquared,
                MaximumJerkMetersPerSecondCubed = MaximumJerkMetersPerSecondCubed,
                MaximumLateralAccelerationMetersPerSecondSquared = MaximumLateralAccelerationMetersPerSecondSquared,
                TimeHorizonSeconds = TimeHorizonSeconds,
                OutputTimeStepSeconds = OutputTimeStepSeconds,
                VehicleLengthMeters = VehicleLengthMeters,
                VehicleWidthMeters = VehicleWidthMeters,
                SafetyMarginMeters = SafetyMarginMeters,
                AdditionalClearanceReserveMeters = AdditionalClearanceReserveMeters,
                MaximumCurvaturePerMeter = MaximumCurvaturePerMeter,
                EnableNativePainterVisualization = EnableNativePainterVisualization,
                DirectionConfirmationSpeedMetersPerSecond = DirectionConfirmationSpeedMetersPerSecond,
                DirectionConfirmationSamples = DirectionConfirmationSamples,
                GearSwitchProjectionToleranceMeters = GearSwitchProjectionToleranceMeters,
                GearSwitchStopHoldSeconds = GearSwitchStopHoldSeconds,
            };
            snapshot.Validate();
            return snapshot;
        }

        /// <summary>
        /// Throws on the first value that fails a check. EnableNativePainterVisualization is the
        /// only property left unchecked. AdditionalClearanceReserveMeters is the only double that
        /// may be zero.
        /// </summary>
        public void Validate()
        {
            // An enum value cast from an undefined integer is rejected here, not left to fail
            // later in planning.
            if (!Enum.IsDefined(typeof(EmPlanningScope), PlanningScope))
                throw new ArgumentOutOfRangeException(nameof(PlanningScope), "Value must be a defined planning scope.");
            EnsurePositiveFinite(MapPaddingMeters, nameof(MapPaddingMeters));
            EnsurePositiveFinite(MapResolutionMillimeters, nameof(MapResolutionMillimeters));
            EnsurePositiveFinite(ReplanPeriodSeconds, nameof(ReplanPeriodSeconds));
            EnsurePositiveFinite(ObserverPeriodSeconds, nameof(ObserverPeriodSeconds));
            EnsurePositiveFinite(BootstrapTimeoutSeconds, nameof(BootstrapTimeoutSeconds));
            EnsurePositiveFinite(SolverTimeoutSeconds, nameof(SolverTimeoutSeconds));
            if (MaximumOsqpIterations <= 0)
                throw new ArgumentOutOfRangeException(nameof(MaximumOsqpIterations), "Value must be positive.");
            EnsurePositiveFinite(MaximumAccelerationMetersPerSecondSquared, nameof(MaximumAccelerationMetersPerSecondSquared));
            EnsurePositiveFinite(MaximumDecelerationMetersPerSecondSquared, nameof(MaximumDecelerationMetersPerSecondSquared));
            EnsurePositiveFinite(MaximumJerkMetersPerSecondCubed, nameof(MaximumJerkMetersPerSecondCubed));
            EnsurePositiveFinite(MaximumLateralAccelerationMetersPerSecondSquared, nameof(MaximumLateralAccelerationMetersPerSecondSquared));
            EnsurePositiveFinite(TimeHorizonSeconds, nameof(TimeHorizonSeconds));
            EnsurePositiveFinite(OutputTimeStepSeconds, nameof(OutputTimeStepSeconds));
            // A step equal to the horizon is allowed. For example, a 0.1 s step with a 2.0 s
            // horizon passes, and a 3.0 s step with a 2.0 s horizon throws.
            if (OutputTimeStepSeconds > TimeHorizonSeconds)
                throw new ArgumentOutOfRangeException(nameof(OutputTimeStepSeconds),
                    "The trajectory timestamp spacing cannot exceed the ST time horizon.");
            EnsurePositiveFinite(VehicleLengthMeters, nameof(VehicleLengthMeters));
            EnsurePositiveFinite(VehicleWidthMeters, nameof(VehicleWidthMeters));
            EnsurePositiveFinite(SafetyMarginMeters, nameof(SafetyMarginMeters));
            EnsureNonNegativeFinite(AdditionalClearanceReserveMeters, nameof(AdditionalClearanceReserveMeters));
            EnsurePositiveFinite(MaximumCurvaturePerMeter, nameof(MaximumCurvaturePerMeter));
            EnsurePositiveFinite(DirectionConfirmationSpeedMetersPerSecond, nameof(DirectionConfirmationSpeedMetersPerSecond));
            if (DirectionConfirmationSamples <= 0)
                throw new ArgumentOutOfRangeException(nameof(DirectionConfirmationSamples), "Value must be positive.");
            EnsurePositiveFinite(GearSwitchProjectionToleranceMeters, nameof(GearSwitchProjectionToleranceMeters));
            EnsurePositiveFinite(GearSwitchStopHoldSeconds, nameof(GearSwitchStopHoldSeconds));
        }

        /// <summary>
        /// Validates again before building the vehicle, because this object is mutable and may have
        /// changed after an earlier check.
        /// </summary>
        public VehicleParameters CreateVehicle()
        {
            Validate();
            return new VehicleParameters
            {
                LengthMeters = VehicleLengthMeters,
                WidthMeters = VehicleWidthMeters,
                SafetyMarginMeters = SafetyMarginMeters,
                MaximumCurvaturePerMeter = MaximumCurvaturePerMeter,
            };
        }

        private static void EnsurePositiveFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
                throw new ArgumentOutOfRangeException(parameterName, "Value must be finite and positive.");
        }

        private static void EnsureNonNegativeFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
                throw new ArgumentOutOfRangeException(parameterName, "Value must be finite and nonnegative.");
        }
    }

    /// <summary>
    /// Stores one of three obstacle shapes in a single immutable object. An oriented rectangle is
    /// kept as given. A circle stores centre X, centre Y and radius in the first three numbers,
    /// with the fourth set to zero. An axis-aligned rectangle stores xMin, xMax, yMin and yMax in
    /// that order. _oriented being non-null is what marks the oriented case, so every other member
    /// tests it first.
    /// </summary>
    public sealed class TrajectoryObservationObstacle
    {
        private readonly OrientedRectangleObstacle _oriented;
        private readonly bool _isCircle;
        private readonly double _first;
        private readonly double _second;
        private readonly double _third;
        private readonly double _fourth;

        /// <summary>
        /// Leaves _isCircle false and the four numbers at zero. They are never read for this shape,
        /// because _oriented is checked first.
        /// </summary>
        private TrajectoryObservationObstacle(OrientedRectangleObstacle oriented)
        {
            _oriented = oriented;
        }

        /// <summary>
        /// Rejects a null rectangle and one whose IsValid is false.
        /// </summary>
        public static TrajectoryObservationObstacle OrientedRectangle(OrientedRectangleObstacle rectangle)
        {
            if (rectangle == null || !rectangle.IsValid)
                throw new ArgumentException("Rotated obstacle must be valid.", nameof(rectangle));
            return new TrajectoryObservationObstacle(rectangle);
        }
        private TrajectoryObservationObstacle(bool isCircle, double first, double second, double third, double fourth)
        {
            _isCircle = isCircle;
            _first = first;
            _second = second;
            _third = third;
            _fourth = fourth;
        }

        /// <summary>
        /// The values are checked only for being finite. Values outside the float range pass here
        /// and throw later, when GetBounds or ToMapObstacle converts them.
        /// </summary>
        public static TrajectoryObservationObstacle Circle(
            double centerXMillimeters,
            double centerYMillimeters,
            double radiusMillimeters)
        {
            EnsureFinite(centerXMillimeters, nameof(centerXMillimeters));
            EnsureFinite(centerYMillimeters, nameof(centerYMillimeters));
            EnsurePositiveFinite(radiusMillimeters, nameof(radiusMillimeters));
            return new TrajectoryObservationObstacle(true, centerXMillimeters,
                centerYMillimeters, radiusMillimeters, 0.0);
        }

        public static TrajectoryObservationObstacle Rectangle(
            double xMinMillimeters,
            double xMaxMillimeters,
            double yMinMillimeters,
            double yMaxMillimeters)
        {
            EnsureFinite(xMinMillimeters, nameof(xMinMillimeters));
            EnsureFinite(xMaxMillimeters, nameof(xMaxMillimeters));
            EnsureFinite(yMinMillimeters, nameof(yMinMillimeters));
            EnsureFinite(yMaxMillimeters, nameof(yMaxMillimeters));
            // Equal minimum and maximum values count as degenerate. The error names
            // xMaxMillimeters even when only the Y bounds are at fault.
            if (xMaxMillimeters <= xMinMillimeters || yMaxMillimeters <= yMinMillimeters)
                throw new ArgumentOutOfRangeException(nameof(xMaxMillimeters),
                    "Rectangle bounds must be non-degenerate.");

            return new TrajectoryObservationObstacle(false, xMinMillimeters,
                xMaxMillimeters, yMinMillimeters, yMaxMillimeters);
        }

        public MapBoundsMm GetBounds()
        {
            if (_oriented != null)
                return _oriented.GetBounds();
            // Gives the circle's axis-aligned envelope. For example, centre (1000, 2000) with
            // radius 500 gives X 500 to 1500 and Y 1500 to 2500.
            return _isCircle
                ? new MapBoundsMm(ToFiniteFloat(_first - _third), ToFiniteFloat(_first + _third),
                    ToFiniteFloat(_second - _third), ToFiniteFloat(_second + _third))
                : new MapBoundsMm(ToFiniteFloat(_first), ToFiniteFloat(_second), ToFiniteFloat(_third),
                    ToFiniteFloat(_fourth));
        }

        public IMapObstacle ToMapObstacle()
        {
            // Returns the same oriented rectangle instance that was passed to the factory method,
            // not a copy.
            if (_oriented != null)
                return _oriented;
            return _isCircle
                ? new CircleObstacle(ToFiniteFloat(_first), ToFiniteFloat(_second), ToFiniteFloat(_third))
                : new AxisAlignedRectangleObstacle(ToFiniteFloat(_first), ToFiniteFloat(_second),
                    ToFiniteFloat(_third), ToFiniteFloat(_fourth));
        }

        /// <summary>
        /// Checks the range before the cast, because a double beyond the float range would
        /// otherwise become infinity.
        /// </summary>
        private static float ToFiniteFloat(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value < float.MinValue || value > float.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value),
                    "Value cannot be represented as a finite millimeter coordinate.");
            return (float)value;
        }

        private static void EnsureFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(parameterName, "Value must be finite.");
        }

        private static void EnsurePositiveFinite(double value, string parameterName)
        {
            EnsureFinite(value, parameterName);
            if (value <= 0.0)
                throw new ArgumentOutOfRangeException(parameterName, "Value must be positive.");
        }
    }

    /// <summary>
    /// Builds the coarse-path bootstrap job. The map box covers the start and goal, is padded, and
    /// is snapped outward to the resolution grid. Obstacles are not used to enlarge the map; each
    /// one must already fit inside it.
    /// </summary>
    public static class TrajectoryObservationSetupFactory
    {
        public static CoarsePathPlanningJob CreateBootstrapJob(
            Pose2D start,
            Pose2D goal,
            TrajectoryObservationSettings settings,
            IReadOnlyList<TrajectoryObservationObstacle> obstacles,
            long obstacleSnapshotVersion)
        {
            if (start == null) throw new ArgumentNullException(nameof(start));
            if (goal == null) throw new ArgumentNullException(nameof(goal));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (obstacles == null) throw new ArgumentNullException(nameof(obstacles));
            ValidatePose(start, nameof(start));
            ValidatePose(goal, nameof(goal));
            settings.Validate();

            // Poses are in metres and obstacles and map bounds are in millimetres, so the padding
            // and pose coordinates are multiplied by 1000.
            double paddingMm = settings.MapPaddingMeters * 1000.0;
            // Example with start X 1.23, goal X 4.0, padding 2 m and resolution 50 mm: the lower X
            // is 1230 − 2000 = −770, floor(−15.4) = −16, giving −800. The upper X is 4000 + 2000 =
            // 6000, ceil(120) = 120, giving 6000.
            var bounds = new MapBoundsMm(
                ToGridLower(Math.Min(start.X, goal.X) * 1000.0 - paddingMm, settings.MapResolutionMillimeters),
                ToGridUpper(Math.Max(start.X, goal.X) * 1000.0 + paddingMm, settings.MapResolutionMillimeters),
                ToGridLower(Math.Min(start.Y, goal.Y) * 1000.0 - paddingMm, settings.MapResolutionMillimeters),
                ToGridUpper(Math.Max(start.Y, goal.Y) * 1000.0 + paddingMm, settings.MapResolutionMillimeters));

            var obstacleList = new List<IMapObstacle>(obstacles.Count);
            for (int i = 0; i < obstacles.Count; i++)
            {
                // A null element throws with the name of the whole list.
                TrajectoryObservationObstacle obstacle = obstacles[i] ?? throw new ArgumentNullException(nameof(obstacles));
                MapBoundsMm obstacleBounds = obstacle.GetBounds();
                // An envelope that touches the map edge is accepted. One that goes past any edge
                // stops the whole job.
                if (obstacleBounds.XMin < bounds.XMin || obstacleBounds.XMax > bounds.XMax ||
                    obstacleBounds.YMin < bounds.YMin || obstacleBounds.YMax > bounds.YMax)
                    throw new ArgumentOutOfRangeException(nameof(obstacles), "Obstacle envelope must fit within map bounds.");
                obstacleList.Add(obstacle.ToMapObstacle());
            }

            // An empty obstacle list gives no sources and sets AllowExplicitEmptyMap, so the map
            // request states on purpose that the map has no obstacles.
            bool emptyMap = obstacleList.Count == 0;
            IReadOnlyList<IMapObstacleSource> sources;
            if (emptyMap)
            {
                sources = Array.Empty<IMapObstacleSource>();
            }
            else
            {
                // A positive version is required only when there are obstacles. Zero passes for an
                // empty map.
                if (obstacleSnapshotVersion <= 0)
                    throw new ArgumentOutOfRangeException(nameof(obstacleSnapshotVersion),
                        "Obstacle snapshots require a positive version.");
                // All obstacles go into one required manual source, tagged with the caller's
                // snapshot version.
                sources = new IMapObstacleSource[]
                {
                    new ManualObstacleSource("trajectory-observer-manual", obstacleSnapshotVersion,
                        isRequired: true, obstacles: obstacleList),
                };
            }

            // No start direction is given, any goal direction is allowed, and the hybrid A*
            // configuration uses its defaults. CreateVehicle validates the settings once more.
            return new CoarsePathPlanningJob
            {
                MapRequest = new PlanningMapRequest
                {
                    Bounds = bounds,
                    ResolutionMm = settings.MapResolutionMillimeters,
                    ObstacleSources = sources,
                    AllowExplicitEmptyMap = emptyMap,
                },
                Start = start,
                Goal = goal,
                Vehicle = settings.CreateVehicle(),
                Configuration = new HybridAStarConfiguration(),
                StartDirection = null,
                GoalDirection = GoalDirectionConstraint.Any,
            };
        }

        /// <summary>
        /// Rounds down to a multiple of the resolution. Together with ToGridUpper rounding up, this
        /// means snapping can only make the box larger. Resolution was already validated as
        /// positive.
        /// </summary>
        private static float ToGridLower(double millimeters, float resolutionMm)
        {
            return ToFiniteFloat(Math.Floor(millimeters / resolutionMm) * resolutionMm, nameof(millimeters));
        }

        private static float ToGridUpper(double millimeters, float resolutionMm)
        {
            return ToFiniteFloat(Math.Ceiling(millimeters / resolutionMm) * resolutionMm, nameof(millimeters));
        }

        private static float ToFiniteFloat(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value < float.MinValue || value > float.MaxValue)
                throw new ArgumentOutOfRangeException(parameterName,
                    "Value cannot be represented as a finite millimeter coordinate.");
            return (float)value;
        }

        /// <summary>
        /// Heading is checked only for being finite; its range is not limited.
        /// </summary>
        private static void ValidatePose(Pose2D pose, string parameterName)
        {
            if (double.IsNaN(pose.X) || double.IsInfinity(pose.X) ||
                double.IsNaN(pose.Y) || double.IsInfinity(pose.Y) ||
                double.IsNaN(pose.Heading) || double.IsInfinity(pose.Heading))
                throw new ArgumentOutOfRangeException(parameterName, "Pose values must be finite.");
        }
    }

    /// <summary>
    /// When Available is false, every delta is null. When Available is true, DeltaReferenceSMeters
    /// can still be null if either Frenet projection failed.
    /// </summary>
    public sealed class TrajectoryObservationHandoffMetrics
    {
        internal TrajectoryObservationHandoffMetrics(bool available, double? position,
            double? referenceS, double? velocity, double? acceleration)
        {
            Available = available;
            DeltaPositionMeters = position;
            DeltaReferenceSMeters = referenceS;
            DeltaVelocityMetersPerSecond = velocity;
            DeltaAccelerationMetersPerSecondSquared = acceleration;
        }

        public bool Available { get; }
        public double? DeltaPositionMeters { get; }
        public double? DeltaReferenceSMeters { get; }
        public double? DeltaVelocityMetersPerSecond { get; }
        public double? DeltaAccelerationMetersPerSecondSquared { get; }
    }

    public sealed class TrajectoryObservationHandoffAnalyzer
    {
        /// <summary>
        /// Samples the previous trajectory at the time between the two trajectories' EffectiveAtUtc
        /// values, then compares that point with the current trajectory's first point. Each delta
        /// is taken as current minus previous.
        /// </summary>
        public TrajectoryObservationHandoffMetrics Analyze(
            EmTrajectory current,
            EmTrajectory previous,
            DirectionSegmentView segment)
        {
            // Missing inputs, an empty current trajectory, or a failed sample of the previous
            // trajectory all give an unavailable result, not an exception.
            if (current == null || previous == null || segment == null || current.Points.Count == 0)
                return new TrajectoryObservationHandoffMetrics(false, null, null, null, null);

            double elapsedSeconds = (current.Metadata.EffectiveAtUtc - previous.Metadata.EffectiveAtUtc).TotalSeconds;
            var sampler = new TrajectorySampler();
            EmTrajectoryPoint previousPoint;
            if (!sampler.TrySample(previous, elapsedSeconds, out previousPoint))
                return new TrajectoryObservationHandoffMetrics(false, null, null, null, null);
            EmTrajectoryPoint currentPoint = current.Points[0];

            // This is the straight-line XY distance, so it is never negative and carries no
            // direction.
            double position = Math.Sqrt(
                (currentPoint.X - previousPoint.X) * (currentPoint.X - previousPoint.X) +
                (currentPoint.Y - previousPoint.Y) * (currentPoint.Y - previousPoint.Y));
            double velocity = currentPoint.SignedLongitudinalVelocity - previousPoint.SignedLongitudinalVelocity;
            double acceleration = currentPoint.LongitudinalAcceleration - previousPoint.LongitudinalAcceleration;

            var projector = new FrenetProjector();
            FrenetProjection previousProjection;
            FrenetProjection currentProjection;
            // Both poses are projected over the whole segment, from 0 to its length. The &=
            // operator evaluates the second projection even when the first one fails, and the
            // combined flag is true only when both succeed.
            bool projected = projector.TryProject(new Pose2D(previousPoint.X, previousPoint.Y, previousPoint.Yaw),
                segment, 0.0, segment.LengthMeters, 0.5, 0.0, out previousProjection);
            projected &= projector.TryProject(new Pose2D(currentPoint.X, currentPoint.Y, currentPoint.Yaw),
                segment, 0.0, segment.LengthMeters, 0.5, 0.0, out currentProjection);
            // Gives the change in reference S along the segment, and only when both projections
            // succeeded.
            double? referenceS = projected ? (double?)(currentProjection.ReferenceS -
                previousProjection.ReferenceS) : null;

            return new TrajectoryObservationHandoffMetrics(true, position, referenceS, velocity, acceleration);
        }
    }

    /// <summary>
    /// Records the values seen on one observer tick. The constructor checks only the vehicle state
    /// for null; the trajectory, selected point, command and executor state are stored exactly as
    /// passed.
    /// </summary>
    public sealed class TrajectoryObservationObservation
    {
        internal TrajectoryObservationObservation(
            DateTimeOffset observedAtUtc,
            VehicleMotionState vehicleState,
            EmTrajectory publishedTrajectory,
            EmTrajectoryPoint selectedPoint,
            TrajectoryControlCommand command,
            TrajectoryExecutionState executorState)
        {
            ObservedAtUtc = observedAtUtc;
            VehicleState = vehicleState ?? throw new ArgumentNullException(nameof(vehicleState));
            PublishedTrajectory = publishedTrajectory;
            SelectedPoint = selectedPoint;
            Command = command;
            ExecutorState = executorState;
        }

        public DateTimeOffset ObservedAtUtc { get; }
        public VehicleMotionState VehicleState { get; }
        public EmTrajectory PublishedTrajectory { get; }
        public EmTrajectoryPoint SelectedPoint { get; }
        public TrajectoryControlCommand Command { get; }
        public TrajectoryExecutionState ExecutorState { get; }
    }
}
