/*
 * Immutable result of projecting a vehicle pose onto a trajectory. Its constructor is internal, so
 * only code in this assembly can create populated instances. The constructor rejects a negative
 * segment index and non-finite errors, requires non-negative distances, and stores the heading
 * error normalized to [-π, π). ArcLengthMeters is read through the reference point rather than
 * stored, so it always agrees with ReferencePoint.
 */
using System;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Trajectory;

/// <summary>
/// 车辆当前状态在轨迹上的完整投影结果。
/// </summary>
public readonly struct TrajectoryProjection
{
    internal TrajectoryProjection(
        int segmentStartIndex,
        TrajectoryPoint referencePoint,
        double lateralErrorMeters,
        double headingErrorRadians,
        double distanceToTrajectoryMeters,
        double remainingDistanceMeters)
    {
        // Only the lower bound is checked, because the upper bound depends on a trajectory this
        // type never sees.
        if (segmentStartIndex < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(segmentStartIndex),
                "投影线段起点索引不能为负数。");
        }

        NumericGuard.EnsureFinite(lateralErrorMeters, nameof(lateralErrorMeters));
        NumericGuard.EnsureFinite(
            headingErrorRadians,
            nameof(headingErrorRadians));
        // Distances are magnitudes, so negative values are rejected. Zero means the vehicle sits
        // on the trajectory or the projection is at its end.
        NumericGuard.EnsureFiniteNonNegative(
            distanceToTrajectoryMeters,
            nameof(distanceToTrajectoryMeters));
        NumericGuard.EnsureFiniteNonNegative(
            remainingDistanceMeters,
            nameof(remainingDistanceMeters));

        SegmentStartIndex = segmentStartIndex;
        ReferencePoint = referencePoint;
        LateralErrorMeters = lateralErrorMeters;
        // Normalizing here stores an error supplied as 3π/2 as -π/2.
        HeadingErrorRadians = AngleMath.NormalizeRadians(
            headingErrorRadians);
        DistanceToTrajectoryMeters = distanceToTrajectoryMeters;
        RemainingDistanceMeters = remainingDistanceMeters;
    }

    /// <summary>
    /// 获取投影点所在线段的起点索引。
    /// </summary>
    public int SegmentStartIndex { get; }

    /// <summary>
    /// 获取车辆投影所在的轨迹参考点。
    /// </summary>
    public TrajectoryPoint ReferencePoint { get; }

    /// <summary>
    /// 获取车辆相对参考轨迹的带符号横向误差。
    /// 正值表示车辆位于轨迹右侧。
    /// </summary>
    public double LateralErrorMeters { get; }

    /// <summary>
    /// 获取车辆航向相对参考轨迹切线方向的误差。
    /// 正值表示车辆航向需要按逆时针方向继续修正。
    /// </summary>
    public double HeadingErrorRadians { get; }

    /// <summary>
    /// 获取车辆到投影点的直线距离。
    /// </summary>
    public double DistanceToTrajectoryMeters { get; }

    /// <summary>
    /// 获取投影点到轨迹终点的轨迹长度。
    /// </summary>
    public double RemainingDistanceMeters { get; }

    /// <summary>
    /// 获取投影点的累计弧长。
    /// </summary>
    public double ArcLengthMeters => ReferencePoint.ArcLengthMeters;
}
