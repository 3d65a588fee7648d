/*
 * Binds one pilot to its fleet runtime and runs a FleetGo task as a reservation followed by a
 * series of phases, each gated by a confirmed stop. Every binding for the same runtime locks one
 * shared gate object, and the gate's Owner field records which reservation holds the runtime.
 * Taking a reservation requests a stop at once. Each later phase needs the previous stop
 * confirmed, then acquires output, begins a start request, reads the mode and submits velocities
 * each cycle, and must be stopped, have its output lease disposed and be completed before the next
 * phase or the release. Entry points first check that the pilot, chassis, runtime and setup
 * captured at construction are still the current ones.
 */
using System.Runtime.CompilerServices;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;
using MultiWheelC.Fleet;
using MultiWheelC.TaskExecution;

namespace MultiWheelC.ControllerIntegration;

public sealed class FleetExecutionBinding
{
    // Scope follows the single Fleet owner. Never key by pilot.
    private static readonly ConditionalWeakTable<FleetRuntime, TaskGate> Gates = new();
    /// <summary>
    /// Shared by every binding on the same runtime; the weak table does not keep the runtime alive,
    /// and the gate's Owner field is the single reservation slot for that runtime.
    /// </summary>
    private readonly TaskGate sync;
    private readonly PilotDefinition pilot;
    /// <summary>
    /// Passed to ValidateMotionReset on every validation, so the binding is checked against the
    /// reset version seen when it was built.
    /// </summary>
    private readonly long motionResetVersion;
    private readonly object chassis;
    private readonly MultiWheelChassisAdapter motionChassis;
    private readonly MultiWheelC.Fleet.FleetSetup setup;
    /// <summary>
    /// Reservation object this binding put into the gate; IsCurrent requires it to match the gate's
    /// Owner, so it goes stale once released.
    /// </summary>
    private object? task;
    /// <summary>
    /// Phase currently holding output, set by AcquireOutput and cleared by Complete.
    /// </summary>
    private FleetPhase? phase;
    /// <summary>
    /// Stop evidence used while no phase is installed: first the stop issued with the reservation,
    /// later each completed phase's stop.
    /// </summary>
    private StopEvidence? initialStop;
    /// <summary>
    /// observedAt is refreshed only when the sequence changes, so repeated reads of one sample keep
    /// the time it was first seen.
    /// </summary>
    private int observedSequence;
    private DateTimeOffset observedAt;

    public FleetRuntime Runtime { get; }
    public FleetMotionCapabilitiesSnapshot Capabilities
    {
        // Captured on first access, under the gate and after validation; the same snapshot is
        // returned afterwards.
        get { lock (sync) { Validate(); return rotationCapabilities.Value; } }
    }
    public FleetLayout Layout { get; }
    internal PilotDefinition Pilot => pilot;
    private readonly Lazy<FleetMotionCapabilitiesSnapshot> rotationCapabilities;

    public FleetExecutionBinding(PilotDefinition pilot, FleetMotionCapabilities? followerCapabilities = null)
    {
        this.pilot = pilot ?? throw new ArgumentNullException(nameof(pilot));
        motionResetVersion = pilot.MotionResetVersion;
        chassis = MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis
            ?? throw new InvalidOperationException("The chassis is not initialized.");
        motionChassis = pilot.MotionChassis
            ?? throw new InvalidOperationException("The motion chassis is not initialized.");
        // Runtime is read before the gate because the gate is keyed by it; Setup and Layout are
        // read separately so the failure message names the one that was null.
        Runtime = pilot.Fleet ?? throw HostSetupFailure(null,
            $"读取到 {nameof(PilotDefinition)}.{nameof(PilotDefinition.Fleet)}=null；未取得 FleetRuntime，无法读取建队配置及固定布局，不能继续。");
        // GetValue creates at most one gate per runtime, so two bindings on one runtime lock the
        // same object.
        sync = Gates.GetValue(Runtime, _ => new TaskGate());
        setup = Runtime.Setup ?? throw HostSetupFailure(Runtime,
            $"读取到 {nameof(FleetRuntime)}.{nameof(FleetRuntime.Setup)}=null（{nameof(PilotDefinition)}.{nameof(PilotDefinition.Fleet)}=非 null；{nameof(FleetRuntime)}.{nameof(FleetRuntime.Layout)}=未读取）；当前没有可供 FleetGo 使用的建队配置，无法取得固定布局，不能继续。仅凭此值不能区分尚未建队、建队进行中或布局已清空，请结合建队动作结果及下列状态排查。");
        Layout = Runtime.Layout ?? throw HostSetupFailure(Runtime,
            $"读取到 {nameof(FleetRuntime)}.{nameof(FleetRuntime.Layout)}=null（此前读取 {nameof(FleetRuntime)}.{nameof(FleetRuntime.Setup)}=非 null）；固定布局不可用，无法确定编队中心与两车相对位姿，不能继续。Setup 与 {nameof(Layout)} 为先后读取，请检查期间是否发生重建、解队或重新初始化。");
        rotationCapabilities = new Lazy<FleetMotionCapabilitiesSnapshot>(() =>
            FleetTaskCapabilities.Capture(pilot, Layout, followerCapabilities));
        // Also rejects a pilot whose clamp permission is still on.
        Validate();
    }

