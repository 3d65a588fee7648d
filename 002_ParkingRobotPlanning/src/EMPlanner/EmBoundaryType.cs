/*
 * Boundary kind, from none to rolling stop, gear switch or goal.
 */
namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// 投影在已平滑几何上的语义边界。
/// </summary>
public enum EmBoundaryType
{
    None,
    RollingSafetyStop,
    GearSwitchApproach,
    GearSwitchDeparture,
    Goal
}
