/*
 * Builds the smoothing fixture JSON by running the coarse path planner on eight fixed scenarios
 * and recording each successful result. Generate checks the output path and builds the whole
 * document in memory through CreateDocument. It writes only after every scenario has planned
 * successfully, so a failing scenario throws before any directory or file is touched. Each
 * FixturePlan supplies a job factory, CreateRecord turns planner output into map, vehicle,
 * configuration, path and segment records, and a fingerprint is attached to every record once all
 * of them exist.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Mapping;
using Newtonsoft.Json;
using MultiWheelC.Experiments.TrajectoryPlanning.CoarsePath;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Scenarios;

public static class SmoothingFixtureGenerator
{
    /// <summary>
    /// Applied to every fixture job after it is created, replacing any timeout the scenario factory
    /// or CreateFixedObstacleJob set.
    /// </summary>
    private static readonly TimeSpan FixtureGenerationSearchTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Throws ArgumentException for a blank path and IOException when the file exists and overwrite
    /// is false; otherwise it creates missing directories and replaces the file.
    /// </summary>
    public static void Generate(string outputPath, bool overwrite)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("输出路径不能为空。", nameof(outputPath));
        }

        if (File.Exists(outputPath) && !overwrite)
        {
            throw new IOException("夹具目标已存在；必须显式允许覆盖。");
        }

        var document = CreateDocument();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // Invariant culture keeps number formatting independent of the machine's locale.
        var settings = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            Formatting = Newtonsoft.Json.Formatting.Indented
        };
        // UTF8Encoding(false) writes UTF-8 without a byte order mark.
        File.WriteAllText(outputPath, JsonConvert.SerializeObject(document, settings), new UTF8Encoding(false));
    }

    private static SmoothingFixtureDocument CreateDocument()
    {
        var document = new SmoothingFixtureDocument { SchemaVersion = 1 };
        // Plans run one after another with no cancellation, and each planning call may run up to
        // the generation timeout.
        var service = new CoarsePathPlanningService();
        var plans = CreatePlans();
        for (var index = 0; index < plans.Count; ++index)
        {
            var plan = plans[index];
            var job = plan.CreateJob();
            // This replaces, for example, the 30-second timeout of the narrow-corridor job, so
            // every stored SearchTimeoutSeconds is 120.
            job.Configuration.SearchTimeout = FixtureGenerationSearchTimeout;
            var result = service.Plan(job, CancellationToken.None);
            document.Scenarios.Add(CreateRecord(plan.Id, job, result));
        }

        // Each fingerprint is computed from its record after CreateRecord has filled every other
        // field.
        for (var index = 0; index < document.Scenarios.Count; ++index)
        {
            document.Scenarios[index].ConfigurationFingerprint = SmoothingScenarioFixtureLoader.ComputeFingerprint(document.Scenarios[index]);
        }

        return document;
    }

    /// <summary>
    /// Eight scenarios with fixed ids, which become the record ids. Jobs are built lazily through
    /// factories, so each is created only when CreateDocument reaches it, in list order.
    /// </summary>
    private static IReadOnlyList<FixturePlan> CreatePlans()
    {
        var plans = new List<FixturePlan>();
        plans.Add(new FixturePlan("straight", () => CoarsePathScenarioFactory.Create(CoarsePathTestScenario.ExplicitEmpty)));
        plans.Add(new FixturePlan("single-turn", () => CoarsePathScenarioFactory.CreateManualGoalDemo(1000.0, 1000.0, 0.0, 3000.0, 2000.0, 45.0)));
        plans.Add(new FixturePlan("s-bend", () => CoarsePathScenarioFactory.Create(CoarsePathTestScenario.ManualAndTwoLeg, 1000.0, 1000.0, 45.0)));
        plans.Add(new FixturePlan("large-heading-change", () => CoarsePathScenarioFactory.CreateManualGoalDemo(1000.0, 1000.0, 0.0, 3000.0, 3000.0, 90.0)));
        plans.Add(new FixturePlan("rectangle-detour", () => CoarsePathScenarioFactory.Create(CoarsePathTestScenario.RectangleDetour)));
        plans.Add(new FixturePlan("multi-obstacle-detour", () => CoarsePathScenarioFactory.Create(CoarsePathTestScenario.ManualAndTwoLeg)));
        plans.Add(new FixturePlan("narrow-corridor", CreateNarrowCorridor));
        plans.Add(new FixturePlan("forward-reverse-switch", () => CoarsePathScenarioFactory.Create(CoarsePathTestScenario.ReverseGearSwitch)));
        return plans;
    }

    /// <summary>
    /// Two axis-aligned rectangles on the shared fixed-obstacle job; its 30-second timeout is later
    /// replaced by the generation timeout.
    /// </summary>
    private static CoarsePathPlanningJob CreateNarrowCorridor()
    {
        return CreateFixedObstacleJob("narrow-corridor", new IMapObstacle[]
        {
            new AxisAlignedRectangleObstacle(1500.0f, 4500.0f, 500.0f, 1200.0f),
            new AxisAlignedRectangleObstacle(1500.0f, 4500.0f, 2800.0f, 3500.0f)
        });
    }

    /// <summary>
    /// Builds a job on a 6000 mm by 4000 mm map at 50 mm resolution. The given obstacles sit in one
    /// enabled manual source named after the id, explicit empty maps are disallowed, and the goal
    /// must be reached driving forward. A maximum curvature of 1 / 1.2 ≈ 0.833 per meter
    /// corresponds to a 1.2 m minimum turning radius.
    /// </summary>
    private static CoarsePathPlanningJob CreateFixedObstacleJob(string id, IReadOnlyList<IMapObstacle> obstacles)
    {
        var job = new CoarsePathPlanningJob
        {
            MapRequest = new PlanningMapRequest
            {
                Bounds = new MapBoundsMm(0.0f, 6000.0f, 0.0f, 4000.0f),
                ResolutionMm = 50.0f,
                AllowExplicitEmptyMap = false,
                ObstacleSources = new IMapObstacleSource[]
                {
                    new ManualObstacleSource("fixture-" + id, 1, enabled: true, obstacles)
                }
            },
            Start = new Pose2D(1.0, 2.0, 0.0),
            Goal = new Pose2D(5.0, 2.0, 0.0),
            Vehicle = new VehicleParameters
            {
                LengthMeters = 0.8,
                WidthMeters = 0.6,
                SafetyMarginMeters = 0.05,
                MaximumCurvaturePerMeter = 1.0 / 1.2
            },
            Configuration = new HybridAStarConfiguration(),
            GoalDirection = GoalDirectionConstraint.Forward
        };
        job.Configuration.SearchTimeout = TimeSpan.FromSeconds(30);
        return job;
    }

    /// <summary>
    /// Any job without both a successful map and a successful coarse path throws. The message
    /// includes the id, the planner status ("no-result" when there is no planning result) and the
    /// termination reason when diagnostics exist.
    /// </summary>
    private static SmoothingFixtureRecord CreateRecord(string id, CoarsePathPlanningJob job, CoarsePathPlanningJobResult result)
    {
        if (job == null || result == null || result.MapResult == null || !result.MapResult.Succeeded || result.MapResult.Map == null
            || result.PlanningResult == null || result.PlanningResult.Status != CoarsePathPlanningStatus.Succeeded)
        {
            var status = result == null || result.PlanningResult == null ? "no-result" : result.PlanningResult.Status.ToString();
            var diagnostics = result != null && result.PlanningResult != null && result.PlanningResult.Diagnostics != null
                ? result.PlanningResult.Diagnostics.TerminationReason
                : string.Empty;
            throw new InvalidOperationException("夹具场景未产生成功的粗路径：" + id + "；状态=" + status + "；原因=" + diagnostics);
        }

        var map = result.MapResult.Map;
        var record = new SmoothingFixtureRecord
        {
            Id = id,
            FixtureVersion = 1,
            Map = CreateMapRecord(map, result.MapResult.SourceResults),
            Vehicle = CreateVehicleRecord(job.Vehicle),
            PlanningConfiguration = CreatePlanningConfigurationRecord(job.Configuration)
        };
        // Infinite body clearances are replaced with the map diagonal before the path is stored.
        var path = SmoothingScenarioFactory.CopyWithFiniteClearance(result.PlanningResult.Path, map);
        for (var index = 0; index < path.Count; ++index)
        {
            record.Path.Add(CreatePathPointRecord(path[index]));
        }

        for (var index = 0; index < result.PlanningResult.Segments.Count; ++index)
        {
            record.Segments.Add(CreateSegmentRecord(result.PlanningResult.Segments[index]));
        }

        return record;
    }

    /// <summary>
    /// Obstacles come from the per-source projection results rather than the grid, so the record
    /// holds shapes, not cells, appended source by source in order.
    /// </summary>
    private static SmoothingFixtureMap CreateMapRecord(PlanningGridMap map, IReadOnlyList<ObstacleProjectionResult> sourceResults)
    {
        var record = new SmoothingFixtureMap
        {
            XMinMm = map.Bounds.XMin,
            XMaxMm = map.Bounds.XMax,
            YMinMm = map.Bounds.YMin,
            YMaxMm = map.Bounds.YMax,
            ResolutionMm = map.ResolutionMm
        };
        for (var sourceIndex = 0; sourceIndex < sourceResults.Count; ++sourceIndex)
        {
            var obstacles = sourceResults[sourceIndex].Obstacles;
            for (var index = 0; index < obstacles.Count; ++index)
            {
                record.Obstacles.Add(CreateObstacleRecord(obstacles[index]));
            }
        }

        return record;
    }

    /// <summary>
    /// Only circles and axis-aligned rectangles can be recorded; any other type throws with its
    /// full type name, and a null obstacle throws with nothing appended to the message.
    /// </summary>
    private static SmoothingFixtureObstacle CreateObstacleRecord(IMapObstacle obstacle)
    {
        var circle = obstacle as CircleObstacle;
        if (circle != null)
        {
            return new SmoothingFixtureObstacle
            {
                Kind = "circle",
                CenterXMm = circle.CenterX,
                CenterYMm = circle.CenterY,
                RadiusMm = circle.RadiusMm
            };
        }

        var rectangle = obstacle as AxisAlignedRectangleObstacle;
        if (rectangle != null)
        {
            return new SmoothingFixtureObstacle
            {
                Kind = "axis-aligned-rectangle",
                XMinMm = rectangle.XMin,
                XMaxMm = rectangle.XMax,
                YMinMm = rectangle.YMin,
                YMaxMm = rectangle.YMax
            };
        }

        throw new InvalidOperationException("夹具仅支持圆形和轴对齐矩形障碍物。" + obstacle?.GetType().FullName);
    }

    /// <summary>
    /// The stored curvature is the value VehicleKinematics reports, not the raw field; if it cannot
    /// produce one, the whole generation fails.
    /// </summary>
    private static SmoothingFixtureVehicle CreateVehicleRecord(VehicleParameters vehicle)
    {
        var curvature = 0.0;
        if (!VehicleKinematics.TryGetMaximumCurvaturePerMeter(vehicle, out curvature))
        {
            throw new InvalidOperationException("夹具车辆缺少有效最大曲率限制。");
        }

        return new SmoothingFixtureVehicle
        {
            LengthMeters = vehicle.LengthMeters,
            WidthMeters = vehicle.WidthMeters,
            SafetyMarginMeters = vehicle.SafetyMarginMeters,
            MaximumCurvaturePerMeter = curvature
        };
    }

    /// <summary>
    /// SearchTimeoutSeconds reflects the 120-second override applied in CreateDocument, not the
    /// timeout the scenario itself chose.
    /// </summary>
    private static SmoothingFixturePlanningConfiguration CreatePlanningConfigurationRecord(HybridAStarConfiguration configuration)
    {
        return new SmoothingFixturePlanningConfiguration
        {
            PrimitiveLengthMeters = configuration.PrimitiveLengthMeters,
            IntegrationStepMeters = configuration.IntegrationStepMeters,
            MaximumCollisionCheckStepMeters = configuration.MaximumCollisionCheckStepMeters,
            HeadingResolutionRadians = configuration.HeadingResolutionRadians,
            CurvatureLevelCount = configuration.CurvatureLevelCount,
            GoalPositionToleranceMeters = configuration.GoalPositionToleranceMeters,
            GoalHeadingToleranceRadians = configuration.GoalHeadingToleranceRadians,
            MaximumExpandedNodes = configuration.MaximumExpandedNodes,
            SearchTimeoutSeconds = configuration.SearchTimeout.TotalSeconds,
            HeuristicWeight = configuration.HeuristicWeight,
            ReverseCostMultiplier = configuration.ReverseCostMultiplier,
            GearSwitchPenaltyMeters = configuration.GearSwitchPenaltyMeters,
            CurvatureMagnitudeWeight = configuration.CurvatureMagnitudeWeight,
            CurvatureChangePenaltyMetersPerLevel = configuration.CurvatureChangePenaltyMetersPerLevel,
            ClearanceCostWeight = configuration.ClearanceCostWeight,
            ClearanceCostDistanceMeters = configuration.ClearanceCostDistanceMeters,
            AllowReverse = configuration.AllowReverse
        };
    }

    /// <summary>
    /// BodyClearance here is already finite, because CreateRecord passes points from
    /// CopyWithFiniteClearance.
    /// </summary>
    private static SmoothingFixturePathPoint CreatePathPointRecord(CoarsePathPoint point)
    {
        return new SmoothingFixturePathPoint
        {
            XMeters = point.X,
            YMeters = point.Y,
            HeadingRadians = point.Heading,
            UnwrappedHeadingRadians = point.UnwrappedHeading,
            ArcLengthMeters = point.ArcLength,
            Direction = point.Direction,
            VehicleCurvaturePerMeter = point.VehicleCurvature,
            BodyClearanceMeters = point.BodyClearance,
            IsGearSwitchPoint = point.IsGearSwitchPoint,
            Source = point.Source
        };
    }

    /// <summary>
    /// Indices are copied unchanged; the stored path keeps the planner's point order and count, so
    /// they still refer to the same points.
    /// </summary>
    private static SmoothingFixtureSegment CreateSegmentRecord(PathSegment segment)
    {
        return new SmoothingFixtureSegment
        {
            SegmentIndex = segment.SegmentIndex,
            Direction = segment.Direction,
            StartIndex = segment.StartIndex,
            EndIndex = segment.EndIndex,
            StartsAtGearSwitch = segment.StartsAtGearSwitch,
            EndsAtGearSwitch = segment.EndsAtGearSwitch
        };
    }

    /// <summary>
    /// Pairs a scenario id with the factory that builds its planning job.
    /// </summary>
    private sealed class FixturePlan
    {
        public FixturePlan(string id, Func<CoarsePathPlanningJob> createJob)
        {
            Id = id;
            CreateJob = createJob;
        }

        public string Id { get; }
        public Func<CoarsePathPlanningJob> CreateJob { get; }
    }
}
