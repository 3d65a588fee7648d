/*
 * Runs one control cycle that lets the two clamp-arm motors move only while the wheel drives are
 * held off, and brings the wheels back afterwards. Update works out the permitted arm speeds,
 * reads motor feedback and passes it to each arm's enable controller. It then advances the
 * wheel–arm interlock stage machine and publishes control words, speeds, stage and status to the
 * cart under its command lock, optionally logging the transition. The interlock, both arm
 * controllers and the wheel-stop check timestamp persist between calls, so Update must be called
 * once per cycle with a rising time. The CartActivator namespace adds a small attribute and a
 * generic Use method.
 */
using MDCSToolBox.Medulla.Chassis;
using MDCSToolBox.Medulla.Chassis.SpecialCar;
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using CartActivator;
using MedullaCore.Core;

namespace MedullaAdapter
{
    /// <summary>
    /// Holds the state that must survive from one cycle to the next: the interlock stage machine,
    /// one enable controller per arm, and the time from which wheel standstill is measured.
    /// </summary>
    internal sealed class ArmMotionController
    {
        private readonly WheelArmInterlock _interlock = new();
        private readonly ArmEnableController _left = new("左夹臂");
        private readonly ArmEnableController _right = new("右夹臂");
        /// <summary>
        /// Starts at negative infinity so that the first feedback read has no check window. It is
        /// moved to the current time on reset, on arm release, on a stage change or when a
        /// standstill recheck starts.
        /// </summary>
        private double _wheelStopCheckSince = double.NegativeInfinity;

