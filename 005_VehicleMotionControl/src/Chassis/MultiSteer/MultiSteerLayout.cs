/*
 * Holds the ordered, read-only set of steering modules used by both kinematics solvers, whose
 * per-wheel arrays follow this order. The constructor enumerates the input once into an array and
 * checks it before exposing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VehicleMotionControl.Chassis.Wheels;

namespace VehicleMotionControl.Chassis.MultiSteer
{
    /// <summary>
    /// 多舵轮底盘的轮子布局
    /// </summary>
    public sealed class MultiSteerLayout
    {
        public MultiSteerLayout(IEnumerable<SteerWheel> wheels)
        {
            if (wheels == null)
            {
                throw new ArgumentNullException(nameof(wheels));
            }

            SteerWheel[] wheelArray = wheels.ToArray();
            if (wheelArray.Length < 2)
            {
                throw new ArgumentException("多舵轮底盘至少需要两个模块。", nameof(wheels));
            }

            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            bool hasPositionSpan = false;
            for (int i = 0; i < wheelArray.Length; i++)
            {
                SteerWheel wheel = wheelArray[i];
                if (wheel == null)
                {
                    throw new ArgumentException("模块集合不能包含null。", nameof(wheels));
                }

                // Ids compare ordinally, so case matters. Wheel already rejects null or blank ids,
                // so Add never sees null.
                if (!identifiers.Add(wheel.Id))
                {
                    throw new ArgumentException($"模块标识重复：{wheel.Id}。", nameof(wheels));
                }

                // Each module is compared with the first by exact equality, and one differing
                // position is enough. This is what keeps the forward solver's position spread
                // above zero.
                if (i > 0 && !SamePosition(wheel, wheelArray[0]))
                {
                    hasPositionSpan = true;
                }
            }

            if (!hasPositionSpan)
            {
                throw new ArgumentException("模块至少需要两处不同的安装位置。", nameof(wheels));
            }

            // Only a read-only view of the private array is exposed, so callers cannot replace
            // modules afterwards.
            Wheels = Array.AsReadOnly(wheelArray);
        }

        public IReadOnlyList<SteerWheel> Wheels { get; }

        private static bool SamePosition(SteerWheel first, SteerWheel second)
        {
            return first.PositionInBodyFrame.XMeters == second.PositionInBodyFrame.XMeters
                && first.PositionInBodyFrame.YMeters == second.PositionInBodyFrame.YMeters;
        }
    }
}
