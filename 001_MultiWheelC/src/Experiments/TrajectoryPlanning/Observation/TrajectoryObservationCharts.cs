/*
 * Turns one planned trajectory into three ordered plotting series for a single direction segment.
 * Build walks the trajectory points once, in order. It projects each point's pose onto the segment
 * and adds an LS sample (source reference-s, lateral offset) only when the projection succeeds. It
 * adds an ST sample (time, path s) and a speed sample for every point. Failed projections are only
 * counted, so LsSamples can be shorter than the other two lists, whose length always equals the
 * point count. The private constructor copies each list into a read-only wrapper, so the instance
 * does not share Build's working lists.
 */
namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;

/// <summary>Stores ordered plotting samples and failed projection count for one trajectory.</summary>
public sealed class TrajectoryObservationCharts {
    /// <summary>
    /// Only reachable through Build. Each input is copied into a new List before wrapping, so the
    /// stored collections are not the lists passed in.
    /// </summary>
    private TrajectoryObservationCharts(
        IReadOnlyList<TrajectoryObservationLsSample> lsSamples,
        IReadOnlyList<TrajectoryObservationStSample> stSamples,
        IReadOnlyList<TrajectoryObservationSpeedSample> speedSamples,
        int failedProjectionCount) {
        LsSamples = new ReadOnlyCollection<TrajectoryObservationLsSample>(new List<TrajectoryObservationLsSample>(lsSamples));
        StSamples = new ReadOnlyCollection<TrajectoryObservationStSample>(new List<TrajectoryObservationStSample>(stSamples));
        SpeedSamples = new ReadOnlyCollection<TrajectoryObservationSpeedSample>(new List<TrajectoryObservationSpeedSample>(speedSamples));
        FailedProjectionCount = failedProjectionCount;
    }

    public IReadOnlyList<TrajectoryObservationLsSample> LsSamples { get; }

    public IReadOnlyList<TrajectoryObservationStSample> StSamples { get; }

    public IReadOnlyList<TrajectoryObservationSpeedSample> SpeedSamples { get; }

    /// <summary>
    /// Together with LsSamples.Count, this always adds up to the number of trajectory points that
    /// Build walked.
    /// </summary>
    public int FailedProjectionCount { get; }

    /// <summary>Builds LS/ST/speed samples by sequentially projecting the active direction segment.</summary>
    public static TrajectoryObservationCharts Build(
        EmTrajectory trajectory,
        DirectionSegmentView segment,
        double maximumProjectionDistanceMeters) {
        if (trajectory == null) throw new ArgumentNullException(nameof(trajectory));
        if (segment == null) throw new ArgumentNullException(nameof(segment));
        // A distance of zero is accepted; negative, NaN and infinite limits are rejected before
        // any list is allocated.
        if (double.IsNaN(maximumProjectionDistanceMeters) || double.IsInfinity(maximumProjectionDistanceMeters) || maximumProjectionDistanceMeters < 0d) {
            throw new ArgumentOutOfRangeException(nameof(maximumProjectionDistanceMeters));
        }

        // The capacity is the point count because ST and speed get exactly one entry per point,
        // and LS gets at most one.
        var lsSamples = new List<TrajectoryObservationLsSample>(trajectory.Points.Count);
        var stSamples = new List<TrajectoryObservationStSample>(trajectory.Points.Count);
        var speedSamples = new List<TrajectoryObservationSpeedSample>(trajectory.Points.Count);
        var projector = new FrenetProjector();
        // The segment-local s of the last successful projection is passed as a hint to the next
        // one. It starts at 0, the segment's start, and is left unchanged on failure, so a failed
        // point does not move the hint.
        var previousSegmentS = 0d;
        var failedProjectionCount = 0;
        for (var pointIndex = 0; pointIndex < trajectory.Points.Count; pointIndex++) {
            var point = trajectory.Points[pointIndex];
            var pose = new Pose2D(point.X, point.Y, point.Yaw);
            FrenetProjection projection;
            // The search window covers the whole segment, from 0 to LengthMeters, in segment-local
            // coordinates.
            if (projector.TryProject(
                    pose,
                    segment,
                    0d,
                    segment.LengthMeters,
                    maximumProjectionDistanceMeters,
                    previousSegmentS,
                    out projection)) {
                // LS shows the source coarse-path reference-s: the segment-local value offset by the segment's start arc length.
                lsSamples.Add(new TrajectoryObservationLsSample(
                    segment.SourceStartArcLength + projection.ReferenceS,
                    projection.LateralOffset));
                // The hint keeps the segment-local value, not the offset source value, because the
                // projector works in the segment's own coordinates.
                previousSegmentS = projection.ReferenceS;
            } else {
                // A failed point adds no LS sample, so LS indexes stop lining up with point
                // indexes after the first failure.
                failedProjectionCount++;
            }

            // ST and speed samples come straight from the trajectory point and do not depend on
            // whether the projection succeeded.
            stSamples.Add(new TrajectoryObservationStSample(point.TimeFromStart, point.PathS));
            speedSamples.Add(new TrajectoryObservationSpeedSample(point.TimeFromStart, point.SignedLongitudinalVelocity));
        }

        return new TrajectoryObservationCharts(lsSamples, stSamples, speedSamples, failedProjectionCount);
    }
}
