using System;
using System.Collections.Generic;
using System.Linq;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

/// <summary>
/// Result of building a shared planning map from provider snapshots.
/// </summary>
public sealed class PlanningMapBuildResult
{
    private PlanningMapBuildResult(
        PlanningMapBuildStatus status,
        string failureReason,
        IReadOnlyList<ObstacleProjectionResult> sourceResults,
        PlanningMapCacheHit cacheHit,
        PlanningGridMap map)
    {
        Status = status;
        // Null inputs are replaced, so consumers can read FailureReason and SourceResults without
        // null checks.
        FailureReason = failureReason ?? string.Empty;
        SourceResults = sourceResults ?? Array.Empty<ObstacleProjectionResult>();
        CacheHit = cacheHit;
        Map = map;
    }

    /// <summary>
    /// Explicit cancellation/timeout status.
    /// </summary>
    public PlanningMapBuildStatus Status { get; }

    /// <summary>
    /// True when the map was built or served from cache.
    /// </summary>
    public bool Succeeded => Status == PlanningMapBuildStatus.Success;

    /// <summary>
    /// Failure reason when Succeeded is false.
    /// </summary>
    public string FailureReason { get; }

    /// <summary>
    /// Source construction results in request order.
    /// </summary>
    public IReadOnlyList<ObstacleProjectionResult> SourceResults { get; }

    /// <summary>
    /// Cache state for this construction result.
    /// </summary>
    public PlanningMapCacheHit CacheHit { get; }

    /// <summary>
    /// Successfully built shared map. Null on failure.
    /// </summary>
    public PlanningGridMap Map { get; }

    internal static PlanningMapBuildResult Success(
        PlanningGridMap map,
        IReadOnlyList<ObstacleProjectionResult> sourceResults,
        PlanningMapCacheHit cacheHit)
    {
        // Only Success carries a cache hit and a map. Failure and Stopped always report
        // PlanningMapCacheHit.None and a null map.
        return new PlanningMapBuildResult(PlanningMapBuildStatus.Success, null, sourceResults, cacheHit, map);
    }

    internal static PlanningMapBuildResult Failure(
        string reason,
        IReadOnlyList<ObstacleProjectionResult> sourceResults = null)
    {
        return new PlanningMapBuildResult(
            PlanningMapBuildStatus.Failed,
            reason,
            sourceResults,
            PlanningMapCacheHit.None,
            null);
    }

    internal static PlanningMapBuildResult Stopped(
        PlanningOperationStopReason stopReason,
        IReadOnlyList<ObstacleProjectionResult> sourceResults = null)
    {
        // Only Cancelled and TimedOut map to statuses. None or any other reason throws, so a run
        // that did not stop must not be routed here.
        if (stopReason == PlanningOperationStopReason.Cancelled)
        {
            return new PlanningMapBuildResult(
                PlanningMapBuildStatus.Cancelled,
                "地图创建已取消。",
                sourceResults,
                PlanningMapCacheHit.None,
                null);
        }
        if (stopReason == PlanningOperationStopReason.TimedOut)
        {
            return new PlanningMapBuildResult(
                PlanningMapBuildStatus.TimedOut,
                "地图创建已超时。",
                sourceResults,
                PlanningMapCacheHit.None,
                null);
        }

        throw new ArgumentOutOfRangeException(nameof(stopReason));
    }
}
