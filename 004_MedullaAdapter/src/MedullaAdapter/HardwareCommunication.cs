/*
 * Connects the cart model to its motor drives over two CAN channels: one routed for the drive
 * motors, and one for the arms and the ultrasonic sensors. Initialize opens the device and builds
 * the channel routing. Each control cycle then calls ReadFeedback, which drains a bounded snapshot
 * of received frames into motor, ultrasonic and node-guard state. WriteTargets follows and uses
 * latched faults, reset requests, the drive/arm interlock and readiness to choose motion, arm or
 * stop commands, and it always services node-guard polling. Mutable hardware state is guarded by
 * _hardwareSync. Dispose runs a staged, time-limited stop before closing connections; explicit
 * calls, ProcessExit, Ctrl+C or SIGTERM can all reach it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using MDCSToolBox.CAN;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter;

/// <summary>
/// Callers must run Initialize before ReadFeedback or WriteTargets do anything, because both return
/// early while the CAN connection is not open. After Dispose completes, Initialize throws
/// ObjectDisposedException.
/// </summary>
internal sealed class HardwareCommunication : IDisposable
{
    private const int DriveMotorCount = MotorSlots.DriveCount;
    private const int MotorCount = MotorSlots.Count;
    private const int LeftArmIndex = MotorSlots.LeftArmIndex;
    private const int RightArmIndex = MotorSlots.RightArmIndex;
    /// <summary>
    /// Caps the frames taken per Receive call. With the four passes allowed per channel, a cycle
    /// reads at most 200 frames per channel. A snapshot of 230 frames leaves 30 unread, and that
    /// marks the backlog.
    /// </summary>
    private const int ReceiveBatchLimit = 50;
    private const uint NodeGuardBase = 0x700u;
    private const uint StatusBase = 0x180u;
    private const uint MotionBase = 0x280u;
    private const ushort ControlWordEnableOperation = MotorProtocol.EnableOperationControlWord;
    private const ushort ControlWordShutdown = MotorProtocol.ShutdownControlWord;
    private const ushort CommunicationFaultCode = 0x8100;
    private readonly ParkingCartDefinition cart;
    private CanCommunication? _canCommunication;
    private CanRouting? _canRouting;
    private readonly ArmDriveInterlock _driveArmInterlock = new();
    /// <summary>
    /// These per-pass raw frame counts are used only for the backlog diagnostic. ReadFeedback fills
    /// them with -1 so passes that never ran are visible. Their length of four also sets the pass
    /// limit.
    /// </summary>
    private readonly int[] _driveReceiveCounts = new int[4];
    private readonly int[] _armReceiveCounts = new int[4];
    /// <summary>
    /// Indexed directly by channel number, which ValidateHardwareConfiguration restricts to 0 or 1.
    /// </summary>
    private readonly int[] _receiveSnapshotCounts = new int[2];
    private readonly int[] _receiveRemainingCounts = new int[2];
    private readonly UltrasonicCommunication _ultrasonic;
    private readonly MotorCommunication _motors;
    /// <summary>
    /// Timestamp of the previous CAN read. It is 0 until the first read, and a gap at or beyond the
    /// motor feedback timeout invalidates all feedback.
    /// </summary>
    private long _lastCanReadTimestamp;
    /// <summary>
    /// Frames are applied with this value as their feedback time, not the moment they arrive. It
    /// only advances to the read time of a cycle that fully drained both channels, and it is 0
    /// right after Initialize.
    /// </summary>
    private long _canFeedbackAfterTimestamp;
    /// <summary>
    /// While true, received frames are logged as discarded instead of applied. Initialize, read
    /// gaps, receive failures and undrained snapshots set it, and only a fully drained read clears
    /// it.
    /// </summary>
    private bool _discardCanBacklog;
    /// <summary>
    /// Latched by a manual disable from M or C. Only a manual or startup reset clears it.
    /// </summary>
    private bool _driversDisabled;
    /// <summary>
    /// Holds the previous combined reset-button level, so a held button produces a single reset
    /// edge.
    /// </summary>
    private bool _resetWasRequested;
    /// <summary>
    /// An int so RequestMotorReset can set it with Interlocked from other threads. WriteTargets
    /// clears it only on a cycle that actually applied a reset.
    /// </summary>
    private int _motorResetPending;
    private bool _sendFailed;
    private bool _exitRegistered;
    /// <summary>
    /// Serializes Dispose separately from _hardwareSync. This lets the stop loop take _hardwareSync
    /// once per cycle instead of holding it across its sleeps.
    /// </summary>
    private readonly object _shutdownSync = new();
    internal volatile bool HardwareShutdownRequested;
    internal IORoutine? NetworkIoRoutine;
    internal BatteryCommunication? BatteryRoutine;
    private CanNodeGuard? _nodeGuard;
    private System.Runtime.InteropServices.PosixSignalRegistration? _terminationSignal;
    internal volatile bool HardwareShutdownComplete;
    /// <summary>
    /// Defaults to Pending, so the startup reset is considered once per instance.
    /// </summary>
    private StartupResetState _startupResetState;
    private long _startupResetSentAt;
    private readonly object _hardwareSync = new();
    private readonly RemoteCommunication _remoteCommunication = new(null);

    internal HardwareCommunication(ParkingCartDefinition cart)
    {
        this.cart = cart ?? throw new ArgumentNullException(nameof(cart));
        _motors = new MotorCommunication(cart);
        _ultrasonic = new UltrasonicCommunication(cart);
    }

    internal void AttachNetworkIo(IORoutine routine) =>
        NetworkIoRoutine = routine ?? throw new ArgumentNullException(nameof(routine));

    internal void AttachBattery(BatteryCommunication routine) =>
        BatteryRoutine = routine ?? throw new ArgumentNullException(nameof(routine));

    /// <summary>
    /// Reinitializes from any prior state. It sends a best-effort shutdown over the old connection,
    /// clears feedback and arm state, closes everything, then opens both channels. Failures are
    /// recorded as wheel-speed faults and status text rather than thrown, and State stays -1 unless
    /// the open succeeds.
    /// </summary>
    internal void Initialize()
    {
        lock (_hardwareSync)
        {
            ObjectDisposedException.ThrowIf(HardwareShutdownRequested, cart);
            // The shutdown is sent before CloseConnections while the previous connection, if any,
            // can still transmit.
            _motors.SendShutdownBestEffort(_canCommunication, _canRouting);
            cart.ResetSteeringFeedback();
            _motors.ClearFeedback();
            _motors.StopArms(true);
            cart.State = -1;
            _sendFailed = false;
            try
            {
                CloseConnections();
                // The node guard is created before the ghost-mode return, so its status is
                // published even in simulation.
                InitializeNodeGuard();
                if (cart.GhostMode) { cart.HardwareCommunicationStatus = "仿真模式，未连接硬件"; return; }
                ValidateHardwareConfiguration();
                _canCommunication = new CanCommunication();
                _canCommunication.Open(cart.CanDeviceType, cart.CanDeviceIndex, [cart.DriveCanChannel, cart.ArmCanChannel]);
                // The routing takes the channels as bytes. Validation has already limited them to
                // 0 or 1, so the unchecked cast cannot wrap.
                _canRouting = new(unchecked((byte)cart.DriveCanChannel), unchecked((byte)cart.ArmCanChannel));
                foreach (var channel in _canRouting.Channels)
                {
                    // Sends one 8-byte frame with identifier 0 on each routed channel as a startup
                    // transmission. If either send fails, the whole open is abandoned through the
                    // catch.
                    if (!_canCommunication.TrySend(channel, 0, [1, 0, 0, 0, 0, 0, 0, 0], out var status))
                        throw new IOException($"CAN通道{channel}启动失败：{status}");
                }
                _lastCanReadTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // The first read after opening discards whatever was queued, and the feedback
                // boundary stays 0 until a read fully drains both channels.
                _canFeedbackAfterTimestamp = 0L; _discardCanBacklog = true;
                cart.HardwareCommunicationStatus = "CAN已打开，等待电机反馈";
                cart.State = 0;
                // Exit and signal handlers are registered only after a successful open, and only
                // once per instance until Dispose removes them.
                if (!_exitRegistered) { AppDomain.CurrentDomain.ProcessExit += OnProcessExit; RegisterShutdownSignals(); _exitRegistered = true; }
            }
            catch (Exception ex)
            {
                try
                {
                    // If closing also fails, the cleanup message replaces the initialization
                    // message and the method returns without recording the original error.
                    CloseConnections();
                }
                catch (Exception cleanupEx)
                {
                    cart.HardwareCommunicationStatus = "CAN释放失败：" + cleanupEx.Message;
                    cart.RecordWheelSpeedFault(cart.HardwareCommunicationStatus, "CanInitialize"); return;
                }
                cart.HardwareCommunicationStatus = "CAN初始化失败：" + ex.Message;
                cart.RecordWheelSpeedFault(cart.HardwareCommunicationStatus, "CanInitialize");
            }
        }
    }

    /// <summary>
    /// Runs on every read and write, so a configuration edit while running throws into those
    /// methods' failure paths. For example, DriveCanChannel 0 with ArmCanChannel 1 passes, but 1
    /// and 1 fails. Changing channels while the connection is open fails until Initialize rebuilds
    /// the routing.
    /// </summary>
    private void ValidateHardwareConfiguration()
    {
        if (cart.CanDeviceType <= 0 || cart.CanDeviceIndex < 0 || cart.DriveCanChannel is < 0 or > 1 || cart.ArmCanChannel is < 0 or > 1 || cart.DriveCanChannel == cart.ArmCanChannel)
            throw new InvalidOperationException("请配置VCI设备类型、设备索引及两个不同的USB-CAN通道（0或1）。");
        if (_canCommunication?.IsOpen is true && (_canRouting is null || !_canRouting.Matches(cart)))
            throw new InvalidOperationException("修改CAN通道后须重新初始化硬件。");
        _motors.ValidateConfiguration();
    }

    /// <summary>
    /// Reads remote feedback first, then CAN feedback. The optional timing object receives lock
    /// wait, start ticks and durations for both phases, even when a phase throws.
    /// </summary>
    internal void ReadFeedback(ControlCycleTiming? timing = null)
    {
        long hardwareLockRequestedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_hardwareSync)
        {
            if (timing is not null) timing.HardwareLockWaitMs =
                ControlCycleTiming.Elapsed(hardwareLockRequestedAt, System.Diagnostics.Stopwatch.GetTimestamp());
            // After shutdown has been requested, no feedback is read, so the stop sequence owns
            // the receive queues.
            if (HardwareShutdownRequested) return;
            long remoteReadStart = System.Diagnostics.Stopwatch.GetTimestamp();
            if (timing is not null) timing.RemoteReadStartTicks = remoteReadStart;
            // A remote read exception propagates to the caller after its duration is recorded, and
            // the CAN phase is skipped.
            try { _remoteCommunication.ReadFeedback(cart); }
            finally
            {
                if (timing is not null) timing.RemoteReadMs =
                    ControlCycleTiming.Elapsed(remoteReadStart, System.Diagnostics.Stopwatch.GetTimestamp());
            }
            long canReadStart = System.Diagnostics.Stopwatch.GetTimestamp();
            if (timing is not null) timing.CanFeedbackStartTicks = canReadStart;
            try
            {
            // Checked every cycle, even without CAN, so any motion request cancels a pending or
            // confirming startup reset.
            ObserveStartupMotionRequest();
            // In simulation or without an open connection, the ultrasonic link is dropped and no
            // CAN frames are read.
            if (_canCommunication?.IsOpen != true || cart.GhostMode) { _ultrasonic.Disconnect(); return; }
            if (!cart.EnableUltrasonic) _ultrasonic.ClearFeedback();
            // -1 marks passes and channels not serviced in this cycle, as shown in the backlog
            // diagnostic.
            Array.Fill(_driveReceiveCounts, -1);
            Array.Fill(_armReceiveCounts, -1);
            Array.Fill(_receiveSnapshotCounts, -1);
            Array.Fill(_receiveRemainingCounts, -1);
            int faultedChannel = -1;
            double readGapMs = 0d;
            try
            {
                ValidateHardwareConfiguration();
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                _nodeGuard?.Check(now);
                // Example: with a 100 ms feedback timeout, a previous read at T and this one at
                // T+120 ms give a gap of 120. That discards this cycle's frames and invalidates
                // feedback before reading.
                readGapMs = _lastCanReadTimestamp == 0L ? 0 :
                    System.Diagnostics.Stopwatch.GetElapsedTime(_lastCanReadTimestamp, now).TotalMilliseconds;
                if (_lastCanReadTimestamp != 0L && readGapMs >= cart.MotorFeedbackTimeoutMilliseconds)
                {
                    _discardCanBacklog = true;
                    InvalidateCanFeedback(FormattableString.Invariant(
                        $"CAN读取间隔{readGapMs:F1}ms达到反馈超时{cart.MotorFeedbackTimeoutMilliseconds}ms"));
                }
                _lastCanReadTimestamp = now;
                bool drained = true;
                foreach (var channel in _canRouting!.Channels)
                {
                    // Remembered so a receive exception can name the channel that was being read.
                    faultedChannel = channel;
                    int[] receiveCounts = channel == _canRouting.DriveChannel ? _driveReceiveCounts : _armReceiveCounts;
                    // The queue size is sampled once. Frames that arrive during the passes stay
                    // for the next cycle instead of prolonging this one.
                    int remainingBeforeRead = _canCommunication.GetReceiveCount(channel);
                    _receiveSnapshotCounts[channel] = remainingBeforeRead;
                    for (int pass = 0; pass < receiveCounts.Length && remainingBeforeRead > 0; pass++)
                    {
                        // Limit every read to the snapshot already available so newer frames cannot
                        // extend the same service interval.
                        var receive = _canCommunication.Receive(channel, Math.Min(remainingBeforeRead, ReceiveBatchLimit));
                        receiveCounts[pass] = receive.RawFrameCount;
                        if (receive.NativeResult < 0) throw new IOException($"CAN通道{channel}接收失败：返回码={receive.NativeResult}");
                        foreach (var frame in receive.Frames)
                        {
                            // The discard decision uses the flag as it stood before this read.
                            // Applied frames are stamped with the last drained boundary, not the
                            // current time.
                            if (!_discardCanBacklog) ApplyCanFeedback(frame, _canFeedbackAfterTimestamp, _driveArmInterlock);
                            cart.RecordWheelSpeedCanFrame(
                                frame.Channel,
                                frame.Id,
                                frame.Data,
                                transmit: false,
                                discarded: _discardCanBacklog,
                                feedbackTimestamp: _canFeedbackAfterTimestamp);
                        }
                        // A pass returning no frames ends the loop to avoid spinning. Any
                        // remaining count then keeps the channel undrained.
                        if (receive.RawFrameCount == 0) break;
                        // Example: a snapshot of 120 reads 50, 50 and 20, leaving 0. A snapshot of
                        // 260 still has 60 after four passes.
                        remainingBeforeRead -= receive.RawFrameCount;
                    }
                    _receiveRemainingCounts[channel] = remainingBeforeRead;
                    drained &= remainingBeforeRead == 0;
                }
                // An undrained snapshot makes the next cycle discard as well. A full drain moves
                // the boundary to this read, so the next cycle applies frames stamped with it.
                _discardCanBacklog = !drained;
                if (_discardCanBacklog)
                {
                    InvalidateCanFeedback(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"CAN快照未读完：通道{_canRouting.DriveChannel}=[{string.Join(",", _driveReceiveCounts)}];" +
                        $"通道{_canRouting.ArmChannel}=[{string.Join(",", _armReceiveCounts)}];" +
                        $"快照=[{string.Join(",", _receiveSnapshotCounts)}];" +
                        $"剩余=[{string.Join(",", _receiveRemainingCounts)}];" +
                        $"读取间隔{readGapMs:F1}ms"));
                    cart.HardwareCommunicationStatus = "CAN反馈积压，等待新的实时样本";
                }
                else _canFeedbackAfterTimestamp = now;
            }
            catch (Exception ex)
            {
                // A failed but partially completed read still leaves stale interlock evidence.
                _discardCanBacklog = true;
                InvalidateCanFeedback($"CAN接收失败（通道{faultedChannel}）：{ex.Message}");
                cart.HardwareCommunicationStatus = "CAN反馈失败：" + ex.Message;
            }
            // Runs after both success and failure of the read, telling the ultrasonic logic
            // whether feedback is currently live.
            _ultrasonic.Update(_canCommunication, _canRouting.ArmChannel, !_discardCanBacklog,
                System.Diagnostics.Stopwatch.GetTimestamp(), _canFeedbackAfterTimestamp);
            }
            finally
            {
                if (timing is not null) timing.CanFeedbackMs = ControlCycleTiming.Elapsed(
                    canReadStart, System.Diagnostics.Stopwatch.GetTimestamp());
            }
        }
    }

    /// <summary>
    /// Clears motor, steering and ultrasonic feedback and fails the node guard, so readiness drops
    /// until fresh frames arrive. It also records the reason, counts the reset and logs a fault.
    /// </summary>
    private void InvalidateCanFeedback(string reason)
    {
        _motors.ClearFeedback();
        FailNodeGuard(reason);
        cart.ResetSteeringFeedback();
        _ultrasonic.Invalidate();
        cart.CanFeedbackResetReason = reason;
        cart.CanFeedbackResetCount++;
        cart.RecordWheelSpeedFault(reason, "CanReceive");
    }

    /// <summary>
    /// Frames that map to a node-guard identifier go only to the guard. All others are offered
    /// first to the ultrasonic logic, then to the motors. The interlock argument is omitted by the
    /// shutdown reader.
    /// </summary>
    private void ApplyCanFeedback(
        CanCommunication.ReceivedFrame frame, long now, ArmDriveInterlock? interlock = null)
    {
        int guardIndex = MotorIndex(frame.Channel, frame.Id, NodeGuardBase);
        if (guardIndex >= 0)
        {
            _nodeGuard?.Observe(guardIndex, frame.Data, now, System.Diagnostics.Stopwatch.GetTimestamp());
            PublishNodeGuard();
            return;
        }
        _ultrasonic.ApplyFeedback(frame, _canRouting!.ArmChannel, now);
        _motors.ApplyFeedback(frame, _canRouting, now, interlock);
    }

    /// <summary>
    /// Returns -1 when no routing exists, that is, before Initialize or after CloseConnections.
    /// </summary>
    internal int MotorIndex(int channel, uint id, uint offset)
    {
        return _canRouting?.MotorIndex(channel, id, offset) ?? -1;
    }

    internal static string GetMotorName(int index) => MotorSlots.Name(index);

    internal static int MotorNodeId(int index) => MotorSlots.NodeId(index);

    /// <summary>
    /// Command readiness covers permission, node guard, network IO, motor faults and interlock
    /// failure, but not drive feedback freshness. Because CheckNodeGuardReady republishes status,
    /// reading this property updates cart fields.
    /// </summary>
    internal bool CommandReady { get { lock (_hardwareSync) return CanCheckMotionPermission && CheckNodeGuardReady() && RemainingCommandConditionsReady; } }

    /// <summary>
    /// Adds fresh, enabled drive feedback and an inactive interlock to CommandReady.
    /// </summary>
    internal bool MotionReady
    {
        get
        {
            lock (_hardwareSync)
                return CommandReady && DriveFeedbackReady;
        }
    }

    private bool CanCheckMotionPermission =>
        !HardwareShutdownRequested && !cart.GhostMode && _canCommunication?.IsOpen == true &&
        !_driversDisabled && !_sendFailed &&
        !StartupResetBlocksCommands;

    private bool RemainingCommandConditionsReady =>
        cart.NetworkIoFeedbackValid &&
        !_motors.HasFault() && !DriveArmInterlockFailed;

    /// <summary>
    /// Always false while the drive/arm interlock is active, so drive motion cannot be commanded
    /// during it.
    /// </summary>
    private bool DriveFeedbackReady =>
        !DriveArmInterlockActive &&
        _motors.FeedbackFresh(0, DriveMotorCount) && _motors.Enabled(0, DriveMotorCount);

    /// <summary>
    /// Uses the readiness already published to the cart instead of re-evaluating the guard, so
    /// diagnostics do not republish status.
    /// </summary>
    private bool PublishedNodeGuardReady =>
        _nodeGuard is null ? !cart.EnableCanNodeGuard : cart.CanNodeGuardReady && NodeGuardConfigurationMatches;

    private bool PublishedMotionReady => CanCheckMotionPermission && PublishedNodeGuardReady &&
        RemainingCommandConditionsReady && DriveFeedbackReady;

    internal bool MotionReadyForDiagnostics
    {
        get
        {
            lock (_hardwareSync)
                return PublishedMotionReady;
        }
    }

    internal bool ArmRequestReady { get { lock (_hardwareSync) return CommandReady && _motors.ArmsReady; } }

    /// <summary>
    /// Reads without the hardware lock. It throws when shutdown is requested or any drive motor
    /// lacks fresh status or motion feedback.
    /// </summary>
    internal void RequireFreshMotorFeedback()
    {
        if (HardwareShutdownRequested || !_motors.FeedbackFresh(0, DriveMotorCount))
            throw new InvalidOperationException("行走电机状态或速度反馈尚未到达/已过期。");
    }

    internal readonly record struct MotionDiagnostics(
        bool Ready, bool DriversDisabled, bool SendFailed, string InhibitReason, string FeedbackAgesMs);

    /// <summary>
    /// Builds an inhibit list from latches, connection state, per-motor freshness, faults and
    /// enable state, plus cart-level conditions such as emergency stop, alarms, start flags and
    /// missing PIDs. Ready reflects PublishedMotionReady alone.
    /// </summary>
    internal MotionDiagnostics GetMotionDiagnostics()
    {
        lock (_hardwareSync)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            var inhibits = new System.Collections.Generic.List<string>();
            var ages = new string[MotorCount];
            if (HardwareShutdownRequested) inhibits.Add("硬件已关闭");
            if (cart.GhostMode) inhibits.Add("仿真模式");
            if (_canCommunication?.IsOpen != true) inhibits.Add("CAN未打开");
            if (_driversDisabled) inhibits.Add("驱动断使能已锁存");
            if (_sendFailed) inhibits.Add("CAN发送失败已锁存");
            if (DriveArmInterlockActive) inhibits.Add(cart.DriveArmInterlockStatus);
            if (StartupResetBlocksCommands) inhibits.Add(cart.StartupMotorResetStatus);
            if (!PublishedNodeGuardReady) inhibits.Add(cart.CanNodeGuardStatus);
            if (!cart.NetworkIoFeedbackValid) inhibits.Add("网络IO反馈无效：" + cart.NetworkIoStatus);
            for (int motor = 0; motor < MotorCount; motor++)
            {
                var name = MotorSlots.Name(motor);
                // Produces entries like a motor name followed by ":status=12.3/motion=missing",
                // using Age for each timestamp.
                ages[motor] = name + ":status=" + Age(_motors[motor].StatusReceivedAt, now) +
                              "/motion=" + Age(_motors[motor].MotionReceivedAt, now);
                if (motor < DriveMotorCount && !_motors[motor].IsStatusFresh(
                        now, cart.MotorFeedbackTimeoutMilliseconds)) inhibits.Add(name + " 状态反馈缺失/超时");
                if (motor < DriveMotorCount && !_motors[motor].IsMotionFresh(
                        now, cart.MotorFeedbackTimeoutMilliseconds)) inhibits.Add(name + " 速度/位置反馈缺失/超时");
                if (_motors[motor].HasFault)
                    inhibits.Add(FormattableString.Invariant(
                        $"{name} 驱动故障：StateCode={_motors[motor].StatusWord}，ErrorCode={_motors[motor].ErrorCode}"));
                else if (motor < DriveMotorCount && !DriveArmInterlockActive &&
                         !MotorProtocol.IsOperationEnabled(_motors[motor].StatusWord))
                    inhibits.Add(FormattableString.Invariant(
                        $"{name} 未使能：StateCode={_motors[motor].StatusWord}"));
            }
            if (cart.State == -1 && !cart.GhostMode) inhibits.Add("车辆State=-1");
            if (cart.EmergencyPressed != 0) inhibits.Add("急停有效");
            if (cart.AlarmLevel == 2) inhibits.Add("二级报警：" + cart.AlarmInfo);
            if (cart.WaitStart) inhibits.Add("等待启动");
            if (cart.PreparaStart) inhibits.Add("启动准备中");
            if (cart.DisableFromM) inhibits.Add("M请求断使能");
            if (cart.DisableFromC) inhibits.Add("C请求断使能");
            if (cart.LeftFrontPid is null) inhibits.Add("LeftFront PID未初始化");
            if (cart.LeftRearPid is null) inhibits.Add("LeftRear PID未初始化");
            if (cart.RightFrontPid is null) inhibits.Add("RightFront PID未初始化");
            if (cart.RightRearPid is null) inhibits.Add("RightRear PID未初始化");
            return new(PublishedMotionReady, _driversDisabled, _sendFailed,
                string.Join("；", inhibits), string.Join(";", ages));
        }
    }

    /// <summary>
    /// Only marks a request. The next WriteTargets applies it if no manual disable is latched,
    /// network IO is valid and emergency stop is clear.
    /// </summary>
    internal void RequestMotorReset() => System.Threading.Interlocked.Exchange(ref _motorResetPending, 1);
    internal long LastManualResetSentAt { get; private set; }
    /// <summary>
    /// True only while motion is ready and every motor has fresh feedback. For each motor, both
    /// status and motion frames must be newer than resetSentAt, speed must be within the drive or
    /// arm stopped limit, and arms must also report the shutdown state.
    /// </summary>
    internal bool HasResetStandstillFeedback(long resetSentAt)
    {
        lock (_hardwareSync)
        {
            if (!MotionReady || !_motors.FeedbackFresh(0, MotorCount)) return false;
            for (int motor = 0; motor < MotorCount; motor++)
            {
                var feedback = _motors[motor];
                bool drive = motor < DriveMotorCount;
                float speedLimit = drive ? cart.HardwareStopSpeedRpm : cart.ArmStoppedSpeedRpm;
                if (!(feedback.StatusReceivedAt > resetSentAt && feedback.MotionReceivedAt > resetSentAt &&
                      Math.Abs(feedback.Rpm) <= speedLimit) ||
                    (!drive && !MotorProtocol.IsShutdownState(feedback.StatusWord))) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// One output cycle. It resolves reset edges and latches, runs the startup reset state machine,
    /// picks arm targets, updates the interlock, then hands one OutputRequest to the motor layer.
    /// Exceptions latch _sendFailed and attempt a stop, and node-guard polling runs in every case.
    /// </summary>
    internal void WriteTargets(
        (float Left, float Right)? localArmTargets = null,
        int clampRequestId = 0,
        (float Left, float Right)? acceptedClampTargets = null)
    {
        lock (_hardwareSync)
        {
            if (HardwareShutdownRequested || cart.GhostMode || _canCommunication?.IsOpen != true) return;
            try
            {
                ValidateHardwareConfiguration();
                ValidateNodeGuardConfiguration();
                // Rising-edge detection: true only on the first cycle any reset source is set, so
                // holding a button does not repeat the reset.
                bool resetPressed = (cart.ResetPressed || cart.ResetFromC || cart.ResetPressedFromM || cart.SimpleReset) && !_resetWasRequested;
                _resetWasRequested = cart.ResetPressed || cart.ResetFromC || cart.ResetPressedFromM || cart.SimpleReset;
                bool manualDisableLatched = cart.DisableFromM || cart.DisableFromC;
                // A manual disable latches until a reset. A reset is itself refused while the
                // disable request is present.
                if (manualDisableLatched) _driversDisabled = true;
                bool reset = (resetPressed || System.Threading.Volatile.Read(in _motorResetPending) != 0) &&
                    !manualDisableLatched && cart.NetworkIoFeedbackValid && cart.EmergencyPressed == 0;
                // A manual reset moves the startup reset state to Finished, and this call returns
                // true only on the single cycle the startup reset is sent.
                bool startupReset = TryStartupMotorReset(reset);
                bool resetCleared = reset || startupReset;
                if (resetCleared)
                {
                    // Either reset kind clears the disable and send-failure latches before stop
                    // conditions are evaluated.
                    _driversDisabled = false;
                    _sendFailed = false;
                    // A manual or startup reset clears the latched node-guard fault.
                    if (_nodeGuard?.Faulted == true) _nodeGuard.Reset();
                }
                // Evaluated before the interlock update. Interlock failure is folded in
                // afterwards.
                bool stopCommands = _driversDisabled || _sendFailed || !CheckNodeGuardReady() || !cart.NetworkIoFeedbackValid || cart.EmergencyPressed != 0 ||
                    StartupResetBlocksCommands || cart.AlarmLevel == 2 || cart.WaitStart || cart.PreparaStart;
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                bool localResetPending = cart.MotionResetPending;
                // During a pending motion reset, arm output counts as current only when the caller
                // supplied local arm targets.
                bool localArmCommandCurrent = !localResetPending || localArmTargets is not null;
                int currentClampId = cart.ClampRequestId;
                bool explicitClampId = currentClampId != 0 || clampRequestId != 0;
                // Example: cart ClampRequestId 5, a call with clampRequestId 5, accepted targets
                // (0.3, -0.3), and clamp allowed from C select those targets. An id mismatch
                // selects (0, 0). With no ids and no pending reset, SpeedLArm and SpeedRArm pass
                // through unchanged, and supplied local targets always win.
                bool clampAllowed = !localResetPending && cart.ClampMotionAllowedFromC &&
                    (!explicitClampId || (currentClampId == clampRequestId && acceptedClampTargets is not null));
                (float Left, float Right) remoteArmTargets = localResetPending || explicitClampId
                    ? localArmTargets ?? (clampAllowed ? acceptedClampTargets ?? (0f, 0f) : (0f, 0f))
                    : (cart.SpeedLArm, cart.SpeedRArm);
                bool activeClampCommand = clampAllowed ||
                    remoteArmTargets.Left != 0f || remoteArmTargets.Right != 0f;
                bool interlockApplies = DriveArmInterlockActive;
                _motors.UpdateInterlock(_driveArmInterlock, stopCommands, resetCleared,
                    _driversDisabled, _sendFailed, now, activeClampCommand);
                // The interlock counts if it was active before or became active during the update,
                // so drive targets are cleared on the transition cycle too.
                interlockApplies |= DriveArmInterlockActive;
                stopCommands |= DriveArmInterlockFailed;
                if (interlockApplies) _driveArmInterlock.ClearDriveTargets(cart);
                // Neither motion nor arms are enabled on a cycle that applied a reset.
                bool motionReady = localArmCommandCurrent && !stopCommands && !resetCleared &&
                    !interlockApplies && MotionReady;
                bool armReady = localArmCommandCurrent && !stopCommands && !resetCleared && InterlockAllowsArms && ArmRequestReady;
                _motors.WriteTargets(_canCommunication, _canRouting!, _driveArmInterlock,
                    new MotorCommunication.OutputRequest(
                        stopCommands, motionReady, armReady, reset, startupReset, now, remoteArmTargets));
                // The pending request survives cycles where the reset was blocked, and is cleared
                // once a reset of either kind went out.
                if (resetCleared) System.Threading.Interlocked.Exchange(ref _motorResetPending, 0);
                if (reset)
                {
                    // Timestamp that HasResetStandstillFeedback compares feedback against.
                    LastManualResetSentAt = System.Diagnostics.Stopwatch.GetTimestamp();
                    cart.BeginMotionReset();
                }
                // DisableFromM is consumed once per write after latching _driversDisabled.
                // DisableFromC is left as set.
                cart.DisableFromM = false;
                PublishCommunicationStatus(motionReady, armReady);
            }
            catch (Exception ex)
            {
                // Any failure latches the send failure, fails an active interlock and the node
                // guard, then makes a best-effort shutdown send.
                _sendFailed = true; if (_driveArmInterlock.Active)
                    _driveArmInterlock.Fail(cart, ex.Message, System.Diagnostics.Stopwatch.GetTimestamp());
                FailNodeGuard(ex.Message);
                cart.HardwareCommunicationStatus = "CAN发送已停车：" + ex.Message;
                _motors.SendShutdownBestEffort(_canCommunication, _canRouting);
                cart.RecordWheelSpeedFault(cart.HardwareCommunicationStatus, "CanSend");
            }
            finally
            {
                // Guard polling runs after both success and failure. The receive boundary is 0
                // while frames are being discarded.
                SendNodeGuardRequests(_discardCanBacklog ? 0L : _canFeedbackAfterTimestamp);
            }
        }
    }

    /// <summary>
    /// The status starts with the interlock text, or a chassis normal or stopped message, then arm
    /// readiness and both arm enable states. Guard and startup-reset text are appended when
    /// configured.
    /// </summary>
    private void PublishCommunicationStatus(bool allowMotion, bool allowArms)
    {
        cart.HardwareCommunicationStatus = (DriveArmInterlockActive ? cart.DriveArmInterlockStatus :
            allowMotion ? "底盘正常" : "底盘停车/等待有效反馈或使能") +
            (allowArms ? string.Empty : "；夹臂请求许可未就绪") +
            "；左夹臂：" + cart.LeftArmEnableStatus + "；右夹臂：" + cart.RightArmEnableStatus;
        if (_nodeGuard is not null) cart.HardwareCommunicationStatus += "；" + cart.CanNodeGuardStatus;
        if (cart.EnableCanNodeGuard) cart.HardwareCommunicationStatus += "；" + cart.StartupMotorResetStatus;
    }

    internal RemoteReceiveDiagnostics GetRemoteDiagnostics()
    {
        lock (_hardwareSync)
            return _remoteCommunication.Diagnostics.Snapshot();
    }

    /// <summary>
    /// Fields are cleared before disposal, so no other path can reach the old connection. The
    /// connection is disposed even if closing the remote link throws.
    /// </summary>
    private void CloseConnections()
    {
        var connection = _canCommunication;
        _canCommunication = null;
        _canRouting = null;
        _nodeGuard = null; cart.CanNodeGuardReady = false; cart.CanNodeGuardStatus = cart.EnableCanNodeGuard ? "节点守护已停止，CAN未连接" : "未启用M侧节点守护";
        _ultrasonic.Disconnect();
        try
        {
            _remoteCommunication.Close(cart);
        }
        finally
        {
            connection?.Dispose();
        }
    }

    internal bool DriveArmInterlockActive => _driveArmInterlock.Active;
    internal bool DriversDisabled => System.Threading.Volatile.Read(in _driversDisabled);
    private bool DriveArmInterlockFailed => _driveArmInterlock.Failed;
    private bool InterlockAllowsArms => _driveArmInterlock.AllowsArms;

    /// <summary>
    /// Uses the period and timeout current at Initialize. ValidateNodeGuardConfiguration rejects
    /// later changes.
    /// </summary>
    private void InitializeNodeGuard()
    {
        _nodeGuard = cart.EnableCanNodeGuard
            ? new CanNodeGuard(cart.CanNodeGuardPeriodMilliseconds, cart.CanNodeGuardTimeoutMilliseconds)
            : null;
        PublishNodeGuard();
    }

    /// <summary>
    /// Throws if the enable flag, period or timeout differs from the guard built at Initialize. In
    /// WriteTargets that latches a send failure until reinitialization.
    /// </summary>
    private void ValidateNodeGuardConfiguration()
    {
        if (cart.EnableCanNodeGuard != (_nodeGuard is not null) ||
            (_nodeGuard is not null && (
                _nodeGuard.PeriodMilliseconds != cart.CanNodeGuardPeriodMilliseconds ||
                _nodeGuard.TimeoutMilliseconds != cart.CanNodeGuardTimeoutMilliseconds)))
            throw new InvalidOperationException("修改CAN守护配置后须重新初始化硬件。");
    }

    /// <summary>
    /// Without a guard, readiness is true only when the guard is disabled in configuration.
    /// </summary>
    private bool CheckNodeGuardReady()
    {
        if (_nodeGuard is null) return !cart.EnableCanNodeGuard;
        bool ready = _nodeGuard.IsReady(System.Diagnostics.Stopwatch.GetTimestamp());
        PublishNodeGuard();
        return ready && NodeGuardConfigurationMatches;
    }

    private bool NodeGuardConfigurationMatches => cart.EnableCanNodeGuard &&
        _nodeGuard!.PeriodMilliseconds == cart.CanNodeGuardPeriodMilliseconds &&
        _nodeGuard.TimeoutMilliseconds == cart.CanNodeGuardTimeoutMilliseconds;

    /// <summary>
    /// StopOnNewFault reacts only when the guard turns faulted during this call. A fault already
    /// latched beforehand does not trigger a repeat shutdown each cycle. It is checked before each
    /// request and once after all are due.
    /// </summary>
    private void SendNodeGuardRequests(long receiveBoundary)
    {
        if (_nodeGuard is null || cart.GhostMode || _canCommunication?.IsOpen != true) return;
        bool wasFaulted = _nodeGuard.Faulted;
        void StopOnNewFault()
        {
            if (wasFaulted || !_nodeGuard!.Faulted) return;
            wasFaulted = true;
            _motors.SendShutdownBestEffort(_canCommunication, _canRouting);
            cart.HardwareCommunicationStatus = "节点守护故障，已请求停车：" + _nodeGuard.Failure;
            cart.RecordWheelSpeedFault(cart.HardwareCommunicationStatus, "NodeGuard");
        }
        _nodeGuard.SendDue(System.Diagnostics.Stopwatch.GetTimestamp(), receiveBoundary, index =>
        {
            StopOnNewFault();
            _motors.SendNodeGuardRequest(_canCommunication, _canRouting, index);
        });
        PublishNodeGuard();
        StopOnNewFault();
    }

    private void FailNodeGuard(string reason)
    {
        _nodeGuard?.Fail(reason);
        PublishNodeGuard();
    }

    /// <summary>
    /// Ready means the guard exists and reports ready at the current timestamp. The status text
    /// covers disabled, latched fault, ready and waiting.
    /// </summary>
    private void PublishNodeGuard()
    {
        cart.CanNodeGuardReady = _nodeGuard?.IsReady(System.Diagnostics.Stopwatch.GetTimestamp()) == true;
        cart.CanNodeGuardFaulted = _nodeGuard?.Faulted == true; cart.CanNodeGuardStatus = _nodeGuard is null
            ? "未启用M侧节点守护"
            :  _nodeGuard.Faulted ? "守护故障已锁存停车，继续周期尝试轮询：" + _nodeGuard.Failure :
            cart.CanNodeGuardReady
                ? "十节点守护应答正常；驱动器失联停车须另行配置并验收"
                : "等待十节点交替守护应答；驱动器失联停车须另行配置并验收";
    }

    /// <summary>
    /// SIGTERM is registered only on Linux. Setting Cancel suppresses default termination, so
    /// StopAndExit can finish the stop and choose the exit code.
    /// </summary>
    private void RegisterShutdownSignals()
    {
        Console.CancelKeyPress += OnCancelKeyPress;
        if (OperatingSystem.IsLinux())
            _terminationSignal = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                System.Runtime.InteropServices.PosixSignal.SIGTERM,
                context => { context.Cancel = true; StopAndExit(); });
    }

    private void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs args)
    {
        args.Cancel = true;
        StopAndExit();
    }

    /// <summary>
    /// The exit code is 0 only when the hardware stop was confirmed or the cart is in ghost mode,
    /// otherwise 1.
    /// </summary>
    private void StopAndExit()
    {
        Dispose();
        Environment.Exit(cart.HardwareStopConfirmed || cart.GhostMode ? 0 : 1);
    }

    private void OnProcessExit(object? sender, EventArgs args) => Dispose();

    /// <summary>
    /// The outer lock makes concurrent calls wait, and calls after completion return immediately.
    /// Flags are set under the hardware lock so reads and writes return early. The stop sequence
    /// then takes that lock per cycle, and cleanup always runs in finally with the last failure
    /// message retained.
    /// </summary>
    public void Dispose()
    {
        lock (_shutdownSync)
        {
            if (HardwareShutdownComplete) return;
            lock (_hardwareSync)
            {
                HardwareShutdownRequested = true;
                cart.HardwareStopConfirmed = false;
                cart.State = -1;
            }
            string? cleanupFailure = null;
            try
            {
                try
                {
                    ConfirmMotorShutdown();
                }
                catch (Exception ex)
                {
                    SetStopStatus("停机未确认：" + ex.Message);
                    // If confirmation threw, for example on invalid stop parameters, a single
                    // best-effort shutdown is still sent.
                    lock (_hardwareSync) _motors.SendShutdownBestEffort(_canCommunication, _canRouting);
                }
            }
            finally
            {
                lock (_hardwareSync)
                {
                    _motors.StopArms(false);
                    _motors.PublishArmEnableStatus();
                    try { CloseConnections(); }
                    catch (Exception ex) { cleanupFailure = ex.Message; }
                    cart.ResetSteeringFeedback();
                    _motors.ClearFeedback();
                    HardwareShutdownComplete = true;
                    // Handlers are removed so a later ProcessExit does not run Dispose against
                    // released state.
                    if (_exitRegistered)
                    {
                        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
                        Console.CancelKeyPress -= OnCancelKeyPress;
                        _terminationSignal?.Dispose();
                        _exitRegistered = false;
                    }
                }
                try { NetworkIoRoutine?.Dispose(); }
                catch (Exception ex) { cleanupFailure = ex.Message; }
                try { BatteryRoutine?.Dispose(); }
                catch (Exception ex) { cleanupFailure = ex.Message; }
                if (cleanupFailure is not null) SetStopStatus(cart.HardwareStopStatus + "；释放硬件失败：" + cleanupFailure);
                cart.HardwareCommunicationStatus = cart.HardwareStopStatus +
                    (cleanupFailure is null ? "；连接已关闭" : "；连接释放未确认");
                if (!cart.HardwareStopConfirmed && !cart.GhostMode)
                    cart.RecordWheelSpeedFault(cart.HardwareStopStatus, "Shutdown");
                LogStopStatus(cart.HardwareCommunicationStatus);
                cart.DrainWheelSpeedDiagnostic();
            }
        }
    }

    /// <summary>
    /// Runs two stages: drives brought to standstill, then every motor disabled. Both run even if
    /// the first fails. Motors that are fresh and enabled at entry may stay enabled at zero speed
    /// during the first stage.
    /// </summary>
    private void ConfirmMotorShutdown()
    {
        if (cart.GhostMode) { SetStopStatus("仿真模式，未连接硬件"); return; }
        if (_canCommunication?.IsOpen != true) { SetStopStatus("停机未确认：CAN未连接"); return; }
        int timeout = cart.HardwareStopTimeoutMilliseconds;
        int settle = cart.HardwareStopSettleMilliseconds;
        float limit = cart.HardwareStopSpeedRpm;
        // Example: timeout 2000, settle 300 and brake delay 500 pass. Settle 2000 with timeout
        // 2000 fails, as does a negative or non-finite speed limit.
        if (timeout is <= 0 or > 10000 || settle is <= 0 or > 10000 || settle >= timeout ||
            !float.IsFinite(limit) || limit < 0 || cart.MotorFeedbackTimeoutMilliseconds <= 0 ||
            cart.ArmBrakeSwitchDelayMilliseconds <= 0 || cart.ArmBrakeSwitchDelayMilliseconds >= timeout)
            throw new InvalidOperationException("停机参数无效：每阶段上限须在1~10000ms内，且大于停稳和抱闸等待时间。");
        var target = new bool[MotorCount];
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        for (int motor = 0; motor < MotorCount; motor++)
            target[motor] = _motors[motor].IsStatusFresh(now, cart.MotorFeedbackTimeoutMilliseconds) && _motors[motor].IsEnabled;
        bool drivesStopped = WaitForMotorStop(false, target, timeout, settle,
            limit, out var driveFailure);
        bool armsStopped = WaitForMotorStop(true, target, timeout,
            Math.Max(settle, cart.ArmBrakeSwitchDelayMilliseconds), limit, out var armFailure);
        cart.HardwareStopConfirmed = drivesStopped && armsStopped;
        SetStopStatus(cart.HardwareStopConfirmed ? "已确认十个电机停稳并下使能" :
            "停机未确认：" + string.Join("；", driveFailure, armFailure).Trim('；'));
    }

    /// <summary>
    /// Repeats every 20 ms until timeout. Each cycle, under the hardware lock, it sends enable or
    /// shutdown with zero target to every motor, reads feedback, services the guard, then checks
    /// each motor. It returns true as soon as every motor is confirmed.
    /// </summary>
    private bool WaitForMotorStop(bool disable, bool[] keepEnabled, int timeout, int settle, double speedLimit, out string failure)
    {
        long requestStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        var sendStarted = new long[MotorCount];
        var feedbackAfter = new long[MotorCount];
        var lastMotionSeen = new long[MotorCount];
        var receiveBoundary = new long[2];
        var unstable = new bool[MotorCount];
        var remaining = new List<string>();
        var sendFailure = new string?[MotorCount];
        string lastReceiveFailure = string.Empty;
        string stage = disable ? "下使能" : "停稳";
        SetStopStatus($"等待{stage}确认");
        do
        {
            lock (_hardwareSync)
            {
                long cycle = System.Diagnostics.Stopwatch.GetTimestamp();
                for (int motor = 0; motor < MotorCount; motor++)
                {
                    // keepEnabled only ever goes from true to false. Any unsafe condition, or the
                    // disable stage itself, switches that motor to shutdown for the rest of the
                    // stage.
                    keepEnabled[motor] &= !disable && !_driversDisabled && !_sendFailed &&
                        CheckNodeGuardReady() && !cart.DisableFromM && !cart.DisableFromC &&
                        cart.EmergencyPressed == 0 && cart.AlarmLevel != 2 && cart.NetworkIoFeedbackValid &&
                        _motors[motor].IsStatusFresh(cycle, cart.MotorFeedbackTimeoutMilliseconds) &&
                        _motors[motor].IsEnabled;
                    try
                    {
                        _motors.Send(_canCommunication!, _canRouting!, motor,
                            keepEnabled[motor] ? ControlWordEnableOperation : ControlWordShutdown, 0);
                        // Records the first successful send, so only feedback newer than it counts
                        // as fresh.
                        if (sendStarted[motor] == 0) sendStarted[motor] = System.Diagnostics.Stopwatch.GetTimestamp();
                        sendFailure[motor] = null;
                    }
                    catch (Exception ex)
                    {
                        sendFailure[motor] = ex.Message;
                        keepEnabled[motor] = false;
                    }
                }
                Array.Clear(unstable);
                try
                {
                    ReadShutdownFeedback(receiveBoundary, keepEnabled, unstable, disable, speedLimit);
                    lastReceiveFailure = string.Empty;
                }
                catch (Exception ex)
                {
                    lastReceiveFailure = ex.Message;
                    FailNodeGuard(ex.Message);
                    // Clearing the boundaries makes the next read discard frames until a full
                    // drain succeeds. Settle anchors restart because feedback was cleared.
                    Array.Clear(receiveBoundary);
                    _motors.ClearFeedback();
                    Array.Clear(feedbackAfter);
                }
                finally
                {
                    // Always service the node guard during a hardware stop.
                    if (!Array.TrueForAll(sendFailure, static error => error is null))
                        FailNodeGuard("正常停机命令发送失败");
                    // The smaller of both channel boundaries stays 0 until both channels have
                    // drained once.
                    SendNodeGuardRequests(Math.Min(receiveBoundary[0], receiveBoundary[1]));
                }
                long observed = System.Diagnostics.Stopwatch.GetTimestamp();
                remaining.Clear();
                for (int motor = 0; motor < MotorCount; motor++)
                {
                    bool fresh = sendStarted[motor] > 0L && sendFailure[motor] is null &&
                        _motors[motor].StatusReceivedAt > sendStarted[motor] &&
                        _motors[motor].MotionReceivedAt > sendStarted[motor] &&
                        _motors[motor].IsFeedbackFresh(observed, cart.MotorFeedbackTimeoutMilliseconds);
                    bool zeroSpeed = fresh && Math.Abs(_motors[motor].Rpm) <= speedLimit;
                    ushort statusWord = _motors[motor].StatusWord;
                    bool disabled = MotorProtocol.IsShutdownState(statusWord);
                    // The stop stage needs only standstill. The disable stage also needs the
                    // shutdown status word.
                    bool brakeState = zeroSpeed && (!disable || disabled);
                    // Any moving, stale or unstable reading resets the settle anchor, so
                    // confirmation needs an unbroken run of stopped frames.
                    if (!brakeState || unstable[motor]) feedbackAfter[motor] = 0L;
                    else if (_motors[motor].MotionReceivedAt > lastMotionSeen[motor])
                    {
                        // Each new stopped motion frame extends the window; the first one anchors
                        // the settle interval.
                        lastMotionSeen[motor] = _motors[motor].MotionReceivedAt;
                        if (feedbackAfter[motor] == 0L) feedbackAfter[motor] = lastMotionSeen[motor];
                    }
                    // Example: stopped motion frames at 100, 250 and 420 ms with settle 300 anchor
                    // at 100. The motor is confirmed at 420 because 320 ms have elapsed.
                    bool confirmed = brakeState && feedbackAfter[motor] > 0L &&
                        System.Diagnostics.Stopwatch.GetElapsedTime(feedbackAfter[motor], lastMotionSeen[motor]).
                            TotalMilliseconds >= settle;
                    // Reasons are checked in order: send failure, stale feedback, still turning,
                    // not disabled with its status word, then waiting for continuous standstill.
                    if (!confirmed) remaining.Add(MotorSlots.Name(motor) +
                        (sendFailure[motor] is not null ? "发送失败" : !fresh ? "反馈缺失/过期" :
                         !zeroSpeed ? "仍在转动" : disable && !disabled ? $"未下使能(0x{statusWord:X4})" : "等待连续停稳"));
                }
                if (remaining.Count == 0)
                {
                    failure = string.Empty;
                    return true;
                }
            }
            System.Threading.Thread.Sleep(20);
        } while (System.Diagnostics.Stopwatch.GetElapsedTime(requestStarted).TotalMilliseconds < timeout);
        failure = stage + "超时：" + string.Join(",", remaining) +
            (lastReceiveFailure.Length > 0 ? "；接收失败：" + lastReceiveFailure : "");
        SetStopStatus(failure);
        return false;
    }

    /// <summary>
    /// Drains each channel with the same four-pass, 50-frame bound as ReadFeedback, but throws if
    /// any frame is left. It applies frames only on channels that have already drained once, then
    /// moves that channel's boundary to this read's start.
    /// </summary>
    private void ReadShutdownFeedback(
        long[] boundary, bool[] keepEnabled, bool[] unstable, bool disable, double speedLimit)
    {
        foreach (var connectedChannel in _canRouting!.Channels)
        {
            long readStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            int remaining = _canCommunication!.GetReceiveCount(connectedChannel);
            for (int pass = 0; remaining > 0 && pass < 4; pass++)
            {
                var receive = _canCommunication.Receive(connectedChannel, Math.Min(remaining, ReceiveBatchLimit));
                if (receive.NativeResult < 0)
                    throw new IOException($"CAN通道{connectedChannel}接收失败：{receive.NativeResult}");
                foreach (var frame in receive.Frames)
                {
                    if (boundary[connectedChannel] > 0L)
                    {
                        // Passes no interlock, so shutdown feedback updates motors without driving
                        // interlock logic.
                        ApplyCanFeedback(frame, boundary[connectedChannel]);
                        int motor = MotorIndex(frame.Channel, frame.Id, StatusBase);
                        if (motor >= 0 && MotorProtocol.TryReadStatus(frame.Data, out var status))
                        {
                            // Any status frame in the batch that is not operation-enabled or
                            // carries an error drops that motor to shutdown for the rest of the
                            // stage.
                            if (!MotorProtocol.IsOperationEnabled(status.StatusWord) || status.ErrorCode != 0) keepEnabled[motor] = false;
                            if (disable && !MotorProtocol.IsShutdownState(status.StatusWord)) unstable[motor] = true;
                        }
                        motor = MotorIndex(frame.Channel, frame.Id, MotionBase);
                        // A moving frame anywhere in the batch marks the motor unstable, even if a
                        // later frame in the same batch shows it stopped.
                        if (motor >= 0 && MotorProtocol.TryReadMotion(frame.Data, out var motion) &&
                            Math.Abs(MotorProtocol.VelocityRawToRpm(motion.VelocityRaw)) > speedLimit)
                            unstable[motor] = true;
                    }
                    cart.RecordWheelSpeedCanFrame(frame.Channel, frame.Id, frame.Data, transmit: false,
                        discarded: boundary[connectedChannel] == 0L, feedbackTimestamp: boundary[connectedChannel]);
                }
                if (receive.RawFrameCount == 0) break;
                remaining -= receive.RawFrameCount;
            }
            if (remaining != 0) throw new IOException($"CAN通道{connectedChannel}停机反馈积压，剩余{remaining}帧");
            boundary[connectedChannel] = readStarted;
        }
    }

    private static void LogStopStatus(string status)
    {
        // Dispose runs during SIGTERM and ProcessExit. Console output is best-effort and
        // must not abort the hardware stop.
        try
        {
            Console.WriteLine("[HardwareShutdown] " + status);
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Keeps the stop status and the communication status identical and echoes the text to the
    /// console.
    /// </summary>
    private void SetStopStatus(string status)
    {
        cart.HardwareStopStatus = status;
        cart.HardwareCommunicationStatus = status;
        LogStopStatus(status);
    }

    /// <summary>
    /// Pending moves to Confirming when the reset is sent, then to Finished or Failed. Pending can
    /// also go straight to Finished when the reset is skipped or unneeded.
    /// </summary>
    private enum StartupResetState { Pending, Confirming, Finished, Failed }

    /// <summary>
    /// Only Confirming and Failed block commands. Failed keeps blocking until the instance is
    /// replaced.
    /// </summary>
    private bool StartupResetBlocksCommands => _startupResetState is StartupResetState.Confirming or StartupResetState.Failed;

    private void SetStartupResetState(StartupResetState state, string status)
    {
        _startupResetState = state;
        cart.StartupMotorResetStatus = status;
    }

    /// <summary>
    /// A motion request while Pending skips the startup reset. One while Confirming fails it,
    /// requiring a manual reset.
    /// </summary>
    private void ObserveStartupMotionRequest()
    {
        if (_startupResetState is not (StartupResetState.Pending or StartupResetState.Confirming)) return;
        if (!HasStartupMotionRequest()) return;
        if (_startupResetState == StartupResetState.Pending)
            SetStartupResetState(StartupResetState.Finished, "启动自动复位已跳过：存在运动请求，需手动复位");
        else
            SetStartupResetState(StartupResetState.Failed, "启动自动复位中断：存在运动请求，需手动复位");
    }

    /// <summary>
    /// Any non-zero speed field, clamp permission from C, or a non-zero virtual manual command
    /// counts as a request. Joysticks count only with the transmitter connected and SA set, beyond
    /// a 0.05 deadband, so 0.04 on the right X axis does not.
    /// </summary>
    private bool HasStartupMotionRequest()
    {
        float[] requests =
        [cart.SpeedLFL, cart.SpeedLFR, cart.SpeedRFL, cart.SpeedRFR,
         cart.SpeedLRL, cart.SpeedLRR, cart.SpeedRRL, cart.SpeedRRR,
         cart.SpeedLArm, cart.SpeedRArm, cart.SpeedLeftFrontLeft, cart.SpeedLeftFrontRight,
         cart.SpeedRightFrontLeft, cart.SpeedRightFrontRight, cart.SpeedLeftRearLeft,
         cart.SpeedLeftRearRight, cart.SpeedRightRearLeft, cart.SpeedRightRearRight,
         cart.SpeedLeftFront, cart.SpeedRightFront, cart.SpeedLeftRear, cart.SpeedRightRear];
        foreach (float request in requests) if (request != 0f) return true;
        if (cart.ClampMotionAllowedFromC) return true;
        var manual = cart.LatestVirtualManualCommand;
        if (manual is not null && (manual.X != 0f || manual.Y != 0f || manual.ArmSpeed != 0f)) return true;
        return cart.TransmitterConnected && cart.Transmitter_SA &&
            (Math.Abs(cart.TransmitterRightJoystickValX) > 0.05f ||
             Math.Abs(cart.TransmitterRightJoystickValY) > 0.05f ||
             Math.Abs(cart.TransmitterLeftJoystickValX) > 0.05f);
    }

    /// <summary>
    /// Sends one startup fault reset when every drive shows only a communication fault at standstill,
    /// then requires fresh feedback from all ten drives within the feedback timeout.
    /// </summary>
    private bool TryStartupMotorReset(bool manualReset)
    {
        if (manualReset) { SetStartupResetState(StartupResetState.Finished, "已由手动复位接管，启动自动复位不再执行"); return false; }
        if (_startupResetState is StartupResetState.Finished or StartupResetState.Failed) return false;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_startupResetState == StartupResetState.Confirming)
        {
            // Example: reset sent at T with a 100 ms feedback timeout. If every motor delivered
            // fresh, fault-free status and motion frames after T by T+80, the state becomes
            // Finished. Otherwise at T+100 it becomes Failed.
            if (System.Diagnostics.Stopwatch.GetElapsedTime(_startupResetSentAt, now).TotalMilliseconds >=
                cart.MotorFeedbackTimeoutMilliseconds)
            {
                SetStartupResetState(StartupResetState.Failed, "启动自动复位未确认：仍有故障或缺少新反馈，需手动复位");
                return false;
            }
            if (!CheckNodeGuardReady() || !cart.NetworkIoFeedbackValid || cart.EmergencyPressed != 0 ||
                _driversDisabled || _sendFailed || HasStartupMotionRequest())
            {
                SetStartupResetState(StartupResetState.Failed, "启动自动复位中断：通信、安全条件或运动请求变化，需手动复位");
                return false;
            }
            bool recovered = _motors.FeedbackFresh(0, MotorCount) && !_motors.HasFault();
            for (int motor = 0; motor < MotorCount; motor++)
                recovered &= _motors[motor].StatusReceivedAt > _startupResetSentAt &&
                    _motors[motor].MotionReceivedAt > _startupResetSentAt;
            if (recovered)
                SetStartupResetState(StartupResetState.Finished, "启动通信故障已自动复位，十个驱动器新反馈确认正常");
            // Returns false while confirming, so the reset frame is sent only once.
            return false;
        }

        ObserveStartupMotionRequest();
        if (_startupResetState != StartupResetState.Pending) return false;
        // Latched failures, a guard fault or a reported emergency stop skip the startup reset
        // permanently.
        if (_driversDisabled || _sendFailed || _nodeGuard?.Faulted == true ||
            (cart.NetworkIoFeedbackValid && cart.EmergencyPressed != 0))
            { SetStartupResetState(StartupResetState.Finished, "启动自动复位已跳过：安全或通信故障，需手动复位"); return false; }
        // Drives already healthy at startup need no reset.
        if (MotionReady || (_motors.FeedbackFresh(0, MotorCount) && !_motors.HasFault()))
            { SetStartupResetState(StartupResetState.Finished, "启动反馈无驱动故障，无需自动复位"); return false; }
        // Stays Pending without deciding until every motor has fresh feedback.
        if (!_motors.FeedbackFresh(0, MotorCount)) return false;
        bool faultVisible = true;
        for (int motor = 0; motor < MotorCount; motor++)
        {
            // Any error code other than the communication fault, or a fault bit with error code 0,
            // means a different fault, so the startup reset is skipped.
            if ((_motors[motor].ErrorCode != 0 &&
                    _motors[motor].ErrorCode != CommunicationFaultCode) ||
                (_motors[motor].ErrorCode == 0 && MotorProtocol.HasFaultBit(_motors[motor].StatusWord)))
            { SetStartupResetState(StartupResetState.Finished, "启动自动复位已跳过：存在其他驱动故障，需手动复位"); return false; }
            // Each motor must show the communication fault in fault state, or no error, with a
            // finite speed within the stop limit.
            faultVisible &= (_motors[motor].ErrorCode == 0 ||
                MotorProtocol.IsFaultState(_motors[motor].StatusWord)) &&
                double.IsFinite(_motors[motor].Rpm) && Math.Abs(_motors[motor].Rpm) <= cart.HardwareStopSpeedRpm;
        }
        // These checks leave the state Pending and retry on a later cycle. The reset is sent only
        // with the node guard enabled and ready, network IO valid and emergency stop clear.
        if (!faultVisible || !cart.EnableCanNodeGuard || _nodeGuard is null || !CheckNodeGuardReady() ||
            !cart.NetworkIoFeedbackValid || cart.EmergencyPressed != 0 ||
            !double.IsFinite(cart.HardwareStopSpeedRpm) || cart.HardwareStopSpeedRpm < 0f) return false;

        _startupResetSentAt = now;
        SetStartupResetState(StartupResetState.Confirming, "启动自动复位已发送一次，等待十个驱动器新反馈确认");
        return true;
    }

    /// <summary>
    /// A zero or future stamp yields "missing". Otherwise it gives elapsed milliseconds to one
    /// decimal place, such as "12.5".
    /// </summary>
    private static string Age(long stamp, long now) => stamp <= 0 || stamp > now
        ? "missing" : FormattableString.Invariant($"{System.Diagnostics.Stopwatch.GetElapsedTime(stamp, now).TotalMilliseconds:F1}");
}
