/*
 * Runs one closed-loop movement test. It reserves motion ownership and reads vehicle feedback
 * once. From that snapshot it bootstraps a plan, either from the goal and obstacles or from an
 * under-car scene, and runs a single planning cycle to freeze a trajectory. It then aligns the
 * wheels and drives a vehicle control session, passing each control cycle to the display and the
 * tracking experiment. Every resource is installed through
 * TryRunVisualizationStartupIfSessionLive, so a concurrent Stop either sees that resource or
 * prevents it from being installed. The finally block and Stop both tear down whatever is still
 * owned, and the motion reservation is released only after the workflow has finished and no owned
 * control remains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.ControllerIntegration;
using MultiWheelC.ControllerIntegration.Planning;
using MultiWheelC.Experiments.TrajectoryPlanning.Observation;
using MultiWheelC.Experiments.TrajectoryPlanning.UnderCar;
using MultiWheelC.TaskExecution;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Preparation;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC
{
    /// <summary>
    /// Owns the per-run resources and coordinates their release between the run thread and a
    /// concurrent Stop call.
    /// </summary>
    internal sealed class EmClosedLoopControlSession
    {
        private readonly long sessionId;
        private readonly EmClosedLoopRunRequest request;
        private readonly CancellationTokenSource cancellation;
        private readonly Action<string> reportStatus;
        private readonly Action<string, Exception> reportFailure;
        private readonly Func<Action, bool> tryRunIfSessionCurrent;
        /// <summary>
        /// Guards every active* field, motionReservation, workflowFinished and stopRequested; held
        /// also while the runner's callback runs during startup registration.
        /// </summary>
        private readonly object sessionSync = new object();
        private DriveTask activeDriveTask;
        private TaskExecution.VehicleControlSession activeVehicleSession;
        private TaskExecution.VehicleControlAction activeAction;
        /// <summary>
        /// Managed thread id of the thread currently enumerating a motion sequence, or 0 when none
        /// is; StopDriveTask compares against it.
        /// </summary>
        private int controlThreadId;
        private IDisposable motionReservation;
        /// <summary>
        /// Set only at the end of RunAsync's finally block; until then
        /// ReleaseMotionReservationIfCleaned keeps the reservation even if nothing else is owned.
        /// </summary>
        private bool workflowFinished;
        private EmClosedLoopVisualizationSession activeVisualizationSession;
        private bool stopRequested;
        private UnderCarPresentation activeUnderCarPresentation;

        /// <summary>
        /// The runner uses this to decide whether a stopped or finished session must be kept for a
        /// retried stop; it is false while any output or the reservation is still held.
        /// </summary>
        internal bool CleanupCompleted
        {
            get
            {
                lock (sessionSync)
                {
                    return activeVehicleSession == null
                        && activeAction == null
                        && motionReservation == null;
                }
            }
        }

        internal EmClosedLoopControlSession(
            long sessionId,
            EmClosedLoopRunRequest request,
            CancellationTokenSource cancellation,
            Action<string> reportStatus,
            Action<string, Exception> reportFailure,
            Func<Action, bool> tryRunIfSessionCurrent)
        {
            this.sessionId = sessionId;
            this.request = request ?? throw new ArgumentNullException(nameof(request));
            this.cancellation = cancellation ?? throw new ArgumentNullException(nameof(cancellation));
            this.reportStatus = reportStatus ?? throw new ArgumentNullException(nameof(reportStatus));
            this.reportFailure = reportFailure ?? throw new ArgumentNullException(nameof(reportFailure));
            // Supplied by the runner; it runs the action only while this session is still the
            // runner's active one and reports whether it ran.
            this.tryRunIfSessionCurrent = tryRunIfSessionCurrent ?? throw new ArgumentNullException(nameof(tryRunIfSessionCurrent));
        }

        internal async Task RunAsync()
        {
            var token = cancellation.Token;
            DriveTask driveTask = null;
            EmClosedLoopVisualizationSession visualizationSession = null;
            EmClosedLoopTrackingExperiment trackingExperiment = null;
            UnderCarPresentation underCarPresentation = null;
            Exception executionError = null;
            try
            {
                token.ThrowIfCancellationRequested();
                PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                // The reservation is acquired inside the guarded startup, so a Stop or
                // cancellation that came first leaves nothing acquired; the early return still
                // runs the finally block.
                if (!TryRunVisualizationStartupIfSessionLive(() =>
                    motionReservation = MotionOwnershipCoordinator.AcquireSingle(pilot)))
                    return;
                var host = new TaskExecution.VehicleControlHost(pilot);
                // Blocks until the host reports feedback, run as a drive task so Stop can
                // interrupt it.
                RunDriveTask(host.WaitForFeedback(token), token);
                // Planning uses only this single snapshot; the vehicle is not re-read before
                // control starts.
                var initialState = ReadPlanningState(host);
                // With under-car input the scene is built around the current pose and produces its
                // own bootstrap job; otherwise the job comes from the requested goal and
                // obstacles.
                var scene = request.UnderCarInput?.CreateScene(initialState.Pose);
                var job = scene == null
                    ? TrajectoryObservationSetupFactory.CreateBootstrapJob(
                        initialState.Pose,
                        request.Goal,
                        request.Settings,
                        request.Obstacles,
                        request.ObstacleSnapshotVersion)
                    : scene.CreateBootstrapJob(request.Settings, request.ObstacleSnapshotVersion);
                if (scene != null)
                {
                    // Display startup errors are only reported, so a failed presentation does not
                    // abort planning; the run returns only when the session is no longer live.
                    if (!TryRunVisualizationStartupIfSessionLive(() =>
                    {
                        try
                        {
                            underCarPresentation = new UnderCarPresentation(sessionId, scene, reportStatus);
                            activeUnderCarPresentation = underCarPresentation;
                            underCarPresentation.Draw(bootstrap: null, trajectory: null, initialState, "钻车测试：正在生成地图与规划路径");
                        }
                        catch (Exception error) { reportFailure("钻车 C 层显示未启动", error); }
                    }))
                        return;
                    reportStatus("钻车目标：("
                        + scene.Goal.X.ToString("F3", CultureInfo.InvariantCulture)
                        + ", "
                        + scene.Goal.Y.ToString("F3", CultureInfo.InvariantCulture)
                        + ") m，yaw="
                        + (scene.Goal.Heading * 180d / Math.PI).ToString("F2", CultureInfo.InvariantCulture)
                        + " deg。");
                }
                PlanningBootstrapResult bootstrap;
                // The bootstrap deadline is linked to the session token and disposed as soon as
                // bootstrapping returns.
                using (var bootstrapDeadline = EmClosedLoopPlanningDeadlines.CreateBootstrap(request.Settings, token))
                {
                    bootstrap = new PlanningBootstrapper().Bootstrap(
                        job,
                        bootstrapDeadline,
                        request.Settings.AdditionalClearanceReserveMeters,
                        token);
                }
                // Drawn before the success check so a failure reason is shown on screen before the
                // exception below ends the run.
                underCarPresentation?.Draw(
                    bootstrap,
                    null,
                    initialState,
                    bootstrap.Succeeded ? "钻车测试：地图与路径已生成，正在规划 EM" : "钻车规划失败：" + bootstrap.FailureReason);
                if (!bootstrap.Succeeded)
                {
                    throw new InvalidOperationException(EmClosedLoopDiagnosticTranslator.TranslateBootstrap(bootstrap.FailureReason, request.Settings));
                }
                // Under-car runs accept only a single segment that ends at the goal boundary; any
                // direction change is rejected before the chassis is commanded.
                if (scene != null && (bootstrap.Segments.Count != 1 || bootstrap.Segments[0].EndBoundary.BoundaryType != EmBoundaryType.Goal))
                    throw new InvalidOperationException("钻车路径包含换向：本测试只支持单方向到达前轮中央，未启动底盘。");

                var planningController = new TrajectoryObservationController(
                    bootstrap,
                    request.Settings,
                    new EmPlanningService(new OsqpNativeSolver()),
                    "em-closed-loop-" + sessionId.ToString(CultureInfo.InvariantCulture));
                PlanningCycleResult planningCycle;
                using (var emDeadline = EmClosedLoopPlanningDeadlines.CreateEm(request.Settings, token))
                {
                    planningCycle = await planningController.StartCycle(
                        initialState.CapturedAtUtc,
                        initialState,
                        emDeadline,
                        token).ConfigureAwait(false);
                }
                if (!planningCycle.Published || planningController.PublishedTrajectory == null)
                {
                    // Prefers the planner result's failure reason and falls back to the cycle
                    // diagnostic when the result is missing or the reason is blank.
                    string reason = planningCycle.Result == null ? string.Empty : planningCycle.Result.FailureReason;
                    string rawDiagnostic = string.IsNullOrWhiteSpace(reason) ? planningCycle.Diagnostic : reason;
                    throw new InvalidOperationException(
                        EmClosedLoopDiagnosticTranslator.TranslateEm(rawDiagnostic, request.Settings));
                }

                var emTrajectory = planningController.PublishedTrajectory;
                // Scene validation and trajectory adaptation both happen before any wheel command
                // is issued.
                scene?.ValidatePublishedTrajectory(emTrajectory);
                var controlTrajectory = new EmControlTrajectoryAdapter().CreateVehicleTrajectory(emTrajectory);
                trackingExperiment = EmClosedLoopTrackingExperiment.TryCreate(
                    sessionId,
                    emTrajectory.Metadata.Direction,
                    controlTrajectory,
                    request.MaximumCommandSpeedMetersPerSecond,
                    request.Settings.MaximumAccelerationMetersPerSecondSquared,
                    request.Settings.MaximumDecelerationMetersPerSecondSquared,
                    request.TrackingOptions,
                    reportStatus);
                if (scene == null)
                {
                    visualizationSession = EmClosedLoopVisualizationSession.TryStart(
                        sessionId,
                        bootstrap,
                        emTrajectory,
                        initialState,
                        request.Settings,
                        reportStatus);
                    // If registration is refused, the session was never recorded as active, so it
                    // is disposed here; the local is nulled so the finally block does not dispose
                    // it again.
                    if (!TryRegisterVisualizationSession(visualizationSession, token))
                    {
                        visualizationSession.Dispose();
                        visualizationSession = null;
                        // A cancelled token turns the refusal into a cancellation; otherwise the
                        // session was superseded and the run just ends.
                        token.ThrowIfCancellationRequested();
                        return;
                    }
                    // Until wheel alignment, nothing has been sent to the chassis; the display
                    // shows the frozen plan only.
                    visualizationSession.DrawPlanningState("规划已冻结，尚未向底盘下发控制指令。");
                }
                else
                {
                    underCarPresentation?.Draw(bootstrap, emTrajectory, initialState, "钻车规划已冻结，准备执行");
                }
                reportStatus(
                    "规划完成：EM点数="
                    + emTrajectory.Points.Count.ToString(CultureInfo.InvariantCulture)
                    + "，控制点数="
                    + controlTrajectory.Count.ToString(CultureInfo.InvariantCulture)
                    + "，长度="
                    + controlTrajectory.TotalLengthMeters.ToString("F3", CultureInfo.InvariantCulture)
                    + " m，方向="
                    + emTrajectory.Metadata.Direction.ToString()
                    + "，终端="
                    + emTrajectory.Metadata.TerminalType.ToString()
                    + "。");

                token.ThrowIfCancellationRequested();
                // Tolerance converts from degrees to radians, e.g. 2° gives about 0.0349 rad.
                var alignment = host.CreateWheelAlignment(
                    request.WheelAlignmentToleranceDegrees * Math.PI / 180d,
                    request.WheelAlignmentTimeoutSeconds,
                    request.MaximumCycleIntervalSeconds);
                // Alignment that is never registered is not owned by the session, so it must be
                // disposed here rather than by StopOwnedControl.
                if (!TryRunVisualizationStartupIfSessionLive(() => activeAction = alignment))
                {
                    alignment.Dispose();
                    return;
                }
                RunDriveTask(alignment.Run(token), token);
                // Any state other than a clean completion with confirmed output cleanup ends the
                // run before a vehicle session is created.
                RequireCompleted(alignment.State, alignment.FailureException, alignment.CleanupCompleted, token);
                // Cleared only if Stop has not already taken and released it.
                lock (sessionSync) { if (ReferenceEquals(activeAction, alignment)) activeAction = null; }

                TaskExecution.VehicleControlSession control = host.CreateSession(
                    "em-closed-loop-" + sessionId.ToString(CultureInfo.InvariantCulture),
                    controlTrajectory,
                    request.MaximumCommandSpeedMetersPerSecond,
                    request.MaximumAngularSpeedRadiansPerSecond,
                    request.Settings.MaximumDecelerationMetersPerSecondSquared,
                    request.MaximumCycleIntervalSeconds,
                    request.ExecutionTimeoutSeconds,
                    request.TerminalTimeoutSeconds);
                if (!TryRunVisualizationStartupIfSessionLive(() => activeVehicleSession = control))
                {
                    control.Dispose();
                    return;
                }
                trackingExperiment.Start();
                // Each observed control cycle updates whichever display is active and the tracking
                // experiment; observer errors are reported rather than thrown, so they do not stop
                // control.
                RunDriveTask(
                    EmClosedLoopControlCycles.Observe(
                        control,
                        host.ReadFeedback,
                        cycle =>
                        {
                            visualizationSession?.ObserveControlCycle(cycle);
                            underCarPresentation?.ObserveControlCycle(bootstrap, emTrajectory, cycle);
                            trackingExperiment.Observe(cycle);
                        },
                        error => reportFailure("闭环周期观察失败", error),
                        token),
                    token);
                // Same completion rule as alignment: completed state plus confirmed output
                // cleanup, or the run fails.
                RequireCompleted(control.State, control.FailureException, control.CleanupCompleted, token);
                lock (sessionSync) { if (ReferenceEquals(activeVehicleSession, control)) activeVehicleSession = null; }
                reportStatus(
                    emTrajectory.Metadata.TerminalType == EmTerminalType.GearSwitch
                        ? "首方向段在换向边界结束，输出已清理；本测试不启动下一段。"
                        : "首方向段控制完成，输出已清理；实车停车结果仍须现场确认。");
            }
            catch (Exception error)
            {
                // Kept so that cleanup errors below are reported instead of replacing the original
                // exception.
                executionError = error;
                throw;
            }
            finally
            {
                Exception cleanupError = null;
                // Runs each cleanup step even if an earlier one threw, chaining errors into nested
                // AggregateExceptions.
                void RunCleanup(Action clean)
                {
                    try { clean(); }
                    catch (Exception error)
                    {
                        cleanupError = cleanupError == null ? error : new AggregateException(cleanupError, error);
                    }
                }
                // Vehicle outputs are stopped first, then the drive task, then results are saved
                // and displays are closed.
                RunCleanup(StopOwnedControl);
                RunCleanup(() => StopAndClearDriveTask(driveTask));
                RunCleanup(() => { trackingExperiment?.StopAndSaveAndPlot(); });
                RunCleanup(() => DisposeAndClearVisualizationSession(visualizationSession));
                // Cleared under the lock only if Stop has not already taken this presentation.
                lock (sessionSync)
                {
                    if (ReferenceEquals(activeUnderCarPresentation, underCarPresentation)) activeUnderCarPresentation = null;
                }
                RunCleanup(() => { underCarPresentation?.Dispose(); });
                // Must be set before the release attempt below, which refuses while the workflow
                // is unfinished.
                lock (sessionSync)
                {
                    workflowFinished = true;
                }
                RunCleanup(ReleaseMotionReservationIfCleaned);
                // Cleanup failures are thrown only when the run itself succeeded; otherwise they
                // are reported so the execution error propagates unchanged.
                if (cleanupError != null)
                {
                    if (executionError == null) throw cleanupError;
                    try { reportFailure("闭环退出清理未完成", cleanupError); } catch { }
                }
            }
        }

        /// <summary>
        /// Can be called from another thread. stopRequested makes every later guarded startup fail.
        /// The drive task and presentation are taken out of their fields under the lock so only
        /// this caller handles them, and the nested finally blocks ensure each later step runs even
        /// if an earlier one throws.
        /// </summary>
        internal void Stop()
        {
            DriveTask driveTaskToStop;
            UnderCarPresentation presentation;
            lock (sessionSync)
            {
                stopRequested = true;
                driveTaskToStop = activeDriveTask;
                activeDriveTask = null;
                presentation = activeUnderCarPresentation;
                activeUnderCarPresentation = null;
            }
            Cancel();
            try { StopOwnedControl(); }
            finally { try { StopDriveTask(driveTaskToStop); } finally { try { presentation?.Dispose(); } finally { ReleaseMotionReservationIfCleaned(); } } }
        }

        /// <summary>
        /// The drive task is created and recorded inside the guarded startup, so it starts only
        /// while the session is live; on a cancelled token or refusal the out value is null and the
        /// result false.
        /// </summary>
        private bool TryCreateAndRegisterDriveTask(
            IEnumerable<bool> movement,
            CancellationToken token,
            out DriveTask driveTask)
        {
            if (movement == null) throw new ArgumentNullException(nameof(movement));
            if (token.IsCancellationRequested)
            {
                driveTask = null;
                return false;
            }

            DriveTask createdDriveTask = null;
            bool registered = TryRunVisualizationStartupIfSessionLive(() =>
            {
                // The sequence is wrapped so the enumerating thread is recorded for StopDriveTask.
                createdDriveTask = new DriveTask(
                    MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(
                        TrackControlThread(movement)));
                activeDriveTask = createdDriveTask;
            });
            driveTask = createdDriveTask;
            return registered;
        }

        private bool TryRegisterVisualizationSession(
            EmClosedLoopVisualizationSession visualizationSession,
            CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return false;
            return TryRunVisualizationStartupIfSessionLive(() => activeVisualizationSession = visualizationSession);
        }

        /// <summary>
        /// The runner's callback runs with sessionSync held, so startup registration cannot
        /// interleave with Stop reading the same fields.
        /// </summary>
        private bool TryRunVisualizationStartupIfSessionLive(Action startup)
        {
            if (startup == null) throw new ArgumentNullException(nameof(startup));
            lock (sessionSync)
            {
                if (stopRequested || cancellation.IsCancellationRequested)
                    return false;
                return tryRunIfSessionCurrent(startup);
            }
        }

        /// <summary>
        /// Stops the task only if it is still the registered one, so a task already taken by Stop
        /// or replaced by a newer one is left alone.
        /// </summary>
        private void StopAndClearDriveTask(DriveTask expectedDriveTask)
        {
            DriveTask driveTaskToStop = null;
            lock (sessionSync)
            {
                if (expectedDriveTask != null && ReferenceEquals(activeDriveTask, expectedDriveTask))
                {
                    driveTaskToStop = activeDriveTask;
                    activeDriveTask = null;
                }
            }
            StopDriveTask(driveTaskToStop);
        }

        private void DisposeAndClearVisualizationSession(EmClosedLoopVisualizationSession expectedVisualizationSession)
        {
            EmClosedLoopVisualizationSession visualizationSessionToDispose = null;
            lock (sessionSync)
            {
                if (expectedVisualizationSession != null
                    && ReferenceEquals(activeVisualizationSession, expectedVisualizationSession))
                {
                    visualizationSessionToDispose = activeVisualizationSession;
                    activeVisualizationSession = null;
                }
            }
            DisposeVisualizationSession(visualizationSessionToDispose);
        }

        /// <summary>
        /// Maps the feedback pose and longitudinal velocity into a planning state stamped with the
        /// current wall-clock time and the next sequence number from the visualization counter.
        /// </summary>
        private VehicleMotionState ReadPlanningState(TaskExecution.VehicleControlHost host)
        {
            var feedback = host.ReadFeedback();
            return new VehicleMotionState(
                new ParkingRobot.Planning.CoarsePath.Pose2D(
                    feedback.Pose.XMeters,
                    feedback.Pose.YMeters,
                    feedback.Pose.YawRadians),
                feedback.Velocity.VxMetersPerSecond,
                null,
                DateTimeOffset.UtcNow,
                EmClosedLoopVisualizationSession.NextStateSequence());
        }

        /// <summary>
        /// Bridges a motion sequence into a blocking call. The enumerator reports its end through
        /// the callback into the completion source. The current thread waits for the host task,
        /// then rethrows any enumeration error or cancellation, and the finally block always
        /// unregisters and stops the task.
        /// </summary>
        private void RunDriveTask(IEnumerable<bool> sequence, CancellationToken token)
        {
            var completed = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var enumerator = new AckermannMotionEnumerator(
                sequence,
                token,
                error =>
                {
                    if (error == null) completed.TrySetResult(true);
                    else completed.TrySetException(error);
                },
                () => { });
            if (!TryCreateAndRegisterDriveTask(enumerator.Run(), token, out DriveTask runningDriveTask))
            {
                // A refusal with a cancelled token surfaces as that cancellation; otherwise the
                // session was superseded or stopped.
                token.ThrowIfCancellationRequested();
                throw new OperationCanceledException("闭环会话已失效。");
            }
            try
            {
                runningDriveTask.Wait();
                // If the host task ended before the enumerator signalled, the motion was cut
                // short, and the run treats it as cancelled.
                if (!completed.Task.IsCompleted)
                    throw new OperationCanceledException("宿主任务提前结束，尚未取得运动枚举的完成回执。");
                completed.Task.GetAwaiter().GetResult();
                token.ThrowIfCancellationRequested();
            }
            finally
            {
                StopAndClearDriveTask(runningDriveTask);
            }
        }

        /// <summary>
        /// Iterator bodies run lazily, so the id recorded is that of the thread performing the
        /// first MoveNext; the finally block resets it to 0 when enumeration ends or the enumerator
        /// is disposed.
        /// </summary>
        private IEnumerable<bool> TrackControlThread(IEnumerable<bool> sequence)
        {
            Volatile.Write(ref controlThreadId, Thread.CurrentThread.ManagedThreadId);
            try
            {
                foreach (bool next in sequence)
                    yield return next;
            }
            finally
            {
                Volatile.Write(ref controlThreadId, 0);
            }
        }

        /// <summary>
        /// Checks run in order: token cancellation, then a Cancelled state, then anything short of
        /// Completed with confirmed cleanup, which throws with the session's failure as the inner
        /// exception.
        /// </summary>
        private static void RequireCompleted(
            TaskExecution.VehicleControlSessionState state,
            Exception error,
            bool cleanupCompleted,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (state == TaskExecution.VehicleControlSessionState.Cancelled)
                throw new OperationCanceledException("控制已取消。");
            if (state != TaskExecution.VehicleControlSessionState.Completed || !cleanupCompleted)
                throw new InvalidOperationException("控制没有正常完成或输出清理未完成。", error);
        }

        /// <summary>
        /// Takes the owned action and session under the lock but disposes them outside it. Each
        /// field is cleared only if its cleanup is confirmed and it was not replaced meanwhile, so
        /// a failed dispose keeps ownership and a later Stop retries it. Errors from both disposals
        /// are combined and rethrown.
        /// </summary>
        private void StopOwnedControl()
        {
            TaskExecution.VehicleControlAction actionToStop;
            TaskExecution.VehicleControlSession sessionToStop;
            lock (sessionSync)
            {
                actionToStop = activeAction;
                sessionToStop = activeVehicleSession;
            }
            Exception cleanupError = null;
            try { actionToStop?.Dispose(); }
            catch (Exception error) { cleanupError = error; }
            try { sessionToStop?.Dispose(); }
            catch (Exception error) { cleanupError = cleanupError == null ? error : new AggregateException(cleanupError, error); }
            lock (sessionSync)
            {
                if (actionToStop != null && actionToStop.CleanupCompleted && ReferenceEquals(activeAction, actionToStop))
                    activeAction = null;
                if (sessionToStop != null && sessionToStop.CleanupCompleted && ReferenceEquals(activeVehicleSession, sessionToStop))
                    activeVehicleSession = null;
            }
            if (cleanupError != null)
                throw new InvalidOperationException("输出清理失败，保留动作所有权以供再次停止重试。", cleanupError);
        }

        /// <summary>
        /// Called from both RunAsync's finally block and Stop, so whichever of them runs last after
        /// everything is released frees the reservation; a second call finds it null.
        /// </summary>
        private void ReleaseMotionReservationIfCleaned()
        {
            lock (sessionSync)
            {
                if (!(workflowFinished && activeAction == null && activeVehicleSession == null)) return;
                motionReservation?.Dispose();
                motionReservation = null;
            }
        }

        /// <summary>
        /// The runner may already have disposed the token source after the run finished.
        /// </summary>
        private void Cancel()
        {
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Does nothing for a null task or when called on the thread currently enumerating that
        /// motion; stop failures are reported, not thrown.
        /// </summary>
        private void StopDriveTask(DriveTask driveTask)
        {
            if (driveTask == null || Volatile.Read(ref controlThreadId) == Thread.CurrentThread.ManagedThreadId)
                return;

            try { driveTask.Stop(); }
            catch (Exception error) { reportFailure("停止控制任务失败", error); }
        }

        /// <summary>
        /// Disposal failures are reported so the remaining cleanup steps still run.
        /// </summary>
        private void DisposeVisualizationSession(EmClosedLoopVisualizationSession visualizationSession)
        {
            if (visualizationSession == null)
                return;
            try { visualizationSession.Dispose(); }
            catch (Exception error) { reportFailure("清理闭环可视化失败", error); }
        }
    }
}
