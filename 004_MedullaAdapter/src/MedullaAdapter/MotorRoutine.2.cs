/*
 * Runs one control cycle of a cart with four differential-steer modules and two clamp-arm motors.
 * Each cycle it decides whether a physical transmitter owns the chassis, then derives wheel
 * speeds, a ramped speed limit and a light mode. Operation is the entry point: it runs the
 * transmitter path, then UpdateDiffSteerWheelSpeeds, publishes a timestamp and sequence number,
 * then calls UpdateSendSpeedLimit and UpdateLightMode in that order. The wheel step adds a rate
 * feedforward to per-module PID feedback, and that feedforward needs the previous cycle's target
 * angles and timestamp, which are kept in private fields. The speed-limit step reads the eight
 * wheel speeds written just before it, so the two steps must stay in this order.
 */
using CommonUsage.Chassis.MultiWheel;
using MDCSToolBox.Medulla.Chassis;
using System;
using System.Diagnostics;
using System.Threading;

namespace MedullaAdapter;

/// <summary>
/// Keeps per-instance state between cycles, so one instance serves one cart and its time-based
/// steps assume Operation is called repeatedly on consecutive cycles.
/// </summary>
public class MotorRoutine : CartActivator.LadderLogic<DiverCartDefinition>
{
    /// <summary>
    /// Time of the previous UpdateSendSpeedLimit pass. It is not advanced while Chassis is null, so
    /// the first pass after that sees a long gap, which is then clamped to 0.2 s.
    /// </summary>
    private DateTime _lastMoveTime = DateTime.Now;
    /// <summary>
    /// When the pending SB position was first seen; reset to MinValue when SB reads no known
    /// position.
    /// </summary>
    private DateTime _pendingTransmitterControlModeSince = DateTime.MinValue;
    /// <summary>
    /// Authority result of the previous cycle; lets Operation send one zero drive command and stop
    /// the arms on the cycle the transmitter loses control.
    /// </summary>
    private bool _wasTransmitterControlling;
    /// <summary>
    /// False until the first feedforward sample after start or reset; while false, the next call
    /// only records angles and the timestamp and outputs zero feedforward.
    /// </summary>
    private bool _diffSteerFeedforwardInitialized;
    private long _lastDiffSteerFeedforwardTimestamp;
    /// <summary>
    /// Target angles in degrees from the previous feedforward call, differenced against the current
    /// targets to get a rate.
    /// </summary>
    private float _previousThLeftFront;
    private float _previousThLeftRear;
    private float _previousThRightFront;
    private float _previousThRightRear;
    /// <summary>
    /// SB position waiting out the debounce; null when SB reads no known position.
    /// </summary>
    private DiverCartDefinition.ManualControlMode? _pendingTransmitterControlMode;
    /// <summary>
    /// Upper bound on the sample gap: a longer gap disables feedforward for that cycle, and
    /// UpdateSendSpeedLimit also caps its elapsed time with this value.
    /// </summary>
    private const double MaximumFeedforwardIntervalSeconds = 0.2;

