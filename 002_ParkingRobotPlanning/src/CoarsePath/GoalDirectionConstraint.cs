/*
 * Goal arrival direction constraint, passed to goal tolerance checking.
 */
namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// 约束抵达目标时允许的车辆行驶方向。
/// </summary>
public enum GoalDirectionConstraint
{
    Any,
    Forward,
    Reverse
}
