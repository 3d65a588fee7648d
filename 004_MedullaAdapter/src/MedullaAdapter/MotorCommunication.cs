/*
 * Moves data between the shared cart object and the CANopen wheel and arm motors on two CAN
 * channels. Incoming frames go through ApplyFeedback, which sends steering encoder angles, status
 * PDOs and motion PDOs into per-motor runtime state and publishes converted values onto the cart.
 * Outgoing, WriteTargets builds raw speed commands from the cart targets and runs the two arm
 * enable controllers. It then picks a control word for each motor and hands it to Send, which logs
 * every frame to the cart. The _motors and _armEnable arrays are the state shared by the feedback
 * and output paths, and CanRouting maps channel and frame id to a slot index.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MDCSToolBox.Medulla.FEC.CAN;

namespace MedullaAdapter;

// 电机协议边界：负责 CANopen PDO 收发、节点守护、编码器换算和轮速换算。
// 控制字 134 清除故障，6 为停机；驱动状态新鲜且无错误时才逐步使能到 15。
internal sealed class MotorCommunication
{
    /// <summary>
    /// Slot indices below DriveMotorCount are wheel drives; the two slots after them are the left
    /// and right arm.
    /// </summary>
    private const int DriveMotorCount = MotorSlots.DriveCount, MotorCount = MotorSlots.Count, LeftArmIndex = MotorSlots.LeftArmIndex, RightArmIndex = MotorSlots.RightArmIndex;
    /// <summary>
    /// A startup reset sends FaultResetWord only to motors whose last error code equals
    /// CommunicationFaultCode; a manual reset sends it to every motor.
    /// </summary>
    private const ushort DisablePulse = MotorProtocol.ShutdownControlWord, FaultResetWord = MotorProtocol.FaultResetControlWord, EnabledWord = MotorProtocol.EnableOperationControlWord, CommunicationFaultCode = 0x8100;
    private readonly ParkingCartDefinition cart;
    private readonly MotorRuntimeState[] _motors = MotorSlots.CreateRuntimeStates();
    /// <summary>
    /// Element 0 drives the left arm and element 1 the right arm, matching motor slots
    /// DriveMotorCount and DriveMotorCount + 1.
    /// </summary>
    private readonly ArmEnableController[] _armEnable = { new(), new() };
    internal MotorCommunication(ParkingCartDefinition cart) => this.cart = cart;
    internal MotorRuntimeState this[int index] => _motors[index];

    /// <summary>
    /// Throws before any conversion runs, so the wheel formulas never divide by zero or a
    /// non-finite value. The transition timeout must exceed the larger delay: with a brake delay of
    /// 200 and an idle delay of 500, it must be above 500.
    /// </summary>
    internal void ValidateConfiguration()
    {
        if (cart.MotorFeedbackTimeoutMilliseconds <= 0 || !float.IsFinite(cart.WheelDiameter) || cart.WheelDiameter <= 0 ||
            !float.IsFinite(cart.ReductionRatio) || cart.ReductionRatio <= 0)
            throw new InvalidOperationException("电机反馈超时、轮径和减速比必须为有效正数。");
        if (cart.ArmBrakeSwitchDelayMilliseconds <= 0 || cart.ArmIdleDisableDelayMilliseconds <= 0 ||
            !float.IsFinite(cart.ArmStoppedSpeedRpm) || cart.ArmStoppedSpeedRpm < 0 ||
            cart.ArmTransitionTimeoutMilliseconds <= Math.Max(cart.ArmBrakeSwitchDelayMilliseconds, cart.ArmIdleDisableDelayMilliseconds))
            throw new InvalidOperationException("夹臂抱闸等待、停稳时间和转速阈值无效，超时必须大于两个等待时间。");
    }
    /// <summary>
    /// Takes one timestamp so every motor in the range is judged against the same instant. An empty
    /// range returns true, and the range is not bounds-checked.
    /// </summary>
    internal bool FeedbackFresh(int first, int count)
    {
        var now = Stopwatch.GetTimestamp();
        for (var i = first; i < first + count; i++)
            if (!_motors[i].IsFeedbackFresh(now, cart.MotorFeedbackTimeoutMilliseconds)) return false;
        return true;
    }
    /// <summary>
    /// Reads only the cached enable flag; an empty range returns true.
    /// </summary>
    internal bool Enabled(int first, int count)
    {
        for (var i = first; i < first + count; i++) if (!_motors[i].IsEnabled) return false;
        return true;
    }
    internal bool HasFault()
    {
        for (var i = 0; i < MotorCount; i++) if (_motors[i].HasFault) return true;
        return false;
    }
    /// <summary>
    /// An arm whose controller does not expect it enabled does not block readiness. Both arms still
    /// need fresh feedback, and neither controller may be faulted.
    /// </summary>
    internal bool ArmsReady => FeedbackFresh(MotorSlots.LeftArmIndex, 2) && !_armEnable[0].Faulted && !_armEnable[1].Faulted &&
                (!_armEnable[0].ExpectsEnabled || Enabled(MotorSlots.LeftArmIndex, 1)) && (!_armEnable[1].ExpectsEnabled || Enabled(MotorSlots.RightArmIndex, 1));
    /// <summary>
    /// Also marks the body velocity invalid, so speeds derived from the discarded feedback are not
    /// used.
    /// </summary>
    internal void ClearFeedback()
    {
        foreach (var motor in _motors) motor.InvalidateFeedback();
        cart.ActualBodyVelocityValid = false;
    }

    internal void StopArms(bool clearFault = false)
    {
        foreach (var controller in _armEnable) controller.Stop(Stopwatch.GetTimestamp(), clearFault);
    }

    internal void PublishArmEnableStatus()
    {
        cart.LeftArmEnableStatus = _armEnable[0].Status;
        cart.RightArmEnableStatus = _armEnable[1].Status;
    }

    internal void UpdateInterlock(ArmDriveInterlock interlock, bool stop, bool reset, bool driversDisabled, bool sendFailed, long now, bool armsRequested)
    {
        interlock.Update(cart, _motors, _armEnable, stop, reset, driversDisabled, sendFailed, now, armsRequested);
    }
    /// <summary>
    /// Frames are tested in a fixed order: steering encoder on the drive channel, then status PDO
    /// at 0x180 + node, then motion PDO at 0x280 + node. Handling stops at the first match, and a
    /// frame that matches none is ignored.
    /// </summary>
    internal void ApplyFeedback(CanCommunication.ReceivedFrame frame, CanRouting routing, long now, ArmDriveInterlock? interlock = null)
    {
        if (frame.Channel == routing.DriveChannel &&
            SteeringEncoderProtocol.TryReadAngle(frame.Id, frame.Data, out var angle))
        {
            var value = (float)angle.AngleDegrees;
            // Encoder nodes 9 to 12 map to the four corners after subtracting each corner's bias,
            // with corner flags 1, 4, 2 and 8. Any other encoder node still returns here, so an
            // encoder frame never reaches the motor parsing.
            if (angle.NodeId == 9) { cart.ActualThLeftFront = value - cart.ThBiasLeftFront; cart.ActualThLeftFrontSequence = NextSample(cart.ActualThLeftFrontSequence); cart.RecordSteeringFeedback(1, now); }
            else if (angle.NodeId == 10) { cart.ActualThRightFront = value - cart.ThBiasRightFront; cart.ActualThRightFrontSequence = NextSample(cart.ActualThRightFrontSequence); cart.RecordSteeringFeedback(4, now); }
            else if (angle.NodeId == 11) { cart.ActualThLeftRear = value - cart.ThBiasLeftRear; cart.ActualThLeftRearSequence = NextSample(cart.ActualThLeftRearSequence); cart.RecordSteeringFeedback(2, now); }
            else if (angle.NodeId == 12) { cart.ActualThRightRear = value - cart.ThBiasRightRear; cart.ActualThRightRearSequence = NextSample(cart.ActualThRightRearSequence); cart.RecordSteeringFeedback(8, now); }
            return;
        }
        // 状态 PDO 的 ID = 0x180 + 节点 ID，须结合通道判定电机。
        var motor = routing.MotorIndex(frame.Channel, frame.Id, 0x180);
        if (motor >= 0 && MotorProtocol.TryReadStatus(frame.Data, out var status))
        {
            // Runtime state is updated before the cart fields so both agree when the interlock
            // observes the motor.
            _motors[motor].ApplyStatus(status, now); PublishMotorStatus(motor, status);
            // A diagnostic is recorded only when enabled and the drive reports a non-zero error
            // code or the fault bit.
            if (cart.WheelSpeedDiagnosticEnabled && (status.ErrorCode != 0 || MotorProtocol.HasFaultBit(status.StatusWord)))
                cart.RecordWheelSpeedFault(FormattableString.Invariant($"CAN通道{frame.Channel}，PDO=0x{frame.Id:X}，{MotorSlots.Name(motor)} 驱动故障：StateCode={status.StatusWord}(0x{status.StatusWord:X4})，ErrorCode={status.ErrorCode}(0x{status.ErrorCode:X4})"), MotorSlots.Name(motor));
            interlock?.ObserveRestoreStatus(cart, motor, _motors[motor]); return;
        }
        motor = routing.MotorIndex(frame.Channel, frame.Id, 0x280);
        if (motor < 0 || !MotorProtocol.TryReadMotion(frame.Data, out var motion)) return;
        _motors[motor].ApplyMotion(motion, now); PublishMotorMotion(motor, motion); interlock?.ObserveRestoreMotion(cart, motor, _motors[motor]);
    }

    /// <summary>
    /// Writes the per-motor codes, then rebuilds each corner code as the bitwise OR of its two
    /// motors (0x0010 | 0x0200 = 0x0210). A corner is therefore non-zero if either motor reports an
    /// error, and the arms do not feed into any corner code.
    /// </summary>
    private void PublishMotorStatus(int index, MotorProtocol.StatusFeedback feedback)
    {
        var state = feedback.StatusWord; var error = feedback.ErrorCode;
        switch ((MotorSlot)index)
        {
            case MotorSlot.LeftFrontLeft: cart.LeftFrontLeftStateCode = state; cart.LeftFrontLeftErrorCode = error; break;
            case MotorSlot.LeftFrontRight: cart.LeftFrontRightStateCode = state; cart.LeftFrontRightErrorCode = error; break;
            case MotorSlot.RightFrontLeft: cart.RightFrontLeftStateCode = state; cart.RightFrontLeftErrorCode = error; break;
            case MotorSlot.RightFrontRight: cart.RightFrontRightStateCode = state; cart.RightFrontRightErrorCode = error; break;
            case MotorSlot.LeftRearLeft: cart.LeftRearLeftStateCode = state; cart.LeftRearLeftErrorCode = error; break;
            case MotorSlot.LeftRearRight: cart.LeftRearRightStateCode = state; cart.LeftRearRightErrorCode = error; break;
            case MotorSlot.RightRearLeft: cart.RightRearLeftStateCode = state; cart.RightRearLeftErrorCode = error; break;
            case MotorSlot.RightRearRight: cart.RightRearRightStateCode = state; cart.RightRearRightErrorCode = error; break;
            case MotorSlot.LeftArm: cart.LeftArmStateCode = state; cart.LeftArmErrorCode = error; break;
            case MotorSlot.RightArm: cart.RightArmStateCode = state; cart.RightArmErrorCode = error; break;
        }
        cart.LeftFrontErrorCode = (ushort)(cart.LeftFrontLeftErrorCode | cart.LeftFrontRightErrorCode);
        cart.RightFrontErrorCode = (ushort)(cart.RightFrontLeftErrorCode | cart.RightFrontRightErrorCode);
        cart.LeftRearErrorCode = (ushort)(cart.LeftRearLeftErrorCode | cart.LeftRearRightErrorCode);
        cart.RightRearErrorCode = (ushort)(cart.RightRearLeftErrorCode | cart.RightRearRightErrorCode);
    }

    private void PublishMotorMotion(int index, MotorProtocol.MotionFeedback feedback)
    {
        // Arms publish raw position and converted rpm without the wheel geometry.
        if (index == MotorSlots.LeftArmIndex) { cart.LeftArmActualPos = feedback.PositionRaw; cart.LeftArmActualRpm = MotorProtocol.VelocityRawToRpm(feedback.VelocityRaw); return; }
        if (index == MotorSlots.RightArmIndex) { cart.RightArmActualPos = feedback.PositionRaw; cart.RightArmActualRpm = MotorProtocol.VelocityRawToRpm(feedback.VelocityRaw); return; }
        // Wheel circumference divided by the reduction ratio gives the distance covered per motor
        // revolution.
        var circumference = Math.PI * cart.WheelDiameter / cart.ReductionRatio;
        var direction = MotorSlots.Direction(index);
        // Example: diameter 200 and ratio 20 give 31.416 per revolution, so 3000 rpm becomes 3000
        // × 31.416 / 60000 ≈ 1.571. The odd-slot direction of -1 flips the sign so both motors of
        // a corner read the same way.
        var speed = (float)(MotorProtocol.VelocityRawToRpm(feedback.VelocityRaw) * circumference / 60000.0 * direction);
        var distance = (float)(MotorProtocol.PositionRawToMotorRevolutions(feedback.PositionRaw) * circumference * direction);
        // The exception propagates out of ApplyFeedback to its caller.
        if (!float.IsFinite(speed) || !float.IsFinite(distance)) throw new InvalidOperationException("轮速换算参数无效。");
        switch ((MotorSlot)index)
        {
            case MotorSlot.LeftFrontLeft: cart.ActualSpeedLeftFrontLeft = speed; cart.LFLActualPos = distance; break;
            case MotorSlot.LeftFrontRight: cart.ActualSpeedLeftFrontRight = speed; cart.LFRActualPos = distance; break;
            case MotorSlot.RightFrontLeft: cart.ActualSpeedRightFrontLeft = speed; cart.RFLActualPos = distance; break;
            case MotorSlot.RightFrontRight: cart.ActualSpeedRightFrontRight = speed; cart.RFRActualPos = distance; break;
            case MotorSlot.LeftRearLeft: cart.ActualSpeedLeftRearLeft = speed; cart.LRLActualPos = distance; break;
            case MotorSlot.LeftRearRight: cart.ActualSpeedLeftRearRight = speed; cart.LRRActualPos = distance; break;
            case MotorSlot.RightRearLeft: cart.ActualSpeedRightRearLeft = speed; cart.RRLActualPos = distance; break;
            case MotorSlot.RightRearRight: cart.ActualSpeedRightRearRight = speed; cart.RRRActualPos = distance; break;
        }
        // Each corner speed is the mean of its two motors and is recomputed on every frame, using
        // the other motor's last stored value.
        cart.ActualSpeedLeftFront = (cart.ActualSpeedLeftFrontLeft + cart.ActualSpeedLeftFrontRight) / 2;
        cart.ActualSpeedRightFront = (cart.ActualSpeedRightFrontLeft + cart.ActualSpeedRightFrontRight) / 2;
        cart.ActualSpeedLeftRear = (cart.ActualSpeedLeftRearLeft + cart.ActualSpeedLeftRearRight) / 2;
        cart.ActualSpeedRightRear = (cart.ActualSpeedRightRearLeft + cart.ActualSpeedRightRearRight) / 2;
    }
    /// <summary>
    /// The counter stays positive: 0 gives 1, 41 gives 42, and both int.MaxValue and any negative
    /// value restart at 1.
    /// </summary>
    private static int NextSample(int previous) => previous >= 0 && previous < int.MaxValue ? previous + 1 : 1;


    /// <summary>
    /// When ArmTargets is set, it replaces cart.SpeedLArm and cart.SpeedRArm as the arm targets.
    /// </summary>
    internal readonly record struct OutputRequest(
        bool Stop, bool AllowMotion, bool AllowArms, bool ManualReset, bool StartupReset, long Timestamp,
        (float Left, float Right)? ArmTargets = null);
    /// <summary>
    /// Commands are built first, then the arm controllers update and publish their status, then
    /// each motor is sent in slot order. A send that throws leaves the remaining motors unsent for
    /// this cycle.
    /// </summary>
    internal void WriteTargets(CanCommunication can, CanRouting routing, ArmDriveInterlock interlock, OutputRequest request)
    {
        // When nothing is allowed, all commands are zero and CreateMotorCommands, with its
        // validity checks, is skipped.
        var commands = request is { AllowMotion: false, AllowArms: false } ? new int[MotorCount]
            : CreateMotorCommands(request.AllowMotion, request.AllowArms, request.ArmTargets ?? (cart.SpeedLArm, cart.SpeedRArm));
        var armOutputs = CreateArmOutputs(commands, request.AllowArms, request.ManualReset, request.StartupReset, request.Timestamp);
        PublishArmEnableStatus();
        for (var index = 0; index < MotorCount; index++)
        {
            ushort word;
            if (index >= DriveMotorCount)
            {
                var output = armOutputs[index - DriveMotorCount]; Send(can, routing, index, output.Word, output.Speed); continue;
            }
            // Priority order: a reset word comes first, then the interlock's word, then one enable
            // step per cycle (only with fresh status and error 0). Otherwise the default
            // DisablePulse is sent.
            word = DisablePulse;
            if (request.ManualReset || (request.StartupReset && _motors[index].ErrorCode == CommunicationFaultCode)) word = FaultResetWord;
            else if (!request.Stop && interlock.Active) word = interlock.DriveControlWord(_motors[index], request.Timestamp, cart.MotorFeedbackTimeoutMilliseconds);
            else if (!request.Stop && _motors[index].IsStatusFresh(request.Timestamp, cart.MotorFeedbackTimeoutMilliseconds) && _motors[index].ErrorCode == 0)
                word = MotorProtocol.NextEnableWord(_motors[index].StatusWord);
            // Speed goes out only once the enabled word is reached; intermediate enable steps
            // carry 0.
            Send(can, routing, index, word, word == EnabledWord ? commands[index] : 0);
            if (word == EnabledWord) interlock.ObserveDriveEnableSent(index);
        }
    }

    /// <summary>
    /// The wheels array follows slot order, so entries 8 and 9 are the arm targets.
    /// </summary>
    private int[] CreateMotorCommands(bool allowMotion, bool allowArms, (float Left, float Right) armTargets)
    {
        var result = new int[MotorCount];
        var wheels = new[] { cart.SpeedLFL, cart.SpeedLFR, cart.SpeedRFL, cart.SpeedRFR, cart.SpeedLRL, cart.SpeedLRR, cart.SpeedRRL, cart.SpeedRRR, armTargets.Left, armTargets.Right };
        var limit = cart.SendThresSpeed;
        if (!float.IsFinite(limit) || limit < 0) throw new InvalidOperationException("轮速上限无效。");
        var maximumWheelSpeed = 0f;
        for (var i = 0; i < DriveMotorCount; i++) maximumWheelSpeed = Math.Max(maximumWheelSpeed, Math.Abs(wheels[i]));
        // Wheels scale uniformly to keep their ratios. With a limit of 1.0 and a fastest wheel of
        // 2.0, the scale is 0.5 and every wheel is halved; arms are not scaled.
        var wheelScale = maximumWheelSpeed > limit ? (double)limit / maximumWheelSpeed : 1d;
        for (var i = 0; i < MotorCount; i++)
        {
            var target = wheels[i];
            // This check runs before the allow test, so even a target that will not be sent throws
            // when non-finite.
            if (!float.IsFinite(target)) throw new InvalidOperationException("电机目标含非有限值。");
            if (i < DriveMotorCount ? !allowMotion : !allowArms) continue;
            if (i < DriveMotorCount) target = (float)(target * wheelScale);
            else
            {
                // An arm target that would drive further past a position limit is zeroed. The sign
                // test is reversed between left and right arms, matching their opposite Direction
                // values.
                var hitLimit = i == LeftArmIndex
                    ? cart.LeftArmActualPos <= cart.LeftArmLowerPos && target > 0 || cart.LeftArmActualPos >= cart.LeftArmUpperPos && target < 0
                    : cart.RightArmActualPos <= cart.RightArmLowerPos && target < 0 || cart.RightArmActualPos >= cart.RightArmUpperPos && target > 0;
                if (hitLimit) target = 0;
            }
            // Inverse of the feedback formula: 1.571 with ratio 20 and diameter 200 gives about
            // 3000 rpm before raw conversion.
            var direction = MotorSlots.Direction(i);
            // 线速度按减速比和轮周长换算为电机转速（rpm），再转换为驱动器原始速度值。
            result[i] = MotorProtocol.RpmToVelocityRaw(target * direction * 60000f * cart.ReductionRatio / (Math.PI * cart.WheelDiameter));
        }
        return result;
    }

    private (ushort Word, int Speed)[] CreateArmOutputs(int[] commands, bool allowArms, bool manualReset, bool startupReset, long now)
    {
        var reset = manualReset || startupReset; var outputs = new (ushort Word, int Speed)[2];
        for (var armIndex = 0; armIndex < 2; armIndex++)
        {
            var motor = DriveMotorCount + armIndex;
            if (!allowArms)
            {
                // Disallowed arms stop their controller, clearing its fault on any reset, and use
                // the same reset-or-disable word rule as the wheels.
                _armEnable[armIndex].Stop(now, reset);
                outputs[armIndex] = ((manualReset ||
                    (startupReset && _motors[motor].ErrorCode == CommunicationFaultCode))
                    ? FaultResetWord
                    : DisablePulse, 0);
                continue;
            }
            outputs[armIndex] = _armEnable[armIndex].Update(
                commands[motor], _motors[motor].StatusWord,
                _motors[motor].StatusReceivedAt, _motors[motor].MotionReceivedAt,
                armIndex == 0 ? cart.LeftArmActualRpm : cart.RightArmActualRpm, now, cart);
            // The fault is recorded on every cycle for as long as the controller stays faulted.
            if (allowArms && _armEnable[armIndex].Faulted)
                cart.RecordWheelSpeedFault((armIndex == 0 ? "左夹臂：" : "右夹臂：") + _armEnable[armIndex].Status,
                    armIndex == 0 ? "LeftArmEnable" : "RightArmEnable");
        }
        // 双侧夹臂均有指令时，任一侧未输出速度则两侧都不输出，避免单侧动作。
        if (commands[LeftArmIndex] != 0 && commands[RightArmIndex] != 0 && (outputs[0].Speed == 0 || outputs[1].Speed == 0))
        {
            outputs[0].Speed = outputs[1].Speed = 0;
        }
        // A fault on either arm stops both controllers without clearing the fault and forces both
        // outputs to disable with zero speed. This overrides whatever was computed above.
        if (_armEnable[0].Faulted || _armEnable[1].Faulted)
        {
            foreach (var controller in _armEnable) controller.Stop(now, false);
            outputs[0] = outputs[1] = (DisablePulse, 0);
        }
        return outputs;
    }
    internal void Send(CanCommunication can, CanRouting routing, int index, ushort word, int speed)
    {
        // Control frames use id 0x200 + node on the channel that owns the motor.
        var channel = routing.ChannelForMotor(index); var id = (uint)(0x200 + MotorSlots.NodeId(index));
        var data = MotorProtocol.CreateControlPayload(word, speed); int? error = null; string? diagnostic = null;
        // For arms, the shutdown timestamp is cleared first and set again only after a successful
        // DisablePulse with zero speed, so a failed send leaves it at 0.
        if (index >= DriveMotorCount) _motors[index].LastShutdownZeroSentAt = 0;
        try
        {
            var sent = can.TrySend(channel, id, data, out var code);
            error = code;
            if (!sent) throw new IOException($"CAN电机0x{id:X}发送失败：{code}");
            if (index >= DriveMotorCount && word == DisablePulse && speed == 0)
                _motors[index].LastShutdownZeroSentAt = Stopwatch.GetTimestamp();
        }
        catch (Exception e) { diagnostic = e.Message; throw; }
        finally { cart.RecordWheelSpeedCanFrame(channel, id, data, true, false, 0, error, diagnostic, false, null); }
    }


    // 节点守护：主站在 0x700 + 节点 ID 上发送长度为 1 的远程帧（RTR），从站回复节点状态。
    internal void SendNodeGuardRequest(CanCommunication can, CanRouting routing, int index)
    {
        var channel = routing.ChannelForMotor(index);
        var id = (uint)(0x700 + MotorSlots.NodeId(index));
        int? error = null;
        string? diagnostic = null;
        try
        {
            var sent = can.TrySendRemote(channel, id, 1, out var code);
            error = code;
            if (!sent)
                throw new IOException($"CAN通道{channel}守护0x{id:X}发送失败：{code}");
        }
        catch (Exception e)
        {
            diagnostic = e.Message; throw;
        }
        finally
        {
            // Logged as a remote frame with no payload and requested length 1.
            cart.RecordWheelSpeedCanFrame(channel, id, Array.Empty<byte>(), true, false, 0, error, diagnostic,
                true, 1);
        }
    }

    // 尽力停机：撤除夹臂使能并向全部电机发送停机控制字，发送失败时忽略。
    internal void SendShutdownBestEffort(CanCommunication can, CanRouting routing)
    {
        // Controllers are stopped and their status published even when the CAN object is null or
        // closed.
        foreach (var controller in _armEnable) controller.Stop(Stopwatch.GetTimestamp(), false);
        PublishArmEnableStatus();
        if (can?.IsOpen != true) return;
        for (var index = 0; index < MotorCount; index++)
        {
            // Each motor's failure is swallowed so the rest still receive the shutdown word; Send
            // has already logged the failed frame.
            try
            {
                Send(can, routing, index, DisablePulse, 0);
            }
            catch (Exception) { }
        }
    }
}

/// <summary>
/// Holds the drive and arm channel numbers and maps frames and slots between them.
/// </summary>
internal sealed class CanRouting
{
    private readonly byte[] _channels;
    internal CanRouting(byte driveChannel, byte armChannel)
    {
        // Channels lists the drive channel then the arm channel; if the two are equal, the value
        // appears twice.
        DriveChannel = driveChannel; ArmChannel = armChannel; _channels = new[] { DriveChannel, ArmChannel };
    }
    internal byte DriveChannel { get; } internal byte ArmChannel { get; }
    internal System.Collections.Generic.IEnumerable<byte> Channels => _channels;
    /// <summary>
    /// Lets a caller detect that the cart's configured channels no longer match this routing.
    /// </summary>
    internal bool Matches(ParkingCartDefinition cart) => DriveChannel == cart.DriveCanChannel && ArmChannel == cart.ArmCanChannel;
    internal byte ChannelForMotor(int motorIndex) => MotorSlots.IsDrive(motorIndex) ? DriveChannel : ArmChannel;
    // 驱动节点 1-8 位于驱动通道，夹臂节点 20-21 位于夹臂通道；不匹配时返回 -1。
    internal int MotorIndex(int channel, uint id, uint offset)
    {
        // Examples: id 0x185 on the drive channel with offset 0x180 gives slot 4, and id 0x295 on
        // the arm channel with offset 0x280 gives 21 − 20 + 8 = 9. The two id ranges do not
        // overlap, so sharing one channel still resolves.
        if (channel == DriveChannel && id >= offset + 1 && id <= offset + 8) return (int)(id - offset) - 1;
        if (channel == ArmChannel && id >= offset + 20 && id <= offset + 21) return (int)(id - offset) - 20 + MotorSlots.DriveCount;
        return -1;
    }
}