    /// <summary>
    /// One control cycle. When the cart is not in ghost mode and State is -1, it returns at once
    /// and none of the outputs below are updated.
    /// </summary>
    public override void Operation(int iteration)
    {
        if (!cart.GhostMode && cart.State == -1) return;

        // enable transmitter control
        TriggerOnce(cart.TransmitterConnected && cart.Transmitter_SA, 300, () =>
        {
            cart.TransmitterControlEnable = true;
            cart.TransmitterLastTime = DateTime.Now;
        });
        if (!cart.TransmitterConnected || !cart.Transmitter_SA) cart.TransmitterControlEnable = false;
        // The transmitter owns the chassis only when it is connected, enabled and SA is on, SC
        // equals this cart's number and testPriority(5, ...) succeeds; any one failing sends
        // control to the normal path.
        var transmitterAuthorityOwned = cart.TransmitterConnected && cart.TransmitterControlEnable
            && cart.Transmitter_SA && cart.Transmitter_SC == cart.CarNum && CartActivator.CartDefinition.testPriority(5, "TransmitterMode");

        // transmitter mode / Medulla normal auto mode
        if (transmitterAuthorityOwned)
        {
            TransmitterChassisControl();
            // Reset after each transmitter cycle so TransmitterChassisControl measures dtime as
            // the gap since the previous cycle.
            cart.TransmitterLastTime = DateTime.Now;
            cart.CarStatu = "实体遥控器控制";
        }
        else
        {
            // True only on the first cycle after authority is lost, because the flag is
            // overwritten just below; the zero command and arm stop therefore go out once on
            // release.
            if (_wasTransmitterControlling)
            {
                cart.ManualControl(cart.TransmitterControlMode, 0f, 0f, 0f, cart.TransmitterSpeed, DateTime.Now - cart.TransmitterLastTime);
                StopClampArms();
                cart.TransmitterLastTime = DateTime.Now;
            }
            cart.CarStatu = "正常运行";
        }
        _wasTransmitterControlling = transmitterAuthorityOwned;

        // miss control alarm
        cart.ClumsyControl = CartDefinition.currentPriority == 0;

        // differential steer: generate wheel speeds of each module
        UpdateDiffSteerWheelSpeeds();
        // Stamped after the wheel speeds are written, and written atomically through Interlocked;
        // the sequence grows by one per completed wheel update.
        Interlocked.Exchange(ref cart.DiffSteerControlTimestamp, Stopwatch.GetTimestamp());
        Interlocked.Increment(ref cart.DiffSteerControlSequence);

        // send speed limit evaluation
        UpdateSendSpeedLimit();

        // light mode evaluation
        UpdateLightMode();
    }

    /// <summary>
    /// Debounces the SB three-position switch: Low maps to Normal, Middle to Crab and High to Spin.
    /// A newly seen position only starts the timer and returns false. The same position must still
    /// be read on a later call at least TransmitterModeDebounceMilliseconds after it first appeared
    /// (a negative value counts as 0). Example with 200 ms: SB moves to Middle at t=0; calls at t=0
    /// and t=150 return false, and a call at t=200 returns true with Crab. On false, stableMode
    /// holds the current mode.
    /// </summary>
    bool TryGetStableTransmitterControlMode(out DiverCartDefinition.ManualControlMode stableMode)
    {
        stableMode = cart.TransmitterControlMode;
        DiverCartDefinition.ManualControlMode? requestedMode = cart.Transmitter_SB switch
        {
            BasicCartDefinition.TransmitterState.Low => DiverCartDefinition.ManualControlMode.Normal,
            BasicCartDefinition.TransmitterState.Middle => DiverCartDefinition.ManualControlMode.Crab,
            BasicCartDefinition.TransmitterState.High => DiverCartDefinition.ManualControlMode.Spin,
            _ => null
        };
        if (requestedMode is null)
        {
            _pendingTransmitterControlMode = null;
            _pendingTransmitterControlModeSince = DateTime.MinValue;
            return false;
        }

        if (requestedMode != _pendingTransmitterControlMode)
        {
            _pendingTransmitterControlMode = requestedMode;
            _pendingTransmitterControlModeSince = DateTime.Now;
            return false;
        }

        var debounceMilliseconds = Math.Max(0, cart.TransmitterModeDebounceMilliseconds);
        if ((DateTime.Now - _pendingTransmitterControlModeSince).TotalMilliseconds < debounceMilliseconds) return false;
        stableMode = requestedMode.Value;
        return true;
    }

