/*
 * Turns each member's base twist and measured layout error into a corrected twist in that member's
 * actual body frame. Correct indexes both input lists by vehicle id and puts them in layout order.
 * It then computes a proportional correction for each member in the fleet frame and subtracts the
 * part that one rigid motion of the whole fleet would explain. Each remainder is clamped and added
 * to the base twist expressed in fleet axes. The sum is finally re-expressed through the member's
 * actual pose. Gains, deadbands and limits are fixed at construction.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;

namespace MultiWheelC.Fleet {
    /// <summary>
    /// 成员车速度命令矫正器。
    ///
    /// 输入成员基础命令 t=(vx,vy,omega) 单位为米/秒/弧度·秒，以及成员相对规划
    /// 布局的误差。角度单位为弧度；增益为每秒一阶比例增益。
    /// 输出仍是车体系速度命令，相对修正中的整体刚体运动已被去除。
    /// </summary>
    public sealed class FleetMemberCommandCorrector {
        /// <summary>
        /// A squared-distance sum at or below this means the vehicle centres coincide, so no common
        /// rotation is fitted.
        /// </summary>
        private const double GeometryTolerance = 1.0e-12;

        /// <summary>
        /// Each gain multiplies the error left after its deadband; a gain of 2 per second on 0.05 m
        /// of remaining error asks for 0.1 m/s.
        /// </summary>
        private readonly double _longitudinalPositionGainPerSecond;
        private readonly double _lateralPositionGainPerSecond;
        private readonly double _yawGainPerSecond;
        /// <summary>
        /// Deadbands are subtracted from the error, not just used as a gate, so the correction
        /// rises from zero at the deadband edge.
        /// </summary>
        private readonly double _positionErrorDeadbandMeters;
        private readonly double _yawErrorDeadbandRadians;
        /// <summary>
        /// The linear limit scales the vx, vy vector as a whole, and the angular limit clamps omega
        /// on its own.
        /// </summary>
        private readonly double _maximumLinearCorrectionMetersPerSecond;
        private readonly double _maximumAngularCorrectionRadiansPerSecond;

        public FleetMemberCommandCorrector(
            double longitudinalPositionGainPerSecond,
            double lateralPositionGainPerSecond,
            double yawGainPerSecond,
            double positionErrorDeadbandMeters,
            double yawErrorDeadbandRadians,
            double maximumLinearCorrectionMetersPerSecond,
            double maximumAngularCorrectionRadiansPerSecond) {
            // Gains and deadbands may be zero, which disables that axis, but both limits must be
            // strictly positive.
            NumericGuard.EnsureFiniteNonNegative(
                longitudinalPositionGainPerSecond,
                nameof(longitudinalPositionGainPerSecond));
            NumericGuard.EnsureFiniteNonNegative(
                lateralPositionGainPerSecond,
                nameof(lateralPositionGainPerSecond));
            NumericGuard.EnsureFiniteNonNegative(yawGainPerSecond, nameof(yawGainPerSecond));
            NumericGuard.EnsureFiniteNonNegative(
                positionErrorDeadbandMeters,
                nameof(positionErrorDeadbandMeters));
            NumericGuard.EnsureFiniteNonNegative(yawErrorDeadbandRadians, nameof(yawErrorDeadbandRadians));
            NumericGuard.EnsureFinitePositive(
                maximumLinearCorrectionMetersPerSecond,
                nameof(maximumLinearCorrectionMetersPerSecond));
            NumericGuard.EnsureFinitePositive(
                maximumAngularCorrectionRadiansPerSecond,
                nameof(maximumAngularCorrectionRadiansPerSecond));
            if (yawErrorDeadbandRadians > Math.PI) {
                throw new ArgumentOutOfRangeException(
                    nameof(yawErrorDeadbandRadians),
                    "成员航向误差死区不能大于π。");
            }

            _longitudinalPositionGainPerSecond = longitudinalPositionGainPerSecond;
            _lateralPositionGainPerSecond = lateralPositionGainPerSecond;
            _yawGainPerSecond = yawGainPerSecond;
            _positionErrorDeadbandMeters = positionErrorDeadbandMeters;
            _yawErrorDeadbandRadians = yawErrorDeadbandRadians;
            _maximumLinearCorrectionMetersPerSecond = maximumLinearCorrectionMetersPerSecond;
            _maximumAngularCorrectionRadiansPerSecond = maximumAngularCorrectionRadiansPerSecond;
        }

        public IReadOnlyList<FleetMemberCommand> Correct(
            FleetLayout layout,
            IReadOnlyList<FleetMemberCommand> baseCommands,
            IReadOnlyList<FleetMemberLayoutError> memberErrors,
            bool applyRelativeCorrection = true) {
            if (layout == null) {
                throw new ArgumentNullException(nameof(layout));
            }
            if (baseCommands == null) {
                throw new ArgumentNullException(nameof(baseCommands));
            }
            if (memberErrors == null) {
                throw new ArgumentNullException(nameof(memberErrors));
            }
            // Counts must match the layout; the lookups below then require every layout vehicle id
            // to have an entry.
            if (baseCommands.Count != layout.VehicleCount) {
                throw new ArgumentException("成员基础命令数量必须与车队布局一致。", nameof(baseCommands));
            }
            if (memberErrors.Count != layout.VehicleCount) {
                throw new ArgumentException("成员布局误差数量必须与车队布局一致。", nameof(memberErrors));
            }

            // Indexing rejects non-positive ids, non-finite values and duplicate ids before any
            // arithmetic is done.
            Dictionary<int, FleetMemberCommand> baseByVehicleId = IndexCommands(baseCommands);
            Dictionary<int, FleetMemberLayoutError> errorByVehicleId = IndexErrors(memberErrors);
            FleetMemberCommand[] baseCommandsInLayoutOrder = new FleetMemberCommand[layout.VehicleCount];
            FleetMemberLayoutError[] errorsInLayoutOrder = new FleetMemberLayoutError[layout.VehicleCount];
            Twist2D[] rawCorrectionsInFleet = new Twist2D[layout.VehicleCount];

            for (int i = 0; i < layout.Vehicles.Count; ++i) {
                VehicleLayout vehicleLayout = layout.Vehicles[i];
                if (!baseByVehicleId.TryGetValue(vehicleLayout.VehicleId, out FleetMemberCommand baseCommand)) {
                    throw new ArgumentException(
                        $"缺少车辆{vehicleLayout.VehicleId}的基础命令。",
                        nameof(baseCommands));
                }

                if (!errorByVehicleId.TryGetValue(vehicleLayout.VehicleId, out FleetMemberLayoutError memberError)) {
                    throw new ArgumentException(
                        $"缺少车辆{vehicleLayout.VehicleId}的布局误差。",
                        nameof(memberErrors));
                }

                baseCommandsInLayoutOrder[i] = baseCommand;
                errorsInLayoutOrder[i] = memberError;
                // With relative correction off, every raw correction is zero, and the projection
                // below also returns zeros. The output is then the base twist re-expressed through
                // the actual pose.
                rawCorrectionsInFleet[i] = applyRelativeCorrection
                    ? CalculateRawCorrectionInFleet(vehicleLayout, memberError)
                    : Twist2D.Zero;
            }

            // The projection needs every member's raw correction, so it runs between the two
            // loops.
            Twist2D[] zeroMeanCorrectionsInFleet = RemoveCommonRigidMotion(layout, rawCorrectionsInFleet);
            FleetMemberCommand[] correctedCommands = new FleetMemberCommand[layout.VehicleCount];
            for (int i = 0; i < layout.Vehicles.Count; ++i) {
                VehicleLayout vehicleLayout = layout.Vehicles[i];
                // The base twist is rotated into fleet axes using the planned pose, so it can be
                // summed with the fleet-frame correction.
                Twist2D baseInFleet = FrameTransform2D.TransformTwistAtSamePoint(
                    vehicleLayout.PoseInFleet,
                    baseCommandsInLayoutOrder[i].TwistInVehicleBody);
                // Clamping comes after the projection, so clamped members can leave the
                // corrections no longer averaging exactly zero.
                Twist2D limitedCorrection = LimitCorrection(zeroMeanCorrectionsInFleet[i]);
                Twist2D totalInFleet = Add(baseInFleet, limitedCorrection);

                // Composing the planned pose with the measured offset gives the actual pose in the
                // fleet frame; its inverse maps fleet twists into the actual body frame.
                Pose2D actualExpectedPose = FrameTransform2D.Compose(
                    vehicleLayout.PoseInFleet,
                    errorsInLayoutOrder[i].ActualPoseInExpectedVehicleFrame);
                Pose2D actualFromExpected = FrameTransform2D.Inverse(actualExpectedPose);
                Twist2D totalInActualBody = FrameTransform2D.TransformTwistAtSamePoint(
                    actualFromExpected,
                    totalInFleet);
                // Results are returned in layout order, whatever the order of the inputs.
                correctedCommands[i] = new FleetMemberCommand(vehicleLayout.VehicleId, totalInActualBody);
            }

            return Array.AsReadOnly(correctedCommands);
        }

        private Twist2D CalculateRawCorrectionInFleet(
            VehicleLayout vehicleLayout,
            FleetMemberLayoutError memberError) {
            // The error is the actual pose seen from the expected vehicle frame, so its components
            // are along and across the expected heading.
            Pose2D actual = memberError.ActualPoseInExpectedVehicleFrame;
            // 根据要降低的误差，给出需要增加的速度
            Twist2D correctionInExpectedVehicleFrame = new Twist2D(
                -_longitudinalPositionGainPerSecond *
                    ApplyDeadband(actual.XMeters, _positionErrorDeadbandMeters),
                -_lateralPositionGainPerSecond *
                    ApplyDeadband(actual.YMeters, _positionErrorDeadbandMeters),
                -_yawGainPerSecond *
                    ApplyDeadband(actual.YawRadians, _yawErrorDeadbandRadians));
            // Rotation into fleet axes lets corrections of differently oriented members be
            // averaged and fitted together.
            return FrameTransform2D.TransformTwistAtSamePoint(
                vehicleLayout.PoseInFleet,
                correctionInExpectedVehicleFrame);
        }

        /// <summary>
        /// 浮动基座零均值投影。
        /// 从原始修正中减去拟合出的整体刚体运动（平均线速度与绕车心的公共旋转），
        /// 并减去平均角速度，使相对修正的平均线速度和平均角速度均为零。
        /// </summary>
        private static Twist2D[] RemoveCommonRigidMotion(
            FleetLayout layout,
            IReadOnlyList<Twist2D> rawCorrectionsInFleet) {
            int count = layout.VehicleCount;
            double centroidX = 0.0;
            double centroidY = 0.0;
            double meanVx = 0.0;
            double meanVy = 0.0;
            double meanOmega = 0.0;
            // The first pass gives the centroid of planned positions and the mean raw linear and
            // angular correction.
            for (int index = 0; index < count; ++index) {
                Pose2D pose = layout.Vehicles[index].PoseInFleet;
                Twist2D correction = rawCorrectionsInFleet[index];
                centroidX += pose.XMeters;
                centroidY += pose.YMeters;
                meanVx += correction.VxMetersPerSecond;
                meanVy += correction.VyMetersPerSecond;
                meanOmega += correction.OmegaRadiansPerSecond;
            }

            centroidX /= count;
            centroidY /= count;
            meanVx /= count;
            meanVy /= count;
            meanOmega /= count;

            // Least-squares fit of one yaw rate: the sum of cross products of centroid offsets
            // with centred velocities, divided by the sum of squared offsets. Example: members at
            // (1, 0) and (-1, 0) with vy of 0.2 and -0.2 give 0.4 / 2 = 0.2 rad/s, which explains
            // both corrections fully.
            double numerator = 0.0;
            double denominator = 0.0;
            for (int index = 0; index < count; ++index) {
                Pose2D pose = layout.Vehicles[index].PoseInFleet;
                Twist2D correction = rawCorrectionsInFleet[index];
                double offsetX = pose.XMeters - centroidX;
                double offsetY = pose.YMeters - centroidY;
                double correctionX = correction.VxMetersPerSecond - meanVx;
                double correctionY = correction.VyMetersPerSecond - meanVy;
                numerator += -offsetY * correctionX + offsetX * correctionY;
                denominator += offsetX * offsetX + offsetY * offsetY;
            }

            // 所有车心重合（如单车）时 denominator 为零，无法拟合公共旋转，取零。
            double commonYaw = denominator <= GeometryTolerance
                ? 0.0
                : numerator / denominator;
            // This is the fitted rigid velocity at the fleet origin: the mean velocity minus omega
            // cross the centroid.
            double targetSelfVx = meanVx + commonYaw * centroidY;
            double targetSelfVy = meanVy - commonYaw * centroidX;
            Twist2D[] zeroMean = new Twist2D[count];
            for (int index = 0; index < count; ++index) {
                Pose2D pose = layout.Vehicles[index].PoseInFleet;
                Twist2D correction = rawCorrectionsInFleet[index];
                // Rigid velocity at this member is the origin velocity plus omega cross its
                // position, so the residual linear corrections sum to zero.
                double rigidSelfVx = targetSelfVx - commonYaw * pose.YMeters;
                double rigidSelfVy = targetSelfVy + commonYaw * pose.XMeters;
                // The angular part removes the mean omega, not the fitted yaw rate, so angular
                // residuals also average zero.
                zeroMean[index] = new Twist2D(
                    correction.VxMetersPerSecond - rigidSelfVx,
                    correction.VyMetersPerSecond - rigidSelfVy,
                    correction.OmegaRadiansPerSecond - meanOmega);
            }

            return zeroMean;
        }

        /// <summary>
        /// Scaling keeps direction; with a limit of 0.2, the correction (0.3, 0.4) has speed 0.5,
        /// scale 0.4, and becomes (0.12, 0.16).
        /// </summary>
        private Twist2D LimitCorrection(Twist2D correction) {
            double linearSpeed = Math.Sqrt(
                correction.VxMetersPerSecond * correction.VxMetersPerSecond +
                correction.VyMetersPerSecond * correction.VyMetersPerSecond);
            double linearScale = linearSpeed <= _maximumLinearCorrectionMetersPerSecond
                ? 1.0
                : _maximumLinearCorrectionMetersPerSecond / linearSpeed;
            double limitedOmega = Math.Max(
                -_maximumAngularCorrectionRadiansPerSecond,
                Math.Min(
                    _maximumAngularCorrectionRadiansPerSecond,
                    correction.OmegaRadiansPerSecond));
            return new Twist2D(
                correction.VxMetersPerSecond * linearScale,
                correction.VyMetersPerSecond * linearScale,
                limitedOmega);
        }

        /// <summary>
        /// Validates each entry in list order, so the first bad entry is reported by its index; ids
        /// must be positive and appear at most once.
        /// </summary>
        private static Dictionary<int, FleetMemberCommand> IndexCommands(
            IReadOnlyList<FleetMemberCommand> commands) {
            Dictionary<int, FleetMemberCommand> result = new Dictionary<int, FleetMemberCommand>(commands.Count);
            for (int index = 0; index < commands.Count; ++index) {
                FleetMemberCommand command = commands[index];
                if (command.VehicleId <= 0) {
                    throw new ArgumentOutOfRangeException(
                        nameof(commands),
                        $"第{index}个成员命令的车号无效。");
                }
                NumericGuard.EnsureFinite(
                    command.TwistInVehicleBody,
                    $"{nameof(commands)}[{index}].{nameof(command.TwistInVehicleBody)}");
                if (result.ContainsKey(command.VehicleId)) {
                    throw new ArgumentException(
                        $"成员命令包含重复车号{command.VehicleId}。",
                        nameof(commands));
                }

                result.Add(command.VehicleId, command);
            }

            return result;
        }

        /// <summary>
        /// Applies the same id, finiteness and duplicate rules to the layout errors.
        /// </summary>
        private static Dictionary<int, FleetMemberLayoutError> IndexErrors(
            IReadOnlyList<FleetMemberLayoutError> errors) {
            Dictionary<int, FleetMemberLayoutError> result =
                new Dictionary<int, FleetMemberLayoutError>(errors.Count);
            for (int index = 0; index < errors.Count; ++index) {
                FleetMemberLayoutError error = errors[index];
                if (error.VehicleId <= 0) {
                    throw new ArgumentOutOfRangeException(
                        nameof(errors),
                        $"第{index}个布局误差的车号无效。");
                }
                NumericGuard.EnsureFinite(
                    error.ActualPoseInExpectedVehicleFrame,
                    $"{nameof(errors)}[{index}].{nameof(error.ActualPoseInExpectedVehicleFrame)}");
                if (result.ContainsKey(error.VehicleId)) {
                    throw new ArgumentException(
                        $"成员布局误差包含重复车号{error.VehicleId}。",
                        nameof(errors));
                }

                result.Add(error.VehicleId, error);
            }

            return result;
        }

        /// <summary>
        /// Shrinks toward zero by the deadband: -0.07 with deadband 0.02 gives -0.05, and values at
        /// exactly the deadband give zero.
        /// </summary>
        private static double ApplyDeadband(double value, double deadband) {
            double absolute = Math.Abs(value);
            if (absolute <= deadband) {
                return 0.0;
            }

            return Math.Sign(value) * (absolute - deadband);
        }

        /// <summary>
        /// Adds component by component, which is only meaningful because both twists are in fleet
        /// axes.
        /// </summary>
        private static Twist2D Add(Twist2D first, Twist2D second) {
            return new Twist2D(
                first.VxMetersPerSecond + second.VxMetersPerSecond,
                first.VyMetersPerSecond + second.VyMetersPerSecond,
                first.OmegaRadiansPerSecond + second.OmegaRadiansPerSecond);
        }
    }
}
