/*
 * Declares an internal enum of sixteen clamp decisions, numbered explicitly from 1 to 16.
 */
namespace ParkingRobot.IO;

/// <summary>
/// No member has value 0, so a default ClampDecision matches none of these names.
/// </summary>
internal enum ClampDecision
{
    Waiting = 1,
    Accepted = 2,
    FleetRearm = 3,
    ManualControl = 4,
    Priority = 5,
    SpeedLimit = 6,
    ResetPending = 7,
    WaitingForStart = 8,
    HardwareFault = 9,
    Emergency = 10,
    MotionFault = 11,
    FleetDriveMode = 12,
    ResetRecovery = 13,
    Disabled = 14,
    SteeringFeedback = 15,
    ResetHandoff = 16
}
