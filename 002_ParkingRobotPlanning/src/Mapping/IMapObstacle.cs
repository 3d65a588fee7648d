/*
 * Minimal obstacle contract: implementations only report whether they are valid.
 */
namespace ParkingRobot.Planning.Mapping;

public interface IMapObstacle
{
    bool IsValid { get; }
}
