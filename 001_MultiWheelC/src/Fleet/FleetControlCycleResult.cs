/*
 * Outcome of one fleet control cycle; the default zero value is Inactive.
 */
namespace MultiWheelC.Fleet;

public enum FleetControlCycleResult
{
    Inactive,
    CommandGenerated,
    Completed,
    Faulted
}
