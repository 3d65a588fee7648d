using System;
using System.Diagnostics;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;

namespace ParkingRobot.Planning.Preparation;

/// <summary>
/// One planning deadline: a budget measured from construction, joined with the caller's token.
/// Token fires on either; DeadlineToken only when the budget runs out. The planning trace is shared
/// by every request and result made through this deadline. Dispose releases the timer.
/// </summary>
public sealed class PlanningDeadline : IDisposable
{
    private readonly TimeSpan budget;
    private readonly Stopwatch stopwatch;
    private readonly CancellationTokenSource deadlineSource;
    private readonly CancellationTokenSource linkedSource;

    public PlanningDeadline(TimeSpan budget, CancellationToken callerToken)
        : this(budget, callerToken, new EmPlanningTrace())
    {
    }

    internal PlanningDeadline(TimeSpan budget, CancellationToken callerToken, EmPlanningTrace planningTrace)
    {
        if (budget < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(budget));
        }

        this.budget = budget;
        CallerToken = callerToken;
        PlanningTrace = planningTrace ?? throw new ArgumentNullException(nameof(planningTrace));
        stopwatch = Stopwatch.StartNew();
        deadlineSource = new CancellationTokenSource();
        if (budget == TimeSpan.Zero)
        {
            deadlineSource.Cancel();
        }
        else if (budget.TotalMilliseconds < int.MaxValue)
        {
            // Longer budgets (about 24 days and more) never fire the timer; IsExpired still
            // compares the elapsed time.
            deadlineSource.CancelAfter(budget);
        }

        linkedSource = CancellationTokenSource.CreateLinkedTokenSource(deadlineSource.Token, callerToken);
    }

    /// <summary>Cancelled by the caller or when the budget runs out.</summary>
    public CancellationToken Token => linkedSource.Token;

    /// <summary>Cancelled only when the budget runs out.</summary>
    public CancellationToken DeadlineToken => deadlineSource.Token;

    public CancellationToken CallerToken { get; }

    public bool IsExpired => stopwatch.Elapsed >= budget || deadlineSource.IsCancellationRequested;

    public bool CallerCancellationRequested => CallerToken.IsCancellationRequested;

    public bool DeadlineCancellationRequested => IsExpired;

    public TimeSpan Remaining
    {
        get
        {
            TimeSpan remaining = budget - stopwatch.Elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    internal EmPlanningTrace PlanningTrace { get; }

    /// <summary>The smaller of the given span and what is left of this deadline.</summary>
    public TimeSpan Clamp(TimeSpan value)
    {
        TimeSpan remaining = Remaining;
        return value < remaining ? value : remaining;
    }

    /// <summary>
    /// An EM request bounded by this deadline: its cycle budget is what is left now, its deadline
    /// token is this deadline's, and it records into this deadline's trace.
    /// </summary>
    public EmPlanningRequest CreateRequest(
        PathSmoothingResult referencePath,
        PlanningGridMap map,
        VehicleParameters vehicle,
        VehicleMotionState vehicleState,
        EmPlannerConfiguration configuration,
        int segmentIndex,
        EmTrajectory? previousTrajectory,
        DateTimeOffset requestedAtUtc,
        DateTimeOffset effectiveAtUtc,
        string outputTrajectoryId,
        string referencePathId,
        string? previousTrajectoryId,
        EmMotionModel motionModel,
        EmPlanningScope planningScope,
        CancellationToken callerCancellationToken)
    {
        TimeSpan remaining = Remaining;
        return new EmPlanningRequest(
            referencePath,
            map,
            vehicle,
            vehicleState,
            configuration,
            segmentIndex,
            previousTrajectory,
            requestedAtUtc,
            effectiveAtUtc,
            outputTrajectoryId,
            referencePathId,
            previousTrajectoryId,
            motionModel,
            planningScope,
            remaining,
            callerCancellationToken,
            DeadlineToken,
            new EmPlanningRequestPublicationAuthorization(remaining, DeadlineToken),
            PlanningTrace);
    }

    /// <summary>A failed EM result that carries this deadline's trace.</summary>
    public EmPlanningResult CreateFailure(EmPlanningStatus status, string reason)
    {
        return new EmPlanningResult(status, null, reason, PlanningTrace.Snapshot());
    }

    /// <summary>
    /// A cycle cancelled because this deadline ran out, not because the caller cancelled, is
    /// reported as a missed cycle deadline; every other result is returned unchanged.
    /// </summary>
    public PlanningCycleResult RewriteDeadlineCancellation(PlanningCycleResult result, bool callerCancellationRequested)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        if (result.Result.Status != EmPlanningStatus.Cancelled || callerCancellationRequested || CallerCancellationRequested || !IsExpired)
        {
            return result;
        }

        string reason = "cycleDeadlineExpired=true;" + result.Result.FailureReason;
        return new PlanningCycleResult(
            result.Version,
            result.Identity,
            new EmPlanningResult(EmPlanningStatus.CycleDeadlineExpired, null, reason, result.Result.PlanningTrace),
            result.Published,
            result.Diagnostic);
    }

    public void Dispose()
    {
        linkedSource.Dispose();
        deadlineSource.Dispose();
    }
}
