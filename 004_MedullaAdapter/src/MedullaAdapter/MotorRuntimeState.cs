/*
 * Holds the latest decoded status and motion feedback for one motor, with the Stopwatch timestamp
 * of each, where zero means nothing received. Freshness checks compare those timestamps with the
 * caller's clock, and InvalidateFeedback makes them stale without clearing the last values.
 */
namespace MedullaAdapter;

sealed class MotorRuntimeState
{
    public ushort StatusWord { get; private set; }
    public ushort ErrorCode { get; private set; }
    public double Rpm { get; private set; }
    public long StatusReceivedAt { get; private set; }
    public long MotionReceivedAt { get; private set; }
    public long LastShutdownZeroSentAt { get; set; }
    /// <summary>
    /// A nonzero error code counts as a fault and blocks IsEnabled even when the status word reads
    /// enabled.
    /// </summary>
    public bool HasFault => MotorProtocol.HasFaultBit(StatusWord) || ErrorCode != 0;
    public bool IsEnabled => MotorProtocol.IsOperationEnabled(StatusWord) && ErrorCode == 0;

    public void ApplyStatus(MotorProtocol.StatusFeedback feedback, long receivedAt)
    {
        StatusWord = feedback.StatusWord;
        ErrorCode = feedback.ErrorCode;
        StatusReceivedAt = receivedAt;
    }

    public void ApplyMotion(MotorProtocol.MotionFeedback feedback, long receivedAt)
    {
        Rpm = MotorProtocol.VelocityRawToRpm(feedback.VelocityRaw);
        MotionReceivedAt = receivedAt;
    }

    public void InvalidateFeedback()
    {
        StatusReceivedAt = 0;
        MotionReceivedAt = 0;
        LastShutdownZeroSentAt = 0;
    }

    public bool IsStatusFresh(long now, int timeoutMilliseconds)
        => IsFresh(StatusReceivedAt, now, timeoutMilliseconds);

    public bool IsMotionFresh(long now, int timeoutMilliseconds)
        => IsFresh(MotionReceivedAt, now, timeoutMilliseconds);

    public bool IsFeedbackFresh(long now, int timeoutMilliseconds)
        => IsStatusFresh(now, timeoutMilliseconds) && IsMotionFresh(now, timeoutMilliseconds);

    private static bool IsFresh(long timestamp, long now, int timeoutMilliseconds)
        => timestamp > 0 && timestamp <= now && timeoutMilliseconds > 0
           && System.Diagnostics.Stopwatch.GetElapsedTime(timestamp, now).TotalMilliseconds <= timeoutMilliseconds;
}
