/*
 * Rotates a multi-steer chassis in place by a yaw angle as a cooperative coroutine, where each
 * yielded value hands control back to the caller for one control cycle. A run stops the chassis,
 * waits for motor feedback and reads the start yaw. It then loops through three phases: waiting
 * for rest and aligning the wheels for spinning, rotating under a speed limit that shrinks near
 * the target, and settling at zero velocity until everything has stayed still long enough.
 * Rotation is the sum of wrapped yaw differences, so it can exceed a full turn, and the chassis is
 * stopped whenever the iterator ends.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Control.Common;
using VehicleMotionControl.Primitives;

namespace MultiWheelC;

public sealed class RotateInPlace : MovementDefinition
{
    /// <summary>
    /// Three degrees, about 0.0524 rad, either side of the target; inside this band the run stops
    /// commanding rotation and settles.
    /// </summary>
    private const double AngleToleranceRadians = 3.0 * Math.PI / 180.0;
    /// <summary>
    /// Used as both limit arguments of the PID controller and as the deceleration in the braking
    /// speed limit.
    /// </summary>
    private const double AngularAcceleration = 0.2;
    /// <summary>
    /// Body and wheels must stay at rest for this many seconds of consecutive cycles before the run
    /// finishes.
    /// </summary>
    private const double SettlingSeconds = 0.2;

    private readonly double _angleRadians;
    private readonly double _maximumAngularSpeed;
    private readonly Func<double> _readYawRadians;
    /// <summary>
    /// Set only by the internal constructor; it computes the target from the start yaw at run time,
    /// replacing _angleRadians.
    /// </summary>
    private readonly Func<double, double>? _resolveAngleFromStart;

    internal MotionDiagnosticLogger? Diagnostics { get; set; }
    /// <summary>
    /// Per-cycle snapshot callback; Observe swallows anything it throws, so observation cannot
    /// abort a rotation.
    /// </summary>
    internal Action<SingleRotationObservation>? ObserveCycle { get; set; }

    /// <summary>
    /// The sign of angleRadians sets the direction, and a zero angle makes the run end at once
    /// without touching the chassis.
    /// </summary>
    public RotateInPlace(double angleRadians, Func<double> readYawRadians, double maximumAngularSpeedRadiansPerSecond = 0.5)
    {
        if (!double.IsFinite(angleRadians))
            throw new ArgumentOutOfRangeException(nameof(angleRadians));
        if (!double.IsFinite(maximumAngularSpeedRadiansPerSecond) || maximumAngularSpeedRadiansPerSecond <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(maximumAngularSpeedRadiansPerSecond));

        _angleRadians = angleRadians;
        _readYawRadians = readYawRadians ?? throw new ArgumentNullException(nameof(readYawRadians));
        _maximumAngularSpeed = maximumAngularSpeedRadiansPerSecond;
    }

    /// <summary>
    /// Passes 0.0 as the fixed angle, but because the resolver is non-null the zero-angle early
    /// exit in RunBeforeReset does not apply.
    /// </summary>
    internal RotateInPlace(Func<double, double> resolveAngleFromStart, Func<double> readYawRadians,
        double maximumAngularSpeedRadiansPerSecond)
        : this(0.0, readYawRadians, maximumAngularSpeedRadiansPerSecond) =>
        _resolveAngleFromStart = resolveAngleFromStart ?? throw new ArgumentNullException(nameof(resolveAngleFromStart));

    /// <summary>
    /// Builds the lazy motion iterator and hands it to the pilot's RunResettableMotion; none of the
    /// checks in RunBeforeReset run until it is enumerated.
    /// </summary>
    public override IEnumerable<bool> Get() =>
        PilotDefinition.Self.RunResettableMotion(RunBeforeReset());

    private void Observe(string phase, double elapsed, double dt, double targetAngle,
        double startYaw, double yaw, double rotated, Twist2D velocity, bool bodyStopped,
        bool? wheelsStopped, bool prepared, double omega, MultiSteerSetpointStatus status)
    {
        try
        {
            ObserveCycle?.Invoke(new(phase, elapsed, dt, startYaw, yaw, targetAngle, rotated,
                velocity, bodyStopped, wheelsStopped, prepared, omega, status));
        }
        catch
        {
        }
    }

    private double ReadYaw()
    {
        var yaw = _readYawRadians();
        // NaN or infinity from the yaw source aborts the run, and the finally block then stops the
        // chassis.
        if (!double.IsFinite(yaw))
            throw new InvalidOperationException("旋转航向反馈不是有限数值。");
        return yaw;
    }

    /// <summary>
    /// Called at start and again every cycle: fails while clamp motion is allowed, while a fleet
    /// session is in any state other than Idle, Holding or Interrupted, or while body velocity
    /// feedback is flagged invalid or non-finite.
    /// </summary>
    private static void EnsureAvailable(PilotDefinition pilot)
    {
        if (pilot.ClampMotionAllowedFromC)
            throw new InvalidOperationException("夹臂动作期间不能启动或继续自转。");

        if (pilot.Fleet is not null && pilot.Fleet.State is
            not Fleet.FleetRuntimeState.Idle and
            not Fleet.FleetRuntimeState.Holding and
            not Fleet.FleetRuntimeState.Interrupted)
        {
            throw new InvalidOperationException("请先结束车队会话，再执行单车自转。");
        }

        if (!pilot.ActualBodyVelocityValid ||
            !float.IsFinite(pilot.ActualBodyVx) ||
            !float.IsFinite(pilot.ActualBodyVy) ||
            !float.IsFinite(pilot.ActualBodyOmega))
        {
            throw new InvalidOperationException("车体实际速度反馈无效，不能执行自转。");
        }
    }

    private IEnumerable<bool> RunBeforeReset()
    {
        if (_resolveAngleFromStart is null && _angleRadians == 0.0)
            yield break;

        var pilot = PilotDefinition.Self
            ?? throw new InvalidOperationException("C层尚未初始化。");
        var chassis = pilot.MotionChassis
            ?? throw new InvalidOperationException("底盘尚未初始化。");
        EnsureAvailable(pilot);

        // Proportional gain 1.0; each Update call below also clamps its output to the current
        // speed limit.
        var controller = new PidController(1.0, 0.0, 0.0, 0.0,
            AngularAcceleration, AngularAcceleration);
        // Stops before waiting so the wheels start from rest; the finally block stops again on
        // every exit.
        chassis.Stop();

        try
        {
            // Forwarding these values keeps the caller cycling while feedback arrives; freshness
            // is then required before the start yaw is sampled.
            foreach (var applied in pilot.WaitForMotorFeedback())
                yield return applied;
            pilot.RequireFreshMotorFeedback();

            var previousYaw = ReadYaw();
            var startYaw = previousYaw;
            var targetAngle = (_resolveAngleFromStart ?? (_ => _angleRadians)).Invoke(startYaw);
            var rotated = 0.0;
            var timer = Stopwatch.StartNew();
            var previous = 0.0;
            var settling = false;
            string phase = "starting";
            double? settledSince = null;

            while (true)
            {
                // Yields first, so every cycle's work happens after the caller resumes, and dt is
                // the time between resumes.
                yield return true;

                var now = timer.Elapsed.TotalSeconds;
                var dt = now - previous;
                previous = now;
                // Two resumes with no measurable time between them are skipped, so no step runs
                // with a zero interval.
                if (dt <= 0.0)
                    continue;
                // A gap above 0.3 s aborts the run, because yaw integration and the speed command
                // would rest on stale data.
                if (dt > 0.3)
                    throw new TimeoutException("自转周期超过300ms，停止本次动作。");

                // If the pilot's chassis object was replaced, commands to the captured one would
                // no longer reach the wheels.
                if (!ReferenceEquals(pilot.MotionChassis, chassis))
                    throw new InvalidOperationException("旋转期间底盘已重新初始化。");
                EnsureAvailable(pilot);
                pilot.RequireFreshMotorFeedback();
                var yaw = ReadYaw();
                var yawDelta = yaw - previousYaw;
                // Atan2 wraps each step into (-π, π]: yaw moving from 3.10 to -3.10 gives a raw
                // delta of -6.20 but adds +0.083, so crossing ±π counts as a small step. This
                // needs the yaw to change by less than π per cycle.
                rotated += Math.Atan2(Math.Sin(yawDelta), Math.Cos(yawDelta));
                previousYaw = yaw;
                var remaining = targetAngle - rotated;
                var velocityForStatus = new Twist2D(
                    pilot.ActualBodyVx,
                    pilot.ActualBodyVy,
                    pilot.ActualBodyOmega);
                // The body counts as stopped when |omega| ≤ 0.010 and planar speed ≤ 0.020, in the
                // feedback's units.
                var bodyStationaryForRotation =
                    Math.Abs(velocityForStatus.OmegaRadiansPerSecond) <= 0.010 &&
                    Math.Sqrt(velocityForStatus.VxMetersPerSecond * velocityForStatus.VxMetersPerSecond +
                              velocityForStatus.VyMetersPerSecond * velocityForStatus.VyMetersPerSecond) <= 0.020;
                // Wheel stationarity is queried only when the body is still; null records that it
                // was not checked.
                bool? wheelsStationaryForRotation = bodyStationaryForRotation
                    ? chassis.IsStationary
                    : null;
                var safeToSetSteerLimit = bodyStationaryForRotation &&
                                          wheelsStationaryForRotation == true;

                if (Math.Abs(remaining) <= AngleToleranceRadians)
                {
                    phase = "settling";
                    var settledStatus = chassis.Update(Twist2D.Zero, dt);
                    Observe(phase, now, dt, targetAngle, startYaw,
                        yaw, rotated, velocityForStatus, bodyStationaryForRotation,
                        wheelsStationaryForRotation, settling, 0.0, settledStatus);
                    Diagnostics?.Record(
                        "RotateSettling",
                        dt,
                        null,
                        Twist2D.Zero,
                        null,
                        "",
                        "",
                        "Body",
                        null,
                        "Sample",
                        targetAngle,
                        rotated,
                        null,
                        null,
                        null,
                        false,
                        null,
                        null,
                        null);
                    controller.Reset();
                    // Any motion clears the start time, so the settling window must be continuous.
                    if (!safeToSetSteerLimit)
                    {
                        settledSince = null;
                        continue;
                    }
                    settledSince ??= now;
                    // Leaving the loop runs the finally block, which stops the chassis and ends
                    // the iterator.
                    if (now - settledSince.Value >= SettlingSeconds)
                        break;
                    continue;
                }

                settledSince = null;
                // Once the wheels report Prepared this flag stays set, so the wheels
                // are aligned only once per run.
                if (!settling)
                {
                    // The wheels are steered into the spin pose only when body and wheels are both
                    // at rest; otherwise zero velocity is commanded while waiting.
                    phase = safeToSetSteerLimit ? "preparing-wheels" : "waiting-for-rest";
                    MultiSteerSetpointStatus preparationStatus = safeToSetSteerLimit
                        ? chassis.PrepareSpin(Math.Sign(remaining), dt)
                        : chassis.Update(Twist2D.Zero, dt);
                    // Math.Sign(remaining) picks the spin direction. The flag becomes true only on
                    // a cycle where steering was allowed and the chassis reported Prepared.
                    settling = safeToSetSteerLimit && preparationStatus ==
                        MultiSteerSetpointStatus.Prepared;
                    Observe(phase, now, dt, targetAngle, startYaw,
                        yaw, rotated, velocityForStatus, bodyStationaryForRotation,
                        wheelsStationaryForRotation, settling, 0.0, preparationStatus);
                    Diagnostics?.Record(
                        "RotatePreparing",
                        dt,
                        null,
                        Twist2D.Zero,
                        null,
                        preparationStatus.ToString(),
                        "",
                        "Body",
                        null,
                        "Sample",
                        targetAngle,
                        rotated,
                        null,
                        null,
                        null,
                        false,
                        null,
                        null,
                        null);
                    continue;
                }

                // Braking limit is the speed from which this deceleration stops at the tolerance
                // edge. Remaining 0.5 rad gives sqrt(0.4 × 0.4476) ≈ 0.42 rad/s. Remaining 1 rad
                // gives ≈ 0.62, which is capped at the default 0.5. The square root's argument is
                // positive here because remaining lies outside the tolerance.
                var limitedSpeed = Math.Min(_maximumAngularSpeed,
                    Math.Sqrt(2.0 * AngularAcceleration * (Math.Abs(remaining) - AngleToleranceRadians)));
                // The controller sees dt capped at 0.1 s, and its output is clamped to
                // ±limitedSpeed.
                var omega = controller.Update(targetAngle, rotated, Math.Min(dt, 0.1), -limitedSpeed, limitedSpeed);
                var desired = new Twist2D(0.0, 0.0, omega);
                phase = "rotating";
                var status = chassis.Update(desired, dt);
                Observe(phase, now, dt, targetAngle, startYaw,
                    yaw, rotated, velocityForStatus, bodyStationaryForRotation,
                    wheelsStationaryForRotation, settling, omega, status);
                Diagnostics?.Record(
                    "RotateInPlace",
                    dt,
                    null,
                    desired,
                    null,
                    status.ToString(),
                    "",
                    "Body",
                    null,
                    "Sample",
                    targetAngle,
                    rotated,
                    null,
                    null,
                    null,
                    false,
                    null,
                    null,
                    null);
            }
        }
        finally
        {
            // Runs on normal completion, on exceptions and when the iterator is disposed early.
            chassis.Stop();
        }
    }
}
