/*
 * Samples one EM trajectory at a given time. A binary search finds the two points around that
 * time; a point whose time is within 1e-9 is returned as it is, otherwise values are interpolated
 * between the two points, using the trajectory's execution geometry when it gives a result. Pairs
 * that cross a change of segment, direction or boundary type are refused. In within-direction mode
 * two cases are allowed: the stopped departure point going into a None point at the start, and a
 * None point going into a stopped end under exact-stop mode. The search relies on points being
 * sorted by TimeFromStart.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner
{
    /// <summary>Interpolates a single immutable E-M-keyed execution trajectory.</summary>
    public sealed class TrajectorySampler
    {
        /// <summary>
        /// Time matching slack in seconds. IsEndpointInterval also uses it as its stopped-speed
        /// threshold.
        /// </summary>
        private const double TimeEpsilonSeconds = 1e-9;

        public bool TrySample(EmTrajectory trajectory, double timeFromStart,
            out EmTrajectoryPoint sampledPoint)
        {
            return TrySampleCore(trajectory, timeFromStart, false, out sampledPoint);
        }

        /// <summary>
        /// Samples an execution trajectory that covers a single coarse direction.
        /// Shorter-than-lookahead segments end at a stopped gear-switch boundary and,
        /// when their speed constraints are already zero, at the segment goal. That
        /// endpoint is the legal handoff state for the next direction cycle.
        /// </summary>
        internal bool TrySampleWithinDirectionSegment(EmTrajectory trajectory,
            double timeFromStart, out EmTrajectoryPoint sampledPoint)
        {
            return TrySampleCore(trajectory, timeFromStart, true, out sampledPoint);
        }

        private bool TrySampleCore(EmTrajectory trajectory, double timeFromStart,
            bool allowEndpointIntervals, out EmTrajectoryPoint sampledPoint)
        {
            sampledPoint = null;
            // Fails, without throwing, for a null trajectory, a non-finite time or a trajectory
            // with no points.
            if (trajectory == null || double.IsNaN(timeFromStart) || double.IsInfinity(timeFromStart)
                || trajectory.Points.Count == 0)
            {
                return false;
            }
            EmTrajectoryPoint first = trajectory.Points[0];
            EmTrajectoryPoint final = trajectory.Points[trajectory.Points.Count - 1];
            // Times more than 1e-9 before the first point or after the final point cannot be
            // sampled.
            if (timeFromStart < first.TimeFromStart - TimeEpsilonSeconds
                || timeFromStart > final.TimeFromStart + TimeEpsilonSeconds)
            {
                return false;
            }

            int left = 0;
            int right = trajectory.Points.Count - 1;
            // The loop ends with left and right next to each other. For times 0, 1, 2 and 3 and t
            // = 1.4, it moves left to 1 and then right to 2, so the fraction is 0.4.
            while (right - left > 1)
            {
                int middle = left + (right - left) / 2;
                EmTrajectoryPoint middlePoint = trajectory.Points[middle];
                if (Math.Abs(middlePoint.TimeFromStart - timeFromStart) <= TimeEpsilonSeconds)
                {
                    sampledPoint = middlePoint;
                    return true;
                }
                if (middlePoint.TimeFromStart < timeFromStart)
                {
                    left = middle;
                }
                else
                {
                    right = middle;
                }
            }

            EmTrajectoryPoint start = trajectory.Points[left];
            EmTrajectoryPoint end = trajectory.Points[right];
            // Exact matches return the stored object itself. MasterAgvTrajectory depends on this
            // reference identity to find a segment's first point.
            if (Math.Abs(start.TimeFromStart - timeFromStart) <= TimeEpsilonSeconds)
            {
                sampledPoint = start;
                return true;
            }
            if (Math.Abs(end.TimeFromStart - timeFromStart) <= TimeEpsilonSeconds)
            {
                sampledPoint = end;
                return true;
            }
            // Interpolating across a change of segment, direction or boundary type is refused,
            // unless endpoint intervals are allowed and the pair qualifies.
            if (start.SegmentIndex != end.SegmentIndex || start.Direction != end.Direction
                || (start.BoundaryType != end.BoundaryType
                    && (!allowEndpointIntervals || !IsEndpointInterval(trajectory, start, end))))
            {
                return false;
            }

            double fraction = (timeFromStart - start.TimeFromStart)
                / (end.TimeFromStart - start.TimeFromStart);
            double pathS = Interpolate(start.PathS, end.PathS, fraction);
            // Position, yaw, curvature and reference S come from the execution geometry at the
            // interpolated path S. When it returns null, they are interpolated linearly from the
            // two stored points.
            InterpolatedLateralPathPoint executionGeometry =
                trajectory.InterpolateExecutionGeometry(pathS);
            sampledPoint = new EmTrajectoryPoint(
                executionGeometry?.X ?? Interpolate(start.X, end.X, fraction),
                executionGeometry?.Y ?? Interpolate(start.Y, end.Y, fraction),
                executionGeometry?.Yaw ?? Interpolate(start.Yaw, end.Yaw, fraction),
                Interpolate(start.SignedLongitudinalVelocity, end.SignedLongitudinalVelocity, fraction),
                timeFromStart,
                executionGeometry?.VehicleCurvature
                    ?? Interpolate(start.VehicleCurvature, end.VehicleCurvature, fraction),
                start.SegmentIndex,
                executionGeometry?.ReferenceS
                    ?? Interpolate(start.SegmentLocalS, end.SegmentLocalS, fraction),
                pathS,
                start.Direction,
                start.BoundaryType == EmBoundaryType.GearSwitchDeparture
                    && start.BoundaryType != end.BoundaryType
                    ? EmBoundaryType.None : start.BoundaryType,
                Interpolate(start.LongitudinalAcceleration, end.LongitudinalAcceleration, fraction),
                Interpolate(start.LongitudinalJerk, end.LongitudinalJerk, fraction));
            return true;
        }

        /// <summary>
        /// Needs an execution path, and both points must lie in the trajectory's own segment and
        /// direction. A departure point followed by None qualifies only when it is the stored first
        /// point and is stopped.
        /// </summary>
        private static bool IsEndpointInterval(EmTrajectory trajectory,
            EmTrajectoryPoint left, EmTrajectoryPoint right)
        {
            if (trajectory.ExecutionPath == null
                || left.SegmentIndex != trajectory.Metadata.SegmentIndex
                || right.SegmentIndex != trajectory.Metadata.SegmentIndex
                || left.Direction != trajectory.Metadata.Direction
                || right.Direction != trajectory.Metadata.Direction)
            {
                return false;
            }
            if (left.BoundaryType == EmBoundaryType.GearSwitchDeparture
                && right.BoundaryType == EmBoundaryType.None)
            {
                return object.ReferenceEquals(left, trajectory.Points[0])
                    && left.Speed <= TimeEpsilonSeconds;
            }
            // A None point followed by a goal or approach point qualifies only in
            // ExactStopAtBoundary mode, when the stop point has speed within 1e-9 and its path S
            // matches the final point's within 1e-9.
            if (left.BoundaryType == EmBoundaryType.None
                && (right.BoundaryType == EmBoundaryType.Goal
                    || right.BoundaryType == EmBoundaryType.GearSwitchApproach)
                && trajectory.Metadata.LongitudinalMode == EmLongitudinalMode.ExactStopAtBoundary
                && right.Speed <= TimeEpsilonSeconds)
            {
                return Math.Abs(right.PathS - trajectory.Points[trajectory.Points.Count - 1].PathS)
                       <= TimeEpsilonSeconds;
            }
            return false;
        }

        private static double Interpolate(double left, double right, double fraction)
        {
            // Fraction 0 gives left and fraction 1 gives right.
            return left + (right - left) * fraction;
        }
    }
}
