/*
 * Turns a desired body twist or a preparation request, together with calibrated per-wheel steering
 * and speed feedback, into per-module commands for differential-steer wheel modules. The
 * constructor resolves the tolerances, using either the caller's values or the defaults declared
 * on the generator's constructor, which are read by reflection. It then builds one allocator per
 * wheel in layout order and hands the layout to a setpoint generator and a forward-kinematics
 * solver. Compute, PrepareParallelDirection and PrepareSpin all route through GenerateSetpoint.
 * GenerateSetpoint clamps the time step, rejects unreachable targets, splits each wheel's rolling
 * speed into left and right speeds, and resets the stateful generator whenever any step throws.
 */
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Chassis.Wheels;
using VehicleMotionControl.Primitives;

namespace MedullaAdapter;

/// <summary>
/// 将 M 层中已由硬件反馈校准且带单位的舵角与轮端线速度，
/// 转换为 VehicleMotionControl 各轮组的控制目标。
/// 本类不访问 CAN，不生成 CAN 帧，也不写入模块名称、轨间距或速度限制。
/// </summary>
public sealed class MultiWheelChassisAdapter
{
    // 执行循环可能因调试、系统调度或外部框架暂停而产生很大的第一周期。
    // 该值只限制本层传给 VCL 的单步生成时间，避免单次跳转吃掉全部速度/转向斜坡。
    private const double MaximumControlStepSeconds = 0.1;
    // 底层分配器期望的是标准化比例。极小浮点误差不改变比例，任何明显低于1的比例仍会拒绝。
    private const double AllocationScaleTolerance = 1e-8;

    /// <summary>
    /// Read once when the type initializes. If the library constructor no longer matches, the
    /// InvalidOperationException surfaces wrapped in a TypeInitializationException on first use of
    /// this class.
    /// </summary>
    private static readonly (double SteeringToleranceRadians, double StoppedSpeedToleranceMetersPerSecond, double SteeringFeedbackOverrunToleranceRadians) LibraryTolerances =
        ReadLibraryTolerances();

    private readonly MultiSteerLayout _layout;
    private readonly MultiSteerSetpointGenerator _setpointGenerator;
    private readonly MultiSteerForwardKinematics _forwardKinematics;
    /// <summary>
    /// Holds one allocator per layout wheel in the same index order. AllocateModuleCommands relies
    /// on index i here matching index i in the generator's module targets.
    /// </summary>
    private readonly DiffSteerWheelAllocator[] _wheelAllocators;
    private readonly double _steeringFeedbackOverrunToleranceRadians;

    /// <summary>
    /// Exposes the resolved value, so callers see the library default when null was passed.
    /// </summary>
    public double StoppedSpeedToleranceMetersPerSecond { get; }

