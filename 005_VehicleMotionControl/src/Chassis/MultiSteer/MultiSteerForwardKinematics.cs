/*
 * Estimates the body twist from measured module headings and speeds by least squares. Each
 * module's velocity is split into x and y parts, and the rigid-body model (vx − ω·y, vy + ω·x) is
 * fitted over all modules. The first pass gathers position and velocity sums, and the second
 * measures how far the mountings spread around their centroid. The closed-form solution then
 * yields ω first and the translation from it. Feedback entries must follow the layout's wheel
 * order.
 */
using System;
using System.Collections.Generic;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Chassis.MultiSteer
{
    /// <summary>
    /// 模块级多舵轮底盘的正运动学求解器。
    /// </summary>
    public sealed class MultiSteerForwardKinematics
    {
        private readonly MultiSteerLayout layout;

        public MultiSteerForwardKinematics(MultiSteerLayout layout)
        {
            this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
        }

        public Twist2D Compute(IReadOnlyList<(double Angle, double Speed)> actualModules)
        {
            if (actualModules == null)
            {
                throw new ArgumentNullException(nameof(actualModules));
            }

            if (actualModules.Count != layout.Wheels.Count)
            {
                throw new ArgumentException("反馈数量必须与布局一致。", nameof(actualModules));
            }

            int wheelCount = layout.Wheels.Count;
            double sumX = 0.0D;
            double sumY = 0.0D;
            double sumVx = 0.0D;
            double sumVy = 0.0D;
            double sumRotationSource = 0.0D;

            for (int i = 0; i < wheelCount; i++)
            {
                (double angle, double speed) = actualModules[i];
                // Speed may be negative, in which case cos and sin give a velocity opposite the
                // heading.
                NumericGuard.EnsureFinite(angle, speed, nameof(actualModules));
                Point2D wheelPosition = layout.Wheels[i].PositionInBodyFrame;
                double wheelVx = speed * Math.Cos(angle);
                double wheelVy = speed * Math.Sin(angle);
                if (!NumericGuard.IsFinite(wheelVx) || !NumericGuard.IsFinite(wheelVy))
                {
                    throw new ArithmeticException("模块反馈速度计算溢出。");
                }

                sumX += wheelPosition.XMeters;
                sumY += wheelPosition.YMeters;
                sumVx += wheelVx;
                sumVy += wheelVy;
                // Accumulates Σ(x·vy − y·vx), the rotational moment of the measured velocities
                // about the body origin.
                sumRotationSource += wheelPosition.XMeters * wheelVy - wheelPosition.YMeters * wheelVx;
            }

            double count = wheelCount;
            double centroidX = sumX / count;
            double centroidY = sumY / count;
            double positionInertia = 0.0D;
            for (int i = 0; i < wheelCount; i++)
            {
                Point2D wheelPosition = layout.Wheels[i].PositionInBodyFrame;
                double dx = wheelPosition.XMeters - centroidX;
                double dy = wheelPosition.YMeters - centroidY;
                positionInertia += dx * dx + dy * dy;
            }

            // Zero spread means every module shares one position, where rotation cannot be
            // separated from translation.
            if (!NumericGuard.IsFinite(positionInertia) || positionInertia <= 0.0D)
            {
                throw new ArithmeticException("模块布局的安装位置不足以反解车体角速度。");
            }

            // The least-squares ω is the moment taken about the centroid divided by the spread.
            // Example: modules at (±0.5, 0) reporting velocities (0, ±0.5) give a moment of 0.5
            // and a spread of 0.5, so ω = 1 and both translations are 0.
            double omega = (sumRotationSource + (sumY * sumVx - sumX * sumVy) / count)
                / positionInertia;
            // Mean wheel velocity with the rotation implied by the fitted ω removed, which gives
            // the velocity of the body origin.
            double bodyVx = (sumVx + sumY * omega) / count;
            double bodyVy = (sumVy - sumX * omega) / count;
            if (!NumericGuard.IsFinite(bodyVx) || !NumericGuard.IsFinite(bodyVy) || !NumericGuard.IsFinite(omega))
            {
                throw new ArithmeticException("车体速度反解结果超出有限数值范围。");
            }

            return new Twist2D(bodyVx, bodyVy, omega);
        }
    }
}
