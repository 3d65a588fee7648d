/*
 * Holds one member's vehicle id and world pose, taken at a single instant, for layout capture.
 * Invalid ids and non-finite poses are rejected when the struct is built.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>封装激活前冻结时刻的一辆成员车位姿。</summary>
    public readonly struct FleetMemberPose
    {
        /// <summary>构造一辆成员车位姿。</summary>
        public FleetMemberPose(int vehicleId, Pose2D poseInWorld)
        {
            // A positive id is required here too, so Capture's check on member ids can only fail
            // for a default-constructed struct.
            if (vehicleId <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(vehicleId),
                    "编队成员车号必须大于零。");
            }

            NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
            VehicleId = vehicleId;
            // Only the yaw is normalized, so poses that differ by full turns compare as the same
            // heading.
            PoseInWorld = new Pose2D(
                poseInWorld.XMeters,
                poseInWorld.YMeters,
                AngleMath.NormalizeRadians(poseInWorld.YawRadians));
        }

        /// <summary>固定的全局编号。</summary>
        public int VehicleId { get; }

        /// <summary>激活瞬间的世界坐标系位姿。</summary>
        public Pose2D PoseInWorld { get; }
    }
}
