/*
 * Immutable result of one coarse planning call. It pairs the map build outcome with the planning
 * outcome, and copies debug strings into a fresh read-only list so later edits to the caller's
 * list are not seen.
 */
using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.CoarsePath.Facade;

/// <summary>
/// 一次粗路径规划接待的静止结果，调试诊断只返回本次调用拥有的副本。
/// </summary>
public sealed class CoarsePathPlanningJobResult
{
    public CoarsePathPlanningJobResult(
        PlanningMapBuildResult mapResult,
        PlanningResult planningResult,
        IReadOnlyList<string>? debugDiagnostics = null)
    {
        MapResult = mapResult ?? throw new ArgumentNullException(nameof(mapResult));
        PlanningResult = planningResult ??
             throw new ArgumentNullException(nameof(planningResult));
        DebugDiagnostics = CopyDiagnostics(debugDiagnostics);
    }

    public PlanningMapBuildResult MapResult { get; }

    public PlanningResult PlanningResult { get; }

    public IReadOnlyList<string> DebugDiagnostics { get; }

    private static IReadOnlyList<string> CopyDiagnostics(IReadOnlyList<string>? source)
    {
        // Null or empty input yields an empty read-only list, so DebugDiagnostics is never null.
        if (source is null || source.Count == 0)
        {
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new List<string>());
        }

        List<string> copy = new(source.Count);
        for (int index = 0; index < source.Count; index++)
        {
            // Null entries become empty strings, so consumers can read every item without null
            // checks.
            copy.Add(source[index] ?? string.Empty);
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<string>(copy);
    }
}
