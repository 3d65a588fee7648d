/*
 * Dual AGV planning outcome: success, or which stage or check failed.
 */
namespace ParkingRobot.Planning.DualAgvPlanning;

public enum DualAgvPlanningStatus
{
    Success,
    InvalidInput,
    CoarsePathFailed,
    SmoothingFailed,
    TrajectoryFailed,
    BodyGoalMismatch,
    Cancelled,
    Failed
}
