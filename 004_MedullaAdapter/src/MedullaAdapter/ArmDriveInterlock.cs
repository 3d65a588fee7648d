/*
 * Runs a phase machine that lets the clamp-arm motors move only while the drive motors are stopped
 * and disabled, and re-enables the drives only after the arms are stopped and disabled again.
 * Update is called each cycle with cart settings, motor feedback and the two arm enable
 * controllers. It checks the timing settings, then advances the phase or latches a fault. The
 * Observe methods receive per-motor feedback and send events between cycles and can fault on their
 * own. DriveControlWord picks the drive command for the current phase, and every phase change goes
 * through SetPhase, which resets the per-phase timers and masks and publishes the stage and status
 * text on the cart.
 */
using System;
using System.Diagnostics;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter;

/// <summary>夹臂/行走电机物理互锁主序列。</summary>
internal sealed class ArmDriveInterlock
{
    /// <summary>
    /// Widens ArmStoppedSpeedRpm into a hard ceiling during restore; a 5 rpm stop threshold gives 6
    /// rpm, and an arm above that fails at once.
    /// </summary>
    private const double ArmRecheckSpeedFactor = 1.2;
    private const ushort EnableOperationWord = MotorProtocol.EnableOperationControlWord;
    private const ushort ShutdownWord = MotorProtocol.ShutdownControlWord;
    private Phase _phase;
    /// <summary>
    /// Stopwatch timestamps: when the phase was entered, when the current continuous standstill
    /// window began (0 means no window yet), and the newest sample already counted by GroupStopped.
    /// </summary>
    private long _phaseSince, _stillSince, _lastSample;
    /// <summary>
    /// Set when Arms ends because the request dropped; it allows one standstill recheck in
    /// EnablingDrives instead of an immediate fault.
    /// </summary>
    private bool _armExitRecheckAvailable;
    /// <summary>
    /// Latched by ObserveRestoreMotion when an arm exceeds its stop limit in EnablingDrives; the
    /// next Update then treats the arms as not stopped.
    /// </summary>
    private bool _armOverspeedDuringRestore;
    /// <summary>
    /// One bit per drive index that was sent an enable in EnablingDrives; SetPhase keeps it when
    /// entering the recheck so IsAwaitingDriveDisable can accept those drives still enabled.
    /// </summary>
    private int _restoreDriveEnableCommandMask;
    /// <summary>
    /// Bits of drives seen disabled during the recheck; a set bit means leaving disabled again is a
    /// failure.
    /// </summary>
    private int _recheckDisabledDriveMask;

    /// <summary>
    /// Every phase except Driving counts as active, Faulted included.
    /// </summary>
    internal bool Active => _phase != Phase.Driving;
    internal bool Failed => _phase == Phase.Faulted;
    internal bool AllowsArms => _phase is Phase.Arms or Phase.StoppingArms;

