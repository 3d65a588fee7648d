/*
 * Holds the motion, command and diagnostic values of one sample as public mutable fields; there is
 * no constructor and no logic. Every field starts at 0, false or null until the code that fills a
 * sample sets it. For that reason a group left unfilled cannot be told apart from real zero
 * readings except through the Has… flag placed before it. Units are mixed: the steering angles are
 * in degrees, the GCP angles in radians, and the command values are float while the rest are
 * double.
 */
namespace MultiWheelC
{
    /// <summary>
    /// 轨迹跟踪测试中一拍的运动、命令与诊断状态采样。
    /// </summary>
    public sealed class TrackingSample
    {
        /// <summary>累计评估时间，单位为秒。</summary>
        public double ElapsedSeconds;
        /// <summary>位姿的世界X坐标，单位为米。</summary>
        public double DetourX;
        /// <summary>位姿的世界Y坐标，单位为米。</summary>
        public double DetourY;
        /// <summary>位姿的世界航向角，单位为弧度。</summary>
        public double DetourTheta;
        /// <summary>原始计数值。</summary>
        public long DetourTickRaw;
        /// <summary>步长值。</summary>
        public double DetourLStep;
        /// <summary>是否已收到状态诊断。</summary>
        public bool HasDetourStateDiagnostics;
        /// <summary>是否存在待确认的跳变候选。</summary>
        public bool DetourJumpCandidateActive;
        /// <summary>跳变候选已连续一致的帧数。</summary>
        public int DetourJumpCandidateConsistentFrameCount;
        /// <summary>估计的坐标偏移距离，单位为米。</summary>
        public double DetourEstimatedShiftDistanceMeters;
        /// <summary>估计的航向偏移，单位为弧度。</summary>
        public double DetourEstimatedShiftHeadingRadians;
        /// <summary>自动坐标偏移修正的次数。</summary>
        public int DetourAutomaticFrameShiftCount;
        /// <summary>状态原因说明，用于测试界面诊断。</summary>
        public string DetourStateStatusReason;
        /// <summary>数据龄，单位为毫秒。</summary>
        public double DetourDataAgeMilliseconds;
        /// <summary>相邻源数据帧的时间间隔，单位为毫秒。</summary>
        public double DetourSourceFrameIntervalMilliseconds;
        /// <summary>运动预测使用的时间戳，单位为秒。</summary>
        public double DetourMotionPredictionTimestampSeconds;
        /// <summary>是否有观测相对预测的残差诊断。</summary>
        public bool HasDetourInnovationDiagnostics;
        /// <summary>位置观测相对预测值的残差，单位为米。</summary>
        public double DetourPositionInnovationMeters;
        /// <summary>允许的最大位置残差，单位为米。</summary>
        public double DetourAllowedPositionInnovationMeters;
        /// <summary>航向观测相对预测值的残差，单位为弧度。</summary>
        public double DetourHeadingInnovationRadians;
        /// <summary>允许的最大航向残差，单位为弧度。</summary>
        public double DetourAllowedHeadingInnovationRadians;
        /// <summary>最近一次跳变触发原因。</summary>
        public string DetourLastJumpTriggerReason;
        /// <summary>状态字符串。</summary>
        public string DetourStateStatus;
        /// <summary>速度命令，单位为米每秒。</summary>
        public float CommandSpeed;
        /// <summary>X方向速度命令，单位为米每秒。</summary>
        public float CommandVx;
        /// <summary>Y方向速度命令，单位为米每秒。</summary>
        public float CommandVy;
        /// <summary>角速度命令，单位为弧度每秒。</summary>
        public float CommandAngularSpeed;
        /// <summary>是否已有处理后的状态。</summary>
        public bool HasProcessedState;
        /// <summary>处理后状态的时间戳，单位为秒。</summary>
        public double StateTimestampSeconds;
        /// <summary>处理后状态的世界X坐标，单位为米。</summary>
        public double StateXmeters;
        /// <summary>处理后状态的世界Y坐标，单位为米。</summary>
        public double StateYMeters;
        /// <summary>处理后状态的世界航向角，单位为弧度。</summary>
        public double StateYawRadians;
        /// <summary>处理后状态的世界X向速度，单位为米每秒。</summary>
        public double StateWorldVxMetersPerSecond;
        /// <summary>处理后状态的世界Y向速度，单位为米每秒。</summary>
        public double StateWorldVyMetersPerSecond;
        /// <summary>处理后状态的车体X向速度，单位为米每秒。</summary>
        public double StateBodyVxMetersPerSecond;
        /// <summary>处理后状态的车体Y向速度，单位为米每秒。</summary>
        public double StateBodyVyMetersPerSecond;
        /// <summary>处理后状态的角速度，单位为弧度每秒。</summary>
        public double StateAngularSpeedRadiansPerSecond;
        /// <summary>状态速度估计是否有效。</summary>
        public bool StateVelocityEstimateValid;
        /// <summary>是否已采集到控制内部参考点诊断。</summary>
        public bool HasControlReference;
        /// <summary>控制内部最近参考点的弧长坐标，单位为米。</summary>
        public double ControlReferenceArcLengthMeters;
        /// <summary>控制内部最近参考点的速度，单位为米每秒。</summary>
        public double ControlReferenceSpeedMetersPerSecond;
        /// <summary>控制内部横向误差，单位为米。</summary>
        public double ControlLateralErrorMeters;
        /// <summary>控制内部航向误差，单位为弧度。</summary>
        public double ControlHeadingErrorRadians;
        /// <summary>控制内部到轨迹的距离，单位为米。</summary>
        public double ControlDistanceToTrajectoryMeters;
        /// <summary>控制内部剩余路径距离，单位为米。</summary>
        public double ControlRemainingDistanceMeters;
        /// <summary>曲率预瞄距离，单位为米。</summary>
        public double CurvaturePreviewDistanceMeters;
        /// <summary>控制前馈曲率，单位为1/米。</summary>
        public double FeedforwardCurvaturePerMeter;
        /// <summary>是否有速度诊断。</summary>
        public bool HasVelocityDiagnostics;
        /// <summary>估计的车体X向速度，单位为米每秒。</summary>
        public double DetourEstimatedBodyVxMetersPerSecond;
        /// <summary>速度估计是否有效。</summary>
        public bool DetourVelocityEstimateValid;
        /// <summary>由原始轮速反馈导出的车体X向速度，单位为米每秒。</summary>
        public double WheelFeedbackRawBodyVxMetersPerSecond;
        /// <summary>由滤波后轮速反馈导出的车体X向速度，单位为米每秒。</summary>
        public double WheelFeedbackFilteredBodyVxMetersPerSecond;
        /// <summary>由原始轮速反馈导出的车体Y向速度，单位为米每秒。</summary>
        public double WheelFeedbackRawBodyVyMetersPerSecond;
        /// <summary>由滤波后轮速反馈导出的车体Y向速度，单位为米每秒。</summary>
        public double WheelFeedbackFilteredBodyVyMetersPerSecond;
        /// <summary>轮速反馈速度估计是否有效。</summary>
        public bool WheelFeedbackVelocityEstimateValid;
        /// <summary>是否有轮速反馈角速度诊断。</summary>
        public bool HasWheelFeedbackAngularVelocityDiagnostics;
        /// <summary>由原始轮速反馈导出的车体角速度，单位为弧度每秒。</summary>
        public double WheelFeedbackRawBodyOmegaRadiansPerSecond;
        /// <summary>由滤波后轮速反馈导出的车体角速度，单位为弧度每秒。</summary>
        public double WheelFeedbackFilteredBodyOmegaRadiansPerSecond;
        /// <summary>轮速反馈采样时间戳，单位为秒。</summary>
        public double WheelFeedbackSampleTimestampSeconds;
        /// <summary>是否有转向诊断。</summary>
        public bool HasSteeringDiagnostics;
        /// <summary>左前轮目标转向角，单位为度。</summary>
        public double TargetSteerLeftFrontDegrees;
        /// <summary>左后轮目标转向角，单位为度。</summary>
        public double TargetSteerLeftRearDegrees;
        /// <summary>右前轮目标转向角，单位为度。</summary>
        public double TargetSteerRightFrontDegrees;
        /// <summary>右后轮目标转向角，单位为度。</summary>
        public double TargetSteerRightRearDegrees;
        /// <summary>左前轮实际转向角，单位为度。</summary>
        public double ActualSteerLeftFrontDegrees;
        /// <summary>左后轮实际转向角，单位为度。</summary>
        public double ActualSteerLeftRearDegrees;
        /// <summary>右前轮实际转向角，单位为度。</summary>
        public double ActualSteerRightFrontDegrees;
        /// <summary>右后轮实际转向角，单位为度。</summary>
        public double ActualSteerRightRearDegrees;
        /// <summary>是否有GCP角度命令诊断。</summary>
        public bool HasGcpCommand;
        /// <summary>前轴请求的GCP角度，单位为弧度。</summary>
        public double RequestedFrontGcpAngleRadians;
        /// <summary>后轴请求的GCP角度，单位为弧度。</summary>
        public double RequestedRearGcpAngleRadians;
        /// <summary>前轴最近发送的GCP角度，单位为弧度。</summary>
        public double SentFrontGcpAngleRadians;
        /// <summary>后轴最近发送的GCP角度，单位为弧度。</summary>
        public double SentRearGcpAngleRadians;
        /// <summary>前轴GCP角度是否处于速率限制中。</summary>
        public bool FrontGcpRateLimitActive;
        /// <summary>
        /// Rear-axle counterpart of FrontGcpRateLimitActive; it stays false until it is set.
        /// </summary>
        public bool RearGcpRateLimitActive;
        /// <summary>最终命令的GCP角度，单位为弧度。</summary>
        public double CommandFrontGcpAngleRadians;
        /// <summary>
        /// Rear-axle counterpart of CommandFrontGcpAngleRadians, in radians; the requested and sent
        /// rear angles are separate fields, so nothing here keeps the three rear values equal.
        /// </summary>
        public double CommandRearGcpAngleRadians;
    }
}
