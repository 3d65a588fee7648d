/*
 * Precomputes, for each grid cell, the shortest 8-connected travel distance in meters to one goal
 * cell, for use as a search heuristic. TryCreate checks the map and goal, fills a row-major cost
 * array with positive infinity, then runs Dijkstra outward from the goal using BinaryMinHeap.
 * GetCost then reads values back by row and column. A PlanningOperationBudget is polled throughout
 * with one shared work counter, and a budget stop leaves no heuristic and reports the reason.
 */
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Search;

public sealed class GridDijkstraHeuristic
{
    private readonly PlanningGridMap _map;
    private readonly double[] _costs;

    /// <summary>
    /// This constructor uses an unlimited budget with no cancellation, so only the argument checks
    /// in TryCreate can fail; the fields of the built instance are then copied into this one.
    /// </summary>
    public GridDijkstraHeuristic(PlanningGridMap map, int goalRow, int goalCol)
    {
        if (!TryCreate(
            map,
            goalRow,
            goalCol,
            PlanningOperationBudget.Unlimited(CancellationToken.None),
            out var heuristic,
            out var stopReason))
        {
            throw new InvalidOperationException(
                "Unbounded Dijkstra construction unexpectedly stopped.");
        }

        _map = heuristic!._map;
        _costs = heuristic._costs;
    }

    private GridDijkstraHeuristic(PlanningGridMap map, double[] costs)
    {
        _map = map;
        _costs = costs;
    }

    internal static bool TryCreate(
        PlanningGridMap map,
        int goalRow,
        int goalCol,
        PlanningOperationBudget budget,
        out GridDijkstraHeuristic? heuristic,
        out PlanningOperationStopReason stopReason)
    {
        // Invalid arguments throw whatever the budget allows; only budget stops produce a false
        // result.
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        if (!map.PlanningReady)
        {
            throw new ArgumentException(
                "The planning map must be ready.",
                nameof(map));
        }

        if (goalRow < 0 || goalRow >= map.Rows || goalCol < 0 || goalCol >= map.Cols)
        {
            throw new ArgumentOutOfRangeException(nameof(goalRow));
        }

        if (map.IsOccupied(goalRow, goalCol))
        {
            throw new ArgumentException(
                "The goal grid cell must be free.",
                nameof(goalRow));
        }

        if (budget == null)
        {
            throw new ArgumentNullException(nameof(budget));
        }

        heuristic = null;
        stopReason = budget.GetStopReason();
        if (stopReason != PlanningOperationStopReason.None)
        {
            return false;
        }

        // The checked multiplication makes an overflowing Rows*Cols throw OverflowException
        // instead of allocating a wrong-sized array. Every cell starts at infinity, so occupied or
        // unreachable cells keep that value.
        var costs = new double[checked(map.Rows * map.Cols)];
        var workItemCount = 0;
        for (var cellIndex = 0; cellIndex < costs.Length; cellIndex++)
        {
            stopReason = budget.CheckEvery(ref workItemCount);
            if (stopReason != PlanningOperationStopReason.None)
            {
                return false;
            }

            costs[cellIndex] = double.PositiveInfinity;
        }

        if (!TryBuild(
            map,
            costs,
            goalRow,
            goalCol,
            budget,
            ref workItemCount,
            out stopReason))
        {
            return false;
        }

        heuristic = new GridDijkstraHeuristic(map, costs);
        stopReason = PlanningOperationStopReason.None;
        return true;
    }

    public double GetCost(int row, int col)
    {
        // Unreachable or outside means infinite.
        if (row < 0 || row >= _map.Rows || col < 0 || col >= _map.Cols)
        {
            return double.PositiveInfinity;
        }

        // Cells are stored row-major, so on a map with 10 columns, row 2 column 3 reads index 23.
        return _costs[row * _map.Cols + col];
    }

    private static bool TryBuild(
        PlanningGridMap map,
        double[] costs,
        int goalRow,
        int goalCol,
        PlanningOperationBudget budget,
        ref int workItemCount,
        out PlanningOperationStopReason stopReason)
    {
        var queue = new BinaryMinHeap<int>();
        var goalIndex = goalRow * map.Cols + goalCol;
        // The goal is the only seed. Its cost is also its heap key, and H and G are zero, so ties
        // fall back to insertion order.
        costs[goalIndex] = 0;
        queue.Push(goalIndex, 0, 0, 0);

        while (queue.Count > 0)
        {
            stopReason = budget.CheckEvery(ref workItemCount);
            if (stopReason != PlanningOperationStopReason.None)
            {
                return false;
            }

            // An index can be pushed again each time its cost improves. Each pop reads the current
            // best value from costs rather than the pushed key, so a later duplicate relaxes its
            // neighbours with an unchanged value and finds nothing cheaper.
            var currentIndex = queue.Pop();
            var row = currentIndex / map.Cols;
            var col = currentIndex % map.Cols;
            var currentCost = costs[currentIndex];

            for (var offsetRow = -1; offsetRow <= 1; offsetRow++)
            {
                for (var offsetCol = -1; offsetCol <= 1; offsetCol++)
                {
                    // One expansion counts ten work items: one for the pop and nine for the offset
                    // loop, including the skipped centre cell.
                    stopReason = budget.CheckEvery(ref workItemCount);
                    if (stopReason != PlanningOperationStopReason.None)
                    {
                        return false;
                    }

                    if (offsetRow == 0 && offsetCol == 0)
                    {
                        continue;
                    }

                    var nextRow = row + offsetRow;
                    var nextCol = col + offsetCol;
                    if (nextRow < 0 || nextRow >= map.Rows ||
                        nextCol < 0 || nextCol >= map.Cols ||
                        map.IsOccupied(nextRow, nextCol))
                    {
                        continue;
                    }

                    var isDiagonal = offsetRow != 0 && offsetCol != 0;
                    // A diagonal step is refused when either orthogonal cell it passes between is
                    // occupied, so paths never cut across an obstacle corner.
                    if (isDiagonal &&
                        (map.IsOccupied(row + offsetRow, col) ||
                            map.IsOccupied(row, col + offsetCol)))
                    {
                        continue;
                    }

                    // With 0.2 m cells, a straight step adds 0.2 and a diagonal step adds about
                    // 0.283.
                    var edgeCost = isDiagonal
                        ? Math.Sqrt(2) * map.ResolutionMeters
                        : map.ResolutionMeters;
                    var candidateCost = currentCost + edgeCost;
                    var candidateIndex = nextRow * map.Cols + nextCol;
                    // Only a strict improvement counts, so an equal-cost route does not requeue
                    // the cell.
                    if (candidateCost >= costs[candidateIndex])
                    {
                        continue;
                    }

                    costs[candidateIndex] = candidateCost;
                    queue.Push(candidateIndex, candidateCost, 0, 0);
                }
            }
        }

        stopReason = PlanningOperationStopReason.None;
        return true;
    }
}
