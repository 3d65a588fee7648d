/*
 * Selects whether consecutive path pieces are joined without stopping or with a stop at each
 * connection.
 */
namespace ParkingRobot.Planning.PathConnection;

public enum PathConnectionMode
{
    Continuous,
    StopAtConnection
}
