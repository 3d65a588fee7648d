/*
 * Sequences enabling, brake release, motion and stopping of one arm drive, turning each cycle's
 * speed request and drive feedback into a control word plus the request to forward. Update runs
 * every cycle with Stopwatch timestamps, where zero in any timestamp field means unset. A nonzero
 * request walks Disabled, Enabling, ReleasingBrake and Moving; a zero request from an enabled
 * phase enters Stopping until the motor is seen still. Fail latches a message that keeps Update
 * returning the shutdown word until Stop is called with clearFault.
 */
using System.Diagnostics;

namespace MedullaAdapter;

sealed class ArmEnableController
{
    private enum Phase { Disabled, Enabling, ReleasingBrake, Moving, Stopping }

    private Phase _phase;
    private long _phaseSince;
    private long _enableSentAt;
    private long _enabledAt;
    private long _disabledAt;
    private long _stillSince;
    private long _lastStillSample;
    private string? _fault;

    public bool Faulted => _fault is not null;
    public string Status => _fault
        ?? _phase switch
        {
            Phase.Disabled => "空闲/请求下使能",
            Phase.Enabling => "等待使能确认",
            Phase.ReleasingBrake => "使能已确认，等待抱闸释放",
            Phase.Moving => "运动就绪",
            _ => "零速，等待停稳后下使能"
        };
    public bool ExpectsEnabled => _phase is Phase.ReleasingBrake or Phase.Moving or Phase.Stopping;

    public void Stop(long now, bool clearFault = false)
    {
        // Only the first Stop after leaving Disabled stamps _disabledAt, so repeated Stop calls
        // don't push back the brake switch delay checked before re-enabling.
        if (_phase != Phase.Disabled) _disabledAt = now;
        _phase = Phase.Disabled;
        _phaseSince = _enableSentAt = _enabledAt = _stillSince = _lastStillSample = 0;
        if (clearFault) _fault = null;
    }

    public (ushort Control, int Request) Update(
        int request, ushort state, long statusAt, long motionAt,
        double actualRpm, long now, ParkingCartDefinition cart)
    {
        if (Faulted) return (MotorProtocol.ShutdownControlWord, 0);
        // If the drive leaves operation enabled while a phase expects it, the controller returns
        // to Disabled without latching a fault.
        if (ExpectsEnabled && !MotorProtocol.IsOperationEnabled(state))
        {
            Stop(now);
            return (MotorProtocol.ShutdownControlWord, 0);
        }

        if (request == 0)
        {
            if (!ExpectsEnabled)
            {
                Stop(now);
                return (MotorProtocol.ShutdownControlWord, 0);
            }
            if (_phase != Phase.Stopping) { _phase = Phase.Stopping; _phaseSince = now; _lastStillSample = _stillSince = 0; }
            // Only motion samples newer than the start of Stopping and than the last counted
            // sample are used, so one frame is never counted twice. With a 500 ms idle delay,
            // still samples at 0 and 500 ms disable the drive, while a faster sample between them
            // restarts the count.
            if (motionAt > _phaseSince && motionAt > _lastStillSample)
            {
                _lastStillSample = motionAt;
                if (Math.Abs(actualRpm) <= cart.ArmStoppedSpeedRpm)
                {
                    if (_stillSince == 0) _stillSince = motionAt;
                    else if (Elapsed(_stillSince, motionAt) >= cart.ArmIdleDisableDelayMilliseconds)
                    { Stop(now); return (MotorProtocol.ShutdownControlWord, 0); }
                }
                else _stillSince = 0;
            }
            return Elapsed(_phaseSince, now) >= cart.ArmTransitionTimeoutMilliseconds
                ? Fail("停稳超时，请检查夹臂并复位", now)
                : (MotorProtocol.EnableOperationControlWord, 0);
        }

        if (_phase == Phase.Disabled)
        {
            if (_disabledAt != 0 && Elapsed(_disabledAt, now) < cart.ArmBrakeSwitchDelayMilliseconds)
                return (MotorProtocol.ShutdownControlWord, 0);
            _phase = Phase.Enabling;
            _phaseSince = now;
        }
        // A new request during Stopping resumes at ReleasingBrake with _enabledAt kept, so motion
        // resumes once the brake delay since the original enable has passed.
        if (_phase == Phase.Stopping) { _phase = Phase.ReleasingBrake; _lastStillSample = _stillSince = 0; }

        if (_phase == Phase.Enabling)
        {
            // Confirmation needs a status frame received after the enable word was first sent, so
            // a stale enabled status cannot skip the handshake.
            if (MotorProtocol.IsOperationEnabled(state) && _enableSentAt != 0 && statusAt > _enableSentAt)
            { _phase = Phase.ReleasingBrake; _enabledAt = now; }
            else
            {
                if (Elapsed(_phaseSince, now) >= cart.ArmTransitionTimeoutMilliseconds)
                    return Fail("使能确认超时，请检查夹臂并复位", now);
                var word = MotorProtocol.NextEnableWord(state);
                if (word == MotorProtocol.EnableOperationControlWord && _enableSentAt == 0) _enableSentAt = now;
                return (word, 0);
            }
        }

        if (Elapsed(_enabledAt, now) < cart.ArmBrakeSwitchDelayMilliseconds)
            return (MotorProtocol.EnableOperationControlWord, 0);
        _phase = Phase.Moving;
        return (MotorProtocol.EnableOperationControlWord, request);
    }

    private (ushort Control, int Request) Fail(string reason, long now)
    { Stop(now); _fault = reason; return (MotorProtocol.ShutdownControlWord, 0); }
    private static double Elapsed(long start, long now) => Stopwatch.GetElapsedTime(start, now).TotalMilliseconds;
}
