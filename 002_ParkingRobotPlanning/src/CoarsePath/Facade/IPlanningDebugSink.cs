/*
 * Debug sink contract and per-call options. Options start disabled with the no-op sink, and the
 * service publishes to the sink only when Enabled is true.
 */
using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.CoarsePath.Facade;

/// <summary>
/// 本次规划的按需调试接收方。
/// </summary>
public interface IPlanningDebugSink
{
    void Publish(PlanningMapBuildResult mapResult, PlanningResult planningResult);
}

/// <summary>
/// 本次规划调试接待偏好。
/// </summary>
public sealed class PlanningDebugOptions
{
    public PlanningDebugOptions()
    {
        Enabled = false;
        Sink = NullPlanningDebugSink.Instance;
    }

    public bool Enabled { get; set; }

    public IPlanningDebugSink Sink { get; set; }
}
