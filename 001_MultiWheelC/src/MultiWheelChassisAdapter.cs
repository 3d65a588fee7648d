/*
 * Connects a host four-wheel differential-steer chassis to a motion algorithm. The constructor
 * checks the host wheels and mirrors them as algorithm wheels, per-wheel allocators and a setpoint
 * generator, keeping one index order across all of them. Each motion call reads wheel feedback and
 * lets the generator compute module states. It splits those states into wheel speeds and angles,
 * and writes them to the host only after every wheel has passed validation. Any failure, including
 * a bad time step or a changed configuration, runs Stop before the exception leaves the adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommonUsage.Chassis;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;

namespace MultiWheelC;

/// <summary>
/// MultiWheelChassis 的安全适配层。
/// 运动算法本身与 C 层类型无关；这个类只安排“规划、读数、读宿主 IO、派发目标”的顺序。
/// </summary>
public sealed class MultiWheelChassisAdapter
{
    /// <summary>
    /// Host angles are in degrees, while the algorithm works in radians.
    /// </summary>
    private const double RadiansPerDegree = Math.PI / 180.0;

    // Adapter 必须由固定控制周期驱动。工程快照里的稀有异常时间间隔不能放大成真实的控制时间。
    private const double MaximumControlStepSeconds = 0.100;

    /// <summary>
    /// An allocator scale below one by more than this is treated as a failure.
    /// </summary>
    private const double AllocationScaleTolerance = 1.0e-8;

    private readonly MultiWheelChassis _chassis;
    /// <summary>
    /// Index i of _hostWheels, _allocators and Layout.Wheels refers to the same module; the apply
    /// loop and the configuration check both depend on that.
    /// </summary>
    private readonly DiffSteerWheel[] _hostWheels;
    private readonly DiffSteerWheelAllocator[] _allocators;
    private readonly MultiSteerSetpointGenerator _generator;
    /// <summary>
    /// Kept so that EnsureConfigurationUnchanged can detect later changes to the host limits.
    /// </summary>
    private readonly double _acceleration;
    private readonly double _deceleration;

    public MultiSteerLayout Layout { get; }

    public MultiWheelChassisAdapter(MultiWheelChassis chassis)
    {
        _chassis = chassis ?? throw new ArgumentNullException(nameof(chassis));
        var wheels = chassis.GetSteerWheels();
        // Exactly four wheels are required.
        if (wheels.Count != 4)
        {
            throw new ArgumentException("小蓝车需要四个已初始化的差速转向轮组。", nameof(chassis));
        }

        // 后端模块按物理安装位置理解整车，并且坐标已经是真实车体系。
        if (chassis.GetOriginBias() != Vector3.Zero)
        {
            throw new ArgumentException("请使用真实车体坐标系；不要给宿主底盘设置虚拟原点或虚拟车头。", nameof(chassis));
        }

        _hostWheels = new DiffSteerWheel[4];
        _allocators = new DiffSteerWheelAllocator[4];
        var algorithmWheels = new VehicleMotionControl.Chassis.Wheels.DiffSteerWheel[4];
        var identities = new HashSet<string>();

        for (var i = 0; i < wheels.Count; i++)
        {
            if (wheels[i] is not DiffSteerWheel wheel)
            {
                throw new ArgumentException("本车 Adapter 只支持差速转向轮组。", nameof(chassis));
            }

            // 不能把 PhysicalPosition 和 Position 区分开、或修改零向角后继续发目标。
            // 否则右侧的左右符号会被翻转，协调器仍会按被改写的车体系工作。
            if (wheel.Position != wheel.PhysicalPosition || wheel.ZeroDirection != 0f)
            {
                throw new ArgumentException("本车轮位必须使用真实安装位置，舵角必须已经采用车体机械零位。", nameof(chassis));
            }

            if (!float.IsFinite(wheel.AngleLimitMarginDeg) || wheel.AngleLimitMarginDeg < 0f)
            {
                throw new ArgumentException("轮组角度安全余量必须是有限非负数。", nameof(chassis));
            }

            var id = GetModuleId(wheel);
            // Because the identifiers are unique, each of the four quadrants holds exactly one
            // wheel.
            if (!identities.Add(id))
            {
                throw new ArgumentException("轮组必须分别位于左前、左后、右前、右后，不能重复。", nameof(chassis));
            }

            // Host lengths are divided by 1000, and WheelDistance is doubled for the spacing, so
            // 150 gives 0.3. The margin narrows both limits, so a range of -90..90 with a margin
            // of 5 becomes -85..85 degrees, expressed in radians.
            var algorithmWheel = new VehicleMotionControl.Chassis.Wheels.DiffSteerWheel(
                id,
                new Point2D(wheel.PhysicalPosition.X / 1000.0, wheel.PhysicalPosition.Y / 1000.0),
                chassis.MaxSpeed,
                minimumSteeringAngleRadians: (wheel.AngleLowerLimit + wheel.AngleLimitMarginDeg) * RadiansPerDegree,
                maximumSteeringAngleRadians: (wheel.AngleUpperLimit - wheel.AngleLimitMarginDeg) * RadiansPerDegree,
                wheelSpacingMeters: wheel.WheelDistance * 2.0 / 1000.0,
                maximumWheelSpeedMetersPerSecond: chassis.MaxSpeed);

            _hostWheels[i] = wheel;
            algorithmWheels[i] = algorithmWheel;
            _allocators[i] = new DiffSteerWheelAllocator(algorithmWheel);
        }

        Layout = new MultiSteerLayout(algorithmWheels);
        _acceleration = chassis.AccPerSecond;
        _deceleration = chassis.DeAccPerSecond;
        // 正式安全要求：C 层在位移非零时先把每个物理转角调到目标，四轮等待到齐后才能形成推进。
        _generator = new MultiSteerSetpointGenerator(
            Layout,
            _acceleration,
            _deceleration,
            alignmentTolerance: 5.0 * RadiansPerDegree,
            rotationAlignmentTolerance: 0.02,
            fastAlignmentRate: 7.0 * RadiansPerDegree);
    }

    private static string GetModuleId(DiffSteerWheel wheel)
    {
        var p = wheel.PhysicalPosition;
        // A zero coordinate is rejected because it leaves the side or the end undecided.
        if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || p.X == 0f || p.Y == 0f)
        {
            throw new ArgumentException("轮组位置必须是有限数值，且能明确区分前后和左右。");
        }
        // Positive Y gives L and positive X gives F; for example (500, -300) gives "RF".
        return (p.Y > 0f ? "L" : "R") + (p.X > 0f ? "F" : "R");
    }

    public MultiSteerSetpointStatus Update(Twist2D desired, double deltaTimeSeconds)
    {
        // The generator runs with fresh feedback inside the guarded apply path, so any failure
        // stops the chassis.
        return GenerateAndApplyTargets(
            dt => _generator.Compute(desired, ReadFeedback(), dt),
            deltaTimeSeconds);
    }

    /// <summary>
    /// When motion is not allowed, a zero request is computed first. Any result other than Idle is
    /// returned as is, so a failure such as Unreachable still reaches the stop path.
    /// </summary>
    public MultiSteerSetpointStatus UpdateFleet(Twist2D desired, bool allowMotion, double deltaTimeSeconds)
    {
        return GenerateAndApplyTargets(dt =>
        {
            var feedback = ReadFeedback();
            if (!allowMotion)
            {
                // One feedback snapshot serves both the zero request here and the desired request
                // that follows.
                var invalid = _generator.Compute(Twist2D.Zero, feedback, dt);
                if (invalid.Status != MultiSteerSetpointStatus.Idle)
                {
                    return invalid;
                }
            }

            var status = _generator.Compute(desired, feedback, dt);
            // NotReady/Idle/TimedOut 都由 MTC 继续作为等待原因向车队上报。
            if (allowMotion && status.Status is MultiSteerSetpointStatus.Running or MultiSteerSetpointStatus.SpeedLimited)
            {
                return status;
            }
            if (status.Status == MultiSteerSetpointStatus.Halted)
            {
                return status;
            }

            // 混合等待状态分两类：
            // 1. 仍需微调且无限接近：转向已经按限角速度逼近，不能因位移目标为零而中断；
            // 2. 由于长时间未无限接近而超时：这是运动失败，不能退化成原地停车继续轮询。
            var directedTurningVisible = status.Status == MultiSteerSetpointStatus.Idle ||
                status.Status == MultiSteerSetpointStatus.Running &&
                status.States
                    .Select((module, i) => Math.Abs(module.AngleRadians - feedback[i].AngleRadians) <= 5.0 * RadiansPerDegree)
                    .All(value => value);

            // Records whether any speed was planned before the speeds are zeroed; this decides
            // whether the generator must be re-seeded.
            var translationDiscarded = status.CommonSpeedMetersPerSecond != 0.0 ||
                status.States.Any(module => module.SpeedMetersPerSecond != 0.0);
            for (var i = 0; i < status.States.Length; i++)
            {
                status.States[i].SpeedMetersPerSecond = 0.0;
            }
            status.CommonSpeedMetersPerSecond = 0.0;
            // Idle, or Running with every module within 5 degrees of its feedback angle, becomes
            // NotReady. Running that is farther off becomes TimedOut, and statuses such as
            // SpeedLimited without permission keep their value.
            if (directedTurningVisible)
            {
                status.Status = MultiSteerSetpointStatus.NotReady;
            }
            else if (status.Status == MultiSteerSetpointStatus.Running)
            {
                status.Status = MultiSteerSetpointStatus.TimedOut;
            }

            // 允许其它车等待旋转的 C 切掉同一帧原本规划出的位移，绝不让同一目标立即变成平移。
            if (translationDiscarded)
            {
                // The generator is reset and then run once with a zero request over the zeroed
                // states, so the discarded translation does not carry over into the next cycle.
                _generator.Reset();
                _generator.Compute(Twist2D.Zero, status.States, dt);
            }

            return status;
        }, deltaTimeSeconds);
    }

    public bool SpeedStepContinuesTracking => _generator.SpeedStepContinuesTracking;

    /// <summary>
    /// Reads live feedback; true only when every value is finite and every speed is at most 0.02 in
    /// magnitude.
    /// </summary>
    public bool IsStationary =>
        ReadFeedback().All(module => double.IsFinite(module.AngleRadians) &&
            double.IsFinite(module.SpeedMetersPerSecond) &&
            Math.Abs(module.SpeedMetersPerSecond) <= 0.02);

    public MultiSteerSetpointStatus PrepareParallelDirection(double directionRadians, double deltaTimeSeconds)
    {
        return GenerateAndApplyTargets(dt => _generator.AlignWheels(directionRadians, ReadFeedback(), dt), deltaTimeSeconds);
    }

    public MultiSteerSetpointStatus PrepareSpin(double omegaRadiansPerSecond, double deltaTimeSeconds)
    {
        return GenerateAndApplyTargets(
            dt => _generator.PrepareRotation(omegaRadiansPerSecond, ReadFeedback(), dt),
            deltaTimeSeconds);
    }

    /// <summary>
    /// Resets the generator and clears the targets. The finally block writes zero speed to each
    /// wheel even if the chassis-level stop throws.
    /// </summary>
    public void Stop()
    {
        _generator.Reset();
        try
        {
            // 底盘先把轮组目标统一置零，适配层再逐个清零宿主轮组的速度。
            _chassis.StopWheelTargets();
        }
        finally
        {
            foreach (var wheel in _hostWheels)
            {
                wheel.SpeedWriter(0f);
            }
        }
    }

    /// <summary>
    /// Clears only the generator; nothing is written to the wheels.
    /// </summary>
    public void Reset() => _generator.Reset();

    private MultiSteerSetpointStatus GenerateAndApplyTargets(
        Func<double, (MultiSteerSetpointStatus Status, (double AngleRadians, double SpeedMetersPerSecond)[] States, double CommonSpeedMetersPerSecond)> generateTargets,
        double deltaTimeSeconds)
    {
        try
        {
            // Validation happens inside the try block, so a bad time step also stops the chassis.
            if (!double.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(deltaTimeSeconds), "控制周期必须是有限正数。");
            }
            EnsureConfigurationUnchanged();

            // Long steps are clamped: 0.35 s is handled as 0.1 s.
            var result = generateTargets(Math.Min(deltaTimeSeconds, MaximumControlStepSeconds));
            if (result.Status == MultiSteerSetpointStatus.Unreachable)
            {
                throw new InvalidOperationException("请求没有机械可达的轮向，已请求停车。");
            }

            var targets = new WheelTarget[_hostWheels.Length];
            var sendSpeeds = new float[_hostWheels.Length];
            // The first pass only computes and validates, so a failure on a later wheel leaves no
            // wheel partly written.
            for (var i = 0; i < targets.Length; i++)
            {
                var module = result.States[i];
                // Each module speed is passed with a zero second argument and the common speed.
                var (wheelSpeedMetersPerSecond, commandedAngleRadians, speedScale) =
                    _allocators[i].Compute(module.SpeedMetersPerSecond, 0.0, result.CommonSpeedMetersPerSecond);
                // A scale below one means the allocator had to shrink this wheel alone, so the
                // request is rejected rather than sent.
                if (speedScale < 1.0 - AllocationScaleTolerance)
                {
                    throw new InvalidOperationException("双轮分配需要独立缩放，不能破坏整车速度关系。");
                }
                targets[i] = new WheelTarget(_hostWheels[i], module.AngleRadians, wheelSpeedMetersPerSecond, commandedAngleRadians);

                sendSpeeds[i] = (float)targets[i].SpeedMetersPerSecond;
                if (!float.IsFinite(sendSpeeds[i]))
                {
                    throw new InvalidOperationException("轮组速度超出宿主 IO 的有效范围。");
                }
            }

            // Speeds are written only after all four have passed the checks, and before
            // ApplyWheelTargets.
            for (var i = 0; i < targets.Length; i++)
            {
                _hostWheels[i].SpeedWriter(sendSpeeds[i]);
            }

            _chassis.ApplyWheelTargets(targets);
            return result.Status;
        }
        catch (Exception controlFailure)
        {
            try
            {
                // Stop runs before the original exception leaves the method.
                Stop();
            }
            catch (Exception stopFailure)
            {
                // If stopping also fails, both exceptions are reported together.
                throw new AggregateException("C 层目标更新失败，且撤销轮速目标也失败。", controlFailure, stopFailure);
            }

            // Rethrows the original exception with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Pairs each host wheel's sent and read angle and speed with its layout identifier, in index
    /// order.
    /// </summary>
    internal (string ModuleId, float SentAngleDegrees, float FeedbackAngleDegrees,
              float SentSpeedMetersPerSecond, float FeedbackSpeedMetersPerSecond)[]
        ReadWheelDiagnostics() =>
        _hostWheels
            .Select((wheel, i) => (
                Layout.Wheels[i].Id,
                wheel.GetSendAngle(),
                wheel.ReadAngle(),
                wheel.GetSendSpeed(),
                wheel.ReadSpeed()))
            .ToArray();

    // 读取各轮组当前的转角与速度反馈。
    private (double AngleRadians, double SpeedMetersPerSecond)[] ReadFeedback()
    {
        var feedback = new (double AngleRadians, double SpeedMetersPerSecond)[_hostWheels.Length];
        for (var i = 0; i < feedback.Length; i++)
        {
            // The feedback angle is converted to radians; the speed is used as read.
            feedback[i] = (_hostWheels[i].ReadAngle() * RadiansPerDegree, _hostWheels[i].ReadSpeed());
        }
        return feedback;
    }

    private void EnsureConfigurationUnchanged()
    {
        var wheels = _chassis.GetSteerWheels();
        if (wheels.Count != _hostWheels.Length || _chassis.GetOriginBias() != Vector3.Zero ||
            _chassis.AccPerSecond != _acceleration || _chassis.DeAccPerSecond != _deceleration)
        {
            throw new InvalidOperationException("底盘布局或运动参数已变化，请停车后重新创建 Adapter。");
        }

        for (var i = 0; i < _hostWheels.Length; i++)
        {
            var wheel = _hostWheels[i];
            var expected = (VehicleMotionControl.Chassis.Wheels.DiffSteerWheel)Layout.Wheels[i];
            // The check recomputes the constructor's expressions and compares them exactly, so any
            // change to a wheel's limits, margin, spacing or zero direction, to the maximum speed,
            // or to the wheel set is rejected.
            if (!wheels.Contains(wheel) || wheel.Position != wheel.PhysicalPosition || wheel.ZeroDirection != 0f ||
                wheel.WheelDistance * 2.0 / 1000.0 != expected.WheelSpacingMeters ||
                (wheel.AngleLowerLimit + wheel.AngleLimitMarginDeg) * RadiansPerDegree != expected.MinimumSteeringAngleRadians ||
                (wheel.AngleUpperLimit - wheel.AngleLimitMarginDeg) * RadiansPerDegree != expected.MaximumSteeringAngleRadians ||
                _chassis.MaxSpeed != expected.MaximumSpeedMetersPerSecond)
            {
                throw new InvalidOperationException($"轮组 {expected.Id} 的配置已变化，请停车后重新创建 Adapter。");
            }
        }
    }
}
