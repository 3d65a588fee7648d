/*
 * Shared member state values; a default-initialized value reads Idle.
 */
namespace GallaZa.Shared;

public enum FleetMemberState
{
    Idle,
    Preparing,
    Ready,
    Active,
    Faulted
}
