/*
 * Fits a ground plane z = A·x + B·y + C to a 3D point cloud and follows that plane from frame to
 * frame. TryFit takes one low point per XY grid cell near a rough ground height, then refines a
 * least-squares plane with repeated residual gating. TryFitHeightRansac instead keeps points
 * inside a Z band, picks the three-point plane with the most inliers, and refines it with least
 * squares. Both use Solve for every plane and reject results with high RMS, low inlier ratio or
 * steep tilt. Ga2DGroundTrack takes one such Fit per frame through Push; ObserveSliceCount can
 * schedule a relock that the next Push performs.
 */
namespace MultiWheelC.Avoidance.GeneralAvoid;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

internal static class Ga2DGround
{
    /// <summary>
    /// Holds a plane z = A·x + B·y + C together with quality figures from the fit that produced it.
    /// </summary>
    internal readonly struct Fit
    {
        public readonly double A, B, C;
        /// <summary>
        /// TiltDeg is atan(sqrt(A² + B²)) in degrees, for example A = 0.1 and B = 0 give about
        /// 5.71.
        /// </summary>
        public readonly float Rms, InlierRatio, TiltDeg;

        public Fit(double a, double b, double c, float rms, float ratio, float tilt)
        { A = a; B = b; C = c; Rms = rms; InlierRatio = ratio; TiltDeg = tilt; }

        /// <summary>
        /// This is the vertical residual, positive above the plane: with A = B = 0 and C = -300, a
        /// point at Z = -250 gives 50.
        /// </summary>
        public float Height(Vector3 point) => (float)(point.Z - (A * point.X + B * point.Y + C));
    }

    internal static bool TryFit(IReadOnlyList<Vector3> points, out Fit fit)
    {
        fit = default;
        if (points == null || points.Count < 100) return false;

        var heights = new float[points.Count];
        for (var i = 0; i < points.Count; i++) heights[i] = points[i].Z;
        // SelectHeight reorders heights, and SelectGroundSample later reuses it as scratch space,
        // so its order means nothing after this. Its length equals the point count, so any cell
        // fits. roughGround is the 10th-percentile Z: 1000 points give the value at rank 100.
        var roughGround = SelectHeight(heights, heights.Length, heights.Length / 10);

        const float cell = 150f, heightGate = 100f;
        var grid = new Dictionary<(int X, int Y), List<Vector3>>();
        foreach (var p in points)
        {
            // Floor keeps negative coordinates in their own cell, so x = -10 maps to cell -1, not
            // 0.
            var key = ((int)Math.Floor(p.X / cell), (int)Math.Floor(p.Y / cell));
            if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<Vector3>();
            bucket.Add(p);
        }

        var ground = new List<Vector3>();
        foreach (var cellPoints in grid.Values)
        {
            var sample = SelectGroundSample(cellPoints, heights);
            // Any cell whose low sample is more than 100 from the rough height is dropped, which
            // keeps cells covered by raised objects out of the plane.
            if (Math.Abs(sample.Z - roughGround) <= heightGate) ground.Add(sample);
        }
        if (ground.Count < 20 || !Solve(ground, out var a, out var b, out var c)) return false;

        var inliers = ground;
        // Each pass re-selects inliers from the full ground set against the latest plane, so a
        // sample dropped in one pass can return in the next.
        for (var pass = 0; pass < 3; pass++)
        {
            inliers = ground.Where(
                p => Math.Abs(p.Z - a * p.X - b * p.Y - c) <= 35d).ToList();
            if (inliers.Count < 20 || !Solve(inliers, out a, out b, out c)) return false;
        }

        var sumSquared = inliers.Sum(
            p => { var r = p.Z - a * p.X - b * p.Y - c; return r * r; });
        var rms = (float)Math.Sqrt(sumSquared / inliers.Count);
        // The ratio is taken over all accepted cell samples, so 0.25 means at least a quarter of
        // cells agree with the final plane.
        var ratio = (float)inliers.Count / ground.Count;
        var tilt = (float)(Math.Atan(Math.Sqrt(a * a + b * b)) * 180d / Math.PI);
        if (rms > 25f || ratio < 0.25f || tilt > 20f || float.IsNaN(rms) || float.IsInfinity(rms))
            return false;

        fit = new Fit(a, b, c, rms, ratio, tilt);
        return true;
    }

