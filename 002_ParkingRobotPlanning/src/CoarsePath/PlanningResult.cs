using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Describes the return outcome of planning.
/// </summary>
public sealed class PlanningResult
{
	/// <summary>
	/// Shared read-only empty lists give failed results a non-null Path and Segments without
	/// allocating per failure.
	/// </summary>
	private static readonly IReadOnlyList<CoarsePathPoint> EmptyPath = new ReadOnlyCollection<CoarsePathPoint>(new List<CoarsePathPoint>());

	private static readonly IReadOnlyList<PathSegment> EmptySegments = new ReadOnlyCollection<PathSegment>(new List<PathSegment>());

	/// <summary>
	/// Gets the planning status.
	/// </summary>
	public PlanningStatus Status { get; }

	/// <summary>
	/// Gets the planning diagnostics.
	/// </summary>
	public PlanningDiagnostics Diagnostics { get; }

	/// <summary>
	/// Gets the full-resolution point set.
	/// This is empty for failed results.
	/// </summary>
	public IReadOnlyList<CoarsePathPoint> Path { get; }

	/// <summary>
	/// Gets same-direction segment metadata.
	/// This is empty for failed results.
	/// </summary>
	public IReadOnlyList<PathSegment> Segments { get; }

	private PlanningResult(PlanningStatus status, PlanningDiagnostics diagnostics, IReadOnlyList<CoarsePathPoint> path, IReadOnlyList<PathSegment> segments)
	{
		Status = status;
		PlanningDiagnostics planningDiagnostics = diagnostics;
		// Null diagnostics are replaced with zeroed counts and a fixed reason, so Diagnostics is
		// never null.
		if (diagnostics == null)
		{
			planningDiagnostics = new PlanningDiagnostics(0, 0, 0, 0, 0, 0.0, 0.0, default(TimeSpan), "未提供诊断信息。");
		}
		Diagnostics = planningDiagnostics;
		Path = path;
		Segments = segments;
	}

	/// <summary>
	/// Creates a successful immutable planning result.
	/// </summary>
	/// <param name="path">The validated full-resolution path.</param>
	/// <param name="segments">The travel-direction segment metadata.</param>
	/// <param name="diagnostics">The planning diagnostics, or null to create default empty diagnostics.</param>
	/// <returns>The successful planning result.</returns>
	public static PlanningResult Success(IReadOnlyList<CoarsePathPoint> path, IReadOnlyList<PathSegment> segments, PlanningDiagnostics diagnostics)
	{
		// A success result needs at least one point and one segment. The planner reads the last
		// point's arc length as the path length.
		if (path == null || path.Count == 0)
		{
			throw new ArgumentException("Successful planning results require a non-empty path.", "path");
		}
		if (segments == null || segments.Count == 0)
		{
			throw new ArgumentException("Successful planning results require non-empty segments.", "segments");
		}
		// The inputs are copied so that later changes to the caller's lists cannot change this
		// result.
		return new PlanningResult(PlanningStatus.Success, diagnostics, CopyReadOnly(path), CopyReadOnly(segments));
	}

	/// <summary>
	/// Creates an immutable failed planning result.
	/// </summary>
	/// <param name="status">A non-success status.</param>
	/// <param name="diagnostics">The planning diagnostics, or null to create default empty diagnostics.</param>
	/// <returns>The failed planning result.</returns>
	public static PlanningResult Failure(PlanningStatus status, PlanningDiagnostics diagnostics)
	{
		// Forbidding Success here keeps the rule that only Success results carry a path.
		if (status == PlanningStatus.Success)
		{
			throw new ArgumentException("Use Success to create a successful planning result.", "status");
		}
		return new PlanningResult(status, diagnostics, EmptyPath, EmptySegments);
	}

	/// <summary>
	/// Only element references are copied. The points and segments themselves are shared with the
	/// source.
	/// </summary>
	private static IReadOnlyList<T> CopyReadOnly<T>(IReadOnlyList<T> source)
	{
		List<T> list = new List<T>(source.Count);
		for (int i = 0; i < source.Count; i++)
		{
			list.Add(source[i]);
		}
		return new ReadOnlyCollection<T>(list);
	}
}
