/*
 * Preparation coordinator states; a default-initialized value is Idle, the zero member.
 */
namespace MultiWheelC.Fleet;

public enum FleetPreparationCoordinatorState
{
    Idle,
    WaitingForMembers,
    ReadyToActivate,
    ActivationAuthorized,
    Faulted
}
