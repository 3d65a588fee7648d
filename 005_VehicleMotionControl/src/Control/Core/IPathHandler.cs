using System.Collections.Generic;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace VehicleMotionControl.Control.Core
{
    /// <summary>
    /// 参考轨迹处理器：保存参考轨迹，并按受控参考点给出局部参考段。
    /// </summary>
    public interface IPathHandler
    {
        /// <summary>设置参考轨迹。</summary>
        void SetReference(Trajectory2D trajectory);

        /// <summary>投影受控参考点，返回其前后给定弧长内的局部参考点。</summary>
        IReadOnlyList<TrajectoryPoint> PrepareReference(
            Pose2D controlledReferencePoseInWorld,
            double backwardDistanceMeters,
            double forwardDistanceMeters,
            out TrajectoryProjection projection);

        /// <summary>参考轨迹的终点位姿。</summary>
        Pose2D GetGoalPose();

        /// <summary>清除投影状态。</summary>
        void Reset();
    }
}
