/*
 * Names the available smoothing algorithms; local G2 quintic is the only member.
 */
namespace ParkingRobot.Planning.PathSmoothing;

public enum SmoothingMethod
{
    LocalG2Quintic
}
