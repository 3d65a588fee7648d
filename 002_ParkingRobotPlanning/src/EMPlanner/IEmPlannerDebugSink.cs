/*
 * Receives EM planner debug messages as plain strings.
 */
namespace ParkingRobot.Planning.EMPlanner;

public interface IEmPlannerDebugSink
{
    void Write(string message);
}
