/*
 * A stage machine that the caller steps with Advance once per cycle, passing the elapsed seconds
 * and driver status. The caller then reads Stage, RestoreWheels, RecheckingArmStandstill and
 * FaultReason. Stage 1 waits for the wheels to stand still, stage 2 collects disable
 * acknowledgements into an eight-bit mask, and stage 3 holds them disabled. Stage 4 waits for the
 * arms, then restores the wheels and returns to 0. Stage 5 is a latched fault that only a reset
 * request leaves, and it goes to stage 4. Entering any stage clears the shared timer and mask.
 */
using CartActivator;

namespace MedullaAdapter;

// Interlock between the wheel and arm drivers.  The failure paths revoke
// unfinished acknowledgement progress.
internal sealed class WheelArmInterlock
{
    /// <summary>
    /// StillSeconds is how long the wheels must already have been stopped. TimeoutSeconds bounds
    /// each wait, measured from the last stage entry or timer reset.
    /// </summary>
    internal const double StillSeconds = 0.2, TimeoutSeconds = 2.0;
    internal const double RestoreStatusDelaySeconds = 0.06;
    private double _elapsed;
    private int _mask;
    private bool _armStandstillRecheckUsed;
    internal int Stage { get; private set; }
    internal bool RestoreWheels { get; private set; }
    internal bool RecheckingArmStandstill { get; private set; }
    internal string? FaultReason { get; private set; }
    internal void Reset() => Enter(0);

    internal void Advance(bool request, bool reset,
        double wheelsStoppedSeconds, int disabledMask, int enabledMask,
        double seconds, bool armsStoppedAndDisabled, bool armFault,
        bool waitingForResetFeedback, bool canRecheckArmStandstill,
        bool armSpeedAboveStandstill)
    {
        // Reset keeps an idle machine idle only if the arms are stopped and disabled. From any
        // other state, including a fault, it goes to stage 4.
        if (reset)
        {
            if (Stage == 0 & armsStoppedAndDisabled) Reset();
            else Enter(4);
            return;
        }
        if (Stage == 5) return;
        if (armFault) { Fail("SafetyOrArmFault"); return; }
        // Negative steps are clamped, so the timer never runs backward.
        if (seconds < 0) seconds = 0;
        _elapsed += seconds;
        switch (Stage)
        {
            case 0: if (request) Enter(1); break;
            case 1:
                // With wheelsStoppedSeconds at 0.25, the machine moves to stage 2. If the wheels
                // are still moving after more than 2.0 s in total, it faults.
                if (!request) Reset();
                else if (wheelsStoppedSeconds >= StillSeconds) Enter(2);
                else if (_elapsed > TimeoutSeconds) Fail("WheelStopTimeout");
                break;
            case 2:
                // Acknowledgements accumulate across cycles, so 0x0F in one cycle and 0xF0 in the
                // next reach 255, meaning all eight drivers.
                _mask |= disabledMask;
                if (!request) Enter(4);
                else if (_mask == 255) Enter(3);
                else if (_elapsed > TimeoutSeconds) Fail("WheelDisableTimeout");
                break;
            case 3:
                // An enabled driver faults even in the cycle the request drops, because it is
                // checked first.
                if (enabledMask != 0) Fail("UnexpectedWheelEnable");
                else if (!request) Enter(4);
                break;
            default:
                if (RecheckingArmStandstill && !canRecheckArmStandstill)
                {
                    Fail("ArmExitConfirmationLost");
                    break;
                }
                if (request)
                {
                    // A renewed request returns straight to stage 3 only if no restore or recheck
                    // is in progress and all eight drivers report disabled with none enabled.
                    // Otherwise it goes to stage 2 to collect again.
                    if (!RestoreWheels && !RecheckingArmStandstill &&
                        disabledMask == 255 && enabledMask == 0) Enter(3);
                    else Enter(2);
                }
                else if (!RestoreWheels)
                {
                    if (RecheckingArmStandstill)
                    {
                        if (_elapsed > TimeoutSeconds)
                        {
                            Fail("ArmStandstillRecheckTimeout");
                            break;
                        }
                        // During a recheck, disabled bits are added and enabled bits removed. The
                        // recheck ends only when all eight are disabled, the arms are stopped, and
                        // the wheels have been still for 0.2 s. It then falls through to the
                        // normal exit check in the same cycle.
                        if (wheelsStoppedSeconds >= 0) _mask |= disabledMask;
                        _mask &= ~enabledMask;
                        if (_mask == 255 && armsStoppedAndDisabled != false &&
                            wheelsStoppedSeconds >= StillSeconds)
                            RecheckingArmStandstill = false;
                        else break;
                    }
                    if (armsStoppedAndDisabled)
                    {
                        if (wheelsStoppedSeconds < StillSeconds) break;
                        RestoreWheels = true;
                        _elapsed = 0;
                        _mask = 0;
                    }
                    else if (waitingForResetFeedback) _elapsed = 0;
                    else if (_elapsed > TimeoutSeconds) Fail("ArmExitTimeout");
                }
                else if (!armsStoppedAndDisabled)
                {
                    // Confirm that this was a real arm stop instead of a
                    // one-bus-read false positive.  Any confirmation fault
                    // fails closed and leaves the wheels disabled.
                    if (_armStandstillRecheckUsed ||
                        canRecheckArmStandstill == false ||
                        !armSpeedAboveStandstill)
                        Fail("ArmExitConfirmationLost");
                    else
                    {
                        // Enter clears the used flag but RevokeWheelRestore does not, so only one
                        // recheck is allowed per stage entry.
                        _armStandstillRecheckUsed = RecheckingArmStandstill = true;
                        RevokeWheelRestore();
                    }
                }
                else if (wheelsStoppedSeconds < StillSeconds) RevokeWheelRestore();
                else
                {
                    // Enabled bits count only from 0.06 s into the restore. When all eight are
                    // set, the machine returns to idle.
                    if (_elapsed >= RestoreStatusDelaySeconds) _mask |= enabledMask;
                    if (_mask == 255) Reset();
                    else if (_elapsed > TimeoutSeconds) Fail("WheelRestoreTimeout");
                }
                break;
        }
    }