    internal void Update(ParkingCartDefinition cart, MotorRuntimeState[] motors, ArmEnableController[] armEnable,
        bool stop, bool reset, bool driversDisabled, bool sendFailed, long now, bool? armsRequested = null)
    {
        // A reset from any active phase, faulted or not, goes through Recovering so drives are
        // reconfirmed disabled and stopped; only an idle interlock returns straight to Driving.
        if (reset) { SetPhase(cart, Active ? Phase.Recovering : Phase.Driving, now); return; }
        if (Failed) return;
        // Without an explicit flag, arms count as requested when clamp motion is allowed or either
        // arm speed target is nonzero.
        bool requested = armsRequested ?? (cart.ClampMotionAllowedFromC || cart.SpeedLArm != 0 || cart.SpeedRArm != 0);
        // Checked only while the interlock is in use. The timeout must exceed both the settle time
        // and the brake delay, so settle 200 with brake 500 needs more than 500. Bad settings
        // throw instead of faulting.
        if ((Active || requested) && (cart.HardwareStopSettleMilliseconds <= 0
            || cart.HardwareStopTimeoutMilliseconds <= Math.Max(cart.HardwareStopSettleMilliseconds, cart.ArmBrakeSwitchDelayMilliseconds)
            || !float.IsFinite(cart.HardwareStopSpeedRpm) || cart.HardwareStopSpeedRpm < 0)) throw new InvalidOperationException("夹臂联锁使用的停稳阈值、确认时间或超时无效。");
        if (_phase == Phase.Recovering)
        {
            // Recovering times out from the moment of reset.
            if (driversDisabled || sendFailed || cart.EmergencyPressed != 0 || Stopwatch.GetElapsedTime(_phaseSince, now).TotalMilliseconds >= cart.HardwareStopTimeoutMilliseconds)
                Fail(cart, "复位恢复被中断或超时", now);
            else if (!stop && !HasMotorFault(motors) && FeedbackFresh(cart, motors, 0, MotorSlots.Count, now)
                     && GroupStopped(cart, motors, 0, MotorSlots.DriveCount, true, cart.HardwareStopSettleMilliseconds))
                SetPhase(cart, requested ? Phase.Arms : Phase.StoppingArms, now);
            return;
        }
        // In Driving a stop or motor fault is ignored here; in any other phase it latches a fault.
        if (stop || HasMotorFault(motors)) { if (Active) Fail(cart, "安全或通信条件失效", now); return; }
        if (_phase == Phase.Driving && !requested) return;
        // Falls through in the same call. Because _phaseSince is now, StoppingDrives needs
        // feedback received after this moment.
        if (_phase == Phase.Driving) SetPhase(cart, Phase.StoppingDrives, now);
        if (!FeedbackFresh(cart, motors, 0, MotorSlots.Count, now) || armEnable[0].Faulted || armEnable[1].Faulted)
        { Fail(cart, "电机反馈缺失/过期或夹臂使能故障", now); return; }
        // Arms and WaitingForDrivesStop have no timeout; other phases fail if they last the full
        // timeout from their own entry.
        if (_phase != Phase.Arms && _phase != Phase.WaitingForDrivesStop
            && Stopwatch.GetElapsedTime(_phaseSince, now).TotalMilliseconds >= cart.HardwareStopTimeoutMilliseconds)
        { Fail(cart, cart.DriveArmInterlockStatus + "超时", now); return; }
        // Drives must stay disabled while arms may move and until the restore begins.
        if ((AllowsArms || _phase == Phase.WaitingForDrivesStop) && !DrivesDisabled(motors)) { Fail(cart, "夹臂期间行走电机未保持下使能", now); return; }
        // A controller that expects its arm enabled while that motor's status is not operation
        // enabled means the arm lost enable.
        if (AllowsArms && ((armEnable[0].ExpectsEnabled && !MotorProtocol.IsOperationEnabled(motors[MotorSlots.LeftArmIndex].StatusWord))
                           || (armEnable[1].ExpectsEnabled && !MotorProtocol.IsOperationEnabled(motors[MotorSlots.RightArmIndex].StatusWord))))
        { Fail(cart, "夹臂意外失去使能", now); return; }
        // Restore phases need both arms stopped and disabled, with no overspeed latched since
        // phase entry.
        if (_phase is Phase.WaitingForDrivesStop or Phase.EnablingDrives or Phase.DisablingForRestore
            && (!ArmsStoppedAndDisabled(cart, motors) || _armOverspeedDuringRestore))
        {
            // Only in EnablingDrives, after a voluntary arm exit and once per exit, can this
            // become a standstill recheck instead of a fault.
            if (!requested && _phase == Phase.EnablingDrives && _armExitRecheckAvailable
                && TryStartStandstillRecheck(cart, motors, now)) return;
            Fail(cart, "夹臂退出后未保持停稳/下使能", now); return;
        }
        switch (_phase)
        {
            case Phase.StoppingDrives:
                // Drives must first hold below the stop speed while still enabled; DisablingDrives
                // then adds the disabled check.
                if (GroupStopped(cart, motors, 0, MotorSlots.DriveCount, false, cart.HardwareStopSettleMilliseconds)) SetPhase(cart, Phase.DisablingDrives, now);
                break;
            case Phase.DisablingDrives:
                if (GroupStopped(cart, motors, 0, MotorSlots.DriveCount, true, cart.HardwareStopSettleMilliseconds)) SetPhase(cart, requested ? Phase.Arms : Phase.StoppingArms, now);
                break;
            case Phase.Arms:
                // A dropped request arms the one-time recheck before stopping the arms.
                if (!requested)
                {
                    _armExitRecheckAvailable = true;
                    SetPhase(cart, Phase.StoppingArms, now);
                }
                break;
            case Phase.StoppingArms:
                if (requested) SetPhase(cart, Phase.Arms, now);
                else if (GroupStopped(cart, motors, MotorSlots.LeftArmIndex, 2, true, Math.Max(cart.HardwareStopSettleMilliseconds, cart.ArmBrakeSwitchDelayMilliseconds))) SetPhase(cart, Phase.WaitingForDrivesStop, now);
                break;
            case Phase.WaitingForDrivesStop:
                if (requested) SetPhase(cart, Phase.Arms, now);
                else if (GroupStopped(cart, motors, 0, MotorSlots.DriveCount, true, cart.HardwareStopSettleMilliseconds)) SetPhase(cart, Phase.EnablingDrives, now);
                break;
            case Phase.EnablingDrives:
                // Wheel motion diverts to DisablingForRestore, and a renewed request restarts at
                // StoppingDrives. Otherwise Driving needs every drive enabled and stopped for the
                // settle time.
                if (!DrivesStopped(cart, motors)) SetPhase(cart, Phase.DisablingForRestore, now);
                else if (requested) SetPhase(cart, Phase.StoppingDrives, now);
                else if (MotorsEnabled(motors, 0, MotorSlots.DriveCount) && GroupStopped(cart, motors, 0, MotorSlots.DriveCount, false, cart.HardwareStopSettleMilliseconds)) SetPhase(cart, Phase.Driving, now);
                break;
            case Phase.DisablingForRestore:
                // Passing _phaseSince requires each drive status to arrive after this phase began.
                if (DrivesDisabled(motors, _phaseSince)) SetPhase(cart, requested ? Phase.Arms : Phase.WaitingForDrivesStop, now);
                break;
            case Phase.RecheckingArmStandstill:
                // The recheck fails on arm conditions or drive disable tracking. It succeeds when
                // all motors, drives and arms, stay stopped and disabled over the longer settle
                // interval.
                if (!CanRecheckArmStandstill(cart, motors, now))
                    Fail(cart, "夹臂停稳重确认中速度、下使能或发送条件失效", now);
                else if (!RecheckDrivesRemainSafe(motors))
                    Fail(cart, "夹臂停稳重确认中行走电机意外离开下使能", now);
                else if (GroupStopped(cart, motors, 0, MotorSlots.Count, true,
                    Math.Max(cart.HardwareStopSettleMilliseconds, cart.ArmBrakeSwitchDelayMilliseconds)))
                    SetPhase(cart, requested ? Phase.Arms : Phase.EnablingDrives, now);
                break;
        }
    }

