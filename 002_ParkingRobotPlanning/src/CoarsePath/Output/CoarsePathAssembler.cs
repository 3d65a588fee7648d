/*
 * Turns a backtracked search result into a dense, read-only list of path points plus the direction
 * segments those points form. TryAssemble validates the input, checks the start pose against the
 * vehicle footprint, then walks each motion primitive's integrated poses in order. Along the way
 * it accumulates arc length and an unwrapped heading, and inserts an extra point wherever the
 * travel direction changes. BuildSegments then groups consecutive points of equal direction. On
 * any failure the outputs stay empty and a reason string is set.
 */
using ParkingRobot.Planning.CoarsePath.Search;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Output;

public sealed class CoarsePathAssembler
{
    /// <summary>
    /// Position and heading tolerance below which an integrated pose counts as a repeat of the
    /// previous point and is dropped.
    /// </summary>
    private const double DuplicateTolerance = 0.00000001;
    private readonly FootprintCollisionChecker _collisionChecker;

    public CoarsePathAssembler()
        : this(new FootprintCollisionChecker())
    {
    }

    public CoarsePathAssembler(FootprintCollisionChecker collisionChecker)
    {
        _collisionChecker = collisionChecker ?? throw new ArgumentNullException(nameof(collisionChecker));
    }

    public bool TryAssemble(
        BacktrackedPath? backtrackedPath,
        PlanningRequest? request,
        out IReadOnlyList<CoarsePathPoint> path,
        out IReadOnlyList<PathSegment> segments,
        out string failureReason)
    {
        // The outputs are set to empty read-only lists first, so every early false return leaves
        // the caller with valid empty collections rather than nulls.
        path = EmptyPath();
        segments = EmptySegments();
        failureReason = string.Empty;

        if (backtrackedPath is null ||
            request is null ||
            request.Map is null ||
            request.Vehicle is null ||
            !IsFinitePose(backtrackedPath.Start) ||
            !IsTravelDirection(backtrackedPath.StartDirection) ||
            !NumericGuard.IsFinite(backtrackedPath.StartCurvaturePerMeter))
        {
            failureReason = "路径装配输入无效。";
            return false;
        }

        // The start pose gets its own footprint check here because primitives only carry
        // clearances for their integrated points, not for their start.
        if (!_collisionChecker.IsPoseCollisionFree(
            backtrackedPath.Start,
            request.Map,
            request.Vehicle,
            0.0,
            out double startClearance))
        {
            failureReason = "回溯路径起点未通过连续车体检查。";
            return false;
        }

        List<CoarsePathPoint> points = new();
        // The start point takes the first primitive's direction, so the path does not open with a
        // gear switch; with no primitives it falls back to the backtracked start direction.
        TravelDirection currentDirection = backtrackedPath.Primitives.Count == 0
            ? backtrackedPath.StartDirection
            : backtrackedPath.Primitives[0].Direction;
        double currentCurvature = request.StartVehicleCurvature;
        // The raw heading is kept alongside the normalized one as the unwrapped heading of the
        // start, so later unwrapped headings continue from the original value.
        double normalizedStartHeading = AngleMath.NormalizeRadians(backtrackedPath.Start.Heading);
        if (!NumericGuard.IsFinite(normalizedStartHeading))
        {
            failureReason = "回溯路径起点航向无效。";
            return false;
        }

        points.Add(new CoarsePathPoint(
            backtrackedPath.Start.X,
            backtrackedPath.Start.Y,
            normalizedStartHeading,
            backtrackedPath.Start.Heading,
            0.0,
            currentDirection,
            currentCurvature,
            startClearance,
            false,
            CoarsePathPointSource.Start));

        for (int primitiveIndex = 0; primitiveIndex < backtrackedPath.Primitives.Count; primitiveIndex++)
        {
            MotionPrimitive primitive = backtrackedPath.Primitives[primitiveIndex];
            if (!IsValidPrimitive(primitive))
            {
                failureReason = "回溯路径包含无效原语。";
                return false;
            }

            // The last point is read before any insertion, so a direction change is judged against
            // the previous primitive's final direction.
            CoarsePathPoint last = points[points.Count - 1];
            if (primitive.Direction != last.Direction)
            {
                // A direction change inserts a zero-length point at the same pose, carrying the
                // new direction and curvature and marked as a gear switch; BuildSegments then
                // starts the new segment at this point.
                points.Add(new CoarsePathPoint(
                    last.X,
                    last.Y,
                    last.Heading,
                    last.UnwrappedHeading,
                    last.ArcLength,
                    primitive.Direction,
                    primitive.CurvaturePerMeter,
                    last.BodyClearance,
                    true,
                    CoarsePathPointSource.MotionPrimitive));
            }

            // Arc length for each point is measured from this running pose, which starts at the
            // primitive's own start rather than at the last emitted point.
            Pose2D previous = primitive.Start;
            for (int pointIndex = 0; pointIndex < primitive.Points.Count; pointIndex++)
            {
                Pose2D current = primitive.Points[pointIndex];
                double clearance = primitive.BodyClearancesMeters[pointIndex];
                if (!IsFinitePose(current) || !IsValidClearance(clearance))
                {
                    failureReason = "原语积分点或净空无效。";
                    return false;
                }

                // After a gear-switch insertion, the last point is that inserted copy, so a first
                // pose equal to it is still caught as a duplicate.
                CoarsePathPoint previousPoint = points[points.Count - 1];
                if (IsSamePose(previousPoint, current))
                {
                    // A skipped duplicate still advances the running pose, so the next increment
                    // is measured from it and no arc length is counted twice.
                    previous = current;
                    continue;
                }

                // An increment that is zero or NaN rejects the whole path, so a pose that moves
                // without turning on a curved primitive, or vice versa, cannot slip in with no
                // length.
                double arcIncrement = CalculateArcIncrement(
                    previous,
                    current,
                    primitive.CurvaturePerMeter);
                if (!NumericGuard.IsFinite(arcIncrement) || arcIncrement <= 0.0)
                {
                    failureReason = "原语积分点未产生正弧长。";
                    return false;
                }

                double normalizedHeading = AngleMath.NormalizeRadians(current.Heading);
                // The unwrapped heading grows by the shortest signed step between normalized
                // headings; for example, going from 3.1 to -3.1 rad adds about +0.083 rad, so the
                // unwrapped value keeps rising past pi instead of jumping by about 2 pi.
                double headingDelta = AngleMath.ShortestSignedDifference(
                    previousPoint.Heading,
                    normalizedHeading);
                if (!NumericGuard.IsFinite(normalizedHeading) ||
                    !NumericGuard.IsFinite(headingDelta))
                {
                    failureReason = "原语积分点航向无法展开。";
                    return false;
                }

                points.Add(new CoarsePathPoint(
                    current.X,
                    current.Y,
                    normalizedHeading,
                    previousPoint.UnwrappedHeading + headingDelta,
                    previousPoint.ArcLength + arcIncrement,
                    primitive.Direction,
                    primitive.CurvaturePerMeter,
                    clearance,
                    false,
                    primitive.IsGoalTruncation && pointIndex == primitive.Points.Count - 1
                        ? CoarsePathPointSource.GoalTruncation
                        : CoarsePathPointSource.MotionPrimitive));
                previous = current;
            }
        }

        if (points.Count == 0)
        {
            failureReason = "路径装配未产生起点。";
            return false;
        }

        path = new System.Collections.ObjectModel.ReadOnlyCollection<CoarsePathPoint>(points);
        segments = BuildSegments(points);
        return true;
    }

