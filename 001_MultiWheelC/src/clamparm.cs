/*
 * Drives both clamp arms of the vehicle to configured encoder targets, working through a handshake
 * with the M layer. The movement is an iterator that yields once per control cycle. It validates
 * targets and tuning, stops the chassis and waits for motor feedback. It then publishes a request
 * id and permits clamp motion. Each cycle it runs a PID per arm until both sides are latched at
 * target for the settle time, while it watches the M layer's request reply and wheel–arm interlock
 * stage. Afterwards it waits for the interlock to return to stage 0. `ReportResult` turns the
 * final outcome into the pilot's `ClampActionStatus`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using ClumsyCore.Pilot;
using ParkingRobot.IO;
using VehicleMotionControl.Control.Common;
using VehicleMotionControl.Primitives;

namespace MultiWheelC
{
    public sealed class ClampArm : MovementDefinition
    {
        public float LeftClampTarget;
        public float RightClampTarget;
        internal MotionDiagnosticLogger Diagnostics { get; set; }

        /// <summary>
        /// Shared request counter, seeded randomly so that ids from separate runs are unlikely to
        /// repeat.
        /// </summary>
        static int _nextRequestId = System.Random.Shared.Next(1, int.MaxValue);
        const int LockedInterlockStage = 5;
        const double RestoreTimeoutSeconds = 3;

        /// <summary>
        /// Wraps the movement in the pilot's resettable-motion runner, then in ReportResult, so the
        /// status reflects whatever ends the run.
        /// </summary>
        public override IEnumerable<bool> Get() => ReportResult(MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(RunBeforeReset()));

        /// <summary>
        /// Forwards every step of the inner movement. The finally block writes exactly one outcome:
        /// the exception message if a step throws, the arrived text when enumeration completes, or
        /// the cancelled default if the caller disposes early.
        /// </summary>
        static IEnumerable<bool> ReportResult(IEnumerable<bool> movement)
        {
            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            using var iterator = movement.GetEnumerator();
            var result = "夹臂动作已取消";
            try
            {
                while (true)
                {
                    bool running;
                    try { running = iterator.MoveNext(); }
                    catch (System.Exception error)
                    {
                        result = error.Message;
                        throw;
                    }
                    if (!running)
                    {
                        result = "夹臂已到位";
                        break;
                    }
                    yield return iterator.Current;
                }
            }
            finally
            {
                pilot.ClampActionStatus = result;
            }
        }

        /// <summary>
        /// Arm outputs are zeroed and permission withdrawn first, so nothing moves while the inputs
        /// are validated. Any invalid target or parameter throws before a request is sent.
        /// </summary>
        IEnumerable<bool> RunBeforeReset()
        {
            var pilot = MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            try
            {
                pilot.ClampActionStatus = "等待本车M反馈";
                pilot.SpeedLArm = pilot.SpeedRArm = 0;
                pilot.ClampMotionAllowedFromC = false;
                var config = MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
                var leftTarget = LeftClampTarget;
                var rightTarget = RightClampTarget;
                ValidateTarget(leftTarget, pilot.LeftArmLowerPos, pilot.LeftArmUpperPos, nameof(LeftClampTarget));
                ValidateTarget(rightTarget, pilot.RightArmLowerPos, pilot.RightArmUpperPos, nameof(RightClampTarget));
                var maxSpeed = ReadParameter(config.MaxClampSpeed, "MaxClampSpeed");
                var deadZone = ReadParameter(config.ClampControlDeadZone, "ClampControlDeadZone");
                var settleSeconds = ReadParameter(config.ClampSettlingTimeSeconds, "ClampSettlingTimeSeconds", true);
                var timeoutSeconds = ReadParameter(config.ClampTimeoutSeconds, "ClampTimeoutSeconds");
                var leftPid = CreatePid(config);
                var rightPid = CreatePid(config);
                var leftApproachSign = 0;
                var rightApproachSign = 0;
                var leftCrossed = false;
                var rightCrossed = false;

                // The chassis is stopped, then the loop keeps yielding until fresh motor feedback
                // arrives. Only then is a request published.
                pilot.MotionChassis?.Stop();
                foreach (var ready in pilot.WaitForMotorFeedback())
                {
                    yield return ready;
                }

                // Interlocked increment wraps past int.MaxValue into negative values. Zero is
                // skipped because the finally block writes 0 to mean no active request.
                var requestId = System.Threading.Interlocked.Increment(ref _nextRequestId);
                if (requestId == 0)
                {
                    requestId = System.Threading.Interlocked.Increment(ref _nextRequestId);
                }
                pilot.ClampRequestId = requestId;
                pilot.ClampMotionAllowedFromC = true;
                // Once any nonzero reply has been seen, including one present before the loop, the
                // arms stay still until the decision for this request leaves Waiting. While the
                // reply stays zero, control runs without that wait.
                var requestResponseSeen = pilot.ClampRequestReply != 0;
                var clampDecision = ClampDecision.Waiting;
                var feedbackStopwatch = Stopwatch.StartNew();
                double previousElapsedSeconds = 0;
                double? settledSeconds = null;
                while (true)
                {
                    // Each cycle yields first and then reads the clock and feedback, so the first
                    // sample comes one cycle after the request.
                    yield return true;
                    var elapsedSeconds = feedbackStopwatch.Elapsed.TotalSeconds;
                    pilot.RequireFreshMotorFeedback();
                    var requestReply = pilot.ClampRequestReply;
                    requestResponseSeen |= requestReply != 0;
                    if (ClampRequestFeedback.TryRead(requestReply, requestId, out var latestClampDecision))
                    {
                        clampDecision = latestClampDecision;
                    }
                    var requestRejection = ClampRequestFeedback.Rejection(clampDecision);
                    if (requestRejection is not null)
                    {
                        throw new System.InvalidOperationException($"M已阻止本次夹臂动作：{requestRejection}");
                    }
                    var interlockStage = pilot.WheelArmInterlockStage;
                    // Stage 5 is the latched interlock fault. It aborts immediately, and the
                    // finally block zeroes the outputs.
                    if (interlockStage == LockedInterlockStage)
                    {
                        throw new System.InvalidOperationException(DescribeInterlock(interlockStage));
                    }
                    var waitingForRequestFeedback = requestResponseSeen && clampDecision == ClampDecision.Waiting;
                    pilot.ClampActionStatus = waitingForRequestFeedback ? "等待M处理本次夹臂请求"
                        : interlockStage switch
                        {
                            0 => clampDecision == ClampDecision.Accepted
                                ? "M已受理，等待夹臂互锁或到位反馈" : "夹臂已申请，等待到位或互锁反馈",
                            1 or 2 or 4 => DescribeInterlock(interlockStage),
                            3 => "行走轮已下使能，等待夹臂到位",
                            _ => "夹臂已申请，等待到位或互锁反馈"
                        };
                    // The timeout counts from when the request was published and covers the wait
                    // for a reply, the motion and the settle time.
                    if (elapsedSeconds >= timeoutSeconds)
                    {
                        throw new System.TimeoutException(waitingForRequestFeedback
                            ? $"等待M处理本次夹臂请求超过{timeoutSeconds:F1}秒。"
                            : $"夹臂在{timeoutSeconds:F1}秒内未到位，已停止两侧输出。{DescribeInterlock(interlockStage)}");
                    }

                    // The first dt is the whole time since the request. Cycles with no elapsed
                    // time are skipped, so the PID never gets dt of zero.
                    var dt = elapsedSeconds - previousElapsedSeconds;
                    previousElapsedSeconds = elapsedSeconds;
                    if (waitingForRequestFeedback)
                    {
                        pilot.SpeedLArm = pilot.SpeedRArm = 0;
                        settledSeconds = null;
                        continue;
                    }
                    if (dt <= 0)
                    {
                        continue;
                    }

                    var leftPosition = pilot.LeftArmActualPos;
                    var rightPosition = pilot.RightArmActualPos;
                    var leftError = (double)leftTarget - leftPosition;
                    var rightError = (double)rightTarget - rightPosition;
                    // A side counts as crossed once its error has flipped sign outside the dead
                    // zone. Because of the |=, it stays latched for the rest of the move, even if
                    // it drifts back out of the dead zone.
                    leftCrossed |= HasCrossedTarget(ref leftApproachSign, leftError, deadZone);
                    rightCrossed |= HasCrossedTarget(ref rightApproachSign, rightError, deadZone);
                    var leftLatched = leftCrossed || Math.Abs(leftError) <= deadZone;
                    var rightLatched = rightCrossed || Math.Abs(rightError) <= deadZone;

                    // A latched side gets zero speed. Otherwise the PID output is clamped to
                    // ±maxSpeed.
                    var leftSpeed = leftLatched
                        ? 0
                        : leftPid.Update(leftTarget, leftPosition, dt, -maxSpeed, maxSpeed);
                    var rightSpeed = rightLatched
                        ? 0
                        : rightPid.Update(rightTarget, rightPosition, dt, -maxSpeed, maxSpeed);
                    // Resetting a latched side's PID clears its accumulated state, so a later
                    // unlatch starts without it.
                    if (leftLatched)
                    {
                        leftPid.Reset();
                    }
                    if (rightLatched)
                    {
                        rightPid.Reset();
                    }
                    // The left command is negated before output; the right one is passed as is.
                    pilot.SpeedLArm = -(float)leftSpeed;
                    pilot.SpeedRArm = (float)rightSpeed;

                    Diagnostics?.Record(nameof(ClampArm), dt, null, null, null, "", "", "Body", null, "Sample",
                        null, null, leftTarget, rightTarget, null, false, null, null, null);
                    // Both sides must stay latched continuously for settleSeconds. Any unlatched
                    // cycle restarts the settle timer. A settle time of 0 ends the loop on the
                    // first cycle where both sides are latched.
                    if (leftLatched && rightLatched)
                    {
                        settledSeconds ??= elapsedSeconds;
                        if (elapsedSeconds - settledSeconds.Value >= settleSeconds)
                        {
                            break;
                        }
                    }
                    else
                    {
                        settledSeconds = null;
                    }
                }

                // Permission is withdrawn before waiting, and the wheels must be re-enabled (stage
                // 0) within 3 s. The check runs before each yield, so stage 0 finishes at once.
                pilot.SpeedLArm = pilot.SpeedRArm = 0;
                pilot.ClampMotionAllowedFromC = false;
                pilot.ClampActionStatus = "夹臂已到位，等待行走恢复";
                var restoreStopwatch = Stopwatch.StartNew();
                while (pilot.WheelArmInterlockStage != 0)
                {
                    if (pilot.WheelArmInterlockStage == LockedInterlockStage)
                    {
                        throw new System.InvalidOperationException($"夹臂已到位，但{DescribeInterlock(LockedInterlockStage)}");
                    }

                    if (restoreStopwatch.Elapsed.TotalSeconds >= RestoreTimeoutSeconds)
                    {
                        throw new System.TimeoutException(
                            $"夹臂已到位，但行走电机{RestoreTimeoutSeconds:F0}秒内未恢复使能。" +
                            DescribeInterlock(pilot.WheelArmInterlockStage));
                    }
                    yield return true;
                }
            }
            finally
            {
                // Runs on success, exception or early disposal. It leaves both outputs at zero,
                // motion disallowed and no active request id.
                pilot.SpeedLArm = pilot.SpeedRArm = 0;
                pilot.ClampMotionAllowedFromC = false;
                pilot.ClampRequestId = 0;
            }
        }

        /// <summary>
        /// Text for the stages: 1 is waiting for the wheels to stop, 2 for the eight walking motors
        /// to be disabled, 4 for re-enabling, and 5 is latched. Other stages give empty text.
        /// </summary>
        static string DescribeInterlock(int stage) => stage switch
        {
            1 => "M层夹臂互锁仍在等待行走轮停稳。",
            2 => "M层夹臂互锁仍在等待8个行走电机下使能。",
            4 => "M层夹臂互锁仍在恢复行走电机使能。",
            5 => "M层夹臂行走互锁已锁存，请查看M的夹臂和行走反馈，排除故障后复位。",
            _ => ""
        };

        /// <summary>
        /// The first error outside the tolerance records the approach direction. A later
        /// out-of-band error with the opposite sign reports a crossing. Example: target 1000,
        /// tolerance 10, position 900 gives sign +1; then position 1020 gives error −20, which is
        /// reported as crossed.
        /// </summary>
        static bool HasCrossedTarget(ref int approachSign, double error, double tolerance)
        {
            if (Math.Abs(error) <= tolerance)
            {
                return false;
            }
            var sign = error > 0 ? 1 : -1;
            if (approachSign == 0)
            {
                approachSign = sign;
                return false;
            }
            return sign != approachSign;
        }

        /// <summary>
        /// Gains must be non-negative. The controller must have a usable drive term: either Kp
        /// above zero, or both Ki and the integral limit nonzero.
        /// </summary>
        static PidController CreatePid(PilotConfig config)
        {
            if (config.ClampControlKp < 0 || config.ClampControlKi < 0 || config.ClampControlKd < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(config), "夹臂PID增益不能为负数。");
            }
            if (config.ClampControlKp == 0 && (config.ClampControlKi == 0 || config.ClampControlMaxI == 0))
            {
                throw new System.ArgumentException("请先配置本车夹臂有效的Kp，或Ki及最大积分输出。");
            }
            return new PidController(config.ClampControlKp, config.ClampControlKi, config.ClampControlKd,
                config.ClampControlMaxI, config.ClampControlSpeedAcc, config.ClampControlSpeedAcc);
        }

        /// <summary>
        /// The limits must form a non-empty range. The target must be finite and within the limits
        /// inclusive, in encoder counts.
        /// </summary>
        static void ValidateTarget(float target, int lower, int upper, string name)
        {
            if (lower >= upper)
            {
                throw new System.ArgumentException($"{name}对应的M层夹臂限位尚未正确配置或同步。");
            }
            if (!float.IsFinite(target) || target < lower || target > upper)
            {
                throw new System.ArgumentOutOfRangeException(name,
                    $"夹臂目标须在本车限位[{lower}, {upper}]内，单位为编码器计数。");
            }
        }

        /// <summary>
        /// Rejects NaN, infinity and negatives. Zero is accepted only when allowZero is set, which
        /// is used for the settle time.
        /// </summary>
        static double ReadParameter(float value, string name, bool allowZero = false)
        {
            if (!float.IsFinite(value) || value < 0 || (!allowZero && value == 0))
            {
                throw new System.ArgumentOutOfRangeException(name,
                    allowZero ? "夹臂参数须为有限非负数。" : "夹臂参数须为有限正数。");
            }
            return value;
        }
    }
}
