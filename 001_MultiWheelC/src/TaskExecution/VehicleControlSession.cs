/*
 * Runs one trajectory-tracking session that owns a vehicle's motion output. Start acquires an
 * output lease and begins output. Each Step, or each iteration of Run, then reads a cycle mode,
 * feeds pose and velocity feedback to a PoseTrackingController, submits the resulting twist and
 * records a VehicleControlCycle. Reference revisions from RequestReferenceUpdate wait in a single
 * pending slot, and ApplyPending splices them in only at the end of a confirmed executing cycle,
 * so they steer from the next cycle on. All mutable state is guarded by one lock, and Finish moves
 * the session to a final state, rejects the pending update, calls stop, releases the lease and
 * completes Completion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.TaskExecution
{
    /// <summary>
    /// 单个独占轨迹控制运行时。
    /// 轨迹修订只能在未来控制周期的起点应用；执行边界之前的准备周期不推进参考。
    /// </summary>
    public sealed class VehicleControlSession : IDisposable
    {
        /// <summary>
        /// Guards every mutable field below. The Monitor is reentrant, so Run can call Start, and
        /// Step can call Finish, while already holding it.
        /// </summary>
        private readonly object sync = new object();
        private readonly object outputOwner;
        /// <summary>
        /// Resolved only by Finish once cleanup has fully succeeded. If stop keeps failing, this
        /// task stays incomplete.
        /// </summary>
        private readonly TaskCompletionSource<VehicleControlSessionState> completion =
            new TaskCompletionSource<VehicleControlSessionState>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly PoseTrackingController controller;
        private readonly Func<Twist2D, double, MultiSteerSetpointStatus> submit;
        private readonly Action stop;
        private readonly Action beginOutput;
        private readonly Func<IDisposable> acquireOutput;
        private readonly Func<VehicleControlCycleMode> readCycleMode;
        private readonly double maximumCycleIntervalSeconds;
        private readonly double? maximumDurationSeconds;
        private readonly double? terminalTimeoutSeconds;
        /// <summary>
        /// Copied from the options so a later reference extension can be judged against the same
        /// approach distance the controller uses.
        /// </summary>
        private readonly double terminalApproachDistanceMeters;

        /// <summary>
        /// Held from Start until Finish has called stop successfully. It is disposed only after
        /// that.
        /// </summary>
        private IDisposable lease;
        private VehicleControlSessionState state;
        private Trajectory2D reference;
        private string referenceId;
        private long revision;
        /// <summary>
        /// Incremented for every cycle that gets past the pause, validity and duration checks,
        /// executing or not, so cycle ids may skip numbers but never repeat.
        /// </summary>
        private long cycleId;
        /// <summary>
        /// Highest request id accepted into the pending slot. Later requests must exceed it.
        /// </summary>
        private long lastRequestId;
        /// <summary>
        /// Accumulates dt only for confirmed executing cycles, or Ready cycles after the current
        /// reference has executed. Preparation and pauses do not count toward the duration or
        /// terminal timeouts.
        /// </summary>
        private double elapsedSeconds;
        /// <summary>
        /// Value of elapsedSeconds at the first terminal-approach cycle, or null while not in
        /// terminal approach.
        /// </summary>
        private double? terminalStartedAt;
        private bool stopRequested;
        /// <summary>
        /// True while a cycle or beginOutput is running under the lock. RequestStop and Dispose
        /// then only set stopRequested and leave the finish to the end of that cycle.
        /// </summary>
        private bool inCycle;
        /// <summary>
        /// cleanupAttempted makes Finish call stop only once unless Dispose asks for a retry.
        /// cleanupInProgress blocks reentry while stop runs, and cleanupCompleted makes every later
        /// Finish a no-op.
        /// </summary>
        private bool cleanupAttempted;
        private bool cleanupInProgress;
        private bool cleanupCompleted;
        /// <summary>
        /// Set when an applied revision made the reference longer. It allows a terminal timer
        /// started near the old end to be cleared.
        /// </summary>
        private bool extendedReference;
        /// <summary>
        /// Reset on every applied revision. A Ready cycle counts as waiting, and so as elapsed
        /// time, only after an executing cycle on the current reference.
        /// </summary>
        private bool hasExecutedReference;
        private Exception failureException;
        private Exception stopException;
        private VehicleControlCycle latestCycle;
        /// <summary>
        /// Holds at most one accepted update. RequestReferenceUpdate refuses new ones while it is
        /// set.
        /// </summary>
        private ReferenceUpdate pending;
        private string lastReferenceUpdateReason;

        public VehicleControlSession(
            object outputOwner,
            string referenceId,
            Trajectory2D trajectory,
            double maxLinear,
            double maxAngular,
            double deceleration,
            PoseTrackingOptions options,
            Func<Twist2D, double, MultiSteerSetpointStatus> submit,
            Action stop,
            double maximumCycleIntervalSeconds,
            double maximumDurationSeconds,
            double terminalTimeoutSeconds)
            : this(outputOwner, referenceId, trajectory, maxLinear, maxAngular, deceleration, options, submit, stop,
                maximumCycleIntervalSeconds, maximumDurationSeconds, terminalTimeoutSeconds, null, null, null)
        {
        }

        public VehicleControlSession(
            object outputOwner,
            string referenceId,
            Trajectory2D trajectory,
            double maxLinear,
            double maxAngular,
            double deceleration,
            PoseTrackingOptions options,
            Func<Twist2D, double, MultiSteerSetpointStatus> submit,
            Action stop,
            double maximumCycleIntervalSeconds,
            double? maximumDurationSeconds = null,
            double? terminalTimeoutSeconds = null,
            Func<IDisposable> acquireOutput = null,
            Action beginOutput = null,
            Func<VehicleControlCycleMode> readCycleMode = null)
        {
            this.outputOwner = outputOwner ?? throw new ArgumentNullException("outputOwner");
            this.referenceId = RequireIdentity(referenceId, "referenceId");
            this.reference = trajectory ?? throw new ArgumentNullException("trajectory");
            this.submit = submit ?? throw new ArgumentNullException("submit");
            this.stop = stop ?? throw new ArgumentNullException("stop");
            // Without a factory, the lease comes from VehicleControlOutputLease keyed by
            // outputOwner. Without beginOutput, the stop action is used to begin output.
            this.acquireOutput = acquireOutput ?? (() => VehicleControlOutputLease.Acquire(this.outputOwner));
            this.beginOutput = beginOutput ?? this.stop;
            this.readCycleMode = readCycleMode;
            if (options == null) throw new ArgumentNullException("options");
            RequirePositive(maximumCycleIntervalSeconds, "maximumCycleIntervalSeconds");
            if (maximumDurationSeconds.HasValue) RequirePositive(maximumDurationSeconds.Value, "maximumDurationSeconds");
            if (terminalTimeoutSeconds.HasValue) RequirePositive(terminalTimeoutSeconds.Value, "terminalTimeoutSeconds");
            this.maximumCycleIntervalSeconds = maximumCycleIntervalSeconds;
            this.maximumDurationSeconds = maximumDurationSeconds;
            this.terminalTimeoutSeconds = terminalTimeoutSeconds;
            // The controller is built last, after every argument check has passed.
            this.terminalApproachDistanceMeters = options.TerminalApproachDistanceMeters;
            this.controller = new PoseTrackingController(maxLinear, maxAngular, deceleration, options);
        }

        public VehicleControlSessionState State { get { lock (sync) return state; } }
        public string ReferenceId { get { lock (sync) return referenceId; } }
        public long ReferenceRevision { get { lock (sync) return revision; } }
        public Trajectory2D ReferenceTrajectory { get { lock (sync) return reference; } }
        public VehicleControlCycle LatestCycle { get { lock (sync) return latestCycle; } }
        public string LastReferenceUpdateReason { get { lock (sync) return lastReferenceUpdateReason; } }
        public Exception FailureException { get { lock (sync) return failureException; } }
        public Exception StopException { get { lock (sync) return stopException; } }
        public bool CleanupCompleted { get { lock (sync) return cleanupCompleted; } }
        public Task<VehicleControlSessionState> Completion { get { return completion.Task; } }

        public void Start()
        {
            lock (sync)
            {
                // Only a Created session may start. Any other state, including one cancelled
                // before starting, throws.
                if (state != VehicleControlSessionState.Created) throw new InvalidOperationException("一个控制会话只能启动一次。");
                try
                {
                    // The controller starts before the lease is taken. If the lease factory then
                    // throws, the catch faults the session with no lease to release.
                    controller.Start(reference);
                    lease = acquireOutput() ?? throw new InvalidOperationException("The output lease factory returned null.");
                    state = VehicleControlSessionState.Running;
                    inCycle = true;
                    // inCycle is raised during beginOutput so that a RequestStop or Dispose from
                    // inside it only records the stop, which is then honoured just below.
                    try { beginOutput(); } finally { inCycle = false; }
                    if (stopRequested)
                    {
                        Finish(VehicleControlSessionState.Cancelled, null);
                        // A failed stop call leaves stopException set. The throw reaches the
                        // catch, which keeps the session Faulted, and is then rethrown to the
                        // caller.
                        if (stopException != null) throw stopException;
                    }
                }
                catch (Exception exception)
                {
                    // Any failure during start, including a null lease, faults the session, runs
                    // cleanup and rethrows the original exception.
                    Finish(VehicleControlSessionState.Faulted, exception);
                    throw;
                }
            }
        }

        public VehicleControlCycle Step(VehicleControlFeedback feedback, double dt)
        {
            // Reads the cycle mode itself through readCycleMode. Run passes the mode it already
            // read so feedback and step agree.
            return StepCore(feedback, dt, null);
        }

        private VehicleControlCycle StepCore(VehicleControlFeedback feedback, double dt, VehicleControlCycleMode? knownMode)
        {
            lock (sync)
            {
                if (state == VehicleControlSessionState.Created) throw new InvalidOperationException("控制会话尚未启动。");
                // Steps after a final state are ignored and return null rather than throwing.
                if (state != VehicleControlSessionState.Running) return null;
                if (inCycle) throw new InvalidOperationException("控制周期不能重入。");
                inCycle = true;
                try
                {
                    RequirePositive(dt, "dt");
                    // A gap longer than the allowed interval faults the session. With a 0.05 s
                    // limit, a dt of 0.06 s throws a TimeoutException, and the catch below stops
                    // output.
                    if (dt > maximumCycleIntervalSeconds) throw new TimeoutException("控制周期中断超过允许间隔。");
                    // With no mode reader, every cycle is treated as Executing.
                    var mode = knownMode ?? (readCycleMode == null ? VehicleControlCycleMode.Executing : readCycleMode());
                    // Rejects integer values cast to the enum that name no defined mode.
                    if (!Enum.IsDefined(typeof(VehicleControlCycleMode), mode)) throw new InvalidOperationException("Invalid control cycle mode.");
                    if (mode == VehicleControlCycleMode.Paused)
                    {
                        // 诊断暂停不读取姿态也不推进，但保留一个周期的本机停车刷新。
                        submit(Twist2D.Zero, dt);
                        // A stop requested during the paused cycle finishes as Cancelled. The
                        // paused cycle records no VehicleControlCycle.
                        if (stopRequested) Finish(VehicleControlSessionState.Cancelled);
                        if (stopException != null) throw stopException;
                        return null;
                    }

                    bool executing = mode == VehicleControlCycleMode.Executing;
                    // Ready counts as waiting only after this reference has executed at least
                    // once. Before that, Ready is the pre-execution state and time does not
                    // advance.
                    bool waiting = mode == VehicleControlCycleMode.Ready && hasExecutedReference;
                    // Checked only for non-paused cycles, which is why Run can pass a default
                    // feedback when paused.
                    if (!feedback.IsValid) throw new InvalidOperationException("定位或实际速度反馈无效，停止控制会话。");
                    // The previous values are kept so the cycle can be rolled back if the mode
                    // read after submit does not confirm execution.
                    double previousElapsed = elapsedSeconds;
                    var previousTerminalStart = terminalStartedAt;
                    bool hadExtendedReference = extendedReference;
                    if (executing || waiting) elapsedSeconds += dt;
                    // Compared with >=, so the limit is hit on the cycle whose accumulated time
                    // reaches it. With dt 0.02 s and a 10 s limit, that is around the 500th
                    // counted cycle.
                    if (maximumDurationSeconds.HasValue && elapsedSeconds >= maximumDurationSeconds.Value)
                        throw new TimeoutException("控制会话超过整体执行时限。");
                    long currentCycleId = ++cycleId;
                    long currentRevision = revision;
                    string currentReferenceId = referenceId;
                    // The command is computed on every non-paused cycle, including preparation,
                    // but it is submitted only while the goal is not reached.
                    var command = controller.Compute(feedback.Pose, feedback.Velocity, true, dt);
                    var projection = controller.LastProjection;
                    if (!projection.HasValue) throw new InvalidOperationException("轨迹投影不可用，无法推进控制会话。");
                    bool goal = controller.IsGoalReached;
                    bool notMarkedReached = goal;
                    // Only executing or waiting cycles may enter terminal approach. Preparation
                    // cycles never start the terminal timer.
                    bool terminal = (executing || waiting) && controller.IsInTerminalApproach;
                    double? referenceSpeed = controller.LastReferenceSpeedMetersPerSecond;
                    double? speedLimit = controller.LastLinearSpeedLimitMetersPerSecond;
                    if (executing)
                    {
                        // After an extension, a terminal timer started near the old end is cleared
                        // once the vehicle is back outside terminal approach and farther than the
                        // approach distance from the new end. The flag is then dropped after the
                        // first executing cycle.
                        if (hadExtendedReference && !terminal && projection.HasValue &&
                            projection.Value.RemainingDistanceMeters > terminalApproachDistanceMeters)
                            terminalStartedAt = null;
                        extendedReference = false;
                    }
                    if (terminal && !terminalStartedAt.HasValue) terminalStartedAt = elapsedSeconds;
                    // Terminal timeout example with a 3 s limit: terminal approach starts at
                    // elapsed 12.0 s, and if the goal is still not reached at 15.0 s the session
                    // faults.
                    if (terminalTimeoutSeconds.HasValue && !notMarkedReached && terminalStartedAt.HasValue &&
                        elapsedSeconds - terminalStartedAt.Value >= terminalTimeoutSeconds.Value)
                        throw new TimeoutException("轨迹终点收尾超过时限，尚未到达并停稳。");
                    MultiSteerSetpointStatus? outputStatus = null;
                    // No setpoint is submitted once the controller reports the goal. outputStatus
                    // then stays null.
                    if (!notMarkedReached) outputStatus = submit(command, dt);
                    var submitMode = mode;
                    if (readCycleMode != null)
                    {
                        // The mode is read a second time after submit. The reading taken before
                        // submit does not confirm execution by itself.
                        submitMode = readCycleMode();
                        if (!Enum.IsDefined(typeof(VehicleControlCycleMode), submitMode))
                            throw new InvalidOperationException("Invalid control cycle mode.");
                        // Execution counts only if the mode is still Executing after submit and
                        // the setpoint was Running or SpeedLimited, or nothing was submitted because the goal was
                        // reached.
                        executing = executing && submitMode == VehicleControlCycleMode.Executing &&
                            (!outputStatus.HasValue || outputStatus.Value is MultiSteerSetpointStatus.Running or MultiSteerSetpointStatus.SpeedLimited);
                        // Waiting after submit needs a pre-submit mode of Executing or Ready, the
                        // mode now Ready, and an executed reference.
                        bool waitingAfterSubmit = hasExecutedReference &&
                            submitMode == VehicleControlCycleMode.Ready &&
                            (mode == VehicleControlCycleMode.Executing || mode == VehicleControlCycleMode.Ready);
                        waiting = waitingAfterSubmit;
                        if (!executing && !waiting)
                        {
                            // An unconfirmed cycle undoes the elapsed time, terminal timer and
                            // extension flag it changed, so it leaves no timing effect.
                            elapsedSeconds = previousElapsed;
                            terminalStartedAt = previousTerminalStart;
                            extendedReference = hadExtendedReference;
                            terminal = false;
                        }
                        else
                        {
                            // Terminal approach is re-read from the controller once execution or
                            // waiting is confirmed, so a waiting cycle can report terminal
                            // approach even when the pre-submit mode was Ready.
                            terminal = controller.IsInTerminalApproach;
                        }
                        // Without a mode reader, notMarkedReached stays equal to the controller's
                        // goal flag.
                        notMarkedReached = goal &&
                            !(submitMode == VehicleControlCycleMode.Paused);
                    }
                    // Set only after confirmation. An update applied later in this cycle resets it
                    // again.
                    if (executing) hasExecutedReference = true;
                    bool hasExecutedCurrentReference = hasExecutedReference;
                    // Precedence example: goal reached with the confirmed mode Ready gives
                    // CompletedAtReady. A Preparing mode without the goal gives WheelPreparation,
                    // whatever the other flags are.
                    string reason = !notMarkedReached
                        ? (submitMode == VehicleControlCycleMode.Paused ? "ObservationPaused"
                            : submitMode == VehicleControlCycleMode.Preparing ? "WheelPreparation"
                            : submitMode == VehicleControlCycleMode.Ready && !hasExecutedReference ? "AwaitingExecution"
                            : waiting ? (terminal || goal ? "AwaitingTerminalStop" : "ReadyAwaitingExecution")
                            : executing ? "Tracking" : "ExecutionNotConfirmed")
                        : (submitMode == VehicleControlCycleMode.Ready ? "CompletedAtReady" : "Completed");
                    double terminalElapsed = terminalStartedAt == null ? 0.0 : elapsedSeconds - terminalStartedAt.Value;
                    long? appliedRequestId = null;
                    // Revisions are applied only on confirmed executing cycles after the command
                    // has been computed, so a new reference first steers the next cycle.
                    if (!stopRequested && executing) appliedRequestId = ApplyPending(projection);
                    // Records the reference id and revision read before ApplyPending, so the cycle
                    // describes the reference that produced its command.
                    latestCycle = new VehicleControlCycle(currentCycleId, currentReferenceId, currentRevision, feedback, dt,
                        command, projection, outputStatus, notMarkedReached, appliedRequestId, terminal, referenceSpeed,
                        speedLimit, executing, mode, submitMode, goal, hasExecutedCurrentReference, reason,
                        elapsedSeconds, terminalElapsed);
                    if (stopRequested) Finish(VehicleControlSessionState.Cancelled);
                    else if (notMarkedReached && !appliedRequestId.HasValue) Finish(VehicleControlSessionState.Completed);
                    if (stopException != null) throw stopException;
                    return latestCycle;
                }
                catch (Exception exception)
                {
                    Finish(VehicleControlSessionState.Faulted, exception);
                    throw;
                }
                finally { inCycle = false; }
            }
        }

        /// <summary>
        /// Returns a task that ApplyPending completes with true when the splice is applied and
        /// false when it is rejected. It is cancelled through the token, and Finish completes it
        /// with false if the session ends first.
        /// </summary>
        public Task<bool> RequestReferenceUpdate(
            long requestId,
            string expectedReferenceId,
            long expectedRevision,
            string nextReferenceId,
            double connectionArcLengthMeters,
            Trajectory2D replacementSuffix,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            RequireIdentity(expectedReferenceId, "expectedReferenceId");
            RequireIdentity(nextReferenceId, "nextReferenceId");
            // Argument checks run before the lock and throw. State checks inside the lock answer
            // with a false task instead.
            if (requestId <= 0) throw new ArgumentOutOfRangeException("requestId");
            if (!IsFinite(connectionArcLengthMeters) || connectionArcLengthMeters < 0.0)
                throw new ArgumentOutOfRangeException("connectionArcLengthMeters");
            if (replacementSuffix == null) throw new ArgumentNullException("replacementSuffix");
            lock (sync)
            {
                // Cleared per request so the reason reported afterwards belongs to this request
                // only.
                lastReferenceUpdateReason = null;
                if (cancellationToken.IsCancellationRequested)
                    return Task.FromCanceled<bool>(cancellationToken);
                // Example: with lastRequestId 5, request 5 is rejected and request 7 is accepted,
                // after which request 6 is rejected. The expected id and revision must match the
                // current reference exactly.
                if (state != VehicleControlSessionState.Running || stopRequested || pending != null ||
                    requestId <= lastRequestId || expectedReferenceId != referenceId || expectedRevision != revision)
                {
                    lastReferenceUpdateReason =
                        "参考提交门控拒绝；state=" + state + ", stopRequested=" + stopRequested +
                        ", pending=" + (pending != null) + ", request=" + requestId + ", lastRequest=" + lastRequestId +
                        ", expected=" + expectedReferenceId + "/" + expectedRevision + ", actual=" + referenceId + "/" + revision;
                    return Task.FromResult(false);
                }
                // lastRequestId advances only on acceptance, so a rejected id can be retried while
                // it still exceeds the last accepted one.
                lastRequestId = requestId;
                pending = new ReferenceUpdate(requestId, expectedReferenceId, expectedRevision,
                    nextReferenceId, connectionArcLengthMeters, replacementSuffix, cancellationToken);
                return pending.Completion.Task;
            }
        }

        private long? ApplyPending(TrajectoryProjection? projection)
        {
            var update = pending;
            // The slot is emptied before any check, so each pending update is decided exactly
            // once.
            pending = null;
            if (update == null) return null;
            if (update.Token.IsCancellationRequested) { update.Completion.TrySetCanceled(); return null; }
            Trajectory2D next = null;
            // Horizon example: the projection is at 3.2 m on a segment whose end point lies at 3.5
            // m. A connection at 3.4 m is rejected because it cuts the current segment, while one
            // at 3.5 m or beyond is accepted.
            bool horizonAccepted = projection.HasValue &&
                update.ReferenceId == referenceId &&
                update.Revision == revision &&
                update.ConnectionS > projection.Value.ArcLengthMeters + 1.0e-6 &&
                update.ConnectionS >= reference[projection.Value.SegmentStartIndex + 1].ArcLengthMeters;
            if (horizonAccepted)
            {
                try
                {
                    next = reference.WithReplacedSuffix(update.ConnectionS, update.Suffix);
                    // A spliced reference with any negative reference speed is rejected as a
                    // whole.
                    foreach (var point in next.Points)
                        if (point.ReferenceSpeedMetersPerSecond < 0.0)
                        {
                            lastReferenceUpdateReason = "H拼接参考存在负速率。";
                            next = null;
                            break;
                        }
                    // Every point up to and including the end of the current matched segment must
                    // be unchanged, so the projection stays valid on the new reference.
                    for (int i = 0; next != null && i <= projection.Value.SegmentStartIndex + 1; i++)
                        if (!reference[i].Equals(next[i]))
                        {
                            lastReferenceUpdateReason = "H拼接改变了当前匹配线段或其前缀。";
                            next = null;
                            break;
                        }
                }
                catch (ArgumentException exception) { lastReferenceUpdateReason = "H拼接校验拒绝；" + exception.Message; next = null; }
                catch (ArithmeticException exception) { lastReferenceUpdateReason = "H拼接数值无效；" + exception.Message; next = null; }
            }
            if (next == null)
            {
                // The head is chosen from the first failed horizon condition. When the connection
                // lies beyond the projection but the splice was rejected, it reports the
                // current-segment case.
                string reasonHead = !projection.HasValue
                    ? "当前投影缺失"
                    : (update.ReferenceId != referenceId || update.Revision != revision)
                        ? "参考身份或修订已变化"
                        : update.ConnectionS <= projection.Value.ArcLengthMeters + 1.0e-6
                            ? "H已过期或余量不足"
                            : "H位于当前匹配线段内";
                // A more specific reason already set by the splice checks is kept. The formatted
                // fallback is used only when none was set.
                if (lastReferenceUpdateReason == null)
                {
                    // Formatted with the invariant culture so G17 numbers always use a dot as the
                    // decimal separator.
                    lastReferenceUpdateReason = System.FormattableString.Invariant(
                        $"{reasonHead}；H={update.ConnectionS:G17} m, projection={projection?.ArcLengthMeters:G17} m, expected={update.ReferenceId}/{update.Revision}, actual={referenceId}/{revision}；要求H>projection+1e-6且不裁掉当前匹配线段。");
                }
                update.Completion.TrySetResult(false);
                return null;
            }
            // The token is checked again after validation, so a cancellation that arrives during
            // the checks is still honoured before commit.
            if (update.Token.IsCancellationRequested) { update.Completion.TrySetCanceled(); return null; }
            try
            {
                // The controller is updated first. If it throws, the session fields are unchanged,
                // the caller's task receives the exception, and the rethrow faults the session.
                controller.UpdateReference(next);
                hasExecutedReference = false;
                terminalStartedAt = null;
                // Marks a reference that grew by more than 1e-6 m, which enables the
                // terminal-timer reset in the next executing cycle.
                extendedReference = next.TotalLengthMeters > reference.TotalLengthMeters + 1.0e-6;
                reference = next;
                referenceId = update.NextReferenceId;
                // Callers must quote the new id and this incremented revision in their next
                // request.
                revision++;
                update.Completion.TrySetResult(true);
                return update.RequestId;
            }
            catch (Exception exception) { update.Completion.TrySetException(exception); throw; }
        }

        /// <summary>
        /// Starts the session and yields true before each step, letting the caller pace cycles.
        /// Because this is an iterator, nothing runs, not even the null check, until the first
        /// MoveNext.
        /// </summary>
        public IEnumerable<bool> Run(Func<VehicleControlFeedback> readFeedback,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (readFeedback == null) throw new ArgumentNullException("readFeedback");
            lock (sync)
            {
                // A session stopped before Run yields nothing. Any other non-Created state throws.
                if (state == VehicleControlSessionState.Cancelled) yield break;
                if (state != VehicleControlSessionState.Created)
                    throw new InvalidOperationException("一个控制会话只能启动一次。");
                // An already-cancelled token finishes the session as Cancelled without acquiring
                // output.
                if (cancellationToken.IsCancellationRequested) { Finish(VehicleControlSessionState.Cancelled); yield break; }
                Start();
            }

            try
            {
                // dt is wall-clock time between consecutive steps, including time the caller
                // spends between MoveNext calls. A caller that pauses for longer than
                // maximumCycleIntervalSeconds faults the session on the next step.
                long previous = Stopwatch.GetTimestamp();
                while (State == VehicleControlSessionState.Running)
                {
                    yield return true;
                    if (cancellationToken.IsCancellationRequested)
                    {
                        RequestStop();
                        yield break;
                    }
                    // Rechecked after the yield because a stop or fault may have happened while
                    // the caller held control.
                    if (State != VehicleControlSessionState.Running) yield break;

                    try
                    {
                        var mode = readCycleMode == null ? VehicleControlCycleMode.Executing : readCycleMode();
                        // In a paused cycle, feedback is not read and a default, invalid feedback
                        // is passed, which StepCore never inspects for that mode.
                        var feedback = mode == VehicleControlCycleMode.Paused
                            ? default(VehicleControlFeedback)
                            : readFeedback();
                        long now = Stopwatch.GetTimestamp();
                        double dt = (now - previous) / (double)Stopwatch.Frequency;
                        previous = now;
                        StepCore(feedback, dt, mode);
                    }
                    catch (Exception error)
                    {
                        // Also covers failures from readCycleMode and readFeedback, which happen
                        // outside StepCore.
                        lock (sync) Finish(VehicleControlSessionState.Faulted, error);
                        throw;
                    }
                }
            }
            finally
            {
                // 枚举器停止时必须执行清场。
                if (State == VehicleControlSessionState.Running) Dispose();
            }
        }

        public void RequestStop()
        {
            lock (sync)
            {
                // Recorded before the state check, so a stop that arrives during a cycle is
                // honoured at that cycle's end.
                stopRequested = true;
                if (state == VehicleControlSessionState.Created || state == VehicleControlSessionState.Running)
                {
                    if (inCycle) return;
                    Finish(VehicleControlSessionState.Cancelled);
                    // A Created session is finished with no lease to release. A failed stop call
                    // is rethrown to the requester.
                    if (stopException != null) throw stopException;
                }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                // Unlike RequestStop, this passes retryCleanup, so a stop call that failed earlier
                // is attempted again.
                stopRequested = true;
                if (inCycle || cleanupInProgress) return;
                Finish(VehicleControlSessionState.Cancelled, null, true);
                if (stopException != null) throw stopException;
            }
        }

        private void Finish(VehicleControlSessionState requested, Exception error = null, bool retryCleanup = false)
        {
            // Only the first error is kept. A later success cannot turn a faulted session into
            // Completed or Cancelled.
            if (error != null && failureException == null) failureException = error;
            // Returns at once when cleanup already succeeded or is running further up the same
            // call chain.
            if (cleanupCompleted || cleanupInProgress) return;
            state = failureException != null ? VehicleControlSessionState.Faulted : requested;
            stopRequested = true;
            // A pending update is answered false whenever the session finishes, so its caller
            // never waits forever.
            if (pending != null) pending.Completion.TrySetResult(false);
            pending = null;
            // Without a retry request, a second Finish after a failed stop only updates state and
            // flags.
            if (cleanupAttempted && !retryCleanup) return;
            cleanupAttempted = true;
            cleanupInProgress = true;
            try
            {
                if (lease != null)
                {
                    try
                    {
                        stop();
                        // A successful retry clears the exception left by an earlier failed stop.
                        stopException = null;
                    }
                    catch (Exception exception)
                    {
                        stopException = exception;
                        if (failureException == null) failureException = exception;
                        state = VehicleControlSessionState.Faulted;
                        // The lease is kept and Completion stays incomplete, so a later Dispose
                        // can try stop again.
                        return;
                    }
                    lease.Dispose();
                    lease = null;
                }
                cleanupCompleted = true;
                // Completion receives the final state only after the lease is released, or
                // immediately when no lease was held.
                completion.TrySetResult(state);
            }
            finally
            {
                cleanupInProgress = false;
            }
        }

        /// <summary>
        /// Snapshot of one accepted revision request. Its Completion answers the caller's task from
        /// ApplyPending or Finish.
        /// </summary>
        private sealed class ReferenceUpdate
        {
            internal readonly long RequestId;
            internal readonly long Revision;
            internal readonly string ReferenceId;
            internal readonly string NextReferenceId;
            internal readonly double ConnectionS;
            internal readonly Trajectory2D Suffix;
            internal readonly CancellationToken Token;
            internal readonly TaskCompletionSource<bool> Completion =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            internal ReferenceUpdate(long requestId, string referenceId, long revision,
                string nextReferenceId, double connectionS, Trajectory2D suffix, CancellationToken token)
            {
                RequestId = requestId; ReferenceId = referenceId; Revision = revision;
                NextReferenceId = nextReferenceId; ConnectionS = connectionS; Suffix = suffix; Token = token;
            }
        }

        /// <summary>
        /// True for every value that is neither NaN nor an infinity.
        /// </summary>
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        private static void RequirePositive(double value, string name)
        {
            // Zero, negatives, NaN and infinities are all rejected with the parameter name.
            if (!IsFinite(value) || value <= 0.0) throw new ArgumentOutOfRangeException(name);
        }
        private static string RequireIdentity(string value, string name)
        {
            // Null, empty and whitespace-only identities are rejected. A valid value is returned
            // unchanged for field initialisation.
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("参考身份不能为空。", name);
            return value;
        }
    }

    /// <summary>
    /// M 规范化后的本地观察速度及其发布身份。
    /// 该本地观察值不是 M 侧传播估计。
    /// </summary>
    public readonly struct VehicleVelocityFeedback
    {
        public VehicleVelocityFeedback(Twist2D velocity, int sourceSequence, DateTimeOffset observedAtUtc)
        {
            // Zero and the default timestamp are the values of an uninitialised struct, so both
            // are rejected.
            if (sourceSequence == 0) throw new ArgumentOutOfRangeException("sourceSequence", "M发布序号不能为零。");
            if (observedAtUtc == default(DateTimeOffset)) throw new ArgumentException("本地观察时刻不能缺失。", "observedAtUtc");
            Velocity = velocity;
            SourceSequence = sourceSequence;
            ObservedAtUtc = observedAtUtc;
        }

        public Twist2D Velocity { get; }
        public int SourceSequence { get; }
        public DateTimeOffset ObservedAtUtc { get; }
    }

    public readonly struct VehicleControlFeedback
    {
        private readonly Pose2D pose;
        private readonly Twist2D velocity;
        private readonly bool isValid;
        /// <summary>
        /// Null when the feedback was built from a raw velocity, set when it came from a stamped
        /// observation.
        /// </summary>
        private readonly VehicleVelocityFeedback? velocityObservation;

        /// <summary>
        /// Validity is taken as given. A default instance has IsValid false, which makes StepCore
        /// fault the session.
        /// </summary>
        public VehicleControlFeedback(Pose2D pose, Twist2D velocity, bool isValid)
        {
            this.pose = pose;
            this.velocity = velocity;
            this.isValid = isValid;
            this.velocityObservation = null;
        }

        public VehicleControlFeedback(Pose2D pose, VehicleVelocityFeedback velocityObservation)
        {
            // default(VehicleVelocityFeedback) bypasses its constructor checks, so the same zero
            // sequence and default timestamp are tested again here.
            if (velocityObservation.SourceSequence == 0 ||
                velocityObservation.ObservedAtUtc == default(DateTimeOffset))
                throw new ArgumentException("速度观察值尚未初始化。", "velocityObservation");
            this.pose = pose;
            this.velocity = velocityObservation.Velocity;
            this.isValid = true;
            this.velocityObservation = velocityObservation;
        }

        public Pose2D Pose { get { return pose; } }
        public Twist2D Velocity { get { return velocity; } }
        public bool IsValid { get { return isValid; } }
        public VehicleVelocityFeedback? VelocityObservation { get { return velocityObservation; } }
    }

    public sealed class VehicleControlCycle
    {
        /// <summary>
        /// Fills the newer fields with Executing for both modes, false for both goal and execution
        /// flags, a null reason and zero timings.
        /// </summary>
        internal VehicleControlCycle(long cycleId, string referenceId, long referenceRevision,
            VehicleControlFeedback feedback, double dt, Twist2D command,
            TrajectoryProjection? projection, MultiSteerSetpointStatus? outputStatus,
            bool goalReached, long? appliedRequestId, bool terminal, double? referenceSpeed,
            double? speedLimit, bool isExecutionCycle = true)
            : this(cycleId, referenceId, referenceRevision, feedback, dt, command, projection, outputStatus,
                goalReached, appliedRequestId, terminal, referenceSpeed, speedLimit, isExecutionCycle,
                VehicleControlCycleMode.Executing, VehicleControlCycleMode.Executing, false, false, null, 0.0, 0.0)
        {
        }

        internal VehicleControlCycle(long cycleId, string referenceId, long referenceRevision,
            VehicleControlFeedback feedback, double dt, Twist2D command,
            TrajectoryProjection? projection, MultiSteerSetpointStatus? outputStatus,
            bool goalReached, long? appliedRequestId, bool terminal, double? referenceSpeed,
            double? speedLimit, bool isExecutionCycle, VehicleControlCycleMode mode,
            VehicleControlCycleMode confirmedMode, bool controllerGoalReached,
            bool hasExecutedReference, string completionReason, double executionElapsedSeconds,
            double terminalElapsedSeconds)
        {
            CycleId = cycleId; ReferenceId = referenceId; ReferenceRevision = referenceRevision;
            Feedback = feedback; DeltaTimeSeconds = dt; Command = command; Projection = projection;
            OutputStatus = outputStatus; GoalReached = goalReached; AppliedRequestId = appliedRequestId;
            IsInTerminalApproach = terminal; ReferenceSpeedMetersPerSecond = referenceSpeed;
            LinearSpeedLimitMetersPerSecond = speedLimit;
            IsExecutionCycle = isExecutionCycle;
            Mode = mode; ConfirmedMode = confirmedMode; ControllerGoalReached = controllerGoalReached;
            HasExecutedReference = hasExecutedReference; CompletionReason = completionReason;
            ExecutionElapsedSeconds = executionElapsedSeconds; TerminalElapsedSeconds = terminalElapsedSeconds;
        }

        // Mode 是周期开始时的模式；ConfirmedMode 是提交后重新读取的模式。
        public VehicleControlCycleMode Mode { get; }
        /// <summary>
        /// GoalReached holds the session's completion flag, while ControllerGoalReached is the
        /// controller's raw flag. They differ when the confirmed mode is Paused.
        /// </summary>
        public VehicleControlCycleMode ConfirmedMode { get; }
        public bool ControllerGoalReached { get; }
        public bool HasExecutedReference { get; }
        public string CompletionReason { get; }
        /// <summary>
        /// Counts only executing and waiting cycles of the session, not wall-clock time since
        /// start.
        /// </summary>
        public double ExecutionElapsedSeconds { get; }
        /// <summary>
        /// Zero while no terminal timer is running, otherwise the counted time since terminal
        /// approach began.
        /// </summary>
        public double TerminalElapsedSeconds { get; }
        public bool IsExecutionCycle { get; }
        public long CycleId { get; }
        public string ReferenceId { get; }
        public long ReferenceRevision { get; }
        public VehicleControlFeedback Feedback { get; }
        public double DeltaTimeSeconds { get; }
        public Twist2D Command { get; }
        public TrajectoryProjection? Projection { get; }
        public MultiSteerSetpointStatus? OutputStatus { get; }
        public bool GoalReached { get; }
        /// <summary>
        /// Request id of the revision applied at the end of this cycle. The cycle itself still
        /// reports the pre-update reference id and revision.
        /// </summary>
        public long? AppliedRequestId { get; }
        public bool IsInTerminalApproach { get; }
        public double? ReferenceSpeedMetersPerSecond { get; }
        public double? LinearSpeedLimitMetersPerSecond { get; }
    }
}
