/*
 * Translates the native integer status into QpSolveStatus, folding 3 and 4 into one infeasibility
 * outcome and 5 and 6 into another, while any unlisted value, including 0 or negatives, becomes
 * NativeError.
 */
namespace ParkingRobot.Planning.EMPlanner;

internal static class OsqpStatusMapper
{
    public static QpSolveStatus Map(int nativeStatusValue)
    {
        return nativeStatusValue switch
        {
            1 => QpSolveStatus.Solved,
            2 => QpSolveStatus.SolvedInaccurate,
            3 or 4 => QpSolveStatus.PrimalInfeasible,
            5 or 6 => QpSolveStatus.DualInfeasible,
            7 => QpSolveStatus.MaximumIterations,
            8 => QpSolveStatus.TimeLimit,
            _ => QpSolveStatus.NativeError
        };
    }
}
