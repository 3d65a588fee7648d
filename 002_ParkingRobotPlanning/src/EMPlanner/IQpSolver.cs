/*
 * Solver abstraction for a quadratic program with settings, optional warm-start values and
 * cancellation.
 */
namespace ParkingRobot.Planning.EMPlanner;

public interface IQpSolver
{
    QpSolveResult Solve(
        QuadraticProgram problem,
        QpSolverSettings settings,
        IReadOnlyList<double>? warmStart,
        CancellationToken cancellationToken);
}
