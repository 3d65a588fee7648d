/*
 * Outcome of longitudinal preparation: success, solver timeout, cancellation, or infeasible.
 */
namespace ParkingRobot.Planning.EMPlanner;

internal enum LongitudinalPreparationStatus
{
    Success,
    SolverTimedOut,
    Cancelled,
    Infeasible
}
