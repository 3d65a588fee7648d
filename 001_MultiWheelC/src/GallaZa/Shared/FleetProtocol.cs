/*
 * Protocol constants: version 1, broadcast id 0, and zero for no plan or no sequence.
 */
namespace GallaZa.Shared;

/// <summary>
/// 车队协议常量。
/// </summary>
public static class FleetProtocol
{
    public const int CurrentVersion = 1;
    public const int BroadcastVehicleId = 0;
    public const long NoActivePlanId = 0L;
    public const long NoAppliedCommandSequence = 0L;
}
