/*
 * Runs one shared path-tracking core for the fleet centre and turns each of its GCP commands into
 * a fleet-centre velocity command. ComputeCommand passes the fleet pose, twist and
 * velocity-validity flag to the core and maps its result to a fleet-level result. Only when the
 * core generates a command is it converted: it becomes a body twist at the fixed virtual control
 * point radius, is rotated by the fixed motion direction into the fleet frame, and is applied at
 * the fleet origin. Start must be called before ComputeCommand, or every cycle returns Inactive
 * with a stop command. Start and Cancel also clear the cached diagnostic state and command.
 */
using System;
using GallaZa.Shared;
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.Trajectory;

namespace MultiWheelC.Fleet
{
    /// <summary>车队控制器：复用同一套道路追踪状态机和GCP轨迹控制核心，只更换控制参考点。</summary>
    public sealed class FleetController
    {
        /// <summary>
        /// Holds all tracking state: activity, completion, failure reason, exception, projection
        /// and last GCP command. Most properties here only forward to it, so they change as soon as
        /// the core changes.
        /// </summary>
        private readonly PathTrackingCore _trackingCore;

        /// <summary>
        /// Only the radius and the motion direction are checked here. Every other threshold is
        /// passed to the core unchanged.
        /// </summary>
        public FleetController(
            ILateralController lateralController,
            ILongitudinalController longitudinalController,
            GcpCommandAllocator gcpAllocator,
            double virtualControlPointRadiusMeters,
            double finishDistanceMeters = 0.04,
            double finishSpeedMetersPerSecond = 0.02,
            double finishHeadingToleranceRadians = 0.05235987755982988,
            double maximumDistanceToTrajectoryMeters = 0.30,
            double terminalBrakingPreviewMeters = 0.02,
            double terminalApproachDistanceMeters = 0.10,
            double terminalApproachGainPerSecond = 0.8,
            double maximumTerminalApproachSpeedMetersPerSecond = 0.05,
            double curvaturePreviewSeconds = 0.2,
            double maximumCurvaturePreviewMeters = 0.12,
            double motionDirectionInFleetRadians = 0.0)
        {
            NumericGuard.EnsureFinitePositive(virtualControlPointRadiusMeters, nameof(virtualControlPointRadiusMeters));
            NumericGuard.EnsureFinite(motionDirectionInFleetRadians, nameof(motionDirectionInFleetRadians));
            VirtualControlPointRadiusMeters = virtualControlPointRadiusMeters;
            // The normalized direction is stored and also given to the core, so both use the same
            // value for the control-frame rotation.
            MotionDirectionInFleetRadians = AngleMath.NormalizeRadians(motionDirectionInFleetRadians);
            _trackingCore = new PathTrackingCore(
                lateralController,
                longitudinalController,
                gcpAllocator,
                finishDistanceMeters,
                finishSpeedMetersPerSecond,
                finishHeadingToleranceRadians,
                maximumDistanceToTrajectoryMeters,
                terminalBrakingPreviewMeters,
                terminalApproachDistanceMeters,
                terminalApproachGainPerSecond,
                maximumTerminalApproachSpeedMetersPerSecond,
                curvaturePreviewSeconds,
                maximumCurvaturePreviewMeters,
                MotionDirectionInFleetRadians);
        }

        /// <summary>当前固定的虚拟控制点半径。</summary>
        public double VirtualControlPointRadiusMeters { get; }

        /// <summary>车队中心参考速度方向。</summary>
        public double MotionDirectionInFleetRadians { get; }

        /// <summary>目标点完成距离。</summary>
        public double FinishDistanceMeters => _trackingCore.FinishDistanceMeters;

        /// <summary>目标点完成速度阈值。</summary>
        public double FinishSpeedMetersPerSecond => _trackingCore.FinishSpeedMetersPerSecond;

        /// <summary>目标点完成航向误差阈值。</summary>
        public double FinishHeadingToleranceRadians => _trackingCore.FinishHeadingToleranceRadians;

        /// <summary>允许的最大下横向距离。</summary>
        public double MaximumDistanceToTrajectoryMeters => _trackingCore.MaximumDistanceToTrajectoryMeters;

        /// <summary>终点制动预瞄距离。</summary>
        public double TerminalBrakingPreviewMeters => _trackingCore.TerminalBrakingPreviewMeters;

        /// <summary>触发终点受控靠近的剩余距离。</summary>
        public double TerminalApproachDistanceMeters => _trackingCore.TerminalApproachDistanceMeters;

        /// <summary>终点剩余距离到接近速度的比例。</summary>
        public double TerminalApproachGainPerSecond => _trackingCore.TerminalApproachGainPerSecond;

        /// <summary>终点受控靠近阶段的最大速度。</summary>
        public double MaximumTerminalApproachSpeedMetersPerSecond => _trackingCore.MaximumTerminalApproachSpeedMetersPerSecond;

        /// <summary>曲率预瞄时间。</summary>
        public double CurvaturePreviewSeconds => _trackingCore.CurvaturePreviewSeconds;

