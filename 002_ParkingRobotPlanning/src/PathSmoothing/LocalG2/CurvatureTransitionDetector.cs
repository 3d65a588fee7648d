using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// Finds the vehicle-curvature steps of the raw coarse path. Raw point k carries the curvature of
/// the arc that ends at it, so a step between the arcs meeting at point k is reported at the pose of
/// point k, with the arc before it on the left and the arc after it on the right. The first point of
/// the first segment carries the vehicle's start curvature, so a steering step at the start is
/// found too. Steps across a gear switch are not transitions. Arc lengths are those of the
/// prepared segment.
/// </summary>
internal sealed class CurvatureTransitionDetector
{
    internal bool TryDetect(
        PathSmoothingRequest request,
        double maximumCurvaturePerMeter,
        LocalG2OptionsSnapshot options,
        out IReadOnlyList<CurvatureTransition> transitions,
        out string reason)
    {
        transitions = Array.Empty<CurvatureTransition>();
        reason = string.Empty;
        if (request == null || options == null || !NumericGuard.IsPositiveFinite(maximumCurvaturePerMeter))
        {
            reason = "曲率跳变检测输入无效。";
            return false;
        }

        double threshold = Math.Max(
            options.AbsoluteCurvatureJumpFloorPerMeter,
            options.CurvatureJumpRatioOfMaximum * maximumCurvaturePerMeter);
        IReadOnlyList<CoarsePathPoint> path = request.CoarsePath;
        var found = new List<CurvatureTransition>();
        for (int segmentIndex = 0; segmentIndex < request.Segments.Count; segmentIndex++)
        {
            PathSegment segment = request.Segments[segmentIndex];
            if (segment == null || segment.StartIndex < 0 || segment.EndIndex >= path.Count || segment.StartIndex > segment.EndIndex)
            {
                reason = "粗路径方向段索引无效。";
                return false;
            }

            // Arc lengths follow the preprocessor, so a transition sits exactly where the
            // prepared segment has the same pose.
            if (!PathSmoothingPreprocessor.TryGetLocalArcLengths(path, segment, out double[] arcLengths, out _, out reason))
            {
                return false;
            }

            for (int index = segment.StartIndex; index < segment.EndIndex; index++)
            {
                CoarsePathPoint left = path[index];
                CoarsePathPoint right = path[index + 1];
                if (!NumericGuard.IsFinite(left.VehicleCurvature) || !NumericGuard.IsFinite(right.VehicleCurvature))
                {
                    reason = "粗路径点曲率包含非法数值。";
                    return false;
                }

                if (Math.Abs(right.VehicleCurvature - left.VehicleCurvature) <= threshold)
                {
                    continue;
                }

                found.Add(new CurvatureTransition(
                    segmentIndex,
                    index - segment.StartIndex,
                    index + 1 - segment.StartIndex,
                    arcLengths[index - segment.StartIndex],
                    left.X,
                    left.Y,
                    left.Heading,
                    left.VehicleCurvature,
                    right.VehicleCurvature));
            }
        }

        transitions = found.AsReadOnly();
        return true;
    }
}
