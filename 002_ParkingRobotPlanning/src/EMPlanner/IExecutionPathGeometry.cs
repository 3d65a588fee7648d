/*
 * Maps a path position pathS to an interpolated lateral path point.
 */
namespace ParkingRobot.Planning.EMPlanner;

internal interface IExecutionPathGeometry
{
    InterpolatedLateralPathPoint Interpolate(double pathS);
}
