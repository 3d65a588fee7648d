using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// Groups curvature transitions into regions, one window each. A transition within the preferred
/// window length of the previous one joins its region while the region spans no more than the
/// maximum window length. The window reaches past the first and the last transition by a quarter
/// of the region's span (a quintic across a curvature bump peaks at 1.5 times its mean curvature,
/// so it needs half as much length again to stay within the raw curvature), at least half the
/// minimum and at most half the preferred window length, clipped to the segment and to half the
/// gap to the neighbouring regions, so windows of different regions never overlap.
/// The builder puts a node at every region transition inside the window, at the raw pose and with
/// a curvature between the transition's two raw values; from the raw pose the candidate must then
/// first bend the other way, which the evaluator's curvature-range gate rejects. So a region
/// carries one transition, on the window end: the net step from the curvature before its first
/// transition to the curvature after its last, which the builder spans with one quintic.
/// </summary>
internal sealed class LocalG2WindowPlanner
{
    private const double ArcToleranceMeters = 1e-9;

    internal bool TryPlan(
        PreparedPath preparedPath,
        IReadOnlyList<CurvatureTransition> transitions,
        LocalG2OptionsSnapshot options,
        out IReadOnlyList<LocalG2SmoothingRegion> regions,
        out string reason)
    {
        regions = Array.Empty<LocalG2SmoothingRegion>();
        reason = string.Empty;
        if (preparedPath == null || transitions == null || options == null)
        {
            reason = "局部 G2 窗口规划输入无效。";
            return false;
        }

        var clusters = new List<List<CurvatureTransition>>();
        for (int index = 0; index < transitions.Count; index++)
        {
            CurvatureTransition transition = transitions[index];
            if (transition == null ||
                transition.SegmentIndex < 0 ||
                transition.SegmentIndex >= preparedPath.Segments.Count ||
                !NumericGuard.IsFinite(transition.LocalArcLengthMeters))
            {
                reason = "曲率跳变不属于任何方向段。";
                return false;
            }

            List<CurvatureTransition>? current = clusters.Count == 0 ? null : clusters[clusters.Count - 1];
            CurvatureTransition? previous = current?[current.Count - 1];
            if (previous != null && previous.SegmentIndex == transition.SegmentIndex &&
                transition.LocalArcLengthMeters < previous.LocalArcLengthMeters)
            {
                reason = "曲率跳变未按弧长排序。";
                return false;
            }

            if (previous != null &&
                previous.SegmentIndex == transition.SegmentIndex &&
                transition.LocalArcLengthMeters - previous.LocalArcLengthMeters <= options.PreferredWindowLengthMeters &&
                transition.LocalArcLengthMeters - current![0].LocalArcLengthMeters <= options.MaximumWindowLengthMeters)
            {
                current!.Add(transition);
            }
            else
            {
                clusters.Add(new List<CurvatureTransition> { transition });
            }
        }

        var planned = new List<LocalG2SmoothingRegion>();
        for (int index = 0; index < clusters.Count; index++)
        {
            List<CurvatureTransition> cluster = clusters[index];
            PreparedDirectionSegment segment = preparedPath.Segments[cluster[0].SegmentIndex];
            double segmentLength = segment.Points.Count == 0 ? 0d : segment.Points[segment.Points.Count - 1].ArcLength;
            double first = Math.Max(0d, cluster[0].LocalArcLengthMeters);
            double last = Math.Min(segmentLength, cluster[cluster.Count - 1].LocalArcLengthMeters);
            double lowest = 0d;
            double highest = segmentLength;
            if (index > 0 && clusters[index - 1][0].SegmentIndex == segment.SegmentIndex)
            {
                List<CurvatureTransition> before = clusters[index - 1];
                lowest = (before[before.Count - 1].LocalArcLengthMeters + first) / 2d;
            }

            if (index < clusters.Count - 1 && clusters[index + 1][0].SegmentIndex == segment.SegmentIndex)
            {
                highest = (last + clusters[index + 1][0].LocalArcLengthMeters) / 2d;
            }

            double reach = Math.Clamp(
                (last - first) / 4d,
                options.MinimumWindowLengthMeters / 2d,
                options.PreferredWindowLengthMeters / 2d);
            double start = Math.Max(lowest, first - reach);
            double end = Math.Min(highest, last + reach);
            if (end - start <= ArcToleranceMeters)
            {
                continue;
            }

            if (!PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, end, out SmoothingPoint2D endPoint, out reason))
            {
                return false;
            }

            var net = new CurvatureTransition(
                segment.SegmentIndex,
                0,
                0,
                end,
                endPoint.X,
                endPoint.Y,
                endPoint.Heading,
                cluster[0].LeftVehicleCurvaturePerMeter,
                cluster[cluster.Count - 1].RightVehicleCurvaturePerMeter);
            planned.Add(new LocalG2SmoothingRegion(
                segment.SegmentIndex,
                new[] { net },
                start,
                end,
                new[] { new LocalG2WindowVariant(0, start, end, first - start, end - last) }));
        }

        regions = planned.AsReadOnly();
        return true;
    }
}
