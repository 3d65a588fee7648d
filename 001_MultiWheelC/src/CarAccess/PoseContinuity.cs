/*
 * Gates a stream of video-frame poses so that a sudden position jump is held off instead of being
 * passed on as a command. PoseContinuity turns Stopwatch time since the last accepted pose into a
 * count of 30 ms beats and a jump allowance of 30 mm per beat, capped at 150 mm, and also provides
 * a clamped per-beat integration step. PoseConditioner.TryStep checks each new frame against that
 * allowance. An out-of-range frame is rejected, and the last command is held until five mutually
 * close rejected frames force a relock. Accepted frames feed moving averages of Y and line angle,
 * while X is passed through unaveraged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC.CarAccess;

/// <summary>
/// 帧间 JUMP / HOLD 语义。
/// JUMP 判据：待处理视频帧相对「已接受位姿」的位移；允许位移可按
/// Stopwatch 预算到心跳数时放宽（上限 MaxAllowMm）。
/// </summary>
internal static class PoseContinuity
{
    /// <summary>
    /// Nominal beat length; elapsed time is divided by it to count beats, and it is also the step
    /// returned on the first call or when the measured gap is too small.
    /// </summary>
    public const float BeatSeconds = 0.03f;

    // 每拍 JUMP 上限。
    public const float StepLimitMm = 30f;

    /// <summary>
    /// Upper bound on the step returned by TakeStepSeconds, so one long stall yields at most 0.15 s
    /// of integration.
    /// </summary>
    public const float HoldTimeoutSeconds = 0.15f;

    // JUMP 锁存后重新锁定前，需连续观测位置彼此接近的帧数。
    public const int ReacquireConfirmFrames = 5;

    /// <summary>
    /// Evaluates to max(30, 5 * 30) = 150 mm, which caps the allowance however long no pose has
    /// been accepted.
    /// </summary>
    public static float MaxAllowMm
        => Math.Max(StepLimitMm, (float)Math.Round(ReacquireConfirmFrames * 1.0) * StepLimitMm);

    /// <summary>
    /// A timestamp of 0 means nothing has been accepted yet and counts as one beat; otherwise
    /// elapsed time is rounded to whole beats, e.g. 0.1 s / 0.03 = 3.33 gives 3, with a minimum of
    /// 1.
    /// </summary>
    public static int BeatsBetween(long lastAcceptTimestamp)
    {
        if (lastAcceptTimestamp == 0)
            return 1;
        var elapsed = (double)(Stopwatch.GetTimestamp() - lastAcceptTimestamp)
            / Stopwatch.Frequency;
        if (elapsed < 1e-6)
            return 1;
        return Math.Max(1, (int)Math.Round(elapsed / BeatSeconds));
    }

    /// <summary>
    /// Grows the allowed jump with the beats missed, e.g. 3 beats allow 90 mm, while 6 or more
    /// beats are capped at 150 mm.
    /// </summary>
    public static float AllowMm(long lastAcceptTimestamp)
        => Math.Min(MaxAllowMm, BeatsBetween(lastAcceptTimestamp) * StepLimitMm);

    /// <summary>
    /// 本拍积分步长（秒）。首拍给出一拍（BeatSeconds）；之后取本拍实测间隔，
    /// 不超过 1e-4 时给出一拍，超过 HoldTimeoutSeconds 时取 HoldTimeoutSeconds。
    /// </summary>
    public static float TakeStepSeconds(ref long lastTimestamp)
    {
        var now = Stopwatch.GetTimestamp();
        var useUnsetBeat = lastTimestamp == 0;
        var elapsed = useUnsetBeat
            ? BeatSeconds
            : (float)((double)(now - lastTimestamp) / Stopwatch.Frequency);
        // The timestamp is stored before clamping, so an over-long gap is truncated for this step
        // only and the next step measures from now.
        lastTimestamp = now;
        if (elapsed <= 1e-4f)
            return BeatSeconds;
        return elapsed > HoldTimeoutSeconds ? HoldTimeoutSeconds : elapsed;
    }
}

/// <summary>
/// 位姿跳变门控，并对 Y 与线角度做滑动平均。
/// </summary>
internal sealed class PoseConditioner
{
    /// <summary>
    /// Window size for the Y and angle moving averages; the constructor rejects anything below 1.
    /// </summary>
    private readonly int _averageFrameCount;
    /// <summary>
    /// Set by the first accepted measurement and never cleared here; until then any finite frame is
    /// accepted without a jump check.
    /// </summary>
    private bool _locked;
    private bool _hasSeenFrame;
    /// <summary>
    /// Counter and time together identify the last processed frame; both must match for a repeat to
    /// be skipped.
    /// </summary>
    private long _lastSeenCounter;
    private long _lastSeenTimeMs;
    private long _lastAcceptTimestamp;
    private float _lastAcceptedX;
    private float _lastAcceptedY;
    private float _lastAcceptedTh;
    private readonly List<float> _ySamples = [];
    private readonly List<float> _thSamples = [];
    /// <summary>
    /// Last output command; it is returned unchanged on every hold path.
    /// </summary>
    private float _commandX;
    private float _commandY;
    private float _commandTh;
    /// <summary>
    /// Candidate position for relocking after a rejected jump, with a count of consecutive rejected
    /// frames lying near one another.
    /// </summary>
    private bool _hasReacquire;
    private float _reacquireX;
    private float _reacquireY;
    private int _reacquireCount;

    public PoseConditioner(int averageFrameCount)
    {
        if (averageFrameCount < 1)
            throw new ArgumentOutOfRangeException(
                nameof(averageFrameCount), "位姿平均帧数须≥1。");
        _averageFrameCount = averageFrameCount;
    }

    public bool Locked => _locked;
    public float LastAcceptedX => _lastAcceptedX;
    public float LastAcceptedY => _lastAcceptedY;
    public float LastAcceptedTh => _lastAcceptedTh;

    /// <summary>
    /// Records the accepted pose that was abandoned by the most recent relock; it is written only
    /// on a relock.
    /// </summary>
    public float RelockFromX { get; private set; }

    public float RelockFromY { get; private set; }

    public bool TryStep(
        bool hasObservation,
        float measX,
        float measY,
        float measTh,
        long frameCounter,
        long frameTimeMs,
        bool noTargetTimedOut,
        out float commandX,
        out float commandY,
        out float commandTh,
        out PoseGateKind gate,
        out string holdReason,
        out float rejectJumpMm,
        out float rejectAllowMm,
        out int rejectBeats)
    {
        // The outs are prefilled with the held command and empty reject details so that every
        // early return leaves them defined.
        commandX = _commandX;
        commandY = _commandY;
        commandTh = _commandTh;
        holdReason = "";
        rejectJumpMm = 0f;
        rejectAllowMm = 0f;
        rejectBeats = 0;
        if (!hasObservation
            || !float.IsFinite(measX)
            || !float.IsFinite(measY)
            || !float.IsFinite(measTh))
        {
            // A missing or non-finite frame breaks the relock streak, so confirming frames must
            // arrive as consecutive observations.
            ClearReacquire();
            gate = PoseGateKind.NoObservation;
            holdReason = "无目标";
            return HasUsableCommand(noTargetTimedOut, out commandX, out commandY, out commandTh);
        }

        // A repeat of the frame already processed changes no state, so it cannot advance the
        // relock count or add a duplicate sample to the averages.
        if (_hasSeenFrame
            && frameCounter == _lastSeenCounter
            && frameTimeMs == _lastSeenTimeMs)
        {
            gate = PoseGateKind.SameFrame;
            return HasUsableCommand(noTargetTimedOut, out commandX, out commandY, out commandTh);
        }

        _hasSeenFrame = true;
        _lastSeenCounter = frameCounter;
        _lastSeenTimeMs = frameTimeMs;

        if (_locked)
        {
            // The distance is taken from the last accepted pose, not from the relock candidate,
            // and it ignores the angle.
            var jumpDistMm = Vector2.Distance(new Vector2(measX, measY), new Vector2(_lastAcceptedX, _lastAcceptedY));
            var allow = PoseContinuity.AllowMm(_lastAcceptTimestamp);
            if (jumpDistMm > allow)
            {
                rejectJumpMm = jumpDistMm;
                rejectAllowMm = allow;
                rejectBeats = PoseContinuity.BeatsBetween(_lastAcceptTimestamp);
                // Relock happens on the fifth consecutive rejected frame that lies within 30 mm of
                // the one before it.
                if (TryConfirmReacquire(measX, measY))
                {
                    RelockFromX = _lastAcceptedX;
                    RelockFromY = _lastAcceptedY;
                    ClearReacquire();
                    // The averages restart so that samples from before the jump are not blended
                    // with the new position.
                    AcceptMeasurement(measX, measY, measTh, resetAverage: true);
                    gate = PoseGateKind.Relocked;
                    commandX = _commandX;
                    commandY = _commandY;
                    commandTh = _commandTh;
                    return true;
                }

                gate = PoseGateKind.Rejected;
                holdReason = "位姿跳变";
                return HasUsableCommand(noTargetTimedOut, out commandX, out commandY, out commandTh);
            }
        }

        // Reached when the frame is unlocked or within the allowance, including the very first
        // frame.
        ClearReacquire();
        AcceptMeasurement(measX, measY, measTh, resetAverage: false);
        gate = PoseGateKind.Accepted;
        commandX = _commandX;
        commandY = _commandY;
        commandTh = _commandTh;
        return true;
    }

    private void AcceptMeasurement(float measX, float measY, float measTh, bool resetAverage)
    {
        _lastAcceptedX = measX;
        _lastAcceptedY = measY;
        _lastAcceptedTh = measTh;
        _lastAcceptTimestamp = Stopwatch.GetTimestamp();
        _locked = true;

        if (resetAverage)
        {
            _ySamples.Clear();
            _thSamples.Clear();
        }

        _ySamples.Add(measY);
        // Oldest samples are dropped first, so at most _averageFrameCount values are kept.
        while (_ySamples.Count > _averageFrameCount)
            _ySamples.RemoveAt(0);
        _thSamples.Add(RelativeLineGeometry.NormalizeLineAngle(measTh));
        while (_thSamples.Count > _averageFrameCount)
            _thSamples.RemoveAt(0);

        // X is passed through raw, so only Y and the angle are smoothed.
        _commandX = measX;
        _commandY = _ySamples.Average();
        _commandTh = AverageThDeg(_thSamples);
    }

    private bool TryConfirmReacquire(float measX, float measY)
    {
        // A candidate more than 30 mm from the previous one restarts the count at 1 with itself as
        // the new candidate.
        if (_hasReacquire)
        {
            var dxy = Vector2.Distance(new Vector2(measX, measY), new Vector2(_reacquireX, _reacquireY));
            if (dxy > PoseContinuity.StepLimitMm)
            {
                _reacquireX = measX;
                _reacquireY = measY;
                _reacquireCount = 1;
                return false;
            }
        }
        else
        {
            _hasReacquire = true;
            _reacquireCount = 0;
        }

        _reacquireX = measX;
        _reacquireY = measY;
        _reacquireCount++;
        return _reacquireCount >= PoseContinuity.ReacquireConfirmFrames;
    }

    private void ClearReacquire()
    {
        _hasReacquire = false;
        _reacquireCount = 0;
    }

    /// <summary>
    /// The last command is output even when false is returned; false means nothing has been
    /// accepted yet or the no-target timeout has passed.
    /// </summary>
    private bool HasUsableCommand(bool noTargetTimedOut, out float commandX, out float commandY, out float commandTh)
    {
        commandX = _commandX;
        commandY = _commandY;
        commandTh = _commandTh;
        if (!_locked)
            return false;
        if (noTargetTimedOut)
            return false;
        return true;
    }

    /// <summary>
    /// Averages the angles as unit vectors so that wrap-around does not cancel. For example, 179
    /// and -179 degrees give about ±180 before normalization, where an arithmetic mean would give
    /// 0.
    /// </summary>
    private static float AverageThDeg(List<float> samples)
    {
        if (samples.Count == 0)
            return 0f;
        double sumCos = 0;
        double sumSin = 0;
        foreach (var th in samples)
        {
            var rad = th * (Math.PI / 180.0);
            sumCos += Math.Cos(rad);
            sumSin += Math.Sin(rad);
        }

        return RelativeLineGeometry.NormalizeLineAngle((float)(Math.Atan2(sumSin, sumCos) * (180.0 / Math.PI)));
    }
}
