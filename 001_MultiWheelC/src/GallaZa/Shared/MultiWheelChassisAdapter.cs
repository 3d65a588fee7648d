/*
 * Wraps one MultiWheelChassis so that a body-frame twist becomes a stop, a pure rotation, or a
 * signed speed with front and rear steering angles. The adapter caches a motion direction that
 * mirrors the chassis origin-bias Th with the opposite sign. ActivateMotionFrame or
 * ResetToBodyFrame writes that bias, and every send first checks that the bias still matches,
 * throwing InvalidOperationException if it does not. Pure rotation and all wheel-preparation
 * methods require the body frame, direction zero, to be active. Each chassis call that reports
 * rejection is followed by PredefinedDriveStop before false is returned.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CommonUsage.Chassis;

namespace GallaZa.Shared
{
    /// <summary>
    /// 受跟车模式约束的MultiWheelChassis运动坐标系适配器。
    /// 它负责从车体twist生成舵角和轮速，并把运动坐标系作为输出边界验证。
    /// </summary>
    public sealed class MultiWheelChassisAdapter
    {
        /// <summary>
        /// Shared tolerance for origin-bias comparison: applied to X and Y as stored and to the Th
        /// difference in degrees.
        /// </summary>
        private const float BiasTolerance = 0.001f;
        /// <summary>
        /// Speeds at or below 1e-6 (m/s for linear speed, rad/s for omega) count as zero.
        /// </summary>
        private const double MotionDeadband = 1e-6;

        private readonly MultiWheelChassis _chassis;
        /// <summary>
        /// Normalized to [-π, π); only SetActiveMotionDirection writes it.
        /// </summary>
        private double _activeMotionDirectionRadians;

        public MultiWheelChassisAdapter(MultiWheelChassis chassis, int vehicleId)
        {
            _chassis = chassis ?? throw new ArgumentNullException(nameof(chassis));
            if (vehicleId <= 0)
                throw new ArgumentOutOfRangeException(nameof(vehicleId), "车辆编号必须大于零。");

            VehicleId = vehicleId;
            List<SteerWheel> steerWheels = _chassis.GetSteerWheels();
            if (steerWheels.Count == 0)
                throw new InvalidOperationException("MultiWheelChassis尚未完成舵轮初始化，不能创建底盘适配器。");

            double maximumWheelRadiusMilli = 0.0;
            double maximumLongitudinalOffsetMilli = 0.0;
            double maximumLateralOffsetMilli = 0.0;
            foreach (SteerWheel wheel in steerWheels)
            {
                // Positions are divided by 1000 below to get meters; wheels at (±300, ±200) give a
                // radius of 0.3606 m, a half wheelbase of 0.3 m and a half track of 0.2 m.
                maximumWheelRadiusMilli = Math.Max(maximumWheelRadiusMilli, wheel.PhysicalPosition.Length());
                maximumLongitudinalOffsetMilli = Math.Max(
                    maximumLongitudinalOffsetMilli,
                    Math.Abs(wheel.PhysicalPosition.X));
                maximumLateralOffsetMilli = Math.Max(
                    maximumLateralOffsetMilli,
                    Math.Abs(wheel.PhysicalPosition.Y));
            }

            MaximumWheelRadiusMeters = maximumWheelRadiusMilli / 1000.0;
            HalfWheelBaseMeters = maximumLongitudinalOffsetMilli / 1000.0;
            HalfTrackWidthMeters = maximumLateralOffsetMilli / 1000.0;
            // Wheels all on one axis, or a zero control-point radius, leave a zero dimension and
            // throw here before the bias is read or the steering preference is set.
            if (MaximumWheelRadiusMeters <= 0.0
                || HalfWheelBaseMeters <= 0.0
                || HalfTrackWidthMeters <= 0.0
                || ControlPointRadiusMeters <= 0.0)
            {
                throw new InvalidOperationException("Wheel positions and ControlPointRadius must produce valid chassis dimensions.");
            }

            Vector3 originBias = _chassis.GetOriginBias();
            // Adopts whatever frame the chassis already has: a bias Th of -30° gives a cached
            // direction of +30°. The X and Y bias are not read here, so a nonzero offset surfaces
            // later as a mismatch in EnsureMotionFrameIsActive.
            SetActiveMotionDirection(-AngleMath.DegreesToRadians(originBias.Z));
            _chassis.PreferMinimumSteeringTravel = true;
        }

        public int VehicleId { get; }
        public double MaximumWheelRadiusMeters { get; }
        public double HalfWheelBaseMeters { get; }
        public double HalfTrackWidthMeters { get; }

        /// <summary>底盘运动向量控制点到机体原点的长度，单位为米。</summary>
        public double ControlPointRadiusMeters => _chassis.ControlPointRadius / 1000.0;

        /// <summary>
        /// 当前目标主方向之前准备好的运动坐标系。进入该坐标系后，轮轴速度分量始终为零，
        /// 底盘运动向量控制点在该坐标系中保持固定横坐标。
        /// </summary>
        public double ActiveMotionDirectionRadians => _activeMotionDirectionRadians;

        /// <summary>
        /// 四个轮舵角与目标转角最大偏差的一倍标准差。
        /// </summary>
        public double SteeringAlignmentSigmaDegrees
        {
            get => _chassis.SteeringAlignmentSigmaDegrees;
            set
            {
                // Must be finite, positive and fit in a float, since it is stored on the chassis
                // as a float.
                NumericGuard.EnsureFinitePositive(value, nameof(value));
                EnsureRepresentableAsSingle(value, nameof(value));
                _chassis.SteeringAlignmentSigmaDegrees = (float)value;
            }
        }

        public string LastFailureReason => _chassis.LastMotionDecomposeFailureReason;

        /// <summary>
        /// 在车体坐标系中初始化运动坐标系。调用前必须确认机体已经静止且所有舵轮已完成对应方向的预备转角。
        /// </summary>
        public void ResetToBodyFrame()
        {
            ActivateMotionFrame(0.0);
        }

        /// <summary>
        /// 切换到指定车体方向。切换坐标系本身不下发位姿重置命令，避免运动中突然覆盖里程估计。
        /// </summary>
        /// <param name="motionDirectionRadians">
        /// 目标运动主方向在车体坐标系中的弧度角。
        /// </param>
        public void ActivateMotionFrame(double motionDirectionRadians)
        {
            NumericGuard.EnsureFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            // Example: 3π/2 folds to -π/2, so the chassis Th becomes +90°.
            double normalizedMotionDirectionRadians = AngleMath.NormalizeRadians(motionDirectionRadians);
            float originBiasThDegrees = ConvertRadiansToSingleDegrees(
                -normalizedMotionDirectionRadians,
                nameof(motionDirectionRadians));
            Vector3 currentOriginBias = _chassis.GetOriginBias();
            // The Th comparison wraps, so a target Th of +180° matches a stored -180°; a frame
            // that already matches leaves the chassis untouched and only refreshes the cache.
            if (Math.Abs(currentOriginBias.X) <= BiasTolerance &&
                Math.Abs(currentOriginBias.Y) <= BiasTolerance &&
                Math.Abs(AngleMath.NormalizeDegrees(currentOriginBias.Z - originBiasThDegrees)) <= BiasTolerance)
            {
                SetActiveMotionDirection(normalizedMotionDirectionRadians);
                return;
            }

            // Writing the bias also clears any X and Y offset.
            _chassis.SetOriginBias(0.0f, 0.0f, originBiasThDegrees);
            SetActiveMotionDirection(normalizedMotionDirectionRadians);
        }

        private void SetActiveMotionDirection(double motionDirectionRadians)
        {
            _activeMotionDirectionRadians = AngleMath.NormalizeRadians(motionDirectionRadians);
        }

        private void EnsureBodyFrameIsActive()
        {
            EnsureMotionFrameIsActive(0.0);
        }

        /// <summary>
        /// Uses the same test as ActivateMotionFrame but throws instead of writing, so sends never
        /// change the frame themselves.
        /// </summary>
        private void EnsureMotionFrameIsActive(double motionDirectionRadians)
        {
            NumericGuard.EnsureFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            float expectedThDegrees = ConvertRadiansToSingleDegrees(
                -AngleMath.NormalizeRadians(motionDirectionRadians),
                nameof(motionDirectionRadians));
            Vector3 currentBias = _chassis.GetOriginBias();
            double yawErrorDegrees = AngleMath.NormalizeDegrees(currentBias.Z - expectedThDegrees);
            if (Math.Abs(currentBias.X) > BiasTolerance ||
                Math.Abs(currentBias.Y) > BiasTolerance ||
                Math.Abs(yawErrorDegrees) > BiasTolerance)
            {
                throw new InvalidOperationException(
                    "MultiWheelChassis当前运动坐标系与命令不一致。" +
                    $"当前偏置为X={currentBias.X}, Y={currentBias.Y}, Th={currentBias.Z}°，" +
                    $"期望Th={expectedThDegrees}°。");
            }
        }

        /// <summary>
        /// 在当前已经激活的运动坐标系中发送车体速度。该方法不会改变坐标系，
        /// 只将输入twist约束到该坐标系对应的舵角和单一主运动方向。
        /// </summary>
        public bool SendBodyTwist(Twist2D bodyTwist, TimeSpan? interval = null)
        {
            ValidateTwist(bodyTwist);
            double linearSpeed = Math.Sqrt(
                bodyTwist.VxMetersPerSecond * bodyTwist.VxMetersPerSecond +
                bodyTwist.VyMetersPerSecond * bodyTwist.VyMetersPerSecond);

            // A twist with neither linear nor angular motion is a stop and counts as accepted.
            if (linearSpeed <= MotionDeadband)
            {
                if (Math.Abs(bodyTwist.OmegaRadiansPerSecond) <= MotionDeadband)
                {
                    StopImmediately();
                    return true;
                }

                // Zero linear speed with nonzero omega goes to pure rotation, which throws unless
                // the body frame is active.
                return SendPureRotation(bodyTwist.OmegaRadiansPerSecond, interval);
            }

            return SendRollingTwistInActiveMotionFrame(bodyTwist, linearSpeed, interval);
        }

        private bool SendRollingTwistInActiveMotionFrame(
            Twist2D bodyTwist,
            double linearSpeedMetersPerSecond,
            TimeSpan? interval)
        {
            EnsureMotionFrameIsActive(_activeMotionDirectionRadians);
            // Rotating by -β expresses the body velocity in the motion frame, whose x axis is the
            // prepared main direction.
            Pose2D motionFrameFromBody = new Pose2D(0.0, 0.0, -_activeMotionDirectionRadians);
            Twist2D motionFrameTwist = FrameTransform2D.TransformTwistAtSamePoint(
                motionFrameFromBody,
                bodyTwist);

            double principalAxisVelocity = motionFrameTwist.VxMetersPerSecond;
            double principalDirectionSign = Math.Sign(principalAxisVelocity);
            // Motion almost perpendicular to the prepared direction cannot be expressed; the
            // chassis is stopped first, then the exception reports it.
            if (Math.Abs(principalAxisVelocity) <= MotionDeadband)
            {
                StopImmediately();
                throw new InvalidOperationException(
                    "当前车体速度几乎垂直于已经准备的运动坐标系，无法由方向型前后GCP稳定表示。" +
                    "请停车后按目标主运动方向重新准备并激活β。");
            }

            // Control points sit at ±R on the motion-frame x axis, so rotation adds ±ω·R to the
            // lateral speed; with twist (0.5, 0, 0.2) and R = 0.4, the front gets 0.08 m/s and the
            // rear -0.08 m/s.
            double orthogonalFrontVelocity =
                motionFrameTwist.VyMetersPerSecond +
                bodyTwist.OmegaRadiansPerSecond * ControlPointRadiusMeters;
            double orthogonalRearVelocity =
                motionFrameTwist.VyMetersPerSecond -
                bodyTwist.OmegaRadiansPerSecond * ControlPointRadiusMeters;

            // The speed carries the full magnitude, lateral part included, with the sign of the
            // principal component.
            double commandSpeedMetersPerSecond =
                principalDirectionSign * linearSpeedMetersPerSecond;
            // Multiplying both atan2 arguments by the sign makes the x argument positive, so
            // angles fall inside ±90° measured from the travel direction; the example above gives
            // about ±9.09°. When reversing, twist (-0.5, 0.1, 0) gives speed -0.51 m/s and a front
            // angle of atan2(-0.1, 0.5), about -11.3°.
            double physicalFrontAngleRadians = Math.Atan2(
                principalDirectionSign * orthogonalFrontVelocity,
                principalDirectionSign * principalAxisVelocity);
            double physicalRearAngleRadians = Math.Atan2(
                principalDirectionSign * orthogonalRearVelocity,
                principalDirectionSign * principalAxisVelocity);
            return SendGcpMotionInActiveFrame(
                commandSpeedMetersPerSecond,
                physicalFrontAngleRadians,
                physicalRearAngleRadians,
                interval);
        }

        private bool SendPureRotation(double omegaRadiansPerSecond, TimeSpan? interval)
        {
            EnsureBodyFrameIsActive();
            // Omega goes to the chassis in degrees per second as a float.
            bool accepted = _chassis.SendXYThSpeed(
                0.0f,
                0.0f,
                ConvertRadiansToSingleDegrees(
                    omegaRadiansPerSecond,
                    nameof(omegaRadiansPerSecond)),
                interval,
                true);
            if (!accepted)
                _chassis.PredefinedDriveStop();
            return accepted;
        }

        private bool SendGcpMotionInActiveFrame(
            double speedMetersPerSecond,
            double frontAngleRadians,
            double rearAngleRadians,
            TimeSpan? interval = null)
        {
            EnsureRepresentableAsSingle(speedMetersPerSecond, nameof(speedMetersPerSecond));
            NumericGuard.EnsureFinite(frontAngleRadians, nameof(frontAngleRadians));
            NumericGuard.EnsureFinite(rearAngleRadians, nameof(rearAngleRadians));
            EnsureMotionFrameIsActive(_activeMotionDirectionRadians);
            // From the rolling path, atan2 reaches ±π/2 only through rounding, when the lateral
            // speed dwarfs the principal one; this check rejects those cases.
            if (Math.Abs(frontAngleRadians) >= Math.PI / 2.0 ||
                Math.Abs(rearAngleRadians) >= Math.PI / 2.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(frontAngleRadians),
                    "前后GCP角度必须位于正负90度以内，避免四轮几何解算出现奇异值。");
            }

            bool accepted = _chassis.SendMotion(
                (float)speedMetersPerSecond,
                ConvertRadiansToSingleDegrees(frontAngleRadians, nameof(frontAngleRadians)),
                ConvertRadiansToSingleDegrees(rearAngleRadians, nameof(rearAngleRadians)),
                interval);
            if (!accepted)
                _chassis.PredefinedDriveStop();
            return accepted;
        }

        public void StopImmediately()
        {
            _chassis.PredefinedDriveStop();
        }

        /// <summary>
        /// 为编队层连续速度指令停止本次行驶，但保留舵角子系统在当前时刻的实际位置与运行状态。
        /// </summary>
        public void StopXYThDrivePreserveSteeringState()
        {
            _chassis.StopXYThDrivePreserveSteeringState();
        }

        public bool PrepareParallelDirection(double directionRadians)
        {
            EnsureBodyFrameIsActive();
            float thDegrees = ConvertRadiansToSingleDegrees(
                AngleMath.NormalizeRadians(directionRadians),
                nameof(directionRadians));
            List<SteerWheel> steerWheels = _chassis.GetSteerWheels();
            if (steerWheels.Count == 0) return false;

            // Every limit is checked before anything moves, so a false result leaves the wheels
            // and drive as they were; direction π/2 becomes 90° and fails if any wheel's upper
            // limit is below 90.
            foreach (SteerWheel wheel in steerWheels)
            {
                if (thDegrees < wheel.AngleLowerLimit || thDegrees > wheel.AngleUpperLimit)
                    return false;
            }

            // The drive is stopped before every wheel is written with the same angle.
            _chassis.PredefinedDriveStop();
            foreach (SteerWheel wheel in steerWheels)
                wheel.WriteAngle(thDegrees);
            return true;
        }

        public bool AreParallelWheelsAligned(double directionRadians, double toleranceRadians)
        {
            NumericGuard.EnsureFiniteNonNegative(toleranceRadians, nameof(toleranceRadians));
            EnsureBodyFrameIsActive();
            float targetDegrees = ConvertRadiansToSingleDegrees(
                AngleMath.NormalizeRadians(directionRadians),
                nameof(directionRadians));
            float toleranceDegrees = ConvertRadiansToSingleDegrees(
                toleranceRadians,
                nameof(toleranceRadians));
            List<SteerWheel> steerWheels = _chassis.GetSteerWheels();
            // Plain degree difference per wheel; with no wheels the loop is skipped and the result
            // is true.
            foreach (SteerWheel wheel in steerWheels)
            {
                float errorDegrees = targetDegrees - wheel.ReadAngle();
                if (Math.Abs(errorDegrees) > toleranceDegrees)
                    return false;
            }
            return true;
        }

        public bool PrepareSpin(TimeSpan? interval = null, double alignmentToleranceDegrees = 2.0)
        {
            NumericGuard.EnsureFiniteNonNegative(
                alignmentToleranceDegrees,
                nameof(alignmentToleranceDegrees));
            EnsureRepresentableAsSingle(
                alignmentToleranceDegrees,
                nameof(alignmentToleranceDegrees));
            EnsureBodyFrameIsActive();
            // Tolerance is in degrees here, while AdoptPreparedSpinForXYTh takes radians; its
            // default of π/90 equals this default of 2°.
            bool accepted = _chassis.PrepareRotateWheels(
                (float)alignmentToleranceDegrees);
            if (!accepted)
                _chassis.PredefinedDriveStop();
            return accepted;
        }

        public bool AdoptPreparedSpinForXYTh(double toleranceRadians = Math.PI / 90.0)
        {
            NumericGuard.EnsureFiniteNonNegative(toleranceRadians, nameof(toleranceRadians));
            EnsureBodyFrameIsActive();
            bool accepted = _chassis.AdoptPreparedRotateWheelsForXYTh(
                ConvertRadiansToSingleDegrees(toleranceRadians, nameof(toleranceRadians)));
            if (!accepted)
                _chassis.PredefinedDriveStop();
            return accepted;
        }

        public bool AreSpinWheelsAligned => _chassis.LastRotateAligned;

        private static void ValidateTwist(Twist2D twist)
        {
            // Omega is checked after conversion to degrees because that is the unit sent to the
            // chassis.
            EnsureRepresentableAsSingle(twist.VxMetersPerSecond, nameof(twist.VxMetersPerSecond));
            EnsureRepresentableAsSingle(twist.VyMetersPerSecond, nameof(twist.VyMetersPerSecond));
            EnsureRepresentableAsSingle(
                AngleMath.RadiansToDegrees(twist.OmegaRadiansPerSecond),
                nameof(twist.OmegaRadiansPerSecond));
        }

        private static void EnsureRepresentableAsSingle(double value, string parameterName)
        {
            NumericGuard.EnsureFinite(value, parameterName);
            // Keeping |value| within float.MaxValue keeps the later float cast finite.
            if (value > float.MaxValue || value < -float.MaxValue)
                throw new ArgumentOutOfRangeException(parameterName, "底盘速度命令超过float可表示范围。");
        }

        private static float ConvertRadiansToSingleDegrees(double angleRadians, string parameterName)
        {
            double angleDegrees = AngleMath.RadiansToDegrees(angleRadians);
            EnsureRepresentableAsSingle(angleDegrees, parameterName);
            // The cast keeps about seven significant digits.
            return (float)angleDegrees;
        }
    }
}