    /// <summary>
    /// 高度 RANSAC 拟合地面：不做格子预选。
    /// 抽样后 3 点解平面，统计高度内点数，
    /// 最后用内点再做最小二乘精化。
    /// </summary>
    internal static bool TryFitHeightRansac(IReadOnlyList<Vector3> points, out Fit fit,
        float zMinMm = -280f, float zMaxMm = 120f,
        float inlierDistMm = 35f,
        int iterations = 120, int maxSamplePoints = 2500)
    {
        fit = default;
        if (points == null || points.Count < 100) return false;
        // Rejects an inverted Z band, a non-positive inlier distance or zero iterations.
        if (zMaxMm < zMinMm || inlierDistMm <= 0f || iterations < 1) return false;

        var pool = new List<Vector3>(Math.Min(points.Count, maxSamplePoints));
        foreach (var p in points)
        {
            if (p.Z < zMinMm || p.Z > zMaxMm) continue;
            pool.Add(p);
        }
        if (pool.Count < 100) return false;

        if (pool.Count > maxSamplePoints)
        {
            // This is ceiling division: 6000 points with a limit of 2500 give stride 3, and 2000
            // evenly spaced points are kept.
            var stride = (pool.Count + maxSamplePoints - 1) / maxSamplePoints;
            var ds = new List<Vector3>(maxSamplePoints);
            for (var i = 0; i < pool.Count && ds.Count < maxSamplePoints; i += stride)
                ds.Add(pool[i]);
            pool = ds;
        }

        // The fixed seed gives the same sample sequence on every call, so the same pool always
        // yields the same plane.
        var rng = new Random(0);
        var n = pool.Count;
        var bestInliers = 0;
        double bestA = 0, bestB = 0, bestC = 0;
        for (var it = 0; it < iterations; it++)
        {
            var i0 = rng.Next(n);
            var i1 = rng.Next(n);
            var i2 = rng.Next(n);
            // Duplicate indices skip the iteration but still use it up, so fewer planes than
            // iterations may be scored.
            if (i0 == i1 || i0 == i2 || i1 == i2) continue;
            var sample = new[] { pool[i0], pool[i1], pool[i2] };
            // Three points give an exact plane; Solve fails when they are collinear in XY.
            if (!Solve(sample, out var a, out var b, out var c)) continue;
            var tilt = (float)(Math.Atan(Math.Sqrt(a * a + b * b)) * 180d / Math.PI);
            if (tilt > 20f || float.IsNaN(tilt)) continue;
            var inliers = 0;
            for (var k = 0; k < n; k++)
            {
                var p = pool[k];
                if (Math.Abs(p.Z - (a * p.X + b * p.Y + c)) <= inlierDistMm) inliers++;
            }
            // The strict comparison lets the earlier candidate win ties.
            if (inliers > bestInliers) { bestInliers = inliers; bestA = a; bestB = b; bestC = c; }
        }
        if (bestInliers < 20) return false;

        var inliersL = new List<Vector3>(bestInliers);
        for (var i = 0; i < n; i++)
        {
            var p = pool[i];
            if (Math.Abs(p.Z - (bestA * p.X + bestB * p.Y + bestC)) <= inlierDistMm)
                inliersL.Add(p);
        }
        if (inliersL.Count < 20 || !Solve(inliersL, out var ra, out var rb, out var rc))
            return false;

        // The second trim filters only the first inlier set, not the whole pool, so it can only
        // shrink it.
        inliersL = inliersL.Where(p => Math.Abs(p.Z - (ra * p.X + rb * p.Y + rc)) <= inlierDistMm).ToList();
        if (inliersL.Count < 20 || !Solve(inliersL, out ra, out rb, out rc)) return false;

        var sumSq = inliersL.Sum(p => { var e = p.Z - ra * p.X - rb * p.Y - rc; return e * e; });
        var rms = (float)Math.Sqrt(sumSq / inliersL.Count);
        // The ratio is taken over the possibly downsampled pool, not the original points.
        var ratio = (float)inliersL.Count / n;
        var tiltOut = (float)(Math.Atan(Math.Sqrt(ra * ra + rb * rb)) * 180d / Math.PI);
        if (rms > 25f || ratio < 0.15f || tiltOut > 20f
            || float.IsNaN(rms) || float.IsInfinity(rms)) return false;
        // The plane offset must lie no more than 50 outside the accepted Z band.
        if (rc < zMinMm - 50f || rc > zMaxMm + 50f) return false;

        fit = new Fit(ra, rb, rc, rms, ratio, tiltOut);
        return true;
    }

