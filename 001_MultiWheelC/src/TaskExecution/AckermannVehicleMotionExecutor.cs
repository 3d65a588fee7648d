/*
 * Runs one vehicle motion at a time, either an in-place heading rotation or a route-tracking
 * session, on a host drive task, and gives an async consumer measured state plus a two-step
 * capture/apply protocol for swapping in a new reference mid-route. Each motion gets a generation
 * number from BeginMotion; callbacks from the motion enumerator, the drive-task monitor and the
 * control cycle compare their id against it, so work from a superseded motion is dropped. Consumer
 * capture and apply requests are parked in fields under the sync lock and answered by ConsumeCycle
 * on the control thread at the next new cycle. The first failure is kept in failureException,
 * latches a stop through stopSource, and is rethrown by later consumer calls. Both start methods
 * first poll for a fresh idle measurement, then take the lock to create and launch the motion.
 */
using System.Runtime.ExceptionServices;
using System.Collections;
using System.Diagnostics;
using CommonUsage.Chassis;
using ClumsyCore;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using ParkingRobot.Planning.Utils;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.TaskExecution;

/// <summary>四轮阿克曼实时执行器。</summary>
public sealed class AckermannVehicleMotionExecutor : IAckermannMotionExecutor, IAckermannRecordingMotionLifetime
{
    /// <summary>
    /// 300 ms. It limits how old a cached measurement ReadAsync may return, and is passed to
    /// CreateSession as the cycle interval limit.
    /// </summary>
    private const double MaximumCycleIntervalSeconds = 300d / 1000d;

    /// <summary>当前运动生成编号；完成、故障或被替换后变为无效。</summary>
    private long generation;

    private readonly VehicleControlHost host;
    private readonly Action<Trajectory2D> publishPath;
    private readonly PilotConfig config;
    private readonly AckermannDiagnosticLog diagnostics;
    /// <summary>
    /// Set by the rotation callback during a step and swapped out by RunRotation after each step.
    /// </summary>
    private SingleRotationObservation? rotationObservation;
    private readonly AckermannMotionRecording? recording;
    /// <summary>
    /// Created per motion only when recording is enabled and completed at the end of FinishMotion;
    /// with no motion yet, RecordingCleanupCompletion reports an already completed task.
    /// </summary>
    private TaskCompletionSource<bool>? recordingCleanup;
    /// <summary>
    /// An int so Interlocked can set it. Nothing in this class resets it to 0, so once latched
    /// every later start, capture and apply is refused.
    /// </summary>
    private int stopRequested;
    private string failure = "";
    private string readStatus = "NotRead";
    /// <summary>
    /// Source sequence of the last published motor reading; a repeat means the motor has produced
    /// no new measurement.
    /// </summary>
    private int lastMotorSequence;
    /// <summary>
    /// One counter shared by measurement sequence numbers and handoff sequence numbers.
    /// </summary>
    private long sequence;
    private long cycleCount;
    /// <summary>
    /// Id of the last cycle ConsumeCycle processed; a cycle with the same id is ignored.
    /// </summary>
    private long consumedCycleId;
    /// <summary>
    /// Stopwatch timestamp of when consumedCycleId was taken, used to age the state for
    /// continuation decisions.
    /// </summary>
    private long cycleObservedAt;
    private long requestSequence;
    private bool running;
    private bool rotating;
    /// <summary>
    /// True only after a consumed cycle in which the session was Running; reset by BeginMotion and
    /// FinishMotion.
    /// </summary>
    private bool controlReady;
    private bool measurementAvailable;
    private Exception? failureException;
    private CancellationTokenSource? motionCancellation;
    private TaskCompletionSource<bool>? motionCompletion;
    private VehicleControlSession? session;
    private VehicleControlAction? action;
    /// <summary>
    /// Assigned only by StartAsync; rotations leave it unset, and its readers require a tracking
    /// session.
    /// </summary>
    private AckermannContinuationOptions continuationOptions = default!;
    private AckermannRouteProgressMap progress = new();
    private AckermannMotionPlan? activePlan;
    /// <summary>
    /// Route position of the last projection, mapped from the session's arc length through
    /// progress.
    /// </summary>
    private double routeS;
    /// <summary>
    /// Control-trajectory arc length where the approach segment ends; 0 when the plan has no
    /// approach end.
    /// </summary>
    private double routeEntryControlS;
    private bool hasEnteredRoute;
    private AckermannExecutionState? latest;
    /// <summary>
    /// At most one of capture, apply and awaitingApplication may be pending at a time, enforced by
    /// EnsureNoContinuation.
    /// </summary>
    private CaptureCommand? capture;
    private ApplyCommand? apply;
    private ApplyCommand? awaitingApplication;
    private Task<bool>? applicationResult;
    private long pendingRequestId;
    /// <summary>
    /// The only handoff ApplyAsync will accept, matched by reference; cleared on stop, on
    /// application and when a motion ends.
    /// </summary>
    private AckermannHandoff? lastCapture;
    private readonly object sync = new();
    /// <summary>
    /// Linked into every motion's token, so cancelling it stops whatever motion is running.
    /// </summary>
    private readonly CancellationTokenSource stopSource = new();

