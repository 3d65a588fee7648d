/*
 * States of a fleet member agent; a default-initialized value reads Idle.
 */
namespace MultiWheelC.Fleet;

public enum FleetMemberAgentState
{
    Idle,
    Preparing,
    Ready,
    Active,
    Faulted
}
