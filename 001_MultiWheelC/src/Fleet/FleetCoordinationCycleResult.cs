/*
 * Outcome of one fleet coordination cycle; the default zero value is Inactive.
 */
namespace MultiWheelC.Fleet;

public enum FleetCoordinationCycleResult
{
    Inactive,
    WaitingForState,
    CommandGenerated,
    Completed,
    Faulted
}
