/*
 * Builds VehicleControlAction instances that rotate a Fleet formation in place, in three variants:
 * a closed loop on the remaining angle to a goal heading, a time-based angular reference, and a
 * profile driven by a signed yaw delta. Each factory wraps an execution core whose Run sequence
 * pulls feedback through a local ReadFeedback, sends zero-linear twists through phase.Submit and
 * stops through phase.Stop. Local variables captured by the closures hold per-cycle state, such as
 * the latest feedback, the submit status and the last yaw. ReadFeedback clears or refreshes that
 * state at the start of each cycle, and the recording callbacks read it afterwards. In every
 * variant a stop request or a pause returns early without reading the binding.
 */
using System;
using System.Globalization;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;
using System.Collections.Generic;
using MultiWheelC.Fleet;
using MultiWheelC.TaskExecution;
using ParkingRobot.Planning.FleetPlanning;

namespace MultiWheelC.ControllerIntegration;

internal static class FleetRotationAction
{
    /// <summary>
    /// Closed-loop rotation to a goal heading through FleetAngleExecutionCore; the optional
    /// recording and diagnostic log are hooked in only when at least one of them is supplied.
    /// </summary>
    internal static VehicleControlAction CreateWholeVehicle(
        FleetExecutionBinding binding,
        FleetExecutionBinding.FleetPhase phase,
        FleetRotationGoal goal,
        AckermannDiagnosticLog? diagnostics = null,
        AckermannMotionRecording? recording = null)
    {
        var core = new FleetAngleExecutionCore(goal);
        VehicleControlFeedback? currentFeedback = null;
        MultiSteerSetpointStatus? outputStatus = null;
        Twist2D? submittedTwist = null;
        string? lastDiagnosticPhase = null;
        // Starts at negative infinity so that the first cycle always gets past the two-second
        // throttle in Record.
        var lastDiagnosticTime = double.NegativeInfinity;

        FleetAngleFeedback ReadFeedback()
        {
            // Cleared first so that a cycle which returns early on a stop or a pause records nulls
            // rather than values left over from an earlier cycle.
            currentFeedback = null;
            outputStatus = null;
            submittedTwist = null;
            if (phase.StopRequestId != 0)
            {
                // Once a stop has been requested, yaw and rate are reported as zero and the
                // binding is not read; only the stopped flag carries information.
                return new FleetAngleFeedback(0.0, 0.0, phase.IsStopped, false);
            }
            if (phase.ReadMode() == VehicleControlCycleMode.Paused)
            {
                return new FleetAngleFeedback(0.0, 0.0, false, true);
            }

            var feedback = binding.ReadFeedback();
            // In this factory, invalid feedback aborts the run by throwing rather than being
            // passed on to the core.
            if (!feedback.IsValid)
            {
                throw new InvalidOperationException("Invalid Fleet rotation feedback.");
            }

            currentFeedback = feedback;
            return new FleetAngleFeedback(
                feedback.Pose.YawRadians,
                feedback.Velocity.OmegaRadiansPerSecond,
                phase.IsStopped,
                false);
        }

        void Submit(Twist2D twist, double dt)
        {
            // Keeps both the adapter status and the velocity the phase reports as last submitted,
            // for Record to log next to the requested omega.
            outputStatus = phase.Submit(twist, dt);
            submittedTwist = phase.LastSubmittedVelocity;
        }

        void Record(FleetAngleCycle cycle)
        {
            // The recording receives every cycle; only the diagnostic log below is throttled.
            recording?.FleetAngleCycle(
                cycle,
                currentFeedback,
                outputStatus,
                phase.LastObservedRuntimeState?.ToString(),
                submittedTwist);
            // A log line is written when the phase label changes or when at least 2.0 s of elapsed
            // time has passed within the same phase. For example, with the last line at 3.0 s, a
            // cycle at 4.5 s is skipped and one at 5.0 s is logged.
            if (diagnostics is null
                || (lastDiagnosticPhase == cycle.Phase
                && cycle.ElapsedSeconds - lastDiagnosticTime < 2.0))
            {
                return;
            }

            lastDiagnosticPhase = cycle.Phase;
            lastDiagnosticTime = cycle.ElapsedSeconds;
            // Angles and rates are logged in degrees through Format, and values not yet captured
            // appear as the placeholder text.
            diagnostics.Info(
                "FleetRotationProgress",
                FormattableString.Invariant(
                    $"旋转方案=剩余角度闭环；阶段={cycle.Phase}；累计非暂停时间={cycle.ElapsedSeconds:F3} s；")
                    + $"目标展开航向={Format(cycle.TargetYawRadians)} deg；实际展开航向={Format(cycle.ActualYawRadians)} deg；"
                    + $"剩余角={Format(cycle.RemainingAngleRadians)} deg；实际角速度={Format(cycle.ActualOmega)} deg/s；"
                    + $"请求角速度={Format(cycle.RequestedOmega)} deg/s；实际提交角速度={Format(submittedTwist?.OmegaRadiansPerSecond)} deg/s；"
                    + $"当前角速度上限={Format(cycle.SpeedLimit)} deg/s；"
                    + $"实测速度约束={cycle.FeedbackLimited}；停稳确认={cycle.Stopped}；"
                    + $"Fleet状态快照={phase.LastObservedRuntimeState}；适配层返回={outputStatus}"
                    + "（不代表轮向到位或实车起转回执）");
        }

        // When neither sink exists, null is passed as the record callback, so the core is handed
        // no record step.
        return new(
            binding.Pilot,
            () => core.Run(
                ReadFeedback,
                Submit,
                phase.Stop,
                null,
                recording is null && diagnostics is null ? null : Record),
            binding.Validate,
            phase.Stop,
            phase.AcquireOutput,
            phase.Begin);
    }
    /// <summary>
    /// Follows a time-based angular reference with a timeout; the core's speed limit is fixed at
    /// 1.0 here instead of being taken from the caller.
    /// </summary>
    internal static VehicleControlAction CreateTimeReference(
        FleetExecutionBinding binding,
        FleetExecutionBinding.FleetPhase phase,
        FleetAngularReference reference,
        double timeoutSeconds,
        AckermannDiagnosticLog? diagnostics = null,
        AckermannMotionRecording? recording = null)
    {
        const double SpeedLimitForTime = 1.0;
        var core = new FleetAngularExecutionCore(reference, timeoutSeconds, SpeedLimitForTime);
        // Seeded with the reference's start yaw, so a stop requested before any feedback has
        // arrived still reports a heading.
        var lastYaw = reference.StartYawRadians;
        var lastFeedback = default(VehicleControlFeedback);
        VehicleControlFeedback? currentFeedback = null;
        MultiSteerSetpointStatus? outputStatus = null;

        RotationFeedback ReadFeedback()
        {
            currentFeedback = null;
            outputStatus = null;
            if (phase.StopRequestId != 0)
            {
                // While a stop is pending, the last known yaw is repeated instead of reading the
                // binding.
                return new RotationFeedback(lastYaw, phase.IsStopped, false, false);
            }
            var mode = phase.ReadMode();
            if (mode == VehicleControlCycleMode.Paused)
            {
                return new RotationFeedback(0.0, false, true, false);
            }
            lastFeedback = binding.ReadFeedback();
            currentFeedback = lastFeedback;
            lastYaw = lastFeedback.Pose.YawRadians;
            // The last flag is true while the phase is Preparing or Ready, that is, before it
            // reaches Executing.
            return new RotationFeedback(
                lastYaw,
                phase.IsStopped,
                false,
                mode is VehicleControlCycleMode.Preparing or VehicleControlCycleMode.Ready);
        }

        // Acceleration commands are pure rotation with zero linear velocity; the stopped argument
        // is ignored.
        bool Accelerate(double omega, bool stopped, double dt) =>
            Submit(new Twist2D(0.0, 0.0, omega), dt);

        // Reports success only when the adapter returned Submitted and the phase is already
        // Executing, so a submission made during preparation counts as not yet moving.
        bool Submit(Twist2D twist, double dt)
        {
            var status = phase.Submit(twist, dt);
            outputStatus = status;
            return status == MultiSteerSetpointStatus.Submitted
                && phase.ReadMode() == VehicleControlCycleMode.Executing;
        }

        void RecordTerminalLimited(string details)
        {
            // Uses the most recent feedback that was read. If that feedback has no velocity
            // observation, the sequence and timestamp fields come out empty.
            var feedback = lastFeedback.VelocityObservation;
            diagnostics?.Info(
                "FleetRotationTerminalLimited",
                details
                + FormattableString.Invariant(
                    $"；主车反算编队中心实测角速度={lastFeedback.Velocity.OmegaRadiansPerSecond * 180.0 / Math.PI:F6} deg/s；M发布序号={feedback?.SourceSequence}；M本地首次观察UTC={feedback?.ObservedAtUtc:O}"));
        }

        // Each invocation calls core.Run with the local callbacks, and each optional sink is
        // passed as null when it is absent.
        IEnumerable<bool> Run() => core.Run(
            ReadFeedback,
            Accelerate,
            Submit,
            phase.Stop,
            null,
            diagnostics is null ? null : RecordTerminalLimited,
            recording is null ? null : cycle => recording.FleetRotationCycle(cycle, currentFeedback, outputStatus));

        return new(
            binding.Pilot,
            Run,
            binding.Validate,
            phase.Stop,
            phase.AcquireOutput,
            phase.Begin);
    }