    /// <summary>
    /// Splits the points into runs of equal direction, with inclusive start and end indices
    /// numbered in order. For example, directions F, F, F, R, R give segments 0 to 2 and 3 to 4.
    /// The final constructor flag is true for every segment except the last. The list must hold at
    /// least one point.
    /// </summary>
    private static IReadOnlyList<PathSegment> BuildSegments(
        IReadOnlyList<CoarsePathPoint> points)
    {
        List<PathSegment> segments = new();
        int startIndex = 0;
        TravelDirection direction = points[0].Direction;

        for (int index = 1; index < points.Count; index++)
        {
            if (points[index].Direction == direction)
            {
                continue;
            }

            segments.Add(new PathSegment(
                segments.Count,
                direction,
                startIndex,
                index - 1,
                points[startIndex].IsGearSwitchPoint,
                true));
            startIndex = index;
            direction = points[index].Direction;
        }

        segments.Add(new PathSegment(
            segments.Count,
            direction,
            startIndex,
            points.Count - 1,
            points[startIndex].IsGearSwitchPoint,
            false));
        return new System.Collections.ObjectModel.ReadOnlyCollection<PathSegment>(segments);
    }

    /// <summary>
    /// Returns the travelled length between two consecutive poses, or NaN when any input is not
    /// finite, so the caller can reject it. Near-straight motion uses chord length. On a curve, the
    /// length is the heading change divided by curvature; for example, 0.1 rad at 0.2 per meter
    /// gives 0.5 m.
    /// </summary>
    private static double CalculateArcIncrement(
        Pose2D from,
        Pose2D to,
        double curvaturePerMeter)
    {
        if (!IsFinitePose(from) || !IsFinitePose(to) || !NumericGuard.IsFinite(curvaturePerMeter))
        {
            return double.NaN;
        }

        if (Math.Abs(curvaturePerMeter) < 0.000000000001)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        return Math.Abs(AngleMath.ShortestSignedDifference(from.Heading, to.Heading) /
            curvaturePerMeter);
    }

