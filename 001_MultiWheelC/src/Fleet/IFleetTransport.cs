/*
 * Sends fleet commands and reports, and polls for incoming ones through the Try methods.
 */
using GallaZa.Shared;

namespace MultiWheelC.Fleet;

public interface IFleetTransport
{
    void SendCommand(FleetCommand command);

    void SendReport(FleetMemberReport report);

    bool TryReceiveCommand(out FleetCommand command);

    bool TryReceiveReport(out FleetMemberReport report);
}
