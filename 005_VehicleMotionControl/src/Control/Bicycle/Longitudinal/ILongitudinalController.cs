namespace VehicleMotionControl.Control.Bicycle.Longitudinal
{
    /// <summary>
    /// 纵向控制器：由参考速度与实测速度计算速度指令。
    /// </summary>
    public interface ILongitudinalController
    {
        /// <summary>计算速度指令，单位 m/s。</summary>
        double ComputeSpeedMetersPerSecond(
            double referenceSpeedMetersPerSecond,
            double actualLongitudinalSpeedMetersPerSecond,
            bool hasValidVelocityEstimate,
            double deltaTimeSeconds);

        /// <summary>清除控制器状态。</summary>
        void Reset();
    }
}
