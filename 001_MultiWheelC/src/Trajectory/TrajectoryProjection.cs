/*
 * Immutable result of projecting a vehicle pose onto a Trajectory2D. It carries the chosen segment
 * index, the interpolated reference point, signed lateral error, heading error, distance to the
 * reference point and remaining distance. TrajectoryProjector builds it in BuildProjection. The
 * constructor checks the sign and finiteness of the numbers and stores the heading error
 * normalized. ArcLengthMeters is read from the reference point rather than stored separately, so
 * it cannot disagree with it.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Trajectory
{
    /// <summary>
    /// 表示当前车辆世界坐标相对二维轨迹的投影误差结果。
    /// </summary>
    /// <remarks>
    /// 这是只读值类型结果。构造时对输入执行有限值与数值范围检查，横摆角误差先经过规范化再保存。
    /// </remarks>
    public readonly struct TrajectoryProjection
    {
        /// <summary>
        /// 使用已经验证或由内部计算得到的投影误差结果构造投影结果。
        /// </summary>
        /// <param name="segmentStartIndex">
        /// 包含参考点的离散轨迹线段起点索引。
        /// </param>
        /// <param name="referencePoint">
        /// 车辆投影到离散轨迹上的参考点。
        /// </param>
        /// <param name="lateralErrorMeters">
        /// 横向误差，单位为米。
        /// </param>
        /// <param name="headingErrorRadians">
        /// 参考点横摆角与车辆横摆角之间的差值，单位为弧度。
        /// </param>
        /// <param name="distanceToTrajectoryMeters">
        /// 车辆到投影轨迹参考点的欧氏距离，单位为米。
        /// </param>
        /// <param name="remainingDistanceMeters">
        /// 投影参考点到轨迹终点的剩余距离，单位为米。
        /// </param>
        /// <remarks>
        /// 线段起点索引为负数时抛出<see cref="ArgumentOutOfRangeException"/>。
        /// <c>NumericGuard.EnsureFinite</c>检查横向误差和横摆角误差为有限值，
        /// <c>NumericGuard.EnsureFiniteNonNegative</c>保证轨迹距离和剩余距离为有限非负值；
        /// <c>AngleMath.NormalizeRadians</c>规范化横摆角误差后写入<see cref="HeadingErrorRadians"/>。
        /// </remarks>
        public TrajectoryProjection(
            int segmentStartIndex,
            TrajectoryPoint referencePoint,
            double lateralErrorMeters,
            double headingErrorRadians,
            double distanceToTrajectoryMeters,
            double remainingDistanceMeters)
        {
            // Only the lower bound is checked, because the struct holds no trajectory to compare
            // against; an index past the end of a trajectory is accepted here.
            if (segmentStartIndex < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(segmentStartIndex),
                    "投影线段起点索引不能为负数。");
            }

            NumericGuard.EnsureFinite(lateralErrorMeters, nameof(lateralErrorMeters));
            NumericGuard.EnsureFinite(headingErrorRadians, nameof(headingErrorRadians));
            // TrajectoryProjector satisfies these checks by passing a square root and the clamped
            // result of GetRemainingDistanceMeters.
            NumericGuard.EnsureFiniteNonNegative(distanceToTrajectoryMeters, nameof(distanceToTrajectoryMeters));
            NumericGuard.EnsureFiniteNonNegative(remainingDistanceMeters, nameof(remainingDistanceMeters));
            SegmentStartIndex = segmentStartIndex;
            // The reference point is stored as given; the checks on its values are those of the
            // TrajectoryPoint constructor.
            ReferencePoint = referencePoint;
            LateralErrorMeters = lateralErrorMeters;
            // Normalizing here means the stored value can differ from the argument when an
            // unnormalized angle is passed, so all readers see one representation of the heading
            // error.
            HeadingErrorRadians = AngleMath.NormalizeRadians(headingErrorRadians);
            DistanceToTrajectoryMeters = distanceToTrajectoryMeters;
            RemainingDistanceMeters = remainingDistanceMeters;
        }

        /// <summary>
        /// 获取投影时使用的离散轨迹线段起点索引。
        /// </summary>
        public int SegmentStartIndex { get; }

        /// <summary>
        /// 获取车辆投影到离散轨迹上的参考点。
        /// </summary>
        public TrajectoryPoint ReferencePoint { get; }

        /// <summary>
        /// 获取横向误差，单位为米。
        /// </summary>
        public double LateralErrorMeters { get; }

        /// <summary>
        /// 获取参考点横摆角与车辆横摆角之间的规范化差值，单位为弧度。
        /// </summary>
        public double HeadingErrorRadians { get; }

        /// <summary>
        /// 获取车辆到投影轨迹参考点的欧氏距离，单位为米。
        /// </summary>
        public double DistanceToTrajectoryMeters { get; }

        /// <summary>
        /// 获取投影参考点到轨迹终点的剩余距离，单位为米。
        /// </summary>
        public double RemainingDistanceMeters { get; }

        /// <summary>
        /// 获取投影参考点在轨迹上的累计弧长，单位为米。
        /// </summary>
        public double ArcLengthMeters => ReferencePoint.ArcLengthMeters;
    }
}