    private static InvalidOperationException HostSetupFailure(FleetRuntime? runtime, string reason)
    {
        // Reads State, IsCommunicationRunning and LastError one by one, or marks all three
        // unreadable when there is no runtime; an empty LastError prints as a placeholder.
        string diagnostics = runtime is null
            ? $"{nameof(FleetRuntime)}.{nameof(FleetRuntime.State)}=不可读取；{nameof(FleetRuntime)}.{nameof(FleetRuntime.IsCommunicationRunning)}=不可读取；{nameof(FleetRuntime)}.{nameof(FleetRuntime.LastError)}=不可读取"
            : $"{nameof(FleetRuntime)}.{nameof(FleetRuntime.State)}={runtime.State}；{nameof(FleetRuntime)}.{nameof(FleetRuntime.IsCommunicationRunning)}={runtime.IsCommunicationRunning}；" +
              $"{nameof(FleetRuntime)}.{nameof(FleetRuntime.LastError)}={(string.IsNullOrEmpty(runtime.LastError) ? "(空)" : runtime.LastError)}";
        return new InvalidOperationException($"FleetGo 宿主装配失败：{reason} 诊断（分项读取，非原子快照）：{diagnostics}");
    }

    public AckermannDetourPose ReadCenterPose()
    {
        Validate();
        // Moves the leader pose to the fleet centre through the leader's pose in the layout, then
        // scales X and Y by 1000 and turns yaw into degrees, e.g. 0.25 becomes 250 and π/2 becomes
        // 90; the leader's tick is kept.
        AckermannDetourPose leader = AckermannBusinessPoseReader.Read();
        Pose2D leaderBody = new(
            leader.XMeters,
            leader.YMeters,
            leader.HeadingRadians);
        Pose2D center = FleetControlCoordinates.CenterPose(leaderBody, Layout.LeaderPoseInFleet);
        return new AckermannDetourPose(
            center.XMeters * 1000d,
            center.YMeters * 1000d,
            center.YawRadians * 180d / Math.PI,
            leader.Tick);
    }
    internal VehicleControlFeedback ReadFeedback()
    {
        // Velocity is read first under the gate and the pose outside it; validating after the pose
        // read rejects a binding replaced while the pose was being read.
        VehicleVelocityFeedback velocity = ReadVelocity();
        Pose2D body = DetourPoseReader.Read();
        Pose2D center = FleetControlCoordinates.CenterPose(body, Layout.LeaderPoseInFleet);
        Validate();
        return new VehicleControlFeedback(center, velocity);
    }

    internal VehicleVelocityFeedback ReadVelocity()
    {
        lock (sync)
        {
        Validate();
        // The pilot rejects stale motor feedback before any sample is taken.
        pilot.RequireFreshMotorFeedback();
        // The sequence is read with volatile semantics before the three components; a sequence of
        // 0 means no sample has been published.
        int sequence = Volatile.Read(in pilot.ActualBodyVelocitySequence);
        float leaderForward = pilot.ActualBodyVx;
        float leaderLateral = pilot.ActualBodyVy;
        float leaderOmega = pilot.ActualBodyOmega;
        if (sequence == 0 || !pilot.ActualBodyVelocityValid
            || !float.IsFinite(leaderForward)
            || !float.IsFinite(leaderLateral)
            || !float.IsFinite(leaderOmega))
            throw new InvalidOperationException("Valid leader motor feedback is required.");
        // E.g. sequences 7, 7, 8 return the time the first 7 was seen twice, then a new time for
        // 8.
        if (sequence != observedSequence)
        {
            observedSequence = sequence;
            observedAt = DateTimeOffset.UtcNow;
        }
        Twist2D center = FleetControlCoordinates.CenterVelocity(
            new Twist2D(leaderForward, leaderLateral, leaderOmega),
            Layout.LeaderPoseInFleet);
        return new VehicleVelocityFeedback(center, sequence, observedAt);
        }
    }

