/*
 * Runs a closed-loop path-following session whose reference line can be swapped while it runs.
 * Start is an iterator the owning stage enumerates: it takes the single motion-output lease, stops
 * the chassis, yields while waiting for motor feedback, then builds the controller. After that,
 * each Tick reads measured velocity and pose, applies any reference queued by
 * RequestTrajectoryUpdate, computes a command, runs the optional filter, updates the
 * terminal-phase clock and either sends the command to the chassis or holds it once the goal is
 * reached. The queued trajectory is the state shared between RequestTrajectoryUpdate and Tick.
 * Stop or ReleaseKeepingMotion ends the session for good, and a fault inside Tick stops it as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MultiWheelC.ControllerIntegration;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.CarAccess
{
    /// <summary>
    /// 入库导引阶段的动态跟踪子状态。
    /// <para>作为被子阶段持有的生成器使用：子阶段推进它的枚举后 Yield 出去，
    /// 等候下一个周期再次推进；外部随时可以用 <see cref="RequestTrajectoryUpdate"/>
    /// 提交一段用新观测重做的参考线。本类只吃参考线，一切与基准坐标系相关的
    /// 假设都在提交前由调用方处理。</para>
    /// </summary>
    internal sealed class DynamicRelativeLineTracking
        : IDisposable
    {
        /// <summary>
        /// Hard cap on the linear speed passed to the controller, whatever the caller requests.
        /// </summary>
        private const double MaximumLinearSpeedMetersPerSecond = 0.30;

        /// <summary>
        /// The requested maximum speed after the cap has been applied.
        /// </summary>
        private readonly double _maximumSpeed;
        private readonly Func<Pose2D> _readBodyPose;
        /// <summary>
        /// When set, tracking options come from CarAccessTrackingOptions with this tolerance;
        /// otherwise the pilot's single-vehicle options are used.
        /// </summary>
        private readonly float? _carAccessGoalReachPositionMm;
        /// <summary>
        /// Latest reference submitted from outside and not yet applied. Only the newest submission
        /// is kept, and Tick clears it when it applies it.
        /// </summary>
        private Trajectory2D _pendingTrajectory;
        private Trajectory2D _referenceTrajectory;
        private PoseTrackingController _controller;
        private PoseTrackingOptions _options;
        private MultiWheelChassisAdapter _motionChassis;
        private IDisposable _outputLease;
        private PilotDefinition _pilot;
        private Stopwatch _clock;
        /// <summary>
        /// Measures how long the controller has been in terminal approach. It is reset only when
        /// the reference grows and the robot is back outside the approach distance.
        /// </summary>
        private Stopwatch _terminalClock;
        private double _terminalTimeoutSeconds;
        private bool _enableTerminalTimeout;
        private bool _isReady;
        private bool _isGoalReached;
        private bool _stopped;
        private Exception _fault;

        internal MotionDiagnosticLogger Diagnostics { get; set; }
        public Func<Twist2D, Twist2D> FilterCommand { get; set; }
        public double TerminalTimeoutSeconds { get; set; } = 10.0;

        public DynamicRelativeLineTracking(
            double maximumSpeed,
            Func<Pose2D> readBodyPose = null,
            float? carAccessGoalReachPositionMm = null)
        {
            // Validation happens here in the constructor, so it takes effect immediately, unlike
            // the checks inside the Start iterator.
            if (!double.IsFinite(maximumSpeed) || maximumSpeed <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumSpeed));
            }
            if (carAccessGoalReachPositionMm.HasValue
                && (!float.IsFinite(carAccessGoalReachPositionMm.Value)
                    || carAccessGoalReachPositionMm.Value <= 0f))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(carAccessGoalReachPositionMm),
                    "钻离车到位平面容差须为正有限值(mm)。");
            }
            // For example, a request of 0.5 m/s becomes 0.30 m/s.
            _maximumSpeed = Math.Min(maximumSpeed, MaximumLinearSpeedMetersPerSecond);
            // Without a pose reader, the body pose is always reported as the origin with zero
            // heading.
            _readBodyPose = readBodyPose ?? (() => new Pose2D(0.0, 0.0, 0.0));
            _carAccessGoalReachPositionMm = carAccessGoalReachPositionMm;
        }

        /// <summary>
        /// True only after Start has been enumerated to the end and before any stop.
        /// </summary>
        public bool IsReady => _isReady && !_stopped;
        public bool IsGoalReached => _isGoalReached;

        public bool RequestTrajectoryUpdate(Trajectory2D trajectory)
        {
            if (trajectory == null) throw new ArgumentNullException(nameof(trajectory));
            // A finished or faulted session refuses new references and returns false instead of
            // throwing.
            if (_stopped || _fault != null) return false;
            _pendingTrajectory = trajectory;
            return true;
        }

        /// <summary>
        /// Because this is an iterator, none of its body runs, including the argument checks, until
        /// the caller begins enumerating it.
        /// </summary>
        public IEnumerable<bool> Start(Trajectory2D initialTrajectory)
        {
            if (initialTrajectory == null) throw new ArgumentNullException(nameof(initialTrajectory));
            if (_isReady || _stopped) throw new InvalidOperationException("跟线已启动或已结束，不能重复 Start。");
            // The property is copied once at start, so later changes do not affect this session.
            _terminalTimeoutSeconds = TerminalTimeoutSeconds;
            if (!double.IsFinite(_terminalTimeoutSeconds))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(TerminalTimeoutSeconds),
                    "终点收尾超时须为有限数；≤0 表示不启用。");
            }
            // Zero or a negative value turns the terminal timeout off.
            _enableTerminalTimeout = _terminalTimeoutSeconds > 0.0;
            _pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                ?? throw new InvalidOperationException("C层尚未初始化。");
            // Taken before any chassis command is sent. ReleaseLeaseAndController disposes it, so
            // every way out of the session gives it back.
            _outputLease = MultiWheelC.ControllerIntegration.MotionOwnershipCoordinator.AcquireSingleOutput(_pilot);
            _motionChassis = _pilot.MotionChassis
                ?? throw new InvalidOperationException("新版运动底盘尚未初始化。");
            // The chassis is stopped before waiting for feedback, so tracking always begins from a
            // stop command.
            _motionChassis.Stop();
            // Each value is passed straight to the caller's enumerator, so the wait takes one
            // caller cycle per yield.
            foreach (bool waiting in _pilot.WaitForMotorFeedback()) yield return waiting;
            // The returned velocity is discarded here. The call only makes sure fresh and valid
            // feedback exists before the controller is built, and throws otherwise.
            ReadActualVelocity(_pilot);
            _options = _carAccessGoalReachPositionMm is float reachMm
                ? CarAccessTrackingOptions.Create(reachMm)
                : _pilot.CreateSingleVehicleTrackingOptions();
            _controller = new PoseTrackingController(_maximumSpeed, 0.2, 0.2, _options);
            // A reference submitted while waiting for motor feedback takes priority over the one
            // passed to Start.
            _referenceTrajectory = TakePendingTrajectory() ?? initialTrajectory;
            _controller.Start(_referenceTrajectory);
            Diagnostics?.RecordTrajectory(_referenceTrajectory, "CarIn.Track", "ReferenceStarted");
            // Started last, so the first Tick measures its time step from the end of Start.
            _clock = Stopwatch.StartNew();
            _terminalClock = new Stopwatch();
            _isGoalReached = false;
            _isReady = true;
        }

        public void Tick()
        {
            ThrowIfFaulted();
            // Before Start finishes, or after a stop, a Tick does nothing.
            if (!_isReady || _stopped || _controller == null) return;
            try
            {
                double deltaTimeSeconds = _clock.Elapsed.TotalSeconds;
                // The clock is restarted every Tick, so each time step covers only the time since
                // the previous Tick.
                _clock.Restart();
                if (deltaTimeSeconds <= 0.0) return;
                // The session is bound to the chassis instance it started with. If the pilot has
                // replaced that chassis, the session faults.
                if (!ReferenceEquals(_pilot.MotionChassis, _motionChassis))
                {
                    throw new InvalidOperationException("跟线期间底盘已重新初始化。");
                }

                Twist2D actualVelocity = ReadActualVelocity(_pilot);
                Trajectory2D pending = TakePendingTrajectory();
                // The reference counts as extended only if the new line is more than 1e-6 m
                // longer. For example, going from 1.50 m to 1.80 m counts, while the same length
                // does not.
                bool referenceAppended = pending != null
                    && pending.TotalLengthMeters
                        > _referenceTrajectory.TotalLengthMeters + 1e-6;
                if (pending != null)
                {
                    _controller.UpdateReference(pending);
                    _referenceTrajectory = pending;
                    Diagnostics?.RecordTrajectory(
                        _referenceTrajectory, "CarIn.Track", "ReferenceUpdated");
                }

                Pose2D bodyPose = _readBodyPose();
                Twist2D command = _controller.Compute(
                    bodyPose, actualVelocity, true, deltaTimeSeconds);
                if (FilterCommand != null)
                {
                    command = FilterCommand(command);
                    if (!IsFiniteTwist(command))
                        throw new InvalidOperationException("跟线指令过滤返回了非有限速度。");
                }
                // The terminal clock restarts only when the reference has grown and the remaining
                // distance is back above the approach distance, for example 0.5 m left against 0.2
                // m. If there is no projection yet, the comparison is false and the clock is kept.
                if (referenceAppended && !_controller.IsInTerminalApproach
                    && _controller.LastProjection?.RemainingDistanceMeters
                        > _options.TerminalApproachDistanceMeters)
                {
                    _terminalClock.Reset();
                }
                // Start has no effect on a running Stopwatch, so time builds up across ticks.
                // Leaving terminal approach does not pause the clock.
                if (_enableTerminalTimeout && _controller.IsInTerminalApproach)
                {
                    _terminalClock.Start();
                }

                // A reference queued after this Tick took the pending one holds back goal-reached
                // until that reference has been applied.
                bool goalReached = _controller.IsGoalReached && _pendingTrajectory == null;
                _isGoalReached = goalReached;
                CarAccMonitor.CheckTerminal(
                    _enableTerminalTimeout, goalReached, _terminalClock, _terminalTimeoutSeconds);
                // Once the goal is reached, the command is not sent to the chassis on this Tick.
                string motionState = goalReached
                    ? "GoalReached"
                    : _motionChassis.Update(command, deltaTimeSeconds).ToString();
                Diagnostics?.RecordTracking(
                    "CarIn.Track", deltaTimeSeconds, bodyPose, actualVelocity,
                    command, _controller, _referenceTrajectory, motionState, "Body");
            }
            catch (Exception ex)
            {
                // The fault is stored before stopping. Later Ticks and ThrowIfFaulted then throw a
                // wrapper around it, and the original is rethrown here.
                _fault = ex;
                Stop();
                throw;
            }
        }

        public void ThrowIfFaulted()
        {
            if (_fault == null) return;
            throw new InvalidOperationException("动态跟线执行异常，已停止。", _fault);
        }

        /// <summary>
        /// Calling this more than once is harmless. The lease is released in finally, so it is
        /// given back even if stopping the chassis throws.
        /// </summary>
        public void Stop()
        {
            if (_stopped) return;
            _stopped = true;
            _isReady = false;
            _isGoalReached = false;
            _pendingTrajectory = null;
            try
            {
                _motionChassis?.Stop();
            }
            finally
            {
                ReleaseLeaseAndController();
            }
        }

        /// <summary>
        /// Ends the session without sending a stop to the chassis, but still gives up the output
        /// lease.
        /// </summary>
        public void ReleaseKeepingMotion()
        {
            if (_stopped) return;
            _stopped = true;
            _isReady = false;
            _isGoalReached = false;
            _pendingTrajectory = null;
            ReleaseLeaseAndController();
        }

        /// <summary>
        /// _clock is not cleared; after a stop, Tick returns before using it.
        /// </summary>
        private void ReleaseLeaseAndController()
        {
            _outputLease?.Dispose();
            _outputLease = null;
            _controller = null;
            _motionChassis = null;
            _options = null;
            _terminalClock = null;
        }

        public void Dispose() => Stop();

        private Trajectory2D TakePendingTrajectory()
        {
            var result = _pendingTrajectory;
            _pendingTrajectory = null;
            return result;
        }

        /// <summary>
        /// Throws if feedback is stale, marked invalid or contains any non-finite component;
        /// otherwise returns vx, vy and omega in the body frame.
        /// </summary>
        private static Twist2D ReadActualVelocity(PilotDefinition pilot)
        {
            pilot.RequireFreshMotorFeedback();
            if (!pilot.ActualBodyVelocityValid
                || !float.IsFinite(pilot.ActualBodyVx)
                || !float.IsFinite(pilot.ActualBodyVy)
                || !float.IsFinite(pilot.ActualBodyOmega))
            {
                throw new InvalidOperationException("车体实际速度反馈无效，已停止动态跟线。");
            }
            return new Twist2D(pilot.ActualBodyVx, pilot.ActualBodyVy, pilot.ActualBodyOmega);
        }

        /// <summary>
        /// Used to reject whatever FilterCommand returns if any component is NaN or infinite.
        /// </summary>
        private static bool IsFiniteTwist(Twist2D twist)
            => double.IsFinite(twist.VxMetersPerSecond)
                && double.IsFinite(twist.VyMetersPerSecond)
                && double.IsFinite(twist.OmegaRadiansPerSecond);
    }
}
