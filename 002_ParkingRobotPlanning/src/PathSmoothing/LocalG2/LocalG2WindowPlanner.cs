using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// Groups curvature transitions into regions and gives each region its window variants.
/// Transitions of one segment no farther apart than the minimum window length share a region.
/// Each variant extends the same half length before the first and after the last transition
/// (preferred, then minimum, then maximum window length), clipped to the segment and to half the
/// gap to the neighbouring regions, so windows of different regions never overlap.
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
                transition.LocalArcLengthMeters - previous.LocalArcLengthMeters <= options.MinimumWindowLengthMeters)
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

            var variants = new List<LocalG2WindowVariant>();
            double spanStart = double.PositiveInfinity;
            double spanEnd = double.NegativeInfinity;
            foreach (double length in new[] { options.PreferredWindowLengthMeters, options.MinimumWindowLengthMeters, options.MaximumWindowLengthMeters })
            {
                double start = Math.Max(lowest, first - (length / 2d));
                double end = Math.Min(highest, last + (length / 2d));
                if (end - start <= ArcToleranceMeters || Contains(variants, start, end))
                {
                    continue;
                }

                variants.Add(new LocalG2WindowVariant(variants.Count, start, end, first - start, end - last));
                spanStart = Math.Min(spanStart, start);
                spanEnd = Math.Max(spanEnd, end);
            }

            if (variants.Count > 0)
            {
                planned.Add(new LocalG2SmoothingRegion(segment.SegmentIndex, cluster.ToArray(), spanStart, spanEnd, variants));
            }
        }

        regions = planned.AsReadOnly();
        return true;
    }

    private static bool Contains(List<LocalG2WindowVariant> variants, double start, double end)
    {
        foreach (LocalG2WindowVariant variant in variants)
        {
            if (Math.Abs(variant.StartArcLengthMeters - start) <= ArcToleranceMeters &&
                Math.Abs(variant.EndArcLengthMeters - end) <= ArcToleranceMeters)
            {
                return true;
            }
        }

        return false;
    }
}
