/*
 * Reason a trajectory failed validation, with None for no failure. It covers input and numeric
 * checks, timing and path progress, terminal anchor and zero-state rules, direction and kinematic
 * consistency, limits, and pose or swept collision.
 */
namespace ParkingRobot.Planning.EMPlanner;

public enum EmTrajectoryValidationFailure
{
    None,
    InvalidInput,
    NonFinite,
    TimeNotStrictlyIncreasing,
    PathSDecreased,
    SegmentBoundaryExceeded,
    MissingTerminalAnchor,
    TerminalSpeedNotZero,
    TerminalAccelerationNotZero,
    TerminalYawRateNotZero,
    TerminalPoseMismatch,
    DirectionMismatch,
    DirectionSignMismatch,
    RedundantSpeedMismatch,
    WorldVelocityMismatch,
    YawRateMismatch,
    SpeedLimitExceeded,
    AccelerationLimitExceeded,
    JerkLimitExceeded,
    CurvatureLimitExceeded,
    CurvatureRateLimitExceeded,
    PoseCollision,
    SweptCollision
}
