/*
 * Tags each smoothed point by origin; LocalG2Transition is explicitly 4, so no member has the
 * value 3.
 */
namespace ParkingRobot.Planning.PathSmoothing;

public enum SmoothedPathPointSource
{
    Anchor,
    Interpolated,
    GearSwitch,
    LocalG2Transition = 4
}
