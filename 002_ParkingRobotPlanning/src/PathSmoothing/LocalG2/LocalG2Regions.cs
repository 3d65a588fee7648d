using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// A step in vehicle curvature between two neighbouring raw points of one direction segment. The
/// pose is where the step happens; the arc length is local to the segment. The two point indices
/// are taken and not kept.
/// </summary>
internal sealed class CurvatureTransition
{
    internal CurvatureTransition(
        int segmentIndex,
        int leftPointIndex,
        int rightPointIndex,
        double localArcLengthMeters,
        double x,
        double y,
        double vehicleHeadingRadians,
        double leftVehicleCurvaturePerMeter,
        double rightVehicleCurvaturePerMeter)
    {
        SegmentIndex = segmentIndex;
        LocalArcLengthMeters = localArcLengthMeters;
        X = x;
        Y = y;
        VehicleHeadingRadians = vehicleHeadingRadians;
        LeftVehicleCurvaturePerMeter = leftVehicleCurvaturePerMeter;
        RightVehicleCurvaturePerMeter = rightVehicleCurvaturePerMeter;
    }

    internal int SegmentIndex { get; }

    internal double LocalArcLengthMeters { get; }

    internal double X { get; }

    internal double Y { get; }

    internal double VehicleHeadingRadians { get; }

    internal double LeftVehicleCurvaturePerMeter { get; }

    internal double RightVehicleCurvaturePerMeter { get; }
}

/// <summary>
/// One window [start, end] (segment-local arc) tried for a region. Left is measured from the start
/// to the first transition, right from the last transition to the end. The variant index is taken
/// and not kept.
/// </summary>
internal sealed class LocalG2WindowVariant
{
    internal LocalG2WindowVariant(
        int variantIndex,
        double startArcLengthMeters,
        double endArcLengthMeters,
        double leftWindowLengthMeters,
        double rightWindowLengthMeters)
    {
        StartArcLengthMeters = startArcLengthMeters;
        EndArcLengthMeters = endArcLengthMeters;
        LeftWindowLengthMeters = leftWindowLengthMeters;
        RightWindowLengthMeters = rightWindowLengthMeters;
    }

    internal double StartArcLengthMeters { get; }

    internal double EndArcLengthMeters { get; }

    internal double LeftWindowLengthMeters { get; }

    internal double RightWindowLengthMeters { get; }
}

/// <summary>
/// Transitions of one segment smoothed together (from the planner one: the net step of a group of
/// raw transitions, on the window end), with the span every variant stays inside and the window
/// variants to try (the first one is the reported window).
/// </summary>
internal sealed class LocalG2SmoothingRegion
{
    internal LocalG2SmoothingRegion(
        int segmentIndex,
        IReadOnlyList<CurvatureTransition> transitions,
        double startArcLengthMeters,
        double endArcLengthMeters,
        IReadOnlyList<LocalG2WindowVariant> windowVariants)
    {
        SegmentIndex = segmentIndex;
        Transitions = new ReadOnlyCollection<CurvatureTransition>(new List<CurvatureTransition>(transitions ?? Array.Empty<CurvatureTransition>()));
        StartArcLengthMeters = startArcLengthMeters;
        EndArcLengthMeters = endArcLengthMeters;
        WindowVariants = new ReadOnlyCollection<LocalG2WindowVariant>(new List<LocalG2WindowVariant>(windowVariants ?? Array.Empty<LocalG2WindowVariant>()));
    }

    internal int SegmentIndex { get; }

    internal IReadOnlyList<CurvatureTransition> Transitions { get; }

    internal double StartArcLengthMeters { get; }

    internal double EndArcLengthMeters { get; }

    internal IReadOnlyList<LocalG2WindowVariant> WindowVariants { get; }
}

/// <summary>
/// Orders regions for splicing: segments ascending, and within a segment from the back of the
/// segment to the front, so a splice that changes length never moves the arcs of a region still to
/// come. Equal starts keep their input order. The input list is not changed.
/// </summary>
internal sealed class LocalG2RegionWorkOrder
{
    internal bool TryCreate(
        IReadOnlyList<LocalG2SmoothingRegion> regions,
        out IReadOnlyList<LocalG2SmoothingRegion> ordered,
        out string reason)
    {
        ordered = Array.Empty<LocalG2SmoothingRegion>();
        reason = string.Empty;
        if (regions == null)
        {
            reason = "局部 G2 区域列表为空。";
            return false;
        }

        var entries = new List<(LocalG2SmoothingRegion Region, int Index)>(regions.Count);
        for (int index = 0; index < regions.Count; index++)
        {
            LocalG2SmoothingRegion region = regions[index];
            if (region == null || region.Transitions.Count == 0)
            {
                reason = "局部 G2 区域为空或不含曲率跳变。";
                return false;
            }

            foreach (CurvatureTransition transition in region.Transitions)
            {
                if (transition == null || transition.SegmentIndex != region.SegmentIndex)
                {
                    reason = "局部 G2 区域的曲率跳变不属于该区域所在方向段。";
                    return false;
                }
            }

            entries.Add((region, index));
        }

        entries.Sort((left, right) =>
        {
            int result = left.Region.SegmentIndex.CompareTo(right.Region.SegmentIndex);
            if (result != 0)
            {
                return result;
            }

            result = right.Region.StartArcLengthMeters.CompareTo(left.Region.StartArcLengthMeters);
            return result != 0 ? result : left.Index.CompareTo(right.Index);
        });
        var list = new List<LocalG2SmoothingRegion>(entries.Count);
        foreach ((LocalG2SmoothingRegion region, int _) in entries)
        {
            list.Add(region);
        }

        ordered = list.AsReadOnly();
        return true;
    }
}
