/*
 * What a trajectory ends at: a rolling safety stop, a gear switch, or the goal.
 */
namespace ParkingRobot.Planning.EMPlanner;

public enum EmTerminalType
{
    RollingSafetyStop,
    GearSwitch,
    Goal
}
