/*
 * Runs one cycle-driven motion as a run-once step sequence with a single guarded cleanup. Begin
 * validates the binding, acquires an output lease, begins output and creates the action
 * enumerator; Advance re-validates and moves it once per cycle. Completion, cancellation by token
 * or Dispose, and failures all pass through Finish, which disposes the enumerator, calls stop if
 * output began, releases the lease and resolves Completion. Every field is accessed under sync; a
 * Dispose made from inside a callback, allowed because the lock is re-entrant, only sets
 * stopRequested, and the pending check then ends the run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace MultiWheelC.TaskExecution
{
    /// <summary>Runs an ordinary cycle-driven motion action and performs full hardware cleanup exactly once.</summary>
    internal sealed class VehicleControlAction : IDisposable
    {
        private readonly object outputOwner;
        private readonly Func<IEnumerable<bool>> createAction;
        private readonly Action validateBinding;
        private readonly Action stop;
        private readonly Action beginOutput;
        private readonly Func<IDisposable> acquireOutput;
        /// <summary>
        /// True when stop doubles as the begin call; if it throws there, cleanup counts as
        /// attempted so Finish does not call stop again unless retrying.
        /// </summary>
        private readonly bool beginIsLegacyStop;
        /// <summary>
        /// Held from Begin until cleanup fully succeeds.
        /// </summary>
        private IDisposable lease;
        private IEnumerator<bool> iterator;
        private VehicleControlSessionState state;
        private Exception failureException;
        private Exception stopException;
        private bool runStarted;
        private bool stopRequested;
        /// <summary>
        /// Set while an external callback runs, so a re-entrant Dispose defers cleanup instead of
        /// disposing the running enumerator.
        /// </summary>
        private bool inCallback;
        private bool outputStarted;
        /// <summary>
        /// Set once stop has been tried; later non-retry Finish calls return the stored
        /// stopException instead of calling stop again.
        /// </summary>
        private bool cleanupAttempted;
        private bool cleanupInProgress;
        private bool cleanupCompleted;
        private readonly object sync = new object();
        /// <summary>
        /// Asynchronous continuations keep TrySetResult, called while sync is held, from running
        /// awaiting code inline under the lock.
        /// </summary>
        private readonly TaskCompletionSource<VehicleControlSessionState> completion = new TaskCompletionSource<VehicleControlSessionState>(TaskCreationOptions.RunContinuationsAsynchronously);

        public VehicleControlAction(object outputOwner, Func<IEnumerable<bool>> createAction, Action validateBinding, Action stop, Func<IDisposable> acquireOutput = null, Action beginOutput = null)
        {
            this.outputOwner = outputOwner ?? throw new ArgumentNullException(nameof(outputOwner));
            this.createAction = createAction ?? throw new ArgumentNullException(nameof(createAction));
            this.validateBinding = validateBinding ?? throw new ArgumentNullException(nameof(validateBinding));
            this.stop = stop ?? throw new ArgumentNullException(nameof(stop));
            this.acquireOutput = acquireOutput ?? (() => VehicleControlOutputLease.Acquire(this.outputOwner));
            this.beginOutput = beginOutput ?? this.stop;
            beginIsLegacyStop = beginOutput == null;
        }

        public VehicleControlSessionState State { get { lock (sync) return state; } }
        public Exception FailureException { get { lock (sync) return failureException; } }
        public Exception StopException { get { lock (sync) return stopException; } }
        public bool CleanupCompleted { get { lock (sync) return cleanupCompleted; } }
        public Task<VehicleControlSessionState> Completion => completion.Task;

        /// <summary>
        /// An iterator method, so nothing runs until the first MoveNext, and the lock is never held
        /// across a yield. The finally cancels and cleans up a run that is abandoned or throws
        /// while still Running.
        /// </summary>
        public IEnumerable<bool> Run(CancellationToken cancellationToken = default)
        {
            lock (sync) if (!Begin(cancellationToken)) yield break;
            try
            {
                while (true)
                {
                    bool more;
                    lock (sync) more = Advance(cancellationToken);
                    if (!more) break;
                    yield return true;
                }
            }
            finally
            {
                lock (sync)
                    if (state == VehicleControlSessionState.Running)
                        ThrowCleanup(Finish(VehicleControlSessionState.Cancelled));
            }
        }

        private bool Begin(CancellationToken token)
        {
            // Run-once rule: a second enumeration throws here.
            if (runStarted) throw new InvalidOperationException("一个底盘动作只能运行一次。");
            runStarted = true;
            // A Dispose before the run has already cleaned up and set Cancelled, so nothing is
            // yielded.
            if (state == VehicleControlSessionState.Cancelled) return false;
            if (Cancelled(token)) { ThrowCleanup(Finish(VehicleControlSessionState.Cancelled)); return false; }
            state = VehicleControlSessionState.Running;
            inCallback = true;
            try
            {
                validateBinding();
                if (!Cancelled(token))
                {
                    // The lease is taken and outputStarted set before beginOutput, so stop still
                    // runs in cleanup if beginOutput fails.
                    lease = acquireOutput() ?? throw new InvalidOperationException("The output lease factory returned null.");
                    outputStarted = true;
                    try { beginOutput(); }
                    catch (Exception error) { stopException = error; cleanupAttempted = beginIsLegacyStop; throw; }
                    if (!Cancelled(token))
                    {
                        var created = createAction() ?? throw new InvalidOperationException("动作工厂返回了空枚举。");
                        if (!Cancelled(token)) iterator = created.GetEnumerator() ?? throw new InvalidOperationException("动作没有提供枚举器。");
                    }
                }
            }
            catch (Exception error) { inCallback = false; Finish(VehicleControlSessionState.Faulted, error); throw; }
            finally { inCallback = false; }
            // Cancellation during setup still gets a full cleanup before yielding nothing.
            if (!Cancelled(token)) return true;
            ThrowCleanup(Finish(VehicleControlSessionState.Cancelled));
            return false;
        }

        private bool Advance(CancellationToken token)
        {
            if (state != VehicleControlSessionState.Running) return false;
            bool yielded = false;
            inCallback = true;
            // A step continues only while MoveNext succeeds and Current is true; a false Current
            // ends the run as Completed.
            try { if (!Cancelled(token)) { validateBinding(); if (!Cancelled(token)) yielded = iterator.MoveNext() && !Cancelled(token) && iterator.Current; } }
            catch (Exception error) { inCallback = false; Finish(VehicleControlSessionState.Faulted, error); throw; }
            finally { inCallback = false; }
            if (yielded && !Cancelled(token)) return true;
            ThrowCleanup(Finish(Cancelled(token) ? VehicleControlSessionState.Cancelled : VehicleControlSessionState.Completed));
            return false;
        }

        private bool Cancelled(CancellationToken token) => stopRequested || token.IsCancellationRequested;

        /// <summary>
        /// Sets stopRequested first; outside a callback it cleans up with retry, so a stop that
        /// failed earlier is tried again.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                stopRequested = true;
                if (inCallback || cleanupInProgress) return;
                ThrowCleanup(Finish(VehicleControlSessionState.Cancelled, retry: true));
            }
        }

        /// <summary>
        /// Returns the cleanup error for the caller to rethrow, or null. The first error is kept,
        /// and any recorded failure forces Faulted. When cleanup fails, the lease is kept and
        /// Completion stays pending, so a later Dispose can retry.
        /// </summary>
        private Exception Finish(VehicleControlSessionState requested, Exception error = null, bool retry = false)
        {
            if (cleanupCompleted || cleanupInProgress) return null;
            if (error != null && failureException == null) failureException = error;
            state = failureException == null ? requested : VehicleControlSessionState.Faulted;
            stopRequested = true;
            if (cleanupAttempted && !retry) return stopException;
            cleanupAttempted = true;
            cleanupInProgress = true;
            Exception cleanupError = null;
            try
            {
                try { iterator?.Dispose(); iterator = null; }
                catch (Exception disposeError) { cleanupError = disposeError; }
                if (outputStarted)
                    try { stop(); stopException = null; } catch (Exception stopError) { stopException = stopError; cleanupError = cleanupError ?? stopError; }
                if (cleanupError != null)
                {
                    failureException = failureException ?? cleanupError;
                    state = VehicleControlSessionState.Faulted;
                    return cleanupError;
                }
                // The lease is released only after the enumerator and stop cleaned up without
                // error.
                lease?.Dispose();
                lease = null;
                cleanupCompleted = true;
                completion.TrySetResult(state);
                return null;
            }
            finally { cleanupInProgress = false; }
        }

        /// <summary>
        /// Rethrows with the original stack trace preserved.
        /// </summary>
        private static void ThrowCleanup(Exception error)
        {
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
