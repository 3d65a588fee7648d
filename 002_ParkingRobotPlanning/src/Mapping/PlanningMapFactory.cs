/*
 * Builds canonical planning maps from requests under a single lock, using two cache levels. A key
 * made from the bounds, resolution, empty-map flag and the sources sorted by id with version and
 * required flag returns a stored result directly. Otherwise the environment builder runs, the
 * adapter turns its map into a planning map, and a SHA-256 hash of the occupancy bytes looks for
 * an existing map to share its distance field and index. The chosen map then gets a fresh snapshot
 * id, readiness, a fingerprint and the hash, and is stored under the request key. The budget is
 * polled between steps; Stopped results are kept apart from Failure results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

/// <summary>Request consumed by the central canonical map factory.</summary>
public sealed class PlanningMapRequest
{
    /// <summary>
    /// Left null here; Create returns a Failure result when it is still null.
    /// </summary>
    public MapBoundsMm Bounds { get; set; } = null!;
    public float ResolutionMm { get; set; }
    public IReadOnlyList<IMapObstacleSource> ObstacleSources { get; set; } = Array.Empty<IMapObstacleSource>();

    /// <summary>
    /// Explicitly permits an empty map only when no source supplied obstacle geometry.
    /// It must not be used to hide partial source failures.
    /// </summary>
    public bool AllowExplicitEmptyMap { get; set; }
}

public sealed class PlanningMapFactory
{
    /// <summary>
    /// _createGate serialises the whole Create body, so the builder and the cache see one caller at
    /// a time. _nextSnapshotId starts at 0, so the first id issued is 1.
    /// </summary>
    private readonly EnvironmentMapBuilder _builder = new();
    private readonly PlanningMapCache _cache = new();
    private readonly object _createGate = new();
    private long _nextSnapshotId;

    public PlanningMapBuildResult Create(PlanningMapRequest request)
    {
        return Create(request, PlanningOperationBudget.Unlimited(CancellationToken.None));
    }

    internal PlanningMapBuildResult Create(PlanningMapRequest request, PlanningOperationBudget budget)
    {
        if (budget == null) throw new ArgumentNullException(nameof(budget));
        var stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
        {
            return PlanningMapBuildResult.Stopped(stopReason);
        }

        // The lock is released in finally only if it was acquired, so a caller that stopped while
        // waiting never exits a lock it does not hold.
        bool lockTaken = false;
        try
        {
            // Waits in 16 ms slices and checks the budget between attempts, so a caller blocked
            // behind another build can still stop.
            while (!Monitor.TryEnter(_createGate, 16))
            {
                stopReason = budget.GetStopReason();
                if (stopReason != PlanningOperationStopReason.None)
                    return PlanningMapBuildResult.Stopped(stopReason);
            }

            lockTaken = true;
            stopReason = budget.GetStopReason();
            if (stopReason != PlanningOperationStopReason.None)
                return PlanningMapBuildResult.Stopped(stopReason);

            if (request == null || request.Bounds == null)
                return PlanningMapBuildResult.Failure("Planning map request and bounds are required.");
            if (request.ObstacleSources == null)
                return PlanningMapBuildResult.Failure("Obstacle source collection is required.");

            string inputKey = BuildRequestKey(request);
            stopReason = budget.GetStopReason();
            if (stopReason != PlanningOperationStopReason.None)
                return PlanningMapBuildResult.Stopped(stopReason);
            // A request-key hit skips building entirely. A stop that happens at this point still
            // returns the cached source results alongside the stop reason.
            if (_cache.TryGetInput(inputKey, out var cachedMap, out var cachedResults))
            {
                stopReason = budget.GetStopReason();
                return stopReason == PlanningOperationStopReason.None
                    ? PlanningMapBuildResult.Success(cachedMap!, cachedResults!, PlanningMapCacheHit.Input)
                    : PlanningMapBuildResult.Stopped(stopReason, cachedResults);
            }

            var build = _builder.Build(new MapBuildRequest
            {
                Bounds = request.Bounds,
                ResolutionMm = request.ResolutionMm,
                ObstacleSources = request.ObstacleSources
            }, budget);

            // The builder's stop reason chooses between Stopped and Failure, and either one keeps
            // the per-source results.
            if (!build.Succeeded)
                return build.StopReason == PlanningOperationStopReason.None
                    ? PlanningMapBuildResult.Failure(build.FailureReason, build.SourceResults)
                    : PlanningMapBuildResult.Stopped(build.StopReason, build.SourceResults);
            stopReason = budget.GetStopReason();
            if (stopReason != PlanningOperationStopReason.None)
                return PlanningMapBuildResult.Stopped(stopReason, build.SourceResults);

            // Unlike the request key, the fingerprint also covers each source's projected
            // obstacles and status.
            string inputFingerprint = Sha256(BuildInputDescriptor(request, build.SourceResults));
            // The map counts as ready only if at least one source reached Applied status, or the
            // caller set AllowExplicitEmptyMap.
            bool hasObstacleState = build.SourceResults.Count(x => x.Status == ObstacleSourceStatus.Applied) > 0 || request.AllowExplicitEmptyMap;
            string blockReason = hasObstacleState ? string.Empty : "No source supplied obstacle geometry; set AllowExplicitEmptyMap only when an intentionally empty map is safe.";

            if (!PlanningMapAdapter.TryCreate(build.Map, budget, out var basePlanningMap, out stopReason))
                return PlanningMapBuildResult.Stopped(stopReason, build.SourceResults);
            if (!TryComputeOccupancyHash(basePlanningMap!, budget, out string occupancyHash, out stopReason))
                return PlanningMapBuildResult.Stopped(stopReason, build.SourceResults);

            PlanningGridMap metadataMap;
            PlanningMapCacheHit cacheHit;
            // Equal occupancy shares the stored map's arrays and index; only the metadata is built
            // fresh.
            if (_cache.TryGetOccupancy(occupancyHash, basePlanningMap!, out var sharedMap))
            {
                // Identical occupancy reuses the expensive distance field, but metadata remains per input.
                metadataMap = sharedMap!.WithMetadata(NextSnapshotId(), hasObstacleState, blockReason, inputFingerprint, occupancyHash);
                cacheHit = PlanningMapCacheHit.Occupancy;
            }
            else
            {
                metadataMap = basePlanningMap!.WithMetadata(NextSnapshotId(), hasObstacleState, blockReason, inputFingerprint, occupancyHash);
                stopReason = budget.GetStopReason();
                if (stopReason != PlanningOperationStopReason.None)
                    return PlanningMapBuildResult.Stopped(stopReason, build.SourceResults);

                // Stored under the occupancy hash with this request's metadata; later occupancy
                // hits replace that metadata through WithMetadata.
                _cache.AddOccupancy(occupancyHash, metadataMap);
                cacheHit = PlanningMapCacheHit.None;
            }

            stopReason = budget.GetStopReason();
            if (stopReason != PlanningOperationStopReason.None)
                return PlanningMapBuildResult.Stopped(stopReason, build.SourceResults);

            _cache.AddInput(inputKey, metadataMap, build.SourceResults);
            return PlanningMapBuildResult.Success(metadataMap, build.SourceResults, cacheHit);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(_createGate);
        }
    }

    /// <summary>
    /// Ids strictly increase with each map stored through either branch.
    /// </summary>
    private long NextSnapshotId() => Interlocked.Increment(ref _nextSnapshotId);

    /// <summary>
    /// Request-key fields, then for the i-th sorted source its projection from results[i] when that
    /// index exists.
    /// </summary>
    private static string BuildInputDescriptor(PlanningMapRequest request, IReadOnlyList<ObstacleProjectionResult> results)
    {
        var sb = new StringBuilder();
        AppendFloat(sb, request.Bounds.XMin);
        AppendFloat(sb, request.Bounds.XMax);
        AppendFloat(sb, request.Bounds.YMin);
        AppendFloat(sb, request.Bounds.YMax);
        AppendFloat(sb, request.ResolutionMm);
        sb.Append(request.AllowExplicitEmptyMap ? '1' : '0');
        // Ordinal sort by SourceId makes the text independent of list order; null sources sort as
        // an empty id and are written as "<null>" with version -1.
        var sources = request.ObstacleSources.OrderBy(s => s == null ? string.Empty : s.SourceId, StringComparer.Ordinal).ToArray();
        for (int i = 0; i < sources.Length; i++)
        {
            var source = sources[i];
            sb.Append('|').Append(source == null ? "<null>" : source.SourceId).Append('|').Append(source == null ? -1L : source.SourceVersion).Append('|').Append(source is { IsRequired: true } ? '1' : '0');
            if (i < results.Count) AppendProjection(sb, results[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Same fields and ordering as the descriptor but without projections, so it can be computed
    /// before anything is built.
    /// </summary>
    private static string BuildRequestKey(PlanningMapRequest request)
    {
        var sb = new StringBuilder();
        AppendFloat(sb, request.Bounds.XMin);
        AppendFloat(sb, request.Bounds.XMax);
        AppendFloat(sb, request.Bounds.YMin);
        AppendFloat(sb, request.Bounds.YMax);
        AppendFloat(sb, request.ResolutionMm);
        sb.Append(request.AllowExplicitEmptyMap ? '1' : '0');
        foreach (var source in request.ObstacleSources.OrderBy(s => s == null ? string.Empty : s.SourceId, StringComparer.Ordinal))
            sb.Append('|')
              .Append(source == null ? "<null>" : source.SourceId)
              .Append('|')
              .Append(source == null ? -1L : source.SourceVersion)
              .Append('|')
              .Append(source is { IsRequired: true } ? '1' : '0');
        return sb.ToString();
    }

    /// <summary>
    /// Writes the status as an integer, then each circle, oriented rectangle or axis-aligned
    /// rectangle with a one-letter tag; other obstacle types add nothing after the status.
    /// </summary>
    private static void AppendProjection(StringBuilder builder, ObstacleProjectionResult result)
    {
        builder.Append('|').Append((int)result.Status);
        for (int i = 0; i < result.Obstacles.Count; i++)
        {
            switch (result.Obstacles[i])
            {
                case CircleObstacle circle:
                    builder.Append("|C"); AppendFloat(builder, circle.CenterX); AppendFloat(builder, circle.CenterY); AppendFloat(builder, circle.RadiusMm); break;
                case OrientedRectangleObstacle rect:
                    builder.Append("|O"); AppendDouble(builder, rect.CenterX); AppendDouble(builder, rect.CenterY); AppendDouble(builder, rect.LengthMm); AppendDouble(builder, rect.WidthMm); AppendDouble(builder, rect.HeadingRadians); break;
                case AxisAlignedRectangleObstacle rect:
                    builder.Append("|R"); AppendFloat(builder, rect.XMin); AppendFloat(builder, rect.XMax); AppendFloat(builder, rect.YMin); AppendFloat(builder, rect.YMax); break;
            }
        }
    }

    /// <summary>
    /// Writes raw bits as 16 hex digits, so values such as 0.0 and -0.0 stay distinct.
    /// </summary>
    private static void AppendDouble(StringBuilder builder, double value)
        => builder.Append('|').Append(BitConverter.DoubleToInt64Bits(value).ToString("X16"));

    /// <summary>
    /// Fixed-width 8-digit hex of the float bits with no separator; for example 1.0f is written as
    /// 3F800000.
    /// </summary>
    private static void AppendFloat(StringBuilder builder, float value)
        => builder.Append(BitConverter.ToInt32(BitConverter.GetBytes(value), 0).ToString("X8"));

    /// <summary>
    /// Hashes the occupancy bytes in 4096-byte blocks, checking the budget between blocks. Example:
    /// 10000 bytes → two full blocks and a final 1808. A length of exactly 4096 or less goes
    /// entirely to TransformFinalBlock.
    /// </summary>
    private static bool TryComputeOccupancyHash(
        PlanningGridMap map,
        PlanningOperationBudget budget,
        out string occupancyHash,
        out PlanningOperationStopReason stopReason)
    {
        byte[] occupied = map.CopyOccupied();
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
        {
            occupancyHash = string.Empty;
            return false;
        }
        using var sha = SHA256.Create();
        const int chunkSize = 4096;
        int offset = 0;
        while (occupied.Length - offset > chunkSize)
        {
            stopReason = budget.GetStopReason();
            if (stopReason != PlanningOperationStopReason.None)
            {
                occupancyHash = string.Empty;
                return false;
            }
            // The output buffer is the input array at the same offset, so the copy that
            // TransformBlock makes leaves the bytes unchanged.
            sha.TransformBlock(occupied, offset, chunkSize, occupied, offset);
            offset += chunkSize;
        }
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
        {
            occupancyHash = string.Empty;
            return false;
        }
        sha.TransformFinalBlock(occupied, offset, occupied.Length - offset);
        byte[] finalHash = sha.Hash!;
        // Uppercase hex with the dashes removed: 64 characters for a SHA-256 digest.
        occupancyHash = BitConverter.ToString(finalHash).Replace("-", string.Empty);
        stopReason = PlanningOperationStopReason.None;
        return true;
    }

    /// <summary>
    /// Uses the same hex format as the occupancy hash, applied to the UTF-8 bytes of the
    /// descriptor.
    /// </summary>
    private static string Sha256(string text)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
    }
}
