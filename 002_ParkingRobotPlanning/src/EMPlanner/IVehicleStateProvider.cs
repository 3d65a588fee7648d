/*
 * Source of the vehicle motion state, read through Capture.
 */
namespace ParkingRobot.Planning.EMPlanner;

public interface IVehicleStateProvider
{
    VehicleMotionState Capture();
}
