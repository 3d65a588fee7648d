/*
 * Builds CoarsePathPlanningJob requests for the coarse path planner in two ways: fixed named
 * scenarios laid out in a 6 m by 4 m baseline frame, and manual demos built from caller
 * coordinates and an obstacle snapshot. Fixed scenarios go through CreateCore, which pairs each
 * scenario with its baseline start and a FixedScenarioTransform that shifts every bound, obstacle
 * and pose onto an optional caller anchor. Manual demos validate their input, derive a padded,
 * grid-aligned map around the endpoints and obstacles, and wrap the obstacles in one manual
 * source. Both paths end in CreateJob, which attaches fixed vehicle parameters and a fresh
 * configuration for each job.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.Mapping;

namespace MultiWheelC.Experiments.TrajectoryPlanning.CoarsePath;

/// <summary>Builds reproducible coarse-path test jobs without hand-written map literals.</summary>
public static class CoarsePathScenarioFactory
{
    /// <summary>
    /// Baseline map frame for the fixed scenarios, in millimetres; at 50 mm resolution it spans 120
    /// by 80 cells before any anchor shift.
    /// </summary>
    private const float MapXMinMillimeters = 0.0f;
    private const float MapXMaxMillimeters = 6000.0f;
    private const float MapYMinMillimeters = 0.0f;
    private const float MapYMaxMillimeters = 4000.0f;
    private const float ResolutionMillimeters = 50.0f;
    private const double MillimetersPerMeter = 1000.0;
    private const double DegreesToRadians = Math.PI / 180.0;
    /// <summary>
    /// Margin added on every side of the box enclosing the manual endpoints and obstacles; snapping
    /// to the grid can widen it by up to one more cell.
    /// </summary>
    private const double ManualMapPaddingMillimeters = 8000.0;
    /// <summary>
    /// Upper limit on manual obstacles per request; a list of 21 or more entries is rejected before
    /// any map is built.
    /// </summary>
    private const int MaximumManualObstacleCount = 20;

    /// <summary>Creates a scenario in the original fixed 0–6 m by 0–4 m map frame.</summary>
    public static CoarsePathPlanningJob Create(CoarsePathTestScenario scenario)
    {
        // Passing no anchor yields a zero transform, so the scenario keeps its baseline
        // coordinates.
        return CreateCore(scenario, null);
    }

    /// <summary>Creates a scenario translated to a caller-provided AMR baseline anchor.</summary>
    public static CoarsePathPlanningJob Create(
        CoarsePathTestScenario scenario,
        double amrXMillimeters,
        double amrYMillimeters,
        double amrHeadingDegrees)
    {
        // The anchor checks that all three values are finite and wraps the heading, so bad input
        // throws before any scenario is built.
        var anchor = new FixedScenarioAnchor(amrXMillimeters, amrYMillimeters, amrHeadingDegrees);
        return CreateCore(scenario, anchor);
    }

    private static CoarsePathPlanningJob CreateCore(CoarsePathTestScenario scenario, FixedScenarioAnchor anchor)
    {
        // Each baseline (x, y) passed to From equals that scenario's start pose in millimetres, so
        // an anchor moves the start exactly onto the caller's position; for example
        // ManualAndTwoLeg starts at Pose(1.0, 1.0) and pairs with (1000, 1000).
        switch (scenario)
        {
            case CoarsePathTestScenario.ExplicitEmpty:
                return CreateExplicitEmpty(FixedScenarioTransform.From(1000.0, 2000.0, 0.0, anchor));
            case CoarsePathTestScenario.RectangleDetour:
            // CacheHit reuses the rectangle-detour layout unchanged, so both scenarios produce
            // equivalent requests.
            case CoarsePathTestScenario.CacheHit:
                return CreateRectangleDetour(FixedScenarioTransform.From(1000.0, 2000.0, 0.0, anchor));
            case CoarsePathTestScenario.ManualAndTwoLeg:
                return CreateManualAndTwoLeg(FixedScenarioTransform.From(1000.0, 1000.0, 0.0, anchor));
            case CoarsePathTestScenario.ReverseGearSwitch:
                return CreateReverseGearSwitch(FixedScenarioTransform.From(1000.0, 2000.0, 0.0, anchor));
            case CoarsePathTestScenario.NoFeasiblePath:
                return CreateNoFeasiblePath(FixedScenarioTransform.From(1000.0, 2000.0, 0.0, anchor));
            default:
                // Any value without a case here, including undefined enum values, is rejected.
                throw new ArgumentOutOfRangeException(nameof(scenario));
        }
    }

    /// <summary>
    /// Creates one search request from the immutable coordinate snapshot captured by the caller.
    /// A valid empty obstacle collection intentionally uses the explicit free-space planning map.
    /// </summary>
    public static CoarsePathPlanningJob CreateManualGoalDemo(
        double startXMillimeters,
        double startYMillimeters,
        double startHeadingDegrees,
        double goalXMillimeters,
        double goalYMillimeters,
        double goalHeadingDegrees)
    {
        return CreateManualObstacleDemo(
            startXMillimeters, startYMillimeters, startHeadingDegrees,
            goalXMillimeters, goalYMillimeters, goalHeadingDegrees,
            Array.Empty<ManualCoarsePathObstacle>(), 0);
    }

    /// <summary>
    /// Builds one request from an immutable caller snapshot. A valid empty collection intentionally uses
    /// the explicit free-space map; otherwise every obstacle becomes the one manual obstacle source for
    /// the requested search.
    /// </summary>
    public static CoarsePathPlanningJob CreateManualObstacleDemo(
        double startXMillimeters,
        double startYMillimeters,
        double startHeadingDegrees,
        double goalXMillimeters,
        double goalYMillimeters,
        double goalHeadingDegrees,
        IReadOnlyList<ManualCoarsePathObstacle> obstacles,
        long obstacleSnapshotVersion)
    {
        // All six pose values are checked up front so NaN or infinity never reaches the bounds or
        // poses; obstacle fields are checked later, per kind, while the map is derived.
        EnsureFinite(startXMillimeters, nameof(startXMillimeters));
        EnsureFinite(startYMillimeters, nameof(startYMillimeters));
        EnsureFinite(startHeadingDegrees, nameof(startHeadingDegrees));
        EnsureFinite(goalXMillimeters, nameof(goalXMillimeters));
        EnsureFinite(goalYMillimeters, nameof(goalYMillimeters));
        EnsureFinite(goalHeadingDegrees, nameof(goalHeadingDegrees));
        if (obstacles == null) throw new ArgumentNullException(nameof(obstacles));
        if (obstacles.Count > MaximumManualObstacleCount)
            throw new ArgumentOutOfRangeException(nameof(obstacles), "Manual obstacle count exceeds the supported limit.");
        // An empty list is accepted with any version, because it selects the explicit free-space
        // map and carries no obstacle source to version.
        if (obstacles.Count != 0 && obstacleSnapshotVersion <= 0)
            throw new ArgumentOutOfRangeException(nameof(obstacleSnapshotVersion), "Obstacle snapshots require a positive version.");

        // Building the map first means a null or malformed obstacle entry throws before either
        // pose is created.
        var mapRequest = CreateManualDemoMap(startXMillimeters, startYMillimeters, goalXMillimeters, goalYMillimeters,
            obstacles, obstacleSnapshotVersion);
        // No start direction is forced and the goal may be reached in any direction, unlike the
        // fixed scenarios, which all constrain the arrival direction.
        return CreateJob(mapRequest,
            ToPose(startXMillimeters, startYMillimeters, startHeadingDegrees),
            ToPose(goalXMillimeters, goalYMillimeters, goalHeadingDegrees),
            null, GoalDirectionConstraint.AnyAllowedDirection);
    }

    private static CoarsePathPlanningJob CreateExplicitEmpty(FixedScenarioTransform transform)
    {
        // AllowExplicitEmptyMap is set, so the empty source list is accepted as free space; the
        // robot drives 4 m straight along y = 2 m in the baseline frame.
        return CreateJob(CreateMap(true, Array.Empty<IMapObstacleSource>(), transform),
            transform.Pose(1.0, 2.0, 0.0), transform.Pose(5.0, 2.0, 0.0), null,
            GoalDirectionConstraint.ForwardOnly);
    }

    private static CoarsePathPlanningJob CreateRectangleDetour(FixedScenarioTransform transform)
    {
        // One 600 by 1600 mm block, x 2700–3300 and y 1200–2800, sits on the straight line from
        // (1000, 2000) to (5000, 2000) and forces a detour.
        var sources = new IMapObstacleSource[]
        {
            new ManualObstacleSource("manual", 1, true, new IMapObstacle[]
            {
                new AxisAlignedRectangleObstacle(
                    transform.X(2700), transform.X(3300),
                    transform.Y(1200), transform.Y(2800))
            })
        };

        var job = CreateJob(CreateMap(false, sources, transform),
            transform.Pose(1.0, 2.0, 0.0), transform.Pose(5.0, 2.0, 0.0), null,
            GoalDirectionConstraint.ForwardOnly);
        // The small default primitive length cannot express the detour accurately enough for the final
        // goal position. Keep the scenario-specific setting in the factory while preserving the core default.
        job.Configuration.PrimitiveLengthMeters = 0.25;
        // CreateJob gives each job its own configuration object, so these overrides affect only
        // this job.
        job.Configuration.SearchTimeout = TimeSpan.FromSeconds(30.0);
        return job;
    }

    private static CoarsePathPlanningJob CreateManualAndTwoLeg(FixedScenarioTransform transform)
    {
        // Two sources with distinct names and versions feed the same map: a manual source holding
        // a circle and a rectangle, and a TwoLeg projection placed at (3900, 2500) before the
        // shift.
        var sources = new IMapObstacleSource[]
        {
            new ManualObstacleSource("manual", 2, true, new IMapObstacle[]
            {
                new CircleObstacle(transform.X(2400), transform.Y(1300), 220.0f),
                new AxisAlignedRectangleObstacle(
                    transform.X(3000), transform.X(3600),
                    transform.Y(2000), transform.Y(2600))
            }),
            new TwoLegObstacleSource("two-leg", 1, true, new TwoLegProjectionInput(
                true,
                transform.X(3900), transform.Y(2500), 0.0,
                -180.0f, -180.0f, -180.0f, 180.0f, 140.0f,
                "P1 fixed TwoLeg snapshot."))
        };

        var job = CreateJob(CreateMap(false, sources, transform),
            transform.Pose(1.0, 1.0, 0.0), transform.Pose(5.0, 3.0, 0.0), null,
            GoalDirectionConstraint.ForwardOnly);
        // Scenario-specific search limit, applied only to this job's configuration.
        job.Configuration.SearchTimeout = TimeSpan.FromSeconds(15.0);
        return job;
    }

    private static CoarsePathPlanningJob CreateReverseGearSwitch(FixedScenarioTransform transform)
    {
        // Starts with forward travel but requires BackwardOnly arrival at a goal 3 m ahead with
        // the same heading, so the search has to change direction along the way.
        return CreateJob(CreateMap(true, Array.Empty<IMapObstacleSource>(), transform),
            transform.Pose(1.0, 2.0, 0.0), transform.Pose(4.0, 2.0, 0.0),
            TravelDirection.Forward, GoalDirectionConstraint.BackwardOnly);
    }

    private static CoarsePathPlanningJob CreateNoFeasiblePath(FixedScenarioTransform transform)
    {
        // A 200 mm wall at x 2900–3100 spans the whole baseline height, 0 to 4000 mm, separating
        // start x = 1000 from goal x = 5000, so no path exists inside the bounds.
        var sources = new IMapObstacleSource[]
        {
            new ManualObstacleSource("manual", 3, true, new IMapObstacle[]
            {
                new AxisAlignedRectangleObstacle(
                    transform.X(2900), transform.X(3100), transform.Y(0),
                    transform.Y(MapYMaxMillimeters))
            })
        };

        return CreateJob(CreateMap(false, sources, transform),
            transform.Pose(1.0, 2.0, 0.0), transform.Pose(5.0, 2.0, 0.0), null,
            GoalDirectionConstraint.ForwardOnly);
    }

    private static CoarsePathPlanningJob CreateJob(
        PlanningMapRequest mapRequest,
        Pose2D start,
        Pose2D goal,
        TravelDirection? startDirection,
        GoalDirectionConstraint goalDirection)
    {
        // Every job gets the same 0.80 by 0.60 m vehicle with a 0.05 m margin and a curvature
        // limit of 1/1.2 per metre, i.e. a 1.2 m minimum turning radius, plus a new default
        // configuration that callers may change per job.
        return new CoarsePathPlanningJob
        {
            MapRequest = mapRequest,
            Start = start,
            Goal = goal,
            Vehicle = new VehicleParameters
            {
                LengthMeters = 0.80, WidthMeters = 0.60,
                SafetyMarginMeters = 0.05, MaximumCurvaturePerMeter = 1.0 / 1.2
            },
            Configuration = new HybridAStarConfiguration(),
            StartDirection = startDirection,
            GoalDirection = goalDirection
        };
    }

    private static PlanningMapRequest CreateMap(
        bool allowExplicitEmptyMap,
        IReadOnlyList<IMapObstacleSource> sources,
        FixedScenarioTransform transform)
    {
        // Bounds are the baseline rectangle moved by the transform's translation only; with delta
        // (500, -250) they become x 500–6500 and y -250–3750.
        return new PlanningMapRequest
        {
            Bounds = new MapBoundsMm(
                transform.X(MapXMinMillimeters), transform.X(MapXMaxMillimeters),
                transform.Y(MapYMinMillimeters), transform.Y(MapYMaxMillimeters)),
            ResolutionMm = ResolutionMillimeters,
            ObstacleSources = sources,
            AllowExplicitEmptyMap = allowExplicitEmptyMap
        };
    }

    private static PlanningMapRequest CreateManualDemoMap(
        double startXMillimeters,
        double startYMillimeters,
        double goalXMillimeters,
        double goalYMillimeters,
        IReadOnlyList<ManualCoarsePathObstacle> obstacles,
        long obstacleSnapshotVersion)
    {
        // The map is deliberately derived after every robot and obstacle coordinate is known.  Otherwise a
        // valid shortcut outside a fixed origin-based window would be rejected as an endpoint outside the map.
        double xMinimum = Math.Min(startXMillimeters, goalXMillimeters);
        double xMaximum = Math.Max(startXMillimeters, goalXMillimeters);
        double yMinimum = Math.Min(startYMillimeters, goalYMillimeters);
        double yMaximum = Math.Max(startYMillimeters, goalYMillimeters);

        // Each obstacle's extent around its centre widens the enclosing box, so the map covers
        // every obstacle as well as both endpoints.
        for (int i = 0; i < obstacles.Count; i++)
        {
            ManualCoarsePathObstacle obstacle = obstacles[i] ??
                throw new ArgumentException("Manual obstacle entries cannot be null.", nameof(obstacles));
            double horizontalExtent, verticalExtent;
            switch (obstacle.Kind)
            {
                // For circles SizeX is taken directly as the half-extent around the centre, not
                // halved like a rectangle's size.
                case ManualCoarsePathObstacleKind.Circle:
                    EnsurePositiveFinite(obstacle.SizeXMillimeters, nameof(obstacles));
                    horizontalExtent = obstacle.SizeXMillimeters;
                    verticalExtent = obstacle.SizeYMillimeters;
                    break;
                // Rectangle sizes are full widths, so both must be positive and are halved to get
                // the extent.
                case ManualCoarsePathObstacleKind.AxisAlignedRectangle:
                    EnsurePositiveFinite(obstacle.SizeXMillimeters, nameof(obstacles));
                    EnsurePositiveFinite(obstacle.SizeYMillimeters, nameof(obstacles));
                    horizontalExtent = obstacle.SizeXMillimeters / 2.0;
                    verticalExtent = obstacle.SizeYMillimeters / 2.0;
                    break;
                default:
                    // Unknown kinds throw here, so ConvertManualObstacles, which runs after this
                    // loop, never meets one.
                    throw new ArgumentOutOfRangeException(nameof(obstacles), "Manual obstacle kind is not supported.");
            }

            // A non-finite centre makes the affected bound non-finite, which ToFiniteFloat rejects
            // when that bound is aligned.
            xMinimum = Math.Min(xMinimum, obstacle.CenterXMillimeters - horizontalExtent);
            xMaximum = Math.Max(xMaximum, obstacle.CenterXMillimeters + horizontalExtent);
            yMinimum = Math.Min(yMinimum, obstacle.CenterYMillimeters - verticalExtent);
            yMaximum = Math.Max(yMaximum, obstacle.CenterYMillimeters + verticalExtent);
        }

        // Padding is applied before snapping outward to the 50 mm grid; with start (0, 0), goal
        // (3000, 1000) and no obstacles the bounds become x -8000–11000 and y -8000–9000.
        float mapXMinimum = ToGridLowerBound(xMinimum - ManualMapPaddingMillimeters);
        float mapXMaximum = ToGridUpperBound(xMaximum + ManualMapPaddingMillimeters);
        float mapYMinimum = ToGridLowerBound(yMinimum - ManualMapPaddingMillimeters);
        float mapYMaximum = ToGridUpperBound(yMaximum + ManualMapPaddingMillimeters);
        // The empty-map flag and the source list are decided together: zero obstacles means no
        // sources and explicit free space, otherwise one source carrying every obstacle under the
        // caller's snapshot version.
        bool allowExplicitEmptyMap = obstacles.Count == 0;

        return new PlanningMapRequest
        {
            Bounds = new MapBoundsMm(mapXMinimum, mapXMaximum, mapYMinimum, mapYMaximum),
            ResolutionMm = ResolutionMillimeters,
            ObstacleSources = allowExplicitEmptyMap
                ? Array.Empty<IMapObstacleSource>()
                : [new ManualObstacleSource("manual-user-input", obstacleSnapshotVersion, true,
                    ConvertManualObstacles(obstacles))],
            AllowExplicitEmptyMap = allowExplicitEmptyMap
        };
    }

    /// <summary>
    /// Produces one map obstacle per entry in the same order, converting double millimetres to
    /// finite floats; coordinates outside float range throw ArgumentOutOfRangeException.
    /// </summary>
    private static IMapObstacle[] ConvertManualObstacles(IReadOnlyList<ManualCoarsePathObstacle> obstacles)
    {
        var result = new IMapObstacle[obstacles.Count];
        for (int i = 0; i < obstacles.Count; i++)
        {
            ManualCoarsePathObstacle obstacle = obstacles[i] ??
                throw new ArgumentException("Manual obstacle entries cannot be null.", nameof(obstacles));
            switch (obstacle.Kind)
            {
                case ManualCoarsePathObstacleKind.Circle:
                    // A circle keeps its centre and passes SizeX as the third CircleObstacle
                    // argument, the same value used as its half-extent for the bounds.
                    result[i] = new CircleObstacle(ToFiniteFloat(obstacle.CenterXMillimeters, nameof(obstacles)),
                        ToFiniteFloat(obstacle.CenterYMillimeters, nameof(obstacles)),
                        ToFiniteFloat(obstacle.SizeXMillimeters, nameof(obstacles)));
                    break;
                case ManualCoarsePathObstacleKind.AxisAlignedRectangle:
                    // Centre and full size become edges; centre (1500, 500) with size 400 by 200
                    // gives x 1300–1700 and y 400–600 in the x-min, x-max, y-min, y-max argument
                    // order.
                    double halfX = obstacle.SizeXMillimeters / 2.0;
                    double halfY = obstacle.SizeYMillimeters / 2.0;
                    result[i] = new AxisAlignedRectangleObstacle(
                        ToFiniteFloat(obstacle.CenterXMillimeters - halfX, nameof(obstacles)),
                        ToFiniteFloat(obstacle.CenterXMillimeters + halfX, nameof(obstacles)),
                        ToFiniteFloat(obstacle.CenterYMillimeters - halfY, nameof(obstacles)),
                        ToFiniteFloat(obstacle.CenterYMillimeters + halfY, nameof(obstacles)));
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(obstacles), "Manual obstacle kind is not supported.");
            }
        }

        return result;
    }

    /// <summary>
    /// Converts millimetres to metres and degrees to radians; (2500, 1000, 90) becomes (2.5, 1.0,
    /// π/2).
    /// </summary>
    private static Pose2D ToPose(double xMillimeters, double yMillimeters, double headingDegrees)
    {
        return new Pose2D(
            xMillimeters / MillimetersPerMeter,
            yMillimeters / MillimetersPerMeter,
            headingDegrees * DegreesToRadians);
    }

    /// <summary>
    /// Wraps an angle into (-π, π]: 3π/2 gives -π/2, and -π gives π, because the remainder keeps
    /// the input's sign and exactly -π is lifted by 2π.
    /// </summary>
    private static double NormalizeRadians(double angle)
    {
        double normalized = angle % (2.0 * Math.PI);
        if (normalized <= -Math.PI)
        {
            return normalized + 2.0 * Math.PI;
        }
        return normalized > Math.PI ? normalized - 2.0 * Math.PI : normalized;
    }

    /// <summary>
    /// Rounds down to a whole cell so the lower edge lies on a cell boundary: -7030 gives
    /// floor(-140.6) = -141 cells, i.e. -7050.
    /// </summary>
    private static float ToGridLowerBound(double millimeters)
    {
        double alignedBound = Math.Floor(millimeters / ResolutionMillimeters) * ResolutionMillimeters;
        return ToFiniteFloat(alignedBound, nameof(millimeters));
    }

    /// <summary>
    /// Rounds up so the upper edge never cuts into the enclosing box: 12030 gives ceil(240.6) = 241
    /// cells, i.e. 12050.
    /// </summary>
    private static float ToGridUpperBound(double millimeters)
    {
        double alignedBound = Math.Ceiling(millimeters / ResolutionMillimeters) * ResolutionMillimeters;
        return ToFiniteFloat(alignedBound, nameof(millimeters));
    }

    /// <summary>
    /// Range is checked before the cast, because casting a double beyond float range would give
    /// infinity instead of an error.
    /// </summary>
    private static float ToFiniteFloat(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) ||
            value < float.MinValue || value > float.MaxValue)
        {
            throw new ArgumentOutOfRangeException(parameterName,
                "Value cannot be represented as a finite millimeter coordinate.");
        }

        return (float)value;
    }

    private static void EnsureFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "Value must be finite.");
        }
    }

    private static void EnsurePositiveFinite(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "Value must be positive.");
        }
    }

    /// <summary>
    /// Validated caller position and heading that a scenario's baseline start is moved onto; the
    /// heading is stored in radians within (-π, π].
    /// </summary>
    private sealed class FixedScenarioAnchor
    {
        public FixedScenarioAnchor(double xMillimeters, double yMillimeters, double headingDegrees)
        {
            EnsureFinite(xMillimeters, nameof(xMillimeters));
            EnsureFinite(yMillimeters, nameof(yMillimeters));
            EnsureFinite(headingDegrees, nameof(headingDegrees));
            XMillimeters = xMillimeters;
            YMillimeters = yMillimeters;
            // Reducing degrees modulo 360 first keeps the radian value small before wrapping; 450
            // degrees becomes 90 and then π/2.
            HeadingRadians = NormalizeRadians((headingDegrees % 360.0) * DegreesToRadians);
        }

        public double XMillimeters { get; }

        public double YMillimeters { get; }

        public double HeadingRadians { get; }
    }

    /// <summary>
    /// Fixed offset from the baseline frame to the anchor frame: coordinates are shifted by the x
    /// and y deltas only, while the heading delta is added to pose headings.
    /// </summary>
    private sealed class FixedScenarioTransform
    {
        private FixedScenarioTransform(
            double deltaXMillimeters,
            double deltaYMillimeters,
            double headingDeltaRadians)
        {
            DeltaXMillimeters = deltaXMillimeters;
            DeltaYMillimeters = deltaYMillimeters;
            HeadingDeltaRadians = headingDeltaRadians;
        }

        public double DeltaXMillimeters { get; }

        public double DeltaYMillimeters { get; }

        public double HeadingDeltaRadians { get; }

        public static FixedScenarioTransform From(
            double baselineStartXMillimeters,
            double baselineStartYMillimeters,
            double baselineStartHeadingRadians,
            FixedScenarioAnchor anchor)
        {
            // Without an anchor the transform is the identity, leaving baseline scenarios
            // unchanged.
            if (anchor == null)
            {
                return new FixedScenarioTransform(0.0, 0.0, 0.0);
            }

            // Deltas move the baseline start onto the anchor; baseline (1000, 2000, 0) with anchor
            // (1500, 2500, 90°) gives delta (500, 500) and heading delta π/2.
            return new FixedScenarioTransform(
                anchor.XMillimeters - baselineStartXMillimeters,
                anchor.YMillimeters - baselineStartYMillimeters,
                NormalizeRadians(anchor.HeadingRadians - baselineStartHeadingRadians));
        }

        /// <summary>
        /// Shifted values are checked for float range, so an extreme anchor throws
        /// ArgumentOutOfRangeException here.
        /// </summary>
        public float X(float value)
        {
            return ToFiniteFloat(value + DeltaXMillimeters, nameof(value));
        }

        public float Y(float value)
        {
            return ToFiniteFloat(value + DeltaYMillimeters, nameof(value));
        }

        /// <summary>
        /// Pose inputs are metres and radians while the deltas are millimetres, so x and y are
        /// scaled up, shifted and scaled back; with the delta above, Pose(1.0, 2.0, 0) becomes
        /// (1.5, 2.5, π/2).
        /// </summary>
        public Pose2D Pose(double xMeters, double yMeters, double headingRadians)
        {
            var pose = new Pose2D(
                (xMeters * MillimetersPerMeter + DeltaXMillimeters) / MillimetersPerMeter,
                (yMeters * MillimetersPerMeter + DeltaYMillimeters) / MillimetersPerMeter,
                NormalizeRadians(headingRadians + HeadingDeltaRadians));
            return pose;
        }
    }
}