    public void TransmitterChassisControl()
    {
        // Time since the previous transmitter cycle, or since the transmitter was enabled or
        // released, because TransmitterLastTime is reset at each of those points.
        var dtime = DateTime.Now - cart.TransmitterLastTime;
        // While the mode is unsettled, the chassis gets a zero command in the old mode and the
        // arms stop, so the cart does not move in a half-chosen mode.
        if (!TryGetStableTransmitterControlMode(out var transmitterMode))
        {
            cart.ManualControl(cart.TransmitterControlMode, 0f, 0f, 0f, cart.TransmitterSpeed, dtime);
            StopClampArms();
            return;
        }

        cart.TransmitterControlMode = transmitterMode;

        // transmitter switch off
        if (!cart.Transmitter_SA)
        {
            cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, cart.TransmitterSpeed, dtime);
            StopClampArms();
            return;
        }

        // initialize speed
        cart.TransmitterSpeed = Math.Max(cart.TransmitterSpeedLowerLimit,
                                    Math.Min(cart.TransmitterSpeed, cart.TransmitterSpeedUpperLimit));

        // movement control
        if (cart.Transmitter_SD is BasicCartDefinition.TransmitterState.Low)
        {
            // Arms are stopped while driving so a speed left over from Middle mode does not keep
            // running.
            StopClampArms();

            // output movement
            cart.ManualControl(
                cart.TransmitterControlMode,
                cart.TransmitterLeftJoystickValX,
                cart.TransmitterRightJoystickValY,
                0, cart.TransmitterSpeed, dtime);
        }

