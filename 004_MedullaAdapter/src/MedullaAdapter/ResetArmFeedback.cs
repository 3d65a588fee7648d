/*
 * Codes for arm reset feedback states, numbered zero to three.
 */
namespace MedullaAdapter;

internal enum ResetArmFeedback
{
    Missing = 0,
    Unsafe = 1,
    DriverFault = 2,
    StoppedAndDisabled = 3,
}
