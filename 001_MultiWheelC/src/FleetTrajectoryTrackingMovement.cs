/*
 * Drives a two-vehicle fleet along a 2D reference trajectory from the leader vehicle, as a
 * coroutine that yields once per control cycle. A run checks its timeouts, the pilot's fleet
 * runtime and the leader role, then starts a pose-tracking controller on a queued update or the
 * constructor's trajectory and asks the fleet to start. Each cycle it reads the fleet pose through
 * the supplied delegate, moves the leader's measured body twist to the fleet-frame origin, and
 * submits the controller's velocity to the fleet. Other threads can swap the reference through
 * RequestTrajectoryUpdate, and one lock guards the pending slot, the started flag and the closed
 * flag. Once the goal is reached with nothing pending, the run requests a stop and waits for the
 * fleet's stop confirmation.
 */
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Fleet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC
{
    public sealed class FleetTrajectoryTrackingMovement : MovementDefinition
    {
        /// <summary>
        /// Fallback reference, used at start only when no update is already queued.
        /// </summary>
        private readonly Trajectory2D _trajectory;
        private readonly Func<Pose2D> _readFleetPose;
        private readonly double _maximumLinearSpeed;
        private readonly object _updateLock = new();
        /// <summary>
        /// Holds only the newest requested reference; a later request overwrites one not yet taken,
        /// and null means nothing is pending.
        /// </summary>
        private Trajectory2D _pendingTrajectory;
        private bool _hasStarted;
        /// <summary>
        /// Once set, RequestTrajectoryUpdate returns false; it is set when the goal is finalized
        /// and again when the run exits for any reason.
        /// </summary>
        private bool _updatesClosed;

        /// <summary>
        /// Both timeouts are copied when a run starts, so writing them afterwards does not affect
        /// that run.
        /// </summary>
        public double TimeoutSeconds = 120.0;
        public double StopTimeoutSeconds = 5.0;
        internal MotionDiagnosticLogger Diagnostics { get; set; }

        public FleetTrajectoryTrackingMovement(Trajectory2D trajectory, Func<Pose2D> readFleetPose,
            double maximumLinearSpeedMetersPerSecond)
        {
            _trajectory = trajectory ?? throw new ArgumentNullException(nameof(trajectory));
            _readFleetPose = readFleetPose ?? throw new ArgumentNullException(nameof(readFleetPose));
            // Accepted range is (0, 1] m/s: 1.0 passes, while 1.01, 0, NaN and infinities throw.
            if (!double.IsFinite(maximumLinearSpeedMetersPerSecond) ||
                maximumLinearSpeedMetersPerSecond <= 0.0 ||
                maximumLinearSpeedMetersPerSecond > 1.0)
                throw new ArgumentOutOfRangeException(nameof(maximumLinearSpeedMetersPerSecond),
                    "跟踪速度上限须大于0且不超过1m/s。");
            _maximumLinearSpeed = maximumLinearSpeedMetersPerSecond;
        }

        /// <summary>
        /// 请求更新车队轨迹参考。该方法线程安全；动作结束后不再接受更新并返回false。
        /// </summary>
        public bool RequestTrajectoryUpdate(Trajectory2D trajectory)
        {
            if (trajectory is null) throw new ArgumentNullException(nameof(trajectory));
            lock (_updateLock)
            {
                if (_updatesClosed) return false;
                _pendingTrajectory = trajectory;
                return true;
            }
        }

        /// <summary>
        /// Takes and clears the slot in one locked step, so each queued reference is applied at
        /// most once.
        /// </summary>
        private Trajectory2D TakePendingTrajectory()
        {
            lock (_updateLock)
            {
                var value = _pendingTrajectory;
                _pendingTrajectory = null;
                return value;
            }
        }

        /// <summary>
        /// Called before starting and on every cycle of both loops; any failure aborts the run
        /// through the finally block.
        /// </summary>
        private static void EnsureFeedback(PilotDefinition pilot)
        {
            pilot.RequireFreshMotorFeedback();
            if (pilot.ClampMotionAllowedFromC || !pilot.ActualBodyVelocityValid ||
                !float.IsFinite(pilot.ActualBodyVx) || !float.IsFinite(pilot.ActualBodyVy) ||
                !float.IsFinite(pilot.ActualBodyOmega))
                throw new InvalidOperationException("夹臂许可被打开或车体实际速度反馈无效。");
        }

        /// <summary>
        /// Expresses the leader's body twist in fleet axes using its yaw, then shifts the linear
        /// part to the fleet origin by adding omega cross (origin minus leader). Example: leader at
        /// (1, 0), yaw 0, body twist (0, 0, 0.5) gives (0, -0.5, 0.5).
        /// </summary>
        private static Twist2D ReadFleetVelocity(PilotDefinition pilot, Pose2D leaderInFleet)
        {
            var leaderTwist = FrameTransform2D.TransformTwistAtSamePoint(
                leaderInFleet.YawRadians,
                new Twist2D(pilot.ActualBodyVx, pilot.ActualBodyVy, pilot.ActualBodyOmega));
            var omega = leaderTwist.OmegaRadiansPerSecond;
            return new Twist2D(
                leaderTwist.VxMetersPerSecond + omega * leaderInFleet.YMeters,
                leaderTwist.VyMetersPerSecond - omega * leaderInFleet.XMeters,
                omega);
        }

        public override IEnumerable<bool> Get()
        {
            return MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                .RunResettableMotion(RunBeforeReset());
        }

        /// <summary>
        /// As an iterator, none of these checks run until enumeration begins.
        /// </summary>
        private IEnumerable<bool> RunBeforeReset()
        {
            lock (_updateLock)
            {
                if (_hasStarted)
                    throw new InvalidOperationException("同一个车队轨迹动作只能执行一次，请为新任务创建新实例。");
                _hasStarted = true;
            }

            FleetRuntime fleet = null;
            var requestedStop = false;
            var timeout = TimeoutSeconds;
            var stopTimeout = StopTimeoutSeconds;
            if (!double.IsFinite(timeout) || timeout <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(TimeoutSeconds), "跟踪超时须为有限正数。");
            if (!double.IsFinite(stopTimeout) || stopTimeout <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(StopTimeoutSeconds), "停车确认超时须为有限正数。");

            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            // The pilot must be the layout's leader, and the fleet must be Idle, Ready or Stopped.
            var runtime = pilot?.Fleet ?? throw new InvalidOperationException("请先在两台车启动Fleet循环。");
            var runtimeSetup = runtime.Setup ?? throw new InvalidOperationException("请先建立双车布局。");
            if (pilot.CarNum != runtime.Layout.LeaderVehicleId)
                throw new InvalidOperationException("车队轨迹动作只能由主车发起。");
            if (runtime.State is not (FleetRuntimeState.Idle or FleetRuntimeState.Ready or FleetRuntimeState.Stopped))
                throw new InvalidOperationException(
                    $"当前车队状态为{runtime.State}，请先停止会话。{runtime.LastError}");
            EnsureFeedback(pilot);

            fleet = runtime;
            var leaderInFleet = fleet.Layout.LeaderPoseInFleet;
            var controller = new PoseTrackingController(
                _maximumLinearSpeed, 0.2, 0.2, pilot.TrajectoryTrackingOptions);
            // An update queued before the run starts takes priority over the constructor's
            // trajectory.
            var trajectory = TakePendingTrajectory() ?? _trajectory;
            controller.Start(trajectory);
            Diagnostics?.RecordTrajectory(trajectory, "FleetTrajectoryTracking", "ReferenceStarted");

            // tracking counts only unpaused time and drives both the 120 s style tracking timeout
            // and the 5 s start limit; commandClock gives the interval between cycles passed to
            // the controller.
            var tracking = Stopwatch.StartNew();
            var commandClock = Stopwatch.StartNew();
            var startingFromStop = false;
            try
            {
                // Started inside try so the finally block requests a stop if anything later throws
                // or the enumerator is disposed.
                fleet.RequestStart(FleetInputSource.Automatic);
                while (true)
                {
                    yield return true;
                    var elapsed = commandClock.Elapsed.TotalSeconds;
                    commandClock.Restart();
                    // Compares references: a replaced runtime or setup aborts the run.
                    if (pilot.Fleet != fleet || fleet.Setup != runtimeSetup)
                        throw new InvalidOperationException("行驶期间车队循环或布局发生变化。");
                    var state = fleet.State;
                    if (state == FleetRuntimeState.Faulted)
                        throw new InvalidOperationException($"车队行驶失败：{fleet.LastError}");
                    EnsureFeedback(pilot);

                    // During an observation pause the fleet gets zero velocity, the tracking clock
                    // stops, and control is skipped until the state changes.
                    if (state == FleetRuntimeState.ObservationPaused)
                    {
                        tracking.Stop();
                        fleet.SubmitVelocity(Twist2D.Zero);
                        Diagnostics?.Record(
                            "FleetObservationPaused", elapsed,
                            poseSource: fleet.ObservationPauseReason);
                        continue;
                    }
                    if (!tracking.IsRunning)
                    {
                        tracking.Start();
                        Diagnostics?.Record(
                            "FleetObservationResumed", elapsed,
                            poseSource: "");
                    }

                    if (tracking.Elapsed.TotalSeconds >= timeout)
                        throw new TimeoutException($"车队轨迹跟踪超过{timeout:F1}秒，尚未到达终点。");
                    // Until the fleet reports Starting, Rotating or Translating, nothing is
                    // submitted; a later Configuring state also returns here. The 5 s limit is
                    // checked against total tracking time, not time spent in this wait.
                    if (!startingFromStop || state == FleetRuntimeState.Configuring)
                    {
                        if (state is FleetRuntimeState.Starting or FleetRuntimeState.Rotating or
                            FleetRuntimeState.Translating)
                            startingFromStop = true;
                        else
                        {
                            Diagnostics?.Record("FleetWaitingStart", elapsed);
                            if (tracking.Elapsed.TotalSeconds >= 5.0)
                                throw new TimeoutException("车队启动超过5秒，请检查两车循环和停稳反馈。");
                            continue;
                        }
                    }

                    // After startup, any other state means the fleet was stopped elsewhere, so the
                    // run ends as cancelled.
                    if (state is not (FleetRuntimeState.Starting or FleetRuntimeState.Rotating or
                        FleetRuntimeState.Translating))
                        throw new OperationCanceledException("车队行驶已被停止。");
                    // A zero interval skips the controller step rather than computing with zero
                    // time.
                    if (elapsed <= 0.0) continue;

                    var replacement = TakePendingTrajectory();
                    if (replacement is not null)
                    {
                        controller.UpdateReference(replacement);
                        trajectory = replacement;
                        Diagnostics?.RecordTrajectory(trajectory, "FleetTrajectoryTracking", "ReferenceUpdated");
                    }

                    var pose = _readFleetPose();
                    var measuredVelocity = ReadFleetVelocity(pilot, leaderInFleet);
                    var command = controller.Compute(
                        pose, measuredVelocity, pilot.ActualBodyVelocityValid, elapsed);
                    // Deciding completion and closing updates under the same lock as
                    // RequestTrajectoryUpdate means an update arriving first keeps the loop going,
                    // and one arriving after is refused with false.
                    bool finalize;
                    lock (_updateLock)
                    {
                        finalize = controller.IsGoalReached && _pendingTrajectory is null;
                        if (finalize) _updatesClosed = true;
                    }
                    Diagnostics?.RecordTracking(
                        "FleetTrajectoryTracking", elapsed, pose, measuredVelocity, command, controller,
                        trajectory, "", "FleetCenter");
                    // On completion the last computed command is not submitted; the loop exits to
                    // request a stop instead.
                    if (finalize) break;
                    fleet.SubmitVelocity(command);
                    replacement = null;
                }

                // Marked so the finally block does not request a second stop.
                fleet.RequestStop();
                requestedStop = true;
                var confirmation = Stopwatch.StartNew();
                // Waits one cycle per check for stop confirmation, failing on a runtime or layout
                // change, bad feedback, a fault, or the stop timeout.
                while (true)
                {
                    yield return true;
                    Diagnostics?.Record(
                        "FleetWaitingStop", 0.0,
                        poseSource: "Waiting for both vehicles to stop");
                    if (pilot.Fleet != fleet || fleet.Setup != runtimeSetup)
                        throw new InvalidOperationException("停车确认期间车队循环或布局发生变化。");
                    EnsureFeedback(pilot);
                    if (fleet.State == FleetRuntimeState.Faulted)
                        throw new InvalidOperationException($"车队停车失败：{fleet.LastError}");
                    if (confirmation.Elapsed.TotalSeconds >= stopTimeout)
                        throw new TimeoutException(
                            $"整队停车超过{stopTimeout:F1}秒，尚未收到两车有效停稳确认。");
                    if (fleet.IsStopConfirmed) break;
                }
            }
            finally
            {
                // Runs on normal completion, on any exception and on disposal: it refuses further
                // updates and drops any pending one.
                lock (_updateLock)
                {
                    _updatesClosed = true;
                    _pendingTrajectory = null;
                }
                // fleet is still null if validation failed before it was assigned, so no stop is
                // requested in that case.
                if (!requestedStop) fleet?.RequestStop();
            }
        }
    }
}