    /// <summary>
    /// 创建线速度到基础双轮目标的适配器。未提供的容差采用
    /// VehicleMotionControl 构造函数声明的默认值，不在本层另定义私有常量。
    /// </summary>
    public MultiWheelChassisAdapter(
        MultiSteerLayout layout,
        double accelerationMetersPerSecondSquared,
        double decelerationMetersPerSecondSquared,
        double? steeringToleranceRadians = null,
        double? stoppedSpeedToleranceMetersPerSecond = null,
        double? steeringFeedbackOverrunToleranceRadians = null)
    {
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _wheelAllocators = new DiffSteerWheelAllocator[layout.Wheels.Count];
        for (int i = 0; i < layout.Wheels.Count; i++)
        {
            // Every wheel must be a differential-steer wheel, and a single wheel of another kind
            // rejects the whole layout before any generator is built.
            if (layout.Wheels[i] is not DiffSteerWheel wheel)
            {
                throw new ArgumentException(
                    "本适配器只接收差速转向轮组。",
                    nameof(layout));
            }
            _wheelAllocators[i] = new DiffSteerWheelAllocator(wheel);
        }
        // Null means use the default declared by the generator's constructor, not a value chosen
        // in this class.
        double steeringTolerance = steeringToleranceRadians ?? LibraryTolerances.SteeringToleranceRadians;
        double stoppedTolerance = stoppedSpeedToleranceMetersPerSecond
            ?? LibraryTolerances.StoppedSpeedToleranceMetersPerSecond;
        double feedbackOverrunTolerance = steeringFeedbackOverrunToleranceRadians
            ?? LibraryTolerances.SteeringFeedbackOverrunToleranceRadians;
        // The generator holds the ramp state that Reset clears. The same resolved overrun
        // tolerance goes both to it and to the feedback range check in ComputeActualBodyVelocity.
        _setpointGenerator = new MultiSteerSetpointGenerator(
            layout,
            accelerationMetersPerSecondSquared,
            decelerationMetersPerSecondSquared,
            steeringTolerance,
            stoppedTolerance,
            feedbackOverrunTolerance);
        StoppedSpeedToleranceMetersPerSecond = stoppedTolerance;
        _steeringFeedbackOverrunToleranceRadians = feedbackOverrunTolerance;
        _forwardKinematics = new MultiSteerForwardKinematics(layout);
    }

    private static (double SteeringToleranceRadians, double StoppedSpeedToleranceMetersPerSecond, double SteeringFeedbackOverrunToleranceRadians)
        ReadLibraryTolerances()
    {
        // VehicleMotionControl 当前允许 Medulla 省略这些容差参数，但仅凭可选参数无法知道
        // 是否真的采用了库内默认值。这里在启动时核对该构造函数的参数声明，避免上游移除、
        // 改名或改变默认值后，Medulla 仍静默使用与声明不同的稳定性阈值。
        System.Reflection.ConstructorInfo? constructor = typeof(MultiSteerSetpointGenerator).GetConstructor(
            new[]
            {
                typeof(MultiSteerLayout),
                typeof(double),
                typeof(double),
                typeof(double),
                typeof(double),
                typeof(double)
            });
        // The lookup needs an exact signature, so a changed parameter type or count yields null
        // here and stops start-up.
        if (constructor is null)
        {
            throw new InvalidOperationException("VehicleMotionControl接口不兼容：未找到预期的MultiSteerSetpointGenerator六参数构造函数。");
        }

        System.Reflection.ParameterInfo[] parameters = constructor.GetParameters();
        // Skip(3) passes over layout, acceleration and deceleration, which leaves the three
        // tolerance parameters at positions 3, 4 and 5 in declaration order.
        foreach (System.Reflection.ParameterInfo parameter in parameters.Skip(3))
        {
            if (!parameter.HasDefaultValue || parameter.DefaultValue is not double)
            {
                throw new InvalidOperationException(
                    $"VehicleMotionControl接口不兼容：MultiSteerSetpointGenerator参数{parameter.Name}缺少double类型默认值。");
            }
        }

        // The casts hold because the loop above proved each of these three defaults is a double.
        return (
            (double)parameters[3].DefaultValue!,
            (double)parameters[4].DefaultValue!,
            (double)parameters[5].DefaultValue!);
    }

    /// <summary>
    /// 用M层已校准轮端速度和舵角做正解。这是M与vcl的公开演进接口；
    /// 轮端小轮标称半径、常量和速度限制仍不进入M。
    /// </summary>
    public Twist2D ComputeActualBodyVelocity(IReadOnlyList<(double SteeringAngleRadians, double WheelSpeedMetersPerSecond)> actual)
    {
        // The body twist is solved first and every feedback angle is checked afterwards. The
        // actual list is indexed by layout position, so it must list wheels in layout order.
        Twist2D actualBody = _forwardKinematics.Compute(actual);
        for (int i = 0; i < _layout.Wheels.Count; i++)
        {
            SteerWheel wheel = _layout.Wheels[i];
            double steering = actual[i].SteeringAngleRadians;
            // Example: with limits of -1.5 to 1.5 rad and an overrun tolerance of 0.05, feedback
            // of 1.54 passes while 1.56 discards the twist and throws.
            if (steering < wheel.MinimumSteeringAngleRadians - _steeringFeedbackOverrunToleranceRadians
                || steering > wheel.MaximumSteeringAngleRadians + _steeringFeedbackOverrunToleranceRadians)
            {
                throw new ArgumentException($"轮组{wheel.Id}实际舵角超出反馈容差。", nameof(actual));
            }
        }
        return actualBody;
    }

