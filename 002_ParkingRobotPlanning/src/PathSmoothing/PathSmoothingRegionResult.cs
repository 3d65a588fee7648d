/*
 * Reasons a smoothing region kept its original points, from window and candidate failures through
 * collision, clearance, curvature and deviation checks to rollback after global validation.
 */
namespace ParkingRobot.Planning.PathSmoothing;

public enum PathSmoothingRegionFailureReason
{
    None,
    WindowUnavailable,
    CandidateGenerationFailed,
    Collision,
    InsufficientClearance,
    CurvatureExceeded,
    CurvatureOvershoot,
    DeviationExceeded,
    InsufficientImprovement,
    VariationCostRegression,
    GlobalValidationRollback
}

public enum PathSmoothingRegionStatus
{
    Improved,
    RetainedOriginal
}
