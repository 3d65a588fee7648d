/*
 * Fits a ground plane z = A·x + B·y + C to a point cloud and measures point heights above it.
 * TryFit buckets points into square grid cells, takes one low sample per cell through
 * SelectGroundSample, keeps samples near a global low-percentile height, and fits them by least
 * squares in Solve. It then refits three times on samples close to the current plane and rejects
 * noisy, sparse or steep results. SelectHeight is an in-place quickselect used for both the global
 * and per-cell percentiles, so it reorders whatever array it is given.
 */
using System.Numerics;

namespace MultiWheelC.Sensors;

/// <summary>胎面相机坐标系下的地面拟合与最近高度分割。</summary>
internal static class TireCameraGround
{
    /// <summary>
    /// Plane coefficients plus quality figures from the last refinement pass: RMS residual of the
    /// inliers, inlier share of the coarse samples, and tilt in degrees.
    /// </summary>
    internal readonly struct Fit
    {
        public readonly double A;
        public readonly double B;
        public readonly double C;
        public readonly float Rms;
        public readonly float InlierRatio;
        public readonly float TiltDeg;

        public Fit(double a, double b, double c, float rms, float ratio, float tilt)
        {
            A = a; B = b; C = c;
            Rms = rms;
            InlierRatio = ratio;
            TiltDeg = tilt;
        }

        /// <summary>
        /// Signed vertical distance to the plane; positive when the point lies above it in Z.
        /// </summary>
        public float Height(Vector3 point) => (float)(point.Z - (A * point.X + B * point.Y + C));
    }

    internal static bool TryFit(IReadOnlyList<Vector3> points, out Fit fit)
    {
        double a, b, c;
        fit = default;
        // Fewer than 100 points returns false with fit left at its default.
        if (points is null || points.Count < 100) return false;
        float[] heights = new float[points.Count];
        for (var i = 0; i < points.Count; i++) heights[i] = points[i].Z;
        // Reference height is the 10th-percentile Z: with 1000 points, the value at sorted index
        // 100. The heights array is reordered here and reused afterwards only as scratch space.
        var groundHeight = SelectHeight(heights, heights.Length, heights.Length / 10);

        const float GridSize = 150f;
        var grid = new Dictionary<(int X, int Y), List<Vector3>>();
        foreach (var point in points)
        {
            // Floor keeps negative coordinates in their own cell: X of -10 maps to cell -1, not 0.
            var key = ((int)Math.Floor(point.X / GridSize), (int)Math.Floor(point.Y / GridSize));
            if (!grid.TryGetValue(key, out var cell)) grid[key] = cell = new List<Vector3>();
            cell.Add(point);
        }

        var coarseSamples = new List<Vector3>();
        foreach (var cell in grid.Values)
        {
            // heights has points.Count slots, enough scratch room for any single cell.
            var groundSample = SelectGroundSample(cell, heights);
            // Cell samples more than 100 above or below the reference height are dropped.
            if (Math.Abs(groundSample.Z - groundHeight) <= 100f) coarseSamples.Add(groundSample);
        }
        if (coarseSamples.Count < 20 || !Solve(coarseSamples, out a, out b, out c)) return false;

        const double InlierThreshold = 35d;
        IReadOnlyList<Vector3>? inliers = null;
        // Each pass reselects from all coarse samples, not the previous inliers, so samples can
        // re-enter as the plane moves.
        for (var iteration = 0; iteration < 3; iteration++)
        {
            inliers = coarseSamples
                .Where(p => Math.Abs(p.Z - a * p.X - b * p.Y - c) <= InlierThreshold)
                .ToList();
            if (inliers.Count < 20 || !Solve(inliers, out a, out b, out c)) return false;
        }

        // inliers is set because the loop always runs three times.
        var squaredError = inliers!.Sum(p =>
        {
            var residual = p.Z - a * p.X - b * p.Y - c;
            return residual * residual;
        });
        var rms = (float)Math.Sqrt(squaredError / inliers.Count);
        var inlierRatio = (float)inliers.Count / coarseSamples.Count;
        // Slope magnitude converted to an angle: a = 0.1, b = 0 gives atan(0.1), about 5.7
        // degrees.
        var tiltDegrees = (float)(Math.Atan(Math.Sqrt(a * a + b * b)) * 180d / Math.PI);
        if (rms > 25f || inlierRatio < 0.25f || tiltDegrees > 20f ||
            float.IsNaN(rms) || float.IsInfinity(rms)) return false;

        fit = new Fit(a, b, c, rms, inlierRatio, tiltDegrees);
        return true;
    }