    /// <summary>
    /// Points and clearances must be non-empty and paired one to one, because the assembly loop
    /// reads both by the same index.
    /// </summary>
    private static bool IsValidPrimitive(MotionPrimitive? primitive)
    {
        return primitive is not null &&
            primitive.Start is not null &&
            primitive.Points is not null &&
            primitive.BodyClearancesMeters is not null &&
            primitive.Points.Count == primitive.BodyClearancesMeters.Count &&
            primitive.Points.Count > 0 &&
            IsTravelDirection(primitive.Direction) &&
            NumericGuard.IsFinite(primitive.CurvaturePerMeter) &&
            NumericGuard.IsPositiveFinite(primitive.ActualLengthMeters);
    }

    private static bool IsSamePose(CoarsePathPoint point, Pose2D pose)
    {
        return Math.Abs(point.X - pose.X) <= DuplicateTolerance &&
            Math.Abs(point.Y - pose.Y) <= DuplicateTolerance &&
            Math.Abs(AngleMath.ShortestSignedDifference(point.Heading, pose.Heading)) <= DuplicateTolerance;
    }

    private static bool IsFinitePose(Pose2D? pose)
    {
        return pose is not null &&
            NumericGuard.IsFinite(pose.X) &&
            NumericGuard.IsFinite(pose.Y) &&
            NumericGuard.IsFinite(pose.Heading);
    }

    private static bool IsTravelDirection(TravelDirection direction)
    {
        return direction == TravelDirection.Forward || direction == TravelDirection.Reverse;
    }

    /// <summary>
    /// Positive infinity passes, so an unbounded clearance is accepted; NaN and negative values
    /// fail.
    /// </summary>
    private static bool IsValidClearance(double clearanceMeters)
    {
        return !double.IsNaN(clearanceMeters) && clearanceMeters >= 0.0;
    }

    private static IReadOnlyList<CoarsePathPoint> EmptyPath()
    {
        return new System.Collections.ObjectModel.ReadOnlyCollection<CoarsePathPoint>(
            new List<CoarsePathPoint>());
    }

    private static IReadOnlyList<PathSegment> EmptySegments()
    {
        return new System.Collections.ObjectModel.ReadOnlyCollection<PathSegment>(
            new List<PathSegment>());
    }
}