        internal void Update(DiverCartDefinition cart, (float Left, float Right) speeds,
            bool request, bool safetyStopExceptAlarm, bool reset, double seconds, double now)
        {
            bool armFault = cart.WheelArmInterlockAlarmReported;
            // Arm release applies only in stage 4 (arms finished) when the cart reports the
            // interlock alarm and no other safety stop is active. It forces a safety stop but,
            // unlike other stops, does not count as a hard fault and does not advance the
            // interlock.
            bool armRelease = _interlock.Stage == 4 && armFault && !safetyStopExceptAlarm;
            bool safetyStop = safetyStopExceptAlarm || cart.AlarmLevel == 2 || armRelease;
            // Example: with a brake delay of 200 and an idle-disable delay of 300, the transition
            // timeout must be above 500 and at most 2000. A stopped-speed threshold that is
            // negative, NaN or infinite also fails.
            bool parameterValid = cart.ArmBrakeSwitchDelayMilliseconds > 0
                && cart.ArmIdleDisableDelayMilliseconds > 0 && cart.ArmFeedbackTimeoutMilliseconds > 0
                && float.IsFinite(cart.ArmStoppedSpeedRpm) && cart.ArmStoppedSpeedRpm >= 0
                && cart.ArmTransitionTimeoutMilliseconds
                    > cart.ArmIdleDisableDelayMilliseconds + cart.ArmBrakeSwitchDelayMilliseconds
                && cart.ArmTransitionTimeoutMilliseconds <= 2000;
            // Reset stops both arms with the reset flag set before any other step, so the
            // controllers see the reset in this same cycle.
            if (reset)
            {
                _left.Stop(now, true);
                _right.Stop(now, true);
            }
            if (cart.WaitStart || cart.PreparaStart)
            {
                // 工控机逻辑线程暂停时不再整体发布空动作命令。未完成状态机的
                // 电机必须停止；已下使能并锁存的电机可在相同安全条件下继续
                // 维持下使能状态，避免启动/复位阶段的假故障清零和假互锁。
                request = false;
                if (_left.ControlWord != 6) _left.Stop(now, false);
                if (_right.ControlWord != 6) _right.Stop(now, false);
            }
            // Invalid parameters latch a fault on both arms each cycle until they are corrected
            // and a reset is given.
            if (!parameterValid)
            {
                _left.Fail("使能参数无效，需修正并复位", now);
                _right.Fail("使能参数无效，需修正并复位", now);
            }
            // Arms get a speed only in stage 3, with a request present and no safety stop or
            // reset; otherwise both requested speeds are forced to 0.
            bool armPermit = !safetyStop && !reset && _interlock.Stage == 3 && request;
            float leftRpm = armPermit ? speeds.Left : 0, rightRpm = armPermit ? speeds.Right : 0;
            // Travel limits zero any speed that would drive past an end stop. The sign convention
            // is opposite for the two arms: the left arm at or below its lower position rejects
            // positive speed, while the right arm there rejects negative speed.
            if ((cart.LeftArmActualPos <= cart.LeftArmLowerPos && leftRpm > 0)
                || (cart.LeftArmActualPos >= cart.LeftArmUpperPos && leftRpm < 0)) leftRpm = 0;
            if ((cart.RightArmActualPos <= cart.RightArmLowerPos && rightRpm < 0)
                || (cart.RightArmActualPos >= cart.RightArmUpperPos && rightRpm > 0)) rightRpm = 0;

            var feedback = cart.ReadMotorFeedback(now, _wheelStopCheckSince);
            // Raw speed feedback is scaled by 0.006; for example, a raw value of 1000 gives 6 rpm.
            // These rpm values feed both the controllers and the armMoving test below.
            cart.LeftArmActualRpm = feedback.Item4.SpeedRaw * 0.006F;
            cart.RightArmActualRpm = feedback.Item5.SpeedRaw * 0.006F;
            var leftState = feedback.Item2;
            var rightState = feedback.Item3;
            var leftMotion = feedback.Item4;
            var rightMotion = feedback.Item5;
            // The recheck flag is read before the interlock advances, so both arm controllers see
            // the same value for this cycle.
            bool armStandstillRecheck = _interlock.RecheckingArmStandstill;
            int leftTxControlWord = cart.LeftArmTxControlWord;
            int leftTxSpeedRaw = cart.LeftArmTxSpeedRaw;
            _left.Update(leftRpm, leftState.State, leftState.Error, leftState.Sequence,
                leftMotion.Sequence, leftTxControlWord, leftTxSpeedRaw,
                cart.LeftArmActualRpm, now, cart, leftState.ReceivedAt,
                leftMotion.ReceivedAt, armStandstillRecheck);
            int rightTxControlWord = cart.RightArmTxControlWord;
            int rightTxSpeedRaw = cart.RightArmTxSpeedRaw;
            _right.Update(rightRpm, rightState.State, rightState.Error, rightState.Sequence,
                rightMotion.Sequence, rightTxControlWord, rightTxSpeedRaw,
                cart.RightArmActualRpm, now, cart, rightState.ReceivedAt,
                rightMotion.ReceivedAt, armStandstillRecheck);

            int previousStage = _interlock.Stage;
            bool previousRestore = _interlock.RestoreWheels;
            bool leftDisabled = _left.StoppedAndDisabled;
            bool rightDisabled = _right.StoppedAndDisabled;
            bool armsDisabled = leftDisabled && rightDisabled;
            // Reset recovery applies only while the driver standby recovery is pending and the
            // previous stage was 4. In that case both arms must also pass the post-reset feedback
            // check before they count as disabled.
            bool exitingFromReset = cart.DriverStandbyRecoveryPending && previousStage == 4;
            ResetArmFeedback? resetLeft = null, resetRight = null;
            if (exitingFromReset)
            {
                resetLeft = CheckResetFeedback(cart, _left, leftState, leftMotion, now);
                resetRight = CheckResetFeedback(cart, _right, rightState, rightMotion, now);
                armsDisabled &= resetLeft == ResetArmFeedback.StoppedAndDisabled
                    && resetRight == ResetArmFeedback.StoppedAndDisabled;
            }
            // When not recovering from a reset, both results stay null and the feedback counts as
            // usable.
            bool resetFeedbackUsable = resetLeft != ResetArmFeedback.Missing && resetRight != ResetArmFeedback.Missing
                && resetLeft != ResetArmFeedback.Unsafe && resetRight != ResetArmFeedback.Unsafe;
            bool standbyTimedOut = exitingFromReset && cart.ResetStandbyTimedOut(now);
            bool wheelFeedbackInvalid = !safetyStop && !WheelFeedbackFinite(cart);
            // A safety stop or invalid wheel feedback is a hard fault only when the interlock had
            // left stage 0 or an arm move is being requested. When idle, it just keeps the arms
            // stopped.
            bool hardFault = _left.Fault != null || _right.Fault != null || standbyTimedOut
                || (((safetyStop && !armRelease) || wheelFeedbackInvalid) && (previousStage != 0 || request));
            bool restartStandstill = !exitingFromReset
                // 等待车轮启动及运行任务暂停期间，夹臂仍处于恢复阶段。
                // 既要拒绝跨越停车按钮或循环结束恢复车轮，也不退回完整
                // 夹臂时序；恢复阶段维持已下使能，直到启动流程能发出新速度。
                && !cart.WaitStart && !cart.PreparaStart
                && _left.CanRecheckStandstill && _right.CanRecheckStandstill;
            bool armMoving = Math.Abs(cart.LeftArmActualRpm) > cart.ArmStoppedSpeedRpm
                || Math.Abs(cart.RightArmActualRpm) > cart.ArmStoppedSpeedRpm;
            // These two masks come from the eight wheel state codes using 0 and 1 respectively;
            // the log labels them as the disabled and enabled wheel masks.
            int stoppedMask = WheelArmInterlock.MaskOf(0,
                cart.LeftFrontLeftStateCode, cart.LeftFrontRightStateCode,
                cart.RightFrontLeftStateCode, cart.RightFrontRightStateCode,
                cart.LeftRearLeftStateCode, cart.LeftRearRightStateCode,
                cart.RightRearLeftStateCode, cart.RightRearRightStateCode);
            int enabledMask = WheelArmInterlock.MaskOf(1,
                cart.LeftFrontLeftStateCode, cart.LeftFrontRightStateCode,
                cart.RightFrontLeftStateCode, cart.RightFrontRightStateCode,
                cart.LeftRearLeftStateCode, cart.LeftRearRightStateCode,
                cart.RightRearLeftStateCode, cart.RightRearRightStateCode);
            // While an arm release is active, the stage machine is held where it is unless a reset
            // or hard fault must be processed.
            if (!armRelease || reset || hardFault)
                _interlock.Advance(request && !safetyStop, reset, feedback.Item1,
                    stoppedMask, enabledMask, seconds, armsDisabled, hardFault, resetFeedbackUsable,
                    restartStandstill, armMoving);
            bool stageChanged = _interlock.Stage != previousStage;
            // This is true only on the cycle in which the standstill recheck begins.
            bool recheckChanged = !armStandstillRecheck && _interlock.RecheckingArmStandstill;
            bool logInterlockStatus = cart.DiagnosticLoggingEnabled
                && (stageChanged || previousRestore != _interlock.RestoreWheels);
            // The previous control words and statuses are captured here, before the Stop calls and
            // the published values overwrite them, so the log shows the before and after states.
            int previousLeftControlWord = cart.LeftArmControlWord;
            int previousRightControlWord = cart.RightArmControlWord;
            string? previousLeftStatus = logInterlockStatus ? _left.Status : null;
            string? previousRightStatus = logInterlockStatus ? _right.Status : null;
            if (reset || armRelease || stageChanged || recheckChanged) _wheelStopCheckSince = now;

            // Stage 5 (latched interlock fault) and the start of a recheck both stop the arms
            // without the reset flag, as does any safety stop.
            if (safetyStop || reset || _interlock.Stage == 5 || recheckChanged)
            {
                _left.Stop(now, false);
                _right.Stop(now, false);
            }

            // An arm whose permitted speed is non-zero must report Ready before either arm's speed
            // is published. If it is not ready, both published speeds stay 0 while the control
            // words are still sent.
            bool permitWheels = _interlock.Stage == 3 && !safetyStop && !reset
                && (leftRpm == 0 || _left.Ready) && (rightRpm == 0 || _right.Ready);
            // Stage, restore permission, control words, speeds and the sequence number are all
            // written while holding ArmCommandGate.
            lock (cart.ArmCommandGate)
            {
                cart.WheelArmInterlockStage = _interlock.Stage;
                cart.WheelArmRestoreAllowed = _interlock.RestoreWheels && !safetyStop && !reset;
                cart.LeftArmControlWord = _left.ControlWord;
                cart.RightArmControlWord = _right.ControlWord;
                cart.LeftArmMotorSpeed = permitWheels ? _left.Speed : 0;
                cart.RightArmMotorSpeed = permitWheels ? _right.Speed : 0;
                // The sequence counter wraps from int.MaxValue back to 1 rather than overflowing,
                // so it never becomes 0 or negative.
                cart.ArmCommandSequence = cart.ArmCommandSequence == int.MaxValue
                    ? 1 : cart.ArmCommandSequence + 1;
            }
            // While post-reset feedback is still missing and the arm has no fault, a waiting
            // message replaces the controller status.
            cart.LeftArmEnableStatus = resetLeft == ResetArmFeedback.Missing && _left.Fault == null
                ? "等待复位后的状态或速度反馈" : _left.Status;
            cart.RightArmEnableStatus = resetRight == ResetArmFeedback.Missing && _right.Fault == null
                ? "等待复位后的状态或速度反馈" : _right.Status;
            // The status text is rebuilt only when the stage or the recheck flag changes, so a
            // fault reason stays visible while stage 5 holds.
            if (stageChanged || armStandstillRecheck != _interlock.RecheckingArmStandstill)
                cart.WheelArmInterlockStatus = DescribeInterlockStatus(standbyTimedOut, wheelFeedbackInvalid);
            if (logInterlockStatus)
            {
                // When the interlock has no fault reason, the log uses the recheck marker, or
                // leaves the reason empty.
                string? reason = _interlock.FaultReason ?? (recheckChanged ? "ArmStandstillRecheck" : null);
                string transition = FormattableString.Invariant(
                    $"Stage={previousStage}->{_interlock.Stage}; RestoreAllowed={previousRestore}->{cart.WheelArmRestoreAllowed}; Reason={reason}; Request={request}; Reset={reset}; SafetyStop={safetyStop}; WheelFeedbackInvalid={wheelFeedbackInvalid}; ResetStandbyTimedOut={standbyTimedOut}; LeftResetFeedback={resetLeft}; RightResetFeedback={resetRight}; WheelsStoppedSeconds={feedback.Item1:F3}; WheelDisabledMask=0x{stoppedMask:X2}; WheelEnabledMask=0x{enabledMask:X2}; ControlIntervalMs={seconds * 1000d:F0}");
                // The numbers 9 and 10 are the node labels written to the log for the left and
                // right arm.
                string leftSnapshot = DescribeArm(9, previousLeftStatus, leftDisabled, leftRpm,
                    previousLeftControlWord, leftTxControlWord, leftTxSpeedRaw,
                    leftState, leftMotion, now);
                string rightSnapshot = DescribeArm(10, previousRightStatus, rightDisabled, rightRpm,
                    previousRightControlWord, rightTxControlWord, rightTxSpeedRaw,
                    rightState, rightMotion, now);
                // The first argument is true while the interlock is latched in stage 5.
                cart.RecordDiagnosticInterlock(_interlock.Stage == 5,
                    transition + "; " + leftSnapshot + "; " + rightSnapshot);
            }
        }

