/*
 * Holds an immutable, validated sequence of planned map points ordered by cumulative arc length,
 * and answers arc-length queries on it. The constructor copies the input once and checks every
 * adjacent pair with ValidateSegment. Later code can therefore assume at least two points, a start
 * at zero, strictly increasing arc length and non-degenerate planar segments. SampleAtArcLength
 * clamps the query, finds the enclosing segment with the binary search in FindSegmentStartIndex,
 * and passes the local ratio to InterpolateSegment. TrajectoryProjector reuses those two internal
 * methods and GetRemainingDistanceMeters to build its projection results, and nothing changes the
 * point array after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GallaZa.Shared;

namespace MultiWheelC.Trajectory
{
    /// <summary>
    /// 表示车体规划点沿地图坐标系形成的离散二维轨迹。
    /// </summary>
    /// <remarks>
    /// <para>
    /// 轨迹点保存在此类内部的连续数组中，对外以<see cref="IReadOnlyList{T}"/>形式暴露。
    /// </para>
    /// <para>
    /// 类中的几何和插值操作假定轨迹点已经通过构造函数的验证，并直接读取内部数组。
    /// </para>
    /// </remarks>
    public sealed class Trajectory2D
    {
        /// <summary>
        /// Allowed absolute deviation of the first point's arc length from zero: a start of 1e-9 m
        /// is accepted, while 1e-8 m is rejected.
        /// </summary>
        private const double StartArcLengthToleranceMeters = 1.0e-9;
        /// <summary>
        /// Smallest planar distance between neighbouring points. Besides rejecting duplicate
        /// positions, it keeps the divisions by segment length and squared segment length in
        /// TrajectoryProjector away from zero.
        /// </summary>
        private const double MinimumSegmentLengthMeters = 1.0e-6;
        /// <summary>
        /// The consistency tolerance is the larger of this absolute value and 1 % of the longer of
        /// arc increment and planar length. The absolute term therefore only governs segments
        /// shorter than about 0.1 mm, where 1 % falls below 1e-6 m.
        /// </summary>
        private const double ArcLengthConsistencyAbsoluteToleranceMeters = 1.0e-6;
        private const double ArcLengthConsistencyRelativeTolerance = 0.01;

        /// <summary>
        /// Private array produced by ToArray, so later changes to the caller's collection do not
        /// reach the trajectory. Geometry and interpolation index it directly.
        /// </summary>
        private readonly TrajectoryPoint[] _points;
        /// <summary>
        /// Read-only wrapper over the same array rather than a second copy. It is created once, so
        /// Points allocates nothing per call.
        /// </summary>
        private readonly ReadOnlyCollection<TrajectoryPoint> _readOnlyPoints;

        /// <summary>
        /// 使用按递增累计弧长排序的离散地图轨迹点创建轨迹。
        /// </summary>
        /// <param name="points">
        /// 按累计弧长递增排序的离散二维轨迹点。
        /// </param>
        /// <remarks>
        /// 输入集合会立即复制到内部数组。复杂度为<c>O(n)</c>，其中<c>n</c>为轨迹点数量；
        /// 构造过程遍历完整轨迹一次并检查累计弧长和离散线段长度。
        /// 轨迹至少包含两个点，起点累计弧长为0m，相邻累计弧长均严格递增，相邻两点的平面投影
        /// 距离不小于1微米，单个离散线段的累计弧长增量与平面投影长度之差不得超过1微米与两者中
        /// 较大值的1%中的较大者。
        /// 输入集合为<see langword="null"/>时会抛出<see cref="ArgumentNullException"/>；轨迹点少于两个、
        /// 起点弧长越界或线段检查失败时会抛出<see cref="ArgumentException"/>。
        /// </remarks>
        public Trajectory2D(IEnumerable<TrajectoryPoint> points)
        {
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points));
            }

            // Enumerating the input exactly once here means a lazily evaluated sequence is not
            // re-run by the checks below.
            _points = points.ToArray();
            if (_points.Length < 2)
            {
                throw new ArgumentException("二维轨迹至少需要两个轨迹点。", nameof(points));
            }

            // Only the first point is compared with zero. Every later point is forced above it by
            // the strict increase in ValidateSegment, which also makes TotalLengthMeters positive.
            if (Math.Abs(_points[0].ArcLengthMeters) > StartArcLengthToleranceMeters)
            {
                throw new ArgumentException("二维轨迹起点的累计弧长必须为0m。", nameof(points));
            }

            // Each segment is validated by its end index: index 1 checks points 0 and 1, and an
            // error message names the later point of the failing pair.
            for (var index = 1; index < _points.Length; index++)
            {
                ValidateSegment(_points[index - 1], _points[index], index, nameof(points));
            }

            // The wrapper is built only after all checks pass, so a throwing constructor leaves no
            // half-initialized state behind.
            _readOnlyPoints = Array.AsReadOnly(_points);
        }

        /// <summary>
        /// 获取轨迹点数量。
        /// </summary>
        public int Count => _points.Length;

        /// <summary>
        /// 按照累计弧长顺序返回指定索引的轨迹点。
        /// </summary>
        /// <param name="index">
        /// 轨迹点索引，取值范围为0至<see cref="Count"/>减1。
        /// </param>
        /// <returns>指定索引处的轨迹点，包含地图位姿、曲率和参考速度。</returns>
        /// <remarks>
        /// 该属性按<c>O(1)</c>时间读取连续数组中的一个值类型。请求索引为负数或大于等于
        /// <see cref="Count"/>时，底层数组访问会抛出<see cref="IndexOutOfRangeException"/>。
        /// </remarks>
        public TrajectoryPoint this[int index] => _points[index];

        /// <summary>
        /// 获取按累计弧长递增排列的只读轨迹点序列。
        /// </summary>
        public IReadOnlyList<TrajectoryPoint> Points => _readOnlyPoints;

        /// <summary>
        /// 获取累计弧长为0m的起点。
        /// </summary>
        public TrajectoryPoint StartPoint => _points[0];

        /// <summary>
        /// 获取累计弧长最大的终点。
        /// </summary>
        public TrajectoryPoint EndPoint => _points[_points.Length - 1];

        /// <summary>
        /// 获取轨迹结束点对应的累计弧长长度，单位为米。
        /// </summary>
        public double TotalLengthMeters => EndPoint.ArcLengthMeters;


        /// <summary>
        /// 根据一个轨迹点的累计弧长估计沿轨迹剩余需要跟踪的距离。
        /// </summary>
        /// <param name="arcLengthMeters">
        /// 从轨迹起点开始的累计弧长，单位为米。
        /// </param>
        /// <returns>
        /// 自该弧长点到轨迹终点的剩余距离，单位为米。弧长小于等于0时返回轨迹的全长；
        /// 弧长大于等于全长时返回0。
        /// </returns>
        /// <remarks>
        /// 该只读查询按<c>O(1)</c>时间执行，不进行轨迹采样，也不分配内存。与
        /// <see cref="TrajectoryProjection.RemainingDistanceMeters"/>相比，本方法接收单个弧长值
        /// 而不是完整投影结果。弧长必须为有限值，为NaN或无穷值时会抛出
        /// <see cref="ArgumentOutOfRangeException"/>。
        /// </remarks>
        public double GetRemainingDistanceMeters(double arcLengthMeters)
        {
            // Non-finite input is rejected before the clamps, because NaN fails both comparisons
            // below and would otherwise fall through to the subtraction.
            NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));
            // Clamping keeps the result within [0, TotalLengthMeters]. On a 10 m trajectory, -1 m
            // gives 10, 3.5 m gives 6.5, and 12 m gives 0. TrajectoryProjection requires this
            // value to be non-negative.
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
        /// 按指定累计弧长线性插值离散轨迹参考点。
        /// </summary>
        /// <param name="arcLengthMeters">
        /// 要查询的累计弧长，单位为米。小于等于0时返回起点，大于等于轨迹总长度时返回终点。
        /// </param>
        /// <returns>
        /// 当前累计弧长线性插值得到的二维轨迹参考快照。
        /// </returns>
        /// <remarks>
        /// <para>
        /// 平面位置、曲率和参考速度按线段两端值线性插值；横摆角使用最短角度差插值。
        /// </para>
        /// <para>
        /// 该方法先在轨迹弧长端点之间执行二分查找，再在找到的线段内插值，不执行逐点遍历。
        /// 对一条包含<c>n</c>个点的轨迹，查询复杂度为<c>O(log n)</c>。
        /// 输入累计弧长为NaN或无穷大时会抛出<see cref="ArgumentOutOfRangeException"/>。
        /// </para>
        /// </remarks>
        public TrajectoryPoint SampleAtArcLength(double arcLengthMeters)
        {
            NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));
            // Queries at or beyond either end return the stored end point itself, so arc lengths
            // outside the trajectory never extrapolate.
            if (arcLengthMeters <= 0.0)
            {
                return StartPoint;
            }

            if (arcLengthMeters >= TotalLengthMeters)
            {
                return EndPoint;
            }

            // The returned index i has point i at or below the query and point i+1 above it. The
            // ratio therefore lies in [0, 1) and passes InterpolateSegment's range check.
            var segmentStartIndex = FindSegmentStartIndex(arcLengthMeters);
            var segmentStart = _points[segmentStartIndex];
            var segmentEnd = _points[segmentStartIndex + 1];
            // Example: a segment from 2.0 m to 3.0 m queried at 2.25 m gives ratio 0.25. The
            // denominator is positive because construction enforced strictly increasing arc
            // lengths.
            var ratio = (arcLengthMeters - segmentStart.ArcLengthMeters) /
                (segmentEnd.ArcLengthMeters - segmentStart.ArcLengthMeters);
            return InterpolateSegment(segmentStartIndex, ratio);
        }

        /// <summary>
        /// 在已经验证过的单条离散轨迹线段内部插值参考快照。
        /// </summary>
        /// <param name="segmentStartIndex">
        /// 线段起始轨迹点索引，取值范围为0到<see cref="Count"/>减2。
        /// </param>
        /// <param name="interpolationRatio">
        /// 插值比例，0表示线段起点，1表示线段终点，取值范围为[0，1]。
        /// </param>
        /// <returns>插值得到的轨迹点。</returns>
        /// <remarks>
        /// <para>
        /// 累计弧长为<c>s0 + a(s1 - s0)</c>，笛卡尔坐标为
        /// <c>(x0 + a(x1 - x0), y0 + a(y1 - y0))</c>，横摆角使用从起点横摆角到终点横摆角的
        /// 最短角度差插值，曲率为<c>k0 + a(k1 - k0)</c>，参考速度为<c>v0 + a(v1 - v0)</c>。
        /// 复杂度为<c>O(1)</c>。索引不指向有效线段或比例不在[0，1]内时会抛出
        /// <see cref="ArgumentOutOfRangeException"/>。
        /// </para>
        /// </remarks>
        internal TrajectoryPoint InterpolateSegment(int segmentStartIndex, double interpolationRatio)
        {
            // Valid starts run from 0 to Count-2, because each segment also reads the point that
            // follows it.
            if (segmentStartIndex < 0 || segmentStartIndex >= _points.Length - 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(segmentStartIndex),
                    "轨迹插值线段索引必须指向一条有效线段的起点。");
            }

            // Finiteness is checked before the range test because a NaN ratio would pass both
            // comparisons below.
            NumericGuard.EnsureFinite(interpolationRatio, nameof(interpolationRatio));
            if (interpolationRatio < 0.0 || interpolationRatio > 1.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(interpolationRatio),
                    "轨迹线段插值比例必须位于[0,1]范围内。");
            }

            var segmentStart = _points[segmentStartIndex];
            var segmentEnd = _points[segmentStartIndex + 1];
            // The result goes through the TrajectoryPoint constructor, which checks the
            // interpolated values again and normalizes the interpolated yaw.
            var arcLength = InterpolationMath.Lerp(
                segmentStart.ArcLengthMeters,
                segmentEnd.ArcLengthMeters,
                interpolationRatio);
            return new TrajectoryPoint(
                arcLength,
                new Pose2D(
                    InterpolationMath.Lerp(segmentStart.PoseInWorld.XMeters, segmentEnd.PoseInWorld.XMeters, interpolationRatio),
                    InterpolationMath.Lerp(segmentStart.PoseInWorld.YMeters, segmentEnd.PoseInWorld.YMeters, interpolationRatio),
                    AngleMath.LerpRadians(segmentStart.PoseInWorld.YawRadians, segmentEnd.PoseInWorld.YawRadians, interpolationRatio)),
                InterpolationMath.Lerp(segmentStart.CurvaturePerMeter, segmentEnd.CurvaturePerMeter, interpolationRatio),
                InterpolationMath.Lerp(
                    segmentStart.ReferenceSpeedMetersPerSecond,
                    segmentEnd.ReferenceSpeedMetersPerSecond,
                    interpolationRatio));
        }

        /// <summary>
        /// 查找包含指定累计弧长的离散线段起点索引。
        /// </summary>
        /// <param name="arcLengthMeters">
        /// 目标累计弧长，单位为米。
        /// </param>
        /// <returns>
        /// 满足条件的线段起点索引i，使得点i的弧长小于等于目标弧长且点i加1的弧长大于目标弧长；
        /// 弧长小于等于0时返回0，大于等于轨迹总长度时返回<see cref="Count"/>减2。
        /// </returns>
        /// <remarks>
        /// <para>
        /// 本方法按累计弧长执行<c>O(log n)</c>二分查找，不进行逐点线性扫描，也不分配堆内存。
        /// 若弧长恰好等于某个中间轨迹点的弧长，则返回以该点为起点的线段。
        /// </para>
        /// </remarks>
        internal int FindSegmentStartIndex(double arcLengthMeters)
        {
            NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));
            // These clamps answer out-of-range queries without searching and agree with
            // SampleAtArcLength, which returns the end points for the same inputs.
            if (arcLengthMeters <= 0.0)
            {
                return 0;
            }

            if (arcLengthMeters >= TotalLengthMeters)
            {
                return _points.Length - 2;
            }

            // The loop keeps upperIndex at a point whose arc length exceeds the query and moves
            // lowerIndex only to points at or below it. Each step halves the gap until the two
            // indices are adjacent.
            var lowerIndex = 0;
            var upperIndex = _points.Length - 1;
            while (upperIndex - lowerIndex > 1)
            {
                // Writing the midpoint as an offset from lowerIndex avoids overflow of lowerIndex
                // + upperIndex.
                var middleIndex = lowerIndex + ((upperIndex - lowerIndex) / 2);
                // Using <= sends an exact match to the lower side. With arc lengths 0, 1, 2, 3 and
                // a query of 2, lowerIndex moves 0→1→2 and the method returns 2, the segment that
                // starts at that point.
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

        /// <summary>
        /// Checks one adjacent pair during construction. Any failure throws ArgumentException
        /// carrying the later point's index and the constructor's parameter name.
        /// </summary>
        private static void ValidateSegment(
            TrajectoryPoint previous,
            TrajectoryPoint current,
            int currentIndex,
            string parameterName)
        {
            // Strict increase keeps every segment's arc-length span positive, which both the ratio
            // division in SampleAtArcLength and the binary search depend on.
            if (current.ArcLengthMeters <= previous.ArcLengthMeters)
            {
                throw new ArgumentException(
                    $"轨迹点{currentIndex}的累计弧长必须严格大于前一个点。",
                    parameterName);
            }

            var horizontalDisplacementX = current.PoseInWorld.XMeters - previous.PoseInWorld.XMeters;
            var horizontalDisplacementY = current.PoseInWorld.YMeters - previous.PoseInWorld.YMeters;
            var horizontalDisplacementSquared =
                horizontalDisplacementX * horizontalDisplacementX +
                horizontalDisplacementY * horizontalDisplacementY;
            // Comparing squared values avoids a square root in the rejection test; the threshold
            // is 1e-12 m².
            var minimumSegmentLengthSquared = MinimumSegmentLengthMeters * MinimumSegmentLengthMeters;
            if (horizontalDisplacementSquared < minimumSegmentLengthSquared)
            {
                throw new ArgumentException(
                    $"轨迹点{currentIndex}与前一个点的位置过近，无法构成有效投影线段。",
                    parameterName);
            }

            var horizontalLength = Math.Sqrt(horizontalDisplacementSquared);
            var arcLengthLength = current.ArcLengthMeters - previous.ArcLengthMeters;
            // Example: a planar length of 2.0 m with an arc increment of 2.01 m gives a tolerance
            // of 0.0201 m and passes with a 0.01 m difference. An increment of 2.05 m gives a
            // tolerance of 0.0205 m and fails with a 0.05 m difference.
            var arcLengthConsistencyTolerance = Math.Max(
                ArcLengthConsistencyAbsoluteToleranceMeters,
                ArcLengthConsistencyRelativeTolerance * Math.Max(horizontalLength, arcLengthLength));
            // This ties stored arc lengths to straight-line chord lengths. A point list whose arc
            // lengths skip distance, or are stored in another unit, is rejected.
            if (Math.Abs(arcLengthLength - horizontalLength) > arcLengthConsistencyTolerance)
            {
                throw new ArgumentException(
                    $"轨迹点{currentIndex}的累计弧长增量" +
                    $"{arcLengthLength:F6}m与离散线段长度" +
                    $"{horizontalLength:F6}m不一致。",
                    parameterName);
            }
        }
    }
}
