using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Search;

/// <summary>
/// The Hybrid A* search loop. States are keyed by cell (about half a primitive long) and heading
/// bin, both centred on the start pose, travel direction and curvature level; each expansion tries
/// the adjacent curvature levels in every permitted direction. The heuristic is the larger of the
/// grid distance around obstacles and a free-space cost that accounts for heading and reversing.
/// The root is node 0 with parent -1 and no primitive. A node is accepted as the goal when it is
/// popped and its incoming primitive stopped inside the goal tolerance, so the returned chain can be
/// replayed by <see cref="Output.PathBacktracker"/>.
/// </summary>
internal sealed class HybridAStarSearch
{
    private readonly MotionPrimitiveGenerator _primitiveGenerator;
    private readonly SearchCostCalculator _costCalculator;

    public HybridAStarSearch()
        : this(new MotionPrimitiveGenerator(), new SearchCostCalculator())
    {
    }

    internal HybridAStarSearch(MotionPrimitiveGenerator primitiveGenerator, SearchCostCalculator costCalculator)
    {
        _primitiveGenerator = primitiveGenerator ?? throw new ArgumentNullException(nameof(primitiveGenerator));
        _costCalculator = costCalculator ?? throw new ArgumentNullException(nameof(costCalculator));
    }

    /// <summary>
    /// Expects a request that passed the planner's preflight. Budget stops end the search as
    /// Cancelled or SearchTimeout; the node limit as SearchNodeLimitExceeded; an exhausted open list
    /// as NoFeasiblePath.
    /// </summary>
    public HybridAStarSearchResult Search(PlanningRequest request, PlanningOperationBudget budget)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (budget == null)
        {
            throw new ArgumentNullException(nameof(budget));
        }

