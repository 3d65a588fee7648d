using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.PathSmoothing
{
    /// <summary>
    /// One prepared vertex of a direction segment. ArcLength is local to its segment (0 at the
    /// segment start); Heading is the vehicle heading, UnwrappedHeading its continuous form.
    /// </summary>
    public sealed class SmoothingPoint2D
    {
        public SmoothingPoint2D(
            double xMeters,
            double yMeters,
            double arcLengthMeters,
            double headingRadians,
            double unwrappedHeadingRadians,
            double bodyClearanceMeters,
            bool isGearSwitchPoint,
            SmoothedPathPointSource source)
        {
            X = xMeters;
            Y = yMeters;
            ArcLength = arcLengthMeters;
            Heading = headingRadians;
            UnwrappedHeading = unwrappedHeadingRadians;
            BodyClearance = bodyClearanceMeters;
            IsGearSwitchPoint = isGearSwitchPoint;
            Source = source;
        }

        public double X { get; }

        public double Y { get; }

        public double ArcLength { get; }

        public double Heading { get; }

        public double UnwrappedHeading { get; }

        public double BodyClearance { get; }

        public bool IsGearSwitchPoint { get; }

        public SmoothedPathPointSource Source { get; }
    }

    /// <summary>
    /// The vertices of one travel direction, in driving order, with segment-local arc lengths.
    /// StartVehicleCurvaturePerMeter is the steering curvature the vehicle holds at the segment
    /// start, when it is known (first segment only).
    /// </summary>
    public sealed class PreparedDirectionSegment
    {
        public PreparedDirectionSegment(
            int segmentIndex,
            TravelDirection direction,
            IReadOnlyList<SmoothingPoint2D> points,
            bool startsAtGearSwitch,
            bool endsAtGearSwitch,
            double? startVehicleCurvaturePerMeter = null)
        {
            SegmentIndex = segmentIndex;
            Direction = direction;
            Points = new ReadOnlyCollection<SmoothingPoint2D>(new List<SmoothingPoint2D>(points ?? Array.Empty<SmoothingPoint2D>()));
            StartsAtGearSwitch = startsAtGearSwitch;
            EndsAtGearSwitch = endsAtGearSwitch;
            StartVehicleCurvaturePerMeter = startVehicleCurvaturePerMeter;
        }

        public int SegmentIndex { get; }

        public TravelDirection Direction { get; }

        public IReadOnlyList<SmoothingPoint2D> Points { get; }

        public bool StartsAtGearSwitch { get; }

        public bool EndsAtGearSwitch { get; }

        public double? StartVehicleCurvaturePerMeter { get; }

        public double LengthMeters => Points.Count == 0 ? 0d : Points[Points.Count - 1].ArcLength;
    }

    /// <summary>
    /// A path split into direction segments, ready for Local G2 smoothing. Points holds every
    /// segment's vertices in order (a gear-switch pose appears once per segment).
    /// </summary>
    public sealed class PreparedPath
    {
        public PreparedPath(IReadOnlyList<PreparedDirectionSegment> segments)
        {
            var copied = new List<PreparedDirectionSegment>(segments ?? Array.Empty<PreparedDirectionSegment>());
            Segments = new ReadOnlyCollection<PreparedDirectionSegment>(copied);
            var points = new List<SmoothingPoint2D>();
            foreach (PreparedDirectionSegment segment in copied)
            {
                if (segment != null)
                {
                    points.AddRange(segment.Points);
                }
            }

            Points = new ReadOnlyCollection<SmoothingPoint2D>(points);
        }

        public IReadOnlyList<PreparedDirectionSegment> Segments { get; }

        public IReadOnlyList<SmoothingPoint2D> Points { get; }
    }
}
