/*
 * Runs one planning request through a fixed pipeline and always turns the outcome into a
 * PlanningResult rather than an exception. The public Plan builds a PlanningOperationBudget and
 * hands it to the internal Plan, which checks the budget, validates the request, checks the start
 * and goal footprints against the map and obstacles, and checks the budget again. It then runs the
 * search, backtracks the result, assembles the path points and segments, and validates them. Each
 * step can end the run early with its own status. Every exit goes through Failure or
 * PlanningResult.Success, and both build diagnostics through CreateDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using ParkingRobot.Planning.CoarsePath.Output;
using ParkingRobot.Planning.CoarsePath.Search;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Coordinates Hybrid A* planning from a caller-owned snapshot,
/// or a test-only read-only coordinate projection of a writable snapshot,
/// to a validated full-resolution path without provider or navigation dependencies.
/// </summary>
/// <remarks>
/// The planner does not subscribe to map events, start background tasks, or create cancellation
/// sources. The caller owns the lifetime and read-only visibility of each map snapshot.
/// </remarks>
public sealed class HybridAStarPlanner
{
	/// <summary>
	/// Each of these five components is required by the internal constructor and is used only
	/// inside Plan.
	/// </summary>
	private readonly HybridAStarSearch _search;

	private readonly PathBacktracker _backtracker;

	private readonly CoarsePathAssembler _assembler;

	private readonly CoarsePathValidator _validator;

	private readonly FootprintCollisionChecker _collisionChecker;

	/// <summary>
	/// Initializes a planner with the default search and output components.
	/// </summary>
	public HybridAStarPlanner()
		: this(new HybridAStarSearch(), new PathBacktracker(), new CoarsePathAssembler(), new CoarsePathValidator(), new FootprintCollisionChecker())
	{
	}

	/// <summary>
	/// The null checks make a bad injection fail here, so Plan never hits a null component and
	/// hides it as InternalError.
	/// </summary>
	internal HybridAStarPlanner(HybridAStarSearch search, PathBacktracker backtracker, CoarsePathAssembler assembler, CoarsePathValidator validator, FootprintCollisionChecker collisionChecker)
	{
		_search = search ?? throw new ArgumentNullException("search");
		_backtracker = backtracker ?? throw new ArgumentNullException("backtracker");
		_assembler = assembler ?? throw new ArgumentNullException("assembler");
		_validator = validator ?? throw new ArgumentNullException("validator");
		_collisionChecker = collisionChecker ?? throw new ArgumentNullException("collisionChecker");
	}

	/// <summary>
	/// Plans a full-resolution path from a stationary start pose to a stationary goal pose.
	/// Null planning inputs are reported as <see cref="PlanningStatus.InvalidRequest" />
	/// without exposing background exceptions.
	/// </summary>
	/// <param name="request">The read-only map, vehicle, and search configuration. Null is reported as an invalid request.</param>
	/// <param name="cancellationToken">The external cancellation signal checked together with the internal search budget.</param>
	/// <returns>The successful path or a stable non-success result.</returns>
	public PlanningResult Plan(PlanningRequest request, CancellationToken cancellationToken = default(CancellationToken))
	{
		// A timed budget is built only when the request, its configuration and a non-negative
		// timeout are all present. Otherwise the budget is unlimited, and ValidatePreflight then
		// reports the exact problem. For example, a negative timeout makes IsValidConfiguration
		// fail and gives InvalidCurvatureConfiguration.
		PlanningOperationBudget planningOperationBudget = ((request != null && request.Configuration != null && !(request.Configuration.SearchTimeout < TimeSpan.Zero)) ? new PlanningOperationBudget(cancellationToken, request.Configuration.SearchTimeout) : PlanningOperationBudget.Unlimited(cancellationToken));
		return Plan(request, planningOperationBudget);
	}

	internal PlanningResult Plan(PlanningRequest request, PlanningOperationBudget budget)
	{
		Stopwatch stopwatch = null;
		HybridAStarSearchResult hybridAStarSearchResult = null;
		try
		{
			if (budget == null)
			{
				// This throw is caught below. The catch then swaps in an unlimited budget so that
				// Failure can still read an Elapsed value.
				throw new ArgumentNullException("budget");
			}
			// The stop reason is checked before any validation work. Cancelled maps to Cancelled
			// and TimedOut maps to SearchTimeout.
			PlanningOperationStopReason stopReason = budget.GetStopReason();
			if (stopReason != PlanningOperationStopReason.None)
			{
				return Failure(ToPlanningStatus(stopReason), budget, "规划在开始前已停止。", null);
			}
			string failureReason;
			// The order of the checks sets which status wins when several inputs are bad. Missing
			// or non-finite inputs come first, then map structure, map readiness, vehicle values,
			// and last the configuration and start-curvature rules.
			PlanningStatus planningStatus = ValidatePreflight(request, out failureReason);
			if (planningStatus != PlanningStatus.Success)
			{
				return Failure(planningStatus, budget, failureReason, null);
			}
			// The start is checked before the goal, so a request where both poses are bad reports
			// the start status. The penetration depth from the collision checks is never used.
			if (!IsFootprintInsideMap(request.Start, request.Map, request.Vehicle))
			{
				return Failure(PlanningStatus.StartOutsideMap, budget, "起始扩大车体不完全位于地图边界内。", null);
			}
			double penetrationDepth;
			if (!_collisionChecker.IsPoseCollisionFree(request.Start, request.Map, request.Vehicle, 0.0, out penetrationDepth))
			{
				return Failure(PlanningStatus.StartInCollision, budget, "起始扩大车体与障碍物相交或擦边。", null);
			}
			if (!IsFootprintInsideMap(request.Goal, request.Map, request.Vehicle))
			{
				return Failure(PlanningStatus.GoalOutsideMap, budget, "目标扩大车体不完全位于地图边界内。", null);
			}
			if (!_collisionChecker.IsPoseCollisionFree(request.Goal, request.Map, request.Vehicle, 0.0, out penetrationDepth))
			{
				return Failure(PlanningStatus.GoalInCollision, budget, "目标扩大车体与障碍物相交或擦边。", null);
			}
			// Preflight and the footprint checks use up time from the same budget, so the stop
			// reason is read again before the search starts.
			stopReason = budget.GetStopReason();
			if (stopReason != PlanningOperationStopReason.None)
			{
				return Failure(ToPlanningStatus(stopReason), budget, "规划在搜索前已停止。", null);
			}
			stopwatch = Stopwatch.StartNew();
			hybridAStarSearchResult = _search.Search(request, budget);
			if (hybridAStarSearchResult == null)
			{
				// A null search result is treated as an internal fault, not as a search failure.
				return Failure(PlanningStatus.InternalError, budget, "搜索器未返回结果。", null, stopwatch);
			}
			if (hybridAStarSearchResult.Status != PlanningStatus.Success)
			{
				// A non-success search status is passed through unchanged. Its reason is extended
				// with the search counters from BuildSearchFailureReason.
				return Failure(hybridAStarSearchResult.Status, budget, BuildSearchFailureReason(hybridAStarSearchResult, request.Configuration), hybridAStarSearchResult, stopwatch);
			}
			BacktrackedPath backtrackedPath;
			string backtrackFailureReason;
			if (!_backtracker.TryBacktrack(hybridAStarSearchResult, request, out backtrackedPath, out backtrackFailureReason))
			{
				return Failure(PlanningStatus.BacktrackingFailed, budget, backtrackFailureReason, hybridAStarSearchResult, stopwatch);
			}
			IReadOnlyList<CoarsePathPoint> path;
			IReadOnlyList<PathSegment> segments;
			string assembleFailureReason;
			if (!_assembler.TryAssemble(backtrackedPath, request, out path, out segments, out assembleFailureReason))
			{
				// A failure to assemble is reported with the same FinalValidationFailed status as
				// a failure in TryValidate.
				return Failure(PlanningStatus.FinalValidationFailed, budget, assembleFailureReason, hybridAStarSearchResult, stopwatch);
			}
			double minimumClearanceMeters;
			string validationFailureReason;
			if (!_validator.TryValidate(path, segments, request, out minimumClearanceMeters, out validationFailureReason))
			{
				return Failure(PlanningStatus.FinalValidationFailed, budget, validationFailureReason, hybridAStarSearchResult, stopwatch);
			}
			// The path length is the ArcLength of the last assembled point, so it is the
			// cumulative length of the whole path.
			double pathLengthMeters = path[path.Count - 1].ArcLength;
			return PlanningResult.Success(path, segments, CreateDiagnostics(hybridAStarSearchResult, budget.Elapsed, pathLengthMeters, minimumClearanceMeters, string.Empty, stopwatch.Elapsed));
		}
		catch (Exception ex)
		{
			// The reason joins the exception type name and its message when there is one. The
			// search result and stopwatch are passed as far as the run got, so the counters still
			// reflect any search that finished.
			string reason = "规划内部错误：" + ex.GetType().Name + (string.IsNullOrEmpty(ex.Message) ? "。" : ("。" + ex.Message));
			return Failure(PlanningStatus.InternalError, budget ?? PlanningOperationBudget.Unlimited(CancellationToken.None), reason, hybridAStarSearchResult, stopwatch);
		}
	}

	/// <summary>
	/// failureReason is set to empty first, so the Success path returns an empty string.
	/// </summary>
	private static PlanningStatus ValidatePreflight(PlanningRequest request, out string failureReason)
	{
		failureReason = string.Empty;
		if (request == null || request.Map == null || request.Vehicle == null || request.Configuration == null || !IsFinitePose(request.Start) || !IsFinitePose(request.Goal) || !NumericGuard.IsFinite(request.StartVehicleCurvature) || !IsGoalDirection(request.GoalDirection) || (request.StartDirection.HasValue && !IsTravelDirection(request.StartDirection.Value)))
		{
			failureReason = "规划请求缺少必要对象或包含非法数值。";
			return PlanningStatus.InvalidRequest;
		}
		PlanningGridMap map = request.Map;
		if (map.Bounds == null || map.Rows <= 0 || map.Cols <= 0 || !NumericGuard.IsPositiveFinite(map.ResolutionMeters))
		{
			failureReason = "规划地图结构无效。";
			return PlanningStatus.InvalidMap;
		}
		if (!map.PlanningReady)
		{
			// A blocked map forwards its own PlanningBlockReason when one is set, and a generic
			// message otherwise.
			failureReason = (string.IsNullOrEmpty(map.PlanningBlockReason) ? "规划地图尚未就绪。" : map.PlanningBlockReason);
			return PlanningStatus.MapNotReady;
		}
		VehicleParameters vehicle = request.Vehicle;
		double maximumCurvaturePerMeter;
		if (!NumericGuard.IsPositiveFinite(vehicle.LengthMeters) || !NumericGuard.IsPositiveFinite(vehicle.WidthMeters) || !NumericGuard.IsFinite(vehicle.SafetyMarginMeters) || vehicle.SafetyMarginMeters < 0.0 || !NumericGuard.IsFinite(vehicle.FootprintOffsetXMeters) || !NumericGuard.IsFinite(vehicle.FootprintOffsetYMeters) || !VehicleKinematics.TryGetMaximumCurvaturePerMeter(vehicle, out maximumCurvaturePerMeter))
		{
			failureReason = "车辆尺寸、安全余量或曲率限制无效。";
			return PlanningStatus.InvalidVehicleParameters;
		}
		HybridAStarConfiguration configuration = request.Configuration;
		bool configurationValid = IsValidConfiguration(configuration);
		// A null StartDirection becomes the enum's default value. The reverse-permission check
		// below rejects it only if that value equals Reverse.
		TravelDirection startDirection = request.StartDirection.GetValueOrDefault();
		// The start curvature must lie within the vehicle limit. For example, with a maximum
		// curvature of 0.5 per meter, a start curvature of -0.6 is rejected because its magnitude
		// is 0.6.
		if (!configurationValid || Math.Abs(request.StartVehicleCurvature) > maximumCurvaturePerMeter || (startDirection == TravelDirection.Reverse && !configuration.AllowReverse))
		{
			failureReason = "Hybrid A* 曲率、离散、代价或资源配置无效。";
			return PlanningStatus.InvalidCurvatureConfiguration;
		}
		return PlanningStatus.Success;
	}

	private static bool IsValidConfiguration(HybridAStarConfiguration configuration)
	{
		// Step lengths, the heading resolution (at most 2π), the reverse multiplier and the
		// clearance distance must be positive. Tolerances, the node limit, the timeout, the
		// heuristic weight and the penalties may be zero. The curvature level count must be odd
		// and at least 3, so the default of 5 passes while 4 fails.
		return NumericGuard.IsPositiveFinite(configuration.PrimitiveLengthMeters) && NumericGuard.IsPositiveFinite(configuration.IntegrationStepMeters) && NumericGuard.IsPositiveFinite(configuration.MaximumCollisionCheckStepMeters) && NumericGuard.IsPositiveFinite(configuration.HeadingResolutionRadians) && configuration.HeadingResolutionRadians <= 2.0 * Math.PI && configuration.CurvatureLevelCount >= 3 && configuration.CurvatureLevelCount % 2 == 1 && NumericGuard.IsFinite(configuration.GoalPositionToleranceMeters) && configuration.GoalPositionToleranceMeters >= 0.0 && NumericGuard.IsFinite(configuration.GoalHeadingToleranceRadians) && configuration.GoalHeadingToleranceRadians >= 0.0 && configuration.MaximumExpandedNodes >= 0 && !(configuration.SearchTimeout < TimeSpan.Zero) && NumericGuard.IsFinite(configuration.HeuristicWeight) && configuration.HeuristicWeight >= 0.0 && NumericGuard.IsPositiveFinite(configuration.ReverseCostMultiplier) && NumericGuard.IsFinite(configuration.GearSwitchPenaltyMeters) && configuration.GearSwitchPenaltyMeters >= 0.0 && NumericGuard.IsFinite(configuration.CurvatureMagnitudeWeight) && configuration.CurvatureMagnitudeWeight >= 0.0 && NumericGuard.IsFinite(configuration.CurvatureChangePenaltyMetersPerLevel) && configuration.CurvatureChangePenaltyMetersPerLevel >= 0.0 && NumericGuard.IsFinite(configuration.ClearanceCostWeight) && configuration.ClearanceCostWeight >= 0.0 && NumericGuard.IsPositiveFinite(configuration.ClearanceCostDistanceMeters);
	}

	/// <summary>
	/// Two conditions must hold: the pose reference point must map to a grid cell, and the whole
	/// footprint must lie inside the map. A footprint that fits while its reference point falls
	/// outside the grid is still rejected.
	/// </summary>
	private static bool IsFootprintInsideMap(Pose2D pose, PlanningGridMap map, VehicleParameters vehicle)
	{
		int gridColumn;
		int gridRow;
		return map.TryWorldToGrid(pose.X, pose.Y, out gridColumn, out gridRow) && FootprintCollisionChecker.IsFootprintInsideMap(pose, map, vehicle);
	}

	private static string BuildSearchFailureReason(HybridAStarSearchResult searchResult, HybridAStarConfiguration configuration)
	{
		// Uses the search's own termination reason, or a generic message naming the status when
		// that reason is empty.
		string baseReason = (string.IsNullOrEmpty(searchResult.TerminationReason) ? ("Hybrid A* 搜索以 " + searchResult.Status.ToString() + " 状态终止。") : searchResult.TerminationReason);
		string limitDetail = string.Empty;
		if (searchResult.Status == PlanningStatus.SearchTimeout)
		{
			// For timeouts, the configured budget is written in seconds with three decimals, for
			// example 5.000 for the default. Node-limit failures show the node cap instead.
			limitDetail = "总预算=" + configuration.SearchTimeout.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture) + "s；";
		}
		else if (searchResult.Status == PlanningStatus.SearchNodeLimitExceeded)
		{
			limitDetail = "节点上限=" + configuration.MaximumExpandedNodes.ToString(CultureInfo.InvariantCulture) + "；";
		}
		// The counters use the invariant culture so the reason text does not change with the
		// thread's locale.
		return baseReason + limitDetail + "扩展=" + searchResult.ExpandedNodeCount.ToString(CultureInfo.InvariantCulture) + "，生成=" + searchResult.GeneratedNodeCount.ToString(CultureInfo.InvariantCulture) + "，重开=" + searchResult.ReopenedNodeCount.ToString(CultureInfo.InvariantCulture) + "，陈旧条目=" + searchResult.StaleOpenListEntryCount.ToString(CultureInfo.InvariantCulture) + "，Open List峰值=" + searchResult.PeakOpenListCount.ToString(CultureInfo.InvariantCulture) + "。";
	}

	private static PlanningResult Failure(PlanningStatus status, PlanningOperationBudget budget, string reason, HybridAStarSearchResult searchResult, Stopwatch pathSearchStopwatch = null)
	{
		// Path length and clearance are always 0.0 here, which marks a result with no path. A
		// missing stopwatch gives a zero search time.
		TimeSpan pathSearchElapsed = ((pathSearchStopwatch == null) ? TimeSpan.Zero : pathSearchStopwatch.Elapsed);
		return PlanningResult.Failure(status, CreateDiagnostics(searchResult, budget.Elapsed, 0.0, 0.0, reason, pathSearchElapsed));
	}

	private static PlanningDiagnostics CreateDiagnostics(HybridAStarSearchResult searchResult, TimeSpan elapsed, double pathLengthMeters, double minimumClearanceMeters, string reason, TimeSpan pathSearchElapsed)
	{
		// Without a search result, all counters are zero. Passing null SearchDetails makes
		// PlanningDiagnostics fall back to CoarsePathSearchDiagnostics.Empty.
		return new PlanningDiagnostics((searchResult == null) ? 0 : searchResult.ExpandedNodeCount, (searchResult == null) ? 0 : searchResult.GeneratedNodeCount, (searchResult == null) ? 0 : searchResult.ReopenedNodeCount, (searchResult == null) ? 0 : searchResult.StaleOpenListEntryCount, (searchResult == null) ? 0 : searchResult.PeakOpenListCount, pathLengthMeters, minimumClearanceMeters, elapsed, reason, pathSearchElapsed, searchResult?.SearchDetails);
	}

	private static bool IsFinitePose(Pose2D pose)
	{
		// A null pose, or any coordinate or heading that fails NumericGuard.IsFinite, makes the
		// pose invalid.
		if (pose != null && NumericGuard.IsFinite(pose.X) && NumericGuard.IsFinite(pose.Y))
		{
			return NumericGuard.IsFinite(pose.Heading);
		}
		return false;
	}

	private static bool IsTravelDirection(TravelDirection direction)
	{
		// Enum values are compared one by one because any integer can be cast to an enum.
		// Undefined values therefore reach InvalidRequest.
		if (direction != TravelDirection.Forward)
		{
			return direction == TravelDirection.Reverse;
		}
		return true;
	}

	private static bool IsGoalDirection(GoalDirectionConstraint direction)
	{
		// Only Any, Forward and Reverse are accepted as goal constraints. Any other cast value is
		// rejected.
		if (direction != GoalDirectionConstraint.Any && direction != GoalDirectionConstraint.Forward)
		{
			return direction == GoalDirectionConstraint.Reverse;
		}
		return true;
	}

	private static PlanningStatus ToPlanningStatus(PlanningOperationStopReason stopReason)
	{
		switch (stopReason)
		{
		case PlanningOperationStopReason.Cancelled:
			return PlanningStatus.Cancelled;
		case PlanningOperationStopReason.TimedOut:
			return PlanningStatus.SearchTimeout;
		default:
			// Any other stop reason, including None, throws here. The catch in Plan turns that
			// into InternalError.
			throw new ArgumentOutOfRangeException("stopReason");
		}
	}
}