    internal IDisposable AcquireTaskReservation()
    {
        // Only one reservation per runtime. The formation must be communicating and in Idle, Ready
        // or Stopped, and the follower's last report must carry a session, a positive sequence and
        // the layout's follower vehicle.
        lock (sync)
        {
            Validate();
            if (sync.Owner is not null)
                throw new InvalidOperationException("Another FleetGo task already owns this runtime.");
            if (!Runtime.IsCommunicationRunning || Runtime.State is not
                (FleetRuntimeState.Idle or FleetRuntimeState.Ready or FleetRuntimeState.Stopped))
                throw new InvalidOperationException("FleetGo requires an established idle, ready or stopped formation.");
            FleetReport? priorReport = Runtime.LastFollowerReport;
            if (priorReport is null || priorReport.SessionId == Guid.Empty ||
                priorReport.Sequence <= 0 || priorReport.VehicleId != Layout.FollowerVehicleId)
                throw new InvalidOperationException("FleetGo requires a confirmed fleet session; re-establish the formation before starting the task.");
            object reservation = new();
            // Owner is set before the stop is issued so that a failing stop request rolls the
            // reservation back.
            task = sync.Owner = reservation;
            try { initialStop = IssueStop(expectedSession: priorReport.SessionId); }
            catch { task = sync.Owner = null; throw; }
            // Disposing releases only this reservation object and leaves any later reservation
            // untouched.
            return new Lease(() => ReleaseTask(reservation));
        }
    }
    private void ReleaseTask(object captured)
    {
        lock (sync)
        {
            // A stale reservation is ignored. A current one is kept, with an exception, until no
            // phase is installed and the stop is confirmed.
            if (!IsCurrent(captured)) return;
            if (phase is not null || !IsStopped)
                throw new InvalidOperationException("Keep the FleetGo task reservation until output cleanup and physical stop are confirmed.");
            task = sync.Owner = null;
            initialStop = null;
        }
    }
    internal bool IsStopped
    {
        get
        {
            lock (sync)
                return IsCurrent(task) && (phase?.stop ?? initialStop)?.IsConfirmed(this) == true;
        }
    }
    internal void RequestStop()
    {
        lock (sync)
        {
            if (!IsCurrent(task)) return;
            // A stop goes to the installed phase; otherwise a new initial stop is issued only when
            // none exists, expecting the runtime's latest session.
            if (phase is not null) phase.Stop();
            else initialStop ??= IssueStop(expectedSession: default);
        }
    }

    internal FleetPhase CreatePhase()
    {
        lock (sync)
        {
            Validate();
            // A phase can be created only between phases, with the current stop confirmed; it is
            // installed only later, by AcquireOutput.
            if (!(IsCurrent(task) && phase is null) || !IsStopped)
                throw new InvalidOperationException("A new Fleet phase requires this task's confirmed stop.");
            return new FleetPhase(this, task!);
        }
    }
    internal void Validate()
    {
        pilot.ValidateMotionReset(motionResetVersion);
        ValidateIdentity();
        if (pilot.ClampMotionAllowedFromC)
            throw new InvalidOperationException("Withdraw clamp permission before Fleet motion.");
    }
    private void ValidateIdentity()
    {
        // Each reference captured at construction must still be current: the pilot singleton, the
        // global chassis, the motion chassis, the fleet runtime and its setup.
        if (!ReferenceEquals(MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self, pilot)
            || !ReferenceEquals(MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis, chassis)
            || !ReferenceEquals(pilot.MotionChassis, motionChassis)
            || !ReferenceEquals(pilot.Fleet, Runtime)
            || !ReferenceEquals(Runtime.Setup, setup))
            throw new InvalidOperationException("The Fleet execution binding has been replaced.");
    }
    /// <summary>
    /// True when any binding on this runtime holds the reservation, not only this one.
    /// </summary>
    internal bool HasTaskReservation { get { lock (sync) return sync.Owner is not null; } }
    /// <summary>
    /// Both this binding's task and the shared gate must point at the captured object.
    /// </summary>
    private bool IsCurrent(object? captured) => captured is not null && ReferenceEquals(task, captured) && ReferenceEquals(sync.Owner, captured);

