/*
 * Decides, once per call, whether a publish action may run, given a deadline and two caller
 * cancellation tokens. The deadline counts as expired when an optional time budget, measured from
 * construction by a stopwatch, runs out, or when the deadline token is cancelled. Once set, the
 * expired and cancelled flags are never cleared. All reads and writes of these flags, including
 * those in token callbacks, happen under one lock, and TryPublish runs the publish delegate inside
 * that lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class EmPlanningRequestPublicationAuthorization : IEmPlanningPublicationAuthorization
{
    private readonly TimeSpan? initialRemaining;
    private readonly Stopwatch? stopwatch;
    private readonly CancellationToken deadlineToken;
    private readonly object gate = new();
    private bool callerCancelled;
    private bool deadlineExpired;

    public EmPlanningRequestPublicationAuthorization(TimeSpan? remaining, CancellationToken deadlineToken)
    {
        initialRemaining = remaining;
        this.deadlineToken = deadlineToken;
        stopwatch = remaining is null ? null : Stopwatch.StartNew();
        // && binds tighter than ||, so this is expired if a budget was given and is already zero
        // or negative, or if the deadline token is already cancelled. A null budget alone never
        // expires.
        deadlineExpired = remaining is not null && remaining.Value <= TimeSpan.Zero || deadlineToken.IsCancellationRequested;
    }

    public TimeSpan Remaining
    {
        get
        {
            lock (gate)
            {
                ObserveDeadlineInsideGate();
                return ComputeRemainingInsideGate();
            }
        }
    }

    public bool IsExpired
    {
        get
        {
            lock (gate)
            {
                ObserveDeadlineInsideGate();
                return deadlineExpired;
            }
        }
    }

    public EmPlanningPublicationDecision TryPublish(
        CancellationToken requestCallerCancellationToken,
        CancellationToken coordinatorCallerCancellationToken,
        Action publish)
    {
        if (publish is null)
        {
            throw new ArgumentNullException(nameof(publish));
        }
        using CancellationTokenRegistration requestCallerRegistration = requestCallerCancellationToken.Register(ObserveCallerCancellation);
        using CancellationTokenRegistration coordinatorCallerRegistration = coordinatorCallerCancellationToken.Register(ObserveCallerCancellation);
        using CancellationTokenRegistration deadlineRegistration = deadlineToken.Register(ObserveDeadlineCancellation);
        lock (gate)
        {
            // Checked again inside the lock so that a cancellation made before or during
            // registration still wins.
            if (requestCallerCancellationToken.IsCancellationRequested || coordinatorCallerCancellationToken.IsCancellationRequested)
            {
                callerCancelled = true;
            }

            ObserveDeadlineInsideGate();
            // Caller cancellation is reported ahead of deadline expiry when both hold.
            if (callerCancelled)
            {
                return EmPlanningPublicationDecision.CallerCancelled;
            }
            if (deadlineExpired)
            {
                return EmPlanningPublicationDecision.DeadlineExpired;
            }
            // Runs under the lock, so a callback that fires meanwhile waits and the decision
            // cannot change mid-publish. Publish must not block on another thread that needs this
            // lock.
            publish();
            return EmPlanningPublicationDecision.Published;
        }
    }

    private void ObserveCallerCancellation()
    {
        lock (gate)
        {
            callerCancelled = true;
        }
    }

    private void ObserveDeadlineCancellation()
    {
        lock (gate)
        {
            deadlineExpired = true;
        }
    }

    private void ObserveDeadlineInsideGate()
    {
        if (deadlineToken.IsCancellationRequested || ComputeRemainingInsideGate() <= TimeSpan.Zero)
        {
            deadlineExpired = true;
        }
    }

    private TimeSpan ComputeRemainingInsideGate()
    {
        if (initialRemaining is null)
        {
            // Without a budget, the remaining time is unbounded until the deadline is observed as
            // expired, then zero.
            return deadlineExpired ? TimeSpan.Zero : TimeSpan.MaxValue;
        }
        TimeSpan elapsed = stopwatch!.Elapsed;
        TimeSpan left = initialRemaining.Value - elapsed;
        // Example: a 100 ms budget after 30 ms elapsed gives 70 ms. Once deadlineExpired is set,
        // zero is returned even if time is left.
        return left <= TimeSpan.Zero || deadlineExpired ? TimeSpan.Zero : left;
    }
}
