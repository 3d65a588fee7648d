/*
 * Tracks cancellation and an optional time limit for one operation, starting when the budget is
 * constructed, and lets long loops poll it cheaply through CheckEvery.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ParkingRobot.Planning.Utils;

internal sealed class PlanningOperationBudget
{
    private const int CheckIntervalWorkItems = 256;
    private readonly CancellationToken _cancellationToken;
    private readonly Stopwatch _stopwatch;
    private readonly TimeSpan _timeout;
    private readonly bool _hasTimeout;

    internal PlanningOperationBudget(
        CancellationToken cancellationToken,
        TimeSpan timeout)
    {
        // Zero is allowed and makes the first check report TimedOut.
        if (timeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));

        _cancellationToken = cancellationToken;
        _timeout = timeout;
        _hasTimeout = true;
        _stopwatch = Stopwatch.StartNew();
    }

    private PlanningOperationBudget(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
        _timeout = TimeSpan.Zero;
        _hasTimeout = false;
        _stopwatch = Stopwatch.StartNew();
    }

    /// <summary>
    /// A budget that stops only on cancellation; elapsed time is still measured.
    /// </summary>
    internal static PlanningOperationBudget Unlimited(
        CancellationToken cancellationToken)
    {
        return new PlanningOperationBudget(cancellationToken);
    }

    internal TimeSpan Elapsed => _stopwatch.Elapsed;

    internal PlanningOperationStopReason GetStopReason()
    {
        // Cancellation takes priority over a timeout when both apply.
        if (_cancellationToken.IsCancellationRequested)
            return PlanningOperationStopReason.Cancelled;

        return _hasTimeout && _stopwatch.Elapsed >= _timeout
            ? PlanningOperationStopReason.TimedOut
            : PlanningOperationStopReason.None;
    }

    /// <summary>
    /// The caller owns the counter. The actual check runs on the first item and on every 256th
    /// item, that is counts 1, 256, 512 and so on, and None is returned in between.
    /// </summary>
    internal PlanningOperationStopReason CheckEvery(ref int workItemCount)
    {
        workItemCount++;
        return (workItemCount == 1 || workItemCount % CheckIntervalWorkItems == 0)
            ? GetStopReason()
            : PlanningOperationStopReason.None;
    }
}
