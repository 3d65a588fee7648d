/*
 * Drives the native QP solver on a two-variable problem whose optimum is known, then tightens the
 * box bounds until the problem becomes infeasible and checks that the solver reports it.
 */
using ParkingRobot.Planning.EMPlanner;

namespace Robotics.Tests.ParkingRobotPlanning;

public class OsqpNativeSolverTests
{
    // minimize 0.5 x'[[4,1],[1,2]]x + [1,1]x  s.t.  x1 + x2 = 1, 0 <= x1 <= 0.7, 0 <= x2 <= 0.7 (optimum (0.3, 0.7), 1.88)
    private static QpSolveResult Solve(double lowerX, double upperX)
    {
        // CSC form of the upper triangle of P: column 0 holds 4 at row 0, and column 1 holds 1 at
        // row 0 and 2 at row 1.
        var p = new SparseCscMatrix(2, 2, new[] { 4.0, 1.0, 2.0 }, new[] { 0, 0, 1 }, new[] { 0, 1, 3 });
        // Three constraint rows in CSC form: row 0 is [1, 1] for x1 + x2, row 1 picks x1 and row 2
        // picks x2.
        var a = new SparseCscMatrix(3, 2, new[] { 1.0, 1.0, 1.0, 1.0 }, new[] { 0, 1, 0, 2 }, new[] { 0, 2, 4 });
        // Row 0 has equal lower and upper bounds of 1, so it is an equality; rows 1 and 2 box each
        // variable between lowerX and upperX.
        var problem = new QuadraticProgram(p, new[] { 1.0, 1.0 }, a, new[] { 1.0, lowerX, lowerX }, new[] { 1.0, upperX, upperX });
        var settings = new QpSolverSettings(4000, 1e-6, 1e-6, TimeSpan.FromSeconds(1), false, true, false);
        return new OsqpNativeSolver().Solve(problem, settings, null, CancellationToken.None);
    }

    [Fact]
    public void Solve_ReachesTheKnownOptimum()
    {
        // With x2 = 1 − x1 the objective is 2x1² − x1 + 2, lowest at x1 = 0.25, but then x2 = 0.75
        // exceeds 0.7. The bound holds x2 at 0.7, so x1 = 0.3 and the objective is 2·0.09 − 0.3 +
        // 2 = 1.88.
        QpSolveResult result = Solve(0.0, 0.7);

        Assert.Equal(QpSolveStatus.Solved, result.Status);
        Assert.Equal(0.3, result.Primal[0], 4);
        Assert.Equal(0.7, result.Primal[1], 4);
        Assert.Equal(1.88, result.Objective, 4);
    }

    [Fact]
    public void Solve_ReportsAnInfeasibleProblem()
    {
        // Each variable must be at least 0.8, so x1 + x2 is at least 1.6, which cannot equal 1.
        Assert.Equal(QpSolveStatus.PrimalInfeasible, Solve(0.8, 1.0).Status);
    }
}
