/*
 * Validates the request's direction segments in order and builds a PreparedPath from them. Each
 * segment must begin right after the previous one ends and reverse the travel direction, and
 * together the segments must cover every coarse point. For each segment, TryGetLocalArcLengths
 * checks the point values and yields arc lengths plus a keep mask. Only kept points become
 * SmoothingPoint2D vertices. The same static arc-length routine is called by the curvature
 * transition detector, so transition arcs and prepared vertices agree.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Processing;

/// <summary>
/// Turns the request's coarse path into prepared direction segments: one per PathSegment, in
/// order, with consecutive duplicate positions dropped and segment-local arc length measured as the
/// sum of straight steps (the same rule the splicer and the analyzer use). The first segment keeps
/// the vehicle's start curvature; later segments start at a gear switch, where the vehicle stands.
/// </summary>
internal sealed class PathSmoothingPreprocessor
{
    /// <summary>Points closer than this to the previous kept point are dropped.</summary>
    internal const double DuplicateToleranceMeters = 1e-9;

    internal bool TryPrepare(PathSmoothingRequest request, out PreparedPath prepared, out string reason)
    {
        prepared = null!;
        reason = string.Empty;
        // An empty path or an empty segment list fails before any segment is read; on every
        // failure prepared stays null and reason gives the cause.
        if (request == null || request.CoarsePath == null || request.Segments == null ||
            request.CoarsePath.Count == 0 || request.Segments.Count == 0)
        {
            reason = "粗路径或方向段为空。";
            return false;
        }

        IReadOnlyList<CoarsePathPoint> path = request.CoarsePath;
        var segments = new List<PreparedDirectionSegment>(request.Segments.Count);
        int expectedStart = 0;
        for (int segmentIndex = 0; segmentIndex < request.Segments.Count; segmentIndex++)
        {
            PathSegment segment = request.Segments[segmentIndex];
            // Segments must be numbered by position and tile the path from index 0 with no gap or
            // overlap. A one-point segment, where EndIndex equals StartIndex, passes.
            if (segment == null ||
                segment.SegmentIndex != segmentIndex ||
                segment.StartIndex != expectedStart ||
                segment.EndIndex < segment.StartIndex ||
                segment.EndIndex >= path.Count ||
                (segment.Direction != TravelDirection.Forward && segment.Direction != TravelDirection.Reverse))
            {
                reason = "粗路径方向段索引不连续或方向无效。";
                return false;
            }

            // Neighbouring segments must alternate direction, so two forward segments in a row
            // fail even when their indices are contiguous.
            if (segmentIndex > 0 && segment.Direction == request.Segments[segmentIndex - 1].Direction)
            {
                reason = "相邻方向段必须在换向点改变行驶方向。";
                return false;
            }

            if (!TryGetLocalArcLengths(path, segment, out double[] arcLengths, out bool[] kept, out reason))
            {
                return false;
            }

            var points = new List<SmoothingPoint2D>(segment.EndIndex - segment.StartIndex + 1);
            for (int index = segment.StartIndex; index <= segment.EndIndex; index++)
            {
                CoarsePathPoint point = path[index];
                // This check runs before the keep test, so a dropped duplicate with the wrong
                // direction still fails the whole request.
                if (point.Direction != segment.Direction)
                {
                    reason = "粗路径点方向与所属方向段不一致。";
                    return false;
                }

                if (!kept[index - segment.StartIndex])
                {
                    continue;
                }

                // Only the first point of a segment after the first can become a gear switch; a
                // flagged point anywhere else is published as an anchor.
                bool gearSwitch = point.IsGearSwitchPoint && index == segment.StartIndex && segmentIndex > 0;
                points.Add(new SmoothingPoint2D(
                    point.X,
                    point.Y,
                    arcLengths[index - segment.StartIndex],
                    point.Heading,
                    point.UnwrappedHeading,
                    point.BodyClearance,
                    gearSwitch,
                    gearSwitch ? SmoothedPathPointSource.GearSwitch : SmoothedPathPointSource.Anchor));
            }

            // Every segment but the first starts at a gear switch, and every one but the last ends
            // at one; the start curvature comes from path[0] and is given to segment 0 only.
            segments.Add(new PreparedDirectionSegment(
                segmentIndex,
                segment.Direction,
                points,
                segmentIndex > 0,
                segmentIndex < request.Segments.Count - 1,
                segmentIndex == 0 ? path[0].VehicleCurvature : null));
            expectedStart = segment.EndIndex + 1;
        }

        // After the loop expectedStart is the last EndIndex plus one, so any value short of
        // path.Count means trailing points belong to no segment.
        if (expectedStart != path.Count)
        {
            reason = "粗路径方向段未覆盖全部路径点。";
            return false;
        }

        prepared = new PreparedPath(segments);
        return true;
    }

    /// <summary>
    /// Segment-local arc length of every coarse point of the segment (index 0 = the segment's first
    /// point), and whether the point is kept. A dropped duplicate gets the arc of the point before it.
    /// </summary>
    internal static bool TryGetLocalArcLengths(
        IReadOnlyList<CoarsePathPoint> path,
        PathSegment segment,
        out double[] arcLengths,
        out bool[] kept,
        out string reason)
    {
        int count = segment.EndIndex - segment.StartIndex + 1;
        arcLengths = new double[count];
        kept = new bool[count];
        reason = string.Empty;
        // previous only moves on kept points, so a run of near-identical points is measured
        // against the first point of the run.
        CoarsePathPoint? previous = null;
        double arcLength = 0d;
        for (int offset = 0; offset < count; offset++)
        {
            CoarsePathPoint point = path[segment.StartIndex + offset];
            // Besides finiteness, a negative body clearance rejects the segment.
            if (point == null ||
                !NumericGuard.IsFinite(point.X) ||
                !NumericGuard.IsFinite(point.Y) ||
                !NumericGuard.IsFinite(point.Heading) ||
                !NumericGuard.IsFinite(point.UnwrappedHeading) ||
                !NumericGuard.IsFinite(point.VehicleCurvature) ||
                !NumericGuard.IsFinite(point.BodyClearance) ||
                point.BodyClearance < 0d)
            {
                reason = "粗路径点包含非法数值。";
                return false;
            }

            if (previous != null)
            {
                double dx = point.X - previous.X;
                double dy = point.Y - previous.Y;
                double step = Math.Sqrt((dx * dx) + (dy * dy));
                // Example: points at x = 0, 0, 1 give arcs 0, 0, 1 with kept true, false, true.
                if (step <= DuplicateToleranceMeters)
                {
                    arcLengths[offset] = arcLength;
                    continue;
                }

                arcLength += step;
            }

            // The first point always lands here with arc 0, since previous is still null.
            arcLengths[offset] = arcLength;
            kept[offset] = true;
            previous = point;
        }

        return true;
    }
}
