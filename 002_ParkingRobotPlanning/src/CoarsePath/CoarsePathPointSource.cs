/*
 * Origin tag of a coarse path point, enforced by the path validator.
 */
namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// 标记粗路径点由起点、运动原语真实终点还是目标容差截断产生。
/// </summary>
public enum CoarsePathPointSource
{
    Start,
    MotionPrimitive,
    GoalTruncation
}
