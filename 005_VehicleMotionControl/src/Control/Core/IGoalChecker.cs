using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Control.Core
{
    /// <summary>
    /// 终点判定器。
    /// </summary>
    public interface IGoalChecker
    {
        /// <summary>受控参考点是否已到达终点并停稳。</summary>
        bool IsGoalReached(
            Pose2D controlledReferencePoseInWorld,
            Pose2D goalPoseInWorld,
            Twist2D actualTwistInBodyFrame,
            bool hasValidVelocityEstimate);

        /// <summary>清除判定状态。</summary>
        void Reset();
    }
}