    private static Vector3 SelectGroundSample(List<Vector3> cell, float[] workspace)
    {
        // rank is floor(0.2·(count−1)): 26 points give rank 5, and 3 points give rank 0.
        var rank = (int)(0.2 * (cell.Count - 1));
        if (cell.Count > 16)
        {
            for (var i = 0; i < cell.Count; i++) workspace[i] = cell[i].Z;
            var ranked = SelectHeight(workspace, cell.Count, rank);
            var matches = 0;
            var selected = default(Vector3);
            foreach (var candidate in cell)
            {
                if (candidate.Z.CompareTo(ranked) != 0) continue;
                selected = candidate;
                if (++matches > 1) break;
            }
            // A single point with the ranked Z is returned without reordering the cell; ties and
            // cells of 16 or fewer points fall through to the full sort.
            if (matches == 1) return selected;
        }

        // This sorts the cell's list in place.
        cell.Sort((left, right) => left.Z.CompareTo(right.Z));
        return cell[rank];
    }

    private static float SelectHeight(float[] values, int count, int index)
    {
        var first = 0;
        var last = count - 1;
        var depth = 0;
        // depth is 2·floor(log2(count)), for example 18 for 1000 values, and limits partition
        // rounds before the fallback sort.
        for (var n = count; n > 1; n >>= 1) depth += 2;

        while (first < last)
        {
            // Sorting the current subrange is exact because index always lies inside it.
            if (last - first < 16 || depth-- == 0)
            {
                Array.Sort(values, first, last - first + 1);
                return values[index];
            }

            var a = values[first];
            var b = values[first + ((last - first) / 2)];
            var c = values[last];
            // Median-of-three leaves the middle of the first, centre and last values in b. The
            // pivot is a value in the range, so the equal band is never empty and each round
            // shrinks the range.
            if (a.CompareTo(b) > 0) (a, b) = (b, a);
            if (b.CompareTo(c) > 0) (b, c) = (c, b);
            if (a.CompareTo(b) > 0) (a, b) = (b, a);

            var pivot = b;
            var low = first;
            var high = last;
            var cursor = first;
            // The partition keeps [first, low) less than the pivot, [low, high] equal and (high,
            // last] greater. The cursor stays put after a swap with high because the value swapped
            // in is still unchecked.
            while (cursor <= high)
            {
                // CompareTo orders NaN below every number and equal to itself, so partitioning
                // stays consistent.
                var comparison = values[cursor].CompareTo(pivot);
                if (comparison < 0)
                {
                    (values[low], values[cursor]) = (values[cursor], values[low]);
                    low++;
                    cursor++;
                }
                else if (comparison > 0)
                {
                    (values[cursor], values[high]) = (values[high], values[cursor]);
                    high--;
                }
                else
                {
                    cursor++;
                }
            }

            // The search narrows to the side holding index; if index falls in the equal band, the
            // pivot value is the answer.
            if (index < low) last = low - 1;
            else if (index > high) first = high + 1;
            else return values[index];
        }

        return values[index];
    }

