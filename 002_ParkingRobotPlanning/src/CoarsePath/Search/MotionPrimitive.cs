namespace ParkingRobot.Planning.CoarsePath.Search;

/// <summary>
/// One constant-curvature arc from Start. Points and BodyClearancesMeters run in step, one entry per
/// integration step after Start. A zero-length goal primitive has both lists empty, and End is then
/// Start. IsGoalTruncation marks an arc that stopped early at the first pose inside goal tolerance.
/// </summary>
public sealed class MotionPrimitive
{
    public MotionPrimitive(
        Pose2D start,
        TravelDirection direction,
        double curvaturePerMeter,
        double actualLengthMeters,
        IReadOnlyList<Pose2D> points,
        IReadOnlyList<double> bodyClearancesMeters,
        bool isGoalTruncation)
    {
        Start = start ?? throw new ArgumentNullException(nameof(start));
        Direction = direction;
        CurvaturePerMeter = curvaturePerMeter;
        ActualLengthMeters = actualLengthMeters;
        Points = points ?? Array.Empty<Pose2D>();
        BodyClearancesMeters = bodyClearancesMeters ?? Array.Empty<double>();
        IsGoalTruncation = isGoalTruncation;
    }

    public Pose2D Start { get; }
    public TravelDirection Direction { get; }
    public double CurvaturePerMeter { get; }
    public double ActualLengthMeters { get; }
    public IReadOnlyList<Pose2D> Points { get; }
    public IReadOnlyList<double> BodyClearancesMeters { get; }
    public bool IsGoalTruncation { get; }

    public Pose2D End => Points.Count == 0 ? Start : Points[Points.Count - 1];

    /// <summary>
    /// Smallest body clearance along the arc; infinity for a zero-length primitive.
    /// </summary>
    public double MinimumBodyClearanceMeters
    {
        get
        {
            double minimum = double.PositiveInfinity;
            for (int index = 0; index < BodyClearancesMeters.Count; index++)
            {
                minimum = Math.Min(minimum, BodyClearancesMeters[index]);
            }

            return minimum;
        }
    }
}
