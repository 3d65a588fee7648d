/*
 * Returns the latest knot, searching back from the second-to-last knot to index 1, whose time to
 * the final knot is at least the minimum stabilization duration, with 1e-12 of slack. Inputs need
 * three or more finite, strictly increasing times and a positive, finite duration. Example: times
 * 0, 1, 2, 3, 4 with 1.5 s. Knot 3 leaves 1.0 s and knot 2 leaves 2.0 s, so 2 is returned. Index 0
 * is never returned, and if no knot qualifies the method throws.
 */
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Locates the first knot of the terminal stabilization tail within a
/// strictly increasing sequence of knot times.
/// </summary>
public static class LongitudinalTerminalSchedule
{
    public static int GetStabilizationStartIndex(IReadOnlyList<double> knotTimes, double minimumStabilizationDurationSeconds)
    {
        if (knotTimes is null || knotTimes.Count < 3 || double.IsNaN(minimumStabilizationDurationSeconds) ||
            double.IsInfinity(minimumStabilizationDurationSeconds) || minimumStabilizationDurationSeconds <= 0.0)
            throw new ArgumentException("A positive stabilization tail and at least three knots are required.");
        double previousTime = double.NegativeInfinity;
        for (int index = 0; index < knotTimes.Count; index++)
        {
            if (double.IsNaN(knotTimes[index]) || double.IsInfinity(knotTimes[index]) || knotTimes[index] <= previousTime)
                throw new ArgumentException("Terminal-schedule knots must be finite and strictly increasing.");
            previousTime = knotTimes[index];
        }
        const double TimeEpsilon = 1e-12;
        double endTime = knotTimes[knotTimes.Count - 1];
        for (int index = knotTimes.Count - 2; index >= 1; index--)
        {
            if (endTime - knotTimes[index] >= minimumStabilizationDurationSeconds - TimeEpsilon)
                return index;
        }
        throw new ArgumentException("The time horizon cannot contain a full terminal stabilization interval.");
    }
}