    /// <summary>
    /// Solves the least-squares normal equations for z = a·x + b·y + c by Gauss-Jordan elimination
    /// with partial pivoting on a 3×4 augmented matrix.
    /// </summary>
    private static bool Solve(IReadOnlyList<Vector3> points, out double a, out double b, out double c)
    {
        a = b = c = 0d;
        var matrix = new double[3, 4];
        foreach (var point in points)
        {
            var x = point.X;
            var y = point.Y;
            var z = point.Z;
            matrix[0, 0] += x * x; matrix[0, 1] += x * y; matrix[0, 2] += x; matrix[0, 3] += x * z;
            matrix[1, 1] += y * y; matrix[1, 2] += y; matrix[1, 3] += y * z;
            // [2,2] ends up as the point count.
            matrix[2, 2] += 1; matrix[2, 3] += z;
        }
        // Only the upper triangle and right-hand column are summed; symmetry fills in the lower
        // entries.
        matrix[1, 0] = matrix[0, 1];
        matrix[2, 0] = matrix[0, 2];
        matrix[2, 1] = matrix[1, 2];

        for (var col = 0; col < 3; col++)
        {
            var pivot = col;
            for (var i2 = col + 1; i2 < 3; i2++)
                if (Math.Abs(matrix[i2, col]) > Math.Abs(matrix[pivot, col])) pivot = i2;
            // A pivot under 1e-9 means the system is singular, for example when all points lie on
            // one XY line. Callers treat this as a failed fit.
            if (Math.Abs(matrix[pivot, col]) < 1e-9) return false;
            for (var k = col; k < 4; k++) (matrix[col, k], matrix[pivot, k]) = (matrix[pivot, k], matrix[col, k]);

            var value = matrix[col, col];
            // Each column's row is normalised and then removed from the other rows, leaving the
            // solution in column 3. The points (0,0,1), (1,0,2) and (0,1,3) give a = 1, b = 2, c =
            // 1.
            for (var k = col; k < 4; k++) matrix[col, k] /= value;
            for (var i2 = 0; i2 < 3; i2++)
            {
                if (i2 == col) continue;
                var factor = matrix[i2, col];
                for (var k = col; k < 4; k++) matrix[i2, k] -= factor * matrix[col, k];
            }
        }

        a = matrix[0, 3];
        b = matrix[1, 3];
        c = matrix[2, 3];
        // A NaN in any input coordinate spreads through the sums and is caught here.
        return !double.IsNaN(a) && !double.IsNaN(b) && !double.IsNaN(c);
    }
}

/// <summary>
/// 地面证据的小版本状态机。
/// 种子帧的 |c| 超出先验门限时丢弃；后续帧与当前融合证据兼容（DC 差小 + 法向夹角小）计
/// pending++，累计 confirm 后提升为 confirmed。确认后不兼容的拟合不融合，
/// 连续拒绝达到门限后重新锁定。
/// </summary>
internal sealed class Ga2DGroundTrack
{
    /// <summary>
    /// Becomes true only after enough compatible frames and a plausible fused offset, and goes back
    /// to false on relock.
    /// </summary>
    public bool Confirmed { get; private set; }
    public bool HasFused { get; private set; }
    /// <summary>
    /// Names the branch the latest Push took.
    /// </summary>
    public string LastTag { get; private set; } = "none";

    private double _a, _b, _c;
    private float _tiltDeg, _rms, _ratio;
    /// <summary>
    /// Counts agreeing frames since the seed or last restart; it starts at 1 for the seed itself.
    /// </summary>
    private int _pendingCompat;
    private int _failStreak, _rejectStreak;
    /// <summary>
    /// A value of zero means the slice-count average has not been seeded yet.
    /// </summary>
    private double _sliceEma;
    private int _collapseStreak;
    /// <summary>
    /// Set by ObserveSliceCount and consumed by the next Push.
    /// </summary>
    private bool _qualityRelockPending;