    public Setpoint Compute(Twist2D desired, IReadOnlyList<(double SteeringAngleRadians, double WheelSpeedMetersPerSecond)> actual, double deltaTimeSeconds)
    {
        // The lambda captures desired and actual, so GenerateSetpoint only has to supply the
        // clamped time step.
        return GenerateSetpoint(
            delta => _setpointGenerator.Compute(desired, actual, delta),
            deltaTimeSeconds);
    }

    /// <summary>
    /// 调头等大角度偏差专用准备帧。它没有平移和旋转目标，但仍委托VCL按真实反馈生成每个舵角。
    /// </summary>
    public Setpoint PrepareParallelDirection(
        double directionRadians,
        IReadOnlyList<(double SteeringAngleRadians, double WheelSpeedMetersPerSecond)> actual,
        double deltaTimeSeconds)
    {
        return GenerateSetpoint(
            delta => _setpointGenerator.AlignWheels(directionRadians, actual, delta),
            deltaTimeSeconds);
    }

    /// <summary>
    /// 原地bootstrap使用的纯旋转准备帧，同样委托VCL按当前反馈生成足迹圆切向目标。
    /// </summary>
    public Setpoint PrepareSpin(
        double omegaRadiansPerSecond,
        IReadOnlyList<(double SteeringAngleRadians, double WheelSpeedMetersPerSecond)> actual,
        double deltaTimeSeconds)
    {
        return GenerateSetpoint(
            delta => _setpointGenerator.PrepareRotation(omegaRadiansPerSecond, actual, delta),
            deltaTimeSeconds);
    }

    /// <summary>
    /// Clears the generator's ramp state; GenerateSetpoint also calls this after any failure.
    /// </summary>
    public void Reset()
    {
        _setpointGenerator.Reset();
    }

