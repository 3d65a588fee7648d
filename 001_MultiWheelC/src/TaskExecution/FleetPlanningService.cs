/*
 * Wraps an Ackermann EM planner with fleet speed limits and an optional wall-clock budget. The
 * constructor builds a speed-limit calculator from the layout and the configured
 * lateral-acceleration limit, then builds the planner. Plan snapshots the route and checks the
 * budget before and after planning. It passes the planner the remaining budget and a Speed
 * callback, which computes the local limits and reports a summary to the optional diagnostic sink.
 */
namespace MultiWheelC.TaskExecution;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MultiWheelC.Fleet;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;

/// <summary>Private host adapter that gives FleetGo its own fail-closed EM-planning service.</summary>
public sealed class FleetPlanningService : IAckermannPlanner
{
    private readonly AckermannEmPlanner planner;
    private readonly FleetSpeedLimitCalculator speedLimits;
    private readonly Action<string>? diagnosticSink;

    public FleetPlanningService(
        FleetLayout layout,
        VehicleParameters vehicle,
        EmPlannerConfiguration configuration,
        string coordinateFrameId,
        double maximumLateralSpeedMetersPerSecond,
        IEmPlanningService? planningService = null,
        AckermannRoadJoinTolerance? roadJoinTolerance = null,
        Action<string>? diagnosticSink = null,
        Action<string>? corridorDiagnosticSink = null,
        bool matchFixedSectionDerivatives = false)
    {
        // Configuration is checked first because the speed-limit calculator reads its longitudinal
        // settings; the calculator itself rejects a null layout.
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        speedLimits = new(layout, configuration.Longitudinal.MaximumLateralAccelerationMetersPerSecondSquared,
            maximumLateralSpeedMetersPerSecond);
        this.diagnosticSink = diagnosticSink;
        planner = new(vehicle, configuration, coordinateFrameId, planningService, roadJoinTolerance, corridorDiagnosticSink,
            matchFixedSectionDerivatives);
    }

    public AckermannMotionPlan Plan(IReadOnlyList<AckermannSegment> route, double originRouteS, double targetRouteS,
        VehicleMotionState start, CancellationToken cancellationToken, TimeSpan? planningBudget = null)
    {
        // The generation time is taken before any checks or planning, so the plan is stamped with
        // the request start.
        DateTimeOffset generationTime = DateTimeOffset.UtcNow;
        Stopwatch clock = Stopwatch.StartNew();
        EnsureWithinBudget();
        // A route that is already a snapshot keeps its StartRouteS; any other list starts at route
        // position 0.
        AckermannRouteSnapshot snapshot = new(route ?? throw new ArgumentNullException(nameof(route)),
            route is AckermannRouteSnapshot r ? r.StartRouteS : 0.0);
        // RemainingBudget is evaluated here as a value, while Speed is passed as a callback the
        // planner invokes for each path it limits.
        AckermannMotionPlan plan = planner.Plan(snapshot, originRouteS, targetRouteS, start, cancellationToken,
            RemainingBudget(), Speed, generationTime);
        // The second check makes the budget cover planning, speed limits and review. A plan that
        // finishes late is discarded with a TimeoutException.
        EnsureWithinBudget();
        return plan;

        // Cancellation is checked on every call, even without a budget. For example, a 200 ms
        // budget with 250 ms elapsed throws, while 150 ms elapsed returns 50 ms.
        TimeSpan? RemainingBudget()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (planningBudget == null) return null;
            TimeSpan remaining = planningBudget.Value - clock.Elapsed;
            if (remaining <= TimeSpan.Zero) throw new TimeoutException("Fleet planning budget expired, including speed limits and review.");
            return remaining;
        }
        void EnsureWithinBudget() => RemainingBudget();
        IReadOnlyList<double> Speed(LateralPath path, AckermannHeadingPolicy policy, bool reverse)
        {
            IReadOnlyList<double> limits = speedLimits.CalculateLocal(path, policy, reverse);
            // Min and Last need at least one sample; an empty limit list throws here before
            // anything is returned.
            Report(FormattableString.Invariant($"mode=local; samples={limits.Count}; minimumSpeedLimit(m/s)={limits.Min():F6}; ") +
                FormattableString.Invariant($"endSpeedLimit(m/s)={limits.Last():F6}"));
            return limits;
        }
    }

    private void Report(string message)
    {
        // Any exception from the sink is swallowed, so a failing diagnostic consumer cannot abort
        // planning.
        try { diagnosticSink?.Invoke(message); } catch { }
    }
}
