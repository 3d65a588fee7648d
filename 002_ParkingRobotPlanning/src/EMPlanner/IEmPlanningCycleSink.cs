/*
 * Observer interface notified with each planning cycle's result.
 */
namespace ParkingRobot.Planning.EMPlanner;

public interface IEmPlanningCycleSink
{
    /// <summary>
    /// 在一个规划周期完成时接收其结果。
    /// </summary>
    void OnCycleCompleted(PlanningCycleResult result);
}
