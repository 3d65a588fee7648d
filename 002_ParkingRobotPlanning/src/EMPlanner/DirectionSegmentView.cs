using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.PathSmoothing;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// End of a direction segment or of a planning window, in segment-local S. The source path S is
/// taken and not kept.
/// </summary>
public sealed class ReferenceBoundary
{
    public ReferenceBoundary(
        int segmentIndex,
        double segmentLocalS,
        EmBoundaryType boundaryType,
        double sourceArcLength)
    {
        SegmentIndex = segmentIndex;
        SegmentLocalS = segmentLocalS;
        BoundaryType = boundaryType;
    }

    public int SegmentIndex { get; }

    public double SegmentLocalS { get; }

    public EmBoundaryType BoundaryType { get; }
}

/// <summary>
/// One single-direction stretch of the reference path as Frenet reference points with
/// segment-local S starting at 0.
/// </summary>
public sealed class DirectionSegmentView
{
    public DirectionSegmentView(
        int segmentIndex,
        TravelDirection direction,
        IReadOnlyList<FrenetReferencePoint> referencePoints,
        IReadOnlyList<SmoothedPathPoint> points,
        double sourceStartArcLength,
        EmBoundaryType endBoundaryType)
    {
        if (referencePoints is null || referencePoints.Count < 2)
        {
            throw new ArgumentException("A direction segment needs at least two reference points.", nameof(referencePoints));
        }

        SegmentIndex = segmentIndex;
        Direction = direction;
        ReferencePoints = new ReadOnlyCollection<FrenetReferencePoint>(new List<FrenetReferencePoint>(referencePoints));
        Points = new ReadOnlyCollection<SmoothedPathPoint>(
            points is null ? new List<SmoothedPathPoint>() : new List<SmoothedPathPoint>(points));
        SourceStartArcLength = sourceStartArcLength;
        LengthMeters = referencePoints[referencePoints.Count - 1].ReferenceS;
        EndBoundary = new ReferenceBoundary(segmentIndex, LengthMeters, endBoundaryType,
            sourceStartArcLength + LengthMeters);
    }

    public int SegmentIndex { get; }

    public TravelDirection Direction { get; }

    public IReadOnlyList<FrenetReferencePoint> ReferencePoints { get; }

    /// <summary>
    /// The smoothed path points this view was built from (empty for trusted geometry).
    /// </summary>
    public IReadOnlyList<SmoothedPathPoint> Points { get; }

    public double SourceStartArcLength { get; }

    public double LengthMeters { get; }

    public ReferenceBoundary EndBoundary { get; }

    /// <summary>
    /// Trusted geometry is one segment that starts at S = 0 and ends at the goal.
    /// </summary>
    public static DirectionSegmentView FromTrustedPoints(IReadOnlyList<FrenetReferencePoint> points)
    {
        if (points is null || points.Count < 2)
        {
            throw new ArgumentException("Trusted geometry needs at least two points.", nameof(points));
        }

        return new DirectionSegmentView(0, points[0].Direction, points, null, 0.0, EmBoundaryType.Goal);
    }

    public override string ToString()
    {
        return "segment " + SegmentIndex + " " + Direction + " length " + LengthMeters.ToString("0.###") + " m";
    }
}

/// <summary>
/// Splits a smoothed path into one view per direction segment. Every segment but the last ends at
/// a gear switch; the last ends at the goal.
/// </summary>
internal static class ReferencePathSegmenter
{
    public static IReadOnlyList<DirectionSegmentView> Create(PathSmoothingResult path)
    {
        if (path?.Path is null || path.Segments is null || path.Segments.Count == 0)
        {
            return Array.Empty<DirectionSegmentView>();
        }

        var views = new List<DirectionSegmentView>(path.Segments.Count);
        for (int segmentIndex = 0; segmentIndex < path.Segments.Count; segmentIndex++)
        {
            SmoothedPathSegment segment = path.Segments[segmentIndex];
            var source = new List<SmoothedPathPoint>();
            var reference = new List<FrenetReferencePoint>();
            double startArc = path.Path[segment.StartIndex].ArcLength;
            for (int index = segment.StartIndex; index <= segment.EndIndex; index++)
            {
                SmoothedPathPoint point = path.Path[index];
                double s = point.ArcLength - startArc;
                // Repeated samples (zero-length steps) would break strictly increasing S.
                if (reference.Count > 0 && s <= reference[reference.Count - 1].ReferenceS)
                {
                    continue;
                }

                source.Add(point);
                reference.Add(new FrenetReferencePoint(
                    s,
                    point.X,
                    point.Y,
                    point.Heading,
                    point.UnwrappedHeading,
                    segment.Direction,
                    point.GeometricCurvature,
                    point.VehicleCurvature,
                    point.VehicleCurvatureDerivative,
                    double.IsFinite(point.BodyClearance) ? point.BodyClearance : null));
            }

            if (reference.Count < 2)
            {
                continue;
            }

            views.Add(new DirectionSegmentView(
                segment.SegmentIndex,
                segment.Direction,
                reference,
                source,
                startArc,
                segmentIndex < path.Segments.Count - 1 ? EmBoundaryType.GearSwitchApproach : EmBoundaryType.Goal));
        }

        return views;
    }
}

/// <summary>
/// Cuts the planning window out of a direction segment.
/// </summary>
internal static class ReferenceHorizonSlicer
{
    private const double BoundaryTolerance = 1e-12;

    public static ReferenceHorizonSlice Slice(DirectionSegmentView segment, double windowEndReferenceS)
    {
        if (segment is null)
        {
            throw new ArgumentNullException(nameof(segment));
        }

        if (windowEndReferenceS >= segment.LengthMeters - BoundaryTolerance)
        {
            return new ReferenceHorizonSlice(segment.EndBoundary);
        }

        double end = Math.Max(0.0, windowEndReferenceS);
        return new ReferenceHorizonSlice(new ReferenceBoundary(
            segment.SegmentIndex, end, EmBoundaryType.RollingSafetyStop, segment.SourceStartArcLength + end));
    }
}

internal sealed class ReferenceHorizonSlice
{
    public ReferenceHorizonSlice(ReferenceBoundary terminalBoundary)
    {
        TerminalBoundary = terminalBoundary;
    }

    public ReferenceBoundary TerminalBoundary { get; }
}
