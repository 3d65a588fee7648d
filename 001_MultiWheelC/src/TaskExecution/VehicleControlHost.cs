/*
 * Binds one multiwheel pilot, its host chassis and its motion chassis at construction, then builds
 * tracking sessions and iterator-based actions (rotation, wheel alignment) that drive that motion
 * chassis. The factories, feedback reads and Submit all re-run EnsureCurrentBinding. Work created
 * here therefore fails as soon as the pilot's reset version, the global pilot instance or either
 * chassis is replaced, or while the clamp permission is still granted. Actions yield true once per
 * control cycle and are given EnsureCurrentBinding as their guard and the chassis Stop as their
 * halt. Velocity reads are serialized by a lock and timestamp each newly seen feedback sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.ControllerIntegration;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;
namespace MultiWheelC.TaskExecution
{
// Owns the multiwheel pilot's single control spine.
internal sealed class VehicleControlHost
{
    private readonly PilotDefinition pilot;
    private readonly object chassisIdentity;
    private readonly MultiWheelChassisAdapter motionChassis;
    /// <summary>
    /// Captured once. EnsureCurrentBinding hands it to ValidateMotionReset, so a later motion reset
    /// on the pilot invalidates this host.
    /// </summary>
    private readonly long motionResetVersion;
    /// <summary>
    /// Guards observedVelocitySequence and velocityObservedAtUtc, which ReadVelocity updates
    /// together.
    /// </summary>
    private readonly object velocitySync = new();
    private int observedVelocitySequence;
    private DateTimeOffset velocityObservedAtUtc;
    public VehicleControlHost(PilotDefinition pilot)
    {
        this.pilot = pilot ?? throw new ArgumentNullException(nameof(pilot));
        // The reset version and both chassis references are captured before the first binding
        // check, so the constructor itself throws if the pilot is already stale or the clamp
        // permission is still set.
        motionResetVersion = pilot.MotionResetVersion;
        chassisIdentity = BasicPilotBase.Chassis
            ?? throw new InvalidOperationException("宿主底盘尚未初始化。");
        motionChassis = pilot.MotionChassis
            ?? throw new InvalidOperationException("新版运动底盘尚未初始化。");
        EnsureCurrentBinding();
    }
    // Runtime rotation and wheel alignment write through this same pilot owner.
    public object OutputOwner => pilot;
    /// <summary>
    /// Forwards directly to the pilot with no binding check of its own.
    /// </summary>
    internal IEnumerable<bool> RunResettableMotion(
        IEnumerable<bool> movement) => pilot.RunResettableMotion(movement);
    public VehicleControlSession CreateSession(
        string referenceId,
        Trajectory2D trajectory,
        double maxLinear,
        double maxAngular,
        double deceleration,
        double maximumCycleIntervalSeconds,
        double? maximumDurationSeconds = null,
        double? terminalTimeoutSeconds = null)
    {
        EnsureCurrentBinding();
        // Commands from the session go through Submit, so every cycle's output is preceded by a
        // binding check. motionChassis.Stop is handed over as the halt path.
        return new VehicleControlSession(
            OutputOwner,
            referenceId,
            trajectory,
            maxLinear,
            maxAngular,
            deceleration,
            pilot.CreateSingleVehicleTrackingOptions(),
            Submit,
            motionChassis.Stop,
            maximumCycleIntervalSeconds,
            maximumDurationSeconds,
            terminalTimeoutSeconds);
    }
    public VehicleControlAction CreateRotation(
        double angleRadians,
        double maximumAngularSpeedRadiansPerSecond,
        Action<SingleRotationObservation> observeCycle = null)
    {
        EnsureCurrentBinding();
        // The target angle must be finite and the speed limit positive and finite. Yaw is re-read
        // from DetourPoseReader on every cycle rather than captured here.
        if (double.IsNaN(angleRadians) || double.IsInfinity(angleRadians))
            throw new ArgumentOutOfRangeException(nameof(angleRadians));
        RequirePositive(
            maximumAngularSpeedRadiansPerSecond,
            nameof(maximumAngularSpeedRadiansPerSecond));
        return new VehicleControlAction(
            OutputOwner,
            () => RotationOutputAdapter.GetWithOwnedOutput(new RotateInPlace(
                angleRadians,
                () => DetourPoseReader.Read().YawRadians,
                maximumAngularSpeedRadiansPerSecond)
            {
                ObserveCycle = observeCycle
            }),
            EnsureCurrentBinding,
            motionChassis.Stop);
    }
    internal VehicleControlAction CreateRotation(
        Func<double, double> resolveAngleFromStart,
        double maximumAngularSpeedRadiansPerSecond,
        Action<SingleRotationObservation> observeCycle = null)
    {
        EnsureCurrentBinding();
        // Unlike the fixed-angle overload, the target is produced by the supplied delegate inside
        // RotateInPlace, so only null is rejected here.
        if (resolveAngleFromStart == null)
            throw new ArgumentNullException(nameof(resolveAngleFromStart));
        RequirePositive(
            maximumAngularSpeedRadiansPerSecond,
            nameof(maximumAngularSpeedRadiansPerSecond));
        return new VehicleControlAction(
            OutputOwner,
            () => RotationOutputAdapter.GetWithOwnedOutput(new RotateInPlace(
                resolveAngleFromStart,
                () => DetourPoseReader.Read().YawRadians,
                maximumAngularSpeedRadiansPerSecond)
            {
                ObserveCycle = observeCycle
            }),
            EnsureCurrentBinding,
            motionChassis.Stop);
    }
    internal (
        string Name,
        float CommandRadians,
        float FeedbackRadians,
        float ErrorRadians,
        float CommandSpeed)[] ReadRotationWheelDiagnostics() =>
        motionChassis.ReadWheelDiagnostics();
    public VehicleControlAction CreateWheelAlignment(
        double toleranceRadians,
        double timeoutSeconds,
        double maximumCycleIntervalSeconds)
    {
        EnsureCurrentBinding();
        RequirePositive(toleranceRadians, nameof(toleranceRadians));
        // Tolerance must lie in (0, π]. The wrapped wheel angle never exceeds π in magnitude, so
        // any larger tolerance would accept every wheel.
        if (toleranceRadians > Math.PI) throw new ArgumentOutOfRangeException(nameof(toleranceRadians));
        RequirePositive(timeoutSeconds, nameof(timeoutSeconds));
        RequirePositive(maximumCycleIntervalSeconds, nameof(maximumCycleIntervalSeconds));
        return new VehicleControlAction(
            OutputOwner,
            () => AlignWheelsForward(
                toleranceRadians,
                timeoutSeconds,
                maximumCycleIntervalSeconds),
            EnsureCurrentBinding,
            motionChassis.Stop);
    }
    // The delegated wait keeps the existing pilot as the single feedback gate.
    // The wrapper adds cancellation and binding checks without replacing its outputs.
    public IEnumerable<bool> WaitForFeedback(CancellationToken cancellationToken = default)
    {
        // Cancellation and binding are checked before the first wait, after each step of the
        // pilot's wait and after it ends. A rebinding between steps therefore throws at the next
        // resume.
        cancellationToken.ThrowIfCancellationRequested();
        EnsureCurrentBinding();
        foreach (var next in pilot.WaitForMotorFeedback())
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureCurrentBinding();
            yield return next;
        }
        cancellationToken.ThrowIfCancellationRequested();
        EnsureCurrentBinding();
    }
    public VehicleVelocityFeedback ReadVelocity()
    {
        lock (velocitySync)
        {
            EnsureCurrentBinding();
            // Reusing the feedback gate rejects stale motor observations
            // without entering any outbound command path.
            pilot.RequireFreshMotorFeedback();
            // Sequence 0 is treated as "no sample yet". The other fields are read after the
            // sequence and rejected unless valid and finite.
            int sequence = Volatile.Read(ref pilot.ActualBodyVelocitySequence);
            bool valid = pilot.ActualBodyVelocityValid;
            float vx = pilot.ActualBodyVx;
            float vy = pilot.ActualBodyVy;
            float omega = pilot.ActualBodyOmega;
            if (sequence == 0 || valid != true
                || !float.IsFinite(vx) || !float.IsFinite(vy)
                || !float.IsFinite(omega))
                throw new InvalidOperationException("车体实际速度反馈无效，不能继续动作。");
            // A monitor replacement or coordinator reset may have occurred
            // after the feedback gate. Never emit evidence from a replaced chassis.
            EnsureCurrentBinding();
            // The timestamp only advances when the sequence changes. For reads seeing sequences 5,
            // 5, 6, the first two report the moment 5 was first seen.
            if (sequence != observedVelocitySequence)
            {
                observedVelocitySequence = sequence;
                velocityObservedAtUtc = DateTimeOffset.UtcNow;
            }
            return new VehicleVelocityFeedback(
                new Twist2D(vx, vy, omega),
                sequence,
                velocityObservedAtUtc);
        }
    }
    public VehicleControlFeedback ReadFeedback()
    {
        VehicleVelocityFeedback velocityFeedback = ReadVelocity();
        // Velocity is read before pose, and binding is checked once more after the pose read so a
        // replacement during it is caught.
        Pose2D pose = DetourPoseReader.Read();
        EnsureCurrentBinding();
        return new VehicleControlFeedback(pose, velocityFeedback);
    }
    private IEnumerable<bool> AlignWheelsForward(
        double toleranceRadians,
        double timeoutSeconds,
        double maximumCycleIntervalSeconds)
    {
        // The clock starts before the feedback wait, so timeoutSeconds also covers time spent
        // waiting for motor feedback.
        var clock = Stopwatch.StartNew();
        // The first assignment waits for motor feedback, not for an extra sleep.
        foreach (bool next in WaitForFeedback()) yield return next;
        // Cycle timing begins after the wait, so the wait itself never counts as an over-long
        // cycle.
        double previousTime = clock.Elapsed.TotalSeconds;
        while (true)
        {
            yield return true;
            double now = clock.Elapsed.TotalSeconds;
            double dt = now - previousTime;
            previousTime = now;
            // The overall timeout is checked before the per-cycle interval. A non-positive dt
            // skips the cycle without reading velocity.
            if (now >= timeoutSeconds)
                throw new TimeoutException("舵轮回正超时，尚未确认到位。");
            if (dt > maximumCycleIntervalSeconds)
                throw new TimeoutException("摆轮周期超过允许间隔。");
            if (dt <= 0) continue;
            Twist2D velocity = ReadVelocity().Velocity;
            // At rest means |omega| ≤ 0.010 rad/s, planar speed ≤ 0.020 m/s and a stationary
            // chassis. For vx = vy = 0.015 the speed is about 0.0212, so zero is submitted again.
            bool stopped = Math.Abs(velocity.OmegaRadiansPerSecond) <= 0.010
                && Math.Sqrt(velocity.VxMetersPerSecond * velocity.VxMetersPerSecond
                    + velocity.VyMetersPerSecond * velocity.VyMetersPerSecond) <= 0.020
                && motionChassis.IsStationary;
            if (!stopped)
            {
                // Resubmit zero until the chassis has come to rest.
                Submit(Twist2D.Zero, dt);
                continue;
            }
            // Once at rest, the forward direction is requested again each cycle. The loop exits
            // only when the request reports Prepared and all four wheels are within tolerance;
            // otherwise it continues until the timeout.
            var status = motionChassis.PrepareParallelDirection(0, dt);
            if (status == MultiSteerSetpointStatus.Prepared
                && WheelsWithinTolerance(toleranceRadians)) yield break;
        }
    }
    private bool WheelsWithinTolerance(double toleranceRadians)
    {
        // The host chassis captured at construction is cast here, and exactly four steer wheels
        // are required.
        var wheels = ((MultiWheelChassis)chassisIdentity).GetSteerWheels();
        if (wheels.Count != 4) throw new InvalidOperationException("回正需要四个已初始化的舵轮。");
        foreach (SteerWheel wheel in wheels)
        {
            double degrees = wheel.ReadAngle();
            if (double.IsNaN(degrees) || double.IsInfinity(degrees))
                throw new InvalidOperationException("舵轮角度反馈无效。");
            // ReadAngle returns degrees, which are converted and wrapped into [-π, π] via atan2.
            // For example, 350° becomes about -0.1745 rad and passes a 0.2 rad tolerance.
            double normalized = Math.Atan2(
                Math.Sin(degrees * Math.PI / 180.0),
                Math.Cos(degrees * Math.PI / 180.0));
            if (Math.Abs(normalized) > toleranceRadians) return false;
        }
        return true;
    }
    private MultiSteerSetpointStatus Submit(
        Twist2D command,
        double deltaTimeSeconds)
    {
        EnsureCurrentBinding();
        MultiSteerSetpointStatus result =
            motionChassis.Update(command, deltaTimeSeconds);
        return result;
    }
    // The pilot clamp owner must be explicitly detached before any control output.
    private void EnsureCurrentBinding()
    {
        // This owner only refuses to continue an action on a replaced binding.
        pilot.ValidateMotionReset(motionResetVersion);
        MotionOwnershipCoordinator.EnsureSingleAllowed(pilot);
        if (!ReferenceEquals(MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self, pilot)
            || !ReferenceEquals(BasicPilotBase.Chassis, chassisIdentity)
            || !ReferenceEquals(pilot.MotionChassis, motionChassis))
            throw new InvalidOperationException("宿主或底盘已重新初始化，旧控制绑定不能继续使用。");
        if (pilot.ClampMotionAllowedFromC)
            throw new InvalidOperationException("夹臂动作许可尚未撤销，不能启动或继续底盘运动。");
    }
    private static void RequirePositive(double value, string name)
    {
        // Rejects NaN, infinities, zero and negatives alike.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name);
    }
}
}
