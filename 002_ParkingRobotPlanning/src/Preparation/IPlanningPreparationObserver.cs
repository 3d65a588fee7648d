/*
 * Callback contract for watching planning preparation, with one method receiving the result of
 * each stage: map build, coarse path planning and smoothing.
 */
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;

namespace ParkingRobot.Planning.Preparation;

public interface IPlanningPreparationObserver
{
    void OnMapBuilt(PlanningMapBuildResult result);

    void OnCoarseCompleted(CoarsePathPlanningJobResult result);

    void OnSmoothingCompleted(PathSmoothingResult result);
}
