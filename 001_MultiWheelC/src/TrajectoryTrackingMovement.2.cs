/*
 * Runs a trajectory on a four-wheel steered MultiWheelChassis as one movement. Get first fills
 * each parameter from its override or from the pilot config, then validates the result. It fixes
 * one motion direction relative to the body, either given or derived from the trajectory, and
 * steers the wheels to that direction with PrepareWheelsForward. Next it builds a state provider,
 * a lateral controller, a PID longitudinal controller, a GCP allocator and a GCP executor, and
 * wires them into a ParkingGeometricController. The controller is stepped once per enumeration
 * step with measured elapsed time until it reports Completed. A fault, an unexpected stop or the
 * timeout throws instead. The wheels can optionally be turned back to the car heading afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CommonUsage.Chassis;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using GallaZa.Shared;
using MultiWheelC.StateEstimation;
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.Control.Lateral;
using MultiWheelC.Control.Longitudinal;
using MultiWheelC.Trajectory;

namespace MultiWheelC
{
    /// <summary>
    /// 四轮舵轮轨迹跟踪动作。
    /// 横向、纵向、舵轮方向和回零分层执行；GCP 指令经分配器和执行器下发到底盘。
    /// </summary>
    public sealed class TrajectoryTrackingMovement : MovementDefinition
    {
        /// <summary>
        /// Used as two thresholds: reference speeds whose magnitude is 1e-6 m/s or less count as
        /// zero when the travel direction is resolved, and control cycles whose elapsed time is
        /// 1e-6 s or less are skipped.
        /// </summary>
        const double ReferenceSpeedDeadbandMetersPerSecond = 1e-6;
        /// <summary>
        /// 3° in radians, about 0.0524. Every moving segment of an auto-resolved trajectory must
        /// need a direction within this of the first moving segment's direction.
        /// </summary>
        const double FixedMotionDirectionToleranceRadians = 3.0 * Math.PI / 180.0;

        /// <summary>车体坐标轨迹。</summary>
        public Trajectory2D Trajectory;

        /// <summary>置空时使用配置中定义的默认状态提供方。</summary>
        public IVehicleStateProvider StateProvider;

        /// <summary>工厂方法接收底盘控制点半径（米）。</summary>
        public Func<double, ILateralController> LateralControllerFactory;

        /// <summary>每个控制周期执行后调用。</summary>
        public Action<ParkingGeometricController> CycleObserver;

        /// <summary>轨迹完成后是否把舵轮回正到车头方向。</summary>
        public bool ReturnWheelsForwardAfterCompletion = false;

        /// <summary>
        /// Each nullable override below replaces its Parking* config value when it is non-null.
        /// When it is null, Get reads the config value at the start of the movement.
        /// </summary>
        public double? StanleyCrossTrackGainPerSecond = null;
        public double? StanleyHeadingErrorGain = null;
        public double? StanleyMinimumSpeedMetersPerSecond = null;
        public bool? StanleyUsesActualSpeed = null;
        public double? StanleyCurvaturePreviewSeconds = null;
        public double? StanleyMaximumCurvaturePreviewMeters = null;
        public double? MaximumCrossTrackCorrectionRadians = null;
        public double? MaximumHeadingCorrectionRadians = null;
        public double? LongitudinalKp = null;
        public double? LongitudinalKiPerSecond = null;
        public double? LongitudinalKdSeconds = null;
        public double? MaximumIntegralCorrectionMetersPerSecond = null;
        public double? LongitudinalSpeedErrorDeadbandMetersPerSecond = null;
        public double? MaximumCommandSpeedMetersPerSecond = null;
        /// <summary>
        /// Angle overrides are in radians. The matching config values are in degrees and are
        /// converted with DegreesToRadians when used.
        /// </summary>
        public double? MaximumGcpAngleRadians = null;
        public double? MaximumGcpAngleRateRadiansPerSecond = null;

        public double? FinishDistanceMeters = null;
        public double? FinishSpeedMetersPerSecond = null;
        public double? FinishHeadingToleranceRadians = null;
        public double? TerminalBrakingPreviewMeters = null;
        public double? TerminalApproachDistanceMeters = null;
        public double? TerminalApproachGainPerSecond = null;
        public double? MaximumTerminalApproachSpeedMetersPerSecond = null;
        public double? MaximumDistanceToTrajectoryMeters = null;
        public double? ExecutionTimeoutSeconds = null;

        /// <summary>
        /// 运动坐标系相对于车体坐标系的固定方向。
        /// 默认0°，即车头方向：无论前进还是后退，底层舵轮均保持相对车体0°。
        /// </summary>
        public double? MotionDirectionInBodyRadians = 0.0;

        /// <summary>本次轨迹执行实际验证和使用的固定运动方向。</summary>
        public double? ResolvedMotionDirectionInBodyRadians { get; private set; }

        /// <summary>
        /// 当前正在执行的轨迹跟踪控制器。
        /// 执行结束后保留最后一次控制器引用。
        /// </summary>
        public ParkingGeometricController Controller { get; private set; }

        /// <summary>
        /// Get validates before touching the chassis. It yields true while it prepares the wheels,
        /// while it runs control cycles and while it returns the wheels to the front. It yields
        /// false once at the end. Setup problems, faults and timeouts are thrown rather than
        /// yielded.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            // The config is read once per Get, so config changes during a run are not picked up.
            PilotConfig config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            double stanleyCrossTrackGainPerSecond = StanleyCrossTrackGainPerSecond ?? config.ParkingStanleyCrossTrackGain;
            double stanleyHeadingErrorGain = StanleyHeadingErrorGain ?? config.ParkingStanleyHeadingGain;
            double stanleyMinimumSpeedMetersPerSecond = StanleyMinimumSpeedMetersPerSecond ?? config.ParkingStanleyMinimumSpeed;
            bool stanleyUsesActualSpeed = StanleyUsesActualSpeed ?? config.ParkingStanleyUseActualSpeed;
            double stanleyCurvaturePreviewSeconds = StanleyCurvaturePreviewSeconds ?? config.ParkingStanleyCurvaturePreviewSeconds;
            double stanleyMaximumCurvaturePreviewMeters = StanleyMaximumCurvaturePreviewMeters ?? config.ParkingStanleyMaximumCurvaturePreviewMeters;
            double maximumCrossTrackCorrectionRadians = MaximumCrossTrackCorrectionRadians ?? AngleMath.DegreesToRadians(config.ParkingMaximumCrossTrackCorrectionDegrees);
            double maximumHeadingCorrectionRadians = MaximumHeadingCorrectionRadians ?? AngleMath.DegreesToRadians(config.ParkingMaximumHeadingCorrectionDegrees);
            double longitudinalKp = LongitudinalKp ?? config.ParkingLongitudinalKp;
            double longitudinalKiPerSecond = LongitudinalKiPerSecond ?? config.ParkingLongitudinalKi;
            double longitudinalKdSeconds = LongitudinalKdSeconds ?? config.ParkingLongitudinalKd;
            double maximumIntegralCorrectionMetersPerSecond = MaximumIntegralCorrectionMetersPerSecond ?? config.ParkingMaximumIntegralCorrection;
            double maximumCommandSpeedMetersPerSecond = MaximumCommandSpeedMetersPerSecond ?? config.ParkingMaximumCommandSpeed;
            double longitudinalSpeedErrorDeadbandMetersPerSecond = LongitudinalSpeedErrorDeadbandMetersPerSecond ?? config.ParkingLongitudinalSpeedErrorDeadband;
            double maximumGcpAngleRadians = MaximumGcpAngleRadians ?? AngleMath.DegreesToRadians(config.ParkingMaximumGcpAngleDegrees);
            double maximumGcpAngleRateRadiansPerSecond = MaximumGcpAngleRateRadiansPerSecond ?? AngleMath.DegreesToRadians(config.ParkingMaximumGcpAngleRateDegreesPerSecond);
            double finishDistanceMeters = FinishDistanceMeters ?? config.ParkingFinishDistance;
            double finishSpeedMetersPerSecond = FinishSpeedMetersPerSecond ?? config.ParkingFinishSpeed;
            double finishHeadingToleranceRadians = FinishHeadingToleranceRadians ?? AngleMath.DegreesToRadians(config.ParkingFinishHeadingToleranceDegrees);
            double terminalBrakingPreviewMeters = TerminalBrakingPreviewMeters ?? config.ParkingTerminalBrakingPreview;
            double terminalApproachDistanceMeters = TerminalApproachDistanceMeters ?? config.ParkingTerminalApproachDistance;
            double terminalApproachGainPerSecond = TerminalApproachGainPerSecond ?? config.ParkingTerminalApproachGain;
            double maximumTerminalApproachSpeedMetersPerSecond = MaximumTerminalApproachSpeedMetersPerSecond ?? config.ParkingTerminalMaximumApproachSpeed;
            double maximumDistanceToTrajectoryMeters = MaximumDistanceToTrajectoryMeters ?? config.ParkingMaximumDistanceToTrajectory;
            double executionTimeoutSeconds = ExecutionTimeoutSeconds ?? config.ParkingExecutionTimeoutSeconds;
            // Fails early if Trajectory is null, the explicit direction is not finite, or the
            // timeout is not a positive finite number. Nothing has moved yet at this point.
            ValidateParameters(executionTimeoutSeconds);

            // The direction defaults to 0.0, so it is resolved from the trajectory only when the
            // caller sets it to null.
            double motionDirectionInBodyRadians = MotionDirectionInBodyRadians ?? ResolveFixedMotionDirectionInBodyRadians(Trajectory);
            // Stores the direction this run uses, so it can be read after the run.
            ResolvedMotionDirectionInBodyRadians = motionDirectionInBodyRadians;

            if (MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis is not MultiWheelChassis chassis)
            {
                throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行新版轨迹跟踪动作。");
            }

            // The wheels are steered to the motion direction before tracking starts. Each step of
            // this inner movement is passed on as one of this movement's steps.
            var wheelPreparation = new PrepareWheelsForward
            {
                DirectionRadians = motionDirectionInBodyRadians
            };
            foreach (bool keepRunning in wheelPreparation.Get())
            {
                // A false step ends preparation. Whether the wheels actually got there is judged
                // separately by Completed below.
                if (!keepRunning)
                {
                    break;
                }
                yield return true;
            }

            if (!wheelPreparation.Completed)
            {
                throw new InvalidOperationException("轨迹跟踪开始前舵轮未能稳定到达目标运动方向。");
            }

            var adapter = new GallaZa.Shared.MultiWheelChassisAdapter(chassis, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.CarNum);
            // The adapter is switched into the same motion frame that the wheels were prepared for
            // and that the executor and controller receive.
            adapter.ActivateMotionFrame(motionDirectionInBodyRadians);

            // A caller-supplied provider takes priority. Otherwise one is built from the chassis
            // and config.
            IVehicleStateProvider stateProvider = StateProvider
                ?? ParkingVehicleStateProviderFactory.Create(chassis, config);

            // Divides by 1000 to get the metres the factory and the Stanley controller take, e.g.
            // 600 becomes 0.6.
            double controlPointRadiusMeters = chassis.ControlPointRadius / 1000.0;
            ILateralController lateralController = LateralControllerFactory != null
                ? LateralControllerFactory(controlPointRadiusMeters)
                : new StanleyLateralController(
                    controlPointRadiusMeters,
                    stanleyCrossTrackGainPerSecond,
                    stanleyHeadingErrorGain,
                    stanleyMinimumSpeedMetersPerSecond,
                    stanleyUsesActualSpeed,
                    maximumCrossTrackCorrectionRadians,
                    maximumHeadingCorrectionRadians);
            // Only a factory can produce null here, because the Stanley branch always builds an
            // object.
            if (lateralController == null)
            {
                throw new InvalidOperationException("横向控制器创建委托不能返回空值。");
            }

            var longitudinalController = new PidLongitudinalController(
                longitudinalKp,
                longitudinalKiPerSecond,
                longitudinalKdSeconds,
                maximumIntegralCorrectionMetersPerSecond,
                maximumCommandSpeedMetersPerSecond,
                longitudinalSpeedErrorDeadbandMetersPerSecond);

            var gcpAllocator = new GcpCommandAllocator(maximumGcpAngleRadians);
            // The executor gets the rate limit and the motion direction, and it sends commands
            // through the adapter.
            var commandExecutor = new GcpCommandExecutor(adapter, maximumGcpAngleRateRadiansPerSecond, motionDirectionInBodyRadians);
            Controller = new ParkingGeometricController(
                stateProvider,
                lateralController,
                longitudinalController,
                gcpAllocator,
                commandExecutor,
                finishDistanceMeters,
                finishSpeedMetersPerSecond,
                finishHeadingToleranceRadians,
                maximumDistanceToTrajectoryMeters,
                terminalBrakingPreviewMeters,
                terminalApproachDistanceMeters,
                terminalApproachGainPerSecond,
                maximumTerminalApproachSpeedMetersPerSecond,
                stanleyCurvaturePreviewSeconds,
                stanleyMaximumCurvaturePreviewMeters,
                motionDirectionInBodyRadians);

            // The clock starts after wheel preparation and setup, so the execution timeout covers
            // only the tracking loop.
            var clock = Stopwatch.StartNew();
            double previousCycleSeconds = clock.Elapsed.TotalSeconds;
            ParkingGeometricController controller = Controller;

            // Start runs before the try, so the finally's Cancel covers every exit from the loop:
            // completion, thrown faults, timeout and early disposal of the enumerator.
            controller.Start(Trajectory);
            try
            {
                while (true)
                {
                    // For example, with a timeout of 60 s the first cycle that begins after 60 s
                    // throws a TimeoutException. Cancel still runs in the finally.
                    if (clock.Elapsed.TotalSeconds > executionTimeoutSeconds)
                    {
                        throw new TimeoutException($"新版轨迹跟踪超过{executionTimeoutSeconds:F1}s仍未完成。");
                    }

                    double nowSeconds = clock.Elapsed.TotalSeconds;
                    double deltaTimeSeconds = nowSeconds - previousCycleSeconds;
                    previousCycleSeconds = nowSeconds;
                    // A near-zero step is skipped without running the controller.
                    // previousCycleSeconds has already moved to now, so that sliver of time is not
                    // added to the next cycle's delta.
                    if (deltaTimeSeconds <= ReferenceSpeedDeadbandMetersPerSecond)
                    {
                        yield return true;
                        continue;
                    }

                    ParkingControlCycleResult result = controller.ExecuteCycle(deltaTimeSeconds);
                    // The observer sees the controller after every executed cycle, including the
                    // one that completes or faults.
                    CycleObserver?.Invoke(controller);

                    if (result == ParkingControlCycleResult.Completed)
                    {
                        break;
                    }
                    if (result == ParkingControlCycleResult.Faulted)
                    {
                        // Uses the controller's failure reason when it has one and a generic
                        // message otherwise, and keeps the controller's last exception as the
                        // inner exception.
                        throw new InvalidOperationException(
                            string.IsNullOrWhiteSpace(controller.LastFailureReason)
                                ? "新版轨迹跟踪控制器发生未知故障。"
                                : controller.LastFailureReason,
                            controller.LastException);
                    }
                    // Inactive before completion is treated as an error, not as a normal end.
                    if (result == ParkingControlCycleResult.Inactive)
                    {
                        throw new InvalidOperationException("新版轨迹跟踪控制器在轨迹完成前意外停止活动。");
                    }

                    yield return true;
                }
            }
            finally
            {
                controller.Cancel();
            }

            // Runs only after normal completion. Any exception above skips it.
            if (ReturnWheelsForwardAfterCompletion)
            {
                // DirectionRadians is left at its default here, unlike the preparation before
                // tracking.
                var forwardPreparation = new PrepareWheelsForward();
                foreach (bool keepRunning in forwardPreparation.Get())
                {
                    if (!keepRunning)
                    {
                        break;
                    }
                    yield return true;
                }
                if (!forwardPreparation.Completed)
                {
                    throw new InvalidOperationException("轨迹完成后舵轮未能稳定回到车头方向。");
                }
            }

            // The final false marks the end of the movement.
            yield return false;
        }

        /// <summary>
        /// Only the timeout and the direction are checked here. Trajectory may not be null.
        /// </summary>
        void ValidateParameters(double executionTimeoutSeconds)
        {
            if (Trajectory == null)
            {
                throw new InvalidOperationException("新版轨迹跟踪动作没有设置Trajectory。");
            }
            if (MotionDirectionInBodyRadians.HasValue)
            {
                NumericGuard.EnsureFinite(MotionDirectionInBodyRadians.Value, nameof(MotionDirectionInBodyRadians));
            }
            // NaN, infinity, zero and negative values are all rejected. The error is reported
            // against the ExecutionTimeoutSeconds override even when the bad value came from the
            // config.
            if (double.IsNaN(executionTimeoutSeconds) || double.IsInfinity(executionTimeoutSeconds) || executionTimeoutSeconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(ExecutionTimeoutSeconds), "轨迹跟踪超时时间必须是正有限值。");
            }
        }

        /// <summary>
        /// For each moving segment, this takes the travel yaw from the segment's geometry, turns it
        /// by π for reverse motion, and takes its difference from the mid-segment body heading. The
        /// result is the motion direction in the body frame. Every moving segment must agree with
        /// the first one within 3°. Example: from (1,0) to (0,0) at speed −0.5 with heading 0,
        /// geometricYaw is π, travelYaw normalises to 0, and the candidate is 0. Reversing with the
        /// wheels facing forward still needs 0°.
        /// </summary>
        static double ResolveFixedMotionDirectionInBodyRadians(Trajectory2D trajectory)
        {
            double? resolvedDirectionInBody = null;
            // A trajectory with fewer than two points runs no iterations and ends in the "no
            // non-zero segment" exception below.
            for (int segmentStart = 0; segmentStart < trajectory.Count - 1; segmentStart++)
            {
                TrajectoryPoint start = trajectory[segmentStart];
                TrajectoryPoint end = trajectory[segmentStart + 1];
                double signedSpeed = ResolveSegmentTravelDirection(
                    start.ReferenceSpeedMetersPerSecond,
                    end.ReferenceSpeedMetersPerSecond,
                    segmentStart);
                // Segments whose start and end speeds are both inside the deadband do not
                // constrain the direction.
                if (signedSpeed == 0.0)
                {
                    continue;
                }

                double geometricYaw = Math.Atan2(
                    end.PoseInWorld.YMeters - start.PoseInWorld.YMeters,
                    end.PoseInWorld.XMeters - start.PoseInWorld.XMeters);
                double travelYaw = signedSpeed > 0.0
                    ? geometricYaw
                    : AngleMath.NormalizeRadians(geometricYaw + Math.PI);
                // Uses the heading halfway between the segment's end headings as the body
                // orientation for the whole segment.
                double segmentHeading = AngleMath.LerpRadians(
                    start.PoseInWorld.YawRadians,
                    end.PoseInWorld.YawRadians,
                    0.5);
                double candidate = AngleMath.ShortestDifferenceRadians(travelYaw, segmentHeading);

                // Each later segment is compared with this first value, not with its neighbour, so
                // slow drift across segments still counts against the 3° limit.
                if (!resolvedDirectionInBody.HasValue)
                {
                    resolvedDirectionInBody = candidate;
                    continue;
                }

                // Example: a segment that moves the body sideways with heading 0 needs a direction
                // of magnitude π/2. After a forward segment at 0, that is a 90° difference, which
                // throws.
                double delta = Math.Abs(AngleMath.ShortestDifferenceRadians(candidate, resolvedDirectionInBody.Value));
                if (delta > FixedMotionDirectionToleranceRadians)
                {
                    throw new InvalidOperationException(
                        "轨迹无法由一个固定运动坐标系执行：" +
                        $"第{segmentStart + 1}段需要的方向与起始方向相差" +
                        $"{AngleMath.RadiansToDegrees(delta):F2}°。请拆分轨迹，或显式指定并验证MotionDirectionInBodyRadians。");
                }
            }

            if (!resolvedDirectionInBody.HasValue)
            {
                throw new InvalidOperationException(
                    "轨迹没有非零参考速度线段，无法自动确定运动坐标系方向。");
            }
            return resolvedDirectionInBody.Value;
        }

        /// <summary>
        /// Returns +1, −1 or 0 as a double. A sign change inside one segment throws. Examples:
        /// start 0.0, end −0.3 gives −1; start 0.2, end −0.1 throws; both inside the deadband gives
        /// 0.
        /// </summary>
        static double ResolveSegmentTravelDirection(
            double startSpeedMetersPerSecond,
            double endSpeedMetersPerSecond,
            int segmentStartIndex)
        {
            bool hasStartSpeed = Math.Abs(startSpeedMetersPerSecond) > ReferenceSpeedDeadbandMetersPerSecond;
            bool hasEndSpeed = Math.Abs(endSpeedMetersPerSecond) > ReferenceSpeedDeadbandMetersPerSecond;
            if (hasStartSpeed && hasEndSpeed && Math.Sign(startSpeedMetersPerSecond) != Math.Sign(endSpeedMetersPerSecond))
            {
                throw new InvalidOperationException(
                    $"轨迹第{segmentStartIndex + 1}段内参考速度发生正负切换，" +
                    "无法自动确定固定运动坐标系；请在零速点拆分动作段。");
            }
            // The start speed decides the sign whenever it is outside the deadband. The end speed
            // is used only when the start is effectively zero.
            if (hasStartSpeed)
            {
                return Math.Sign(startSpeedMetersPerSecond);
            }
            return hasEndSpeed ? Math.Sign(endSpeedMetersPerSecond) : 0.0;
        }
    }
}
