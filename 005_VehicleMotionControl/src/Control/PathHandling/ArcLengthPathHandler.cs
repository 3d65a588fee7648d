/*
 * Tracks the controlled pose along an arc-length-parameterised trajectory and cuts a window of
 * trajectory points around it. SetReference installs a trajectory and decides whether the last
 * projection can still seed the search. PrepareReference projects the pose, locally around the
 * previous arc length when one is stored and over the whole trajectory otherwise, then builds the
 * window and stores the projection. Reset, or a new trajectory whose prefix differs, clears that
 * projection and forces a global projection on the next call.
 */
using System;
using System.Collections.Generic;
using VehicleMotionControl.Control.Core;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace VehicleMotionControl.Control.PathHandling
{
    /// <summary>
    /// 基于弧长参考轨迹的路径处理器
    /// </summary>
    public sealed class ArcLengthPathHandler : IPathHandler
    {
        private readonly double _maximumBackwardSearchDistanceMeters;
        private readonly double _maximumForwardSearchDistanceMeters;
        private Trajectory2D _trajectory;
        /// <summary>
        /// Last projection from PrepareReference; when set, the next projection searches only
        /// within the configured backward and forward distances of its arc length.
        /// </summary>
        private TrajectoryProjection? _previousProjection;
        /// <summary>
        /// 创建基于弧长参考轨迹的路径处理器
        /// </summary>
        /// <param name="maximumBackwardSearchDistanceMeters">回退投影时的最大搜索距离，单位米</param>
        /// <param name="maximumForwardSearchDistanceMeters">前进投影时的最大搜索距离，单位米</param>
        public ArcLengthPathHandler(double maximumBackwardSearchDistanceMeters, double maximumForwardSearchDistanceMeters)
        {
            NumericGuard.EnsureFiniteNonNegative(
                maximumBackwardSearchDistanceMeters,"maximumBackwardSearchDistanceMeters");
            NumericGuard.EnsureFinitePositive(maximumForwardSearchDistanceMeters,"maximumForwardSearchDistanceMeters");

            _maximumBackwardSearchDistanceMeters = maximumBackwardSearchDistanceMeters;
            _maximumForwardSearchDistanceMeters = maximumForwardSearchDistanceMeters;
        }

        /// <inheritdoc />
        public void SetReference(Trajectory2D trajectory)
        {
            if (trajectory == null)
            {
                throw new ArgumentNullException(nameof(trajectory));
            }

            // Re-setting the same instance keeps the stored projection untouched.
            if (ReferenceEquals(_trajectory, trajectory))
            {
                return;
            }

            if (_previousProjection.HasValue)
            {
                // The stored projection stays usable only if its segment and every point before it
                // are unchanged; a segment start of 3 means points 0 to 4 are compared.
                int prefixLastIndex = _previousProjection.Value.SegmentStartIndex + 1;
                if (!HasUnchangedPrefix(trajectory, prefixLastIndex))
                {
                    _previousProjection = null;
                }
            }

            _trajectory = trajectory;
        }

        /// <inheritdoc />
        public IReadOnlyList<TrajectoryPoint> PrepareReference(
            Pose2D controlledReferencePoseInWorld,
            double backwardDistanceMeters,
            double forwardDistanceMeters,
            out TrajectoryProjection projection)
        {
            Trajectory2D trajectory = GetReference();
            NumericGuard.EnsureFiniteNonNegative(backwardDistanceMeters, "backwardDistanceMeters");
            NumericGuard.EnsureFinitePositive(forwardDistanceMeters, "forwardDistanceMeters");

            TrajectoryProjection currentProjection = _previousProjection.HasValue
                ? TrajectoryProjector.Project(
                    trajectory,
                    controlledReferencePoseInWorld,
                    _previousProjection.Value.ArcLengthMeters,
                    _maximumBackwardSearchDistanceMeters,
                    _maximumForwardSearchDistanceMeters)
                : TrajectoryProjector.Project(trajectory, controlledReferencePoseInWorld);

            // The window spans backward and forward of the projected arc length, clamped to the
            // trajectory: arc 5, backward 2, forward 10 and total length 12 give [3, 12].
            double startArcLengthMeters = Math.Max(
                0.0d,
                currentProjection.ArcLengthMeters - backwardDistanceMeters);
            double endArcLengthMeters = Math.Min(
                trajectory.TotalLengthMeters,
                currentProjection.ArcLengthMeters + forwardDistanceMeters);
            IReadOnlyList<TrajectoryPoint> window = CreateWindow(
                trajectory,
                startArcLengthMeters,
                endArcLengthMeters);

            // Stored only after the window is built, so an exception above leaves the previous
            // projection in place.
            _previousProjection = currentProjection;
            projection = currentProjection;
            return window;
        }

        /// <inheritdoc />
        public Pose2D GetGoalPose()
        {
            return GetReference().EndPoint.PoseInWorld;
        }

        /// <inheritdoc />
        public void Reset()
        {
            // Keeps the trajectory but drops the projection, so the next PrepareReference runs a
            // global projection.
            _previousProjection = null;
        }

        private Trajectory2D GetReference()
        {
            if (_trajectory == null)
            {
                throw new InvalidOperationException("尚未设置参考轨迹。");
            }

            return _trajectory;
        }

        /// <summary>
        /// Returns false when the new trajectory is too short to contain the index; otherwise
        /// compares points 0 to segmentEndIndex with Equals against the current trajectory.
        /// </summary>
        private bool HasUnchangedPrefix(Trajectory2D trajectory, int segmentEndIndex)
        {
            if (trajectory.Count <= segmentEndIndex)
            {
                return false;
            }

            for (int i = 0; i <= segmentEndIndex; i++)
            {
                if (!_trajectory[i].Equals(trajectory[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static IReadOnlyList<TrajectoryPoint> CreateWindow(
            Trajectory2D trajectory,
            double startArcLengthMeters,
            double endArcLengthMeters)
        {
            // The first element is always the sample at the start arc length; stored points after
            // its segment follow while their arc length stays below the end.
            List<TrajectoryPoint> points = new List<TrajectoryPoint>
            {
                SampleBoundary(trajectory, startArcLengthMeters)
            };

            int interiorIndex = trajectory.FindSegmentStartIndex(startArcLengthMeters) + 1;
            while (interiorIndex < trajectory.Count)
            {
                TrajectoryPoint point = trajectory[interiorIndex];
                if (point.ArcLengthMeters >= endArcLengthMeters)
                {
                    break;
                }

                points.Add(point);
                interiorIndex++;
            }

            // When start equals end, such as a projection at the trajectory end with zero backward
            // distance, the window holds only the start sample.
            if (endArcLengthMeters > startArcLengthMeters)
            {
                points.Add(SampleBoundary(trajectory, endArcLengthMeters));
            }

            return points.AsReadOnly();
        }

        private static TrajectoryPoint SampleBoundary(
            Trajectory2D trajectory,
            double arcLengthMeters)
        {
            // The exact total length returns the stored end point directly instead of searching
            // for a segment.
            if (arcLengthMeters == trajectory.TotalLengthMeters)
            {
                return trajectory.EndPoint;
            }

            int segmentIndex = trajectory.FindSegmentStartIndex(arcLengthMeters);
            TrajectoryPoint start = trajectory[segmentIndex];
            // A boundary that falls exactly on a stored point reuses it; otherwise a point is
            // interpolated at that arc length.
            return start.ArcLengthMeters == arcLengthMeters
                ? start
                : trajectory.SampleAtArcLength(arcLengthMeters);
        }
    }
}