    /// <summary>使用四轮阿克曼底盘模型创建执行器。</summary>
    public AckermannVehicleMotionExecutor(MultiWheelChassis chassis, PilotConfig config,
        Action<string>? diagnosticSink = null, AckermannDiagnosticLog? diagnosticLog = null,
        MotionRecording? recording = null)
    {
        // The chassis is only checked to be the host's current chassis; the host itself is built
        // from the static pilot definition.
        if (chassis is null) throw new ArgumentNullException(nameof(chassis));
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        // 底盘查找和轨迹发布是宿主边界，不得在运动周期内反射或取空引用。
        if (!ReferenceEquals(chassis, BasicPilotBase.Chassis))
            throw new InvalidOperationException("执行器必须绑定当前宿主底盘。");
        var definition = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        host = new(definition);
        publishPath = definition.UpdateOptimizedPath;
        // Whether detailed logging is on is read from the config flag each time, so changing the
        // flag takes effect without a new executor.
        diagnostics = diagnosticLog ?? new(() => Volatile.Read(in this.config.AckermannDetailedLoggingEnabled), diagnosticSink);
        this.recording = recording is null ? null : new(recording, "AckermannGo", "detour");
    }

    Task IAckermannRecordingMotionLifetime.RecordingCleanupCompletion
    {
        get
        {
            // Read under the lock because BeginMotion replaces recordingCleanup for each motion.
            lock (sync) return recordingCleanup?.Task ?? Task.CompletedTask;
        }
    }

    /// <summary>返回最新真实状态；控制线程不在消费者的等待点上读取动作。</summary>
    public Task<AckermannExecutionState> ReadAsync(CancellationToken cancellationToken)
    {
        // Checks run in priority order: a stored failure, then a finished motion's result, then a
        // fresh measurement, and otherwise an unavailable state carrying readStatus.
        cancellationToken.ThrowIfCancellationRequested();
        lock (sync)
        {
            // 取消清理和安全停止请求不得吞没后台运动错误。
            if (failureException is not null)
                return Task.FromResult(AckermannExecutionState
                    .Unavailable(running, routeS, activePlan?.Id ?? "", "", failureException)
                    .WithRouteEntry(hasEnteredRoute));

            // Reached only with no stored failure; the completed task's outcome is mapped to
            // Completed, Cancelled or Faulted.
            if (!running && motionCompletion is { Task.IsCompleted: true })
            {
                var result = motionCompletion.Task.IsCompletedSuccessfully
                    ? VehicleControlSessionState.Completed
                    : motionCompletion.Task.IsCanceled
                        ? VehicleControlSessionState.Cancelled
                        : VehicleControlSessionState.Faulted;
                // The final yaw is reported only for a Completed tracking session; a rotation has
                // no session, so it gives null.
                return Task.FromResult(AckermannExecutionState.Unavailable(
                    false, routeS, activePlan?.Id ?? "", "MotionFinished", null)
                    .WithMotionResult(result, result == VehicleControlSessionState.Completed
                        ? session?.LatestCycle?.Feedback.Pose.YawRadians : null)
                    .WithRouteEntry(hasEnteredRoute));
            }
            // While idle, no motion thread refreshes latest, so the chassis velocity is read here
            // directly.
            if (!running) ReadIdleVelocity();

            // Freshness is judged on the measurement time: one observed 0.25 s ago is returned as
            // is, while one 0.31 s old falls through to an unavailable state.
            if (measurementAvailable && latest is not null
                && (DateTimeOffset.UtcNow - latest.MeasurementObservedAtUtc).TotalSeconds
                    <= MaximumCycleIntervalSeconds)
            {
                return Task.FromResult(latest);
            }

            return Task.FromResult(AckermannExecutionState.Unavailable(
                running, routeS, activePlan?.Id ?? "", readStatus).WithRouteEntry(hasEnteredRoute));
        }
    }

    /// <summary>
    /// Returns false, meaning no predicted miss, unless the latest cycle is the consumed, valid
    /// execution cycle with a projection and no applied request, and is no older than the
    /// continuation options allow.
    /// </summary>
    internal bool WouldMissContinuationAfterRelease(
        double normalReleaseRouteS, double authorizationWaitSeconds, double preparationSeconds)
    {
        lock (sync)
        {
            var cycle = session?.LatestCycle;
            if (!controlReady || cycle is not { IsExecutionCycle: true } ||
                cycle.Projection is null || !cycle.Feedback.IsValid ||
                cycle.CycleId != consumedCycleId || cycle.AppliedRequestId is not null ||
                Stopwatch.GetElapsedTime(cycleObservedAt).TotalSeconds >
                    continuationOptions.MaximumStateAgeSeconds)
            {
                return false;
            }
            return AckermannVehicleContinuation.WouldMissAdaptiveAfterRelease(
                session!.ReferenceTrajectory, progress.ToRouteS, progress.SampleVehicle,
                normalReleaseRouteS, authorizationWaitSeconds, preparationSeconds,
                continuationOptions);
        }
    }

