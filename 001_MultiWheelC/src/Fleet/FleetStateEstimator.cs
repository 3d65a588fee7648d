/*
 * Estimates a fleet pose and twist from the world poses of member vehicles and a fleet layout.
 * First, the samples must match the layout one-to-one, and each sample is moved to the target time
 * by constant-velocity extrapolation. Each member's aligned pose is composed with the inverse of
 * its layout pose to give a candidate fleet pose. All candidates must agree pairwise within the
 * position and yaw limits. The candidates are then averaged, positions arithmetically and yaws as
 * a circular mean. If every member has a valid velocity, the member twists moved to the fleet
 * origin are averaged too. Finally, each member's pose is expressed in the frame it should occupy.
 * Data problems produce an Unavailable result with a reason. Null arguments and invalid numbers
 * throw instead.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>
    /// 从各成员车的世界坐标系实测位姿估计车队状态。
    /// </summary>
    public sealed class FleetStateEstimator
    {
        /// <summary>
        /// Samples up to 1 ns later than the target time are accepted, and offsets within 1 ns are
        /// not extrapolated.
        /// </summary>
        private const double TimestampToleranceSeconds = 1.0e-9;
        /// <summary>
        /// Below this length of the summed unit yaw vectors, the mean heading is treated as
        /// undefined.
        /// </summary>
        private const double MinimumCircularMeanMagnitude = 1.0e-12;

        /// <summary>
        /// Each limit must be finite and positive, and the yaw limit may not exceed π.
        /// </summary>
        private readonly double _maximumMemberStateAgeSeconds;
        private readonly double _maximumPositionDisagreementMeters;
        private readonly double _maximumYawDisagreementRadians;

        public FleetStateEstimator(
            double maximumMemberStateAgeSeconds,
            double maximumPositionDisagreementMeters,
            double maximumYawDisagreementRadians)
        {
            NumericGuard.EnsureFinitePositive(
                maximumMemberStateAgeSeconds,
                nameof(maximumMemberStateAgeSeconds));
            NumericGuard.EnsureFinitePositive(
                maximumPositionDisagreementMeters,
                nameof(maximumPositionDisagreementMeters));
            NumericGuard.EnsureFinitePositive(
                maximumYawDisagreementRadians,
                nameof(maximumYawDisagreementRadians));

            if (maximumYawDisagreementRadians > Math.PI)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumYawDisagreementRadians),
                    "车队候选航向差阈值不能大于π。");
            }

            _maximumMemberStateAgeSeconds = maximumMemberStateAgeSeconds;
            _maximumPositionDisagreementMeters = maximumPositionDisagreementMeters;
            _maximumYawDisagreementRadians = maximumYawDisagreementRadians;
        }

        public FleetStateEstimateResult Estimate(
            FleetLayout layout,
            IReadOnlyList<FleetMemberStateSample> memberStates,
            double targetTimestampSeconds)
        {
            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            if (memberStates == null)
            {
                throw new ArgumentNullException(nameof(memberStates));
            }

            NumericGuard.EnsureFiniteNonNegative(
                targetTimestampSeconds,
                nameof(targetTimestampSeconds));

            // The count check runs first. The later checks for unknown vehicles and duplicate IDs
            // are still needed, because equal counts alone do not guarantee one sample per layout
            // vehicle.
            if (memberStates.Count != layout.VehicleCount)
            {
                return FleetStateEstimateResult.Unavailable(
                    $"成员状态数量{memberStates.Count}与布局数量"
                    + $"{layout.VehicleCount}不一致。");
            }

            var indexedStates = new Dictionary<int, FleetMemberStateSample>(
                memberStates.Count);

            for (var i = 0; i < memberStates.Count; i++)
            {
                var memberState = memberStates[i];

                // Constructed samples already have positive IDs, so this catches
                // default-initialized samples with ID zero.
                if (memberState.VehicleId <= 0)
                {
                    return FleetStateEstimateResult.Unavailable(
                        $"第{i}个成员状态的车号无效。");
                }

                if (!layout.TryGetVehicle(memberState.VehicleId, out _))
                {
                    return FleetStateEstimateResult.Unavailable(
                        $"成员状态包含布局外车辆{memberState.VehicleId}。");
                }

                if (indexedStates.ContainsKey(memberState.VehicleId))
                {
                    return FleetStateEstimateResult.Unavailable(
                        $"成员状态包含重复车号{memberState.VehicleId}。");
                }

                indexedStates.Add(memberState.VehicleId, memberState);
            }

            // Entries follow the order of layout.Vehicles, not the input order, so member errors
            // come out in layout order.
            var alignedMembers = new AlignedMemberState[layout.VehicleCount];

            for (var i = 0; i < layout.Vehicles.Count; i++)
            {
                var vehicleLayout = layout.Vehicles[i];

                if (!indexedStates.TryGetValue(vehicleLayout.VehicleId, out var memberState))
                {
                    return FleetStateEstimateResult.Unavailable(
                        $"缺少车辆{vehicleLayout.VehicleId}的状态。");
                }

                // Any single member failing alignment makes the whole estimate unavailable; no
                // partial estimate is formed from the remaining members.
                var alignmentError = AlignMemberState(
                    memberState,
                    targetTimestampSeconds,
                    out var alignedPose);

                if (alignmentError != null)
                {
                    return FleetStateEstimateResult.Unavailable(alignmentError);
                }

                // The candidate is the fleet pose this member would imply if it sat exactly at its
                // layout pose.
                var candidateFleetPose = FrameTransform2D.Compose(
                    alignedPose,
                    FrameTransform2D.Inverse(vehicleLayout.PoseInFleet));

                alignedMembers[i] = new AlignedMemberState(
                    vehicleLayout,
                    memberState,
                    alignedPose,
                    candidateFleetPose);
            }

            // Disagreement is checked before averaging, so one inconsistent member cannot be
            // silently averaged into the result.
            var candidateError = FindCandidateDisagreement(alignedMembers);
            if (candidateError != null)
            {
                return FleetStateEstimateResult.Unavailable(candidateError);
            }

            if (!TryAverageCandidateFleetPose(alignedMembers, out var fleetPose))
            {
                return FleetStateEstimateResult.Unavailable(
                    "成员候选航向无法形成唯一的车队平均航向。");
            }

            // A missing velocity does not make the estimate unavailable; it only marks the state's
            // velocity as invalid.
            var hasVelocityEstimate = TryAverageFleetOriginTwist(
                alignedMembers,
                fleetPose,
                out var fleetTwist);

            var state = new FleetState(
                targetTimestampSeconds,
                fleetPose,
                fleetTwist,
                hasVelocityEstimate);

            var memberErrors = CalculateMemberErrors(alignedMembers, fleetPose);
            return FleetStateEstimateResult.Available(state, memberErrors);
        }

        /// <summary>
        /// Returns null on success and an error message otherwise. The out pose starts as the raw
        /// sample pose, so it stays unchanged when no extrapolation is needed.
        /// </summary>
        private string AlignMemberState(
            FleetMemberStateSample memberState,
            double targetTimestampSeconds,
            out Pose2D alignedPoseInWorld)
        {
            alignedPoseInWorld = memberState.PoseInWorld;

            if (!memberState.IsStateAvailable)
            {
                return $"车辆{memberState.VehicleId}状态不可用。";
            }

            var deltaTime = targetTimestampSeconds - memberState.SampleTimestampSeconds;
            if (deltaTime < -TimestampToleranceSeconds)
            {
                return $"车辆{memberState.VehicleId}的状态时间晚于"
                    + "本次估计目标时间。";
            }

            // An age exactly equal to the limit is still accepted.
            if (deltaTime > _maximumMemberStateAgeSeconds)
            {
                return $"车辆{memberState.VehicleId}的状态已过期："
                    + $"{deltaTime:F3}s。";
            }

            // A sample at the target time is used without needing a velocity, so the velocity
            // check below applies only to older samples.
            if (deltaTime <= TimestampToleranceSeconds)
            {
                return null;
            }

            if (!memberState.HasValidVelocityEstimate)
            {
                return $"车辆{memberState.VehicleId}缺少时间对齐所需的"
                    + "有效速度。";
            }

            var twist = memberState.TwistAtVehicleOriginInWorld;
            // Constant-velocity extrapolation over the age. For example, a sample at 10.00 s with
            // vx 2 m/s and ω 0.5 rad/s, aligned to 10.05 s, moves x by 0.1 m and yaw by 0.025 rad.
            alignedPoseInWorld = new Pose2D(
                memberState.PoseInWorld.XMeters + twist.VxMetersPerSecond * deltaTime,
                memberState.PoseInWorld.YMeters + twist.VyMetersPerSecond * deltaTime,
                AngleMath.NormalizeRadians(
                    memberState.PoseInWorld.YawRadians
                    + twist.OmegaRadiansPerSecond * deltaTime));

            return null;
        }

        /// <summary>
        /// Compares every pair once, for n(n-1)/2 pairs. The first offending pair is reported, with
        /// position checked before yaw. A single member has no pairs and always passes.
        /// </summary>
        private string FindCandidateDisagreement(
            IReadOnlyList<AlignedMemberState> alignedMembers)
        {
            for (var i = 0; i < alignedMembers.Count; i++)
            {
                var first = alignedMembers[i];

                for (var j = i + 1; j < alignedMembers.Count; j++)
                {
                    var second = alignedMembers[j];

                    var deltaX = first.CandidateFleetPoseInWorld.XMeters
                        - second.CandidateFleetPoseInWorld.XMeters;
                    var deltaY = first.CandidateFleetPoseInWorld.YMeters
                        - second.CandidateFleetPoseInWorld.YMeters;
                    var positionDisagreement = Math.Sqrt(
                        deltaX * deltaX + deltaY * deltaY);

                    var yawDisagreement = Math.Abs(
                        AngleMath.ShortestDifferenceRadians(
                            first.CandidateFleetPoseInWorld.YawRadians,
                            second.CandidateFleetPoseInWorld.YawRadians));

                    if (positionDisagreement > _maximumPositionDisagreementMeters)
                    {
                        return $"车辆{first.VehicleLayout.VehicleId}与"
                            + $"车辆{second.VehicleLayout.VehicleId}反算的"
                            + $"车队中心相差{positionDisagreement:F3}m，"
                            + "超过允许值。";
                    }

                    if (yawDisagreement > _maximumYawDisagreementRadians)
                    {
                        return $"车辆{first.VehicleLayout.VehicleId}与"
                            + $"车辆{second.VehicleLayout.VehicleId}反算的"
                            + "车队航向相差"
                            + $"{AngleMath.RadiansToDegrees(yawDisagreement):F2}°，"
                            + "超过允许值。";
                    }
                }
            }

            return null;
        }

        private static bool TryAverageCandidateFleetPose(
            IReadOnlyList<AlignedMemberState> alignedMembers,
            out Pose2D fleetPoseInWorld)
        {
            double sumX = 0.0;
            double sumY = 0.0;
            double sumCos = 0.0;
            double sumSin = 0.0;

            for (var i = 0; i < alignedMembers.Count; i++)
            {
                var pose = alignedMembers[i].CandidateFleetPoseInWorld;
                sumX += pose.XMeters;
                sumY += pose.YMeters;
                sumCos += Math.Cos(pose.YawRadians);
                sumSin += Math.Sin(pose.YawRadians);
            }

            var count = alignedMembers.Count;
            // Yaws are averaged as unit vectors so that wrap-around does not distort the mean. For
            // example, 0.1 and -0.1 give sumSin 0 and a mean of 0. An empty member list gives
            // magnitude zero, so this returns false before the division by count.
            var circularMeanMagnitude = Math.Sqrt(sumCos * sumCos + sumSin * sumSin);

            // Opposite candidates, such as 0 and π, cancel to near-zero magnitude and are rejected
            // instead of taking an arbitrary heading from Atan2.
            if (circularMeanMagnitude < MinimumCircularMeanMagnitude)
            {
                fleetPoseInWorld = Pose2D.Identity;
                return false;
            }

            fleetPoseInWorld = new Pose2D(
                sumX / count,
                sumY / count,
                Math.Atan2(sumSin, sumCos));

            return true;
        }

        private static bool TryAverageFleetOriginTwist(
            IReadOnlyList<AlignedMemberState> alignedMembers,
            Pose2D fleetPoseInWorld,
            out Twist2D twistAtFleetOriginInWorld)
        {
            // A single member without a valid velocity makes the fleet velocity invalid, and the
            // twist is set to zero.
            for (var i = 0; i < alignedMembers.Count; i++)
            {
                if (!alignedMembers[i].MemberState.HasValidVelocityEstimate)
                {
                    twistAtFleetOriginInWorld = Twist2D.Zero;
                    return false;
                }
            }

            double sumVx = 0.0;
            double sumVy = 0.0;
            double sumOmega = 0.0;

            for (var i = 0; i < alignedMembers.Count; i++)
            {
                var memberState = alignedMembers[i].MemberState;
                var twist = memberState.TwistAtVehicleOriginInWorld;
                var dx = alignedMembers[i].AlignedPoseInWorld.XMeters
                    - fleetPoseInWorld.XMeters;
                var dy = alignedMembers[i].AlignedPoseInWorld.YMeters
                    - fleetPoseInWorld.YMeters;

                // Moves each member's velocity to the fleet origin by adding ω crossed with the
                // offset from member to fleet. For example, a stationary member 1 m along +x from
                // the fleet origin turning at 0.5 rad/s contributes vy = -0.5 m/s. The offsets use
                // aligned poses, while the twist is taken as sampled.
                sumVx += twist.VxMetersPerSecond + twist.OmegaRadiansPerSecond * dy;
                sumVy += twist.VyMetersPerSecond - twist.OmegaRadiansPerSecond * dx;
                sumOmega += twist.OmegaRadiansPerSecond;
            }

            var count = alignedMembers.Count;
            twistAtFleetOriginInWorld = new Twist2D(
                sumVx / count,
                sumVy / count,
                sumOmega / count);

            return true;
        }

        private static FleetMemberLayoutError[] CalculateMemberErrors(
            IReadOnlyList<AlignedMemberState> alignedMembers,
            Pose2D fleetPoseInWorld)
        {
            var errors = new FleetMemberLayoutError[alignedMembers.Count];

            for (var i = 0; i < alignedMembers.Count; i++)
            {
                var alignedMember = alignedMembers[i];
                // The expected pose is where this vehicle should be, given the averaged fleet pose
                // and its layout pose.
                var expectedVehiclePose = FrameTransform2D.Compose(
                    fleetPoseInWorld,
                    alignedMember.VehicleLayout.PoseInFleet);

                // Expresses the aligned measured pose in the expected vehicle's frame, so the
                // error reads as longitudinal, lateral and yaw offsets relative to that slot.
                var actualPoseInExpectedVehicleFrame = FrameTransform2D.Compose(
                    FrameTransform2D.Inverse(expectedVehiclePose),
                    alignedMember.AlignedPoseInWorld);

                errors[i] = new FleetMemberLayoutError(
                    alignedMember.VehicleLayout.VehicleId,
                    actualPoseInExpectedVehicleFrame);
            }

            return errors;
        }

        /// <summary>
        /// Bundles each member's layout entry, raw sample, time-aligned pose and candidate fleet
        /// pose for the later averaging and error steps.
        /// </summary>
        private readonly struct AlignedMemberState
        {
            public AlignedMemberState(
                VehicleLayout vehicleLayout,
                FleetMemberStateSample memberState,
                Pose2D alignedPoseInWorld,
                Pose2D candidateFleetPoseInWorld)
            {
                VehicleLayout = vehicleLayout;
                MemberState = memberState;
                AlignedPoseInWorld = alignedPoseInWorld;
                CandidateFleetPoseInWorld = candidateFleetPoseInWorld;
            }

            public VehicleLayout VehicleLayout { get; }

            public FleetMemberStateSample MemberState { get; }

            public Pose2D AlignedPoseInWorld { get; }

            public Pose2D CandidateFleetPoseInWorld { get; }
        }
    }
}
