/*
 * Runs one under-car drive for a single pilot. BeginWorkflow claims a per-pilot gate and a motion
 * reservation. PlanAsync computes and caches a speed-capped trajectory, and Execute then runs a
 * wheel-alignment action followed by a trajectory session, both as iterators that yield per
 * control cycle. All mutable fields are guarded by the sync lock, and the planning and executing
 * flags plus the active action and session fields stop any two of these phases from overlapping.
 * Cleanup disposes the session and action first and releases the reservation and gate only after
 * both confirm their outputs are cleaned, so a failed Cleanup can be called again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CommonUsage.Chassis;
using ClumsyCore.Interfaces;
using MDCSToolBox.Clumsy.Pilot;
using MultiWheelC.ControllerIntegration;
using MultiWheelC.ControllerIntegration.Models;
using MultiWheelC.TaskDefinition;
using VehicleMotionControl.Chassis.Wheels;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.TaskExecution.UnderCar;

/// <summary>Run one single-use undercar workflow. Cleanup is retry-safe.</summary>
internal sealed class UnderCarRuntime : IUnderCarRuntime
{
    /// <summary>
    /// Keyed by PilotDefinition reference without keeping the pilot alive, so every runtime built
    /// for the same pilot object shares one gate, and only one of them can own it until its Cleanup
    /// finishes.
    /// </summary>
    private static readonly ConditionalWeakTable<PilotDefinition, WorkflowGate> WorkflowGates =
        new ConditionalWeakTable<PilotDefinition, WorkflowGate>();
    private readonly PilotDefinition pilot;
    private readonly PilotConfig configuration;
    /// <summary>
    /// Host, chassis bindings and reservation stay null until BeginWorkflow succeeds; the chassis
    /// references are captured so later speed checks can detect a rebinding.
    /// </summary>
    private VehicleControlHost? host;
    private MultiWheelChassis? chassis;
    private MultiWheelChassisAdapter? motionChassis;
    private WorkflowGate? workflowGate;
    private IDisposable? reservation;
    private VehicleControlAction? activeAction;
    private VehicleControlSession? activeSession;
    /// <summary>
    /// The only plan Execute accepts. It is cleared when a new PlanAsync starts, after a completed
    /// execution, and by Cleanup.
    /// </summary>
    private UnderCarPlan? preparedPlan;
    private double preparedMaximumSpeed;
    /// <summary>
    /// These flags feed RequireActive and the overlap checks. Closing is set at the start of
    /// Cleanup, so active work fails even while Cleanup is still retrying.
    /// </summary>
    private bool begun;
    private bool closing;
    private bool cleanupCompleted;
    private bool planning;
    private bool executing;
    private readonly object sync = new object();
    private readonly UnderCarPlanner planner = new UnderCarPlanner();

    /// <summary>Store dependencies only; controller ownership begins with <see cref="BeginWorkflow"/>.</summary>
    internal UnderCarRuntime(PilotDefinition pilot, PilotConfig configuration)
    {
        this.pilot = pilot ?? throw new ArgumentNullException(nameof(pilot));
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>Whether terminal cleanup has finished. It is safe to read after workflow faults.</summary>
    public bool CleanupCompleted { get { lock (sync) return cleanupCompleted; } }

    /// <summary>Attach to the vehicle controller for this one workflow.</summary>
    public void BeginWorkflow()
    {
        lock (sync)
        {
            // The runtime is single-use. A failed BeginWorkflow runs Cleanup, which normally sets
            // cleanupCompleted, so the runtime cannot be started again.
            if (begun || closing || cleanupCompleted)
            {
                throw new InvalidOperationException("同一个钻车运行时只能启动一次。");
            }
            // The gate lock is always taken while sync is held, here and in Cleanup, so both paths
            // lock in the same order.
            workflowGate = WorkflowGates.GetValue(pilot, _ => new WorkflowGate());
            lock (workflowGate)
            {
                // If another runtime still owns the gate, this call throws with begun still false.
                // Cleanup will not clear the other owner, because it only releases a gate this
                // runtime owns.
                if (workflowGate.Owner != null)
                {
                    throw new InvalidOperationException("本车已有钻车动作，须等待其清理结束。");
                }
                workflowGate.Owner = this;
            }
            try
            {
                // The reservation is taken before the host and chassis lookups. If any later step
                // throws, the catch below hands everything already acquired to Cleanup.
                reservation = MotionOwnershipCoordinator.AcquireSingle(pilot);
                host = new VehicleControlHost(pilot);
                chassis = MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis as MultiWheelChassis
                    ?? throw new InvalidOperationException("钻车需要已初始化的多舵轮底盘。");
                motionChassis = pilot.MotionChassis;
                begun = true;
            }
            catch (Exception startFailure)
            {
                try
                {
                    // Cleanup re-enters the sync lock already held here, which Monitor allows.
                    Cleanup();
                }
                catch (Exception cleanupFailure)
                {
                    // A cleanup error is attached to the start failure, and `throw;` rethrows the
                    // original start exception with its stack intact.
                    startFailure.Data["UnderCarCleanupFailure"] = cleanupFailure;
                }

                throw;
            }
        }
    }

    /// <summary>Wait for the supplied workflow token while keeping this runtime closable.</summary>
    public IEnumerable<bool> WaitForReady(CancellationToken token)
    {
        // This is an iterator, so the active check runs on the first MoveNext, not when the method
        // is called. The host is captured under the lock, but feedback is enumerated outside it so
        // Cleanup is never blocked by waiting.
        VehicleControlHost current;
        lock (sync)
        {
            RequireActive();
            current = host!;
        }

        foreach (bool next in current.WaitForFeedback(token))
        {
            lock (sync)
            {
                // Each yielded step rechecks the runtime, so a Cleanup during the wait surfaces as
                // OperationCanceledException on the next step.
                RequireActive();
            }

            yield return next;
        }

        // Reaching the end of feedback counts as ready only if the token was not cancelled and the
        // runtime is still open.
        token.ThrowIfCancellationRequested();
        lock (sync)
        {
            RequireActive();
        }
    }

    /// <summary>Read a feedback record and a position snapshot which the runtime proves came from the
    /// same latest Detour location sequence.</summary>
    public UnderCarVehicleState ReadState()
    {
        lock (sync)
        {
            RequireActive();
            // Velocity is read once; only the pose is retried below.
            VehicleVelocityFeedback velocity = host!.ReadVelocity();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // When no location exists yet, a read is triggered, and that still uses up one of
                // the three attempts.
                Location? first = DetourInterface.lastLocation;
                if (first == null)
                {
                    DetourPoseReader.Read();
                    continue;
                }

                // The fields are copied before DetourPoseReader.Read so the check below can tell
                // whether the location object was replaced or changed during that read.
                long sequence = first.tick;
                double x = first.x;
                double y = first.y;
                double yawDegrees = first.th;
                string? error = first.error;
                var pose = DetourPoseReader.Read();
                // The snapshot is accepted only when the object and its fields are unchanged and
                // the reader's pose equals the exact unit conversion. For example, x = 1500 mm
                // must give XMeters = 1.5, and th = 90 must give YawRadians = π/2.
                if (!ReferenceEquals(first, DetourInterface.lastLocation) || first.tick != sequence ||
                    first.x != x || first.y != y || first.th != yawDegrees ||
                    !string.Equals(first.error, error, StringComparison.Ordinal) ||
                    pose.XMeters != x / 1000d ||
                    pose.YMeters != y / 1000d ||
                    pose.YawRadians != yawDegrees * (Math.PI / 180d))
                {
                    continue;
                }

                // X and Y stay in millimeters while yaw is taken in radians from the reader.
                return new UnderCarVehicleState(new UnderCarPose(x, y, pose.YawRadians), sequence,
                    velocity.SourceSequence, velocity.Velocity.VxMetersPerSecond,
                    velocity.Velocity.VyMetersPerSecond, velocity.Velocity.OmegaRadiansPerSecond);
            }

            throw new InvalidOperationException("Detour在业务读取期间更新，未取得位姿与序号一致的快照。");
        }
    }

    /// <summary>Obtain a path/profile on a worker and retain it only if no cleanup or second planner won.</summary>
    public async Task<UnderCarPlan> PlanAsync(UnderCarPlanningInput input, CancellationToken token)
    {
        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }
        double maximum;
        lock (sync)
        {
            RequireActive();
            token.ThrowIfCancellationRequested();
            // A single plan, action or session at a time; an uncleaned action or session from an
            // abandoned Execute blocks replanning until Cleanup.
            if (planning || executing || activeAction != null || activeSession != null)
            {
                throw new InvalidOperationException("钻车运行时不能并行规划或覆盖未清理的动作。");
            }
            // The velocity result is discarded; the call only has to succeed, and if it throws,
            // planning aborts before any state changes.
            host!.ReadVelocity();
            RequirePositive(input.MaximumSpeedMetersPerSecond, nameof(input.MaximumSpeedMetersPerSecond));
            // The effective cap is the smallest of the request, the configuration and the
            // chassis-derived limit. For example, a request of 0.8, a configured 0.5 and a chassis
            // limit of 0.6 give 0.5.
            maximum = Math.Min(input.MaximumSpeedMetersPerSecond,
                Math.Min(configuration.UnderCarMaximumSpeedMetersPerSecond,
                    ReadMotionMaximumSpeed()));
            RequirePositive(maximum, nameof(maximum));
            // The previous plan is dropped first, so a failed or cancelled planning run leaves
            // nothing executable.
            preparedPlan = null;
            planning = true;
        }

        try
        {
            // The planner runs outside the lock with the capped speed written into a copy of the
            // input.
            UnderCarPlan plan = await planner.PlanAsync(input with { MaximumSpeedMetersPerSecond = maximum },
                token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Execute needs a Trajectory2D payload, so any other plan is rejected here rather than
            // at execution.
            if (plan == null || !(plan.Payload is Trajectory2D))
            {
                throw new InvalidOperationException("钻车规划没有返回有效的控制轨迹。");
            }
            lock (sync)
            {
                // If Cleanup ran while the planner was working, the plan is discarded and the
                // caller gets OperationCanceledException.
                RequireActive();
                token.ThrowIfCancellationRequested();
                preparedPlan = plan;
                preparedMaximumSpeed = maximum;
                return plan;
            }
        }
        finally
        {
            // The planning flag is cleared on every path, including cancellation and planner
            // failure.
            lock (sync) planning = false;
        }
    }

    /// <summary>Finalize provider work and runtime-owned output cleanup.</summary>
    public void Cleanup()
    {
        lock (sync)
        {
            if (cleanupCompleted)
            {
                return;
            }

            closing = true;
            Exception? failure = null;
            // The first failure is kept as is; each later one is wrapped together with it in an
            // AggregateException.
            void CaptureFailure(Exception error)
            {
                failure = failure == null ? error : new AggregateException(failure, error);
            }

            // The session is disposed before the alignment action. Each one is forgotten only once
            // it reports CleanupCompleted, so a retry disposes it again.
            if (activeSession != null)
            {
                Exception? sessionError = null;
                try { activeSession.Dispose(); }
                catch (Exception error) { sessionError = error; CaptureFailure(error); }
                if (activeSession.CleanupCompleted) activeSession = null;
                else if (sessionError == null) CaptureFailure(activeSession.StopException ?? new InvalidOperationException("钻车控制会话尚未完成输出清理。"));
            }
            if (activeAction != null)
            {
                Exception? actionError = null;
                try { activeAction.Dispose(); }
                catch (Exception error) { actionError = error; CaptureFailure(error); }
                if (activeAction.CleanupCompleted) activeAction = null;
                else if (actionError == null) CaptureFailure(activeAction.StopException ?? new InvalidOperationException("钻车摆轮动作尚未完成输出清理。"));
            }
            if (failure != null)
            {
                // Cleanup throws before releasing the reservation and gate, so motion ownership
                // stays held while outputs are unconfirmed. ExceptionDispatchInfo keeps the
                // original stack.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            reservation?.Dispose();
            reservation = null;
            if (workflowGate != null)
            {
                lock (workflowGate)
                {
                    // The owner is cleared only if it is this runtime, so a runtime that failed to
                    // claim the gate leaves the real owner in place.
                    if (ReferenceEquals(workflowGate.Owner, this))
                    {
                        workflowGate.Owner = null;
                    }
                }
            }
            preparedPlan = null;
            cleanupCompleted = true;
        }
    }

    // Caller holds sync. Undercar is defined to begin from a settled entry state; this proves the
    // current readback actually matches the coordinates through which the cached plan is mapped.
    private void RequireAlignedPlanStart(UnderCarPlan plan)
    {
        // ReadState re-enters the sync lock that the caller already holds.
        UnderCarVehicleState state = ReadState();
        // Millimeter differences are converted to meters to match the configured position
        // tolerance.
        double x = (state.Pose.XMillimeters - plan.Start.XMillimeters) / 1000d;
        double y = (state.Pose.YMillimeters - plan.Start.YMillimeters) / 1000d;
        double rawHeading = state.Pose.YawRadians - plan.Start.YawRadians;
        // Atan2(sin, cos) wraps the difference into [-π, π]. For example, a raw 350° difference
        // becomes 10° after the absolute value.
        double heading = Math.Abs(Math.Atan2(Math.Sin(rawHeading), Math.Cos(rawHeading)));
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(heading) ||
            Math.Sqrt(x * x + y * y) > configuration.UnderCarPlanStartPositionToleranceMeters ||
            heading > configuration.UnderCarPlanStartHeadingToleranceDegrees * Math.PI / 180d)
        {
            throw new InvalidOperationException("摆轮后实际位姿偏离规划起点，拒绝执行旧轨迹。");
        }

        // Planar speed and yaw rate are checked against separate stop thresholds.
        double speed = Math.Sqrt(state.VxMetersPerSecond * state.VxMetersPerSecond +
            state.VyMetersPerSecond * state.VyMetersPerSecond);
        if (!double.IsFinite(speed) || !double.IsFinite(state.OmegaRadiansPerSecond) ||
            speed > configuration.UnderCarStoppedSpeedMetersPerSecond ||
            Math.Abs(state.OmegaRadiansPerSecond) > configuration.UnderCarStoppedAngularSpeedRadiansPerSecond)
        {
            throw new InvalidOperationException("摆轮后尚未确认实测停稳，不能启动钻车轨迹。");
        }
    }

    private double ReadMotionMaximumSpeed()
    {
        // If the global chassis or the pilot's motion chassis was rebound after BeginWorkflow, the
        // limits read below would describe different hardware, so the call throws.
        if (!ReferenceEquals(BasicPilotBase.Chassis, chassis) || !ReferenceEquals(pilot.MotionChassis, motionChassis))
        {
            throw new InvalidOperationException("底盘绑定已变化，旧钻车计划不能继续使用。");
        }
        double maximum = chassis!.MaxSpeed;
        double budget = configuration.UnderCarMaximumAngularSpeedRadiansPerSecond;
        double curvatureLimit = configuration.UnderCarMaximumCurvaturePerMeter;
        RequirePositive(maximum, "Chassis.MaxSpeed");
        RequirePositive(budget, nameof(configuration.UnderCarMaximumAngularSpeedRadiansPerSecond));
        RequirePositive(curvatureLimit, nameof(configuration.UnderCarMaximumCurvaturePerMeter));
        // This is the speed at which a maximum-curvature path reaches the angular budget. For
        // example, 0.5 rad/s divided by 1.0 per meter gives 0.5 m/s.
        maximum = Math.Min(maximum, budget / curvatureLimit);
        if (motionChassis!.Layout.Wheels.Count == 0)
        {
            throw new InvalidOperationException("已初始化底盘没有可用轮组能力。");
        }
        foreach (SteerWheel wheel in motionChassis.Layout.Wheels)
        {
            RequirePositive(wheel.MaximumSpeedMetersPerSecond, "Wheel.MaximumSpeedMetersPerSecond");
            Point2D p = wheel.PositionInBodyFrame;
            double radius = Math.Sqrt(p.XMeters * p.XMeters + p.YMeters * p.YMeters);
            if (!double.IsFinite(radius))
            {
                throw new InvalidOperationException("轮组安装位置无法形成有效的钻车限速。");
            }
            // Body rotation adds budget × radius to a wheel's speed. For example, a wheel max of
            // 1.2 m/s at a radius of 0.8 m with a budget of 0.5 rad/s leaves 0.8 m/s for
            // translation.
            maximum = Math.Min(maximum, wheel.MaximumSpeedMetersPerSecond - budget * radius);
            if (wheel is DiffSteerWheel differential)
            {
                RequirePositive(differential.MaximumWheelSpeedMetersPerSecond,
                    "Wheel.MaximumWheelSpeedMetersPerSecond");
                RequirePositive(differential.WheelSpacingMeters, "Wheel.WheelSpacingMeters");
                // The outer drive wheel of a differential module sits half the wheel spacing
                // beyond the module's mounting radius.
                double mounted = radius + differential.WheelSpacingMeters / 2d;
                maximum = Math.Min(maximum, differential.MaximumWheelSpeedMetersPerSecond - budget * mounted);
            }
        }
        // Wheel geometry can push the limit to zero or below, and in that case no positive speed
        // can be offered.
        if (!double.IsFinite(maximum) || maximum <= 0d)
        {
            throw new InvalidOperationException("钻车角速度与轮组几何不兼容，无法提供正的车体限速。");
        }
        return maximum;
    }

    // Caller holds sync. A stored trajectory is bound to the speed budget proved at planning time.
    private void RequirePlanSpeedStillSupported(double plannedMaximum)
    {
        // A trajectory timed for a higher cap is refused rather than clipped.
        if (ReadMotionMaximumSpeed() < plannedMaximum)
        {
            throw new InvalidOperationException("钻车有效限速已低于规划限速，拒绝旧轨迹；须按新上限重新规划。");
        }
    }

    private void RequireActive()
    {
        // Closure is reported as cancellation, so callers that stop on OperationCanceledException
        // treat a closed runtime the same way.
        if (!begun || closing || cleanupCompleted)
        {
            throw new OperationCanceledException("钻车运行时未启动或已经结束。");
        }
    }

    private static void RequirePositive(double value, string name)
    {
        // NaN and infinities fail the check as well as zero and negative values.
        if (!double.IsFinite(value) || value <= 0d)
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }

    private static void RequireCompleted(VehicleControlSessionState state, Exception? failure, bool cleaned,
        CancellationToken token)
    {
        // Checks run in this order: provider failure, token cancellation, uncleaned outputs, and
        // then any non-completed state.
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        token.ThrowIfCancellationRequested();
        if (!cleaned)
        {
            throw new InvalidOperationException("钻车子动作尚未完成输出清理。");
        }
        if (state != VehicleControlSessionState.Completed)
        {
            throw new OperationCanceledException("钻车子动作已取消或被提前结束。");
        }
    }

    private sealed class WorkflowGate
    {
        /// <summary>
        /// Read and written only while the gate instance itself is locked.
        /// </summary>
        internal UnderCarRuntime? Owner;
    }

    /// <summary>
    /// This is an iterator, so all of these checks run on the first MoveNext. If the enumerator is
    /// abandoned, the action or session stays registered until Cleanup.
    /// </summary>
    public IEnumerable<bool> Execute(UnderCarPlan plan, double maximumSpeedMetersPerSecond, CancellationToken token)
    {
        double maximum;
        Trajectory2D executableTrajectory;
        lock (sync)
        {
            RequireActive();
            token.ThrowIfCancellationRequested();
            RequirePositive(maximumSpeedMetersPerSecond, "maximumSpeedMetersPerSecond");
            if (planning || executing || activeAction != null || activeSession != null)
            {
                throw new InvalidOperationException("已有钻车动作尚未完成或清理。");
            }
            // The plan is matched by reference, so an equal but different plan object, or one
            // cleared by replanning or execution, is refused.
            if (!ReferenceEquals(preparedPlan, plan) ||
                !(plan?.Payload is Trajectory2D preparedTrajectory))
            {
                throw new InvalidOperationException("只能执行本运行时最近完成的钻车计划。");
            }
            maximum = preparedMaximumSpeed;
            // The execution limit may exceed the planned speed but not fall below it, since the
            // trajectory's timing already assumes that speed.
            if (maximumSpeedMetersPerSecond < maximum)
            {
                throw new InvalidOperationException("执行限速已低于规划限速，须重新规划，不能截断已有速度时程。");
            }
            RequirePlanSpeedStillSupported(maximum);
            executableTrajectory = preparedTrajectory;
            executing = true;
        }

        try
        {
            // The session pulls feedback through this callback, so every cycle rechecks closure
            // and the chassis speed budget and ends the session by exception if either fails.
            VehicleControlFeedback read()
            {
                lock (sync)
                {
                    RequireActive();
                    RequirePlanSpeedStillSupported(maximum);
                    return host!.ReadFeedback();
                }
            }

            VehicleControlAction alignment;
            lock (sync)
            {
                RequireActive();
                token.ThrowIfCancellationRequested();
                alignment = host!.CreateWheelAlignment(
                    configuration!.UnderCarWheelAlignmentToleranceDegrees * Math.PI / 180d,
                    configuration.UnderCarWheelAlignmentTimeoutSeconds,
                    configuration.UnderCarMaximumCycleIntervalSeconds);
                // The action is registered under the lock before it runs, so Cleanup can dispose
                // it while enumeration is suspended at a yield.
                activeAction = alignment;
            }
            foreach (bool cycle in alignment.Run(token))
            {
                yield return cycle;
            }
            // The alignment must have finished, been cleaned and not been cancelled before the
            // trajectory may start.
            RequireCompleted(alignment.State, alignment.FailureException, alignment.CleanupCompleted, token);
            lock (sync)
            {
                if (ReferenceEquals(activeAction, alignment)) activeAction = null;
            }
            VehicleControlSession session;
            lock (sync)
            {
                RequireActive();
                token.ThrowIfCancellationRequested();
                RequirePlanSpeedStillSupported(maximum);
                // After alignment the vehicle must be at the plan's start pose and stopped.
                RequireAlignedPlanStart(plan);
                // The session name gets a new GUID on every execution, so no two sessions share a
                // name.
                session = host!.CreateSession("under-car-" + Guid.NewGuid().ToString("N"),
                    executableTrajectory, maximum,
                    configuration!.UnderCarMaximumAngularSpeedRadiansPerSecond,
                    configuration.UnderCarMaximumDecelerationMetersPerSecondSquared,
                    configuration.UnderCarMaximumCycleIntervalSeconds,
                    configuration.UnderCarExecutionTimeoutSeconds,
                    configuration.UnderCarTerminalTimeoutSeconds);
                activeSession = session;
            }
            foreach (bool cycle in session.Run(read, token))
            {
                yield return cycle;
            }
            RequireCompleted(session.State, session.FailureException, session.CleanupCompleted,
                token);
            lock (sync)
            {
                if (ReferenceEquals(activeSession, session)) activeSession = null;
                // A completed plan is consumed and cannot be executed a second time.
                preparedPlan = null;
            }
        }
        finally
        {
            // The executing flag is cleared even when the caller disposes the enumerator early.
            lock (sync) executing = false;
        }
    }
}
