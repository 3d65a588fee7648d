/*
 * Follows a 2D trajectory as a resettable motion, closing the loop each cycle between pose and
 * velocity feedback and a pose-tracking controller whose command goes to the chassis.
 * RunBeforeReset may run only once per instance. While it runs, another caller can hand over a
 * replacement trajectory through RequestTrajectoryUpdate, and the loop picks it up on its next
 * cycle. A shared lock guards the pending trajectory and the started and ended flags, so a
 * replacement cannot slip in between the goal check and the switch to the ended state. Once the
 * chassis has been obtained, every exit path calls Stop on it.
 */
using System;
using System.Collections.Generic;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC
{
    /// <summary>
    /// 本地2D轨迹跟踪Movement。
    /// 每个运行周期都重新读取车体姿态与实际速度、调用
    /// PoseTrackingController并把底盘速度写回。
    /// 未设置线速度上限时使用默认 0.3 m/s。
    /// </summary>
    public sealed class TrajectoryTrackingMovement : MovementDefinition
    {
        private const double DefaultMaximumLinearSpeedMetersPerSecond = 0.3;

        private readonly Trajectory2D _trajectory;
        private readonly Func<Pose2D> _readBodyPose;
        /// <summary>
        /// Guards _pendingTrajectory, _hasStarted and _hasEnded, which both the tracking loop and
        /// RequestTrajectoryUpdate touch.
        /// </summary>
        private readonly object _updateLock = new object();
        private readonly DetourJumpRecorder _detourJumpRecorder = new DetourJumpRecorder();
        /// <summary>
        /// Holds only the newest request; a second request made before the loop takes the first one
        /// replaces it.
        /// </summary>
        private Trajectory2D? _pendingTrajectory;
        private bool _hasStarted;
        private bool _hasEnded;

        /// <summary>
        /// 显式关闭启动底盘安全停止；仅用于已准备进入目标轨迹的连续换段。
        /// </summary>
        public bool SoftStart { get; set; }
        internal MotionDiagnosticLogger? Diagnostics { get; set; }

        /// <summary>
        /// 底盘最终体坐标x/y速度上限（米/秒）。≤0 时使用默认值。
        /// </summary>
        public double MaximumLinearSpeedMetersPerSecond { get; set; }
        /// <summary>
        /// Read once at start and must be finite; zero or less turns the terminal timeout off.
        /// </summary>
        public double TerminalTimeoutSeconds { get; set; } = 10.0;

        public TrajectoryTrackingMovement(
            Trajectory2D trajectory,
            Func<Pose2D> readBodyPose)
        {
            _trajectory = trajectory ?? throw new ArgumentNullException(nameof(trajectory));
            _readBodyPose = readBodyPose ?? throw new ArgumentNullException(nameof(readBodyPose));
        }

        /// <summary>
        /// 请求在运行中切换后续路程的目标轨迹。
        /// 动作已结束时返回false；调用方必须另行创建新实例。
        /// </summary>
        public bool RequestTrajectoryUpdate(Trajectory2D trajectory)
        {
            if (trajectory is null) throw new ArgumentNullException(nameof(trajectory));
            lock (_updateLock)
            {
                // Once the loop has ended, nothing will take the trajectory, so false tells the
                // caller it was dropped.
                if (_hasEnded) return false;
                _pendingTrajectory = trajectory;
                return true;
            }
        }

        public override IEnumerable<bool> Get()
            => MultiWheelPilotDefinition.Self.RunResettableMotion(RunBeforeReset());

        private IEnumerable<bool> RunBeforeReset()
        {
            lock (_updateLock)
            {
                if (_hasStarted)
                    throw new InvalidOperationException("同一个轨迹动作只能执行一次，请为新任务创建新实例。");
                _hasStarted = true;
            }

            MultiWheelChassisAdapter? motionChassis = null;
            try
            {
                PilotDefinition pilot = MultiWheelPilotDefinition.Self
                    ?? throw new InvalidOperationException("C层尚未初始化。");
                motionChassis = pilot.MotionChassis
                    ?? throw new InvalidOperationException("底盘尚未初始化。");

                if (!SoftStart)
                {
                    // 启动时先停止底盘并等待电机反馈。
                    motionChassis.Stop();
                    foreach (bool next in pilot.WaitForMotorFeedback()) yield return next;
                }
                // Checks velocity feedback before the controller is built; the value is discarded,
                // but invalid feedback throws here and the finally block stops the chassis.
                ReadActualVelocity(pilot);

                double terminalTimeoutSeconds = TerminalTimeoutSeconds;
                if (!double.IsFinite(terminalTimeoutSeconds))
                    throw new ArgumentOutOfRangeException(nameof(TerminalTimeoutSeconds), "终点收尾超时须为有限数；≤0 表示不启用。");
                bool enableTerminalTimeout = terminalTimeoutSeconds > 0.0;
                PoseTrackingOptions options = pilot.CreateSingleVehicleTrackingOptions();
                double maxLinear = MaximumLinearSpeedMetersPerSecond > 0.0
                    ? MaximumLinearSpeedMetersPerSecond
                    : DefaultMaximumLinearSpeedMetersPerSecond;
                var controller = new PoseTrackingController(
                    maxLinear, 0.2, 0.2, options);
                // A trajectory requested before the start takes precedence over the one given to
                // the constructor.
                Trajectory2D referenceTrajectory = TakePendingTrajectory() ?? _trajectory;
                controller.Start(referenceTrajectory);
                Diagnostics?.RecordTrajectory(referenceTrajectory, "TrajectoryTracking", "ReferenceStarted");

                // 先yield返回，由下一次MoveNext携带新的反馈生成控制命令。
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var terminalClock = new System.Diagnostics.Stopwatch();
                while (true)
                {
                    yield return true;

                    double dt = clock.Elapsed.TotalSeconds;
                    clock.Restart();
                    // A non-positive interval skips the whole cycle, so the controller is never
                    // called with a dt of zero.
                    if (dt <= 0.0) continue;

                    // The loop writes to the adapter captured at start; if the pilot has since
                    // replaced it, that adapter is stale, so tracking aborts.
                    if (!ReferenceEquals(pilot.MotionChassis, motionChassis))
                        throw new InvalidOperationException("跟踪期间底盘已重新初始化。");

                    Twist2D actualVelocity = ReadActualVelocity(pilot);
                    Trajectory2D? updatedTrajectory = TakePendingTrajectory();
                    // Only a replacement longer by more than a micrometre counts as an extension
                    // that can restart the terminal timeout.
                    bool extendsTrajectory = updatedTrajectory is not null && updatedTrajectory.TotalLengthMeters > referenceTrajectory.TotalLengthMeters + 1e-6;
                    if (updatedTrajectory is not null)
                    {
                        controller.UpdateReference(updatedTrajectory);
                        referenceTrajectory = updatedTrajectory;
                        Diagnostics?.RecordTrajectory(referenceTrajectory, "TrajectoryTracking", "ReferenceUpdated");
                    }

                    Pose2D actualPose = _readBodyPose();
                    // Detour jumps are observed only while the config flag is on; while it is off,
                    // the recorder is reset on every cycle.
                    if (MultiWheelPilotDefinition.Conf?.RecordDetourJump == true)
                        _detourJumpRecorder.Observe(pilot, DetourPoseReader.ReadSample(), actualVelocity);
                    else _detourJumpRecorder.Reset();
                    Twist2D command = controller.Compute(actualPose, actualVelocity, hasFeedback: true, dt);
                    // 轨迹被延长且尚未进入终点收敛、剩余距离仍超过收敛距离时，重新计算收尾时间。
                    if (extendsTrajectory && !controller.IsInTerminalApproach && controller.LastProjection?.RemainingDistanceMeters > options.TerminalApproachDistanceMeters)
                        terminalClock.Reset();
                    // Start has no effect on a running stopwatch, so the clock accumulates from
                    // the first terminal-approach cycle and keeps running until an extension
                    // resets it. For example, entering at 3 s with a 10 s timeout throws at about
                    // 13 s.
                    if (enableTerminalTimeout && controller.IsInTerminalApproach) terminalClock.Start();
                    bool completed;
                    lock (_updateLock)
                    {
                        // 在同一锁内确认没有待切换的新轨迹，才允许进入终态。
                        completed = controller.IsGoalReached && _pendingTrajectory is null;
                        if (completed) _hasEnded = true;
                    }
                    // The timeout can fire only when the goal was not confirmed in this cycle; the
                    // exception leaves through finally, which stops the chassis.
                    if (enableTerminalTimeout && !completed && terminalClock.Elapsed.TotalSeconds >= terminalTimeoutSeconds)
                        throw new TimeoutException($"轨迹终点收尾超过 {terminalTimeoutSeconds:g} 秒，未能到达并停稳，已停止动作。");
                    // On completion no command is sent; the Stop in the finally block is the last
                    // write to the chassis.
                    string status = completed
                        ? "GoalReached"
                        : motionChassis.Update(command, dt).ToString();
                    Diagnostics?.RecordTracking("TrajectoryTracking", dt, actualPose, actualVelocity, command, controller, referenceTrajectory, status, "Body");
                    if (completed) break;
                }
            }
            finally
            {
                lock (_updateLock)
                {
                    // Marking the motion as ended here makes any later RequestTrajectoryUpdate
                    // return false, including after an exception or early disposal.
                    _hasEnded = true;
                    _pendingTrajectory = null;
                }
                // 无论正常还是异常，都向底盘发送零速
                motionChassis?.Stop();
            }
        }

        private Trajectory2D? TakePendingTrajectory()
        {
            lock (_updateLock)
            {
                // Taking and clearing happen under one lock, so each requested trajectory is
                // applied at most once.
                Trajectory2D? r = _pendingTrajectory;
                _pendingTrajectory = null;
                return r;
            }
        }

        /// <summary>
        /// 控制器使用的是车体实际速度反馈。
        /// </summary>
        private static Twist2D ReadActualVelocity(PilotDefinition pilot)
        {
            // If any of these checks fails, it throws; the tracking loop does not catch this, so
            // the motion ends and the chassis is stopped.
            pilot.RequireFreshMotorFeedback();
            if (!pilot.ActualBodyVelocityValid
                || !float.IsFinite(pilot.ActualBodyVx)
                || !float.IsFinite(pilot.ActualBodyVy)
                || !float.IsFinite(pilot.ActualBodyOmega))
                throw new InvalidOperationException("车体实际速度反馈无效，已停止轨迹跟踪。");

            return new Twist2D(
                pilot.ActualBodyVx,
                pilot.ActualBodyVy,
                pilot.ActualBodyOmega);
        }
    }
}
