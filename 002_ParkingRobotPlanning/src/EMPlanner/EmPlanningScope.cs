namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// 选择 EM 执行范围。滚动窗口用于实时 MPC；完整段一次性规划该换向段的全部 CoarsePath 点。
/// </summary>
public enum EmPlanningScope
{
    /// <summary>
    /// RollingHorizon is the first member and so the default scope.
    /// </summary>
    RollingHorizon,
    FullDirectionSegment
}