    public void Reset()
    {
        Confirmed = false; HasFused = false; LastTag = "none";
        _a = _b = _c = 0d; _tiltDeg = 0f; _rms = _ratio = 0f;
        _pendingCompat = _failStreak = _rejectStreak = 0;
        _sliceEma = 0d; _collapseStreak = 0; _qualityRelockPending = false;
    }

    public void ObserveSliceCount(int sliceCount, double collapseRatio, int collapseNeed)
    {
        if (!HasFused || sliceCount < 0) return;
        // The average is seeded only from a count of at least 200; the seeding call does no
        // collapse test.
        if (_sliceEma <= 0d) { if (sliceCount >= 200) _sliceEma = sliceCount; return; }

        // With an average of 1000 and a ratio of 0.4, any count below 400 adds to the collapse
        // streak and leaves the average unchanged.
        if (Confirmed && _sliceEma >= 800d && sliceCount < collapseRatio * _sliceEma)
        {
            _collapseStreak++;
            // A collapseNeed of zero or less never schedules a relock.
            if (collapseNeed > 0 && _collapseStreak >= collapseNeed) { _qualityRelockPending = true; _collapseStreak = 0; }
            return;
        }
        _collapseStreak = 0;
        // Counts under half the average are left out: with 1000, a count of 450 changes nothing,
        // while 600 moves the average to 960.
        if (sliceCount >= 0.5 * _sliceEma) _sliceEma = 0.9 * _sliceEma + 0.1 * sliceCount;
    }

    /// <summary>
    /// 返回 false 表示本帧应拒绝（没有可用证据）；返回 true 时 out used 是当前可用 fit。
    /// </summary>
    public bool Push(bool rawOk, Ga2DGround.Fit raw,
        double compatDcMm, double compatNormalDeg,
        double emaAlpha, int confirmNeed,
        int failGrace, int rejectRelock,
        double cameraZMm, double priorAbsCMm,
        double priorCamZMinMm, double priorCamZScale,
        out Ga2DGround.Fit used)
    {
        used = default;
        LastTag = "none";

        // 切片点数坍塌后触发的重新锁定
        if (_qualityRelockPending && HasFused)
        {
            // This runs before the rawOk check, so a scheduled relock happens even on a failed
            // fit. used holds the plane from before any replacement.
            used = MakeUsed();
            Confirmed = false; _pendingCompat = 1; _rejectStreak = 0; _failStreak = 0;
            _qualityRelockPending = false;
            LastTag = "quality-relock";
            if (rawOk && IsPlausibleC(raw.C, cameraZMm, priorAbsCMm, priorCamZMinMm, priorCamZScale)) SetFused(raw);
            return true;
        }

        if (!rawOk)
        {
            _failStreak++;
            // failGrace limits consecutive failures: with 2, the first two are held and the third
            // returns false.
            if (HasFused && _failStreak <= Math.Max(0, failGrace))
            { used = MakeUsed(); LastTag = Confirmed ? "hold-confirmed" : "hold-pending"; return true; }
            LastTag = "fail"; return false;
        }
        _failStreak = 0;

        bool priorOk = IsPlausibleC(raw.C, cameraZMm, priorAbsCMm, priorCamZMinMm, priorCamZScale);
        if (!HasFused)
        {
            // The first plane must pass the prior offset gate.
            if (!priorOk) { LastTag = "prior-reject"; return false; }
            SetFused(raw); _pendingCompat = 1; Confirmed = false; _rejectStreak = 0;
            used = MakeUsed(); LastTag = "seed";
            return true;
        }

        bool compat = IsCompatible(raw, compatDcMm, compatNormalDeg);
        if (!Confirmed)
        {
            if (compat)
            {
                Blend(raw, emaAlpha);
                _pendingCompat++;
                // pending starts at 1, so a confirmNeed of 1 or 2 confirms on the first compatible
                // frame. The blended offset must also be plausible.
                if (_pendingCompat >= Math.Max(1, confirmNeed) && IsPlausibleC(_c, cameraZMm, priorAbsCMm, priorCamZMinMm, priorCamZScale))
                { Confirmed = true; LastTag = "confirm"; }
                else LastTag = _pendingCompat >= Math.Max(1, confirmNeed)
                    ? "prior-block-confirm"
                    : "pending-ok";
            }
            else
            {
                // While pending, an incompatible but plausible fit restarts the count from the raw
                // plane; otherwise the old plane stays.
                if (priorOk) { SetFused(raw); _pendingCompat = 1; LastTag = "pending-reset"; }
                else LastTag = "prior-skip-reset";
            }
            _rejectStreak = 0;
            used = MakeUsed();
            return true;
        }

        if (compat) { Blend(raw, emaAlpha); _rejectStreak = 0; LastTag = "merge"; used = MakeUsed(); return true; }

        _rejectStreak++;
        if (rejectRelock > 0 && _rejectStreak >= rejectRelock)
        { used = MakeUsed(); if (priorOk) SetFused(raw); Confirmed = false; _pendingCompat = 1; _rejectStreak = 0; LastTag = "relock"; return true; }
        LastTag = "reject-keep"; used = MakeUsed(); return true;
    }

