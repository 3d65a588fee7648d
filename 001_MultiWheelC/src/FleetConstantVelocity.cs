/*
 * Checks a single-axis formation velocity command when it is constructed. When run, it hands the
 * command to the fleet runtime with a start timestamp and then polls each tick until the fleet
 * reports Ready (completed), Stopped or Faulted. Each poll confirms that pilot.Fleet and
 * fleet.Setup are still the objects captured at the start, that the fleet has not faulted, and
 * that motor and body-velocity feedback is usable. State changes are logged once each. The finally
 * block requests a stop unless the phase ended in Ready.
 */
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Fleet;
using VehicleMotionControl.Primitives;

namespace MultiWheelC;

/// <summary>
/// 通信检查用的协同固定速度阶段；一次只接受一个非零自由度。
/// </summary>
public sealed class FleetConstantVelocity : MovementDefinition
{
    /// <summary>
    /// Caps the commanded distance, speed times duration; the 1e-9 tolerance admits exactly 2 m,
    /// for example 0.2 m/s for 10 s.
    /// </summary>
    public const double MaximumTranslationMeters = 2.0;

    private readonly Twist2D _velocity;
    private readonly double _durationSeconds;
    /// <summary>
    /// Used only to timestamp the request; defaults to the system clock.
    /// </summary>
    private readonly TimeProvider _clock;
    internal MotionDiagnosticLogger? Diagnostics { get; set; }

    public FleetConstantVelocity(Twist2D velocity, double durationSeconds, TimeProvider? clock = null)
    {
        double vx = velocity.VxMetersPerSecond;
        double vy = velocity.VyMetersPerSecond;
        double omega = velocity.OmegaRadiansPerSecond;
        // Counts the non-zero components and requires exactly one: (0.1, 0, 0) passes, while (0.1,
        // 0.1, 0) and (0, 0, 0) are rejected; NaN and infinity are caught first.
        if (!double.IsFinite(vx) || !double.IsFinite(vy) || !double.IsFinite(omega) ||
            ((vx == 0.0 ? 0 : 1) + (vy == 0.0 ? 0 : 1) + (omega == 0.0 ? 0 : 1)) != 1)
            throw new ArgumentException("每次实验只允许前进、横移或旋转中的一种非零速度。", nameof(velocity));
        // The duration must lie in (0, 30] seconds for every axis.
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0.0 || durationSeconds > 30.0)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds), "实验时长须大于0且不超过30秒。");
        // Since only one component is non-zero, this equals |vx| or |vy|.
        double translationSpeed = double.Hypot(vx, vy);
        // Rotation is limited to π/10 rad/s and may run up to 30 s; translation is limited to 0.3
        // m/s, 10 s and 2 m, so 0.3 m/s for 8 s (2.4 m) is rejected while 6 s (1.8 m) is accepted.
        if (Math.Abs(omega) > Math.PI / 10.0 ||
            translationSpeed > 0.3 ||
            (translationSpeed > 0.0 && (durationSeconds > 10.0 || translationSpeed * durationSeconds > MaximumTranslationMeters + 1.0e-9)))
            throw new ArgumentException("旋转最多18度/s；平移最多0.3m/s、10秒及2m命令里程。", nameof(velocity));
        _velocity = velocity;
        _durationSeconds = durationSeconds;
        _clock = clock ?? TimeProvider.System;
    }

    public override IEnumerable<bool> Get() => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(RunBeforeReset());

    private static void EnsureSession(PilotDefinition pilot, FleetRuntime fleet, FleetSetup setup)
    {
        // Identity checks catch a restarted fleet loop or a re-established layout during the
        // phase.
        if (!ReferenceEquals(pilot.Fleet, fleet) || !ReferenceEquals(fleet.Setup, setup))
            throw new InvalidOperationException("实验期间车队循环或布局发生变化。");
        if (fleet.State == FleetRuntimeState.Faulted) throw new InvalidOperationException("车队实验失败：" + fleet.LastError);
        EnsureFeedback(pilot);
    }

    private static void EnsureFeedback(PilotDefinition pilot)
    {
        pilot.RequireFreshMotorFeedback();
        // Clamp permission, a velocity flagged as invalid, or any non-finite body velocity aborts
        // the phase.
        if (pilot.ClampMotionAllowedFromC || !pilot.ActualBodyVelocityValid || !float.IsFinite(pilot.ActualBodyVx) ||
            !float.IsFinite(pilot.ActualBodyVy) || !float.IsFinite(pilot.ActualBodyOmega))
            throw new InvalidOperationException("夹臂许可被打开或车体速度反馈无效。");
    }

    private IEnumerable<bool> RunBeforeReset()
    {
        var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ?? throw new InvalidOperationException("C层尚未初始化。");
        var fleet = pilot.Fleet ?? throw new InvalidOperationException("请先启动车队循环并建立布局。");
        var setup = fleet.Setup ?? throw new InvalidOperationException("请先完成车队布局。");
        // Checked before the try, so a failed precondition does not send RequestStop.
        EnsureSession(pilot, fleet, setup);
        // Becomes true only when Ready is observed, and that alone skips the stop in finally.
        bool stopRequested = false;
        try
        {
            Diagnostics?.Record(nameof(FleetConstantVelocity), 0, null, null, null, "", "", "Body",
                null, "FleetVelocityRequested");
            fleet.RequestFormationVelocity(_velocity, _durationSeconds, _clock.GetUtcNow().UtcDateTime);
            // The first poll happens on the next tick.
            yield return true;
            // Starts as null, so the first poll always logs the state.
            FleetRuntimeState? sampledState = null;
            while (true)
            {
                EnsureSession(pilot, fleet, setup);
                var currentState = fleet.State;
                if (currentState != sampledState)
                    Diagnostics?.Record(nameof(FleetConstantVelocity), 0, fleet.Layout.FollowerPoseInFleet,
                        null, null, "", "", "Body", null, currentState.ToString());
                sampledState = currentState;
                if (currentState is FleetRuntimeState.Ready or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted)
                {
                    // The terminal branch reads fleet.State again rather than using currentState.
                    if (fleet.State == FleetRuntimeState.Faulted) throw new InvalidOperationException("固定速度阶段失败：" + fleet.LastError);
                    bool completed = fleet.State == FleetRuntimeState.Ready;
                    stopRequested |= completed;
                    Diagnostics?.Record(nameof(FleetConstantVelocity), 0,
                        completed ? fleet.Layout.FollowerPoseInFleet : null,
                        null, null, "", "", "Body", null,
                        completed ? "FleetVelocityReady" : "FleetVelocityStopped");
                    // Reports false once and then ends; Stopped ends this way without throwing.
                    yield return false;
                    yield break;
                }
                yield return true;
            }
        }
        finally
        {
            // Runs after exceptions, after Stopped, or when the enumeration is abandoned, so a
            // stop is sent even when the fleet already reports Stopped.
            if (!stopRequested) fleet.RequestStop();
        }
    }
}