    /// <summary>原地转到目标世界朝向；停止时内部驱动器完成底盘输出的确定性清零。</summary>
    public async Task AlignAtRestAsync(double targetHeadingRadians, CancellationToken cancellationToken)
    {
        RequireFinite(targetHeadingRadians, nameof(targetHeadingRadians));
        // Requires an idle measurement; throws if a motion already runs or a stop is latched.
        await ReadMeasuredStateAsync(cancellationToken).ConfigureAwait(false);
        var pose = AckermannBusinessPoseReader.Read();
        Task completion;

        lock (sync)
        {
            EnsureCanStart(cancellationToken);
            double delta = AngleMath.NormalizeRadians(targetHeadingRadians - pose.HeadingRadians);
            // Config speed is in degrees per second; for example 30 becomes about 0.5236 rad/s.
            double maximumSpeed = config.InPlaceRotateMaxSpeed * Math.PI / 180d;
            // The rotation is created before BeginMotion, so if creation throws no motion state
            // has changed.
            var created = host.CreateRotation(delta, maximumSpeed,
                observation => Volatile.Write(ref rotationObservation, observation));
            long id = BeginMotion(cancellationToken, true);
            action = created;
            // A null session marks a rotation; FinishMotion and RequestStop then fall back to
            // action.
            session = null;
            // Captured inside the lock because the next BeginMotion replaces motionCompletion.
            completion = motionCompletion!.Task;
            PublishFlags();
            try
            {
                recording?.Begin(id, "rotate", null,
                    targetHeadingRadians, delta);
                recording?.BindVelocitySource();
                // RunRotation is lazy, so nothing in it runs until the drive task steps the
                // enumerator.
                StartMotion(id, RunRotation(id), "Ackermann heading alignment");
            }
            catch (Exception error)
            {
                // With the action still in the Created state, FailFromHost finishes the motion
                // directly so the awaited task faults.
                FailFromHost(id, error);
                throw;
            }
        }

        // Rethrows the motion's fault, or throws on cancellation, because FinishMotion completes
        // this task that way.
        await completion.ConfigureAwait(false);
        // A rotation that completed normally still reports the caller's cancellation if it was
        // requested meanwhile.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>允许主执行器短暂捕获最新规划空间；核心身份由执行器分配。</summary>
    public Task<AckermannHandoff?> CaptureAsync(double planningBudgetSeconds, CancellationToken cancellationToken)
    {
        // This public entry passes no preparation time or previous arc; CaptureExtensionAsync
        // supplies them.
        RequirePositive(planningBudgetSeconds, nameof(planningBudgetSeconds));
        var command = new CaptureCommand(planningBudgetSeconds, cancellationToken);
        return CaptureAsync(command);
    }

    internal Task<AckermannHandoff?> CaptureExtensionAsync(double budget,
        double preparationSeconds, double? previousArc, CancellationToken token)
    {
        var command = new CaptureCommand(budget, token, preparationSeconds, previousArc);
        return CaptureAsync(command);
    }

    private async Task<AckermannHandoff?> CaptureAsync(CaptureCommand command)
    {
        var token = command.Token;
        Task<AckermannHandoff?> result;
        lock (sync)
        {
            ThrowMotionFailure();
            token.ThrowIfCancellationRequested();
            // Returns null instead of throwing when the executor is not in a state that can be
            // captured, and records why.
            if (!running || rotating || !controlReady || Volatile.Read(ref stopRequested) != 0 ||
                activePlan is null)
            {
                recording?.ContinuationDecision("CaptureUnavailable",
                    $"执行器尚不可捕获；running={running}, rotating={rotating}, controlReady={controlReady}, stopRequested={Volatile.Read(ref stopRequested)}",
                    activePlan?.Id, command.Budget);
                return null;
            }
            // Throws while another capture, apply or pending application is outstanding.
            EnsureNoContinuation();
            // The command is answered by ConsumeCycle at the next new cycle, not here.
            capture = command;
            result = capture.Completion.Task;
        }

        // Cancelling a capture only abandons the wait; it does not stop the vehicle.
        return await AwaitControl(result, token, false).ConfigureAwait(false);
    }

    /// <summary>请求安全停止；实时控制周期会无条件输出零速度。</summary>
    public void RequestStop()
    {
        // Latching cancels stopSource first, which cancels the running motion's linked token.
        LatchStop();
        VehicleControlSession? sessionToDispose;
        VehicleControlAction? actionToDispose;
        long id;
        lock (sync)
        {
            sessionToDispose = session;
            actionToDispose = action;
            id = generation;
        }
        try
        {
            // Only faulted objects whose cleanup has not run are disposed here; healthy motions
            // stop through cancellation on the control thread.
            if (sessionToDispose?.State == VehicleControlSessionState.Faulted &&
                !sessionToDispose.CleanupCompleted)
            {
                sessionToDispose.Dispose();
            }
            if (actionToDispose?.State == VehicleControlSessionState.Faulted &&
                !actionToDispose.CleanupCompleted)
            {
                actionToDispose.Dispose();
            }
            // Once a faulted object's cleanup is done, the motion is finished from here with that
            // object's failure.
            if (sessionToDispose?.State == VehicleControlSessionState.Faulted &&
                sessionToDispose.CleanupCompleted ||
                actionToDispose?.State == VehicleControlSessionState.Faulted &&
                actionToDispose.CleanupCompleted)
            {
                FinishMotion(id, sessionToDispose?.FailureException ?? actionToDispose?.FailureException);
            }
        }
        catch (Exception error)
        {
            // A throw during disposal is stored as the motion failure for this generation.
            FailFromHost(id, error);
        }
    }

    private void LatchStop()
    {
        // CompareExchange makes only the first caller cancel stopSource.
        if (Interlocked.CompareExchange(ref stopRequested, 1, 0) == 0) stopSource.Cancel();
        lock (sync)
        {
            // Dropping lastCapture makes any later apply of an already captured handoff fail
            // CanApply.
            lastCapture = null;
            capture?.Completion.TrySetCanceled();
            capture = null;
            apply?.Completion.TrySetCanceled();
            apply = null;
            // A request already sent to the session is cancelled for the consumer but stays in
            // awaitingApplication until ObserveApplication or FinishMotion clears it.
            awaitingApplication?.Completion.TrySetCanceled();
            PublishFlags();
        }
    }

    private async Task<AckermannExecutionState> ReadMeasuredStateAsync(CancellationToken token)
    {
        // Polls every 10 ms until an idle velocity read yields a measurement; after the first one,
        // an unchanged motor sequence still counts as available.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            ThrowMotionFailure();
            if (Volatile.Read(ref stopRequested) != 0)
                throw new InvalidOperationException("Vehicle execution is stop-latched.");
            lock (sync)
            {
                // 运动线程拥有底盘速度读取时，消费者不得竞争底盘状态。
                if (running) throw new InvalidOperationException("A vehicle movement already owns the control loop.");
                ReadIdleVelocity();
                if (measurementAvailable && latest is not null) return latest;
            }
            await Task.Delay(10, token).ConfigureAwait(false);
        }
    }

