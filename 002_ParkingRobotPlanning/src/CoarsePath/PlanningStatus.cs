/*
 * Final outcome of a coarse planning call. The facade maps map-build cancellation and timeout to
 * Cancelled and SearchTimeout, and maps other map failures to InvalidMap.
 */
namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// 粗路径规划的明确终态。
/// </summary>
public enum PlanningStatus
{
    Success,
    Cancelled,
    InvalidRequest,
    InvalidMap,
    MapNotReady,
    InvalidVehicleParameters,
    InvalidCurvatureConfiguration,
    StartOutsideMap,
    StartInCollision,
    GoalOutsideMap,
    GoalInCollision,
    SearchTimeout,
    SearchNodeLimitExceeded,
    NoFeasiblePath,
    BacktrackingFailed,
    FinalValidationFailed,
    InternalError
}