    /// <summary>
    /// Fail relies on this clearing FaultReason first, then sets its own reason.
    /// </summary>
    private void Enter(int stage)
    {
        Stage = stage;
        _armStandstillRecheckUsed = RecheckingArmStandstill = false;
        FaultReason = null;
        RevokeWheelRestore();
    }
    private void RevokeWheelRestore()
    {
        _elapsed = 0;
        _mask = 0;
        RestoreWheels = false;
    }
    private void Fail(string reason)
    {
        Enter(5);
        FaultReason = reason;
    }

    /// <summary>
    /// Bit n is set when code cn matches. For wanted 1, a match is a low byte of 55: codes 55 at c0
    /// and c3 give 1 | 8 = 9. For any other wanted, a code matches if it is non-negative with bit 2
    /// clear, so 0 matches while 4 and -1 do not.
    /// </summary>
    internal static int MaskOf(int wanted, int c0, int c1, int c2, int c3,
        int c4, int c5, int c6, int c7) =>
        (Matches(c0, wanted) ? 1 : 0) | (Matches(c1, wanted) ? 2 : 0) |
        (Matches(c2, wanted) ? 4 : 0) | (Matches(c3, wanted) ? 8 : 0) |
        (Matches(c4, wanted) ? 16 : 0) | (Matches(c5, wanted) ? 32 : 0) |
        (Matches(c6, wanted) ? 64 : 0) | (Matches(c7, wanted) ? 128 : 0);
    private static bool Matches(int code, int wanted) =>
        wanted == 1 ? (code & 0xFF) == 55 : code >= 0 && (code & 4) == 0;
}
