namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// 执行 EM 完整段规划或滚动窗口规划。
/// </summary>
public interface IEmPlanningService
{
    /// <summary>
    /// Cancellation must be passed explicitly; there is no overload without a token.
    /// </summary>
    EmPlanningResult Plan(
        EmPlanningRequest request,
        CancellationToken cancellationToken);
}