    /// <summary>
    /// Profile-based rotation by a signed yaw delta within speed, acceleration and deceleration
    /// limits; each submission goes to the legacy recording sample and there is no diagnostic log.
    /// </summary>
    internal static VehicleControlAction Create(
        FleetExecutionBinding binding,
        FleetExecutionBinding.FleetPhase phase,
        FleetRotationReference reference,
        AckermannMotionRecording? recording = null)
    {
        var core = new RotationExecutionCore(
            reference.SignedDeltaYawRadians,
            reference.MaximumAngularSpeedRadiansPerSecond,
            reference.MaximumAngularAccelerationRadiansPerSecondSquared,
            reference.MaximumAngularDecelerationRadiansPerSecondSquared,
            true);
        var lastYaw = reference.StartYawRadians;
        // Label written into each recording sample; it is refreshed on every read that is not
        // short-circuited by a stop, so a stop keeps the previous label.
        string observedPhase = "preparing";
        VehicleControlFeedback? currentFeedback = null;
        RotationFeedback ReadFeedback()
        {
            currentFeedback = null;
            if (phase.StopRequestId != 0)
            {
                return new RotationFeedback(lastYaw, phase.IsStopped, false, false);
            }
            var mode = phase.ReadMode();
            observedPhase = mode switch
            {
                VehicleControlCycleMode.Paused => "paused",
                VehicleControlCycleMode.Executing => "executing",
                _ => "preparing",
            };
            if (mode == VehicleControlCycleMode.Paused)
            {
                return new RotationFeedback(0.0, false, true, false);
            }
            var feedback = binding.ReadFeedback();
            currentFeedback = feedback;
            lastYaw = feedback.Pose.YawRadians;
            return new RotationFeedback(
                feedback.Pose.YawRadians,
                phase.IsStopped,
                false,
                mode is VehicleControlCycleMode.Preparing or VehicleControlCycleMode.Ready);
        }

        void Submit(Twist2D twist, double dt)
        {
            var status = phase.Submit(twist, dt);
            // Recorded on every submission, pairing the twist and its status with the feedback and
            // phase label from the latest read.
            recording?.LegacyFleetRotationSample(currentFeedback, twist, status, observedPhase);
        }

        return new VehicleControlAction(
            binding.Pilot,
            () => core.Run(
                ReadFeedback,
                (omega, _, dt) =>
                {
                    Submit(new Twist2D(0.0, 0.0, omega), dt);
                    // Here success depends only on the phase being Executing, not on the submit
                    // status.
                    return phase.ReadMode() == VehicleControlCycleMode.Executing;
                },
                Submit,
                phase.Stop,
                null),
            binding.Validate,
            phase.Stop,
            phase.AcquireOutput,
            phase.Begin);
    }

    /// <summary>
    /// Converts radians to degrees with six decimals in invariant culture, so Math.PI / 2 gives
    /// "90.000000"; a null value produces a fixed placeholder text instead.
    /// </summary>
    internal static string Format(double? value) =>
        value is null ? "未采集" : (value.Value * 180.0 / Math.PI).ToString("F6", CultureInfo.InvariantCulture);
}