        return new Run(this, request, budget).Execute();
    }

    private sealed class Run
    {
        private readonly HybridAStarSearch _owner;
        private readonly PlanningRequest _request;
        private readonly PlanningRequest _expansionRequest;
        private readonly PlanningOperationBudget _budget;
        private readonly HybridAStarConfiguration _configuration;
        private readonly PlanningGridMap _map;
        private readonly SearchPerformanceAccumulator? _performance;
        private readonly SearchDiagnosticAccumulator _diagnostics;
        private readonly List<HybridAStarNode> _nodes = new();
        private readonly BinaryMinHeap<HybridAStarNode> _open = new();
        private readonly Dictionary<HybridAStarNodeKey, double> _bestCost = new();
        private readonly HashSet<HybridAStarNodeKey> _closed = new();
        private readonly int _headingBinCount;
        private readonly int _cellFactor;
        private IReadOnlyList<double> _levels = Array.Empty<double>();
        private double _maximumCurvature;
        private GridDijkstraHeuristic? _heuristic;
        private double[] _freeSpaceCost = Array.Empty<double>();
        private double _freeSpaceCellMeters;
        private int _freeSpaceColumnOrigin;
        private int _freeSpaceRowOrigin;
        private int _freeSpaceColumns;
        private int _freeSpaceRows;
        private int _expanded;
        private int _generated;
        private int _reopened;
        private int _stale;
        private int _peakOpen;

        internal Run(HybridAStarSearch owner, PlanningRequest request, PlanningOperationBudget budget)
        {
            _owner = owner;
            _request = request;
            _expansionRequest = WithExpansionMargin(request);
            _budget = budget;
            _configuration = request.Configuration;
            _map = request.Map;
            _performance = _configuration.EnablePerformanceDiagnostics ? new SearchPerformanceAccumulator() : null;
            _diagnostics = new SearchDiagnosticAccumulator(_performance);
            // Closed-set cells are the whole number of map cells nearest half a primitive: finer
            // cells only add near-duplicate states, since one expansion moves a whole primitive.
            // (Rounded up, a 0.1 m map gave 0.2 m cells, and tight goals found there at 0.05 m went
            // unreached.)
            _cellFactor = Math.Max(1, (int)Math.Round(_configuration.PrimitiveLengthMeters / (2.0 * request.Map.ResolutionMeters), MidpointRounding.AwayFromZero));
            _headingBinCount = Math.Max(1, (int)Math.Ceiling((2.0 * Math.PI / _configuration.HeadingResolutionRadians) - 1e-9));
        }

        internal HybridAStarSearchResult Execute()
        {
            _levels = _owner._primitiveGenerator.GetCurvatureLevels(_request.Vehicle, _configuration);
            if (_levels.Count == 0 || !VehicleKinematics.TryGetMaximumCurvaturePerMeter(_request.Vehicle, out _maximumCurvature))
            {
                return Finish(PlanningStatus.InvalidCurvatureConfiguration, null, "曲率离散层无效。");
            }

            if (!_map.TryWorldToGrid(_request.Goal.X, _request.Goal.Y, out int goalRow, out int goalCol) ||
                !_map.TryWorldToGrid(_request.Start.X, _request.Start.Y, out int startRow, out int startCol))
            {
                return Finish(PlanningStatus.NoFeasiblePath, null, "起点或目标参考点不在地图栅格内。");
            }

            if (_map.IsOccupied(goalRow, goalCol))
            {
                return Finish(PlanningStatus.NoFeasiblePath, null, "目标参考点所在栅格被占用。");
            }

            _diagnostics.BeginHeuristic();
            if (!GridDijkstraHeuristic.TryCreate(_map, goalRow, goalCol, _budget, out _heuristic, out PlanningOperationStopReason stopReason))
            {
                return Finish(ToStatus(stopReason), null, "启发式构建时规划已停止。");
            }

            if (double.IsPositiveInfinity(_heuristic!.GetCost(startRow, startCol)))
            {
                _diagnostics.UnreachableHeuristicRejectedCount++;
                return Finish(PlanningStatus.NoFeasiblePath, null, "目标在栅格上不可从起点到达。");
            }

            if (!TryBuildFreeSpaceHeuristic(out stopReason))
            {
                return Finish(ToStatus(stopReason), null, "启发式构建时规划已停止。");
            }

            _diagnostics.BeginMainSearch();
            double startHeuristic = Heuristic(_request.Start, startRow, startCol);

            // The root takes the requested start direction, or the first direction for which the
            // start already satisfies the goal, or Forward.
            TravelDirection rootDirection = _request.StartDirection ?? TravelDirection.Forward;
            bool startAtGoal = false;
            foreach (TravelDirection direction in InitialDirections())
            {
                if (GoalToleranceChecker.IsSatisfied(_request.Start, _request.Goal, _configuration, direction, _request.GoalDirection))
                {
                    rootDirection = direction;
                    startAtGoal = true;
                    break;
                }
            }

            int rootLevel = NearestLevel(_request.StartVehicleCurvature);
            HybridAStarNode root = new(
                0,
                Key(_request.Start, rootDirection, rootLevel),
                _request.Start,
                -1,
                null,
                _request.StartVehicleCurvature,
                0.0,
                startHeuristic,
                startAtGoal);
            _nodes.Add(root);
            if (startAtGoal)
            {
                return Finish(PlanningStatus.Success, 0, string.Empty);
            }

            _bestCost[root.Key] = 0.0;
            _open.Push(root, _configuration.HeuristicWeight * startHeuristic, startHeuristic, 0.0);
            _peakOpen = 1;
            int workItems = 0;
            while (_open.Count > 0)
            {
                stopReason = _budget.CheckEvery(ref workItems);
                if (stopReason != PlanningOperationStopReason.None)
                {
                    return Finish(ToStatus(stopReason), null, stopReason == PlanningOperationStopReason.Cancelled ? "搜索被取消。" : "搜索超时。");
                }

                HybridAStarNode node = _open.Pop();
                if (_closed.Contains(node.Key) || node.GCostMeters > _bestCost[node.Key])
                {
                    _stale++;
                    continue;
                }

                if (node.IsGoalCandidate)
                {
                    return Finish(PlanningStatus.Success, node.NodeIndex, string.Empty);
                }

                if (_expanded >= _configuration.MaximumExpandedNodes)
                {
                    return Finish(PlanningStatus.SearchNodeLimitExceeded, null, "扩展节点数达到上限。");
                }

                _closed.Add(node.Key);
                _expanded++;
                _diagnostics.ObserveExpandedNode(node.Pose, _request.Goal);
                Expand(node);
                _peakOpen = Math.Max(_peakOpen, _open.Count);
            }

            return Finish(PlanningStatus.NoFeasiblePath, null, "Open List 已耗尽，未找到可行路径。");
        }

        private void Expand(HybridAStarNode node)
        {
            bool isRoot = node.ParentNodeIndex < 0;
            foreach (TravelDirection direction in isRoot ? InitialDirections() : FollowingDirections(node.Direction))
            {
                bool isGearSwitch = !isRoot && direction != node.Direction;
                for (int level = node.CurvatureLevelIndex - 1; level <= node.CurvatureLevelIndex + 1; level++)
                {
                    if (level < 0 || level >= _levels.Count ||
                        !MotionPrimitiveGenerator.AreCurvatureLevelsAdjacent(node.CurvatureLevelIndex, level))
                    {
                        continue;
                    }

                    _diagnostics.PrimitiveAttemptCount++;
                    MotionPrimitive? primitive = _owner._primitiveGenerator.Generate(
                        node.Pose, _levels[level], direction, _expansionRequest, out MotionPrimitiveRejectionReason rejection, _performance);
                    if (primitive == null)
                    {
                        if (rejection == MotionPrimitiveRejectionReason.SweptCollision)
                        {
                            _diagnostics.SweptCollisionRejectedPrimitiveCount++;
                        }
                        else
                        {
                            _diagnostics.InvalidPrimitiveRejectedCount++;
                        }

                        continue;
                    }

                    _diagnostics.ValidPrimitiveCount++;
                    Pose2D end = primitive.End;
                    // A zero-length goal primitive cannot be replayed as a move; the goal is reached
                    // through a primitive of positive length instead.
                    if (!(primitive.ActualLengthMeters > 0.0) || !_map.TryWorldToGrid(end.X, end.Y, out int row, out int col))
                    {
                        _diagnostics.OtherValidPrimitiveRejectedCount++;
                        continue;
                    }

                    double heuristic = primitive.IsGoalTruncation ? 0.0 : Heuristic(end, row, col);
                    if (double.IsPositiveInfinity(heuristic))
                    {
                        _diagnostics.UnreachableHeuristicRejectedCount++;
                        continue;
                    }

                    HybridAStarNodeKey key = Key(end, direction, level);
                    double stepCost = _owner._costCalculator.Calculate(
                        primitive.ActualLengthMeters,
                        direction,
                        isGearSwitch,
                        primitive.CurvaturePerMeter,
                        _maximumCurvature,
                        level - node.CurvatureLevelIndex,
                        Math.Max(0.0, primitive.MinimumBodyClearanceMeters),
                        _configuration);
                    double cost = node.GCostMeters + stepCost;
                    if (_closed.Contains(key) || (_bestCost.TryGetValue(key, out double known) && known <= cost))
                    {
                        _diagnostics.SameKeyRejectedCount++;
                        continue;
                    }

                    if (_bestCost.ContainsKey(key))
                    {
                        _reopened++;
                    }

                    _bestCost[key] = cost;
                    HybridAStarNode child = new(_nodes.Count, key, end, node.NodeIndex, primitive, primitive.CurvaturePerMeter, cost, heuristic, primitive.IsGoalTruncation);
                    _nodes.Add(child);
                    _generated++;
                    _open.Push(child, cost + _configuration.HeuristicWeight * heuristic, heuristic, cost);
                }
            }
        }

        /// <summary>
        /// Expansions check the body with a safety margin a tenth of a map cell (at most 5 mm)
        /// wider, so the path keeps a real gap to obstacles instead of touching them at the precision
        /// of the collision check; smoothing re-checks the dense path and would reject such contact.
        /// The replayed primitives are the same arcs and pass the unwidened check.
        /// </summary>
        private static PlanningRequest WithExpansionMargin(PlanningRequest request)
        {
            VehicleParameters vehicle = request.Vehicle;
            return new PlanningRequest
            {
                Map = request.Map,
                Start = request.Start,
                Goal = request.Goal,
                Configuration = request.Configuration,
                StartVehicleCurvature = request.StartVehicleCurvature,
                StartDirection = request.StartDirection,
                GoalDirection = request.GoalDirection,
                Vehicle = new VehicleParameters
                {
                    LengthMeters = vehicle.LengthMeters,
                    WidthMeters = vehicle.WidthMeters,
                    SafetyMarginMeters = vehicle.SafetyMarginMeters + Math.Min(0.005, request.Map.ResolutionMeters / 10.0),
                    FootprintOffsetXMeters = vehicle.FootprintOffsetXMeters,
                    FootprintOffsetYMeters = vehicle.FootprintOffsetYMeters,
                    MaximumCurvaturePerMeter = vehicle.MaximumCurvaturePerMeter,
                    MinimumTurningRadiusMeters = vehicle.MinimumTurningRadiusMeters,
                },
            };
        }

        private IEnumerable<TravelDirection> InitialDirections()
        {
            if (_request.StartDirection.HasValue)
            {
                yield return _request.StartDirection.Value;
                yield break;
            }

            yield return TravelDirection.Forward;
            if (_configuration.AllowReverse)
            {
                yield return TravelDirection.Reverse;
            }
        }

        private IEnumerable<TravelDirection> FollowingDirections(TravelDirection current)
        {
            yield return current;
            if (_configuration.AllowDirectionChanges && _configuration.AllowReverse)
            {
                yield return current == TravelDirection.Forward ? TravelDirection.Reverse : TravelDirection.Forward;
            }
        }

        /// <summary>
        /// The larger of the grid distance around obstacles and the free-space cost of turning into
        /// the goal heading, so states that face away from the goal are not expanded first.
        /// </summary>
        private double Heuristic(Pose2D pose, int row, int col)
        {
            double grid = _heuristic!.GetCost(row, col);
            int index = FreeSpaceIndex(pose);
            double free = index < 0 || double.IsPositiveInfinity(_freeSpaceCost[index]) ? 0.0 : _freeSpaceCost[index];
            return Math.Max(grid, free);
        }

        /// <summary>
        /// Backward Dijkstra from the goal over the same arcs the search uses, ignoring obstacles, on
        /// cells one primitive long and the search's heading bins. Forward arcs cost their length and
        /// reverse arcs their length times the reverse multiplier. Of the arcs that reach a state at
        /// the same cost, the one ending nearest the state's centre is kept and expanded, not the first
        /// to arrive, so a map and its mirror image get the same table.
        /// </summary>
        private bool TryBuildFreeSpaceHeuristic(out PlanningOperationStopReason stopReason)
        {
            double length = _configuration.PrimitiveLengthMeters;
            _freeSpaceCellMeters = Math.Max(length, _map.ResolutionMeters);
            _freeSpaceColumnOrigin = Cell(_map.Bounds.XMin / 1000.0, _request.Start.X, _freeSpaceCellMeters);
            _freeSpaceRowOrigin = Cell(_map.Bounds.YMin / 1000.0, _request.Start.Y, _freeSpaceCellMeters);
            _freeSpaceColumns = Cell(_map.Bounds.XMax / 1000.0, _request.Start.X, _freeSpaceCellMeters) - _freeSpaceColumnOrigin + 1;
            _freeSpaceRows = Cell(_map.Bounds.YMax / 1000.0, _request.Start.Y, _freeSpaceCellMeters) - _freeSpaceRowOrigin + 1;
            long count = (long)_freeSpaceColumns * _freeSpaceRows * _headingBinCount;
            stopReason = PlanningOperationStopReason.None;
            if (count > 4_000_000)
            {
                // Too fine for a table; the grid distance alone guides the search.
                return true;
            }

            _freeSpaceCost = new double[count];
            Array.Fill(_freeSpaceCost, double.PositiveInfinity);
            var kept = new Pose2D[count];
            var open = new PriorityQueue<Pose2D, double>();
            int goalIndex = FreeSpaceIndex(_request.Goal);
            if (goalIndex < 0)
            {
                return true;
            }

            _freeSpaceCost[goalIndex] = 0.0;
            kept[goalIndex] = _request.Goal;
            open.Enqueue(_request.Goal, 0.0);
            int workItems = 0;
            while (open.TryDequeue(out Pose2D pose, out double cost))
            {
                stopReason = _budget.CheckEvery(ref workItems);
                if (stopReason != PlanningOperationStopReason.None)
                {
                    return false;
                }

                if (!ReferenceEquals(pose, kept[FreeSpaceIndex(pose)]))
                {
                    continue;
                }

                for (int direction = 0; direction < 2; direction++)
                {
                    if (direction == 1 && !_configuration.AllowReverse)
                    {
                        continue;
                    }

                    // A forward arc ends here when it starts one arc length back along itself.
                    double signedLength = direction == 0 ? -length : length;
                    double stepCost = direction == 0 ? length : length * _configuration.ReverseCostMultiplier;
                    foreach (double curvature in _levels)
                    {
                        Pose2D previous = Integrate(pose, curvature, signedLength);
                        int index = FreeSpaceIndex(previous);
                        if (index >= 0 && (cost + stepCost < _freeSpaceCost[index] ||
                            (cost + stepCost == _freeSpaceCost[index] && CentreOffset(previous) < CentreOffset(kept[index]))))
                        {
                            _freeSpaceCost[index] = cost + stepCost;
                            kept[index] = previous;
                            open.Enqueue(previous, cost + stepCost);
                        }
                    }
                }
            }

            return true;
        }

        private int FreeSpaceIndex(Pose2D pose)
        {
            if (_freeSpaceCost.Length == 0)
            {
                return -1;
            }

            int column = Cell(pose.X, _request.Start.X, _freeSpaceCellMeters) - _freeSpaceColumnOrigin;
            int row = Cell(pose.Y, _request.Start.Y, _freeSpaceCellMeters) - _freeSpaceRowOrigin;
            if (column < 0 || column >= _freeSpaceColumns || row < 0 || row >= _freeSpaceRows)
            {
                return -1;
            }

            return (((column * _freeSpaceRows) + row) * _headingBinCount) + HeadingBin(pose.Heading);
        }

        /// <summary>Squared distance from the centre of the pose's free-space cell and heading bin, in cells and bins.</summary>
        private double CentreOffset(Pose2D pose)
        {
            double x = (pose.X - _request.Start.X) / _freeSpaceCellMeters, y = (pose.Y - _request.Start.Y) / _freeSpaceCellMeters;
            double h = AngleMath.NormalizeRadians(pose.Heading - _request.Start.Heading) / _configuration.HeadingResolutionRadians;
            return Math.Pow(x - Math.Round(x, MidpointRounding.AwayFromZero), 2) + Math.Pow(y - Math.Round(y, MidpointRounding.AwayFromZero), 2) +
                Math.Pow(h - Math.Round(h, MidpointRounding.AwayFromZero), 2);
        }

        private static Pose2D Integrate(Pose2D pose, double curvature, double signedLength)
        {
            double heading = pose.Heading + (curvature * signedLength);
            if (Math.Abs(curvature) < 1e-12)
            {
                return new Pose2D(pose.X + (signedLength * Math.Cos(pose.Heading)), pose.Y + (signedLength * Math.Sin(pose.Heading)), AngleMath.NormalizeRadians(heading));
            }

            return new Pose2D(
                pose.X + ((Math.Sin(heading) - Math.Sin(pose.Heading)) / curvature),
                pose.Y - ((Math.Cos(heading) - Math.Cos(pose.Heading)) / curvature),
                AngleMath.NormalizeRadians(heading));
        }

        /// <summary>
        /// Cells and heading bins (and the free-space table's cells) are centred on the start pose.
        /// Counted from the map edge and from -π, their edges ran through a grid-aligned start and
        /// heading 0, so the states leaving the start to one side shared keys with the straight-on
        /// states and were pruned, their mirror images were not: 钻车测试 at -0.15 m / -10°
        /// exhausted the open list where +0.15 m / +10° planned.
        /// </summary>
        private HybridAStarNodeKey Key(Pose2D pose, TravelDirection direction, int level)
        {
            double cell = _cellFactor * _map.ResolutionMeters;
            return new HybridAStarNodeKey(
                Cell(pose.Y, _request.Start.Y, cell), Cell(pose.X, _request.Start.X, cell), HeadingBin(pose.Heading), direction, level);
        }

        // Halves round away from the start on either side, so mirror images get mirrored cells.
        private static int Cell(double value, double origin, double size) => (int)Math.Round((value - origin) / size, MidpointRounding.AwayFromZero);

        private int HeadingBin(double heading)
        {
            double relative = AngleMath.NormalizeRadians(heading - _request.Start.Heading);
            int bin = (int)Math.Round(relative / _configuration.HeadingResolutionRadians, MidpointRounding.AwayFromZero);
            return ((bin % _headingBinCount) + _headingBinCount) % _headingBinCount;
        }

        private int NearestLevel(double curvature)
        {
            int best = 0;
            for (int index = 1; index < _levels.Count; index++)
            {
                if (Math.Abs(_levels[index] - curvature) < Math.Abs(_levels[best] - curvature))
                {
                    best = index;
                }
            }

            return best;
        }

        private HybridAStarSearchResult Finish(PlanningStatus status, int? successNodeIndex, string reason)
        {
            return new HybridAStarSearchResult(
                status,
                _nodes,
                _expanded,
                _generated,
                _reopened,
                _stale,
                _peakOpen,
                successNodeIndex,
                reason,
                _diagnostics.Snapshot());
        }

        private static PlanningStatus ToStatus(PlanningOperationStopReason stopReason)
        {
            return stopReason == PlanningOperationStopReason.Cancelled ? PlanningStatus.Cancelled : PlanningStatus.SearchTimeout;
        }
    }
}