    private Setpoint GenerateSetpoint(
        Func<double, (MultiSteerSetpointStatus Status, (double SteeringAngleRadians, double WheelSpeedMetersPerSecond)[] ModuleTargets, double BodyAngularVelocityRadiansPerSecond)> generateModuleTargets,
        double deltaTimeSeconds)
    {
        try
        {
            // NaN, infinity, zero and negative periods are rejected. Because this check sits
            // inside the try, even this rejection resets the generator.
            if (double.IsNaN(deltaTimeSeconds) || double.IsInfinity(deltaTimeSeconds) || deltaTimeSeconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(deltaTimeSeconds), "控制周期必须是正的有限秒数。");
            }
            // Example: a 0.35 s gap after a pause is fed to the generator as 0.1 s, while a 0.02 s
            // period passes unchanged.
            double stepDeltaSeconds = Math.Min(deltaTimeSeconds, MaximumControlStepSeconds);
            var setpoint = generateModuleTargets(stepDeltaSeconds);
            // Unreachable is the only status turned into an exception here; every other status is
            // passed on together with its commands.
            if (setpoint.Status == MultiSteerSetpointStatus.Unreachable)
            {
                throw new InvalidOperationException("目标轮向超出机械可达范围，执行层必须停车。");
            }
            // Left and right speeds are derived using the generator's body angular velocity, which
            // is also copied into the returned setpoint.
            ModuleCommand[] modules = AllocateModuleCommands(setpoint.ModuleTargets, setpoint.BodyAngularVelocityRadiansPerSecond);
            return new Setpoint(setpoint.Status, modules, setpoint.BodyAngularVelocityRadiansPerSecond);
        }
        catch
        {
            // 任一步异常都必须撤销本次迭代，
            // 否则半次更新会让后续目标生成基于不一致的状态。
            _setpointGenerator.Reset();
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    private ModuleCommand[] AllocateModuleCommands(
        (double SteeringAngleRadians, double WheelSpeedMetersPerSecond)[] moduleTargets,
        double bodyAngularVelocityRadiansPerSecond)
    {
        // Sized by the allocator count, so moduleTargets must hold at least one entry per wheel,
        // in layout order.
        var modules = new ModuleCommand[_wheelAllocators.Length];
        for (int i = 0; i < modules.Length; i++)
        {
            var target = moduleTargets[i];
            // 第三项是该轮组差速解的速度比例，小于1表示需要局部限幅。
            var localAllocation = _wheelAllocators[i].Compute(
                target.WheelSpeedMetersPerSecond,
                0.0,
                bodyAngularVelocityRadiansPerSecond);
            // Example: a scale of 0.999999995 counts as 1 and passes, while 0.9999 throws. Scales
            // at or above 1 always pass.
            if (localAllocation.ScaleFactor < 1.0 - AllocationScaleTolerance)
            {
                // 半径、轨距或速度边界不属于M；它们是整链目标不可执行，
                // 本层不能把另一组差速实现的倍率偷偷套到本车。
                throw new InvalidOperationException("基础双轮速度需要局部限幅，执行层必须停车。");
            }
            // Only Left and Right are taken from the allocation. The steering angle and rolling
            // speed come straight from the generator target.
            modules[i] = new ModuleCommand(
                _layout.Wheels[i].Id,
                target.SteeringAngleRadians,
                target.WheelSpeedMetersPerSecond,
                localAllocation.Left,
                localAllocation.Right);
        }
        return modules;
    }

    /// <summary>已完成与底层各轮组顺序绑定的单个模块目标。</summary>
    public readonly struct ModuleCommand
    {
        /// <summary>
        /// Stores the values as given. Range and consistency checks happen where the commands are
        /// consumed, in NewMotionBinding.ValidateAndConvertTargets.
        /// </summary>
        public ModuleCommand(
            string moduleId,
            double steeringAngleRadians,
            double rollingSpeedMetersPerSecond,
            double leftSpeedMetersPerSecond,
            double rightSpeedMetersPerSecond)
        {
            ModuleId = moduleId;
            SteeringAngleRadians = steeringAngleRadians;
            RollingSpeedMetersPerSecond = rollingSpeedMetersPerSecond;
            LeftSpeedMetersPerSecond = leftSpeedMetersPerSecond;
            RightSpeedMetersPerSecond = rightSpeedMetersPerSecond;
        }

        public string ModuleId { get; }
        public double SteeringAngleRadians { get; }
        public double RollingSpeedMetersPerSecond { get; }
        public double LeftSpeedMetersPerSecond { get; }
        public double RightSpeedMetersPerSecond { get; }
    }

    /// <summary>一次安全停止判断所需的状态及目标。</summary>
    public sealed class Setpoint
    {
        /// <summary>
        /// The constructor is internal so only this assembly can build setpoints. The modules array
        /// is wrapped read-only so callers cannot replace commands through Modules.
        /// </summary>
        internal Setpoint(MultiSteerSetpointStatus status, ModuleCommand[] modules, double bodyAngularVelocityRadiansPerSecond)
        {
            Status = status;
            Modules = Array.AsReadOnly(modules);
            BodyAngularVelocityRadiansPerSecond = bodyAngularVelocityRadiansPerSecond;
        }

        public MultiSteerSetpointStatus Status { get; }
        public IReadOnlyList<ModuleCommand> Modules { get; }
        public double BodyAngularVelocityRadiansPerSecond { get; }
    }
}
