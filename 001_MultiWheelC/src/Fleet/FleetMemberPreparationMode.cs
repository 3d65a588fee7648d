/*
 * Preparation mode of a fleet member; the default zero value is Rolling.
 */
namespace MultiWheelC.Fleet;

public enum FleetMemberPreparationMode
{
    Rolling,
    Spin
}
