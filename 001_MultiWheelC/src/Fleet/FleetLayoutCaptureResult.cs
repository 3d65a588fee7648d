/*
 * Pairs the fleet world pose used during capture with the layout built from it, after checking
 * that the pose is finite and the layout is not null.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>保存由当前成员世界位姿经平移平均和主车航向冻结得到的布局。</summary>
    public readonly struct FleetLayoutCaptureResult
    {
        /// <summary>构造布局捕获结果。</summary>
        public FleetLayoutCaptureResult(Pose2D fleetPoseInWorld, FleetLayout layout)
        {
            NumericGuard.EnsureFinite(fleetPoseInWorld, nameof(fleetPoseInWorld));
            // The yaw is normalized again here, so results built directly, not only through
            // Capture, also hold a normalized heading.
            FleetPoseInWorld = new Pose2D(
                fleetPoseInWorld.XMeters,
                fleetPoseInWorld.YMeters,
                AngleMath.NormalizeRadians(fleetPoseInWorld.YawRadians));
            Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        }

        /// <summary>由主车航向与所有成员世界坐标平移平均组成的车队位姿。</summary>
        public Pose2D FleetPoseInWorld { get; }

        /// <summary>只在这个车队位姿下原始变换相对误差为零的共享布局。</summary>
        public FleetLayout Layout { get; }
    }
}
