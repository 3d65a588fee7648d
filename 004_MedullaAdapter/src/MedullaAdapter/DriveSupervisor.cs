/*
 * Turns raw drive status and motion readings into fault, enable and freshness checks, and matches
 * a commanded drive word against later status to confirm it. All stamps are Stopwatch ticks
 * compared with a now the caller passes in.
 */
using System.Diagnostics;

namespace MedullaAdapter;

internal readonly record struct DriveFeedback(
    long StatusAt,
    short State,
    short Error,
    long MotionAt,
    float Speed,
    long LastMovingAt)
{
    private const double StatusTimeoutSeconds = 0.5;
    internal const double WheelMotionTimeoutSeconds = 0.3;
    internal const double ArmMotionTimeoutSeconds = 0.5;

    internal bool HasFault => Error != 0 || (State & 0x08) != 0;
    internal bool Enabled => (State & 0x6F) == 0x27;

    internal bool Disabled
    {
        get
        {
            int controlState = State & 0x6F;
            if (controlState is 0x21 or 0x23)
                return true;

            return (State & 0x4F) == 0x40;
        }
    }

    internal bool HasFreshStatus(long now) => Recent(StatusAt, now, StatusTimeoutSeconds);
    internal bool HasFreshWheelMotion(long now)
        => HasFreshMotion(now, WheelMotionTimeoutSeconds);
    internal bool HasFreshArmMotion(long now) => HasFreshMotion(now, ArmMotionTimeoutSeconds);

    private bool HasFreshMotion(long now, double timeoutSeconds)
        => Recent(MotionAt, now, timeoutSeconds) && float.IsFinite(Speed);

    /// <summary>
    /// A stamp of 0 or below counts as never received, and a stamp later than now is rejected.
    /// Otherwise it is fresh while the elapsed time is within the timeout, so wheel motion stamped
    /// 0.25 s ago passes and 0.35 s fails.
    /// </summary>
    private static bool Recent(long at, long now, double timeoutSeconds)
        => at > 0 && at <= now && Stopwatch.GetElapsedTime(at, now).TotalSeconds <= timeoutSeconds;
}

internal readonly record struct DriveCommand(byte Word, long WordSince, long ZeroSince)
{
    /// <summary>
    /// Only a status stamped strictly after the word was sent confirms it, so a status from the
    /// same tick does not count.
    /// </summary>
    internal bool Confirms(byte word, long statusAt) => Word == word && statusAt > WordSince;
}

internal readonly record struct ArmOutput(byte Word, float Rpm);

internal enum DriverResetPhase
{
    None,
    WaitingForDrives,
    WaitingForStandby,
}
