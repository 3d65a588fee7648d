/*
 * Outcome codes for a whole path-smoothing run, from invalid input through partial improvement to
 * unchanged.
 */
namespace ParkingRobot.Planning.PathSmoothing;

public enum PathSmoothingStatus
{
    InvalidInput,
    Infeasible,
    Failed,
    Cancelled,
    Complete,
    PartialImprovement,
    NotNeeded,
    Unchanged
}
