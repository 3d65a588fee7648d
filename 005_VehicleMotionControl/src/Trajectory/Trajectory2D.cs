/*
 * Holds a validated polyline of trajectory points ordered by cumulative arc length and answers
 * arc-length queries on it: clamped sampling, remaining distance, segment lookup and suffix
 * replacement. The constructor copies the input and checks every adjacent pair, so later methods
 * can assume at least two points, a start at 0 m, strictly increasing arc lengths and no
 * coincident neighbours. SampleAtArcLength locates a segment with the binary search in
 * FindSegmentStartIndex and then interpolates it. WithReplacedSuffix combines the same pieces into
 * a new instance and leaves this one unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Trajectory;

/// <summary>
/// 以折线为基础表示二维参考轨迹，并通过累积弧长进行定位和采样。
/// </summary>
public sealed class Trajectory2D
{
    /// <summary>
    /// ValidateSegment compares this value squared against the squared neighbour distance, which
    /// avoids a square root.
    /// </summary>
    private const double CoincidentPointToleranceMeters = 1e-6;

    // 相邻点的累计弧长增量最多可以比端点直线距离短1e-6m，用于容纳数值误差。
    private const double ArcLengthConsistencyToleranceMeters = 1e-6;

    /// <summary>
    /// These four tolerances are used only by EnsureMatchingConnection, when checking that a
    /// replacement suffix starts where this trajectory is cut.
    /// </summary>
    private const double ConnectionPositionToleranceMeters = 1e-9;
    private const double ConnectionYawToleranceRadians = 1e-9;
    private const double ConnectionCurvatureTolerancePerMeter = 1e-9;
    private const double ConnectionSpeedToleranceMetersPerSecond = 1e-9;

    /// <summary>
    /// Nothing mutates this array after construction, and _readOnlyPoints wraps this same array
    /// rather than copying it.
    /// </summary>
    private readonly TrajectoryPoint[] _points;
    private readonly ReadOnlyCollection<TrajectoryPoint> _readOnlyPoints;

    /// <summary>
    /// 使用按弧长升序排列的轨迹点创建轨迹。
    /// </summary>
    public Trajectory2D(IEnumerable<TrajectoryPoint> points)
    {
        if (points == null)
        {
            throw new ArgumentNullException(nameof(points));
        }

        _points = points.ToArray();
        if (_points.Length < 2)
        {
            throw new ArgumentException("二维轨迹至少需要两个轨迹点。", nameof(points));
        }

        // The comparison is exact, so a start of 1e-12 m is rejected. Together with strictly
        // increasing arc lengths, this makes TotalLengthMeters the length of the whole polyline.
        if (_points[0].ArcLengthMeters != 0.0)
        {
            throw new ArgumentException("轨迹起点的累计弧长必须为0m。", nameof(points));
        }

        for (var index = 1; index < _points.Length; index++)
        {
            ValidateSegment(
                _points[index - 1],
                _points[index],
                index,
                nameof(points));
        }

        _readOnlyPoints = Array.AsReadOnly(_points);
    }

    /// <summary>
    /// 获取轨迹点数量。
    /// </summary>
    public int Count => _points.Length;

    /// <summary>
    /// 按顺序访问轨迹点。
    /// </summary>
    public TrajectoryPoint this[int index] => _points[index];

    /// <summary>
    /// 以只读视图访问全部轨迹点。
    /// </summary>
    public IReadOnlyList<TrajectoryPoint> Points => _readOnlyPoints;

    /// <summary>
    /// 获取起点。
    /// </summary>
    public TrajectoryPoint StartPoint => _points[0];

    /// <summary>
    /// 获取终点。
    /// </summary>
    public TrajectoryPoint EndPoint => _points[_points.Length - 1];

    /// <summary>
    /// 获取轨迹总长度。
    /// </summary>
    public double TotalLengthMeters => EndPoint.ArcLengthMeters;

    /// <summary>
    /// 获取当前累计弧长之后仍需跨越的轨迹长度。
    /// </summary>
    /// <param name="arcLengthMeters">从轨迹起点开始的累计弧长。</param>
    /// <returns>从指定弧长到轨迹终点的剩余长度。</returns>
    public double GetRemainingDistanceMeters(double arcLengthMeters)
    {
        NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));

        // The result is clamped at both ends: -2 m returns the full length and anything past the
        // end returns 0, so it always lies in [0, TotalLengthMeters].
        if (arcLengthMeters <= 0.0)
        {
            return TotalLengthMeters;
        }

        if (arcLengthMeters >= TotalLengthMeters)
        {
            return 0.0;
        }

        return TotalLengthMeters - arcLengthMeters;
    }

    /// <summary>
    /// Creates a trajectory by replacing the suffix after the specified arc length with a new suffix.
    /// </summary>
    /// <param name="connectionArcLengthMeters">The arc length on this trajectory where the replacement suffix starts.</param>
    /// <param name="replacement">The replacement suffix. Its first point must match the interpolated connection point.</param>
    /// <returns>A new trajectory formed by the original prefix and the replacement suffix.</returns>
    public Trajectory2D WithReplacedSuffix(
        double connectionArcLengthMeters,
        Trajectory2D replacement)
    {
        if (replacement == null)
        {
            throw new ArgumentNullException(nameof(replacement));
        }

        NumericGuard.EnsureFiniteNonNegative(
            connectionArcLengthMeters,
            nameof(connectionArcLengthMeters));
        // The accepted range is [0, TotalLengthMeters], so a connection at exactly the end appends
        // the replacement as an extension.
        if (connectionArcLengthMeters > TotalLengthMeters)
        {
            throw new ArgumentOutOfRangeException(
                nameof(connectionArcLengthMeters),
                "连接弧长不能超过原轨迹总长度。");
        }

        // When the arc length falls exactly on a stored point, that point is reused unchanged. At
        // the total length the lookup returns the last segment's start, which does not match, so
        // SampleAtArcLength supplies EndPoint instead.
        var connectionSegmentStartIndex = FindSegmentStartIndex(connectionArcLengthMeters);
        var connectionPoint = _points[connectionSegmentStartIndex].ArcLengthMeters == connectionArcLengthMeters
            ? _points[connectionSegmentStartIndex]
            : SampleAtArcLength(connectionArcLengthMeters);
        // Checked before any merging, so a mismatched suffix fails with ArgumentException and no
        // partial result is built.
        EnsureMatchingConnection(connectionPoint, replacement.StartPoint, nameof(replacement));

        var mergedPoints = new List<TrajectoryPoint>();
        // Only points strictly before the connection are kept. A point lying exactly at the
        // connection arc length is re-added as connectionPoint below, so it is not duplicated.
        for (var index = 0; index < _points.Length; index++)
        {
            if (_points[index].ArcLengthMeters >= connectionArcLengthMeters)
            {
                break;
            }

            mergedPoints.Add(_points[index]);
        }

        mergedPoints.Add(connectionPoint);
        // Starts at index 1 because replacement index 0 was checked to coincide with
        // connectionPoint. Replacement arc lengths start at 0, so adding the connection arc length
        // rebases them. For example, connecting at 12 m turns a replacement point at 3 m into 15
        // m.
        for (var index = 1; index < replacement.Count; index++)
        {
            var replacementPoint = replacement[index];
            var arcLengthMeters =
                connectionArcLengthMeters + replacementPoint.ArcLengthMeters;
            // Either overflow or rounding that makes the shifted value no larger than the previous
            // one stops the merge with ArithmeticException.
            if (!NumericGuard.IsFinite(arcLengthMeters) ||
                arcLengthMeters <= mergedPoints[mergedPoints.Count - 1].ArcLengthMeters)
            {
                throw new ArithmeticException("拼接弧长无法表示为有限且严格递增的数值。");
            }

            // Pose, curvature and speed are taken unchanged from the replacement; only the arc
            // length is rebased.
            mergedPoints.Add(new TrajectoryPoint(
                arcLengthMeters,
                replacementPoint.PoseInWorld,
                replacementPoint.CurvaturePerMeter,
                replacementPoint.ReferenceSpeedMetersPerSecond));
        }

        // The constructor re-runs every segment check on the merged list. A kept prefix point
        // within 1e-6 m of the connection point therefore makes this call throw ArgumentException.
        return new Trajectory2D(mergedPoints);
    }

    /// <summary>
    /// 按累计弧长进行线性插值采样，并将采样点夹取到轨迹端点范围内。
    /// </summary>
    /// <param name="arcLengthMeters">从轨迹起点开始的累计弧长。</param>
    /// <returns>插值后的轨迹点。</returns>
    public TrajectoryPoint SampleAtArcLength(double arcLengthMeters)
    {
        NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));

        // Out-of-range arc lengths clamp to the stored end points instead of extrapolating.
        if (arcLengthMeters <= 0.0)
        {
            return StartPoint;
        }

        if (arcLengthMeters >= TotalLengthMeters)
        {
            return EndPoint;
        }

        var segmentStartIndex = FindSegmentStartIndex(arcLengthMeters);
        var segmentStart = _points[segmentStartIndex];
        var segmentEnd = _points[segmentStartIndex + 1];
        // The denominator is positive because arc lengths strictly increase. For example, a
        // segment from 10 m to 14 m sampled at 11 m gives ratio 0.25.
        var interpolationRatio =
            (arcLengthMeters - segmentStart.ArcLengthMeters) /
            (segmentEnd.ArcLengthMeters - segmentStart.ArcLengthMeters);

        return InterpolateSegment(segmentStartIndex, interpolationRatio);
    }

    internal TrajectoryPoint InterpolateSegment(
        int segmentStartIndex,
        double interpolationRatio)
    {
        if (segmentStartIndex < 0 || segmentStartIndex >= _points.Length - 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(segmentStartIndex),
                "线段索引必须指向有效线段的起点。");
        }

        return InterpolateSegment(
            _points[segmentStartIndex],
            _points[segmentStartIndex + 1],
            interpolationRatio);
    }

    internal static TrajectoryPoint InterpolateSegment(
        TrajectoryPoint segmentStart,
        TrajectoryPoint segmentEnd,
        double interpolationRatio)
    {
        // NaN and ratios outside [0, 1] are rejected. Exact 0 and 1 return the stored endpoints
        // untouched, so their yaw is not normalized.
        NumericGuard.EnsureFinite(interpolationRatio, nameof(interpolationRatio));
        if (interpolationRatio < 0.0 || interpolationRatio > 1.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(interpolationRatio),
                "插值比例必须位于[0,1]范围内。");
        }

        if (interpolationRatio == 0.0)
        {
            return segmentStart;
        }

        if (interpolationRatio == 1.0)
        {
            return segmentEnd;
        }

        var xMeters = InterpolateFinite(
            segmentStart.PoseInWorld.XMeters,
            segmentEnd.PoseInWorld.XMeters,
            interpolationRatio);
        var yMeters = InterpolateFinite(
            segmentStart.PoseInWorld.YMeters,
            segmentEnd.PoseInWorld.YMeters,
            interpolationRatio);
        // Both yaws are normalized before blending so the blend follows the shorter turn. Endpoint
        // yaws of 3.1 and -3.1 therefore interpolate across ±π rather than through 0.
        var yawRadians = AngleMath.LerpRadians(
            AngleMath.NormalizeRadians(segmentStart.PoseInWorld.YawRadians),
            AngleMath.NormalizeRadians(segmentEnd.PoseInWorld.YawRadians),
            interpolationRatio);

        return new TrajectoryPoint(
            InterpolateFinite(
                segmentStart.ArcLengthMeters,
                segmentEnd.ArcLengthMeters,
                interpolationRatio),
            new Pose2D(xMeters, yMeters, yawRadians),
            InterpolateFinite(
                segmentStart.CurvaturePerMeter,
                segmentEnd.CurvaturePerMeter,
                interpolationRatio),
            InterpolateFinite(
                segmentStart.ReferenceSpeedMetersPerSecond,
                segmentEnd.ReferenceSpeedMetersPerSecond,
                interpolationRatio));
    }

    private static double InterpolateFinite(
        double start,
        double end,
        double ratio)
    {
        // If InterpolationMath.Lerp yields a non-finite value, the weighted-sum form is tried
        // before giving up.
        var interpolatedValue = InterpolationMath.Lerp(start, end, ratio);
        if (!NumericGuard.IsFinite(interpolatedValue))
        {
            interpolatedValue = (1.0 - ratio) * start + ratio * end;
        }

        if (!NumericGuard.IsFinite(interpolatedValue))
        {
            // This is raised as ArithmeticException rather than an argument error, because both
            // endpoints were already finite.
            throw new ArithmeticException("轨迹插值产生了非有限值。");
        }

        return interpolatedValue;
    }

    internal int FindSegmentStartIndex(double arcLengthMeters)
    {
        // Values at or below 0 map to the first segment and values at or beyond the end map to the
        // last one (Length - 2). The returned index therefore always has a following point.
        if (arcLengthMeters <= 0.0)
        {
            return 0;
        }

        if (arcLengthMeters >= TotalLengthMeters)
        {
            return _points.Length - 2;
        }

        // Invariant: _points[lowerIndex] is at or before the target and _points[upperIndex] is
        // after it. Example: with arc lengths 0, 1, 3, 6 and target 2, index 1 is probed (1 ≤ 2,
        // so lower = 1), then index 2 (3 > 2, so upper = 2), and 1 is returned. A target equal to
        // an interior point's arc length returns that point's index.
        var lowerIndex = 0;
        var upperIndex = _points.Length - 1;

        // 找到最大的 i，使得 _points[i].ArcLengthMeters <= arcLengthMeters。
        while (upperIndex - lowerIndex > 1)
        {
            var middleIndex =
                lowerIndex + ((upperIndex - lowerIndex) / 2);
            if (_points[middleIndex].ArcLengthMeters <= arcLengthMeters)
            {
                lowerIndex = middleIndex;
            }
            else
            {
                upperIndex = middleIndex;
            }
        }

        return lowerIndex;
    }

    private static void EnsureMatchingConnection(
        TrajectoryPoint connection,
        TrajectoryPoint replacementStart,
        string parameterName)
    {
        var xDifferenceMeters =
            replacementStart.PoseInWorld.XMeters - connection.PoseInWorld.XMeters;
        var yDifferenceMeters =
            replacementStart.PoseInWorld.YMeters - connection.PoseInWorld.YMeters;
        // Position is compared by Euclidean distance and yaw by the wrapped shortest difference,
        // so headings of π and -π count as equal.
        var positionDistance = Math.Sqrt(
            xDifferenceMeters * xDifferenceMeters +
            yDifferenceMeters * yDifferenceMeters);
        var yawDifference = AngleMath.ShortestDifferenceRadians(
            AngleMath.NormalizeRadians(replacementStart.PoseInWorld.YawRadians),
            AngleMath.NormalizeRadians(connection.PoseInWorld.YawRadians));

        // All four quantities must agree within 1e-9, far tighter than the construction
        // tolerances. Only a start copied from the connection point's values, up to rounding,
        // passes.
        if (positionDistance > ConnectionPositionToleranceMeters ||
            Math.Abs(yawDifference) > ConnectionYawToleranceRadians ||
            Math.Abs(
                    replacementStart.CurvaturePerMeter -
                    connection.CurvaturePerMeter) >
                ConnectionCurvatureTolerancePerMeter ||
            Math.Abs(
                    replacementStart.ReferenceSpeedMetersPerSecond -
                    connection.ReferenceSpeedMetersPerSecond) >
                ConnectionSpeedToleranceMetersPerSecond)
        {
            throw new ArgumentException(
                "新轨迹段起点必须与连接点的位置、航向、曲率和参考速度一致。",
                parameterName);
        }
    }

    private static void ValidateSegment(
        TrajectoryPoint previous,
        TrajectoryPoint current,
        int currentIndex,
        string parameterName)
    {
        // Equal arc lengths are rejected too. This keeps every segment's increment positive for
        // the divisions in SampleAtArcLength and the projector's window clamp.
        if (current.ArcLengthMeters <= previous.ArcLengthMeters)
        {
            throw new ArgumentException(
                $"轨迹点{currentIndex}的累计弧长必须严格递增。",
                parameterName);
        }

        var xDifferenceMeters =
            current.PoseInWorld.XMeters - previous.PoseInWorld.XMeters;
        var yDifferenceMeters =
            current.PoseInWorld.YMeters - previous.PoseInWorld.YMeters;
        var euclideanDistanceSquared =
            (xDifferenceMeters * xDifferenceMeters) +
            (yDifferenceMeters * yDifferenceMeters);
        // Compared squared, so positions closer than 1e-6 m to the previous point are rejected.
        if (euclideanDistanceSquared <
            CoincidentPointToleranceMeters * CoincidentPointToleranceMeters)
        {
            throw new ArgumentException(
                $"轨迹点{currentIndex}与前一个点的位置过近。",
                parameterName);
        }

        // Example: from (0, 0) to (3, 4) the chord is 5 m, so an increment of 4.9999995 m passes
        // and 4.99 m throws; any longer increment is allowed.
        var arcLengthIncrementMeters =
            current.ArcLengthMeters - previous.ArcLengthMeters;
        var euclideanDistanceMeters = Math.Sqrt(euclideanDistanceSquared);

        // 相邻轨迹点必须按折线顺序连接，任一段都不能短于这两点的欧氏距离。
        if (arcLengthIncrementMeters + ArcLengthConsistencyToleranceMeters <
            euclideanDistanceMeters)
        {
            throw new ArgumentException(
                $"轨迹点{currentIndex}的累计弧长增量不能小于端点直线距离。",
                parameterName);
        }
    }
}
