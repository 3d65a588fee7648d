namespace MultiWheelC.TaskExecution;

using System;
using System.Collections.Generic;
using System.Threading;
using ParkingRobot.Planning.Chronicle;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;

/// <summary>Generates a complete plan; thrown errors are planning failures.</summary>
public interface IAckermannPlanner
{
    /// <summary>
    /// Implementations report failure by throwing, so a returned plan is always complete.
    /// </summary>
    AckermannMotionPlan Plan(IReadOnlyList<AckermannSegment> route, double originRouteS, double targetRouteS, VehicleMotionState start,
        CancellationToken cancellationToken, TimeSpan? planningBudget = null);
}

/// <summary>
/// Derives from InvalidOperationException, so handlers of that type also catch candidate
/// rejections.
/// </summary>
public class AckermannCandidateInfeasibleException : InvalidOperationException
{
    public AckermannCandidateInfeasibleException(string message) : base(message) { }
}

/// <summary>Kinematically feasible but terminal speed exceeds the instantaneous arrival ceiling.</summary>
public sealed class AckermannLongitudinalInfeasibleException : AckermannCandidateInfeasibleException
{
    public AckermannLongitudinalInfeasibleException(string message) : base(message) { }
}