    /// <summary>
    /// Per status frame, only in EnablingDrives or the recheck: any motor fault, or an arm not
    /// disabled, fails using the current time. In the recheck, drive disable tracking is updated
    /// too.
    /// </summary>
    internal void ObserveRestoreStatus(ParkingCartDefinition cart, int index, MotorRuntimeState motor)
    {
        if (_phase is not Phase.EnablingDrives and not Phase.RecheckingArmStandstill) return;
        if (motor.HasFault || (index >= MotorSlots.DriveCount && !IsDisabled(motor.StatusWord)))
            Fail(cart, $"{MotorSlots.Name(index)} 在行走恢复期间状态异常（状态字 0x{motor.StatusWord:X4}，错误码 0x{motor.ErrorCode:X4}）", Stopwatch.GetTimestamp());
        else if (_phase == Phase.RecheckingArmStandstill && index < MotorSlots.DriveCount && !ObserveRecheckDriveDisable(index, motor))
            Fail(cart, MotorSlots.Name(index) + " 在停稳重确认中意外离开下使能", Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Per motion frame in the same two phases, an arm above the ceiling fails at once. Between the
    /// limit and the ceiling, the recheck restarts its standstill window, while EnablingDrives
    /// latches the overspeed for Update. A fast drive is left to Update.
    /// </summary>
    internal void ObserveRestoreMotion(ParkingCartDefinition cart, int index, MotorRuntimeState motor)
    {
        if (_phase is not Phase.EnablingDrives and not Phase.RecheckingArmStandstill) return;
        bool arm = index >= MotorSlots.DriveCount;
        double speed = Math.Abs(motor.Rpm);
        float limit = arm ? cart.ArmStoppedSpeedRpm : cart.HardwareStopSpeedRpm;
        if (arm && speed > ArmRecheckSpeedFactor * limit)
            Fail(cart, FormattableString.Invariant($"{MotorSlots.Name(index)} 在行走恢复期间速度越过重确认上限（{motor.Rpm:F3} rpm）"), Stopwatch.GetTimestamp());
        else if (speed > limit)
        {
            if (_phase == Phase.RecheckingArmStandstill)
            {
                // 任一电机超速时复位整组停稳计时。
                _stillSince = 0;
                // GroupStopped then skips samples that are not newer than this overspeed.
                _lastSample = Math.Max(_lastSample, motor.MotionReceivedAt);
            }
            else if (arm) _armOverspeedDuringRestore = true;
        }
    }

    internal void ObserveDriveEnableSent(int index)
    {
        // The index is used directly as the bit position.
        if (_phase == Phase.EnablingDrives) _restoreDriveEnableCommandMask |= 1 << index;
    }

    /// <summary>
    /// In StoppingDrives, drives with fresh operation-enabled status keep the enable word while
    /// slowing; others get shutdown. EnablingDrives steps each drive via NextEnableWord from its
    /// status, and every other phase sends shutdown.
    /// </summary>
    internal ushort DriveControlWord(MotorRuntimeState motor, long now, int feedbackTimeoutMilliseconds) => _phase switch
    {
        Phase.StoppingDrives => motor.IsStatusFresh(now, feedbackTimeoutMilliseconds) && MotorProtocol.IsOperationEnabled(motor.StatusWord)
            ? EnableOperationWord : ShutdownWord,
        Phase.EnablingDrives => MotorProtocol.NextEnableWord(motor.StatusWord),
        _ => ShutdownWord,
    };

    internal void Fail(ParkingCartDefinition cart, string reason, long now)
    {
        // The first reason is kept; later failures before a reset do nothing.
        if (Failed) return;
        SetPhase(cart, Phase.Faulted, now, "夹臂联锁已停车，需复位：" + reason);
        cart.RecordWheelSpeedFault(cart.DriveArmInterlockStatus, "Interlock");
    }

    internal void ClearDriveTargets(ParkingCartDefinition cart)
    {
        // Zeroes every wheel speed target and SendThresSpeed, then sets each Th target to its
        // Actual value so nothing commands motion.
        cart.SpeedLFL = cart.SpeedLFR = cart.SpeedLRL = cart.SpeedLRR = cart.SpeedRFL = cart.SpeedRFR = cart.SpeedRRL = cart.SpeedRRR = cart.SendThresSpeed = 0;
        cart.SpeedLeftFrontLeft = cart.SpeedLeftFrontRight = cart.SpeedLeftRearLeft = cart.SpeedLeftRearRight = 0;
        cart.SpeedRightFrontLeft = cart.SpeedRightFrontRight = cart.SpeedRightRearLeft = cart.SpeedRightRearRight = 0;
        cart.SpeedLeftFront = cart.SpeedLeftRear = cart.SpeedRightFront = cart.SpeedRightRear = 0;
        cart.ThLeftFront = cart.ActualThLeftFront;
        cart.ThLeftRear = cart.ActualThLeftRear;
        cart.ThRightFront = cart.ActualThRightFront;
        cart.ThRightRear = cart.ActualThRightRear;
    }

    private void SetPhase(ParkingCartDefinition cart, Phase phase, long now, string? faultStatus = null)
    {
        // Every phase change drops the standstill window, the sample watermark and the overspeed
        // latch.
        _phase = phase; _phaseSince = now; _stillSince = _lastSample = 0;
        _armOverspeedDuringRestore = false;
        if (phase != Phase.RecheckingArmStandstill) _restoreDriveEnableCommandMask = 0;
        _recheckDisabledDriveMask = 0;
        if (phase is Phase.Driving or Phase.Arms or Phase.Faulted or Phase.Recovering) _armExitRecheckAvailable = false;
        // Stage 4 covers every phase after Arms other than Faulted, including Recovering.
        cart.WheelArmInterlockStage = phase switch { Phase.Driving => 0, Phase.StoppingDrives => 1, Phase.DisablingDrives => 2, Phase.Arms => 3, Phase.Faulted => 5, _ => 4 };
        cart.DriveArmInterlockStatus = phase switch
        {
            Phase.Driving => "行走许可已恢复",
            Phase.StoppingDrives => "夹臂联锁：等待八个行走电机停稳",
            Phase.DisablingDrives => "夹臂联锁：等待八个行走电机下使能确认",
            Phase.Arms => "夹臂联锁：行走已下使能，允许夹臂动作",
            Phase.StoppingArms => "夹臂联锁：等待夹臂停稳并下使能",
            Phase.WaitingForDrivesStop => "夹臂联锁：夹臂已退出，等待八个行走电机停稳",
            Phase.EnablingDrives => "夹臂联锁：等待行走重新使能",
            Phase.DisablingForRestore => "夹臂联锁：恢复途中车轮滚动，等待行走重新下使能",
            Phase.RecheckingArmStandstill => "夹臂联锁：夹臂停稳重确认，等待十个电机下使能并停稳",
            Phase.Recovering => "夹臂联锁：复位后等待安全条件及行走下使能确认",
            _ => faultStatus ?? "夹臂联锁故障，需复位",
        };
        cart.DriveArmInterlockFaulted = phase == Phase.Faulted;
    }
    /// <summary>
    /// With the default receivedAfter of 0 any received status counts; a timestamp demands status
    /// newer than it.
    /// </summary>
    private static bool DrivesDisabled(MotorRuntimeState[] motors, long receivedAfter = 0) { for (int i=0;i<MotorSlots.DriveCount;i++) if(!IsDisabled(motors[i].StatusWord) || motors[i].StatusReceivedAt <= receivedAfter) return false; return true; }
    private static bool DrivesStopped(ParkingCartDefinition cart, MotorRuntimeState[] motors) { for (int i=0;i<MotorSlots.DriveCount;i++) if(Math.Abs(motors[i].Rpm)>cart.HardwareStopSpeedRpm) return false; return true; }
    /// <summary>
    /// Arms use ArmStoppedSpeedRpm, not the drive stop speed.
    /// </summary>
    private static bool ArmsStoppedAndDisabled(ParkingCartDefinition cart, MotorRuntimeState[] motors) { for(int i=MotorSlots.DriveCount;i<MotorSlots.Count;i++) if(!IsDisabled(motors[i].StatusWord)||Math.Abs(motors[i].Rpm)>cart.ArmStoppedSpeedRpm) return false; return true; }

    /// <summary>夹臂须已下使能、速度不超过重确认上限，且在反馈超时内下发过零速关机命令。</summary>
    private static bool CanRecheckArmStandstill(ParkingCartDefinition cart, MotorRuntimeState[] motors, long now)
    {
        // A shutdown-zero send time of 0 counts as never sent, and the latest send must lie within
        // the feedback timeout of now.
        double recheckLimit = ArmRecheckSpeedFactor * cart.ArmStoppedSpeedRpm;
        for (int i = MotorSlots.DriveCount; i < MotorSlots.Count; i++)
        {
            var m = motors[i];
            long sent = m.LastShutdownZeroSentAt;
            if (!(IsDisabled(m.StatusWord) && Math.Abs(m.Rpm) <= recheckLimit && sent > 0 && sent <= now
                && Stopwatch.GetElapsedTime(sent, now).TotalMilliseconds <= cart.MotorFeedbackTimeoutMilliseconds)) return false;
        }
        return true;
    }

    private bool TryStartStandstillRecheck(ParkingCartDefinition cart, MotorRuntimeState[] motors, long now)
    {
        // Each drive must also be disabled or awaiting disable, else the caller faults.
        if (!CanRecheckArmStandstill(cart, motors, now)) return false;
        // 行走电机须已下使能或处于等待下使能的状态。
        for (int i = 0; i < MotorSlots.DriveCount; i++)
        {
            ushort state = motors[i].StatusWord;
            if (!IsDisabled(state) && !IsAwaitingDriveDisable(i, state)) return false;
        }
        _armExitRecheckAvailable = false;
        SetPhase(cart, Phase.RecheckingArmStandstill, now);
        return true;
    }

    private bool RecheckDrivesRemainSafe(MotorRuntimeState[] motors)
    {
        for (int i = 0; i < MotorSlots.DriveCount; i++)
            if (!ObserveRecheckDriveDisable(i, motors[i])) return false;
        return true;
    }

    private bool ObserveRecheckDriveDisable(int index, MotorRuntimeState motor)
    {
        // Statuses not newer than the recheck start are ignored and count as safe.
        if (motor.StatusReceivedAt <= _phaseSince) return true;
        int bit = 1 << index;
        if (IsDisabled(motor.StatusWord)) { _recheckDisabledDriveMask |= bit; return true; }
        // 未下使能时只接受等待下使能的状态；曾确认下使能后再离开即视为失效。
        return (_recheckDisabledDriveMask & bit) == 0 && IsAwaitingDriveDisable(index, motor.StatusWord);
    }

    private bool IsAwaitingDriveDisable(int index, ushort status)
        => (status & 0x6F) == 0x23
           || ((_restoreDriveEnableCommandMask & (1 << index)) != 0
               && MotorProtocol.IsOperationEnabled(status));
    private static bool IsDisabled(ushort state) => (state & 0x6F) == 0x21 || (state & 0x4F) == 0x40;
    // 每个电机的状态与运动反馈都须晚于本阶段开始；任一电机不满足即重新计时，采样时间取两者较早者。
    private bool GroupStopped(ParkingCartDefinition cart, MotorRuntimeState[] motors, int first, int count, bool disabled, int settleMilliseconds)
    {
        // Tracks the oldest status or motion timestamp in the group. With a 200 ms settle, the
        // first qualifying sample starts the window, and the result is true once the oldest
        // qualifying sample is at least 200 ms later.
        long observed = long.MaxValue;
        for (int i = first; i < first + count; i++)
        {
            var m = motors[i];
            float limit = i < MotorSlots.DriveCount ? cart.HardwareStopSpeedRpm : cart.ArmStoppedSpeedRpm;
            // A stale, fast or, when required, enabled motor restarts the window.
            if (!(m.StatusReceivedAt > _phaseSince && m.MotionReceivedAt > _phaseSince && !(Math.Abs(m.Rpm) > limit)) || (disabled && !IsDisabled(m.StatusWord)))
            { _stillSince = 0; return false; }
            observed = Math.Min(observed, Math.Min(m.StatusReceivedAt, m.MotionReceivedAt));
        }
        // Feedback not newer than the last counted sample does not advance the window.
        if (observed <= _lastSample) return false;
        _lastSample = observed;
        if (_stillSince == 0) _stillSince = observed;
        return Stopwatch.GetElapsedTime(_stillSince, observed).TotalMilliseconds >= settleMilliseconds;
    }
    /// <summary>
    /// Any motor outside the feedback timeout makes the group stale.
    /// </summary>
    private static bool FeedbackFresh(ParkingCartDefinition cart, MotorRuntimeState[] motors, int first, int count, long now) { for(int i=first;i<first+count;i++) if(!motors[i].IsFeedbackFresh(now,cart.MotorFeedbackTimeoutMilliseconds)) return false; return true; }
    private static bool MotorsEnabled(MotorRuntimeState[] motors, int first, int count) { for(int i=first;i<first+count;i++) if(!motors[i].IsEnabled) return false; return true; }
    private static bool HasMotorFault(MotorRuntimeState[] motors) { foreach(var m in motors) if(m.HasFault) return true; return false; }
    /// <summary>
    /// Stage numbers are mapped explicitly in SetPhase, not taken from this order.
    /// </summary>
    private enum Phase { Driving, StoppingDrives, DisablingDrives, Arms, StoppingArms, WaitingForDrivesStop, EnablingDrives, DisablingForRestore, RecheckingArmStandstill, Recovering, Faulted }
}
