/*
 * Why a planning operation stopped early; None means neither cancellation nor timeout applied.
 */
namespace ParkingRobot.Planning.Utils;

internal enum PlanningOperationStopReason
{
    None,
    Cancelled,
    TimedOut
}
