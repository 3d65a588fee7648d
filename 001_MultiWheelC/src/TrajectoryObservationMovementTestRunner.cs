/*
 * Runs an observe-only trajectory planning session that plans from live localization and chassis
 * speed but never writes to the chassis. Start installs a new session id, cancellation source and
 * report writer under SessionSync, cancels the previous session without waiting, and runs
 * RunSessionAsync on the thread pool. A continuation, Finish, then releases that session's state
 * and saves its report. RunSessionAsync bootstraps a coarse path once, then on each observer
 * period reads the vehicle state, ticks the observation loop, draws and logs, until the segment
 * phase reaches Completed. Every toast, console line, drawing and report entry is gated on the
 * session id still matching activeSessionId, so late work from a superseded session is dropped.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot;
using MultiWheelC.Experiments.TrajectoryPlanning.Observation;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Preparation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace MultiWheelC
{
    /*
    Temporary test design:
    - A new message stops an active session and advances the session id under a lock.
    - The loop snapshots vehicle state, receives one cycle, composes one runtime state, and discards stale cycles.
    - Chassis output is bypassed.

    暂行测试设计：
    - 新消息会在锁内停止旧会话并推进会话编号。
    - 循环会复制车辆状态、接收单周期算法结果、组合一次运行状态，并丢弃过期周期。
    - 底盘输出被旁路。
    */
    internal static class TrajectoryObservationMovementTestRunner
    {
        private const string StatusChannel = "TrajectoryObserver";
        private const string ObserveOnlyNotice = "OBSERVE_ONLY: no chassis command is sent.";
        /// <summary>
        /// Guards every mutable static below. PrintStatus reads activeReportWriter, so most calls
        /// to it are made while this lock is held.
        /// </summary>
        private static readonly object SessionSync = new object();
        private static CancellationTokenSource activeCancellation;
        private static Task activeTask;
        private static TrajectoryObservationPresentation activePresentation;
        private static TrajectoryObservationReportWriter activeReportWriter;
        /// <summary>
        /// Pre-incremented in Start, so the first session id is 1. That leaves 0 free to mean "no
        /// session" in activeSessionId.
        /// </summary>
        private static long nextSessionId;
        private static long activeSessionId;
        /// <summary>
        /// Shared by every session, including a superseded one that is still finishing, so it is
        /// incremented with Interlocked.
        /// </summary>
        private static long stateSequence;

        /// <summary>
        /// Null arguments throw before any session state changes. Otherwise the previous session is
        /// replaced immediately, even if its planning step is still running.
        /// </summary>
        internal static void Start(Pose2D goal, TrajectoryObservationSettings settings, TimeSpan observerPeriod, IReadOnlyList<TrajectoryObservationObstacle> obstacles, long obstacleSnapshotVersion)
        {
            if (goal == null) throw new ArgumentNullException(nameof(goal));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (obstacles == null) throw new ArgumentNullException(nameof(obstacles));
            var cancellation = new CancellationTokenSource();
            TrajectoryObservationReportWriter reportWriter = null;
            CancellationTokenSource previousCancellation;
            long sessionId;
            // The new id becomes current before the old source is cancelled. From this point the
            // old session's LogIfCurrent and DrawIfCurrent checks already fail, so none of its
            // late output can interleave with the new session.
            lock (SessionSync)
            {
                previousCancellation = activeCancellation;
                activeCancellation = cancellation;
                // The task does not exist yet; it is recorded in the second lock block only if no
                // newer Start or Stop has run in between.
                activeTask = null;
                sessionId = ++nextSessionId;
                activeSessionId = sessionId;
                // Clears the previous session's painter layers before the new presentation is
                // created, so the two sessions' drawings never overlap.
                StopActiveVisualizationNoLock();
                activePresentation = settings.EnableNativePainterVisualization
                    ? new TrajectoryObservationPresentation("TrajectoryObserver.World")
                    : null;
                // Kept in a local as well as the static field, so Finish can still save this
                // session's report after a newer session has replaced the static writer.
                reportWriter = new TrajectoryObservationReportWriter(sessionId, null);
                activeReportWriter = reportWriter;
                // Printed after the writer is assigned, so this line is the first entry in the new
                // session's report.
                PrintStatus($"Starting frozen observation session {sessionId.ToString(CultureInfo.InvariantCulture)}.");
            }

            // Do not synchronously wait here: one in-flight planning step may
            // need its bounded completion to observe cancellation.
            // 此处不能同步等待：单次进行中的规划可能需要其有界取消完成。
            CancelWithoutWaiting(previousCancellation);
            long capturedSessionId = sessionId;
            // Passing the token to Task.Run too means a cancellation that arrives before the
            // delegate starts leaves the task Canceled. Finish treats that the same as a stop.
            Task sessionTask = Task.Run(() => RunSessionAsync(
                capturedSessionId,
                goal,
                settings,
                observerPeriod,
                obstacles,
                obstacleSnapshotVersion,
                cancellation.Token), cancellation.Token);
            lock (SessionSync)
            {
                // If Stop or another Start ran between the two locks, this task is already stale
                // and must not be recorded as active.
                if (activeSessionId == capturedSessionId)
                    activeTask = sessionTask;
            }
            // No continuation options are given, so Finish runs on any outcome: success, fault or
            // cancellation.
            sessionTask.ContinueWith(
                completed => Finish(capturedSessionId, cancellation, completed, reportWriter),
                TaskScheduler.Default);
        }

        /// <summary>
        /// Setting activeSessionId to 0 matches no real session, so all gated output of the running
        /// session stops at once. The report writer is left in place for Finish to release and
        /// save.
        /// </summary>
        internal static void Stop()
        {
            CancellationTokenSource cancellation;
            lock (SessionSync)
            {
                cancellation = activeCancellation;
                activeCancellation = null;
                activeTask = null;
                activeSessionId = 0;
                StopActiveVisualizationNoLock();
                PrintStatus("Observation stop requested; all observer layers were cleared.");
            }
            CancelWithoutWaiting(cancellation);
        }

        /// <summary>
        /// Called when a session cannot start; a null exception still produces a readable message.
        /// </summary>
        internal static void ShowInputFailure(Exception exception)
        {
            var reason = exception == null ? "Unknown input error." : exception.Message;
            PrintStatus($"Observation session did not start: {reason}");
        }

        /// <summary>
        /// Cancellation normally surfaces as OperationCanceledException from the delay at the top
        /// of each loop pass or from inside planning. Finish handles it. A bootstrap failure is
        /// reported and then returns normally.
        /// </summary>
        private static async Task RunSessionAsync(long sessionId, Pose2D goal, TrajectoryObservationSettings settings, TimeSpan observerPeriod, IReadOnlyList<TrajectoryObservationObstacle> obstacles, long obstacleSnapshotVersion, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Throws InvalidOperationException when localization or the chassis reader is missing;
            // Finish turns that into a cleared display and a fault message.
            VehicleMotionState initialState = ReadVehicleState();
            LogIfCurrent(sessionId,
                $"initial state: pose=({Format(initialState.Pose.X)}, {Format(initialState.Pose.Y)}, {Format(initialState.Pose.Heading)}) m/rad, signed speed={initialState.SignedLongitudinalSpeedMetersPerSecond.ToString("R", CultureInfo.InvariantCulture)} m/s, acceleration={(initialState.LongitudinalAccelerationMetersPerSecondSquared.HasValue ? Format(initialState.LongitudinalAccelerationMetersPerSecondSquared.Value) : "unavailable")} m/s2, stateSequence={initialState.SequenceId.ToString(CultureInfo.InvariantCulture)}");
            // The live pose read just above becomes the start of the bootstrap planning job.
            CoarsePathPlanningJob job = TrajectoryObservationSetupFactory.CreateBootstrapJob(
                initialState.Pose,
                goal,
                settings,
                obstacles,
                obstacleSnapshotVersion);

            var bootstrapTimer = Stopwatch.StartNew();
            PlanningBootstrapResult bootstrap;
            // The deadline is disposed as soon as bootstrap returns, so it bounds only this step
            // and not the loop that follows.
            using (PlanningDeadline bootstrapDeadline = EmClosedLoopPlanningDeadlines.CreateBootstrap(settings, token))
            {
                bootstrap = new PlanningBootstrapper().Bootstrap(
                    job,
                    bootstrapDeadline,
                    settings.AdditionalClearanceReserveMeters,
                    token);
            }
            bootstrapTimer.Stop();
            // On failure the world view still shows the reason through DrawIfCurrent before the
            // method returns normally.
            if (!bootstrap.Succeeded)
            {
                DrawIfCurrent(sessionId, bootstrap, null, null,
                    new TrajectoryObservationDiagnostic(
                        $"bootstrap failed: {bootstrap.FailureReason}"));
                LogIfCurrent(sessionId,
                    $"Planning bootstrap failed after {bootstrapTimer.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)} ms: {bootstrap.FailureReason}");
                return;
            }
            LogIfCurrent(sessionId, CreateBootstrapStatus(
                sessionId, bootstrap, settings, obstacles.Count, bootstrapTimer.Elapsed));

            var planningService = new EmPlanningService(new OsqpNativeSolver(), null);
            var controller = new TrajectoryObservationController(
                bootstrap,
                settings,
                planningService,
                $"trajectory-observer-{sessionId.ToString(CultureInfo.InvariantCulture)}");
            LogIfCurrent(sessionId, controller.CreateConfigurationDiagnostic().Text);
            LogIfCurrent(sessionId, CreateSettingsDiagnostic(settings));
            // Taken once per session; both the stop tolerance and the projection distance used for
            // charts come from this same snapshot.
            EmPlannerConfiguration effectiveConfiguration =
                controller.CreateEffectiveConfigurationSnapshot();
            double stopSpeedTolerance = effectiveConfiguration.Longitudinal.StopSpeedToleranceMetersPerSecond;
            double initialAbsoluteSpeed = Math.Abs(
                initialState.SignedLongitudinalSpeedMetersPerSecond);
            // Log only, nothing branches on it. For example, a signed speed of -0.02 with a
            // tolerance of 0.05 logs treatedAsStopped=True.
            LogIfCurrent(sessionId,
                $"static start check: initialSignedSpeed={initialState.SignedLongitudinalSpeedMetersPerSecond.ToString("R", CultureInfo.InvariantCulture)}, stopSpeedTolerance={stopSpeedTolerance.ToString("R", CultureInfo.InvariantCulture)}, treatedAsStopped={(initialAbsoluteSpeed <= stopSpeedTolerance).ToString(CultureInfo.InvariantCulture)}");
            var loop = new TrajectoryObservationLoop(controller);

            // Starts at -1 so that waiting at segment index 0 is still logged the first time.
            int lastLoggedWaitingSegmentIndex = -1;
            while (true)
            {
                // The delay comes before the state read, so the first tick runs one full observer
                // period after bootstrap finishes.
                await Task.Delay(observerPeriod, token).ConfigureAwait(false);
                VehicleMotionState state = ReadVehicleState();
                // The tick is stamped with the state's own capture time, keeping planning time and
                // vehicle state consistent.
                DateTimeOffset now = state.CapturedAtUtc;
                TrajectoryObservationLoopTick tick = loop.Tick(now, state, token);

                TrajectoryObservationObservation observation = tick.Observation;
                TrajectoryObservationDiagnostic diagnostic =
                    TrajectoryObservationDiagnostics.Create(
                        tick.LatestCycle,
                        tick.LatestPlanningElapsed,
                        tick.PlanningInFlight,
                        observation.PublishedTrajectory);
                // Read after Tick, so the charts and the waiting check see the segment as the tick
                // left it.
                DirectionSegmentView runtimeSegment = controller.ActiveSegment;
                // Charts exist only when a trajectory has been published; later code checks both
                // before writing the curve report.
                TrajectoryObservationCharts charts = observation.PublishedTrajectory == null
                    ? null
                    : TrajectoryObservationCharts.Build(
                        observation.PublishedTrajectory,
                        runtimeSegment,
                        effectiveConfiguration.Frenet.MaximumProjectionDistanceMeters);
                TrajectoryObservationRuntimeState runtimeState =
                    TrajectoryObservationRuntimeState.Create(controller.SegmentState);
                DrawIfCurrent(sessionId, bootstrap, observation, runtimeState, diagnostic);
                // Logged once per segment index. Staying at the same gear-switch wait over many
                // ticks does not repeat the notice.
                if (runtimeState.WaitingAtGearSwitch &&
                    runtimeSegment.SegmentIndex != lastLoggedWaitingSegmentIndex)
                {
                    LogIfCurrent(sessionId, runtimeState.WorldNotice);
                    lastLoggedWaitingSegmentIndex = runtimeSegment.SegmentIndex;
                }

                if (tick.PlanningStarted)
                    LogIfCurrent(sessionId, "planning status=pending");
                if (tick.PlanningCompleted)
                {
                    LogIfCurrent(sessionId, diagnostic.Text);
                    // Curve reports are appended only on ticks where a planning run has just
                    // completed and produced charts.
                    if (observation.PublishedTrajectory != null && charts != null)
                    {
                        AppendReportIfCurrent(
                            sessionId,
                            TrajectoryObservationDiagnostics.CreateCurveReport(
                                charts,
                                observation.PublishedTrajectory).Text);
                    }
                }

                // Completed is the only exit that ends the loop without an exception.
                if (tick.SegmentState.Phase == TrajectoryObservationSegmentPhase.Completed)
                {
                    LogIfCurrent(sessionId, "all direction segments completed; observation session ended.");
                    break;
                }
            }
        }

        /// <summary>
        /// Localization is in millimetres and degrees. For example, x=1500, th=90 become 1.5 m and
        /// π/2 rad. Acceleration is always left unavailable here.
        /// </summary>
        private static VehicleMotionState ReadVehicleState()
        {
            Location live = DetourInterface.getCartLocation();
            if (live == null) throw new InvalidOperationException("Live localization is unavailable.");
            if (BasicPilotBase.Chassis == null) throw new InvalidOperationException("Live chassis read interface is unavailable.");
            // Vx is used as the signed longitudinal speed without further conversion.
            var speed = BasicPilotBase.Chassis.GetCarSpeed(true);
            // Each read gets a fresh UTC timestamp and a sequence id that only grows, even across
            // sessions.
            return new VehicleMotionState(
                new Pose2D(live.x / 1000.0, live.y / 1000.0, live.th * Math.PI / 180.0),
                speed.Vx,
                default(double?),
                DateTimeOffset.UtcNow,
                Interlocked.Increment(ref stateSequence));
        }

        /// <summary>
        /// Map bounds are in millimetres. For example, XMin=-2000 and XMax=8000 give a width of
        /// 10000 mm. The closing "segment index=0" is fixed text.
        /// </summary>
        private static string CreateBootstrapStatus(long sessionId, PlanningBootstrapResult bootstrap, TrajectoryObservationSettings settings, int obstacleCount, TimeSpan elapsed)
        {
            float mapWidthMillimeters = bootstrap.Map.Bounds.XMax - bootstrap.Map.Bounds.XMin;
            float mapHeightMillimeters = bootstrap.Map.Bounds.YMax - bootstrap.Map.Bounds.YMin;
            return $"Session {sessionId.ToString(CultureInfo.InvariantCulture)} bootstrap succeeded in {elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)} ms.\n" +
                   $"start=({Format(bootstrap.Job.Start.X)}, {Format(bootstrap.Job.Start.Y)}, {Format(bootstrap.Job.Start.Heading)}) m/rad; " +
                   $"goal=({Format(bootstrap.Job.Goal.X)}, {Format(bootstrap.Job.Goal.Y)}, {Format(bootstrap.Job.Goal.Heading)}) m/rad.\n" +
                   $"map={Format(mapWidthMillimeters)} x {Format(mapHeightMillimeters)} mm, resolution={Format(settings.MapResolutionMillimeters)} mm, padding={Format(settings.MapPaddingMeters)} m, obstacles={obstacleCount.ToString(CultureInfo.InvariantCulture)}.\n" +
                   $"replan={Format(settings.ReplanPeriodSeconds)} s, observer={Format(settings.ObserverPeriodSeconds)} s, segment index=0.";
        }

        /// <summary>
        /// Each part falls back to placeholder text when its source is null. The gear-switch wait
        /// line is appended only when waitingAtGearSwitch is true.
        /// </summary>
        private static string CreateTickStatus(
            long sessionId,
            TrajectoryObservationObservation observation,
            TrajectoryObservationCharts charts,
            PlanningCycleResult latestCycle,
            TimeSpan latestPlanningElapsed,
            bool waitingAtGearSwitch)
        {
            string planningStatus = latestCycle == null
                ? "not started"
                : $"{latestCycle.Result.Status.ToString()}, published={latestCycle.Published.ToString()}, version={latestCycle.Version.ToString(CultureInfo.InvariantCulture)}";
            string selected = observation.SelectedPoint == null
                ? "selected trajectory point unavailable"
                : $"selected t={Format(observation.SelectedPoint.TimeFromStart)} s, path-S={Format(observation.SelectedPoint.PathS)} m";
            string command = observation.Command == null
                ? "logged command unavailable"
                : $"logged command only: signed speed={Format(observation.Command.SignedLongitudinalVelocity)} m/s, yaw rate={Format(observation.Command.YawRate)} rad/s, direction={observation.Command.Direction}, request direction change={observation.Command.RequestDirectionChange.ToString()}";
            string trajectory = observation.PublishedTrajectory == null
                ? "trajectory unavailable"
                : $"trajectory={observation.PublishedTrajectory.Metadata.TrajectoryId}, terminal={observation.PublishedTrajectory.Metadata.TerminalType}, segment index={observation.PublishedTrajectory.Metadata.SegmentIndex.ToString(CultureInfo.InvariantCulture)}";
            string projectionFailures = charts == null
                ? "unavailable"
                : charts.FailedProjectionCount.ToString(CultureInfo.InvariantCulture);
            string waiting = waitingAtGearSwitch
                ? "\n等待真实档位/方向确认；观察模式不会激活下一方向段"
                : string.Empty;

            return $"Session {sessionId.ToString(CultureInfo.InvariantCulture)}.\n" +
                   $"pose=({Format(observation.VehicleState.Pose.X)}, {Format(observation.VehicleState.Pose.Y)}, {Format(observation.VehicleState.Pose.Heading)}) m/rad, actual longitudinal speed={Format(observation.VehicleState.SignedLongitudinalSpeedMetersPerSecond)} m/s.\n" +
                   $"planning={planningStatus}, latest replan elapsed={latestPlanningElapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)} ms.\n" +
                   $"{trajectory}.\n{selected}.\n{command}.\nLS projection failures={projectionFailures}.{waiting}";
        }

        /// <summary>
        /// Drawing happens under the lock, so Stop's ClearAll cannot run halfway through a frame.
        /// It is skipped when painter visualization was disabled for the session.
        /// </summary>
        private static void DrawIfCurrent(long sessionId, PlanningBootstrapResult bootstrap, TrajectoryObservationObservation observation, TrajectoryObservationRuntimeState runtimeState, TrajectoryObservationDiagnostic diagnostic)
        {
            lock (SessionSync)
            {
                if (activeSessionId != sessionId || activePresentation == null) return;
                string worldNotice = diagnostic == null ? string.Empty : diagnostic.Text;
                activePresentation.DrawWorld(bootstrap, observation, runtimeState, worldNotice);
            }
        }

        private static void LogIfCurrent(long sessionId, string message)
        {
            lock (SessionSync)
            {
                if (activeSessionId != sessionId) return;
                PrintStatus(message);
            }
        }

        /// <summary>
        /// Writes to the static writer only while the session is current, so text from a superseded
        /// session never lands in a newer session's report.
        /// </summary>
        private static void AppendReportIfCurrent(long sessionId, string text)
        {
            lock (SessionSync)
            {
                if (activeSessionId != sessionId) return;
                activeReportWriter?.Append(text);
            }
        }

        /// <summary>
        /// Toast and console get the observe-only notice as a prefix; the report gets only the
        /// message. The message goes to whichever writer is active at call time.
        /// </summary>
        private static void PrintStatus(string message)
        {
            string lines = $"{ObserveOnlyNotice}\n{message}";
            Foundation.Chronicle.Toast(lines, StatusChannel);
            Console.WriteLine($"[TrajectoryObserver] {lines}");
            activeReportWriter?.Append(message);
        }

        /// <summary>
        /// The session state is released under the lock, but the report is saved outside it so file
        /// I/O does not block other sessions. The token source is disposed last.
        /// </summary>
        private static void Finish(long sessionId, CancellationTokenSource cancellation, Task completed, TrajectoryObservationReportWriter reportWriter)
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so the catch clauses below match it directly.
                completed.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Superseded or explicitly stopped. / 已被取代或显式停止。
            }
            catch (Exception exception)
            {
                ClearAndLogRuntimeFaultIfCurrent(sessionId, exception);
            }
            finally
            {
                lock (SessionSync)
                {
                    // Compared by reference, so a newer session's writer is never cleared by this
                    // older session finishing.
                    if (ReferenceEquals(activeReportWriter, reportWriter))
                        activeReportWriter = null;
                    // Only a still-current session clears the active handles. A superseded
                    // session's handles were already replaced by Start.
                    if (activeSessionId == sessionId)
                    {
                        activeTask = null;
                        activeCancellation = null;
                    }
                }
                try
                {
                    // Saves even after a stop or a fault. A failed save is only written to the
                    // console and does not affect the session state.
                    string path = reportWriter.Save();
                    Console.WriteLine($"[TrajectoryObserver] report={path}");
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"[TrajectoryObserver] report write failed: {exception.Message}");
                }
                // A later Cancel on this already-disposed source is absorbed by
                // CancelWithoutWaiting.
                cancellation.Dispose();
            }
        }

        private static string CreateSettingsDiagnostic(
            TrajectoryObservationSettings settings)
        {
            return
                $"observation settings: planningScope={settings.PlanningScope}, " +
                $"nativePainter={settings.EnableNativePainterVisualization.ToString()}, " +
                $"outputTimeStep={Format(settings.OutputTimeStepSeconds)}s, " +
                $"observerPeriod={Format(settings.ObserverPeriodSeconds)}s, " +
                $"bootstrapTimeout={Format(settings.BootstrapTimeoutSeconds)}s, " +
                $"solverTimeout={Format(settings.SolverTimeoutSeconds)}s, " +
                $"additionalClearanceReserve={Format(settings.AdditionalClearanceReserveMeters)}m, " +
                $"maximumOsqpIterations={settings.MaximumOsqpIterations.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// A fault from a session that is no longer current is not shown and clears nothing, so a
        /// newer session's display survives.
        /// </summary>
        private static void ClearAndLogRuntimeFaultIfCurrent(long sessionId, Exception exception)
        {
            lock (SessionSync)
            {
                if (activeSessionId != sessionId) return;
                StopActiveVisualizationNoLock();
                PrintStatus($"Observation session failed; all observer layers were cleared: {exception.GetType().Name}: {exception.Message}");
            }
        }

        /// <summary>
        /// The caller must hold SessionSync. The field is nulled before ClearAll, so no
        /// DrawIfCurrent can reach the presentation being cleared.
        /// </summary>
        private static void StopActiveVisualizationNoLock()
        {
            var presentation = activePresentation;
            activePresentation = null;
            presentation?.ClearAll();
        }

        /// <summary>
        /// Null means there was no previous session. Cancel can race with Finish disposing the
        /// source, and that ObjectDisposedException is ignored.
        /// </summary>
        private static void CancelWithoutWaiting(CancellationTokenSource cancellation)
        {
            if (cancellation == null) return;
            try
            {
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The owning session already completed. The runner nulls its
                // handle before owner-safe disposal / 所属会话已完成。
            }
        }

        /// <summary>
        /// Three fixed decimals in invariant culture, for example 1.23456 becomes "1.235".
        /// </summary>
        private static string Format(double value) => value.ToString("F3", CultureInfo.InvariantCulture);
    }
}
