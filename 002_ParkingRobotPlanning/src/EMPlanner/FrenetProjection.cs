namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Describes the closest finite reference path point selected by <see cref="FrenetProjector"/>.
/// Projection choice is deterministic; ambiguous equal distances use the caller-provided seed.
/// </summary>
public sealed class FrenetProjection
{
    /// <summary>
    /// Initializes a projection without changing the supplied reference geometry.
    /// </summary>
    /// <param name="referencePoint">The projected reference point.</param>
    /// <param name="lateralOffset">Signed Frenet lateral offset in meters.</param>
    /// <param name="headingError">Heading error normalized to (-pi, pi].</param>
    /// <param name="squaredDistanceMeters">Nonnegative squared Euclidean projection distance.</param>
    public FrenetProjection(
        FrenetReferencePoint referencePoint,
        double lateralOffset,
        double headingError,
        double squaredDistanceMeters)
    {
        // A null reference point throws instead of returning false, unlike the Try methods that
        // build projections.
        if (referencePoint is null)
        {
            throw new ArgumentNullException(nameof(referencePoint));
        }

        // All three scalars must be finite and the squared distance must be at least zero. The
        // heading error range is not checked again here, so callers must normalize it before
        // constructing.
        if (!IsFinite(lateralOffset)
            || !IsFinite(headingError)
            || !IsFinite(squaredDistanceMeters)
            || squaredDistanceMeters < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(lateralOffset));
        }

        ReferencePoint = referencePoint;
        // The station is copied out of the point so callers can read ReferenceS without going
        // through ReferencePoint.
        ReferenceS = referencePoint.ReferenceS;
        LateralOffset = lateralOffset;
        HeadingError = headingError;
        SquaredDistanceMeters = squaredDistanceMeters;
    }

    /// <summary>
    /// Gets the original finite reference path point selected by projection.
    /// This object is immutable after construction.
    /// </summary>
    public FrenetReferencePoint ReferencePoint { get; }
    /// <summary>
    /// Gets the reference-path arc length of <see cref="ReferencePoint"/>.
    /// Values are not clamped here; projector bounds own search restrictions.
    /// </summary>
    public double ReferenceS { get; }
    /// <summary>
    /// Gets the signed lateral position in the reference frame.
    /// Positive offsets use the reference-path convention from the Frenet transform contract.
    /// </summary>
    public double LateralOffset { get; }
    /// <summary>
    /// Gets the normalized heading error in radians.
    /// The value is wrapped to (-pi, pi] before construction.
    /// </summary>
    public double HeadingError { get; }
    /// <summary>
    /// Gets the squared Euclidean distance between the query pose and projection.
    /// Squared distance avoids square roots during candidate comparison.
    /// </summary>
    public double SquaredDistanceMeters { get; }
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
