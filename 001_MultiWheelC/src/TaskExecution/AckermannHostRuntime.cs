/*
 * Builds the AckermannQueueRuntime for the single-vehicle AckermannGo task from the host's static
 * pilot definition, configuration and chassis. Create wraps the caller's cancellation check so
 * that a motion reset also cancels, optionally starts a motion recording, and validates the host
 * and the planning vehicle. It then logs the effective parameters and wires the planner, motion
 * executor, lock authorization and station-arrival evidence into the runtime. Any failure during
 * construction is reported and closes the recording before the exception is rethrown.
 * AckermannStationEvidence treats a segment as clear once the measured business pose lies within a
 * squared distance tolerance of the segment target.
 */
using ClumsyDance;
using CommonUsage.Chassis;
using Newtonsoft.Json;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.CoarsePath;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.ControllerIntegration;
using CarChassis = CommonUsage.Chassis.MultiWheelChassis;
using PilotConfig = MultiWheelC.PilotConfig;

namespace MultiWheelC.TaskExecution;

public static class AckermannHostRuntime {
    public static AckermannDiagnosticLog CreateDiagnostics() => CreateDiagnostics(false);
    /// <summary>
    /// The detailed-logging flag is read through a delegate on each query, so later changes to
    /// AckermannDetailedLoggingEnabled take effect. Volatile.Read gives cross-thread visibility,
    /// and the flag reads false while configuration is not yet initialized.
    /// </summary>
    internal static AckermannDiagnosticLog CreateDiagnostics(bool printProgressWithoutDetails)
        => new AckermannDiagnosticLog(() => { var c = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf; return c is not null && Volatile.Read(in c.AckermannDetailedLoggingEnabled); }){ PrintProgressWithoutDetails = printProgressWithoutDetails };

