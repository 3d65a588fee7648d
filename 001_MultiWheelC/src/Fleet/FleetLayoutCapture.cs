/*
 * Builds a shared fleet layout from member world poses taken at one instant. The input list is
 * checked in one pass: it must not be empty, vehicle ids must be positive and unique, and poses
 * must be finite. The same pass sums the member positions and reads the leader's yaw. The fleet
 * pose is the mean of the member positions with the leader's yaw. Each member pose is then
 * expressed relative to that fleet pose to form the layout, so the leader defines the heading but
 * not the origin.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>从激活前冻结时刻的成员世界位姿生成闭合共享布局。</summary>
    public static class FleetLayoutCapture
    {
        /// <summary>
        /// 车队平移为所有成员世界坐标平均值，主车航向为车队航向。
        /// 当前冻结成员关系使用该位姿逆变换成员位姿，因此运动捕捉非平移/转向噪声
        /// 不会成为冻结布局的一部分。
        /// </summary>
        public static FleetLayoutCaptureResult Capture(
            IReadOnlyList<FleetMemberPose> memberPoses,
            int leaderVehicleId)
        {
            if (memberPoses == null)
            {
                throw new ArgumentNullException(nameof(memberPoses));
            }

            if (memberPoses.Count == 0)
            {
                throw new ArgumentException("建立编队布局至少需要一辆成员车。", nameof(memberPoses));
            }

            // The leader id is checked before the loop because member ids must be positive too. A
            // non-positive leader id could never match a member.
            if (leaderVehicleId <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(leaderVehicleId),
                    "主车车号必须大于零。");
            }

            var uniqueVehicleIds = new HashSet<int>();
            double xSum = 0.0;
            double ySum = 0.0;
            bool hasLeader = false;
            double leaderYaw = 0.0;

            for (int index = 0; index < memberPoses.Count; index++)
            {
                var member = memberPoses[index];
                if (member.VehicleId <= 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(memberPoses),
                        $"第{index}辆成员车的车号必须大于零。");
                }

                // The finiteness check comes before the duplicate check, so a list with both
                // problems reports the invalid pose first.
                NumericGuard.EnsureFinite(
                    member.PoseInWorld,
                    $"{nameof(memberPoses)}[{index}].{nameof(member.PoseInWorld)}");
                if (!uniqueVehicleIds.Add(member.VehicleId))
                {
                    throw new ArgumentException(
                        $"成员位姿包含重复车号{member.VehicleId}。",
                        nameof(memberPoses));
                }

                xSum += member.PoseInWorld.XMeters;
                ySum += member.PoseInWorld.YMeters;
                if (member.VehicleId == leaderVehicleId)
                {
                    hasLeader = true;
                    leaderYaw = member.PoseInWorld.YawRadians;
                }
            }

            if (!hasLeader)
            {
                throw new ArgumentException(
                    $"成员位姿中不存在主车{leaderVehicleId}。",
                    nameof(leaderVehicleId));
            }

            double centerX = xSum / memberPoses.Count;
            double centerY = ySum / memberPoses.Count;
            // A sum of finite values can still overflow to infinity when coordinates are very
            // large, so the mean is checked again.
            NumericGuard.EnsureFinite(centerX, "centerXMeters");
            NumericGuard.EnsureFinite(centerY, "centerYMeters");

            var fleetPose = new Pose2D(
                centerX,
                centerY,
                AngleMath.NormalizeRadians(leaderYaw));
            // With leader yaw 0, the fleet frame is only shifted. Members at (0, 0) and (2, 0)
            // give a centre of (1, 0) and layout offsets of -1 and +1 along x.
            var worldToFleet = FrameTransform2D.Inverse(fleetPose);
            // The layout keeps the input order of the members, not their id order.
            var layoutMembers = new VehicleLayout[memberPoses.Count];

            for (int index = 0; index < memberPoses.Count; index++)
            {
                var member = memberPoses[index];
                var poseInFleet = FrameTransform2D.Compose(worldToFleet, member.PoseInWorld);
                layoutMembers[index] = new VehicleLayout(member.VehicleId, poseInFleet);
            }

            return new FleetLayoutCaptureResult(fleetPose, new FleetLayout(layoutMembers));
        }
    }
}