        private string DescribeInterlockStatus(bool standbyTimedOut, bool wheelFeedbackInvalid)
        {
            // Stage numbers 0 to 5 map to fixed status texts; any other value is reported together
            // with its number.
            return _interlock.Stage switch
            {
                0 => "正常",
                1 => "夹臂请求，等待车轮停稳",
                2 => "夹臂请求，等待行走电机下使能",
                3 => "夹臂动作中，行走电机已下使能",
                4 => _interlock.RecheckingArmStandstill ? "等待夹臂重新确认停稳"
                    : "夹臂结束，等待夹臂下使能、车轮停稳及行走恢复",
                5 => "夹臂行走互锁已锁存。" + DescribeFaultReason(standbyTimedOut, wheelFeedbackInvalid),
                _ => $"夹臂行走互锁阶段未知（{_interlock.Stage}）"
            };
        }

        /// <summary>
        /// Known interlock reason codes get their own texts. Otherwise, arm faults are shown (both
        /// joined when both are present), then standby timeout, then invalid wheel feedback, with a
        /// general safety-stop text as the last fallback.
        /// </summary>
        private string DescribeFaultReason(bool standbyTimedOut, bool wheelFeedbackInvalid)
        {
            return _interlock.FaultReason switch
            {
                "WheelStopTimeout" => "等待行走轮停稳超时",
                "WheelDisableTimeout" => "等待行走电机下使能确认超时",
                "UnexpectedWheelEnable" => "夹臂许可期间行走电机意外使能",
                "ArmExitTimeout" => "等待夹臂停稳及下使能超时",
                "ArmExitConfirmationLost" => "行走恢复期间丢失夹臂停稳或下使能确认",
                "ArmStandstillRecheckTimeout" => "等待夹臂重新确认停稳超时",
                "WheelRestoreTimeout" => "等待行走电机恢复使能确认超时",
                _ => _left.Fault != null && _right.Fault != null ? _left.Fault + "，" + _right.Fault
                    : (_left.Fault ?? _right.Fault ?? (standbyTimedOut ? "复位后恢复待机超时"
                        : (wheelFeedbackInvalid ? "行走轮速度反馈数值无效" : "安全停车条件触发")))
            };
        }

