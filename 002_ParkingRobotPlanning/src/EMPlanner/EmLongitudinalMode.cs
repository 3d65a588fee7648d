/*
 * Longitudinal behaviour: keep rolling, approach a stop boundary, or stop exactly on it.
 */
namespace ParkingRobot.Planning.EMPlanner;

public enum EmLongitudinalMode
{
    RollingContinuation,
    ApproachStopBoundary,
    ExactStopAtBoundary
}
