/*
 * Motion model kinds: forward and reverse driving, crab translation, in-place rotation.
 */
namespace ParkingRobot.Planning.EMPlanner;

public enum EmMotionModel
{
    NonholonomicForwardReverse,
    CrabTranslation,
    InPlaceRotation
}