    private StopEvidence IssueStop(bool starting = false, Guid expectedSession = default)
    {
        ValidateIdentity();
        // An empty expected session becomes the session of the latest follower report, or stays
        // empty if there is none.
        if (expectedSession == Guid.Empty) expectedSession = Runtime.LastFollowerReport?.SessionId ?? Guid.Empty;
        // Evidence is built before the stop request; whether the stop is confirmed is judged later
        // from the runtime.
        StopEvidence value = new(starting, expectedSession);
        Runtime.RequestStop();
        return value;
    }

    private sealed class TaskGate { internal object? Owner; }

    internal sealed class StopEvidence
    {
        private readonly bool starting;
        private readonly Guid expectedSession;
        public StopEvidence(bool starting, Guid expectedSession)
        { this.starting = starting; this.expectedSession = expectedSession; }
        /// <summary>
        /// Confirmed when the runtime reports the stop and the latest follower session equals the
        /// expected one; starting evidence skips the session check.
        /// </summary>
        internal bool IsConfirmed(FleetExecutionBinding owner)
        {
            owner.ValidateIdentity();
            return (starting || owner.Runtime.LastFollowerReport?.SessionId == expectedSession) &&
                   owner.Runtime.IsStopConfirmed;
        }
    }

    internal sealed class FleetPhase
    {
        private readonly FleetExecutionBinding owner;
        private readonly object task;
        private bool acquired, outputCleaned;
        /// <summary>
        /// priorSession is the follower session seen at Begin; session is the new one, adopted once
        /// the follower reports a different id.
        /// </summary>
        private Guid priorSession, session;
        private bool begun;
        internal StopEvidence? stop;
        internal FleetRuntimeState? LastObservedRuntimeState { get; private set; }
        internal Twist2D? LastSubmittedVelocity { get; private set; }
        /// <summary>
        /// Becomes 1 once this phase has issued its stop; it is not a counter.
        /// </summary>
        internal long StopRequestId => stop is null ? 0 : 1;
        internal FleetPhase(FleetExecutionBinding owner, object task) { this.owner = owner; this.task = task; }
        internal IDisposable AcquireOutput()
        {
            lock (owner.sync)
            {
                owner.Validate();
                // Installs this phase as output owner only once, only while no phase is installed
                // and the previous stop is confirmed. The lease only marks output as cleaned; the
                // phase stays installed until Complete.
                if (acquired || owner.phase is not null || !owner.IsCurrent(task) || !owner.IsStopped) throw new InvalidOperationException("A Fleet phase already owns the output or stop is unconfirmed.");
                acquired = true;
                owner.phase = this;
                return new Lease(() => { lock (owner.sync) outputCleaned = true; });
            }
        }
        internal void Begin()
        {
            lock (owner.sync)
            {
                Validate();
                if (begun || stop is not null) throw new InvalidOperationException("The Fleet phase has already started or stopped.");
                // Captured before the start request so that a report still carrying the old
                // session is not adopted as the new one.
                priorSession = owner.Runtime.LastFollowerReport?.SessionId ?? Guid.Empty;
                owner.Runtime.RequestStart(FleetInputSource.Automatic);
                begun = true;
            }
        }
        internal void Validate()
        {
            owner.Validate();
            if (!owner.IsCurrent(task) || !ReferenceEquals(owner.phase, this))
                throw new InvalidOperationException("The Fleet phase is no longer current.");
        }
        internal MultiSteerSetpointStatus Submit(Twist2D command, double dt)
        {
            lock (owner.sync)
            {
                // Cleared first so an early return or exception leaves no stale value.
                LastSubmittedVelocity = null;
                Validate();
                if (StopRequestId != 0) return MultiSteerSetpointStatus.Stopped;
                VehicleControlCycleMode mode = ReadMode();
                // Nothing is sent until a session has been adopted.
                if (session == Guid.Empty) return MultiSteerSetpointStatus.Blocked;
                // Paused sends a zero twist and every other mode forwards the command unchanged,
                // yet only Executing reports Submitted.
                Twist2D submitted = mode == VehicleControlCycleMode.Paused ? Twist2D.Zero : command;
                owner.Runtime.SubmitVelocity(submitted);
                LastSubmittedVelocity = submitted;
                return mode == VehicleControlCycleMode.Executing ? MultiSteerSetpointStatus.Submitted : MultiSteerSetpointStatus.Blocked;
            }
        }
        internal VehicleControlCycleMode ReadMode()
        {
            lock (owner.sync)
            {
                Validate();
                // Once stopped, the phase reads as paused without querying the runtime.
                if (StopRequestId != 0) return VehicleControlCycleMode.Paused;
                FleetRuntime runtime = owner.Runtime;
                FleetRuntimeState value = runtime.State;
                LastObservedRuntimeState = value;
                if (!runtime.IsCommunicationRunning || value == FleetRuntimeState.Faulted)
                    throw new InvalidOperationException($"Fleet execution failed: {runtime.LastError}");
                // Before Begin the runtime is still checked for failure, but the mode stays
                // paused.
                if (!begun) return VehicleControlCycleMode.Paused;
                FleetReport? report = runtime.LastFollowerReport;
                // Example: Begin saw session A. A report still on A keeps the phase paused, while
                // a report on B in Driving adopts B and yields Executing.
                if (session == Guid.Empty && report is not null &&
                    report.SessionId != Guid.Empty && report.SessionId != priorSession &&
                    value is FleetRuntimeState.Driving or FleetRuntimeState.Preparing or FleetRuntimeState.Ready
                        or FleetRuntimeState.Stopped or FleetRuntimeState.ObservationPaused)
                    session = report.SessionId;
                if (session == Guid.Empty) return VehicleControlCycleMode.Paused;
                // After adoption, a missing report or a different session fails the phase, and so
                // does reconfiguration or any state outside the allowed set.
                if (report is null || report.SessionId != session)
                    throw new InvalidOperationException("Fleet session changed during this task phase.");
                if (value == FleetRuntimeState.Configuring)
                    throw new InvalidOperationException("Fleet was reconfigured during this task phase.");
                if (value == FleetRuntimeState.ObservationPaused)
                    return VehicleControlCycleMode.Paused;
                if (value is not (FleetRuntimeState.Driving or FleetRuntimeState.Preparing or FleetRuntimeState.Ready or FleetRuntimeState.Stopped))
                    throw new InvalidOperationException("Fleet phase ended without its matching stop request.");
                // Driving maps to Executing, Preparing to Preparing, Ready to Paused and Stopped
                // to Stop.
                return value switch { FleetRuntimeState.Driving => VehicleControlCycleMode.Executing, FleetRuntimeState.Preparing => VehicleControlCycleMode.Preparing,
                    FleetRuntimeState.Ready => VehicleControlCycleMode.Paused, _ => VehicleControlCycleMode.Stop };
            }
        }
        internal void Stop()
        {
            lock (owner.sync)
            {
                // Only the installed phase of the current task issues a stop, and only once.
                if (!owner.IsCurrent(task) || !ReferenceEquals(owner.phase, this)) return;
                // If the phase began but no session was adopted, the evidence is marked starting
                // so confirmation needs only the runtime's stop; otherwise it expects the adopted
                // session, or the prior one.
                stop ??= owner.IssueStop(begun && session == Guid.Empty, session != Guid.Empty ? session : priorSession);
            }
        }
        internal bool IsStopped
        {
            get
            {
                lock (owner.sync)
                {
                    // A phase that never acquired output reports the binding's stop state.
                    if (!acquired) return owner.IsStopped;
                    owner.ValidateIdentity();
                    return owner.IsCurrent(task) && ReferenceEquals(owner.phase, this) && stop?.IsConfirmed(owner) == true;
                }
            }
        }
        internal void Complete()
        {
            lock (owner.sync)
            {
                if (!acquired)
                {
                    // Without output acquired, completing only checks that the binding's stop is
                    // confirmed.
                    if (!owner.IsStopped) throw new InvalidOperationException("The initial Fleet stop is not confirmed.");
                    return;
                }
                owner.ValidateIdentity();
                if (!owner.IsCurrent(task) || !ReferenceEquals(owner.phase, this)) throw new InvalidOperationException("The Fleet phase is no longer current.");
                if (!outputCleaned || !IsStopped) throw new InvalidOperationException("The Fleet phase still owns output or has not stopped.");
                // Handing the confirmed stop to the binding keeps its IsStopped true after the
                // phase is cleared, so CreatePhase or the reservation release can follow.
                owner.initialStop = stop;
                owner.phase = null;
            }
        }
    }

    private sealed class Lease : IDisposable
    {
        private Action? release;
        private bool disposed;
        public Lease(Action release) => this.release = release;
        public void Dispose()
        {
            // Marked disposed only after release returns, so a release that throws, such as
            // ReleaseTask before the stop is confirmed, can be retried by disposing again.
            if (disposed) return;
            release!();
            disposed = true;
        }
    }
}
