/*
 * Runs each control cycle to decide whether the charge port may be requested, and which light
 * colors and reason text to show. RecordBatterySample stamps each battery reading in seconds and
 * bumps a sequence counter. Update gates charging on battery freshness, safety flags and stopped
 * wheels, confirms charging from current over time, then picks the light. Timing state lives in
 * fields across calls, so both methods need now from the same Stopwatch clock.
 */
using System;
using System.Diagnostics;

namespace MedullaAdapter;

internal sealed class VehicleIoController
{
    internal const int Off = 0;
    internal const int Green = 1;
    internal const int Red = 2;
    internal const int Yellow = 3;

    private const double BatteryTimeoutSeconds = 2.0;
    private const double ChargeConfirmationSeconds = 1.0;
    private const double LightHalfPeriodSeconds = 0.5;

    private double _batteryAt = double.NegativeInfinity;
    private double _observedBatteryAt = double.NegativeInfinity;
    private double _chargingSince = double.NaN;
    private bool _previousChargeRequest;
    private (int Mode, int Color) _colors;
    private double _lightChangedAt;

    internal void RecordBatterySample(DiverCartDefinition cart, long now)
    {
        double observedAt = (double)now / Stopwatch.Frequency;
        // A gap of more than 2 s between readings drops any charge confirmation in progress, so
        // the 1 s wait starts again.
        if (observedAt - _batteryAt > BatteryTimeoutSeconds)
            _chargingSince = double.NaN;
        _batteryAt = observedAt;
        // Wraps to 1 rather than 0, so a sequence of 0 keeps meaning that no reading has been
        // seen. UpdateLight relies on this to skip the low-battery check and the charge level
        // text.
        cart.BatteryFeedbackSequence = cart.BatteryFeedbackSequence == int.MaxValue
            ? 1
            : cart.BatteryFeedbackSequence + 1;
    }

    internal bool Update(
        DiverCartDefinition cart,
        ReadOnlySpan<DriveFeedback> feedback,
        long now,
        bool inputsValid,
        bool hostLost)
    {
        double timestamp = (double)now / Stopwatch.Frequency;
        bool batteryFresh = timestamp - _batteryAt <= BatteryTimeoutSeconds;
        // Charging needs every condition to hold. The threshold of 0 means any nonzero commanded
        // speed blocks it, while the light uses 0.02 so tiny residual commands still read as idle.
        bool chargeSafe = batteryFresh
            && inputsValid
            && !hostLost
            && cart.State != -1
            && cart.EmergencyPressed == 0
            && cart.AlarmLevel != 2
            && !cart.ClampOutOfSync
            && cart.DriveResetPhase == DriverResetPhase.None
            && !cart.ResetPressed
            && !cart.ResetPressedFromM
            && !cart.ResetFromC
            && cart.WheelArmInterlockStage == 0
            && !cart.ClampMotionAllowedFromC
            && cart.ArmDemand == null
            && !HasChassisMotionRequest(cart, 0f)
            && WheelsStopped(feedback, now)
            && cart.Soc < cart.ChargeMaxThreshold;
        var (chargeRequested, chargingConfirmed) = UpdateCharge(cart, chargeSafe, timestamp);
        UpdateLight(
            cart,
            timestamp,
            hostLost,
            batteryFresh,
            chargingConfirmed,
            HasChassisMotionRequest(cart, 0.02f) || cart.WheelArmInterlockStage == 3);
        return chargeRequested;
    }

    private (bool Requested, bool Confirmed) UpdateCharge(
        DiverCartDefinition cart,
        bool chargeSafe,
        double now)
    {
        bool request = cart.OpenChargeByClumsy;
        // While safe, the port stays on if the request is set, or if it was already on and the
        // request was clear last cycle. A request falling from true to false therefore turns the
        // port off, and any unsafe cycle clears it.
        bool rising = chargeSafe
            && (request || (!_previousChargeRequest && cart.ChargePort));
        cart.ChargePort = rising;
        _previousChargeRequest = request;

        bool batterySampleChanged = _observedBatteryAt != _batteryAt;
        _observedBatteryAt = _batteryAt;
        // The negated comparisons make a missing or non-positive minimum current, or a NaN
        // reading, count as not charging.
        if (!rising
            || (!(cart.ChargeLightMinimumCurrentAmps > 0f)
                || !(cart.ElectricCurrent >= cart.ChargeLightMinimumCurrentAmps)))
        {
            _chargingSince = double.NaN;
            return (rising, false);
        }

        // The timer starts only on a cycle that saw a new battery sample, and it is measured
        // against later sample times. Started at update time 10.05 s, a sample at 11.10 s gives
        // 1.05 s and confirms.
        if (batterySampleChanged && double.IsNaN(_chargingSince))
            _chargingSince = now;
        return (rising, _batteryAt - _chargingSince >= ChargeConfirmationSeconds);
    }