    internal static Vector3 SelectGroundSample(List<Vector3> cell, float[] workspace)
    {
        // Index of the 20th percentile: a cell of 11 points uses sorted index 2.
        var groundIndex = (int)(0.2 * (cell.Count - 1));
        // Quickselect is used only for cells above 16 points and accepted only when exactly one
        // point has that Z; ties and small cells fall back to sorting, which reorders the caller's
        // list.
        if (cell.Count > 16)
        {
            for (var i = 0; i < cell.Count; i++) workspace[i] = cell[i].Z;
            var groundHeight = SelectHeight(workspace, cell.Count, groundIndex);
            var matches = 0;
            var sample = default(Vector3);
            foreach (var point in cell)
            {
                if (!point.Z.CompareTo(groundHeight).Equals(0)) continue;
                sample = point;
                if (++matches > 1) break;
            }
            if (matches == 1) return sample;
        }

        cell.Sort((a, b) => a.Z.CompareTo(b.Z));
        return cell[groundIndex];
    }

    /// <summary>
    /// Returns the value that would sit at index if the first count entries were sorted, reordering
    /// those entries in place.
    /// </summary>
    internal static float SelectHeight(float[] values, int count, int index)
    {
        var lo = 0;
        var hi = count - 1;
        var depth = 0;
        // Depth budget is 2·floor(log2 count), e.g. 18 for 1000 values; when it runs out or the
        // range is under 16 wide, the range is sorted directly.
        for (var n = count; n > 1; n >>= 1) depth += 2;

        while (lo < hi)
        {
            if (hi - lo < 16 || depth-- == 0)
            {
                Array.Sort(values, lo, hi - lo + 1);
                return values[index];
            }

            var first = values[lo];
            var middle = values[lo + (hi - lo) / 2];
            var last = values[hi];
            // Median of three orders first, middle and last so the pivot is the middle value.
            if (first.CompareTo(middle) > 0) { var swap = middle; middle = first; first = swap; }
            if (middle.CompareTo(last) > 0) { var swap = last; last = middle; middle = swap; }
            if (first.CompareTo(middle) > 0) { var swap = middle; middle = first; first = swap; }
            var pivot = middle;

            var lower = lo;
            var upper = hi;
            // Three-way partition: lo..lower-1 below the pivot, lower..upper equal to it,
            // upper+1..hi above it.
            for (var i = lo; i <= upper;)
            {
                var compared = values[i].CompareTo(pivot);
                if (compared < 0) { (values[lower], values[i]) = (values[i], values[lower]); lower++; i++; }
                else if (compared > 0) { (values[i], values[upper]) = (values[upper], values[i]); upper--; }
                else i++;
            }

            // An index inside the equal block is already final.
            if (index < lower) hi = lower - 1;
            else if (index > upper) lo = upper + 1;
            else return values[index];
        }
        return values[index];
    }

    /// <summary>
    /// Builds the normal equations for least-squares z = ax + by + c and solves them by
    /// Gauss-Jordan elimination with partial pivoting.
    /// </summary>
    private static bool Solve(IReadOnlyList<Vector3> points, out double a, out double b, out double c)
    {
        a = b = c = 0d;
        // [A[0,0..2], rhs[0]; A[1,0..2], rhs[1]; A[2,0..2], rhs[2]]
        var m = new double[3, 4];
        foreach (var p in points)
        {
            var x = p.X; var y = p.Y; var z = p.Z;
            m[0, 0] += x * x; m[0, 1] += x * y; m[0, 2] += x;  m[0, 3] += x * z;
            m[1, 1] += y * y; m[1, 2] += y;  m[1, 3] += y * z;
            m[2, 2] += 1;  m[2, 3] += z;
        }
        // The matrix is symmetric, so the lower triangle is copied from the upper.
        m[1, 0] = m[0, 1]; m[2, 0] = m[0, 2]; m[2, 1] = m[1, 2];

        for (var col = 0; col < 3; col++)
        {
            var pivot = col;
            for (var row = col + 1; row < 3; row++) if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col])) pivot = row;
            // A near-zero pivot, such as when all points share one X or lie on a line, makes the
            // system unsolvable and returns false.
            if (Math.Abs(m[pivot, col]) < 1e-9) return false;
            for (var k = col; k < 4; k++) (m[col, k], m[pivot, k]) = (m[pivot, k], m[col, k]);
            var d = m[col, col];
            for (var k = col; k < 4; k++) m[col, k] /= d;
            for (var row = 0; row < 3; row++)
            {
                if (row == col) continue;
                var val = m[row, col];
                for (var k = col; k < 4; k++) m[row, k] -= val * m[col, k];
            }
        }
        // After full elimination the augmented column holds the solution.
        a = m[0, 3]; b = m[1, 3]; c = m[2, 3];
        return !double.IsNaN(a) && !double.IsNaN(b) && !double.IsNaN(c);
    }
}