        /// <summary>曲率预瞄距离上限。</summary>
        public double MaximumCurvaturePreviewMeters => _trackingCore.MaximumCurvaturePreviewMeters;

        /// <summary>当前是否正在执行。</summary>
        public bool IsActive => _trackingCore.IsActive;

        /// <summary>最近一次是否已完成。</summary>
        public bool IsCompleted => _trackingCore.IsCompleted;

        /// <summary>最近一次失败原因。</summary>
        public string LastFailureReason => _trackingCore.LastFailureReason;

        /// <summary>最近一次内部异常；无异常时为空。</summary>
        public Exception? LastException => _trackingCore.LastException;

        /// <summary>供日志诊断使用的最近一次底盘级车队状态。</summary>
        public FleetState? LastFleetState { get; private set; }

        /// <summary>供日志诊断使用的最近一次控制坐标系轨迹投影。</summary>
        public TrajectoryProjection? LastProjection => _trackingCore.LastProjection;

        /// <summary>供日志诊断使用的最近一次控制坐标系GCP命令。</summary>
        public GcpMotionCommand? LastGcpCommand => _trackingCore.LastRequestedCommand;

        /// <summary>供日志诊断使用的最近一次车队中心速度命令。</summary>
        public FleetMotionCommand? LastCommand { get; private set; }

        /// <summary>开始沿共享轨迹控制车队中心。</summary>
        public void Start(Trajectory2D trajectory)
        {
            // The core is started first, so if it throws, the previous diagnostics are left as
            // they were. The cleared fields keep a new run from showing the last run's state or
            // command.
            _trackingCore.Start(trajectory);
            LastFleetState = null;
            LastCommand = null;
        }

        /// <summary>根据车队正式状态计算本周期车队中心命令。</summary>
        public FleetControlCycleResult ComputeCommand(
            FleetState fleetState,
            double deltaTimeSeconds,
            out FleetMotionCommand command)
        {
            // The time step is checked even when the core is inactive, so a zero or negative value
            // throws on every call.
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            // Every return path that does not generate a command leaves this stop command in the
            // out parameter.
            command = FleetMotionCommand.Stop();

            // When the core is inactive, LastFleetState and LastCommand are not touched, so they
            // still show the last active cycle.
            if (!_trackingCore.IsActive)
            {
                return FleetControlCycleResult.Inactive;
            }

            // The state is recorded before the core runs, so the diagnostics show the input of a
            // cycle that ends in completion or fault.
            LastFleetState = fleetState;

            var cycleOutput = _trackingCore.Compute(
                fleetState.FleetPoseInWorld,
                fleetState.TwistAtFleetOriginInFleet,
                fleetState.HasValidVelocityEstimate,
                deltaTimeSeconds);

            // On completion and on fault the recorded last command is the stop command, not the
            // previous motion command.
            if (cycleOutput.Result == PathTrackingCycleResult.Completed)
            {
                LastCommand = command;
                return FleetControlCycleResult.Completed;
            }

            if (cycleOutput.Result == PathTrackingCycleResult.Faulted)
            {
                LastCommand = command;
                return FleetControlCycleResult.Faulted;
            }

            // This covers any other core result, and also CommandGenerated without a command
            // value. In both cases LastCommand is left unchanged and the caller receives a stop
            // command.
            if (cycleOutput.Result != PathTrackingCycleResult.CommandGenerated || !cycleOutput.Command.HasValue)
            {
                return FleetControlCycleResult.Inactive;
            }

            try
            {
                // The conversion is inside the try so that an exception becomes a Faulted result
                // instead of leaving the method.
                var bodyTwist = GcpKinematics.ToBodyTwist(
                    cycleOutput.Command.Value,
                    VirtualControlPointRadiusMeters);
                // 控制坐标系到固定车队坐标系只是同一点的坐标解释变化。
                var fleetTwist = FrameTransform2D.TransformTwistAtSamePoint(
                    new Pose2D(0.0, 0.0, MotionDirectionInFleetRadians),
                    bodyTwist);

                // The twist is given at the fleet origin (Point2D.Zero), which is the reference
                // point the coordinator later scales and splits into member commands.
                command = new FleetMotionCommand(Point2D.Zero, fleetTwist);
                LastCommand = command;
                return FleetControlCycleResult.CommandGenerated;
            }
            catch (Exception exception)
            {
                // The failure is recorded in the core through Fail, because the coordinator reads
                // LastFailureReason after a Faulted result. The out command stays the stop command
                // set at the start of the method.
                _trackingCore.Fail($"车队中心GCP命令转换异常：{exception.Message}", exception);
                LastCommand = command;
                return FleetControlCycleResult.Faulted;
            }
        }

        /// <summary>取消执行并清除车队控制器输出。</summary>
        public void Cancel()
        {
            // Cancelling the core makes IsActive follow the core's state. The diagnostic fields
            // are then cleared in the same way Start clears them.
            _trackingCore.Cancel();
            LastFleetState = null;
            LastCommand = null;
        }
    }
}
