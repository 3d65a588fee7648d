/*
 * Runs one coarse planning job synchronously. It derives an operation budget from the job
 * configuration, builds the planning map, and only when that succeeds assembles a request for the
 * Hybrid A* planner. Map building and search receive the same budget object, so both spend one
 * timeout and one cancellation token. Every outcome, including a map failure converted to a
 * planning failure, passes through PublishDebug before it is wrapped in a job result.
 */
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Facade;

/// <summary>
/// 粗路径单栈同步接待服务。结果所有权属于本次调用返回值和可选调试捕获。
/// </summary>
public sealed class CoarsePathPlanningService
{
    private readonly PlanningMapFactory _mapFactory;
    private readonly HybridAStarPlanner _planner;

    public CoarsePathPlanningService()
        : this(new PlanningMapFactory(), new HybridAStarPlanner())
    {
    }

    internal CoarsePathPlanningService(
        PlanningMapFactory mapFactory,
        HybridAStarPlanner planner)
    {
        _mapFactory = mapFactory ?? throw new ArgumentNullException(nameof(mapFactory));
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
    }

    public CoarsePathPlanningJobResult Plan(
        CoarsePathPlanningJob? job,
        CancellationToken cancellationToken = default)
    {
        return Plan(job, cancellationToken, null);
    }

    internal CoarsePathPlanningJobResult Plan(
        CoarsePathPlanningJob? job,
        CancellationToken cancellationToken,
        Action<PlanningMapBuildResult>? mapObserver)
    {
        // Built before the map because the factory already consumes it, so the map build draws on
        // the same budget as the later search.
        PlanningOperationBudget budget = CreateBudget(job, cancellationToken);
        PlanningMapBuildResult mapResult = _mapFactory.Create(job?.MapRequest, budget);
        try
        {
            mapObserver?.Invoke(mapResult);
        }
        catch (Exception)
        {
            // 观察钩子永不改变规划结果，规划始终使用原始 mapResult。
        }

        // The null-forgiving reads of job and its poses below happen only after this check has
        // passed.
        if (!mapResult.Succeeded || mapResult.Map is null)
        {
            PlanningResult mapFailure = PlanningResult.Failure(
                MapFailureStatus(mapResult),
                new PlanningDiagnostics(
                    0,
                    0,
                    0,
                    0,
                    0,
                    0.0,
                    0.0,
                    budget.Elapsed,
                    BuildMapFailureReason(mapResult),
                    TimeSpan.Zero));
            return PublishDebug(job, mapResult, mapFailure);
        }

        PlanningRequest request = new()
        {
            Map = mapResult.Map,
            Start = job!.Start!,
            Goal = job.Goal!,
            Vehicle = job.Vehicle!,
            Configuration = job.Configuration!,
            StartVehicleCurvature = job.StartVehicleCurvature,
            StartDirection = job.StartDirection,
            GoalDirection = job.GoalDirection,
        };
        PlanningResult planningResult = _planner.Plan(request, budget);
        return PublishDebug(job, mapResult, planningResult);
    }

    private static PlanningOperationBudget CreateBudget(
        CoarsePathPlanningJob? job,
        CancellationToken cancellationToken)
    {
        HybridAStarConfiguration? configuration = job?.Configuration;
        // Example: a SearchTimeout of 2 s gives a budget with a 2 s limit. TimeSpan.Zero is not
        // negative, so it gives a timed budget with a zero limit rather than an unlimited one.
        if (configuration is null || configuration.SearchTimeout < TimeSpan.Zero)
        {
            // 缺少配置或超时为负时使用不限时预算，仅受取消控制。
            return PlanningOperationBudget.Unlimited(cancellationToken);
        }

        return new PlanningOperationBudget(cancellationToken, configuration.SearchTimeout);
    }

    /// <summary>
    /// Only Cancelled and TimedOut builds get distinct statuses. Every other failure, including a
    /// success flag paired with a null map, reports InvalidMap.
    /// </summary>
    private static PlanningStatus MapFailureStatus(PlanningMapBuildResult mapResult)
    {
        if (mapResult.Status == PlanningMapBuildStatus.Cancelled)
        {
            return PlanningStatus.Cancelled;
        }

        if (mapResult.Status == PlanningMapBuildStatus.TimedOut)
        {
            return PlanningStatus.SearchTimeout;
        }

        return PlanningStatus.InvalidMap;
    }

    private static CoarsePathPlanningJobResult PublishDebug(
        CoarsePathPlanningJob? job,
        PlanningMapBuildResult mapResult,
        PlanningResult planningResult)
    {
        List<string>? diagnostics = null;
        PlanningDebugOptions? options = job?.DebugOptions;
        // With options null or disabled, no sink is called and diagnostics stays null, which the
        // result turns into an empty list.
        if (options is not null && options.Enabled)
        {
            IPlanningDebugSink sink = options.Sink ?? NullPlanningDebugSink.Instance;
            try
            {
                sink.Publish(mapResult, planningResult);
            }
            catch (Exception exception)
            {
                diagnostics = new List<string>
                {
                    "调试旁路发布失败：" + exception.GetType().Name + "。" + exception.Message,
                };
            }
        }

        return new CoarsePathPlanningJobResult(mapResult, planningResult, diagnostics);
    }

    /// <summary>
    /// Reason text follows the same order as MapFailureStatus: cancellation, then timeout, then the
    /// factory's own reason when it is non-empty.
    /// </summary>
    private static string BuildMapFailureReason(PlanningMapBuildResult mapResult)
    {
        if (mapResult.Status == PlanningMapBuildStatus.Cancelled)
        {
            return "规划地图创建已取消，未启动 Hybrid A* 搜索。";
        }

        if (mapResult.Status == PlanningMapBuildStatus.TimedOut)
        {
            return "规划地图创建已超时，未启动 Hybrid A* 搜索。";
        }

        string? reason = mapResult.FailureReason;
        if (!string.IsNullOrEmpty(reason))
        {
            return "规划地图创建失败，未启动 Hybrid A* 搜索：" + reason;
        }

        return "规划地图创建失败，未启动 Hybrid A* 搜索。";
    }
}

/// <summary>
/// No-op sink used as the default and as the fallback when options carry a null Sink; the private
/// constructor leaves Instance as the only object.
/// </summary>
internal sealed class NullPlanningDebugSink : IPlanningDebugSink
{
    internal static readonly NullPlanningDebugSink Instance = new();

    private NullPlanningDebugSink()
    {
    }

    public void Publish(PlanningMapBuildResult mapResult, PlanningResult planningResult)
    {
    }
}
