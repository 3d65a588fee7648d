using System;

namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Describes aggregate search work without exposing Open/Closed list internals.
/// </summary>
public sealed class CoarsePathSearchDiagnostics
{
	/// <summary>
	/// Shared value for "no search details": all counts are zero, the closest-node values are null
	/// and both timings are zero. Its performance details resolve to
	/// CoarsePathPerformanceDiagnostics.Empty through the constructor's null fallback.
	/// </summary>
	internal static readonly CoarsePathSearchDiagnostics Empty = new CoarsePathSearchDiagnostics(0L, 0L, 0L, 0L, 0L, 0L, 0L, null, null, TimeSpan.Zero, TimeSpan.Zero);

	/// <summary>
	/// Gets the number of motion primitives attempted against the collision checker.
	/// </summary>
	public long PrimitiveAttemptCount { get; }

	/// <summary>
	/// Gets the number of generated motion primitives accepted by validity checks.
	/// </summary>
	public long ValidPrimitiveCount { get; }

	/// <summary>
	/// Gets the number of generated motion primitives rejected by the read-only collision checker.
	/// </summary>
	public long SweptCollisionRejectedPrimitiveCount { get; }

	/// <summary>
	/// Gets the number of generated motion primitives rejected by validity checks.
	/// </summary>
	public long InvalidPrimitiveRejectedCount { get; }

	/// <summary>
	/// Gets the number of valid primitives rejected because they map to an expanded discrete key.
	/// </summary>
	public long SameKeyRejectedCount { get; }

	/// <summary>
	/// Gets valid primitives rejected because the lower bound to the goal is unavailable.
	/// </summary>
	public long UnreachableHeuristicRejectedCount { get; }

	/// <summary>
	/// Gets the number of remaining valid primitives that did not enter the Open List.
	/// </summary>
	public long OtherValidPrimitiveRejectedCount { get; }

	/// <summary>
	/// Gets the closest expanded node position error in meters.
	/// </summary>
	public double? ClosestExpandedNodeDistanceMeters { get; }

	/// <summary>
	/// Gets the heading error at the closest expanded node in radians.
	/// </summary>
	public double? HeadingErrorAtClosestExpandedNodeRadians { get; }

	/// <summary>
	/// Gets the elapsed reverse Dijkstra heuristic-field construction time.
	/// </summary>
	public TimeSpan HeuristicElapsed { get; }

	/// <summary>
	/// Gets the elapsed Hybrid A* main search time.
	/// </summary>
	public TimeSpan MainSearchElapsed { get; }

	/// <summary>
	/// Gets detailed timing diagnostics.
	/// </summary>
	public CoarsePathPerformanceDiagnostics PerformanceDetails { get; }

	/// <summary>
	/// Counts are stored as given. Nothing checks that the rejection counts add up to the attempt
	/// count or the valid count.
	/// </summary>
	internal CoarsePathSearchDiagnostics(long primitiveAttemptCount, long validPrimitiveCount, long sweptCollisionRejectedPrimitiveCount, long invalidPrimitiveRejectedCount, long sameKeyRejectedCount, long unreachableHeuristicRejectedCount, long otherValidPrimitiveRejectedCount, double? closestExpandedNodeDistanceMeters, double? headingErrorAtClosestExpandedNodeRadians, TimeSpan heuristicElapsed, TimeSpan mainSearchElapsed, CoarsePathPerformanceDiagnostics performanceDetails = null)
	{
		PrimitiveAttemptCount = primitiveAttemptCount;
		ValidPrimitiveCount = validPrimitiveCount;
		SweptCollisionRejectedPrimitiveCount = sweptCollisionRejectedPrimitiveCount;
		InvalidPrimitiveRejectedCount = invalidPrimitiveRejectedCount;
		SameKeyRejectedCount = sameKeyRejectedCount;
		UnreachableHeuristicRejectedCount = unreachableHeuristicRejectedCount;
		OtherValidPrimitiveRejectedCount = otherValidPrimitiveRejectedCount;
		ClosestExpandedNodeDistanceMeters = closestExpandedNodeDistanceMeters;
		HeadingErrorAtClosestExpandedNodeRadians = headingErrorAtClosestExpandedNodeRadians;
		HeuristicElapsed = heuristicElapsed;
		MainSearchElapsed = mainSearchElapsed;
		// A null argument becomes the shared Empty instance, so callers get that instance rather
		// than null.
		PerformanceDetails = performanceDetails ?? CoarsePathPerformanceDiagnostics.Empty;
	}
}
