/*
 * Runs one network I/O cycle per call to Operation, all under a single lock. The first cycle
 * attaches this routine to the cart hardware. Each cycle then connects, reads a 16-bit input word
 * into emergency, reset, wheel and clamp flags on the cart, picks a light mode, and writes a
 * 16-bit coil word back. A handled failure disconnects, stores a message and a timestamp, and
 * holds off reconnecting for one second. Ghost mode and hardware shutdown end the cycle before any
 * I/O is done.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CartActivator;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter;

public sealed class IORoutine : BasicIoRoutine<ParkingCartDefinition>, IDisposable
{
    /// <summary>
    /// Shared by Operation and Dispose, so a disconnect or status write never interleaves with a
    /// running cycle.
    /// </summary>
    private readonly object sync = new();
    private readonly NetworkIoModbusProtocol protocol = new();
    /// <summary>
    /// Stopwatch timestamp of the last handled failure; zero means no backoff is pending, and ghost
    /// mode clears it.
    /// </summary>
    private long lastFailureTimestamp;
    /// <summary>
    /// Once set by the emergency input, this stays set after the input recovers until a reset
    /// rising edge arrives.
    /// </summary>
    private bool emergencyLatched;
    /// <summary>
    /// Previous reset level, used for edge detection; Disconnect sets it to true so a reset held
    /// across a reconnect cannot clear the latch.
    /// </summary>
    private bool resetWasPressed;
    private bool disposed;
    private bool attached;
    /// <summary>
    /// Zero until the first output cycle, after which it is the fixed origin of the one-second
    /// blink period.
    /// </summary>
    private long lightBlinkStarted;

    public override void Operation(int iteration)
    {
        lock (sync)
        {
            if (disposed) return;

            if (!attached)
            {
                cart.Hardware.AttachNetworkIo(this);
                attached = true;
            }

            if (cart.Hardware.HardwareShutdownComplete)
            {
                // Dispose takes the same lock again, which Monitor allows on the same thread; it
                // also sets disposed, so later calls return at once.
                Dispose();
                return;
            }

            if (cart.GhostMode)
            {
                Disconnect();
                lastFailureTimestamp = 0;
                cart.NetworkIoStatus = "仿真模式，未连接硬件IO";
                return;
            }
            // Retries are skipped only while no client is held and the last failure is under 1 s
            // old: a failure at t blocks a call at t+0.4 s, and a call at t+1.1 s retries.
            if (!protocol.HasClient && lastFailureTimestamp != 0 &&
                Stopwatch.GetElapsedTime(lastFailureTimestamp).TotalSeconds < 1) return;

            try
            {
                // A zero or negative timeout throws ArgumentOutOfRangeException, which is an
                // ArgumentException, so it is reported below like a communication failure.
                ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cart.NetworkIoTimeoutMilliseconds);
                using var timeout = new CancellationTokenSource(cart.NetworkIoTimeoutMilliseconds);
                UpdateIoAsync(timeout.Token).GetAwaiter().GetResult();
            }
            catch (Exception error) when (error is IOException or InvalidDataException or SocketException or OperationCanceledException or ArgumentException or FormatException)
            {
                string message = error is OperationCanceledException
                    ? "网络IO通信超时"
                    : $"网络IO通信失败：{error.Message}";
                try { Disconnect(); }
                catch (Exception closeError) when (closeError is IOException or SocketException)
                { message += $"；关闭网络IO失败：{closeError.Message}"; }
                lastFailureTimestamp = Stopwatch.GetTimestamp();
                cart.NetworkIoStatus = message;
            }
        }
    }

    private async Task UpdateIoAsync(CancellationToken token)
    {
        await protocol.ConnectAsync(cart.NetworkIoAddress, cart.NetworkIoPort, token).ConfigureAwait(false);

        ushort inputs = await protocol.ReadInputBitsAsync(cart.NetworkIoUnitId, token).ConfigureAwait(false);
        ApplyInputs(inputs);

        long now = Stopwatch.GetTimestamp();
        ushort outputs = CreateOutputs(now);
        await protocol.WriteMultipleCoilsAsync(cart.NetworkIoUnitId, outputs, token).ConfigureAwait(false);

        // These cart fields change only after the write succeeds, so a failed cycle leaves the
        // previous output bits in place.
        cart.NetworkIoOutputBits = outputs;
        cart.NetworkIoLastInputTimestamp = now;
        cart.NetworkIoCycleSucceeded = true;
        cart.NetworkIoStatus = "正常";
    }

    private void ApplyInputs(ushort bits)
    {
        cart.NetworkIoInputBits = bits;
        // Bit 0 is active-low. With bits = 0x0002, emergency is true and reset is true, so the
        // latch stays set and ResetPressed is false.
        bool emergency = (bits & 0x0001) is 0;
        bool reset = (bits & 0x0002) is not 0 || cart.ResetFromC || cart.ResetPressedFromM || cart.SimpleReset;
        if (emergency) emergencyLatched = true;
        else if (reset && !resetWasPressed) emergencyLatched = false;
        resetWasPressed = reset;
        // The M-side reset request is consumed here, so it counts for one cycle only.
        cart.ResetPressedFromM = false;
        cart.EmergencyPressed = emergencyLatched ? 1 : 0;
        cart.ResetPressed = reset && !emergency;
        cart.WheelDetected1 = (bits & 0x0004) is not 0;
        cart.WheelDetected2 = (bits & 0x0008) is not 0;
        cart.ClampDetected1 = (bits & 0x0010) is not 0;
        cart.ClampDetected2 = (bits & 0x0020) is not 0;
        cart.ClampDetected3 = (bits & 0x0040) is not 0;
        cart.ClampDetected4 = (bits & 0x0080) is not 0;
    }

    private ushort CreateOutputs(long timestamp)
    {
        lightBlinkStarted = lightBlinkStarted is 0 ? timestamp : lightBlinkStarted;
        // Blink is on for the first 500 ms of each second: at 1730 ms elapsed the remainder is
        // 730, so blink is false.
        bool blink = Stopwatch.GetElapsedTime(lightBlinkStarted, timestamp).TotalMilliseconds % 1000 < 500;
        var (operatorState, operatorReason) = cart.ReadOperatorStatus();
        int manualMode = cart.ManualLightMode;
        // Manual mode intentionally overrides alarm and operational lights.
        (int mode, string modeReason) = operatorState switch
        {
            OperatorCondition.Fault => (2, operatorReason),
            _ when manualMode is 1 => (1, "手动常亮：绿"),
            _ when manualMode is 2 => (2, "手动常亮：红"),
            _ when manualMode is 3 => (3, "手动常亮：黄"),
            OperatorCondition.Hold => (3, operatorReason),
            OperatorCondition.Starting => (blink ? 3 : 0, operatorReason),
            _ when !(cart.Hardware.MotionReady || (cart.Hardware.DriveArmInterlockActive && cart.Hardware.CommandReady)) =>
                (blink ? 3 : 0, "底盘未就绪"),
            _ when cart.AlarmLevel is 1 => (3, "一级报警"),
            _ when cart.BatteryFeedbackValid && cart.Soc <= cart.LowBatteryAlarmThreshold => (3, "电量低"),
            _ when AvoidanceLimitsMotion() => (3, "避障限速"),
            _ => (blink || cart.FleetFormationActive ? 1 : 0, operatorReason ?? "自动")
        };
        // A fault reason from the cart replaces whatever the switch chose, including a manual
        // mode, and forces mode 2.
        bool emergencyPressed = cart.EmergencyPressed != 0;
        int alarmLevel = cart.AlarmLevel;
        string? faultReason = cart.ReadOperatorFaultReason(emergencyPressed, alarmLevel);
        if (faultReason is not null) (mode, modeReason) = (2, faultReason);
        cart.LightMode = mode;
        cart.LightControlStatus = modeReason;
        cart.ObserveWheelSpeedLight();
        // Modes 1, 2 and 3 each set one light bit; any other mode, such as 0 during a blink-off
        // phase, sets none.
        int lightMask = mode switch { 1 => 0x0004, 2 => 0x0002, 3 => 0x0008, _ => 0 };
        // Bit 0 needs ChargePort set, no latched emergency and alarm level other than 2. For
        // example, charging with no alarm in mode 2 gives 0x0003.
        return (ushort)(((cart.ChargePort && !emergencyPressed && alarmLevel is not 2) ? 0x0001 : 0)
            | lightMask);
    }

    /// <summary>
    /// True when either speed factor is not exactly 1, or when a fleet peer limit is below 0.999
    /// during formation.
    /// </summary>
    private bool AvoidanceLimitsMotion() => cart.ThresSpeed != 1 || cart.GaSpeed != 1 ||
        (cart.FleetFormationActive && cart.FleetPeerAvoidanceSpeedLimit < .999f);

    private void Disconnect()
    {
        // The cart fields are touched only when a cart is set; the protocol is disconnected either
        // way.
        if (cart is not null)
        {
            cart.NetworkIoCycleSucceeded = false;
            cart.ResetPressed = false;
            resetWasPressed = true;
        }
        protocol.Disconnect();
    }

    /// <summary>
    /// Idempotent: only the first call disconnects and sets the stopped status.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            Disconnect();
            if (cart is not null) cart.NetworkIoStatus = "已停止";
        }
    }
}
