using System;

namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Aggregates planning statistics.
/// </summary>
public sealed class PlanningDiagnostics
{
	/// <summary>
	/// Gets the number of expanded search nodes.
	/// </summary>
	public int ExpandedNodeCount { get; }

	/// <summary>
	/// Gets the number of generated search nodes.
	/// </summary>
	public int GeneratedNodeCount { get; }

	/// <summary>
	/// Gets the number of cost-improvement reopenings.
	/// </summary>
	public int ReopenedNodeCount { get; }

	/// <summary>
	/// Gets the final number of stale Open List entries left at termination.
	/// </summary>
	public int StaleOpenListEntryCount { get; }

	/// <summary>
	/// Gets the peak number of Open List entries, including stale entries.
	/// </summary>
	public int PeakOpenListCount { get; }

	/// <summary>
	/// Gets the full-resolution path length in meters.
	/// Zero means no path was produced.
	/// </summary>
	public double PathLengthMeters { get; }

	/// <summary>
	/// Gets the minimum sampled path-point footprint intersection clearance in meters.
	/// The library does not guarantee continuous swept-body clearance for the returned path.
	/// Zero means no path was produced.
	/// </summary>
	public double MinimumBodyClearanceMeters { get; }

	/// <summary>
	/// Gets elapsed planning time measured by the shared operation budget.
	/// </summary>
	public TimeSpan Elapsed { get; }

	/// <summary>
	/// Gets the elapsed time of the pure path search and full-resolution backtracking.
	/// This excludes public preflight validation, start/goal collision validation,
	/// point-set assembly, and final path validation.
	/// </summary>
	public TimeSpan PathSearchElapsed { get; }

	/// <summary>
	/// Gets the termination reason.
	/// </summary>
	public string TerminationReason { get; }

	/// <summary>
	/// Gets detailed search diagnostics aggregated without exposing search internals.
	/// </summary>
	public CoarsePathSearchDiagnostics SearchDetails { get; }

	/// <summary>
	/// Creates planning diagnostics.
	/// </summary>
	/// <param name="expandedNodeCount">The number of expanded search nodes.</param>
	/// <param name="generatedNodeCount">The number of generated search nodes.</param>
	/// <param name="reopenedNodeCount">The number of cost-improvement reopenings.</param>
	/// <param name="staleOpenListEntryCount">Stale Open List entries left at termination.</param>
	/// <param name="peakOpenListCount">The peak number of Open List entries.</param>
	/// <param name="pathLengthMeters">Full-resolution path length, where zero means no path.</param>
	/// <param name="minimumBodyClearanceMeters">One-shot sampled footprint intersection clearance, where zero means no path.</param>
	/// <param name="elapsed">Elapsed planning time.</param>
	/// <param name="terminationReason">Termination reason.</param>
	public PlanningDiagnostics(int expandedNodeCount = 0, int generatedNodeCount = 0, int reopenedNodeCount = 0, int staleOpenListEntryCount = 0, int peakOpenListCount = 0, double pathLengthMeters = 0.0, double minimumBodyClearanceMeters = 0.0, TimeSpan elapsed = default(TimeSpan), string terminationReason = null, TimeSpan pathSearchElapsed = default(TimeSpan))
		: this(expandedNodeCount, generatedNodeCount, reopenedNodeCount, staleOpenListEntryCount, peakOpenListCount, pathLengthMeters, minimumBodyClearanceMeters, elapsed, terminationReason, pathSearchElapsed, CoarsePathSearchDiagnostics.Empty)
	{
	}

	/// <summary>
	/// Only internal code can attach search details. The public constructor always passes
	/// CoarsePathSearchDiagnostics.Empty.
	/// </summary>
	internal PlanningDiagnostics(int expandedNodeCount, int generatedNodeCount, int reopenedNodeCount, int staleOpenListEntryCount, int peakOpenListCount, double pathLengthMeters, double minimumBodyClearanceMeters, TimeSpan elapsed, string terminationReason, TimeSpan pathSearchElapsed, CoarsePathSearchDiagnostics searchDetails)
	{
		ExpandedNodeCount = expandedNodeCount;
		GeneratedNodeCount = generatedNodeCount;
		ReopenedNodeCount = reopenedNodeCount;
		StaleOpenListEntryCount = staleOpenListEntryCount;
		PeakOpenListCount = peakOpenListCount;
		// Zero path length and zero clearance both mean "no path". The planner's failure helper
		// passes 0.0 for each.
		PathLengthMeters = pathLengthMeters;
		MinimumBodyClearanceMeters = minimumBodyClearanceMeters;
		Elapsed = elapsed;
		PathSearchElapsed = pathSearchElapsed;
		// A null reason becomes an empty string, so TerminationReason is never null. Successful
		// planning passes string.Empty as the reason.
		TerminationReason = terminationReason ?? string.Empty;
		// A null argument falls back to the shared Empty instance. This happens, for example, when
		// planning stopped before the search produced a result.
		SearchDetails = searchDetails ?? CoarsePathSearchDiagnostics.Empty;
	}
}
