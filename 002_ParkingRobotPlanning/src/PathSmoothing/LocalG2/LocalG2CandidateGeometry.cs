/*
 * Describes one candidate curve for a single direction segment: the arc-length window it replaces
 * on that segment, the window's left and right lengths, the replacement points, and the curvatures
 * at both ends. The constructor rejects any value outside its allowed range with
 * ArgumentOutOfRangeException, then takes a read-only copy of the points. Later,
 * LocalG2PathSplicer interpolates the original segment at StartArcLengthMeters and
 * EndArcLengthMeters and requires the first and last RegionPoints to coincide with those
 * positions.
 */
using System.Collections.ObjectModel;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// 单个局部 G2 候选的连续几何与局部拼接描述。
/// RegionPoints 包含起点、内部准等间距重采样点和终点，用于后续拼接与局部指标复核。
/// </summary>
internal sealed class LocalG2CandidateGeometry
{
    internal LocalG2CandidateGeometry(
        int candidateIndex,
        int segmentIndex,
        double startArcLengthMeters,
        double endArcLengthMeters,
        double leftWindowLengthMeters,
        double rightWindowLengthMeters,
        IReadOnlyList<SmoothingPoint2D> regionPoints,
        double startVehicleCurvaturePerMeter,
        double endVehicleCurvaturePerMeter,
        double startGeometricCurvaturePerMeter,
        double endGeometricCurvaturePerMeter,
        bool internalConnectionsAreG2)
    {
        // The rules are: both indices are non-negative; both arc lengths are finite with 0 <=
        // start <= end, so a zero-length window is allowed; both window lengths are finite and
        // non-negative; there are at least two region points; and all four curvatures are finite.
        if (candidateIndex < 0 ||
            segmentIndex < 0 ||
            !NumericGuard.IsFinite(startArcLengthMeters) ||
            !NumericGuard.IsFinite(endArcLengthMeters) ||
            startArcLengthMeters < 0d ||
            endArcLengthMeters < startArcLengthMeters ||
            !NumericGuard.IsFinite(leftWindowLengthMeters) ||
            !NumericGuard.IsFinite(rightWindowLengthMeters) ||
            leftWindowLengthMeters < 0d ||
            rightWindowLengthMeters < 0d ||
            regionPoints == null ||
            regionPoints.Count < 2 ||
            !NumericGuard.IsFinite(startVehicleCurvaturePerMeter) ||
            !NumericGuard.IsFinite(endVehicleCurvaturePerMeter) ||
            !NumericGuard.IsFinite(startGeometricCurvaturePerMeter) ||
            !NumericGuard.IsFinite(endGeometricCurvaturePerMeter))
        {
            // Every violation reports the regionPoints parameter name, whichever check actually
            // failed.
            throw new ArgumentOutOfRangeException(nameof(regionPoints));
        }

        CandidateIndex = candidateIndex;
        SegmentIndex = segmentIndex;
        StartArcLengthMeters = startArcLengthMeters;
        EndArcLengthMeters = endArcLengthMeters;
        LeftWindowLengthMeters = leftWindowLengthMeters;
        RightWindowLengthMeters = rightWindowLengthMeters;
        // Because the list is copied here, later changes to the caller's list do not reach this
        // candidate.
        RegionPoints = Copy(regionPoints);
        StartVehicleCurvaturePerMeter = startVehicleCurvaturePerMeter;
        EndVehicleCurvaturePerMeter = endVehicleCurvaturePerMeter;
        StartGeometricCurvaturePerMeter = startGeometricCurvaturePerMeter;
        EndGeometricCurvaturePerMeter = endGeometricCurvaturePerMeter;
        InternalConnectionsAreG2 = internalConnectionsAreG2;
    }

    internal int CandidateIndex { get; }

    internal int SegmentIndex { get; }

    internal double StartArcLengthMeters { get; }

    internal double EndArcLengthMeters { get; }

    internal double LeftWindowLengthMeters { get; }

    internal double RightWindowLengthMeters { get; }

    internal IReadOnlyList<SmoothingPoint2D> RegionPoints { get; }

    internal double StartVehicleCurvaturePerMeter { get; }

    internal double EndVehicleCurvaturePerMeter { get; }

    internal double StartGeometricCurvaturePerMeter { get; }

    internal double EndGeometricCurvaturePerMeter { get; }

    /// <summary>
    /// This flag is stored without any check, and any value is accepted.
    /// </summary>
    internal bool InternalConnectionsAreG2 { get; }

    /// <summary>
    /// Copies the list element by element and adds each element as it is; a null element throws
    /// ArgumentOutOfRangeException, so RegionPoints never contains null.
    /// </summary>
    private static IReadOnlyList<SmoothingPoint2D> Copy(IReadOnlyList<SmoothingPoint2D> source)
    {
        var copy = new List<SmoothingPoint2D>(source.Count);
        for (int index = 0; index < source.Count; index++)
        {
            if (source[index] == null)
            {
                throw new ArgumentOutOfRangeException(nameof(source));
            }

            copy.Add(source[index]);
        }

        // The wrapped list is local to this method, so no code outside the wrapper can modify the
        // stored points.
        return new ReadOnlyCollection<SmoothingPoint2D>(copy);
    }
}
