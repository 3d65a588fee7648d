/*
 * Shows a closed-loop run in a host drawing surface that TryStart obtains. Callers push updates
 * through DrawPlanningState or ObserveControlCycle. Both store the new status or pose under one
 * lock and redraw. Redraws driven by control cycles are throttled with a stopwatch. Dispose clears
 * the drawing once and stops all later drawing. Every failure, including a failing status
 * callback, is swallowed after it is reported, so the caller never sees an exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using MultiWheelC.TaskExecution;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Preparation;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// Draws one closed-loop run on the host painter: map, coarse and smoothed paths, the frozen EM
    /// trajectory and the vehicle pose, through TrajectoryObservationPresentation. Drawing failures
    /// are reported and never reach the caller; after Dispose nothing is drawn.
    /// </summary>
    internal sealed class EmClosedLoopVisualizationSession : IDisposable
    {
        /// <summary>Redraws from control cycles come at most this often.</summary>
        private static readonly TimeSpan ControlRedrawInterval = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Shared by all sessions; NextStateSequence bumps it atomically, so ids are unique across
        /// threads and the first one is 1.
        /// </summary>
        private static long stateSequence;

        private readonly PlanningBootstrapResult bootstrap;
        private readonly EmTrajectory trajectory;
        private readonly Action<string> reportStatus;
        private readonly TrajectoryObservationPresentation presentation;
        /// <summary>
        /// Guards state, status, sinceRedraw and disposed, and serialises every call into
        /// presentation so that draws never overlap.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Starts out stopped, so the first control cycle always redraws; Draw restarts it on every
        /// redraw.
        /// </summary>
        private readonly Stopwatch sinceRedraw = new Stopwatch();
        private VehicleMotionState state;
        private string status = string.Empty;
        private bool disposed;

        private EmClosedLoopVisualizationSession(
            PlanningBootstrapResult bootstrap,
            EmTrajectory trajectory,
            VehicleMotionState state,
            TrajectoryObservationPresentation presentation,
            Action<string> reportStatus)
        {
            this.bootstrap = bootstrap;
            this.trajectory = trajectory;
            this.state = state;
            this.presentation = presentation;
            this.reportStatus = reportStatus;
        }

        /// <summary>Sequence ids for vehicle states stamped by the closed-loop tests.</summary>
        internal static long NextStateSequence() => Interlocked.Increment(ref stateSequence);

        /// <summary>
        /// Never returns null: when the painter cannot be had, the failure is reported and a session
        /// that draws nothing is returned.
        /// </summary>
        internal static EmClosedLoopVisualizationSession TryStart(
            long sessionId,
            PlanningBootstrapResult bootstrap,
            EmTrajectory trajectory,
            VehicleMotionState initialState,
            TrajectoryObservationSettings settings,
            Action<string> reportStatus)
        {
            // Stays null when construction throws; the session is still returned, and Draw then
            // does nothing.
            TrajectoryObservationPresentation presentation = null;
            try
            {
                // A session id of 42 gives the name "EmClosedLoop.42.World".
                presentation = new TrajectoryObservationPresentation(
                    "EmClosedLoop." + sessionId.ToString(CultureInfo.InvariantCulture) + ".World");
            }
            catch (Exception error)
            {
                Report(reportStatus, "闭环可视化未启动：" + error.Message);
            }
            return new EmClosedLoopVisualizationSession(bootstrap, trajectory, initialState, presentation, reportStatus);
        }

        internal void DrawPlanningState(string statusText)
        {
            lock (sync)
            {
                // A null status is stored as an empty string.
                status = statusText ?? string.Empty;
                Draw();
            }
        }

        internal void ObserveControlCycle(VehicleControlCycle cycle)
        {
            if (cycle == null) return;
            var feedback = cycle.Feedback;
            lock (sync)
            {
                // The pose is replaced on every cycle, including throttled ones, so the next
                // redraw shows the latest feedback. Only the forward speed Vx is carried over.
                state = new VehicleMotionState(
                    new Pose2D(feedback.Pose.XMeters, feedback.Pose.YMeters, feedback.Pose.YawRadians),
                    feedback.Velocity.VxMetersPerSecond,
                    null,
                    DateTimeOffset.UtcNow,
                    NextStateSequence());
                // With the 200 ms interval, a cycle arriving 120 ms after the last redraw only
                // updates the pose, and one at 250 ms redraws. DrawPlanningState also restarts the
                // timer, so it delays the next control-driven redraw too.
                if (sinceRedraw.IsRunning && sinceRedraw.Elapsed < ControlRedrawInterval) return;
                status = "闭环执行中：周期 " + cycle.CycleId.ToString(CultureInfo.InvariantCulture);
                Draw();
            }
        }

        private void Draw()
        {
            // Returns before restarting the timer, so a disposed session or one without a
            // presentation has no drawing side effects.
            if (disposed || presentation == null) return;
            // Restarted before drawing, so a draw that throws still counts toward the throttle and
            // is not retried on every cycle.
            sinceRedraw.Restart();
            try
            {
                presentation.DrawWorld(
                    bootstrap,
                    state == null ? null : new TrajectoryObservationObservation(DateTimeOffset.UtcNow, state, trajectory, null, null, null),
                    null,
                    status);
            }
            catch (Exception error)
            {
                Report(reportStatus, "闭环可视化绘制失败：" + error.Message);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                // A second Dispose does nothing.
                if (disposed) return;
                disposed = true;
                // Clearing inside the lock means no Draw can run at the same time or afterwards,
                // because disposed is already set.
                try { presentation?.ClearAll(); }
                catch (Exception error) { Report(reportStatus, "清理闭环可视化失败：" + error.Message); }
            }
        }

        private static void Report(Action<string> reportStatus, string text)
        {
            // Exceptions from the status callback itself are dropped, so reporting never throws
            // back into drawing or into the caller.
            try { reportStatus?.Invoke(text); } catch { }
        }
    }
}
