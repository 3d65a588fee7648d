/*
 * Chooses the lateral solver per call. When the input's trusted path is flagged as
 * position-anchored, a new PositionAnchoredSplinePlanner is built on the same QP solver; otherwise
 * the shared SequentialConvexOptimizer runs, including when the input or its trusted path is null.
 */
using System;
using System.Threading;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class LateralPlanner
{
    private readonly SequentialConvexOptimizer _optimizer;
    private readonly IQpSolver solver;

    public LateralPlanner(IQpSolver qpSolver)
    {
        _optimizer = new SequentialConvexOptimizer(
            qpSolver ?? throw new ArgumentNullException(
                nameof(qpSolver)));
        solver = qpSolver;
    }

    public LateralPlanningResult Plan(
        LateralPlanningInput input,
        CancellationToken cancellationToken)
    {
        if (input?.TrustedPath?.PositionAnchoredGeometry == true)
        {
            return new PositionAnchoredSplinePlanner(solver)
                .Plan(input, cancellationToken);
        }

        return _optimizer.Optimize(input, cancellationToken);
    }
}
