/*
 * Runs a fixed list of single-vehicle steps one after another inside a single resettable motion.
 * Each step must be a distinct TrajectoryTrackingMovement or RotateInPlace instance. The
 * constructor copies and checks the array. The run marks the instance as used, stops the chassis,
 * and then enumerates each step's Get() in turn, forwarding its values and rechecking availability
 * before every MoveNext. _currentStepIndex, guarded by _sync, records which step is live, so
 * RequestTrajectoryUpdate forwards a new trajectory only to the tracking step that is running. On
 * exit, the index returns to -1 and the chassis is stopped again.
 */
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC;

/// <summary>
/// Clumsy 内按顺序执行单车轨迹跟踪与原地自转步骤的动作组合。
///
/// 每一步的 Get() 只在前一步枚举终止之后才调用并枚举。
/// </summary>
public sealed class ExecuteMotionPlan : MovementDefinition
{
    /// <summary>
    /// Guards _currentStepIndex and _hasStarted, which callers outside the enumeration read through
    /// CurrentStepIndex and RequestTrajectoryUpdate.
    /// </summary>
    private readonly object _sync = new();
    private readonly MovementDefinition[] _steps;
    /// <summary>
    /// -1 means no step is running, both before the start and after the finally block.
    /// </summary>
    private int _currentStepIndex = -1;
    private bool _hasStarted;
    internal MotionDiagnosticLogger? Diagnostics { get; set; }

    public int CurrentStepIndex { get { lock (_sync) return _currentStepIndex; } }
    public ExecuteMotionPlan(params MovementDefinition[] steps)
    {
        if (steps == null) throw new ArgumentNullException(nameof(steps));
        if (steps.Length == 0) throw new ArgumentException("组合至少需要一个动作。", nameof(steps));
        // The copy means later changes to the caller's array cannot alter the plan.
        _steps = (MovementDefinition[])steps.Clone();
        // Reference equality detects a reused instance even if a step type overrides Equals.
        var observedSteps = new HashSet<MovementDefinition>(ReferenceEqualityComparer.Instance);
        foreach (var step in _steps)
        {
            // A null element fails both type tests, so it is rejected here too.
            if (step is not TrajectoryTrackingMovement && step is not RotateInPlace)
                throw new ArgumentException("组合只接受单车轨迹跟踪和原地自转，不能含空步骤。", nameof(steps));
            if (!observedSteps.Add(step))
                throw new ArgumentException("每一步需要独立的动作实例，不能重复使用。", nameof(steps));
        }
    }

    /// <summary>
    /// Returns false, rather than throwing, when the index is not the live step, is not a tracking
    /// step, or the step refuses the update; with steps [track, rotate], index 0 while step 1 runs
    /// gives false.
    /// </summary>
    public bool RequestTrajectoryUpdate(int stepIndex, Trajectory2D trajectory)
    {
        if (trajectory == null) throw new ArgumentNullException(nameof(trajectory));
        if (stepIndex < 0 || stepIndex >= _steps.Length) throw new ArgumentOutOfRangeException(nameof(stepIndex));
        lock (_sync)
        {
            // The lock stays held during the forwarded call, so the index cannot advance between
            // the check and the update.
            return _currentStepIndex == stepIndex &&
                _steps[stepIndex] is TrajectoryTrackingMovement tracking &&
                tracking.RequestTrajectoryUpdate(trajectory);
        }
    }

    public override IEnumerable<bool> Get() => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(RunBeforeReset());

    private IEnumerable<bool> RunBeforeReset()
    {
        // The flag is set before any other check, so even if initialization below throws, this
        // instance cannot run again.
        lock (_sync)
        {
            if (_hasStarted) throw new InvalidOperationException("同一个组合只能执行一次，新任务请创建新动作实例。");
            _hasStarted = true;
        }
        var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
            ?? throw new InvalidOperationException("C层尚未初始化。");
        var chassis = pilot.MotionChassis ?? throw new InvalidOperationException("底盘尚未初始化。");
        // Checked before the try, so a failure here does not reach the chassis stop in finally.
        EnsureAvailable(pilot, chassis);
        try
        {
            chassis.Stop();
            for (int index = 0; index < _steps.Length; index++)
            {
                lock (_sync) _currentStepIndex = index;
                // The plan's logger is tagged with the step index and pushed into the step,
                // replacing any logger the step already had.
                if (Diagnostics != null)
                {
                    Diagnostics.StepIndex = index;
                    Diagnostics.Record(nameof(ExecuteMotionPlan), 0, null, null, null, "", _steps[index].GetType().Name,
                        "Body", null, "StepStarted");
                    if (_steps[index] is TrajectoryTrackingMovement tracking) tracking.Diagnostics = Diagnostics;
                    if (_steps[index] is RotateInPlace rotation) rotation.Diagnostics = Diagnostics;
                }
                // A step's Get is called only once the previous step has finished; the enumerator
                // is disposed when this step ends or the plan is abandoned.
                using var action = _steps[index].Get().GetEnumerator();
                while (true)
                {
                    // The check runs before every MoveNext, including the first, so a change
                    // between ticks aborts the plan before the step advances.
                    EnsureAvailable(pilot, chassis);
                    if (!action.MoveNext()) break;
                    yield return action.Current;
                }
            }
        }
        finally
        {
            lock (_sync) _currentStepIndex = -1;
            chassis.Stop();
        }
    }

    /// <summary>
    /// Passes when the fleet is null or is in Ready, Completed or Established; it fails if the
    /// chassis was replaced or clamp motion is allowed.
    /// </summary>
    private static void EnsureAvailable(PilotDefinition pilot, MultiWheelChassisAdapter chassis)
    {
        if (!ReferenceEquals(pilot.MotionChassis, chassis)) throw new InvalidOperationException("组合执行期间底盘已重新初始化。");
        if (pilot.ClampMotionAllowedFromC) throw new InvalidOperationException("夹臂动作期间不能执行单车运动组合。");
        if (pilot.Fleet is { State: not (MultiWheelC.Fleet.FleetRuntimeState.Ready or MultiWheelC.Fleet.FleetRuntimeState.Completed or MultiWheelC.Fleet.FleetRuntimeState.Established) })
            throw new InvalidOperationException("请先结束车队会话，再执行单车运动组合。");
    }
}
