/*
 * Gear switch phases, from following the path through stopping, requesting and confirming the
 * direction change, to completion.
 */
namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// 换向状态机。
/// </summary>
public enum GearSwitchState
{
    Following,
    ApproachingGearSwitch,
    HoldingZero,
    RequestingDirectionChange,
    AwaitingDirectionConfirmation,
    Completed
}
