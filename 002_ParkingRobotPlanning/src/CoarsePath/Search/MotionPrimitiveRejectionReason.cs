/*
 * Reason code for rejecting a motion primitive, with None for no rejection.
 */
namespace ParkingRobot.Planning.CoarsePath.Search;

internal enum MotionPrimitiveRejectionReason
{
    None,
    InvalidInputOrNumericalFailure,
    SweptCollision
}
