/*
 * Mutable input for one coarse planning call: map request, start and goal poses, vehicle, search
 * configuration, start curvature and direction constraints. The defaults are zero start curvature,
 * any goal direction and disabled debug options, and the nullable properties are not checked here.
 */
using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.CoarsePath.Facade;

/// <summary>
/// 一次粗路径规划接待。仅保存调用方传入的业务请求与配置，不拥有任何运行线程。
/// </summary>
public sealed class CoarsePathPlanningJob
{
    public CoarsePathPlanningJob()
    {
        StartVehicleCurvature = 0.0;
        GoalDirection = GoalDirectionConstraint.Any;
        DebugOptions = new PlanningDebugOptions();
    }

    public PlanningMapRequest? MapRequest { get; set; }

    public Pose2D? Start { get; set; }

    public Pose2D? Goal { get; set; }

    public VehicleParameters? Vehicle { get; set; }

    public HybridAStarConfiguration? Configuration { get; set; }

    public double StartVehicleCurvature { get; set; }

    public TravelDirection? StartDirection { get; set; }

    public GoalDirectionConstraint GoalDirection { get; set; }

    public PlanningDebugOptions DebugOptions { get; set; }
}
