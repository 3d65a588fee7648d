/*
 * Keeps at most one active closed-loop session plus one stopped session whose output cleanup is
 * not yet confirmed. Start first retries stopping that pending session and then the previous
 * active one, and refuses to create a new session while either still holds outputs. The new
 * session runs RunAsync on the thread pool, and a continuation in Finish clears the active state
 * and disposes its token source. LifecycleSync serialises Start, Stop and Finish, while
 * SessionSync guards the fields and is held while a session registers a resource through
 * TryRunIfActiveSession.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MultiWheelC.Experiments.TrajectoryPlanning.Observation;

namespace MultiWheelC
{
    internal static class EmClosedLoopMovementTestRunner
    {
        private static readonly object SessionSync = new object();
        private static readonly object LifecycleSync = new object();
        private static CancellationTokenSource activeCancellation;
        private static Task activeTask;
        private static EmClosedLoopControlSession activeSession;
        /// <summary>
        /// A session stopped or finished without confirmed cleanup, kept so later Start and Stop
        /// calls retry stopping it.
        /// </summary>
        private static EmClosedLoopControlSession cleanupPendingSession;
        /// <summary>
        /// Ids are pre-incremented, so the first is 1; activeSessionId 0 means no session is
        /// active.
        /// </summary>
        private static long nextSessionId;
        private static long activeSessionId;

        internal static void Start(EmClosedLoopRunRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            lock (LifecycleSync)
            {
                long sessionId;
                EmClosedLoopControlSession retainedSession;
                lock (SessionSync) retainedSession = cleanupPendingSession;
                StopSession(retainedSession);
                // Throws while the retained session still holds outputs, aborting Start before any
                // new session exists.
                RequireCleanup(retainedSession);
                ClearPending(retainedSession);

                CancellationTokenSource previousCancellation;
                EmClosedLoopControlSession previousSession;
                lock (SessionSync)
                {
                    previousCancellation = activeCancellation;
                    previousSession = activeSession;
                    // The previous session is marked pending before it is stopped, so it stays
                    // recorded for a retry if its cleanup fails.
                    if (previousSession != null) cleanupPendingSession = previousSession;
                    ClearActive();
                }
                StopSession(previousSession);
                Cancel(previousCancellation);
                RequireCleanup(previousSession);
                ClearPending(previousSession);
                var cancellation = new CancellationTokenSource();
                EmClosedLoopControlSession session = null;
                lock (SessionSync)
                {
                    sessionId = ++nextSessionId;
                    // The lambda captures the local session, which is assigned by this statement;
                    // the runner checks both id and reference, so a stale session's registrations
                    // are refused.
                    session = new EmClosedLoopControlSession(
                        sessionId,
                        request,
                        cancellation,
                        PrintStatus,
                        ShowFailure,
                        action => TryRunIfActiveSession(sessionId, session, action));
                    activeCancellation = cancellation;
                    activeSessionId = sessionId;
                    activeSession = session;
                }

                try
                {
                    PrintStatus("会话 " + sessionId.ToString(CultureInfo.InvariantCulture)
                        + " 已启动；车辆运动前将只规划一次。");
                    // If the token is already cancelled, the task ends as cancelled without
                    // running RunAsync, and Finish still runs.
                    var task = Task.Run(() => session.RunAsync(), cancellation.Token);
                    lock (SessionSync) activeTask = task;
                    task.ContinueWith(
                        completed => Finish(sessionId, session, cancellation, completed),
                        TaskScheduler.Default);
                }
                catch
                {
                    StopSession(session);
                    // The local holds CleanupCompleted as-is; when it is false, the session is
                    // kept pending.
                    var noConfirmedCleanup = session.CleanupCompleted;
                    lock (SessionSync)
                    {
                        if (ReferenceEquals(activeSession, session)) ClearActive();
                        if (!noConfirmedCleanup) cleanupPendingSession = session;
                    }
                    cancellation.Dispose();
                    throw;
                }
            }
        }

        internal static void Stop()
        {
            lock (LifecycleSync)
            {
                CancellationTokenSource cancellation;
                EmClosedLoopControlSession session;
                EmClosedLoopControlSession retainedSession;
                lock (SessionSync)
                {
                    cancellation = activeCancellation;
                    session = activeSession;
                    retainedSession = cleanupPendingSession;
                    if (session != null) cleanupPendingSession = session;
                    ClearActive();
                }
                StopSession(session);
                Cancel(cancellation);
                // Skips a second stop when the pending session is the one just stopped.
                if (!ReferenceEquals(retainedSession, session)) StopSession(retainedSession);
                ClearPending(session);
                ClearPending(retainedSession);
                PrintStatus("已请求取消规划并停止控制任务。");
            }
        }

        private static void ClearActive()
        {
            activeCancellation = null;
            activeTask = null;
            activeSession = null;
            activeSessionId = 0L;
        }

        private static void ClearPending(EmClosedLoopControlSession session)
        {
            // Forgets a session only once its cleanup is confirmed and only if it is still the
            // recorded pending one.
            if (session == null || !session.CleanupCompleted) return;
            lock (SessionSync) { if (ReferenceEquals(cleanupPendingSession, session)) cleanupPendingSession = null; }
        }

        private static void RequireCleanup(EmClosedLoopControlSession session)
        {
            if (session != null && !session.CleanupCompleted)
                throw new InvalidOperationException("前一会话输出清理尚未完成，未启动新控制；请重试停止。");
        }

        internal static void ShowFailure(string context, Exception exception)
        {
            PrintStatus(context + "：" + (exception == null ? "未知错误" : exception.Message));
        }

        /// <summary>
        /// Clears active state only if this session is still the active one, since a newer Start
        /// may have replaced it. An unconfirmed cleanup leaves it pending, and the token source is
        /// always disposed.
        /// </summary>
        private static void Finish(
            long sessionId,
            EmClosedLoopControlSession session,
            CancellationTokenSource cancellation,
            Task completed)
        {
            lock (LifecycleSync)
            {
                bool cleanupConfirmed = session.CleanupCompleted;
                lock (SessionSync)
                {
                    if (activeSessionId == sessionId && ReferenceEquals(activeSession, session))
                        ClearActive();
                    if (!cleanupConfirmed) cleanupPendingSession = session;
                }
                try
                {
                    if (completed.IsFaulted)
                        ShowFailure("闭环会话失败；请核对输出清理状态和实车停车结果", completed.Exception?.GetBaseException());
                    else if (completed.IsCanceled)
                        PrintStatus("闭环会话已取消。");
                }
                finally { cancellation.Dispose(); }
            }
        }

        private static void Cancel(CancellationTokenSource cancellation)
        {
            if (cancellation == null) return;
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Runs the startup while holding SessionSync, so Start and Stop cannot clear the active
        /// session halfway through a registration.
        /// </summary>
        private static bool TryRunIfActiveSession(long sessionId, EmClosedLoopControlSession session, Action startup)
        {
            if (startup == null) throw new ArgumentNullException(nameof(startup));
            lock (SessionSync)
            {
                if (activeSessionId != sessionId || !ReferenceEquals(activeSession, session))
                {
                    return false;
                }
                startup();
                return true;
            }
        }

        private static void StopSession(EmClosedLoopControlSession session)
        {
            if (session == null) return;
            try { session.Stop(); }
            catch (Exception error) { ShowFailure("停止控制任务失败", error); }
        }

        private static void PrintStatus(string message)
        {
            Console.WriteLine("[EM闭环测试] " + message);
        }
    }
}