        private static string DescribeArm(int node, string? status, bool stoppedAndDisabled, float request,
            int previousWord, int txWord, int txSpeed, DiverCartDefinition.ArmStatusSample state,
            DiverCartDefinition.ArmMotionSample motion, double now)
        {
            // A sequence of 0 means no sample has arrived, so the age stays null and prints as
            // empty. Example: now 10.5 s and received 10.2 s gives 300 ms; a negative age is
            // clamped to 0.
            double? stateAgeMilliseconds = state.Sequence == 0 ? null : Math.Max(0, now - state.ReceivedAt) * 1000;
            double? speedAgeMilliseconds = motion.Sequence == 0 ? null : Math.Max(0, now - motion.ReceivedAt) * 1000;
            return FormattableString.Invariant(
                $"Node={node}; Status={status}; StoppedAndDisabled={stoppedAndDisabled}; Request={request:R}; State=0x{state.State:X4}; Error=0x{state.Error:X4}; StateSeq={state.Sequence}; StateAgeMs={stateAgeMilliseconds:F0}; SpeedRaw={motion.SpeedRaw}; SpeedSeq={motion.Sequence}; SpeedAgeMs={speedAgeMilliseconds:F0}; PreviousControlWord=0x{previousWord:X2}; TxControlWord=0x{txWord:X2}; TxSpeedRaw={txSpeed}");
        }

