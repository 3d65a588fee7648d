/*
 * Builds one FleetGo task runtime from the host's configuration and vehicle identity. It checks
 * the planning dimensions and speed limits, then wires a fleet motion executor, a planning service
 * sized to the two-vehicle layout, and a queue runtime that drives both. Cancellation combines a
 * motion-reset check, captured when the runtime is created, with an optional external callback.
 * When recording is enabled, the recorder is created first and attached to diagnostics. If a later
 * setup step throws, the failure is logged, the recording is closed and the exception is rethrown.
 * A nested class adapts the host's synchronous lock and leave callbacks to the async authorization
 * contract.
 */
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.ControllerIntegration;
using MultiWheelC.Fleet;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.CoarsePath;
#nullable disable
namespace MultiWheelC.TaskExecution{
public static class FleetHostRuntime{
/// <summary>Creates one FleetGo task runtime.</summary>
public static FleetQueueRuntime Create(System.Func<int,bool> tryLock,System.Action<int> leave,System.Func<bool> hostCancellationRequested=null,AckermannDiagnosticLog diagnosticLog=null,FleetMotionCapabilities followerCapabilities=null)
{
// Configuration must be loaded before Create is called; a null Conf stops setup before anything is
// recorded.
var cfg=MultiWheelPilotDefinition<PilotConfig,PilotDefinition>.Conf??
    throw new System.InvalidOperationException("FleetGo requires initialized configuration.");
var diagnostics=diagnosticLog??AckermannHostRuntime.CreateDiagnostics();
// Recording notices are routed to diagnostics as warnings. With recording off, every later
// recorder call is skipped through the null-conditional calls.
var recorder=cfg.MotionRecordingEnabled
    ?new MotionRecording(System.IO.Path.Combine(System.AppContext.BaseDirectory,"PNClogs","motion-recordings"),message=>diagnostics.Warn("RecordingNotice",message))
    :null;
if(recorder!=null)
{
    diagnostics.AttachRecording(recorder);
    // The start event is written before any validation, so a construction that fails still leaves
    // a session, which the catch block closes.
    recorder.Write("task_started",new{kind="FleetGo",referenceFrame="fleet-center"},essential:true);
    diagnostics.Info("RecordingStarted","任务=FleetGo；会话="+recorder.SessionId+"；目录="+recorder.DirectoryPath+"；每控制周期采集，后台保存；不代表零性能开销");
}
try
{
    diagnostics.Info("TaskConfiguration",
        "参数组=FleetGo；来源=PilotConfig.FleetTask独立字段；"+
        $"首次配置加载继承旧值项数={cfg.FleetTaskLegacyMigrationCount}；"+
        $"站点预算(s)={cfg.FleetTaskStationPlanningBudgetSeconds}"+
        $"；H预算(s)={cfg.FleetTaskContinuationBudgetSeconds}"+
        $"；最小转弯半径(m)={cfg.FleetTaskPlanningMinimumTurningRadiusMeters}"+
        $"；最大命令速度(m/s)={cfg.FleetTaskMaximumCommandSpeedMetersPerSecond}"+
        $"；两车横向参考速度上限(m/s)={cfg.FleetTaskPlanningMaximumLateralSpeedMetersPerSecond}"+
        $"；锁点释放到站位置容差(m)={cfg.FleetTaskLockReleaseArrivalPositionToleranceMeters}"+
        $"；最大角速度(deg/s)={cfg.FleetTaskMaximumAngularSpeedDegreesPerSecond}"+
        $"；制动减速度(m/s²)={cfg.FleetTaskBrakeDecelerationMetersPerSecondSquared}"+
        "；行驶总时长与终点收尾时限=无；旋转总时限=无；跟踪参数=既有Pilot控制库配置；"+
        "停稳依据=既有Fleet双车反馈与回执");

var definition=MultiWheelPilotDefinition<PilotConfig,PilotDefinition>.Self??
    throw new System.InvalidOperationException("FleetGo requires an initialized host.");
if(definition.CarNum<=0)
    throw new System.InvalidOperationException("FleetGo requires a synchronized vehicle identity.");
// The reset version is captured once. The wrapped predicate then reports cancellation when a reset
// is pending, when the version has moved on since this runtime was built, or when the external
// callback returns true. A null external callback counts as not cancelled.
var resetVersion=definition.MotionResetVersion;
var externalCancellation=hostCancellationRequested;
hostCancellationRequested=()=>definition.MotionResetPending||definition.MotionResetVersion!=resetVersion||
    externalCancellation?.Invoke()==true;

// When the definition has no Fleet, this check is skipped rather than failing.
definition.Fleet?.RequireLeader();
var vehicleLengthMeters=cfg.TaskPlanningVehicleLengthMeters;
var vehicleWidthMeters=cfg.TaskPlanningVehicleWidthMeters;
// The comparisons also reject NaN and infinity, because double.IsFinite is false for them.
if(!double.IsFinite(vehicleLengthMeters)||vehicleLengthMeters<=0d)
    throw new System.ArgumentOutOfRangeException(nameof(PilotConfig.TaskPlanningVehicleLengthMeters),vehicleLengthMeters,
        "任务规划单车外形长度(m)必须为有限正值。");
if(!double.IsFinite(vehicleWidthMeters)||vehicleWidthMeters<=0d)
    throw new System.ArgumentOutOfRangeException(nameof(PilotConfig.TaskPlanningVehicleWidthMeters),vehicleWidthMeters,
        "任务规划单车外形宽度(m)必须为有限正值。");
var binding=new FleetExecutionBinding(definition,followerCapabilities);
var motion=new FleetMotionExecutor(binding,cfg,diagnostics,recording:recorder);
var layout=binding.Layout;

// FleetGo 的规划占地长度是路线中点直接相连的左右两辆车沿车纵轴参考点距离与单车外形长度之和。
// 宿主广播给整车的 CarLength/CarWidth 按 Pilot 独立执行，不能反向覆盖规划外形。
var segmentLongitudinal=layout.LeaderPoseInFleet.XMeters-layout.FollowerPoseInFleet.XMeters;
// The planning footprint length is the straight-line distance between the two reference points in
// the fleet frame, plus one vehicle length. Example: leader at (1.5, 0) and follower at (-1.5, 0)
// give an offset of 3; with a vehicle length of 2 the planning length is 5.
var segmentLateral=layout.LeaderPoseInFleet.YMeters-layout.FollowerPoseInFleet.YMeters;
var segmentReferencePointOffset=System.Math.Sqrt(segmentLongitudinal*segmentLongitudinal+
    segmentLateral*segmentLateral);
var planningLengthMeters=segmentReferencePointOffset+vehicleLengthMeters;
// Arrival tolerance for releasing a lock point. Its IsSourceClear method is later handed to the
// queue runtime as the sourceCleared check.
var stationEvidence=new AckermannStationEvidence(
    cfg.FleetTaskLockReleaseArrivalPositionToleranceMeters);
// The heading tolerance is configured in degrees and converted to radians here. The same tolerance
// object is given to both the planner and the queue runtime.
var roadJoinTolerance=new AckermannRoadJoinTolerance(
    cfg.FleetTaskRoadJoinMaximumHeadingDifferenceDegrees*System.Math.PI/180.0,
    cfg.FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter);
// Width is a single vehicle's width and no safety margin is added. The turning radius set here is
// read back through .Value when the queue runtime is built.
var vehicle=new VehicleParameters
{
    LengthMeters=planningLengthMeters,
    WidthMeters=vehicleWidthMeters,
    SafetyMarginMeters=0,
    MaximumCurvaturePerMeter=null,
    MinimumTurningRadiusMeters=cfg.FleetTaskPlanningMinimumTurningRadiusMeters
};
diagnostics.Info("PlanningVehicle",
    "任务=FleetGo；尺寸来源=PilotConfig.TaskPlanning及Fleet冻结布局；"+
    $"单车规划长(m)={vehicleLengthMeters}；"+
    $"参考点间距(m)={segmentReferencePointOffset}；"+
    $"整体规划长(m)={vehicle.LengthMeters}；"+
    $"整体规划宽(m)={vehicle.WidthMeters}；不读取或写入宿主CarLength/CarWidth");
// The command speed is a float and the turning radius a double, so each is checked with its own
// IsFinite.
if(!(float.IsFinite(cfg.FleetTaskMaximumCommandSpeedMetersPerSecond)&&
        cfg.FleetTaskMaximumCommandSpeedMetersPerSecond>0&&
        double.IsFinite(cfg.FleetTaskPlanningMinimumTurningRadiusMeters)&&
        cfg.FleetTaskPlanningMinimumTurningRadiusMeters>0))
    throw new System.InvalidOperationException(
        "FleetGo planning speed and minimum turning radius must be positive and finite.");
var planningConfiguration=TaskPlanningConfiguration.Create(cfg);
TaskPlanningConfiguration.SetLongitudinalLimits(planningConfiguration,
    cfg.FleetTaskPlanningMaximumAccelerationMetersPerSecondSquared,
    cfg.FleetTaskPlanningMaximumDecelerationMetersPerSecondSquared);
diagnostics.Info("LateralPlanningConfiguration",
    "任务=FleetGo；混合接头匹配航向/曲率="+
    cfg.TaskPlanningMatchFixedSectionDerivatives.ToString(System.Globalization.CultureInfo.InvariantCulture)+"；"+
    TaskPlanningConfiguration.Describe(planningConfiguration));
// The speed caps are applied in order. The maximums are clamped first, so the desired and minimum
// speeds are clamped against the already reduced maximums. Example: max forward 2.0 and command
// limit 1.2 give a max forward of 1.2. A desired 1.5 then becomes 1.2. If max reverse ends at 0.2,
// a minimum executable speed of 0.3 drops to 0.2.
var longitudinal=planningConfiguration.Longitudinal;
longitudinal.MaximumForwardSpeedMetersPerSecond=System.Math.Min(
    longitudinal.MaximumForwardSpeedMetersPerSecond,
    cfg.FleetTaskMaximumCommandSpeedMetersPerSecond);
longitudinal.MaximumReverseSpeedMetersPerSecond=System.Math.Min(
    longitudinal.MaximumReverseSpeedMetersPerSecond,
    cfg.FleetTaskMaximumCommandSpeedMetersPerSecond);
longitudinal.DesiredForwardSpeedMetersPerSecond=System.Math.Min(
    longitudinal.DesiredForwardSpeedMetersPerSecond,longitudinal.MaximumForwardSpeedMetersPerSecond);
longitudinal.DesiredReverseSpeedMetersPerSecond=System.Math.Min(
    longitudinal.DesiredReverseSpeedMetersPerSecond,longitudinal.MaximumReverseSpeedMetersPerSecond);
longitudinal.MinimumExecutableSpeedMetersPerSecond=System.Math.Min(
    longitudinal.MinimumExecutableSpeedMetersPerSecond,
    System.Math.Min(longitudinal.MaximumForwardSpeedMetersPerSecond,
        longitudinal.MaximumReverseSpeedMetersPerSecond));
var planning=new FleetPlanningService(layout,vehicle,planningConfiguration,coordinateFrameId:
    "parking-fleet-center",maximumLateralSpeedMetersPerSecond:cfg.FleetTaskPlanningMaximumLateralSpeedMetersPerSecond,
    planningService:new EmPlanningService(new OsqpNativeSolver(),diagnostics),
    roadJoinTolerance:roadJoinTolerance,
    diagnosticSink:message=>diagnostics.Info("FleetSpeedLimit",message),
    corridorDiagnosticSink:message=>diagnostics.Info("PlanningCorridor",message),
    matchFixedSectionDerivatives:cfg.TaskPlanningMatchFixedSectionDerivatives);
// Held in a local so the adaptive-capture lambda below uses the value read at creation time.
var continuationBudgetSeconds=cfg.FleetTaskContinuationBudgetSeconds;
// The queue runtime takes its reference pose from the fleet center as read by the binding.
// Adaptive extensions are captured by the motion executor within the continuation budget. All
// configured angles are converted from degrees to radians.
return new FleetQueueRuntime(new AckermannQueueRuntime(
    authorization:new Authorization(tryLock,leave),
    motion:motion,
    planner:planning,
    sourceCleared:stationEvidence.IsSourceClear,
    hostCancellationRequested:hostCancellationRequested,
    headingToleranceRadians:cfg.FleetTaskFinishHeadingToleranceDegrees*System.Math.PI/180.0,
    stationPlanningBudgetSeconds:cfg.FleetTaskStationPlanningBudgetSeconds,
    continuationBudgetSeconds:continuationBudgetSeconds,
    planningStartMaximumDistanceMeters:cfg.FleetTaskPlanningStartMaximumDistanceMeters,
    roadJoinTolerance:roadJoinTolerance,
    diagnosticLog:diagnostics,
    maximumTransitionHeadingDifferenceRadians:cfg.FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees*
        System.Math.PI/180.0,
    diagnosticSink:null,
    recording:recorder,
    startAlignmentHeadingToleranceRadians:
        cfg.FleetTaskStartAlignmentHeadingToleranceDegrees*System.Math.PI/180.0,
    roadTurningRadiusWarningMeters:cfg.FleetTaskRoadTurningRadiusWarningMeters,
    planningMinimumTurningRadiusMeters:vehicle.MinimumTurningRadiusMeters.Value,
    acquireMotionReservation:motion.AcquireTaskReservation,
    referencePolicy:QueueReferencePolicy.FleetCenter(binding.ReadCenterPose),
    captureAdaptive:(preparation,previous,token)=>motion.CaptureExtensionAsync(
        continuationBudgetSeconds,preparation,previous,token)));
}
catch(System.Exception ex)
{
    // Reports the failure, writes an error event and completes the recording before rethrowing, so
    // the session is closed whichever step failed.
    diagnostics.ReportFailure(ex,"HostSetupFailed");
    recorder?.Write("recording_error",new{stage="runtime-construction",error=ex.ToString()},essential:true);
    recorder?.Complete("runtime-construction-failed");
    throw;
}
}

/// <summary>Adapts the host's synchronous lock and leave callbacks to the task authorization contract.</summary>
private sealed class Authorization:IAckermannAuthorization
{
    /// <summary>
    /// Callbacks supplied by the host; the constructor rejects null for either one.
    /// </summary>
    private readonly System.Func<int,bool> tryLock;
    private readonly System.Action<int> leave;

    internal Authorization(System.Func<int,bool> tryLock,System.Action<int> leave)
    {
        this.tryLock=tryLock??throw new System.ArgumentNullException(nameof(tryLock));
        this.leave=leave??throw new System.ArgumentNullException(nameof(leave));
    }

    /// <summary>
    /// The token is checked once, before the synchronous call. A cancellation requested during
    /// tryLock is not observed, and its result is returned as an already completed task.
    /// </summary>
    public System.Threading.Tasks.Task<bool> TryLockAsync(int id,System.Threading.CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return System.Threading.Tasks.Task.FromResult(tryLock(id));
    }

    /// <summary>
    /// Same pattern: the token is checked first, then leave runs synchronously and a completed task
    /// is returned.
    /// </summary>
    public System.Threading.Tasks.Task LeaveAsync(int id,System.Threading.CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        leave(id);
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
}
}