    internal static bool IsPlausibleC(double c, double cameraZMm, double priorAbsCMm, double priorCamZMinMm, double priorCamZScale)
    {
        // A non-positive priorAbsCMm disables the gate. With 300, camera Z −800, minimum 500 and
        // scale 0.5, the gate becomes 400, so |c| = 350 passes.
        if (priorAbsCMm <= 0d) return true;
        var gate = priorAbsCMm;
        var camZ = Math.Abs(cameraZMm);
        if (camZ >= priorCamZMinMm && priorCamZScale > 0d) gate = Math.Max(gate, priorCamZScale * camZ);
        return Math.Abs(c) <= gate;
    }

    private bool IsCompatible(Ga2DGround.Fit raw, double compatDcMm, double compatNormalDeg)
        => Math.Abs(raw.C - _c) <= compatDcMm && NormalAngleDeg(raw.A, raw.B, _a, _b) <= compatNormalDeg;

    internal static double NormalAngleDeg(double a0, double b0, double a1, double b1)
    {
        // The dot product of the normals (a, b, −1) is a0·a1 + b0·b1 + 1. Slopes 0 and 0.1 give
        // about 5.71°.
        var len0 = Math.Sqrt(a0 * a0 + b0 * b0 + 1d);
        var len1 = Math.Sqrt(a1 * a1 + b1 * b1 + 1d);
        if (len0 < 1e-12 || len1 < 1e-12) return 180d;
        var dot = (a0 * a1 + b0 * b1 + 1d) / (len0 * len1);
        if (dot > 1d) dot = 1d; else if (dot < -1d) dot = -1d;
        // Clamping keeps rounding from sending Acos out of its domain. The absolute value keeps
        // the result between 0 and 90.
        return Math.Acos(Math.Abs(dot)) * (180d / Math.PI);
    }

    private void SetFused(Ga2DGround.Fit f)
    {
        // Replaces the plane without touching any counters.
        _a = f.A; _b = f.B; _c = f.C; _tiltDeg = f.TiltDeg; _rms = f.Rms; _ratio = f.InlierRatio;
        HasFused = true;
    }

    private void Blend(Ga2DGround.Fit f, double alpha)
    {
        // With alpha 0.2, an offset of −300 and a raw −320 blend to −304; alpha 1 replaces
        // outright. RMS and ratio always take the latest fit.
        alpha = Math.Clamp(alpha, 0d, 1d);
        _a = (1d - alpha) * _a + alpha * f.A;
        _b = (1d - alpha) * _b + alpha * f.B;
        _c = (1d - alpha) * _c + alpha * f.C;
        _tiltDeg = (float)((1d - alpha) * _tiltDeg + alpha * f.TiltDeg);
        _rms = f.Rms; _ratio = f.InlierRatio;
    }

    private Ga2DGround.Fit MakeUsed() => new(_a, _b, _c, _rms, _ratio, _tiltDeg);
}
