/*
 * Maps knots and intervals to positions in one flat decision vector laid out in contiguous blocks:
 * S, U and A with K entries each, then J with K-1 entries, one per interval. Example with K=3: S
 * 0–2, U 3–5, A 6–8, J 9–10, giving 11 variables. Each accessor adds its block start to the index
 * and throws when the knot or interval is out of range.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Deterministic decision-vector layout for the station/DP velocity problem.
/// Jerk is defined per interval, so the last knot has no jerk variable: K knots, 4K-1 variables.
/// </summary>
public sealed class LongitudinalVariableLayout
{
    public LongitudinalVariableLayout(int knotCount)
    {
        if (knotCount < 2) throw new ArgumentOutOfRangeException(nameof(knotCount), "At least two time knots are required.");
        KnotCount = knotCount;
        SStart = 0;
        UStart = knotCount;
        AStart = 2 * knotCount;
        JStart = 3 * knotCount;
        // 3K for the three knot blocks plus K-1 jerk entries gives 4K-1, so the J block ends
        // exactly at the last index.
        VariableCount = 4 * knotCount - 1;
    }

    public int KnotCount { get; }
    public int SStart { get; }
    public int UStart { get; }
    public int AStart { get; }
    public int JStart { get; }
    public int VariableCount { get; }
    public int S(int knotIndex) => RequireKnotIndex(knotIndex, SStart);
    public int U(int knotIndex) => RequireKnotIndex(knotIndex, UStart);
    public int A(int knotIndex) => RequireKnotIndex(knotIndex, AStart);
    public int J(int intervalIndex)
    {
        if (intervalIndex < 0 || intervalIndex >= KnotCount - 1) throw new ArgumentOutOfRangeException(nameof(intervalIndex));
        return JStart + intervalIndex;
    }

    private int RequireKnotIndex(int knotIndex, int start)
    {
        if (knotIndex < 0 || knotIndex >= KnotCount) throw new ArgumentOutOfRangeException(nameof(knotIndex));
        return start + knotIndex;
    }
}
