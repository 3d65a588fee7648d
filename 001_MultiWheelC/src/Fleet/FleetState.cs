/*
 * Holds immutable value types for fleet state estimation: a fleet-level pose and twist sample, a
 * per-member input sample, a per-member layout error, and a result wrapper. Each struct
 * constructor rejects non-finite or negative inputs through NumericGuard, rejects non-positive
 * vehicle IDs, and stores yaw values after normalizing them with AngleMath.NormalizeRadians.
 * FleetState also derives the fleet-frame twist from the world twist by transforming through the
 * inverse of its stored pose. FleetStateEstimateResult can only be created through its Available
 * and Unavailable factories, which keep the availability flag, the state and the member errors
 * consistent.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>
    /// 车队级状态样本。
    /// 同时保存车队坐标系原点处在世界坐标系和车队坐标系下的速度。
    /// </summary>
    public readonly struct FleetState
    {
        public FleetState(
            double sampleTimestampSeconds,
            Pose2D fleetPoseInWorld,
            Twist2D twistAtFleetOriginInWorld,
            bool hasValidVelocityEstimate)
        {
            // The world twist is validated even when the estimate is flagged invalid, so a false
            // flag does not excuse non-finite input.
            NumericGuard.EnsureFiniteNonNegative(
                sampleTimestampSeconds,
                nameof(sampleTimestampSeconds));
            NumericGuard.EnsureFinite(fleetPoseInWorld, nameof(fleetPoseInWorld));
            NumericGuard.EnsureFinite(
                twistAtFleetOriginInWorld,
                nameof(twistAtFleetOriginInWorld));

            SampleTimestampSeconds = sampleTimestampSeconds;
            // The yaw is normalized before the inverse transform below, so the fleet-frame twist
            // is derived from the same pose that is stored.
            FleetPoseInWorld = new Pose2D(
                fleetPoseInWorld.XMeters,
                fleetPoseInWorld.YMeters,
                AngleMath.NormalizeRadians(fleetPoseInWorld.YawRadians));
            HasValidVelocityEstimate = hasValidVelocityEstimate;
            // When the estimate is invalid, the supplied twist is discarded, and the fleet-frame
            // twist is then derived from the zero twist.
            TwistAtFleetOriginInWorld = hasValidVelocityEstimate
                ? twistAtFleetOriginInWorld
                : Twist2D.Zero;

            // The fleet-frame twist depends on both the stored pose and the stored world twist, so
            // the assignments above must come first.
            var worldToFleet = FrameTransform2D.Inverse(FleetPoseInWorld);
            TwistAtFleetOriginInFleet = FrameTransform2D
                .TransformTwistAtSamePoint(worldToFleet, TwistAtFleetOriginInWorld);
        }

        public double SampleTimestampSeconds { get; }

        public Pose2D FleetPoseInWorld { get; }

        public Twist2D TwistAtFleetOriginInWorld { get; }

        public Twist2D TwistAtFleetOriginInFleet { get; }

        /// <summary>
        /// 车队原点速度估计的有效性。
        /// 为假时 <see cref="TwistAtFleetOriginInWorld"/> 和
        /// <see cref="TwistAtFleetOriginInFleet"/> 均为零元速度，禁止下游据此做瞬时速度控制。
        /// </summary>
        public bool HasValidVelocityEstimate { get; }
    }

    /// <summary>
    /// 单个成员车用于车队状态估计的状态样本。
    /// </summary>
    public readonly struct FleetMemberStateSample
    {
        public FleetMemberStateSample(
            int vehicleId,
            double sampleTimestampSeconds,
            Pose2D poseInWorld,
            Twist2D twistAtVehicleOriginInWorld,
            bool isStateAvailable,
            bool hasValidVelocityEstimate)
        {
            // Vehicle IDs must be strictly positive; zero and negative values throw. A
            // default-initialized struct bypasses this check and carries ID zero.
            if (vehicleId <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(vehicleId),
                    "编队成员车号必须大于零。");
            }

            NumericGuard.EnsureFiniteNonNegative(
                sampleTimestampSeconds,
                nameof(sampleTimestampSeconds));
            NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
            NumericGuard.EnsureFinite(
                twistAtVehicleOriginInWorld,
                nameof(twistAtVehicleOriginInWorld));

            VehicleId = vehicleId;
            SampleTimestampSeconds = sampleTimestampSeconds;
            PoseInWorld = new Pose2D(
                poseInWorld.XMeters,
                poseInWorld.YMeters,
                AngleMath.NormalizeRadians(poseInWorld.YawRadians));
            // Unlike FleetState, the twist is stored as given even when the estimate is flagged
            // invalid, so readers must check HasValidVelocityEstimate before using it.
            TwistAtVehicleOriginInWorld = twistAtVehicleOriginInWorld;
            // Availability and velocity validity are independent flags; a sample can be available
            // while lacking a usable velocity.
            IsStateAvailable = isStateAvailable;
            HasValidVelocityEstimate = hasValidVelocityEstimate;
        }

        public int VehicleId { get; }

        public double SampleTimestampSeconds { get; }

        public Pose2D PoseInWorld { get; }

        public Twist2D TwistAtVehicleOriginInWorld { get; }

        public bool IsStateAvailable { get; }

        /// <summary>
        /// 车辆原点速度估计的有效性。
        /// 仅当为真时，<see cref="TwistAtVehicleOriginInWorld"/>才能作为车辆在世界坐标系下
        /// 原点速度处的有效值使用。
        /// </summary>
        public bool HasValidVelocityEstimate { get; }
    }

    /// <summary>
    /// 实测车辆相对理论编队布局的位置误差。
    /// 位姿为实测车辆位姿在理论车辆坐标系下的表示。
    /// </summary>
    public readonly struct FleetMemberLayoutError
    {
        public FleetMemberLayoutError(
            int vehicleId,
            Pose2D actualPoseInExpectedVehicleFrame)
        {
            if (vehicleId <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(vehicleId),
                    "编队成员车号必须大于零。");
            }

            NumericGuard.EnsureFinite(
                actualPoseInExpectedVehicleFrame,
                nameof(actualPoseInExpectedVehicleFrame));

            VehicleId = vehicleId;
            // Only the yaw is normalized; the position error components are kept as given.
            ActualPoseInExpectedVehicleFrame = new Pose2D(
                actualPoseInExpectedVehicleFrame.XMeters,
                actualPoseInExpectedVehicleFrame.YMeters,
                AngleMath.NormalizeRadians(
                    actualPoseInExpectedVehicleFrame.YawRadians));
        }

        public int VehicleId { get; }

        public Pose2D ActualPoseInExpectedVehicleFrame { get; }
    }

    /// <summary>
    /// 车队状态估计结果。
    /// </summary>
    public sealed class FleetStateEstimateResult
    {
        /// <summary>
        /// Private so results come only from the two factories, which pair IsAvailable with a
        /// non-null or null State.
        /// </summary>
        private FleetStateEstimateResult(
            bool isAvailable,
            FleetState? state,
            System.Collections.Generic.IReadOnlyList<FleetMemberLayoutError> memberErrors,
            string unavailableReason)
        {
            IsAvailable = isAvailable;
            State = state;
            MemberErrors = memberErrors;
            UnavailableReason = unavailableReason;
        }

        public bool IsAvailable { get; }

        public FleetState? State { get; }

        public System.Collections.Generic.IReadOnlyList<FleetMemberLayoutError> MemberErrors { get; }

        public string UnavailableReason { get; }

        /// <summary>
        /// A shared empty list for unavailable results, so MemberErrors is never null.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<FleetMemberLayoutError> EmptyMemberErrors =
            Array.AsReadOnly(Array.Empty<FleetMemberLayoutError>());

        internal static FleetStateEstimateResult Available(
            FleetState state,
            FleetMemberLayoutError[] memberErrors)
        {
            // Array.AsReadOnly wraps the caller's array without copying, so the array must not be
            // modified after this call.
            return new FleetStateEstimateResult(
                true,
                state,
                Array.AsReadOnly(memberErrors),
                string.Empty);
        }

        internal static FleetStateEstimateResult Unavailable(string reason)
        {
            // A null reason is stored as an empty string, so UnavailableReason is never null.
            return new FleetStateEstimateResult(
                false,
                null,
                EmptyMemberErrors,
                reason ?? string.Empty);
        }
    }
}