        // clamp arms (m1) control
        else if (cart.Transmitter_SD is BasicCartDefinition.TransmitterState.Middle)
        {
            // stop movement
            cart.ManualControl(cart.TransmitterControlMode,
                0, 0, 0, cart.TransmitterSpeed, dtime);

            // output clamp pwm
            var spd = cart.TransmitterRightJoystickValX * cart.ManualArmSpeedFac;
            cart.SpeedLeftArm = spd;
            cart.SpeedRightArm = spd;
        }
        else
        {
            // stop movement
            cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, cart.TransmitterSpeed, dtime);
            // stop clamp arms
            StopClampArms();
        }
    }

    private void StopClampArms()
    {
        // stop clamp motors
        cart.SpeedLeftArm = 0;
        cart.SpeedRightArm = 0;
    }

    /// <summary>
    /// Computes the eight wheel speeds. Each module's two wheels start from their base speeds and
    /// are pushed apart by that module's PID result plus its rate feedforward.
    /// </summary>
    private void UpdateDiffSteerWheelSpeeds()
    {
        // Without all four PIDs no correction can be formed, so every wheel speed is zeroed and
        // the feedforward history is reset; the next valid cycle then does not difference against
        // a stale angle.
        if (cart.LeftFrontPid is null || cart.LeftRearPid is null || cart.RightFrontPid is null || cart.RightRearPid is null)
        {
            cart.SpeedLFL = 0;
            cart.SpeedLFR = 0;
            cart.SpeedRFL = 0;
            cart.SpeedRFR = 0;
            cart.SpeedLRL = 0;
            cart.SpeedLRR = 0;
            cart.SpeedRRL = 0;
            cart.SpeedRRR = 0;
            ResetDiffSteerRateFeedforward();
            return;
        }

        // change pid parameters
        cart.LeftFrontPid.ChangeParameters(
            cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd,
            cart.DiffSteerMaxI, cart.DiffSteerDeadZone, cart.DiffSteerThresh,
            cart.DiffSteerSpeedAcc);
        cart.LeftRearPid.ChangeParameters(
            cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd,
            cart.DiffSteerMaxI, cart.DiffSteerDeadZone, cart.DiffSteerThresh,
            cart.DiffSteerSpeedAcc);
        cart.RightFrontPid.ChangeParameters(
            cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd,
            cart.DiffSteerMaxI, cart.DiffSteerDeadZone, cart.DiffSteerThresh,
            cart.DiffSteerSpeedAcc);
        cart.RightRearPid.ChangeParameters(
            cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd,
            cart.DiffSteerMaxI, cart.DiffSteerDeadZone, cart.DiffSteerThresh,
            cart.DiffSteerSpeedAcc);

        // obtain pid results (continuous feedback term)
        var leftFrontFeedbackResult = cart.LeftFrontPid.GetResponse(cart.ThLeftFront, false, false, "LF");
        var leftRearFeedbackResult = cart.LeftRearPid.GetResponse(cart.ThLeftRear, false, false, "LR");
        var rightFrontFeedbackResult = cart.RightFrontPid.GetResponse(cart.ThRightFront, false, false, "RF");
        var rightRearFeedbackResult = cart.RightRearPid.GetResponse(cart.ThRightRear, false, false, "RR");

        CalculateDiffSteerRateFeedforward(
            out var leftFrontRateFeedforward,
            out var leftRearRateFeedforward,
            out var rightFrontRateFeedforward,
            out var rightRearRateFeedforward);

        // add rate feedforward to the pid feedback term
        var leftFrontTotalResult = leftFrontFeedbackResult + leftFrontRateFeedforward;
        var leftRearTotalResult = leftRearFeedbackResult + leftRearRateFeedforward;
        var rightFrontTotalResult = rightFrontFeedbackResult + rightFrontRateFeedforward;
        var rightRearTotalResult = rightRearFeedbackResult + rightRearRateFeedforward;

        // diagnostics
        cart.DiffSteerOutputLeftFront = leftFrontFeedbackResult;
        cart.DiffSteerOutputLeftRear = leftRearFeedbackResult;
        cart.DiffSteerOutputRightFront = rightFrontFeedbackResult;
        cart.DiffSteerOutputRightRear = rightRearFeedbackResult;
        cart.DiffSteerRateFeedforwardLeftFront = leftFrontRateFeedforward;
        cart.DiffSteerRateFeedforwardLeftRear = leftRearRateFeedforward;
        cart.DiffSteerRateFeedforwardRightFront = rightFrontRateFeedforward;
        cart.DiffSteerRateFeedforwardRightRear = rightRearRateFeedforward;
        cart.DiffSteerTotalOutputLeftFront = leftFrontTotalResult;
        cart.DiffSteerTotalOutputLeftRear = leftRearTotalResult;
        cart.DiffSteerTotalOutputRightFront = rightFrontTotalResult;
        cart.DiffSteerTotalOutputRightRear = rightRearTotalResult;

        // apply formula
        cart.SpeedLFL = cart.SpeedLeftFrontLeft - leftFrontTotalResult;
        cart.SpeedLFR = cart.SpeedLeftFrontRight + leftFrontTotalResult;
        cart.SpeedLRL = cart.SpeedLeftRearLeft - leftRearTotalResult;
        cart.SpeedLRR = cart.SpeedLeftRearRight + leftRearTotalResult;
        cart.SpeedRFL = cart.SpeedRightFrontLeft - rightFrontTotalResult;
        cart.SpeedRFR = cart.SpeedRightFrontRight + rightFrontTotalResult;
        cart.SpeedRRL = cart.SpeedRightRearLeft - rightRearTotalResult;
        cart.SpeedRRR = cart.SpeedRightRearRight + rightRearTotalResult;
    }

    /// <summary>
    /// Resets every feedforward output and diagnostic to zero or false first, so a skipped cycle
    /// reports zeros rather than stale values. The previous angles and timestamp are recorded on
    /// every call, even when the interval is rejected, so one long gap costs only one cycle of
    /// feedforward.
    /// </summary>
    private void CalculateDiffSteerRateFeedforward(
        out float leftFront,
        out float leftRear,
        out float rightFront,
        out float rightRear)
    {
        leftFront = 0f;
        leftRear = 0f;
        rightFront = 0f;
        rightRear = 0f;

        cart.DiffSteerTargetRateLeftFrontDegreesPerSecond = 0f;
        cart.DiffSteerTargetRateLeftRearDegreesPerSecond = 0f;
        cart.DiffSteerTargetRateRightFrontDegreesPerSecond = 0f;
        cart.DiffSteerTargetRateRightRearDegreesPerSecond = 0f;
        cart.DiffSteerFeedforwardDeltaTimeMilliseconds = 0f;
        cart.DiffSteerFeedforwardLimitedLeftFront = false;
        cart.DiffSteerFeedforwardLimitedLeftRear = false;
        cart.DiffSteerFeedforwardLimitedRightFront = false;
        cart.DiffSteerFeedforwardLimitedRightRear = false;

        var timestamp = Stopwatch.GetTimestamp();
        // The first call after start or reset has no previous sample and outputs zero.
        if (_diffSteerFeedforwardInitialized)
        {
            var deltaTimeSeconds = (timestamp - _lastDiffSteerFeedforwardTimestamp) / (double)Stopwatch.Frequency;
            // A gap above 0.2 s, or one that is not positive, skips feedforward; for example, with
            // 20 ms between cycles the gap is 0.02 s and feedforward is computed.
            if (deltaTimeSeconds > 0.0 && deltaTimeSeconds <= MaximumFeedforwardIntervalSeconds)
            {
                // The rate is computed from the angle change since the previous sample.
                cart.DiffSteerFeedforwardDeltaTimeMilliseconds = (float)(deltaTimeSeconds * 1000.0);
                leftFront = CalculateDiffSteerRateFeedforward(
                    cart.ThLeftFront,
                    _previousThLeftFront,
                    deltaTimeSeconds,
                    out var leftFrontTargetRate,
                    out var leftFrontLimited);
                leftRear = CalculateDiffSteerRateFeedforward(
                    cart.ThLeftRear,
                    _previousThLeftRear,
                    deltaTimeSeconds,
                    out var leftRearTargetRate,
                    out var leftRearLimited);
                rightFront = CalculateDiffSteerRateFeedforward(
                    cart.ThRightFront,
                    _previousThRightFront,
                    deltaTimeSeconds,
                    out var rightFrontTargetRate,
                    out var rightFrontLimited);
                rightRear = CalculateDiffSteerRateFeedforward(
                    cart.ThRightRear,
                    _previousThRightRear,
                    deltaTimeSeconds,
                    out var rightRearTargetRate,
                    out var rightRearLimited);
                cart.DiffSteerTargetRateLeftFrontDegreesPerSecond = leftFrontTargetRate;
                cart.DiffSteerTargetRateLeftRearDegreesPerSecond = leftRearTargetRate;
                cart.DiffSteerTargetRateRightFrontDegreesPerSecond = rightFrontTargetRate;
                cart.DiffSteerTargetRateRightRearDegreesPerSecond = rightRearTargetRate;
                cart.DiffSteerFeedforwardLimitedLeftFront = leftFrontLimited;
                cart.DiffSteerFeedforwardLimitedLeftRear = leftRearLimited;
                cart.DiffSteerFeedforwardLimitedRightFront = rightFrontLimited;
                cart.DiffSteerFeedforwardLimitedRightRear = rightRearLimited;
            }
        }

        _previousThLeftFront = cart.ThLeftFront;
        _previousThLeftRear = cart.ThLeftRear;
        _previousThRightFront = cart.ThRightFront;
        _previousThRightRear = cart.ThRightRear;
        _lastDiffSteerFeedforwardTimestamp = timestamp;
        _diffSteerFeedforwardInitialized = true;
    }

    /// <summary>
    /// Turns one module's change in target angle into a wheel-speed bias. The rate is set before
    /// the parameter check, so it is reported even when gain, wheel distance or the maximum is not
    /// positive or not finite; in that case the bias is zero.
    /// </summary>
    private float CalculateDiffSteerRateFeedforward(
        float targetAngleDegrees,
        float previousTargetAngleDegrees,
        double deltaTimeSeconds,
        out float targetRateDegreesPerSecond,
        out bool limited)
    {
        targetRateDegreesPerSecond = 0f;
        limited = false;
        var gain = cart.DiffSteerRateFeedforwardGain;
        var wheelDistanceMillimeters = cart.DiffSteerWheelDistanceMillimeters;
        var maximumFeedforward = cart.DiffSteerRateFeedforwardMaximumSpeed;
        if (!IsFinite(targetAngleDegrees) || !IsFinite(previousTargetAngleDegrees)
            || !double.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0.0)
        {
            return 0f;
        }

        targetRateDegreesPerSecond = (float)((targetAngleDegrees - previousTargetAngleDegrees) / deltaTimeSeconds);
        if (!IsFinite(gain) || gain <= 0.0f || !IsFinite(wheelDistanceMillimeters)
            || wheelDistanceMillimeters <= 0.0f || !IsFinite(maximumFeedforward)
            || maximumFeedforward <= 0.0f)
        {
            return 0f;
        }

        // vL - vR = omega * d, with the wheel distance converted to meters.
        var desiredWheelSpeedBias = 0.5 * (wheelDistanceMillimeters / 1000.0)
                                  * (targetRateDegreesPerSecond * Math.PI / 180.0)
                                  * gain;
        var appliedFeedforward = (float)Math.Clamp(desiredWheelSpeedBias,
                                                   -maximumFeedforward,
                                                   maximumFeedforward);
        // The small tolerance absorbs the loss from the float cast, so a value that was not
        // clipped is not flagged.
        limited = Math.Abs(desiredWheelSpeedBias - appliedFeedforward) > 1e-9;
        return appliedFeedforward;
    }

    /// <summary>
    /// Clears the initialized flag so the next valid cycle only seeds angles, and zeroes the
    /// feedforward, rate, interval, limited and total diagnostics; the PID-only DiffSteerOutput
    /// fields are left as they are.
    /// </summary>
    private void ResetDiffSteerRateFeedforward()
    {
        _diffSteerFeedforwardInitialized = false;
        _lastDiffSteerFeedforwardTimestamp = 0;
        cart.DiffSteerRateFeedforwardLeftFront = 0f;
        cart.DiffSteerRateFeedforwardLeftRear = 0f;
        cart.DiffSteerRateFeedforwardRightFront = 0f;
        cart.DiffSteerRateFeedforwardRightRear = 0f;
        cart.DiffSteerTargetRateLeftFrontDegreesPerSecond = 0f;
        cart.DiffSteerTargetRateLeftRearDegreesPerSecond = 0f;
        cart.DiffSteerTargetRateRightFrontDegreesPerSecond = 0f;
        cart.DiffSteerTargetRateRightRearDegreesPerSecond = 0f;
        cart.DiffSteerFeedforwardDeltaTimeMilliseconds = 0f;
        cart.DiffSteerFeedforwardLimitedLeftFront = false;
        cart.DiffSteerFeedforwardLimitedLeftRear = false;
        cart.DiffSteerFeedforwardLimitedRightFront = false;
        cart.DiffSteerFeedforwardLimitedRightRear = false;
        cart.DiffSteerTotalOutputLeftFront = 0f;
        cart.DiffSteerTotalOutputLeftRear = 0f;
        cart.DiffSteerTotalOutputRightFront = 0f;
        cart.DiffSteerTotalOutputRightRear = 0f;
    }

    /// <summary>
    /// Float counterpart of the double.IsFinite check used above: false for NaN and for both
    /// infinities.
    /// </summary>
    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Ramps SendThresSpeed toward ThresSpeed, rising by at most AccPerSecond and falling by at
    /// most DeAccPerSecond per second. While slowing, it drops straight to the largest wheel speed
    /// magnitude once the ramp would stay above it.
    /// </summary>
    private void UpdateSendSpeedLimit()
    {
        if (cart.Chassis is null)
        {
            cart.SendThresSpeed = 0.0f;
            return;
        }

        // elapsed time since the last update, clamped
        var now = DateTime.Now;
        var timeSinceLastUpdate = (float)((now - _lastMoveTime).TotalSeconds);
        _lastMoveTime = now;
        // Capped at 0.2 s so a long pause cannot produce one large step, and floored at 0 so a
        // clock moved backwards produces no step.
        timeSinceLastUpdate = Math.Clamp(timeSinceLastUpdate, 0.0f, (float)MaximumFeedforwardIntervalSeconds);

        // Negative target and sent values are treated as 0.
        var targetSpeed = Math.Max(0.0f, cart.ThresSpeed);
        var lastSentSpeed = Math.Max(0.0f, cart.SendThresSpeed);

        var maxAccPerSecond = cart.Chassis!.AccPerSecond;
        var maxDecPerSecond = cart.Chassis!.DeAccPerSecond;

        var acc = targetSpeed > lastSentSpeed ? maxAccPerSecond : maxDecPerSecond;
        // A negative rate becomes 0, which freezes the sent value unless it already equals the
        // target.
        acc = Math.Max(0.0f, acc);

        var velocityDifference = acc * timeSinceLastUpdate;
        var actualDifference = targetSpeed - lastSentSpeed;
        // Example: sent 0.2, target 1.0, AccPerSecond 2 and a 0.05 s gap give a step of 0.1 and a
        // new sent value of 0.3. With sent 0.99 and a 0.01 s gap, the step of 0.02 covers the
        // remaining 0.01, so the value lands exactly on 1.0.
        if (Math.Abs(actualDifference) <= velocityDifference)
        {
            lastSentSpeed = targetSpeed;
        }
        else
        {
            lastSentSpeed += Math.Sign(actualDifference) * velocityDifference;
        }

        var maxWheelSpeedAbs = 0.0f;
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedLFL));
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedLFR));
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedRFL));
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedRFR));
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedLRL));
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedLRR));
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedRRL));
        maxWheelSpeedAbs = Math.Max(maxWheelSpeedAbs, Math.Abs(cart.SpeedRRR));

        // Example: sent 0.8, target 0.3, DeAccPerSecond 1 and a 0.05 s gap ramp to 0.75; if the
        // largest wheel magnitude is 0.5, the sent value becomes 0.5 at once. It never drops below
        // the target here.
        if (targetSpeed < maxWheelSpeedAbs && lastSentSpeed > maxWheelSpeedAbs)
        {
            lastSentSpeed = maxWheelSpeedAbs;
        }

        cart.SendThresSpeed = lastSentSpeed;
    }

    // to set light mode
    private void UpdateLightMode()
    {
        // have trouble
        if (cart.AlarmLevel == 2)
        {
            // Checks run in priority order and the first match sets the light: alarm level 2 gives
            // mode 2, alarm level 1 gives 3, then come unavailable wheels, a speed threshold other
            // than 1, and low battery.
            cart.LightMode = 2;
        }

        // always error
        else if (cart.AlarmLevel == 1)
        {
            cart.LightMode = 3;
        }

        // wheel not available
        else if (!cart.WheelAbleState)
        {
            // FlipFlop is given 500, 0 and 3 here and 500, 0 and 1 for the normal case at the end;
            // the other branches set a fixed mode.
            FlipFlop(ref cart.LightMode, 500, 0, 3);
        }

        // speed limited
        else if (Math.Abs(cart.ThresSpeed - 1) > 1e-3)
        {
            // Any ThresSpeed more than 0.001 away from 1, above or below, counts as limited.
            cart.LightMode = 3;
        }

        // low battery
        else if (cart.Soc <= cart.LowBatteryAlarmThreshold)
        {
            // The check is inclusive: a charge equal to the threshold already selects this mode,
            // unless an earlier check matched.
            cart.LightMode = 3;
        }

        // running normally
        else FlipFlop(ref cart.LightMode, 500, 0, 1);
    }
}
