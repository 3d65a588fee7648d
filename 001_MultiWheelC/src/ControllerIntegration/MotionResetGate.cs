/*
 * Invalidates running motion when a reset happens. Callers capture Version, and every step of Run
 * and every scheduled callback checks it again. Cancel increments the version and blocks new work
 * until Resume, so anything captured before a reset still fails with OperationCanceledException
 * after Resume. The active count and the cleanup-failure flag let IsDrained report whether wrapped
 * work has fully unwound.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MultiWheelC.ControllerIntegration;

internal sealed class MotionResetGate
{
    private readonly object sync = new();
    private long version;
    private int active;
    private bool blocked;
    private bool cleanupFailed;
    private CancellationTokenSource? scheduledCancellation;
    internal long Version { get { lock (sync) return version; } }
    internal bool IsDrained
    {
        get { lock (sync) return active == 0 && !cleanupFailed; }
    }

    internal IEnumerable<bool> Run(IEnumerable<bool> movement)
    {
        lock (sync)
        {
            Validate(version);
            // The inner iterator is lazy, so its body, including its own check, runs only when the
            // caller first enumerates it; a Cancel in between still aborts it.
            return Run(movement, version);
        }
    }

    private IEnumerable<bool> Run(IEnumerable<bool> movement, long captured)
    {
        lock (sync)
        {
            Validate(captured);
            active++;
        }
        IEnumerator<bool>? iterator = null;
        try
        {
            iterator = movement.GetEnumerator();
            while (true)
            {
                // Checked before every step, so a reset stops the movement at its next element.
                Validate(captured);
                if (!iterator.MoveNext())
                {
                    break;
                }
                yield return iterator.Current;
            }
        }
        finally
        {
            try
            {
                iterator?.Dispose();
            }
            catch
            {
                // A failing dispose marks the gate as not drained, and the inner finally still
                // releases the active count.
                lock (sync) cleanupFailed = true;
                throw;
            }
            finally
            {
                lock (sync) active--;
            }
        }
    }

    internal void RunScheduled(long captured, Action<CancellationToken> callback)
    {
        CancellationToken token;
        lock (sync)
        {
            Validate(captured);
            // One token source is shared by all scheduled callbacks until Resume disposes it.
            token = (scheduledCancellation ??= new CancellationTokenSource()).Token;
            active++;
        }
        try
        {
            callback(token);
            // Checked again after the callback, so a reset that happened during it surfaces as
            // cancellation.
            Validate(captured);
        }
        finally
        {
            lock (sync) active--;
        }
    }

    internal void Cancel()
    {
        CancellationTokenSource? source;
        lock (sync)
        {
            version++;
            blocked = true;
            source = scheduledCancellation;
        }
        // Cancelled outside the lock, so callbacks registered on the token do not run while sync
        // is held.
        source?.Cancel();
    }
    internal void Resume()
    {
        lock (sync)
        {
            scheduledCancellation?.Dispose();
            scheduledCancellation = null;
            blocked = false;
        }
    }
    internal void Validate(long captured)
    {
        lock (sync)
        {
            if (blocked || captured != version)
            {
                throw new OperationCanceledException("M正在复位或已复位：旧动作已取消，请待恢复待机后重新启动动作。");
            }
        }
    }
}
