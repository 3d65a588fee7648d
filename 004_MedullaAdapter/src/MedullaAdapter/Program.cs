/*
 * The code records receive-side diagnostics for a remote link, runs a six-probe ultrasonic sensor
 * over CAN, and turns transmitter joystick input into chassis setpoints for manual driving.
 * UltrasonicCommunication filters CAN frames by channel and hands each one to UltrasonicFeedback,
 * which keeps raw bytes and timestamps per probe, and to UltrasonicInitialization, which tracks
 * matrix data, query replies and setting echoes. Its Update then advances the initialization state
 * machine, sends commands through CanCommunication, and publishes distances, validity, ages and
 * status text onto the shared ParkingCartDefinition. ManualDriveController debounces the selected
 * mode, waits for the wheels to stop and aligns them before it computes setpoints from a twist.
 * Timestamps are Stopwatch ticks, and zero means nothing was received.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Linq;
using MDCSToolBox;
using MDCSToolBox.Medulla;
using MDCSToolBox.Medulla.Chassis;
using VehicleMotionControl.Chassis;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;

namespace MedullaAdapter;

/// <summary>
/// Counters and last-event fields are changed only through the Record methods; Snapshot copies
/// every field by MemberwiseClone and then clones LastRejectedFrame, because the shallow copy would
/// otherwise share the array that later RecordRejected calls overwrite.
/// </summary>
internal sealed class RemoteReceiveDiagnostics
{
    public long ServiceCount, BytesRead, AcceptedFrames, RejectedCandidates, QueueClearCount, PartialTimeoutCount, OpenCount, OpenErrorCount, ReadErrorCount;
    public double LastServiceGapMs;
    public int LastBufferedBytes, LastReadBytes, LastQueueClearBytes;
    public long LastServiceTicks, LastAcceptedTicks, LastRejectedTicks, LastQueueClearTicks, LastErrorTicks;
    public string LastRejectReason = "", LastQueueClearReason = "", LastReadError = "";
    public byte[] LastRejectedFrame = new byte[RemoteCommunication.FrameLength];
    public int? RejectedRightXRaw, RejectedRightYRaw, RejectedLeftXRaw, RejectedSaRaw, RejectedSbRaw, RejectedScRaw, RejectedSdRaw;
    /// <summary>
    /// Resetting LastReadBytes here makes later RecordBytesRead calls sum only the bytes of the
    /// current service pass, while BytesRead keeps the running total.
    /// </summary>
    internal void RecordService(long timestamp, double gapMilliseconds) { ServiceCount++; LastServiceTicks = timestamp; LastServiceGapMs = gapMilliseconds; LastReadBytes = 0; }
    internal void RecordQueueClear(long timestamp, int bufferedBytes, string reason) { QueueClearCount++; LastQueueClearTicks = timestamp; LastQueueClearBytes = bufferedBytes; LastQueueClearReason = reason; }
    internal void RecordBytesRead(int count) { BytesRead += count; LastReadBytes += count; }
    internal void RecordAccepted(long timestamp) { AcceptedFrames++; LastAcceptedTicks = timestamp; }
    /// <summary>
    /// The payload needs at least FrameLength bytes for the BlockCopy and at least 17 bytes for the
    /// read at offset 15; Raw decodes big-endian signed 16-bit values at offsets 1, 3, 7, 9, 11, 13
    /// and 15, so bytes 0x01 0x02 at offset 1 give 258.
    /// </summary>
    internal void RecordRejected(byte[] payload, string reason, long timestamp)
    { RejectedCandidates++; LastRejectedTicks = timestamp; LastRejectReason = reason; Buffer.BlockCopy(payload, 0, LastRejectedFrame, 0, LastRejectedFrame.Length);
      RejectedRightXRaw = Raw(payload, 1); RejectedRightYRaw = Raw(payload, 3); RejectedLeftXRaw = Raw(payload, 7); RejectedSaRaw = Raw(payload, 9); RejectedSbRaw = Raw(payload, 11); RejectedScRaw = Raw(payload, 13); RejectedSdRaw = Raw(payload, 15); }
    internal void RecordError(Exception error, long timestamp, bool opening = false)
    { if (opening) OpenErrorCount++; else ReadErrorCount++; LastErrorTicks = timestamp; LastReadError = error.GetType().Name + ": " + error.Message; }
    /// <summary>
    /// The original error text, when there is one, comes before the close failure message; neither
    /// error counter is incremented here.
    /// </summary>
    internal void RecordCloseError(IOException closeError, Exception originalError, long timestamp)
    { LastErrorTicks = timestamp;
      LastReadError = originalError == null ? "串口关闭失败：" + closeError.Message : originalError.GetType().Name + ": " + originalError.Message + "；串口关闭失败：" + closeError.Message; }
    internal RemoteReceiveDiagnostics Snapshot() { var copy = (RemoteReceiveDiagnostics)MemberwiseClone(); copy.LastRejectedFrame = (byte[])LastRejectedFrame.Clone(); return copy; }
    static int Raw(byte[] payload, int offset) => BinaryPrimitives.ReadInt16BigEndian(payload.AsSpan(offset, 2));
}

/// <summary>
/// Frames pass to feedback and initialization only when ultrasonic is enabled and the frame's
/// channel matches. Update always publishes with CAN available, while Disconnect publishes with it
/// unavailable so that Publish clears the stored samples.
/// </summary>
internal sealed class UltrasonicCommunication
{
    /// <summary>
    /// The feedback arrays hold six probes even though the protocol allows up to twelve; samples
    /// for probe indices 6 and above are dropped by the bound check in UltrasonicFeedback.Apply.
    /// </summary>
    internal const int ProbeCount = 6;
    private readonly ParkingCartDefinition cart;
    private readonly UltrasonicFeedback _feedback = new UltrasonicFeedback();
    private readonly UltrasonicInitialization _initialization = new UltrasonicInitialization();
    internal UltrasonicCommunication(ParkingCartDefinition cart) { this.cart = cart; }

    internal void ApplyFeedback(CanCommunication.ReceivedFrame frame, byte channel, long now)
    {
        if (!cart.EnableUltrasonic || frame.Channel != channel) return;
        _feedback.Apply(frame.Id, frame.Data, now);
        _initialization.Observe(frame.Id, frame.Data, now);
    }

    /// <summary>
    /// receiveBoundary becomes the earliest timestamp at which 0x401 replies count for a newly
    /// begun phase, so replies that arrived before the command was sent are ignored.
    /// </summary>
    internal void Update(CanCommunication can, byte channel, bool canReady, long now, long receiveBoundary)
    {
        _initialization.Update(cart, canReady, now, receiveBoundary,
            payload => SendCommand(can, channel, payload));
        cart.UltrasonicInitializationStatus = _initialization.Status;
        _feedback.Publish(cart, true);
    }
    internal void ClearFeedback() { _feedback.Clear(); }
    internal void Invalidate() { _feedback.Clear(); ResetInitialization(); }
    internal void Disconnect() { ResetInitialization(); _feedback.Publish(cart, false); }

    /// <summary>
    /// A failed TrySend becomes an IOException, which UltrasonicInitialization.Send catches and
    /// turns into the Failed phase.
    /// </summary>
    static void SendCommand(CanCommunication can, byte channel, byte[] payload)
    {
        int status;
        if (!can.TrySend(channel, UltrasonicProtocol.CommandId, payload, out status))
            throw new IOException("CAN通道" + channel + "超声波命令发送失败：" + status);
    }

    /// <summary>
    /// The reset status depends on whether ultrasonic is enabled, and it is copied to the cart at
    /// once so the published status matches the reset state.
    /// </summary>
    void ResetInitialization()
    {
        _initialization.Reset(cart.EnableUltrasonic ? "CAN未连接或反馈不可用" : "未启用");
        cart.UltrasonicInitializationStatus = _initialization.Status;
    }
}

internal static class UltrasonicProtocol
{
    internal const int MaxProbeCount = 12;
    internal const uint CommandId = 0x301u;
    internal const uint ReplyId = 0x401u;

    internal static byte[] CreateQuery() { return new byte[] { 0xE8, 0x01, 0x01, 0xE8, 0, 0, 0, 0 }; }

    /// <summary>
    /// Only the last two bytes depend on the probe count: every count from 1 to 8 yields the same
    /// payload, and 9 to 12 yield the other variant.
    /// </summary>
    internal static byte[] CreateMatrixSetting(int probeCount)
    {
        if (probeCount < 1 || probeCount > MaxProbeCount) throw new ArgumentOutOfRangeException("probeCount");
        var payload = new byte[] { 0xE8, 0x99, 0xAD, 0x4C, 0x4C, 0x60, 0, 0 };
        payload[6] = probeCount <= 8 ? (byte)0x17 : (byte)0x19;
        payload[7] = probeCount <= 8 ? (byte)0xAB : (byte)0xA5;
        return payload;
    }

    /// <summary>
    /// Any 8-byte frame whose bytes 2 to 7 are all zero is accepted; bytes 0 and 1 are not checked.
    /// </summary>
    internal static bool IsQueryReply(ReadOnlySpan<byte> data)
    {
        if (data.Length != 8) return false;
        for (int i = 2; i < data.Length; i++) if (data[i] != 0) return false;
        return true;
    }

    /// <summary>
    /// Id 0x6DF maps data bytes to probes 0 to 7 and 0x6E0 maps them to probes 8 to 11, so data
    /// byte i belongs to probe firstIndex + i; other ids give a count of 0 and false.
    /// </summary>
    internal static bool TryParse(uint id, ReadOnlySpan<byte> data, out int firstIndex, out int count)
    {
        firstIndex = count = 0;
        if (data.Length != 8) return false;
        var ranges = id == 0x6DFu ? new ValueTuple<int, int>(0, 8) : id == 0x6E0u ? new ValueTuple<int, int>(8, 4) : new ValueTuple<int, int>(0, 0);
        firstIndex = ranges.Item1;
        count = ranges.Item2;
        return count != 0;
    }

    /// <summary>
    /// Raw 0 and 2 are rejected with meters left at -1; any other value is read as centimeters, so
    /// 150 gives 1.5 m and 1 gives a valid 0.01 m.
    /// </summary>
    internal static bool TryGetDistance(byte raw, out float meters, out string status)
    {
        meters = -1f;
        if (raw == 0) { status = "探头通信失败"; return false; }
        if (raw == 2) { status = "盲区"; return false; }
        meters = raw / 100f; status = "有效"; return true;
    }
}

internal sealed class UltrasonicFeedback
{
    readonly byte[] _raw = new byte[UltrasonicCommunication.ProbeCount];
    readonly long[] _timestamps = new long[UltrasonicCommunication.ProbeCount];

    internal void Clear() { Array.Clear(_raw, 0, _raw.Length); Array.Clear(_timestamps, 0, _timestamps.Length); }

    /// <summary>
    /// Non-positive timestamps are ignored so that zero keeps meaning never received; for id 0x6E0
    /// the first index is 8, which is past the six-slot array, so nothing is written.
    /// </summary>
    internal void Apply(uint id, byte[] data, long timestamp)
    {
        int first, count;
        if (timestamp <= 0 || !UltrasonicProtocol.TryParse(id, data, out first, out count)) return;
        for (int i = 0; i < count && first + i < _raw.Length; i++) { _raw[first + i] = data[i]; _timestamps[first + i] = timestamp; }
    }

    /// <summary>
    /// New arrays are built on every call, so earlier arrays handed to the cart are never changed.
    /// A global condition (disabled, no CAN, or a non-positive timeout) overrides each probe's
    /// state and makes every probe invalid.
    /// </summary>
    internal void Publish(ParkingCartDefinition cart, bool canAvailable)
    {
        if (!cart.EnableUltrasonic || !canAvailable) Clear();
        string global = null;
        if (!cart.EnableUltrasonic) global = "未启用"; else if (!canAvailable) global = "CAN未连接"; else if (cart.UltrasonicFeedbackTimeoutMilliseconds <= 0) global = "超时配置无效";
        long now = Stopwatch.GetTimestamp();
        var distances = new float[_raw.Length]; var valid = new bool[_raw.Length]; var states = new string[_raw.Length];
        var raw = new int[_raw.Length]; var ages = new double[_raw.Length]; int fresh = 0, accepted = 0;
        for (int i = 0; i < distances.Length; i++)
        {
            // A timestamp later than now counts as not received, so a negative age is never
            // published.
            bool received = _timestamps[i] > 0 && _timestamps[i] <= now;
            raw[i] = received ? _raw[i] : -1;
            ages[i] = received ? Stopwatch.GetElapsedTime(_timestamps[i], now).TotalMilliseconds : -1;
            distances[i] = -1;
            // states[i] keeps the TryGetDistance text only when no later condition replaces it;
            // unreceived probes get their text from the next branches.
            bool sample = false; if (received) sample = UltrasonicProtocol.TryGetDistance(_raw[i], out distances[i], out states[i]);
            // With a 500 ms timeout, a sample 320 ms old is fresh and one 600 ms old is reported
            // as stale.
            bool withinTimeout = received && ages[i] <= cart.UltrasonicFeedbackTimeoutMilliseconds;
            if (withinTimeout) fresh++;
            if (global != null) states[i] = global; else if (!received) states[i] = "未收到反馈"; else if (!withinTimeout) states[i] = "过期";
            // A probe is valid only with no global condition, a fresh sample and a raw value that
            // decodes to a distance.
            valid[i] = global == null && withinTimeout && sample;
            if (valid[i]) accepted++;
        }
        cart.UltrasonicDistancesMeters = distances; cart.UltrasonicValid = valid; cart.UltrasonicProbeStates = states;
        cart.UltrasonicRawCentimeters = raw; cart.UltrasonicFrameAgesMs = ages;
        cart.UltrasonicSampleTicks = (long[])_timestamps.Clone();
        // The summary shows fresh probes and valid distances out of six when no global condition
        // applies.
        cart.UltrasonicStatus = global ?? ("有反馈" + fresh + "/" + distances.Length + "路，有效距离" + accepted + "路");
    }
}

/// <summary>
/// Idle moves to Listening for 2 s; fresh matrix data completes the sequence from any phase.
/// Otherwise, with auto-configure on, a query is sent, a reply is awaited for 2 s, then the matrix
/// setting is sent and data is awaited for 5 s; a failure stays in Failed until Reset.
/// </summary>
internal sealed class UltrasonicInitialization
{
    enum Phase { Idle, Listening, WaitingQueryReply, WaitingMatrixData, Complete, Failed }
    Phase _phase; long _phaseStarted, _responseAfter, _lastMatrixAt, _queryReplyAt;
    int _probeCount; bool _autoConfigure, _echoReceived; byte[] _setting;
    internal string Status { get; private set; } = "未启动";
    internal void Reset(string status = "未启动")
    {
        _phase = Phase.Idle; _phaseStarted = _responseAfter = _lastMatrixAt = _queryReplyAt = 0;
        _setting = null; _echoReceived = false; Status = status;
    }

    /// <summary>
    /// Matrix frames update _lastMatrixAt in any phase, but 0x401 frames count only once their
    /// timestamp reaches the boundary set by Begin.
    /// </summary>
    internal void Observe(uint id, byte[] data, long timestamp)
    {
        if (timestamp <= 0) return;
        if (UltrasonicProtocol.TryParse(id, data, out _, out _)) _lastMatrixAt = timestamp;
        if (id != UltrasonicProtocol.ReplyId || timestamp < _responseAfter) return;
        if (_phase == Phase.WaitingQueryReply && UltrasonicProtocol.IsQueryReply(data)) _queryReplyAt = timestamp;
        if (_setting != null && data.AsSpan().SequenceEqual(_setting)) _echoReceived = true;
    }

    internal void Update(ParkingCartDefinition cart, bool canReady, long now, long receiveBoundary, Action<byte[]> send)
    {
        if (!cart.EnableUltrasonic || !canReady) { Reset(!cart.EnableUltrasonic ? "未启用" : "CAN未连接或反馈不可用"); return; }
        // A change to auto-configure or the probe count during a sequence restarts from Idle, so
        // the next line captures the new settings.
        if (_phase != Phase.Idle && (_autoConfigure != cart.UltrasonicAutoConfigure || _probeCount != cart.UltrasonicMatrixProbeCount)) Reset();
        if (_phase == Phase.Idle) { _autoConfigure = cart.UltrasonicAutoConfigure; _probeCount = cart.UltrasonicMatrixProbeCount; _phase = Phase.Listening; _phaseStarted = now; Status = "监听矩阵数据（2秒）"; }
        // This check runs before the Failed test, so fresh matrix data also lifts a failed
        // sequence to Complete; the status depends on whether a setting was sent and its echo
        // seen.
        if (Fresh(_lastMatrixAt, now, cart.UltrasonicFeedbackTimeoutMilliseconds)) { _phase = Phase.Complete; Status = _setting == null ? "已收到矩阵数据，无需配置" : _echoReceived ? "已收到矩阵数据，配置回显已确认" : "已收到矩阵数据，未见配置回显"; return; }
        // Once Complete, stale data only changes the status text; nothing restarts without a
        // Reset.
        if (_phase == Phase.Complete) { Status = "初始化已完成，当前矩阵反馈已过期"; return; }
        if (_phase == Phase.Failed) return;
        if (!_autoConfigure) { Status = "仅监听矩阵数据（自动配置关闭）"; return; }
        // For example, a probe count of 0 or 13, or a zero timeout, fails here before any command
        // is sent.
        if (_probeCount < 1 || _probeCount > UltrasonicProtocol.MaxProbeCount || cart.UltrasonicFeedbackTimeoutMilliseconds <= 0) { Fail("超声波配置无效：探头数须为1~12，反馈期限须为正数"); return; }
        switch (_phase)
        {
            case Phase.Listening:
                if (Stopwatch.GetElapsedTime(_phaseStarted, now).TotalSeconds < 2) return;
                Begin(Phase.WaitingQueryReply, now, receiveBoundary);
                if (Send(send, UltrasonicProtocol.CreateQuery(), "查询")) Status = "等待普通测距应答0x401（2秒）";
                break;
            case Phase.WaitingQueryReply:
                // The reply must be no older than the feedback timeout, measured with the same
                // Fresh rule as matrix data.
                if (Fresh(_queryReplyAt, now, cart.UltrasonicFeedbackTimeoutMilliseconds))
                {
                    _setting = UltrasonicProtocol.CreateMatrixSetting(_probeCount);
                    Begin(Phase.WaitingMatrixData, now, receiveBoundary);
                    if (Send(send, _setting, "矩阵配置")) Status = "已发送矩阵配置，等待回显和矩阵数据（5秒）";
                }
                else if (Stopwatch.GetElapsedTime(_phaseStarted, now).TotalSeconds >= 2) Fail("查询应答超时，未发送矩阵配置；检查默认ID、供电与接线");
                break;
            case Phase.WaitingMatrixData:
                if (Stopwatch.GetElapsedTime(_phaseStarted, now).TotalSeconds >= 5) Fail(_echoReceived ? "配置回显已确认，但等待矩阵数据超时" : "等待配置回显和矩阵数据超时");
                else if (_echoReceived) Status = "配置回显已确认，等待矩阵数据";
                break;
        }
    }

    /// <summary>
    /// A zero timestamp, a timestamp after now, or a non-positive maximum age all count as not
    /// fresh.
    /// </summary>
    static bool Fresh(long timestamp, long now, int maximumAge) { return timestamp > 0 && timestamp <= now && maximumAge > 0 && Stopwatch.GetElapsedTime(timestamp, now).TotalMilliseconds <= maximumAge; }
    void Begin(Phase phase, long now, long receiveBoundary) { _phase = phase; _phaseStarted = now; _responseAfter = receiveBoundary; }
    /// <summary>
    /// Only IOException is caught; any other exception from send reaches the caller of Update.
    /// </summary>
    bool Send(Action<byte[]> send, byte[] payload, string operation)
    {
        try { send(payload); return true; }
        catch (IOException error) { Fail(operation + "发送失败：" + error.Message); return false; }
    }
    void Fail(string reason) { _phase = Phase.Failed; Status = reason; }
}

internal sealed class ManualDriveController
{
    internal enum PreparationPhase { WaitingForStop, Aligning, Ready }
    internal ParkingCartDefinition.ManualControlMode? Mode { get; private set; }
    internal PreparationPhase Preparation { get; private set; }
    ParkingCartDefinition.ManualControlMode? _pendingMode;
    long _pendingModeSince;

    /// <summary>
    /// A new or null selection only records the pending mode and its start time and returns false;
    /// the same mode must then persist for the debounce time. With 300 ms, Crab first seen at t0
    /// gives false at t0+0.2 s and true at t0+0.35 s. A negative debounce is detected only once the
    /// mode repeats.
    /// </summary>
    internal bool TryGetStableTransmitterMode(ParkingCartDefinition.ManualControlMode? selectedMode, long now, int debounceMilliseconds, out ParkingCartDefinition.ManualControlMode mode)
    {
        mode = ParkingCartDefinition.ManualControlMode.Normal;
        if (!selectedMode.HasValue || _pendingMode != selectedMode)
        {
            _pendingMode = selectedMode;
            _pendingModeSince = now;
            return false;
        }
        if (debounceMilliseconds < 0) throw new ArgumentException("遥控模式防抖时间不能为负数。");
        if (SecondsSince(_pendingModeSince, now) < debounceMilliseconds / 1000.0) return false;
        mode = selectedMode.Value;
        return true;
    }

    /// <summary>
    /// The right stick's X value is negated before use, and the left stick's X value drives
    /// rotation.
    /// </summary>
    internal static Twist2D ReadTransmitterTwist(ParkingCartDefinition cart, ParkingCartDefinition.ManualControlMode mode, float angularLimitDegreesPerSecond) =>
        CreateManualTwist(mode, -cart.TransmitterRightJoystickValX, cart.TransmitterRightJoystickValY, cart.TransmitterLeftJoystickValX, cart.TransmitterSpeed, angularLimitDegreesPerSecond, cart.ManualThetaPow, false);
    /// <summary>
    /// Switch values 1, 2 and 3 select Normal, Crab and Spin; any other value gives null, which
    /// restarts the debounce.
    /// </summary>
    internal static ParkingCartDefinition.ManualControlMode? ReadTransmitterMode(ParkingCartDefinition cart) => cart.Transmitter_SC == 1 ? ParkingCartDefinition.ManualControlMode.Normal : cart.Transmitter_SC == 2 ? ParkingCartDefinition.ManualControlMode.Crab : cart.Transmitter_SC == 3 ? ParkingCartDefinition.ManualControlMode.Spin : (ParkingCartDefinition.ManualControlMode?)null;

    /// <summary>
    /// Example: Normal, rightY 0.5 and speed 2 give vx 1.0; rotation 0.5 with power 2 and a 90°/s
    /// limit gives -0.25 × 90 = -22.5°/s, or about -0.393 rad/s. In Spin, x and y are divided by
    /// their magnitude only above 1, so x = y = 0.9 gives about 0.707 each, and virtual input
    /// zeroes translation.
    /// </summary>
    internal static Twist2D CreateManualTwist(ParkingCartDefinition.ManualControlMode mode, float rightX, float rightY, float rotationX, float speedLimit, float angularLimitDegreesPerSecond, float steeringPower, bool virtualInput)
    {
        if (!Finite(rightX) || !Finite(rightY) || !Finite(rotationX) || !Finite(steeringPower) || steeringPower <= 0) throw new ArgumentException("遥控轴值或转向幂次无效。");
        RequireNonnegative(speedLimit, "遥控线速度");
        RequireNonnegative(angularLimitDegreesPerSecond, "遥控角速度");
        double x = DeadZone(rightX), y = DeadZone(rightY), rotation = DeadZone(rotationX);
        double hatMagnitude = System.Math.Max(1.0, System.Math.Sqrt(x * x + y * y));
        double angular = -System.Math.Sign(rotation) * System.Math.Pow(System.Math.Abs(rotation), steeringPower) * angularLimitDegreesPerSecond * System.Math.PI / 180;
        switch (mode)
        {
            case ParkingCartDefinition.ManualControlMode.Normal: return new Twist2D(y * speedLimit, 0, angular);
            case ParkingCartDefinition.ManualControlMode.Crab: return new Twist2D(0, y * speedLimit, angular);
            case ParkingCartDefinition.ManualControlMode.Spin:
                return new Twist2D(virtualInput ? 0 : y / hatMagnitude * speedLimit, virtualInput ? 0 : -x / hatMagnitude * speedLimit, angular);
            default: throw new ArgumentException("单车遥控不支持该驾驶模式。");
        }
    }
    /// <summary>
    /// Values within ±0.2 become zero and others are only clamped to [-1, 1] without rescaling, so
    /// 0.25 stays 0.25.
    /// </summary>
    internal static double DeadZone(float value) { return System.Math.Abs(value) <= 0.2f ? 0 : Clamp(value, -1, 1); }

    /// <summary>
    /// A new mode always restarts preparation from waiting for the wheels to stop.
    /// </summary>
    internal void BeginMode(ParkingCartDefinition.ManualControlMode mode)
    {
        Mode = mode; Preparation = PreparationPhase.WaitingForStop;
    }
    /// <summary>
    /// Item2 of each feedback pair is compared with the stop tolerance, and false is returned while
    /// any wheel is moving. During Aligning, Spin uses PrepareSpin and Crab or Normal align to π/2
    /// or 0; those targets are returned with true. The twist is used only once preparation has
    /// reached Ready.
    /// </summary>
    internal bool TryGenerateTargets(MultiWheelChassisAdapter adapter, Twist2D twist, (double, double)[] feedback, double solverStepSeconds, out MultiWheelChassisAdapter.Setpoint targets)
    {
        targets = null;
        if (Preparation == PreparationPhase.WaitingForStop)
        {
            foreach (var wheel in feedback) if (Math.Abs(wheel.Item2) > adapter.StoppedSpeedToleranceMetersPerSecond) return false;
            Preparation = PreparationPhase.Aligning;
        }
        if (Preparation == PreparationPhase.Aligning)
        {
            targets = Mode == ParkingCartDefinition.ManualControlMode.Spin ? adapter.PrepareSpin(1, feedback, solverStepSeconds) : adapter.PrepareParallelDirection(Mode == ParkingCartDefinition.ManualControlMode.Crab ? Math.PI / 2 : 0, feedback, solverStepSeconds);
            if (targets.Status == MultiSteerSetpointStatus.Prepared) Preparation = PreparationPhase.Ready;
        }
        else targets = adapter.Compute(twist, feedback, solverStepSeconds);
        return true;
    }
    /// <summary>
    /// Clearing the mode here forces a new BeginMode before driving resumes, while ResetInputMode
    /// clears only the pending selection so the debounce starts over.
    /// </summary>
    internal void ResetPreparation() { Mode = null; Preparation = PreparationPhase.WaitingForStop; }
    internal void ResetInputMode() { _pendingMode = null; }
    static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    static double Clamp(double value, double min, double max) { return Math.Max(min, Math.Min(max, value)); }
    /// <summary>
    /// The difference is in Stopwatch ticks and is divided by Stopwatch.Frequency to give seconds.
    /// </summary>
    static double SecondsSince(long timestamp, long now) { return (now - timestamp) / (double)Stopwatch.Frequency; }
    static void RequireNonnegative(double value, string name) { if (!Finite(value) || value < 0) throw new ArgumentException(name + "无效。"); }
}