    private void UpdateLight(
        DiverCartDefinition cart,
        double now,
        bool hostLost,
        bool batteryFresh,
        bool charging,
        bool operating)
    {
        // A limit below 0.999 means avoidance is slowing the cart, and exactly 0 means it has
        // stopped it. AvoidTheoryOnly pins the limit to 1 unless fleet formation lowers it.
        float avoidanceSpeedLimit = cart.AvoidTheoryOnly
            ? 1f
            : Math.Min(cart.ThresSpeed, Math.Min(cart.GaSpeed, cart.SonicSpeed));
        if (cart.FleetFormationActive)
            avoidanceSpeedLimit = Math.Min(
                avoidanceSpeedLimit,
                cart.FleetPeerAvoidanceSpeedLimit);

        // The first matching condition wins, so link loss and faults outrank avoidance, reset,
        // charging and start-up. Once a battery reading exists, low battery outranks a level-1
        // alarm and the normal states.
        var (mode, color, reason) = hostLost
            ? (Red, Red, "宿主通信中断")
            : cart.EmergencyPressed != 0
                ? (Red, Red, "急停")
                : cart.LoseSimpleConnection
                    ? (Red, Red, "调度通信中断")
                    : cart.WheelArmInterlockStage == 5
                        ? (Red, Red, "夹臂互锁故障")
                        : cart.ClampOutOfSync
                            ? (Red, Red, "夹臂不同步")
                            : cart.AlarmLevel == 2
                                ? (Red, Red, "二级故障")
                                    : avoidanceSpeedLimit < 0.999f
                                        ? (Yellow, Yellow, avoidanceSpeedLimit == 0f ? "避障停止" : "避障限速")
                                    : cart.DriveResetPhase != DriverResetPhase.None
                                        ? (Yellow, Yellow, "正在复位")
                                        : charging
                                            ? (Yellow, Green, "正在充电")
                                            : cart.PreparaStart
                                                ? (Yellow, Yellow, "准备启动")
                                                : cart.WaitStart
                                                    ? (Yellow, Yellow, "等待启动")
                                                    : cart.WheelArmInterlockStage is 1 or 2 or 4
                                                        ? (Yellow, Yellow, "夹臂与行走互锁切换")
                                                        : cart.BatteryFeedbackSequence == 0
                                                                || !(cart.Soc < cart.LowBatteryAlarmThreshold)
                                                            ? cart.AlarmLevel == 1
                                                                ? (Yellow, Yellow, "一级报警")
                                                                : cart.DriveControlReady
                                                                    ? cart.FleetFormationActive
                                                                        ? (Green, Green, "编队正常")
                                                                        : operating
                                                                            ? (Green, Green, "正常作业")
                                                                            : (Green, Off, "正常待机")
                                                                    : (Yellow, Off, "等待驱动就绪")
                                                            : (Yellow, Off, "低电量");

        if (_colors != (mode, color))
        {
            _colors = (mode, color);
            _lightChangedAt = now;
        }

        // Flips every 0.5 s between mode and color, and restarts with mode when the pair changes.
        // For example, 0.7 s after a change falls in an odd half-period, so color shows. Equal
        // values give a steady light.
        bool visible = ((long)((now - _lightChangedAt) / LightHalfPeriodSeconds) & 1L) == 0L;
        cart.LightMode = visible ? mode : color;
        cart.LightReason = cart.BatteryFeedbackSequence == 0
            ? reason
            : batteryFresh
                ? $"{reason}，电量 {cart.Soc:0}%"
                : $"{reason}，上次电量 {cart.Soc:0}%";
    }

    private static bool WheelsStopped(ReadOnlySpan<DriveFeedback> feedback, long now)
    {
        // Only the first eight entries are wheels, and a span shorter than eight throws. A wheel
        // with stale or non-finite motion counts as moving.
        var wheels = feedback[..8];
        foreach (var drive in wheels)
            if (!drive.HasFreshWheelMotion(now) || Math.Abs(drive.Speed) > 0.02f)
                return false;
        return true;
    }

    private static bool HasChassisMotionRequest(DiverCartDefinition cart, float threshold)
        => !(Math.Abs(cart.ClumsySpeedX) <= threshold
            && Math.Abs(cart.ClumsySpeedY) <= threshold
            && Math.Abs(cart.ClumsySpeedW) <= threshold
            && Math.Abs(cart.SpeedLFL) <= threshold
            && Math.Abs(cart.SpeedLFR) <= threshold
            && Math.Abs(cart.SpeedRFL) <= threshold
            && Math.Abs(cart.SpeedRFR) <= threshold
            && Math.Abs(cart.SpeedLRL) <= threshold
            && Math.Abs(cart.SpeedLRR) <= threshold
            && Math.Abs(cart.SpeedRRL) <= threshold
            && Math.Abs(cart.SpeedRRR) <= threshold);
}
