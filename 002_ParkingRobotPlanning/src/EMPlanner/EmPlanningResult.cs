/*
 * Immutable outcome of a planning call that ties status and trajectory together. Success statuses
 * must carry a trajectory and every other status must not. A null failure reason or trace is
 * replaced by an empty value.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class EmPlanningResult
{
    public EmPlanningResult(EmPlanningStatus status, EmTrajectory? trajectory, string failureReason)
        : this(status, trajectory, failureReason, EmPlanningTraceSnapshot.Empty)
    {
    }

    internal EmPlanningResult(EmPlanningStatus status, EmTrajectory? trajectory, string failureReason,
        EmPlanningTraceSnapshot planningTrace)
    {
        // Rejects numeric values outside the enum, such as a cast integer, before the success
        // check.
        if (!Enum.IsDefined(typeof(EmPlanningStatus), status))
            throw new ArgumentOutOfRangeException(nameof(status));
        // Success and SuccessWithFallback are the only statuses counted as successful.
        bool successStatus = status == EmPlanningStatus.Success ||
                             status == EmPlanningStatus.SuccessWithFallback;
        if (successStatus && trajectory is null)
            throw new ArgumentException("Successful results require a trajectory.", nameof(trajectory));
        if (!successStatus && trajectory is not null)
            throw new ArgumentException("Only successful results may contain a trajectory.", nameof(trajectory));

        Status = status;
        Trajectory = trajectory;
        FailureReason = failureReason ?? string.Empty;
        PlanningTrace = planningTrace ?? EmPlanningTraceSnapshot.Empty;
    }

    public EmPlanningStatus Status { get; }
    public EmTrajectory? Trajectory { get; }
    public string FailureReason { get; }
    internal EmPlanningTraceSnapshot PlanningTrace { get; }
}
