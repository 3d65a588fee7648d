/*
 * Describes one run of consecutive path points that share a travel direction, given by inclusive
 * start and end indices into the point list. The flags say whether each end sits at a gear switch.
 */
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.PathSmoothing
{
    public sealed class SmoothedPathSegment
    {
        public SmoothedPathSegment(
            int segmentIndex,
            TravelDirection direction,
            int startIndex,
            int endIndex,
            bool startsAtGearSwitch,
            bool endsAtGearSwitch)
        {
            SegmentIndex = segmentIndex;
            Direction = direction;
            StartIndex = startIndex;
            EndIndex = endIndex;
            StartsAtGearSwitch = startsAtGearSwitch;
            EndsAtGearSwitch = endsAtGearSwitch;
        }

        public int SegmentIndex { get; }

        public TravelDirection Direction { get; }

        /// <summary>
        /// The validator requires the segments to cover the point list in order: each StartIndex
        /// follows the previous EndIndex with no gaps or overlaps.
        /// </summary>
        public int StartIndex { get; }

        public int EndIndex { get; }

        public bool StartsAtGearSwitch { get; }

        public bool EndsAtGearSwitch { get; }
    }
}
