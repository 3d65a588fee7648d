using System;
using System.Collections.Generic;
using VehicleMotionControl.Chassis.Wheels;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Chassis.MultiSteer
{
    /// <summary>
    /// 多舵轮底盘的轮组目标生成器：把车体速度请求变成各轮组的舵角和滚动速度目标。
    /// Modules steer first and drive only once every one has reached its angle; speeds follow
    /// the acceleration and deceleration limits, and a module whose angle is out of its steering
    /// range is turned by π with negated speed. Angles are physical steering positions, compared
    /// without wrapping. Output is in layout order.
    /// </summary>
    public sealed class MultiSteerSetpointGenerator
    {
        private readonly MultiSteerLayout layout;
        private readonly MultiSteerKinematics kinematics;
        private readonly MultiSteerForwardKinematics forwardKinematics;
        private readonly double acceleration;
        private readonly double deceleration;
        private readonly double alignmentTolerance;
        private readonly double rotationAlignmentTolerance;
        private readonly double fastAlignmentRate;

        // Last commanded state; null until the first call after construction or Reset seeds it
        // from the feedback.
        private double[] angles;
        private double[] speeds;
        private double[] lastFeedbackAngles;
        private double omega;
        private bool reversalPending;

        /// <param name="alignmentTolerance">Largest angle error (rad) at which a module counts as aligned.</param>
        /// <param name="rotationAlignmentTolerance">The tighter tolerance (rad) for a pure rotation and for PrepareRotation.</param>
        /// <param name="fastAlignmentRate">Largest measured steering rate (rad/s) at which a module at rest counts as arrived.</param>
        public MultiSteerSetpointGenerator(
            MultiSteerLayout layout,
            double accelerationMetersPerSecondSquared,
            double decelerationMetersPerSecondSquared,
            double alignmentTolerance = 5.0 * Math.PI / 180.0,
            double rotationAlignmentTolerance = 0.02,
            double fastAlignmentRate = 7.0 * Math.PI / 180.0)
        {
            this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
            NumericGuard.EnsureFinitePositive(accelerationMetersPerSecondSquared, nameof(accelerationMetersPerSecondSquared));
            NumericGuard.EnsureFinitePositive(decelerationMetersPerSecondSquared, nameof(decelerationMetersPerSecondSquared));
            NumericGuard.EnsureFinitePositive(alignmentTolerance, nameof(alignmentTolerance));
            NumericGuard.EnsureFinitePositive(rotationAlignmentTolerance, nameof(rotationAlignmentTolerance));
            NumericGuard.EnsureFinitePositive(fastAlignmentRate, nameof(fastAlignmentRate));
            kinematics = new MultiSteerKinematics(layout);
            forwardKinematics = new MultiSteerForwardKinematics(layout);
            acceleration = accelerationMetersPerSecondSquared;
            deceleration = decelerationMetersPerSecondSquared;
            this.alignmentTolerance = alignmentTolerance;
            this.rotationAlignmentTolerance = rotationAlignmentTolerance;
            this.fastAlignmentRate = fastAlignmentRate;
        }

        /// <summary>
        /// True when the last result was SpeedLimited only by the ramp or the speed limits, with
        /// every module aligned, so the vehicle still follows the requested motion, only slower.
        /// </summary>
        public bool SpeedStepContinuesTracking { get; private set; }

        /// <summary>
        /// The third element is the body angular velocity (rad/s) that goes with the module
        /// speeds, as DiffSteerWheelAllocator takes it.
        /// </summary>
        public (MultiSteerSetpointStatus Status, (double AngleRadians, double SpeedMetersPerSecond)[] States, double CommonSpeedMetersPerSecond)
            Compute(Twist2D desired, IReadOnlyList<(double AngleRadians, double SpeedMetersPerSecond)> feedback, double deltaTimeSeconds)
        {
            bool settled = Observe(feedback, deltaTimeSeconds);
            int count = layout.Wheels.Count;
            (double Angle, double Speed)[] modules = kinematics.Compute(desired);
            var targetAngles = new double[count];
            var targetSpeeds = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (modules[i].Speed == 0.0D)
                {
                    // A module with nothing to do keeps its angle.
                    targetAngles[i] = angles[i];
                }
                else if (!TryFold(i, modules[i].Angle, out targetAngles[i], out bool flipped))
                {
                    return Unreachable();
                }
                else
                {
                    targetSpeeds[i] = flipped ? -modules[i].Speed : modules[i].Speed;
                }
            }

            // One common factor keeps the ratio between modules, so the twist keeps its shape.
            double scale = SpeedLimitScale(targetSpeeds, desired.OmegaRadiansPerSecond);
            for (int i = 0; i < count; i++)
            {
                targetSpeeds[i] *= scale;
            }

            double targetOmega = desired.OmegaRadiansPerSecond * scale;
            if (IsStopped())
            {
                Array.Copy(targetAngles, angles, count);
                if (Array.TrueForAll(targetSpeeds, speed => speed == 0.0D))
                {
                    return Hold(MultiSteerSetpointStatus.Idle);
                }

                bool pureRotation = desired.VxMetersPerSecond == 0.0D && desired.VyMetersPerSecond == 0.0D;
                if (!settled || !IsAligned(feedback, pureRotation ? rotationAlignmentTolerance : alignmentTolerance))
                {
                    return Hold(MultiSteerSetpointStatus.AligningAndSpinning);
                }

                return Ramp(targetSpeeds, targetOmega, scale < 1.0D, true, deltaTimeSeconds);
            }

            // While rolling, a large steering change or a change of rolling direction first brings
            // every module to rest on its present angle.
            bool realign = false;
            bool reversal = false;
            for (int i = 0; i < count; i++)
            {
                realign |= targetSpeeds[i] != 0.0D && Math.Abs(targetAngles[i] - angles[i]) > alignmentTolerance;
                reversal |= speeds[i] * targetSpeeds[i] < 0.0D;
            }

            if (realign || reversal)
            {
                reversalPending |= reversal;
                return Ramp(new double[count], 0.0D, false, false, deltaTimeSeconds);
            }

            Array.Copy(targetAngles, angles, count);
            if (!IsAligned(feedback, alignmentTolerance))
            {
                return Ramp(new double[count], 0.0D, false, false, deltaTimeSeconds);
            }

            return Ramp(targetSpeeds, targetOmega, scale < 1.0D, true, deltaTimeSeconds);
        }

        /// <summary>
        /// Steers every module to one direction at zero speed; Prepared once all are within the
        /// alignment tolerance and have stopped turning.
        /// </summary>
        public (MultiSteerSetpointStatus Status, (double AngleRadians, double SpeedMetersPerSecond)[] States, double CommonSpeedMetersPerSecond)
            AlignWheels(double directionRadians, IReadOnlyList<(double AngleRadians, double SpeedMetersPerSecond)> feedback, double deltaTimeSeconds)
        {
            NumericGuard.EnsureFinite(directionRadians, nameof(directionRadians));
            bool settled = Observe(feedback, deltaTimeSeconds);
            var targetAngles = new double[layout.Wheels.Count];
            for (int i = 0; i < targetAngles.Length; i++)
            {
                if (!TryFold(i, directionRadians, out targetAngles[i], out _))
                {
                    return Unreachable();
                }
            }

            return Prepare(targetAngles, alignmentTolerance, settled, feedback, deltaTimeSeconds);
        }

        /// <summary>
        /// Steers every module tangent to its circle about the body origin, the pose for turning in
        /// place, at zero speed; Prepared within the rotation alignment tolerance.
        /// </summary>
        public (MultiSteerSetpointStatus Status, (double AngleRadians, double SpeedMetersPerSecond)[] States, double CommonSpeedMetersPerSecond)
            PrepareRotation(double omegaRadiansPerSecond, IReadOnlyList<(double AngleRadians, double SpeedMetersPerSecond)> feedback, double deltaTimeSeconds)
        {
            NumericGuard.EnsureFinite(omegaRadiansPerSecond, nameof(omegaRadiansPerSecond));
            bool settled = Observe(feedback, deltaTimeSeconds);
            double sign = omegaRadiansPerSecond < 0.0D ? -1.0D : 1.0D;
            var targetAngles = new double[layout.Wheels.Count];
            for (int i = 0; i < targetAngles.Length; i++)
            {
                // Direction of ω × r: (−y, x) for a positive rate.
                Point2D position = layout.Wheels[i].PositionInBodyFrame;
                double direction = Math.Atan2(sign * position.XMeters, -sign * position.YMeters);
                if (!TryFold(i, direction, out targetAngles[i], out _))
                {
                    return Unreachable();
                }
            }

            return Prepare(targetAngles, rotationAlignmentTolerance, settled, feedback, deltaTimeSeconds);
        }

        /// <summary>
        /// Forgets the commanded state; the next call is seeded from its feedback.
        /// </summary>
        public void Reset()
        {
            angles = null;
            speeds = null;
            lastFeedbackAngles = null;
            omega = 0.0D;
            reversalPending = false;
            SpeedStepContinuesTracking = false;
        }

        private (MultiSteerSetpointStatus, (double, double)[], double) Prepare(
            double[] targetAngles,
            double tolerance,
            bool settled,
            IReadOnlyList<(double AngleRadians, double SpeedMetersPerSecond)> feedback,
            double deltaTimeSeconds)
        {
            if (!IsStopped())
            {
                return Ramp(new double[targetAngles.Length], 0.0D, false, false, deltaTimeSeconds);
            }

            Array.Copy(targetAngles, angles, targetAngles.Length);
            return Hold(settled && IsAligned(feedback, tolerance)
                ? MultiSteerSetpointStatus.Prepared
                : MultiSteerSetpointStatus.AligningAndSpinning);
        }

        /// <summary>
        /// Moves all speeds toward the targets by one common fraction of the way, the largest the
        /// acceleration (speeding up) and deceleration (slowing down) allow in this step.
        /// </summary>
        private (MultiSteerSetpointStatus, (double, double)[], double) Ramp(
            double[] targetSpeeds,
            double targetOmega,
            bool scaled,
            bool continuesTracking,
            double deltaTimeSeconds)
        {
            double fraction = 1.0D;
            for (int i = 0; i < targetSpeeds.Length; i++)
            {
                double change = Math.Abs(targetSpeeds[i] - speeds[i]);
                if (change > 0.0D)
                {
                    double rate = Math.Abs(targetSpeeds[i]) > Math.Abs(speeds[i]) ? acceleration : deceleration;
                    fraction = Math.Min(fraction, rate * deltaTimeSeconds / change);
                }
            }

            bool allZero = true;
            for (int i = 0; i < targetSpeeds.Length; i++)
            {
                speeds[i] = fraction >= 1.0D ? targetSpeeds[i] : speeds[i] + fraction * (targetSpeeds[i] - speeds[i]);
                allZero &= speeds[i] == 0.0D;
            }

            omega = allZero ? 0.0D : fraction >= 1.0D ? targetOmega : omega + fraction * (targetOmega - omega);
            MultiSteerSetpointStatus status;
            if (allZero)
            {
                // At rest: the pause before a reversal, the end of a stop forced by steering, or a
                // plain stop.
                status = reversalPending ? MultiSteerSetpointStatus.ReversalPaused
                    : continuesTracking ? MultiSteerSetpointStatus.Idle : MultiSteerSetpointStatus.AligningAndSpinning;
                reversalPending = false;
            }
            else
            {
                status = fraction < 1.0D || scaled || !continuesTracking
                    ? MultiSteerSetpointStatus.SpeedLimited
                    : MultiSteerSetpointStatus.Running;
            }

            SpeedStepContinuesTracking = status == MultiSteerSetpointStatus.SpeedLimited && continuesTracking;
            return (status, States(), omega);
        }

        private (MultiSteerSetpointStatus, (double, double)[], double) Hold(MultiSteerSetpointStatus status)
        {
            Array.Clear(speeds);
            omega = 0.0D;
            SpeedStepContinuesTracking = false;
            return (status, States(), 0.0D);
        }

        private (MultiSteerSetpointStatus, (double, double)[], double) Unreachable()
        {
            SpeedStepContinuesTracking = false;
            var states = States();
            for (int i = 0; i < states.Length; i++)
            {
                states[i].Item2 = 0.0D;
            }

            return (MultiSteerSetpointStatus.Unreachable, states, 0.0D);
        }

        private (double, double)[] States()
        {
            var states = new (double, double)[angles.Length];
            for (int i = 0; i < states.Length; i++)
            {
                states[i] = (angles[i], speeds[i]);
            }

            return states;
        }

        /// <summary>
        /// Checks the input, seeds the state on the first call and tells whether every module's
        /// measured steering rate is within the fast alignment rate (false on the first call).
        /// </summary>
        private bool Observe(IReadOnlyList<(double AngleRadians, double SpeedMetersPerSecond)> feedback, double deltaTimeSeconds)
        {
            if (feedback == null)
            {
                throw new ArgumentNullException(nameof(feedback));
            }

            int count = layout.Wheels.Count;
            if (feedback.Count != count)
            {
                throw new ArgumentException("反馈数量必须与布局一致。", nameof(feedback));
            }

            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            var feedbackAngles = new double[count];
            for (int i = 0; i < count; i++)
            {
                NumericGuard.EnsureFinite(feedback[i].AngleRadians, feedback[i].SpeedMetersPerSecond, nameof(feedback));
                feedbackAngles[i] = feedback[i].AngleRadians;
            }

            bool settled = lastFeedbackAngles != null;
            for (int i = 0; settled && i < count; i++)
            {
                settled = Math.Abs(feedbackAngles[i] - lastFeedbackAngles[i]) <= fastAlignmentRate * deltaTimeSeconds;
            }

            lastFeedbackAngles = feedbackAngles;
            if (angles == null)
            {
                angles = (double[])feedbackAngles.Clone();
                speeds = new double[count];
                for (int i = 0; i < count; i++)
                {
                    speeds[i] = feedback[i].SpeedMetersPerSecond;
                }

                omega = IsStopped() ? 0.0D : forwardKinematics.Compute(feedback).OmegaRadiansPerSecond;
            }

            return settled;
        }

        private bool IsStopped() => Array.TrueForAll(speeds, speed => speed == 0.0D);

        private bool IsAligned(IReadOnlyList<(double AngleRadians, double SpeedMetersPerSecond)> feedback, double tolerance)
        {
            for (int i = 0; i < angles.Length; i++)
            {
                if (Math.Abs(feedback[i].AngleRadians - angles[i]) > tolerance)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Of the headings angle + kπ inside the module's steering range, picks the one nearest
        /// its last commanded angle; an odd k means the speed is negated.
        /// </summary>
        private bool TryFold(int index, double angle, out double folded, out bool flipped)
        {
            SteerWheel wheel = layout.Wheels[index];
            folded = 0.0D;
            flipped = false;
            bool found = false;
            for (int k = -4; k <= 4; k++)
            {
                double candidate = angle + k * Math.PI;
                if (candidate >= wheel.MinimumSteeringAngleRadians - 1e-9 && candidate <= wheel.MaximumSteeringAngleRadians + 1e-9
                    && (!found || Math.Abs(candidate - angles[index]) < Math.Abs(folded - angles[index])))
                {
                    folded = Math.Min(Math.Max(candidate, wheel.MinimumSteeringAngleRadians), wheel.MaximumSteeringAngleRadians);
                    flipped = (k & 1) != 0;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// The common factor (at most 1) that keeps every module within its speed limit and, for a
        /// differential pair, both wheels within theirs once the body rate is added.
        /// </summary>
        private double SpeedLimitScale(double[] targetSpeeds, double bodyOmega)
        {
            double scale = 1.0D;
            for (int i = 0; i < targetSpeeds.Length; i++)
            {
                SteerWheel wheel = layout.Wheels[i];
                double speed = Math.Abs(targetSpeeds[i]);
                if (speed > wheel.MaximumSpeedMetersPerSecond)
                {
                    scale = Math.Min(scale, wheel.MaximumSpeedMetersPerSecond / speed);
                }

                if (wheel is DiffSteerWheel pair)
                {
                    double wheelSpeed = speed + pair.WheelSpacingMeters * 0.5D * Math.Abs(bodyOmega);
                    if (wheelSpeed > pair.MaximumWheelSpeedMetersPerSecond)
                    {
                        scale = Math.Min(scale, pair.MaximumWheelSpeedMetersPerSecond / wheelSpeed);
                    }
                }
            }

            return scale;
        }
    }
}
