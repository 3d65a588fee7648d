using System.Collections.Generic;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace VehicleMotionControl.Control.Bicycle.Lateral
{
    /// <summary>
    /// 横向控制器：由前轴位姿与局部参考段计算前轮转向角。
    /// </summary>
    public interface ILateralController
    {
        /// <summary>计算前轮转向角，单位 rad。</summary>
        double ComputeSteeringAngleRadians(
            Pose2D frontAxlePoseInWorld,
            double referenceFrontAxleSpeedMetersPerSecond,
            double actualFrontAxleSpeedMetersPerSecond,
            bool hasValidVelocityEstimate,
            double deltaTimeSeconds,
            IReadOnlyList<TrajectoryPoint> referencePoints,
            double? previewFeedforwardSteeringAngleRadians);

        /// <summary>清除控制器状态。</summary>
        void Reset();
    }
}
