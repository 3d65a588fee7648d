/*
 * Declares two internal enums that give fixed integer values to ten motor slots and five operator
 * conditions.
 */
namespace MedullaAdapter;

/// <summary>
/// Values 0–7 are the eight drive slots and 8–9 the two arms.
/// </summary>
internal enum MotorSlot
{
    LeftFrontLeft = 0,
    LeftFrontRight = 1,
    RightFrontLeft = 2,
    RightFrontRight = 3,
    LeftRearLeft = 4,
    LeftRearRight = 5,
    RightRearLeft = 6,
    RightRearRight = 7,
    LeftArm = 8,
    RightArm = 9,
}

internal enum OperatorCondition
{
    Normal = 0,
    Fault = 1,
    Hold = 2,
    Starting = 3,
    ArmInterlock = 4,
}