        /// <summary>
        /// Only a DriverFault result has a side effect: it latches a fault on the arm that includes
        /// the status and error words in hex. Every result is returned to the caller.
        /// </summary>
        private static ResetArmFeedback CheckResetFeedback(DiverCartDefinition cart, ArmEnableController arm,
            DiverCartDefinition.ArmStatusSample status, DiverCartDefinition.ArmMotionSample motion, double now)
        {
            var result = cart.CheckResetArmFeedback(status, motion, now, cart.DriverResetConfirmedAt);
            if (result == ResetArmFeedback.DriverFault) arm.Fail($"复位后驱动故障，状态字0x{status.State:X4}，错误码0x{status.Error:X4}，需复位", now);
            return result;
        }

        /// <summary>
        /// Returns false when any of the eight wheel speeds is NaN or infinite.
        /// </summary>
        private static bool WheelFeedbackFinite(DiverCartDefinition cart)
        {
            return float.IsFinite(cart.ActualSpeedLeftFrontLeft) && float.IsFinite(cart.ActualSpeedLeftFrontRight)
                && float.IsFinite(cart.ActualSpeedRightFrontLeft) && float.IsFinite(cart.ActualSpeedRightFrontRight)
                && float.IsFinite(cart.ActualSpeedLeftRearLeft) && float.IsFinite(cart.ActualSpeedLeftRearRight)
                && float.IsFinite(cart.ActualSpeedRightRearLeft) && float.IsFinite(cart.ActualSpeedRightRearRight);
        }
    }
}

namespace CartActivator
{
    /// <summary>
    /// Holds two public fields whose defaults are the text "default" and a scan interval of 50.
    /// </summary>
    public class LogicRunOnMCUAttribute : Attribute
    {
        public string mcu_url = "default";
        public int scanInterval = 50;
    }

    public class MCUManager
    {
        public static void Use<T>()
        {
        }
    }
}
