/*
 * Value identity of a rolling planning cycle: map snapshot, coordinate frame, reference path,
 * vehicle state sequence, previous trajectory and segment index. Equals and GetHashCode use the
 * same six fields, comparing strings ordinally. The coordinator stores an identity with each
 * submitted cycle and compares against it when the cycle finishes.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class PlanningCycleIdentity : IEquatable<PlanningCycleIdentity>
    {
        /// <summary>
        /// A null mapSnapshotId passes, because a lifted comparison with null is false, so only
        /// negative values throw. A null coordinateFrameId is kept as null, while a null
        /// previousTrajectoryId becomes empty, so null and "" compare equal for that field.
        /// </summary>
        public PlanningCycleIdentity(
            long? mapSnapshotId,
            string referencePathId,
            long vehicleStateSequenceId,
            string previousTrajectoryId,
            int segmentIndex,
            string coordinateFrameId = null)
        {
            if (mapSnapshotId < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(mapSnapshotId));
            }
            if (string.IsNullOrWhiteSpace(referencePathId))
            {
                throw new ArgumentException(
                    "A reference path ID is required.",
                    nameof(referencePathId));
            }
            if (vehicleStateSequenceId < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(vehicleStateSequenceId));
            }
            if (segmentIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(segmentIndex));
            }

            MapSnapshotId = mapSnapshotId;
            CoordinateFrameId = coordinateFrameId;
            ReferencePathId = referencePathId;
            VehicleStateSequenceId = vehicleStateSequenceId;
            PreviousTrajectoryId = previousTrajectoryId ?? string.Empty;
            SegmentIndex = segmentIndex;
        }

        public long? MapSnapshotId { get; }
        public string CoordinateFrameId { get; }
        public string ReferencePathId { get; }
        public long VehicleStateSequenceId { get; }
        public string PreviousTrajectoryId { get; }
        public int SegmentIndex { get; }

        public static PlanningCycleIdentity FromRequest(EmPlanningRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Either a map or a trusted path is enough. Without a map the snapshot ID is null, and
            // without a trusted path the frame ID is null.
            if (request.Map == null && request.TrustedPath == null)
            {
                throw new ArgumentException(
                    "A planning map is required for a rolling cycle.",
                    nameof(request));
            }
            if (request.VehicleState == null)
            {
                throw new ArgumentException(
                    "A vehicle state is required for a rolling cycle.",
                    nameof(request));
            }

            return new PlanningCycleIdentity(
                request.Map?.SnapshotId,
                request.ReferencePathId,
                request.VehicleState.SequenceId,
                request.PreviousTrajectoryId,
                request.SegmentIndex,
                request.TrustedPath?.CoordinateFrameId);
        }

        public bool Equals(PlanningCycleIdentity other)
        {
            return other != null &&
                MapSnapshotId == other.MapSnapshotId &&
                string.Equals(CoordinateFrameId, other.CoordinateFrameId, StringComparison.Ordinal) &&
                string.Equals(ReferencePathId, other.ReferencePathId, StringComparison.Ordinal) &&
                VehicleStateSequenceId == other.VehicleStateSequenceId &&
                string.Equals(PreviousTrajectoryId, other.PreviousTrajectoryId, StringComparison.Ordinal) &&
                SegmentIndex == other.SegmentIndex;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PlanningCycleIdentity);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null snapshot ID hashes as 0; unchecked lets the multiply-and-xor chain wrap
                // on overflow instead of throwing.
                int hash = MapSnapshotId.GetHashCode();
                // The frame ID is the only string that can still be null here, so it alone needs
                // the null branch before StringComparer.Ordinal.GetHashCode.
                hash = hash * 397 ^ (CoordinateFrameId == null
                    ? 0
                    : StringComparer.Ordinal.GetHashCode(CoordinateFrameId));
                hash = hash * 397 ^ StringComparer.Ordinal.GetHashCode(ReferencePathId);
                hash = hash * 397 ^ VehicleStateSequenceId.GetHashCode();
                hash = hash * 397 ^ StringComparer.Ordinal.GetHashCode(PreviousTrajectoryId);
                hash = hash * 397 ^ SegmentIndex;
                return hash;
            }
        }
    }
}