    public static AckermannQueueRuntime Create(
        Func<int, bool> tryLock,
        Action<int> leave,
        Func<bool>? hostCancellationRequested = null,
        AckermannDiagnosticLog? diagnosticLog = null) {
        var diagnostics = diagnosticLog ?? CreateDiagnostics();
        var mission = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        // Snapshots the reset version at construction, or 0 without a mission, so that any later
        // reset can be detected by comparison.
        var missionResetVersion = mission?.MotionResetVersion ?? 0;
        var externalCancellation = hostCancellationRequested;
        // The caller's delegate is captured in externalCancellation before the parameter is
        // reassigned, otherwise the new lambda would call itself. Example: with version 3 captured
        // and the mission later at 4, cancellation reports true even after MotionResetPending
        // clears.
        hostCancellationRequested = () => mission.MotionResetPending || mission.MotionResetVersion != missionResetVersion || externalCancellation?.Invoke() == true;
        var chassis = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Chassis as CarChassis;
        // Configuration is checked before the try block, so this failure occurs before any
        // recording exists and is not routed through ReportFailure.
        var config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf ?? throw new InvalidOperationException("AckermannGo requires initialized configuration.");
        MotionRecording? recording = null;
        // The recording is created before the try block so the catch handler can write the error
        // and complete the session.
        if (config.MotionRecordingEnabled) {
            recording = new MotionRecording(Path.Combine(AppContext.BaseDirectory, "PNClogs", "motion-recordings"), message => diagnostics.Warn("RecordingNotice", message));
            diagnostics.AttachRecording(recording);
            recording.Write("task_started", new { kind = "AckermannGo", referenceFrame = "detour" }, true);
            diagnostics.Info("RecordingStarted", $"任务=AckermannGo；会话={recording.SessionId}；目录={recording.DirectoryPath}；每控制周期采集，后台保存；不代表零性能开销");
        }
        try {
            // This host check sits inside the try block, so a missing mission or chassis, or a
            // CarNum that is not positive, is reported and the recording is closed.
            if (mission is null || chassis is null || !(mission.CarNum > 0)) throw new InvalidOperationException("AckermannGo requires the initialized parking robot host.");
            var planner = TaskPlanningConfiguration.CreateForAckermann(config);
            diagnostics.Info("TaskConfiguration", $"参数组=AckermannGo；来源=PilotConfig.AckermannTask及既有单车控制参数；" +
                $"站点预算(s)={config.AckermannStationPlanningBudgetSeconds}；H预算(s)={config.AckermannContinuationBudgetSeconds}；" +
                $"最小转弯半径(m)={config.AckermannPlanningMinimumTurningRadiusMeters}；最大命令速度(m/s)={config.ParkingMaximumCommandSpeed}；" +
                $"规划前进/倒车上限(m/s)={planner.Longitudinal.MaximumForwardSpeedMetersPerSecond}/{planner.Longitudinal.MaximumReverseSpeedMetersPerSecond}；" +
                $"锁点释放到站位置容差(m)={config.AckermannLockReleaseArrivalPositionToleranceMeters}；" +
                $"密集段提前退锁={config.AckermannEarlyLockReleaseEnabled}");
            var vehicle = CreatePlanningVehicle(
                config.TaskPlanningVehicleLengthMeters,
                config.TaskPlanningVehicleWidthMeters,
                config.AckermannPlanningMinimumTurningRadiusMeters);
            diagnostics.Info("PlanningVehicle",
                $"任务=AckermannGo；尺寸来源=PilotConfig.TaskPlanning；" +
                $"规划长(m)={vehicle.LengthMeters}；规划宽(m)={vehicle.WidthMeters}；不读取或写入宿主CarLength/CarWidth");
            // One tolerance feeds both the station-arrival check and the early lock-release
            // prediction, so both decisions use the same arrival distance.
            var lockReleaseArrivalPositionToleranceMeters = config.AckermannLockReleaseArrivalPositionToleranceMeters;
            var stationEvidence = new AckermannStationEvidence(lockReleaseArrivalPositionToleranceMeters);
            // The heading limit is converted from degrees to radians, e.g. 5° becomes about 0.0873
            // rad. The curvature limit is passed through unchanged.
            var roadJoinTolerance = new AckermannRoadJoinTolerance(
                config.AckermannRoadJoinMaximumHeadingDifferenceDegrees * Math.PI / 180.0,
                config.AckermannRoadJoinMaximumCurvatureDifferencePerMeter);
            diagnostics.Info("LateralPlanningConfiguration", $"任务=AckermannGo；混合接头匹配航向/曲率={config.TaskPlanningMatchFixedSectionDerivatives}；{TaskPlanningConfiguration.Describe(planner)}");
            var motion = new AckermannVehicleMotionExecutor(chassis, config, null, diagnostics, recording);
            var continuationBudget = config.AckermannContinuationBudgetSeconds;
            var authorization = new Authorization(tryLock, leave);
            var planningExecutor = motion;
            var emPlanner = new AckermannEmPlanner(
                vehicle,
                planner,
                "parking-detour",
                new EmPlanningService(new OsqpNativeSolver(), diagnostics),
                roadJoinTolerance,
                message => diagnostics.Info("PlanningCorridor", message),
                config.TaskPlanningMatchFixedSectionDerivatives,
                recording);
            // Binds the evidence instance's method, so every source-clear query uses the arrival
            // tolerance fixed above.
            Func<AckermannSegment, AckermannExecutionState, bool> sourceClear = stationEvidence.IsSourceClear;
            var externalCancellationRequested = hostCancellationRequested;
            var finishHeadingTolerance = config.ParkingFinishHeadingToleranceDegrees * Math.PI / 180.0;
            var stationPlanningBudget = config.AckermannStationPlanningBudgetSeconds;
            var startMaximumDistanceMeters = config.AckermannPlanningStartMaximumDistanceMeters;
            var roadJoinToleranceForStart = roadJoinTolerance;
            // Arguments are positional, so their order must match the constructor exactly. When
            // early release is enabled, the predicate moves the station's route position back by
            // the arrival tolerance before asking the executor, e.g. 12.0 m with 0.1 m becomes
            // 11.9 m. Extension capture always uses the continuation budget.
            return new AckermannQueueRuntime(
                authorization,
                planningExecutor,
                emPlanner,
                sourceClear,
                externalCancellationRequested,
                null,
                null,
                finishHeadingTolerance,
                stationPlanningBudget,
                continuationBudget,
                startMaximumDistanceMeters,
                roadJoinToleranceForStart,
                null,
                null,
                diagnostics,
                config.AckermannRoadJoinMaximumTransitionHeadingDifferenceDegrees * Math.PI / 180.0,
                recording,
                config.AckermannStartAlignmentHeadingToleranceDegrees * Math.PI / 180.0,
                config.AckermannRoadTurningRadiusWarningMeters,
                vehicle.MinimumTurningRadiusMeters!.Value,
                () => MotionOwnershipCoordinator.AcquireSingle(mission),
                null,
                config.AckermannStartApproachEnabled,
                config.AckermannEarlyLockReleaseEnabled
                    ? (stationRouteS, wait, preparation) => motion.WouldMissContinuationAfterRelease(
                        stationRouteS - lockReleaseArrivalPositionToleranceMeters,
                        wait,
                        preparation)
                    : null,
                (preparation, previous, token) => motion.CaptureExtensionAsync(continuationBudget, preparation, previous, token));
        }
        catch (Exception ex) {
            // The catch block reports the failure, records it and completes the recording. The
            // bare throw then rethrows the original exception with its stack intact.
            diagnostics.ReportFailure(ex, "HostSetupFailed");
            recording?.Write("recording_error", new { stage = "runtime-construction", error = ex.ToString() }, true);
            recording?.Complete("runtime-construction-failed");
            throw;
        }
    }
    /// <summary>
    /// Only the turning radius constrains curvature here: MaximumCurvaturePerMeter stays null and
    /// the safety margin is zero, so footprint clearance rests on the configured length and width
    /// alone.
    /// </summary>
    private static VehicleParameters CreatePlanningVehicle(
        double lengthMeters,
        double widthMeters,
        double minimumTurningRadiusMeters) {
        if (!Positive(lengthMeters)) throw new ArgumentOutOfRangeException("TaskPlanningVehicleLengthMeters", lengthMeters, "任务规划单车外形长度(m)必须为有限正值。");
        if (!Positive(widthMeters)) throw new ArgumentOutOfRangeException("TaskPlanningVehicleWidthMeters", widthMeters, "任务规划单车外形宽度(m)必须为有限正值。");
        // The reciprocal check rejects radii so small that 1/r overflows, e.g. 1e-320 gives
        // infinity even though the radius itself is finite and positive.
        if (!Positive(minimumTurningRadiusMeters) || !Positive(1.0 / minimumTurningRadiusMeters)) throw new ArgumentOutOfRangeException("AckermannPlanningMinimumTurningRadiusMeters", "Planning minimum turning radius and its reciprocal must be finite and positive.");
        return new VehicleParameters {
            LengthMeters = lengthMeters,
            WidthMeters = widthMeters,
            SafetyMarginMeters = 0,
            MaximumCurvaturePerMeter = null,
            MinimumTurningRadiusMeters = minimumTurningRadiusMeters,
        };
    }
    /// <summary>
    /// Rejects NaN and both infinities, and returns false for zero and negative values.
    /// </summary>
    private static bool Positive(double x) => !double.IsNaN(x) && !double.IsInfinity(x) && x > 0;
    /// <summary>
    /// Adapts the synchronous host lock callbacks to the async interface. The token is checked only
    /// before the callback runs, so an operation that has started is not interrupted.
    /// </summary>
    private sealed class Authorization : IAckermannAuthorization {
        private readonly Func<int, bool> tryLock; private readonly Action<int> leave;
        public Authorization(Func<int, bool> tryLock, Action<int> leave) { this.tryLock = tryLock ?? throw new ArgumentNullException(nameof(tryLock)); this.leave = leave ?? throw new ArgumentNullException(nameof(leave)); }
        public Task<bool> TryLockAsync(int id, CancellationToken ct) { ct.ThrowIfCancellationRequested(); return Task.FromResult(tryLock(id)); }
        public Task LeaveAsync(int id, CancellationToken ct) { ct.ThrowIfCancellationRequested(); leave(id); return Task.CompletedTask; }
    }
}
public sealed class AckermannStationEvidence {
    private readonly double releaseArrivalToleranceSquared;
    /// <summary>
    /// Defaults to a 0.1 m arrival radius. NaN, infinity, zero and negative values throw.
    /// </summary>
    public AckermannStationEvidence(double lockReleaseArrivalPositionToleranceMeters = 0.1) {
        if (!double.IsFinite(lockReleaseArrivalPositionToleranceMeters) || lockReleaseArrivalPositionToleranceMeters <= 0) throw new ArgumentOutOfRangeException(nameof(lockReleaseArrivalPositionToleranceMeters));
        // The tolerance is stored squared so the distance test avoids a square root.
        releaseArrivalToleranceSquared = lockReleaseArrivalPositionToleranceMeters * lockReleaseArrivalPositionToleranceMeters;
    }
    public bool IsSourceClear(AckermannSegment segment, AckermannExecutionState measured) {
        // A missing segment, measurement or business pose counts as not clear, so the source is
        // never reported clear without a measured pose.
        if (segment is null || measured?.BusinessPose is null) return false;
        var pose = measured.BusinessPose;
        var dx = pose.XMeters - segment.TargetXMeters; var dy = pose.YMeters - segment.TargetYMeters;
        // The boundary is inclusive. Example: with a 0.1 m tolerance the limit is 0.01, and dx
        // 0.06 with dy 0.08 gives 0.0036 + 0.0064 = 0.01, which counts as clear.
        return dx * dx + dy * dy <= releaseArrivalToleranceSquared;
    }
}
