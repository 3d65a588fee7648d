/*
 * Status of one EM planning call: success, success with fallback, or failures in input, vehicle
 * state, reference path, corridor, lateral or longitudinal feasibility, solver, validation,
 * cancellation, resource limits or deadline.
 */
namespace ParkingRobot.Planning.EMPlanner;

public enum EmPlanningStatus
{
    Success,
    SuccessWithFallback,
    InvalidInput,
    UnsupportedMotionMode,
    StaleVehicleState,
    StateDirectionMismatch,
    InvalidReferencePath,
    ProjectionFailed,
    CorridorInfeasible,
    LateralInfeasible,
    LongitudinalInfeasible,
    LongitudinalOptimizationNotConverged,
    StoppingDistanceInsufficient,
    SolverUnavailable,
    SolverTimedOut,
    Cancelled,
    ValidationFailed,
    Superseded,
    NoProgress,
    TerminalPoseMismatch,
    FullSegmentResourceLimitExceeded,
    Failed,
    CycleDeadlineExpired
}
