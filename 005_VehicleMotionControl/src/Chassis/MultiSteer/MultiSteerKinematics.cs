/*
 * Turns a body twist into a heading and speed command for each module, using the rigid-body
 * velocity of its mounting point: vx − ω·y and vy + ω·x.
 */
using System;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Chassis.MultiSteer
{
    /// <summary>
    /// 模块级多舵轮底盘的运动学解算器。
    /// </summary>
    public sealed class MultiSteerKinematics
    {
        private readonly MultiSteerLayout layout;

        public MultiSteerKinematics(MultiSteerLayout layout)
        {
            this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
        }

        /// <summary>
        /// One entry per wheel, in layout order: the module's heading and its non-negative speed.
        /// </summary>
        public (double Angle, double Speed)[] Compute(Twist2D bodyTwist)
        {
            var result = new (double Angle, double Speed)[layout.Wheels.Count];
            for (int i = 0; i < layout.Wheels.Count; i++)
            {
                Point2D wheelPosition = layout.Wheels[i].PositionInBodyFrame;
                double vx = bodyTwist.VxMetersPerSecond - bodyTwist.OmegaRadiansPerSecond * wheelPosition.YMeters;
                double vy = bodyTwist.VyMetersPerSecond + bodyTwist.OmegaRadiansPerSecond * wheelPosition.XMeters;
                if (!NumericGuard.IsFinite(vx) || !NumericGuard.IsFinite(vy))
                {
                    throw new ArithmeticException("模块速度解算结果超出有限数值范围。");
                }

                // Heading comes from Atan2, so it lies in (−π, π] and a stationary module reports
                // heading 0; speed is the magnitude and is never negative. Example: ω = 1 rad/s at
                // (0, 0.5) with no translation gives velocity (−0.5, 0), so heading π and speed
                // 0.5.
                result[i] = (Math.Atan2(vy, vx), Math.Sqrt(vx * vx + vy * vy));
            }

            return result;
        }
    }
}