    private void EnsureCanStart(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Volatile.Read(ref stopRequested) != 0)
            throw new InvalidOperationException("Vehicle execution is stop-latched.");
        if (running) throw new InvalidOperationException("A vehicle movement already owns the control loop.");
    }

    private long BeginMotion(CancellationToken token, bool isRotation)
    {
        // The previous motion's linked source is disposed only when the next motion starts.
        motionCancellation?.Dispose();
        // Linking to stopSource lets RequestStop cancel this motion, and linking to the caller's
        // token lets the caller cancel it.
        motionCancellation = CancellationTokenSource.CreateLinkedTokenSource(stopSource.Token, token);
        motionCompletion = NewCompletion<bool>();
        if (recording is not null) recordingCleanup = NewCompletion<bool>();
        running = true;
        rotating = isRotation;
        controlReady = false;
        measurementAvailable = false;
        cycleCount = 0;
        consumedCycleId = 0;
        cycleObservedAt = 0;
        failure = "";
        failureException = null;
        // The returned id is the generation that every later callback for this motion must match.
        return ++generation;
    }

    private void StartMotion(long id, IEnumerable<bool> movement, string name)
    {
        // The enumerator reports how the movement ends through FinishMotion and calls BeforeCycle
        // before each step.
        var enumerator = new AckermannMotionEnumerator(movement, motionCancellation!.Token,
            error => FinishMotion(id, error),
            () => BeforeCycle(id));
        var drive = new DriveTask(host.RunResettableMotion(enumerator.Run()), name, true);
        // A watcher turns a drive task that ends or throws before cleanup into a motion failure.
        MonitorDriveTask(id, drive);
    }

    private IEnumerable<bool> RunTracking(long id)
    {
        // Steps while waiting for the first feedback before control starts.
        foreach (var started in host.WaitForFeedback(motionCancellation!.Token))
            yield return started;

        var jumpRecorder = new DetourJumpRecorder();
        using var iterator = session!.Run(() => ReadTrackingFeedback(jumpRecorder),
            motionCancellation.Token).GetEnumerator();
        while (true)
        {
            bool hasNext = iterator.MoveNext();
            // Runs after every step, including the last, so the final cycle's state and any
            // pending requests are still consumed.
            ConsumeCycle(id);
            if (!hasNext || !iterator.Current) break;
            yield return true;
        }
    }

    private VehicleControlFeedback ReadTrackingFeedback(DetourJumpRecorder jumpRecorder)
    {
        var feedback = host.ReadFeedback();
        // The jump recorder is fed only while the config flag is on; otherwise it is reset so old
        // samples are not carried over.
        if (MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf?.RecordDetourJump == true)
            jumpRecorder.Observe(MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self,
                DetourPoseReader.ReadSample(), feedback.Velocity);
        else
            jumpRecorder.Reset();
        return feedback;
    }

    private IEnumerable<bool> RunRotation(long id)
    {
        var diagnosticsAccumulator = new SingleRotationTaskDiagnostics(diagnostics, recording);
        using var iterator = action!.Run(motionCancellation!.Token).GetEnumerator();
        while (true)
        {
            // Cleared before each step so that an observation left from an earlier step is not
            // recorded again.
            Volatile.Write(ref rotationObservation, null);
            bool hasNext = iterator.MoveNext();
            // Exchange reads and clears in one step, so each observation is recorded at most once.
            var observation = Interlocked.Exchange(ref rotationObservation, null);
            lock (sync)
            {
                // Velocity is read and published under the lock because consumers read latest
                // under the same lock.
                var feedback = host.ReadVelocity();
                PublishVelocity(feedback);
                recording?.Rotation(feedback, cycleCount);
                if (observation is not null)
                    diagnosticsAccumulator.Record(observation, host.ReadRotationWheelDiagnostics);
            }
            if (!hasNext || !iterator.Current) break;
            yield return true;
        }
    }

    private void BeforeCycle(long id)
    {
        lock (sync)
        {
            // Throws OperationCanceledException when this motion has been superseded, finished or
            // cancelled, which ends the enumerator.
            EnsureCurrentMotion(id);
            ++cycleCount;
            // cycleCount starts at 0 for each motion, so the first step is recorded as 1.
            recording?.Step(cycleCount);
        }
    }

    private void ConsumeCycle(long id)
    {
        lock (sync)
        {
            EnsureCurrentMotion(id);
            // The reference trajectory is shown only while the session runs; null clears the
            // published path.
            publishPath(session!.State == VehicleControlSessionState.Running
                ? session.ReferenceTrajectory : null);
            var cycle = session!.LatestCycle;
            // Without a new cycle nothing else runs, so pending captures and applies wait for one.
            if (cycle is null || cycle.CycleId == consumedCycleId) return;
            consumedCycleId = cycle.CycleId;
            cycleObservedAt = Stopwatch.GetTimestamp();
            controlReady = session.State == VehicleControlSessionState.Running;
            if (cycle.Projection is not null)
                routeS = progress.ToRouteS(cycle.Projection.Value.ArcLengthMeters);
            // Route entry is latched once, on the first valid execution cycle whose projected arc
            // reaches the end of the approach.
            if (!hasEnteredRoute && cycle.IsExecutionCycle && cycle.Feedback.IsValid &&
                cycle.Projection is not null &&
                cycle.Projection.Value.ArcLengthMeters >= routeEntryControlS)
            {
                hasEnteredRoute = true;
            }
            // A cycle without a motor observation marks the measurement unavailable instead of
            // keeping stale data.
            if (cycle.Feedback.VelocityObservation is { } velocityObservation)
            {
                PublishVelocity(velocityObservation);
            }
            else
            {
                measurementAvailable = false;
                readStatus = "MissingMotorObservation";
            }
            recording?.Cycle(cycle, routeS, activePlan?.TargetRouteS, cycleCount, progress, hasEnteredRoute);
            // A pending reference update is resolved before new requests are considered.
            ObserveApplication(cycle);

            // The capture is removed before evaluation so each request is answered exactly once.
            var currentCapture = capture;
            capture = null;
            if (currentCapture is not null)
            {
                if (currentCapture.Token.IsCancellationRequested)
                {
                    currentCapture.Completion.TrySetCanceled();
                }
                else if (!AckermannVehicleContinuation.TryCaptureExtension(
                        session!, currentCapture.Budget,
                        currentCapture.PreparationSeconds,
                        Stopwatch.GetElapsedTime(cycleObservedAt).TotalSeconds, progress,
                        continuationOptions, currentCapture.PreviousArc, out var token,
                        out var rejectionReason))
                {
                    diagnostics.Write("CaptureUnavailable", () => rejectionReason);
                    recording?.ContinuationDecision("CaptureUnavailable", rejectionReason,
                        activePlan?.Id, currentCapture.Budget);
                    currentCapture.Completion.TrySetResult(null);
                }
                else if (token.ReferencePoint.ArcLengthMeters <= routeEntryControlS)
                {
                    recording?.ContinuationDecision("CaptureUnavailable",
                        "未来H仍位于接入段，尚无可接续的任务后缀。",
                        activePlan?.Id, currentCapture.Budget);
                    currentCapture.Completion.TrySetResult(null);
                }
                else
                {
                    // The handoff number comes from the counter shared with measurements.
                    lastCapture = progress.CreateHandoff(token, activePlan!.Id, ++sequence);
                    recording?.ContinuationDecision("Captured", "已捕获空间H，等待规划与提交。",
                        activePlan!.Id, currentCapture.Budget, token);
                    currentCapture.Completion.TrySetResult(lastCapture);
                }
            }

            // Apply is handled after capture, so a capture and an apply never use the same cycle's
            // state in a different order.
            var currentApply = apply;
            apply = null;
            if (currentApply is null) return;
            if (currentApply.Token.IsCancellationRequested)
            {
                currentApply.Completion.TrySetCanceled();
                return;
            }
            // Conditions are checked again because the cycle, stop flag or capture may have
            // changed since ApplyAsync accepted the command.
            if (!CanApply(currentApply.Handoff))
            {
                RecordApplyRejected(currentApply.Handoff);
                currentApply.Completion.TrySetResult(false);
                return;
            }
            var vehicle = currentApply.Handoff.VehicleToken!;
            recording?.SubmitFuture(currentApply.Plan, currentApply.Handoff);
            // Each reference update gets a new request id that the applying cycle must report
            // back.
            pendingRequestId = ++requestSequence;
            awaitingApplication = currentApply;
            applicationResult = session!.RequestReferenceUpdate(pendingRequestId,
                vehicle.ReferenceId, vehicle.TrajectoryRevision,
                currentApply.Plan.Id, vehicle.ReferencePoint.ArcLengthMeters,
                currentApply.Plan.Control.ToVehicleTrajectory(), currentApply.Token);
            recording?.Update(pendingRequestId, nameof(VehicleReferenceUpdateResult.Pending), null);
            // A request that completed at once is resolved now instead of waiting for a later
            // cycle.
            if (applicationResult.IsCompleted) ObserveApplication(null);
        }
    }

    private void ObserveApplication(VehicleControlCycle? cycle)
    {
        // Does nothing until the pending update task has finished.
        if (awaitingApplication is null || !applicationResult!.IsCompleted) return;
        var command = awaitingApplication;
        if (applicationResult.IsCanceled)
        {
            recording?.Update(pendingRequestId, nameof(VehicleReferenceUpdateResult.Cancelled), null);
            command.Completion.TrySetCanceled();
        }
        else
        {
            bool applied = applicationResult.GetAwaiter().GetResult();
            if (applied)
            {
                // A successful update must be confirmed by the cycle reporting this request id;
                // otherwise this throws out of ConsumeCycle on the control thread.
                if (cycle?.AppliedRequestId != pendingRequestId)
                    throw new InvalidOperationException("Reference update completed without its matching control cycle.");
                recording?.Update(pendingRequestId, nameof(VehicleReferenceUpdateResult.Applied), null);
                // The candidate progress map and plan take effect only once the session has
                // applied the update, so route positions switch to the new suffix together.
                progress = command.Progress;
                activePlan = command.Plan;
                // Clearing the capture prevents the same handoff from being applied twice.
                lastCapture = null;
                PublishFlags();
            }
            else recording?.Update(pendingRequestId, nameof(VehicleReferenceUpdateResult.Rejected),
                session!.LastReferenceUpdateReason);
            command.Completion.TrySetResult(applied);
        }
        awaitingApplication = null;
        applicationResult = null;
    }


    /// <summary>线性化应用路径素材化所选H对应的候选；所有实时格式变换止于此边界。</summary>
    public async Task<bool> ApplyAsync(AckermannMotionPlan plan, AckermannHandoff handoff,
        CancellationToken cancellationToken)
    {
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        if (handoff is null) throw new ArgumentNullException(nameof(handoff));
        Task<bool> result;
        lock (sync)
        {
            ThrowMotionFailure();
            cancellationToken.ThrowIfCancellationRequested();
            // Returns false instead of throwing when the handoff is no longer usable, and records
            // why.
            if (!CanApply(handoff))
            {
                RecordApplyRejected(handoff);
                return false;
            }
            EnsureNoContinuation();
            // The plan must start at the handoff's route position to within 1e-6 m; an origin of
            // 12.0000004 against 12.0 is accepted, while 12.00001 is rejected.
            if (Math.Abs(plan.OriginRouteS - handoff.RouteS) > 1e-6)
            {
                recording?.ContinuationDecision("ApplyRejected",
                    FormattableString.Invariant($"规划起点与H不匹配；planOrigin={plan.OriginRouteS:G17}, handoffRouteS={handoff.RouteS:G17}, tolerance=1e-6 m"),
                    activePlan?.Id, token: handoff.VehicleToken);
                return false;
            }
            // Throws ArgumentException if the plan's trajectory does not end at its declared
            // target.
            ValidatePlanProgress(plan);
            // The extended progress map is built now, under the lock, and installed only when the
            // session applies the update.
            var candidate = progress.WithSuffix(plan, handoff.VehicleToken!.ReferencePoint.ArcLengthMeters);
            apply = new(plan, handoff, candidate, cancellationToken);
            result = apply.Completion.Task;
        }

        // Unlike capture, cancelling an apply also requests a safe stop.
        return await AwaitControl(result, cancellationToken, true).ConfigureAwait(false);
    }

    /// <summary>开始第一版规划的路径跟随；消费者取消只请求安全停止。</summary>
    public async Task StartAsync(AckermannMotionPlan plan, CancellationToken cancellationToken)
    {
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        // Requires an idle measurement; throws if a motion already runs or a stop is latched.
        await ReadMeasuredStateAsync(cancellationToken).ConfigureAwait(false);
        lock (sync)
        {
            EnsureCanStart(cancellationToken);
            var map = new AckermannRouteProgressMap();
            ResetProgress(map, plan);
            // The session and options are created before BeginMotion, so a throw here leaves no
            // motion started.
            var createdSession = host.CreateSession(plan.Id, plan.Control.ToVehicleTrajectory(),
                config.ParkingMaximumCommandSpeed,
                config.InPlaceRotateMaxSpeed * Math.PI / 180d,
                config.ParkingBrakeDeceleration,
                MaximumCycleIntervalSeconds);
            var options = new AckermannContinuationOptions(config.ParkingBrakeDeceleration, 1.0, 0.1, 0.25,
                config.ParkingStanleyCurvaturePreviewSeconds, config.ParkingStanleyMaximumCurvaturePreviewMeters, config.ParkingTerminalApproachDistance,
                config.ParkingStopEquivalentDelay, config.ParkingTerminalBrakingPreview);
            long id = BeginMotion(cancellationToken, false);
            session = createdSession;
            action = null;
            continuationOptions = options;
            progress = map;
            activePlan = plan;
            routeS = plan.OriginRouteS;
            // Without an approach end the route counts from control arc 0.
            routeEntryControlS = plan.ApproachEndControlS ?? 0;
            // A plan without an approach is on the route from the start.
            hasEnteredRoute = plan.Approach is null;
            PublishFlags();

            try
            {
                recording?.Begin(id, "track", plan);
                recording?.Bind(session);
                StartMotion(id, RunTracking(id), "Ackermann route");
            }
            catch (Exception error)
            {
                FailFromHost(id, error);
                throw;
            }
        }
    }

    private void EnsureCurrentMotion(long id)
    {
        // OperationCanceledException makes the enumerator end quietly for a superseded or finished
        // motion.
        if (id != generation || !running) throw new OperationCanceledException();
        motionCancellation!.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Every condition must hold, including that the handoff is the one last captured, names the
    /// active plan and carries a vehicle token the session still accepts.
    /// </summary>
    private bool CanApply(AckermannHandoff handoff) => running && !rotating && controlReady
        && Volatile.Read(ref stopRequested) == 0 && ReferenceEquals(lastCapture, handoff)
        && activePlan is not null && activePlan.Id == handoff.ExpectedPlanId
        && handoff.VehicleToken is not null && handoff.VehicleToken.CanApply(session);

    private void RecordApplyRejected(AckermannHandoff handoff)
    {
        recording?.ContinuationDecision("ApplyRejected",
            $"提交前H已不可用；running={running}, rotating={rotating}, controlReady={controlReady}, stopRequested={Volatile.Read(ref stopRequested)}, sameCapture={ReferenceEquals(lastCapture, handoff)}, expectedPlan={handoff.ExpectedPlanId}；参考身份与累计投影见本条快照，H必须在当前匹配线段之后。",
            activePlan?.Id, token: handoff.VehicleToken);
    }

    private void EnsureNoContinuation()
    {
        // Keeps capture and apply strictly one at a time across consumers.
        if (capture is not null || apply is not null || awaitingApplication is not null)
            throw new InvalidOperationException("A continuation operation is already in progress.");
    }

    private async Task<T> AwaitControl<T>(Task<T> task, CancellationToken token, bool stopOnCancellation)
    {
        try
        {
            ThrowMotionFailure();
            // A separate completion lets the wait end on cancellation without cancelling the
            // underlying command task.
            var cancelled = NewCompletion<bool>();
            using var registration = token.Register(() => cancelled.TrySetResult(true));
            var completed = await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
            ThrowMotionFailure();
            // A cancelled token wins even if the task finished at the same moment.
            if (ReferenceEquals(completed, cancelled.Task) || token.IsCancellationRequested)
            {
                // An apply cancelled by its caller latches a stop before throwing.
                if (stopOnCancellation) RequestStop();
                token.ThrowIfCancellationRequested();
            }
            var result = await task.ConfigureAwait(false);
            ThrowMotionFailure();
            // An apply that completes after a stop was latched throws rather than reporting
            // success.
            if (stopOnCancellation) stopSource.Token.ThrowIfCancellationRequested();
            return result;
        }
        catch
        {
            // Any exception from the wait is replaced by the stored motion failure when there is
            // one.
            ThrowMotionFailure();
            throw;
        }
    }

    private void FinishMotion(long id, Exception? error)
    {
        lock (sync)
        {
            // The generation and running checks make repeated or late calls do nothing.
            if (id != generation || !running) return;
            publishPath(null);
            // Objects that never started are disposed here because their own exit cleanup never
            // runs.
            if (session?.State == VehicleControlSessionState.Created) session.Dispose();
            if (action?.State == VehicleControlSessionState.Created) action.Dispose();
            // A failure reported by the session or action takes precedence over the one passed in.
            error = session?.FailureException ?? action?.FailureException ?? error;
            bool cleanupCompleted = session?.CleanupCompleted ?? action?.CleanupCompleted ?? false;
            var state = session?.State ?? action?.State ?? VehicleControlSessionState.Faulted;
            // Ending in any state other than Completed without an error counts as cancellation.
            if (error is null && state != VehicleControlSessionState.Completed)
                error = new OperationCanceledException("The movement did not complete normally.");
            // If chassis output cleanup has not finished, the motion becomes a failure instead of
            // a normal end.
            if (!cleanupCompleted)
            {
                FailFromHost(id, error ?? new InvalidOperationException(
                    "Movement output cleanup has not completed."));
                return;
            }
            recording?.End(error);
            running = rotating = controlReady = false;
            lastCapture = null;
            // Pending consumer commands end with null or false rather than cancellation when the
            // motion ends.
            capture?.Completion.TrySetResult(null);
            capture = null;
            apply?.Completion.TrySetResult(false);
            apply = null;
            awaitingApplication?.Completion.TrySetResult(false);
            awaitingApplication = null;
            applicationResult = null;
            if (error is not null)
            {
                // Cancellation latches a stop but is not stored as a failure, so later calls do
                // not rethrow it.
                if (error is not OperationCanceledException)
                    failureException ??= error;
                failure = failureException?.Message ?? "";
                LatchStop();
            }
            PublishFlags();
            diagnostics.Write("MotionFinished", () => "计划=" + activePlan?.Id + "，结果=" + state);
            // The completion outcome mirrors the error: cancelled, faulted or success.
            if (error is OperationCanceledException) motionCompletion!.TrySetCanceled();
            else if (error is not null) motionCompletion!.TrySetException(error);
            else motionCompletion!.TrySetResult(true);
            // Completed last, after the recording has ended and all state has been reset.
            recordingCleanup?.TrySetResult(true);
        }
    }

    private void MonitorDriveTask(long id, DriveTask task)
    {
        // A background task blocks on the drive task so its end can be checked against this
        // motion.
        _ = Task.Run(() =>
        {
            try { task.Wait(); }
            catch (Exception error) { FailFromHost(id, error); }
            lock (sync)
            {
                // If the drive task ended while this generation is still running, cooperative
                // cleanup did not happen and the motion is failed.
                if (id == generation && running)
                    FailFromHost(id, new InvalidOperationException("DriveTask ended before cooperative movement cleanup."));
            }
        });
    }

    private void FailFromHost(long id, Exception error)
    {
        lock (sync)
        {
            // Failures from superseded or already finished motions are ignored.
            if (id != generation || !running) return;
            publishPath(null);
            // Only the first failure of a motion is kept; later ones keep its message.
            failureException ??= error;
            failure = failureException.Message;
            // 运动控制线程尚未运行时没有 finally 退出块。在这里执行它的
            // 一次性清理，并返回一个可等待的同一故障。
            if (session?.State == VehicleControlSessionState.Created ||
                action?.State == VehicleControlSessionState.Created)
            {
                FinishMotion(id, failureException);
                return;
            }
            // For a motion that has started, a stop is latched and the completion faulted; the
            // control thread's own exit finishes the rest.
            LatchStop();
            motionCompletion!.TrySetException(failureException);
            PublishFlags();
        }
    }

    private void ThrowMotionFailure()
    {
        Exception? captured;
        lock (sync) captured = failureException;
        // ExceptionDispatchInfo rethrows with the original stack trace, and the exception is
        // copied out of the lock before throwing.
        if (captured is not null) ExceptionDispatchInfo.Capture(captured).Throw();
    }

    private void ReadIdleVelocity()
    {
        try
        {
            PublishVelocity(host.ReadVelocity());
        }
        catch (Exception error)
        {
            // Read errors are not thrown; they mark the measurement unavailable and set readStatus
            // to the exception type and message.
            measurementAvailable = false;
            readStatus = error.GetType().Name + ": " + error.Message;
        }
    }

    private void PublishVelocity(VehicleVelocityFeedback feedback)
    {
        // An unchanged motor sequence adds no new state; a previously published measurement still
        // counts as available.
        if (feedback.SourceSequence == lastMotorSequence)
        {
            measurementAvailable = latest is not null;
            readStatus = "MotorSequenceUnchanged";
            PublishFlags();
            return;
        }
        lastMotorSequence = feedback.SourceSequence;
        Twist2D velocity = feedback.Velocity;
        long measurementSequence = ++sequence;
        // Each new reading rebuilds latest together with the current execution flags and route
        // position.
        latest = AckermannExecutionState.FromWheelFeedback(
            velocity, measurementSequence, feedback.ObservedAtUtc,
            running, false, routeS, activePlan?.Id ?? "", failure, failureException)
            .WithRouteEntry(hasEnteredRoute);
        measurementAvailable = true;
        readStatus = "MotorFeedbackPublished";
    }

    /// <summary>
    /// Does nothing until a first measurement exists, because it only updates an existing latest.
    /// </summary>
    private void PublishFlags() => latest = latest?.WithExecutionFlags(
        running, false, routeS, activePlan?.Id ?? "", failure, failureException)
        .WithRouteEntry(hasEnteredRoute);

    private static void ResetProgress(AckermannRouteProgressMap map, AckermannMotionPlan plan)
    {
        ValidatePlanProgress(plan);
        // Local arc length is mapped to distance from the origin; if ToRouteS(3) is 15 and the
        // origin is 12, local 3 maps to 3.
        map.Reset(plan, plan.OriginRouteS, plan.Control.ControlTrajectory.TotalLengthMeters,
            localS => plan.ToRouteS(localS) - plan.OriginRouteS);
    }

    private static void ValidatePlanProgress(AckermannMotionPlan plan)
    {
        // The end of the control trajectory must map to the declared target within 1e-6; for a 10
        // m trajectory with ToRouteS(10) = 22, a target of 22 passes.
        double declaredTargetRouteS = plan.ToRouteS(plan.Control.ControlTrajectory.TotalLengthMeters);
        if (Math.Abs(declaredTargetRouteS - plan.TargetRouteS) > 1e-6)
            throw new ArgumentException("The planned reference does not cover its declared route interval.", nameof(plan));
    }

    private static void RequireFinite(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException(name);
    }

    private static void RequirePositive(double value, string name)
    {
        RequireFinite(value, name);
        // Zero is rejected along with negative and non-finite values.
        if (value <= 0) throw new ArgumentOutOfRangeException(name);
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a source under sync never runs awaiting
    /// consumer code inline while the lock is held.
    /// </summary>
    private static TaskCompletionSource<T> NewCompletion<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// A capture request parked for the control thread; the public CaptureAsync leaves preparation
    /// time and previous arc null.
    /// </summary>
    private sealed class CaptureCommand
    {
        internal CaptureCommand(double budget, CancellationToken token,
            double? preparationSeconds = null, double? previousArc = null)
        {
            Budget = budget; Token = token; PreparationSeconds = preparationSeconds;
            PreviousArc = previousArc;
        }

        internal double Budget { get; }
        internal double? PreparationSeconds { get; }
        internal double? PreviousArc { get; }
        internal CancellationToken Token { get; }
        internal TaskCompletionSource<AckermannHandoff?> Completion { get; } = NewCompletion<AckermannHandoff?>();
    }

    /// <summary>
    /// An apply request parked for the control thread, carrying the candidate progress map that is
    /// installed only if the session applies it.
    /// </summary>
    private sealed class ApplyCommand
    {
        internal ApplyCommand(AckermannMotionPlan plan, AckermannHandoff handoff,
            AckermannRouteProgressMap progress, CancellationToken token)
        {
            Plan = plan; Handoff = handoff; Progress = progress; Token = token;
        }

        internal AckermannMotionPlan Plan { get; }
        internal AckermannHandoff Handoff { get; }
        internal AckermannRouteProgressMap Progress { get; }
        internal CancellationToken Token { get; }
        internal TaskCompletionSource<bool> Completion { get; } = NewCompletion<bool>();
    }
}
