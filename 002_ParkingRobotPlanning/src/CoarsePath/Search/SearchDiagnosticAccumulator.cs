/*
 * Collects diagnostics for one coarse path search: counters the caller increments directly, the
 * expanded node nearest the goal, and wall-clock time for a heuristic phase and a main search
 * phase. BeginHeuristic and BeginMainSearch are meant to be called in that order. Snapshot closes
 * whichever phase is open and packages everything, including the optional performance
 * accumulator's snapshot.
 */
using System.Diagnostics;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Search;

internal sealed class SearchDiagnosticAccumulator
{
    private readonly SearchPerformanceAccumulator? _performance;
    /// <summary>
    /// One stopwatch serves both phases; the phase flag decides which total its elapsed time is
    /// written to when the phase ends.
    /// </summary>
    private readonly Stopwatch _phaseWatch = new();

    internal long PrimitiveAttemptCount;
    internal long ValidPrimitiveCount;
    internal long SweptCollisionRejectedPrimitiveCount;
    internal long InvalidPrimitiveRejectedCount;
    internal long SameKeyRejectedCount;
    internal long UnreachableHeuristicRejectedCount;
    internal long OtherValidPrimitiveRejectedCount;
    private double? _closestDistanceMeters;
    private double? _closestHeadingErrorRadians;
    private bool _inHeuristic;
    private TimeSpan _heuristicElapsed;
    private TimeSpan _mainSearchElapsed;

    internal SearchDiagnosticAccumulator(SearchPerformanceAccumulator? performance = null)
    {
        _performance = performance;
    }

    internal void BeginHeuristic()
    {
        _inHeuristic = true;
        _phaseWatch.Restart();
    }

    internal void BeginMainSearch()
    {
        // Closing the heuristic phase records its time before the watch restarts; if no heuristic
        // phase was begun, the watch is not running and nothing is recorded.
        EndPhase();
        _inHeuristic = false;
        _phaseWatch.Restart();
        // The detailed performance accumulator only starts timing with the main search, so
        // heuristic work is not charged to its phases.
        _performance?.Start();
    }

    /// <summary>
    /// Keeps the expanded pose closest to the goal by distance, using heading error only to break
    /// an exact distance tie. Poses giving a non-finite distance or heading error are ignored.
    /// </summary>
    internal void ObserveExpandedNode(Pose2D pose, Pose2D goal)
    {
        double dx = pose.X - goal.X;
        double dy = pose.Y - goal.Y;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        double headingError = Math.Abs(
            AngleMath.ShortestSignedDifference(pose.Heading, goal.Heading));
        if (!NumericGuard.IsFinite(distance) ||
            !NumericGuard.IsFinite(headingError))
        {
            return;
        }

        if (_closestDistanceMeters is null ||
            distance < _closestDistanceMeters ||
            (distance == _closestDistanceMeters &&
             headingError < _closestHeadingErrorRadians!.Value))
        {
            _closestDistanceMeters = distance;
            _closestHeadingErrorRadians = headingError;
        }
    }

    internal CoarsePathSearchDiagnostics Snapshot()
    {
        CoarsePathPerformanceDiagnostics? performance = _performance?.Snapshot();
        // Ending the phase stops the watch, so a second snapshot repeats the same elapsed times
        // instead of growing them.
        EndPhase();
        return new CoarsePathSearchDiagnostics(
            PrimitiveAttemptCount,
            ValidPrimitiveCount,
            SweptCollisionRejectedPrimitiveCount,
            InvalidPrimitiveRejectedCount,
            SameKeyRejectedCount,
            UnreachableHeuristicRejectedCount,
            OtherValidPrimitiveRejectedCount,
            _closestDistanceMeters,
            _closestHeadingErrorRadians,
            _heuristicElapsed,
            _mainSearchElapsed,
            performance);
    }

    /// <summary>
    /// Phase times are overwritten rather than added, so each phase is expected to be timed once.
    /// </summary>
    private void EndPhase()
    {
        if (!_phaseWatch.IsRunning)
        {
            return;
        }

        _phaseWatch.Stop();
        if (_inHeuristic)
        {
            _heuristicElapsed = _phaseWatch.Elapsed;
        }
        else
        {
            _mainSearchElapsed = _phaseWatch.Elapsed;
        }
    }
}
