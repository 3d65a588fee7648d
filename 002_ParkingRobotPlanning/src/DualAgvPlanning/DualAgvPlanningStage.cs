/*
 * Stage identifier for dual AGV planning: CoarsePath or Smoothing.
 */
namespace ParkingRobot.Planning.DualAgvPlanning;

public enum DualAgvPlanningStage
{
    CoarsePath,
    Smoothing
}
