using ParkingRobot.Planning.EMPlanner;

namespace ParkingRobot.Planning.PathConnection;

// Layer: PathConnection Facade. It depends only on original planning models and the dense lateral path.

/// <summary>
/// Production request wrapping the unchanged EM request with the actual continuous start state.
/// </summary>
public sealed class PathConnectionRequest
{
    /// <summary>
    /// Values are stored as given without checks. A null preferred heading means none was supplied.
    /// </summary>
    public PathConnectionRequest(
        EmPlanningRequest taskRequest,
        VehicleMotionState actualStart,
        bool continuousCompatible = true,
        double? preferredStartTravelHeadingRadians = null)
    {
        TaskRequest = taskRequest;
        ActualStart = actualStart;
        ContinuousCompatible = continuousCompatible;
        PreferredStartTravelHeadingRadians = preferredStartTravelHeadingRadians;
    }

    public EmPlanningRequest TaskRequest { get; }
    public VehicleMotionState ActualStart { get; }
    public bool ContinuousCompatible { get; }
    public double? PreferredStartTravelHeadingRadians { get; }
}

/// <summary>
/// Stable facade result carrying the original EM planning result.
/// </summary>
public sealed class PathConnectionResult
{
    /// <summary>
    /// Only this assembly creates results. Values that are left out default to zero and to empty
    /// strings.
    /// </summary>
    internal PathConnectionResult(PathConnectionMode mode, EmPlanningResult planningResult, double referenceS = 0, double pathS = 0, double startHeading = 0, string geometryStrategy = "", string continuousFailureReason = "")
    {
        Mode = mode;
        PlanningResult = planningResult;
        ApproachEndReferenceS = referenceS;
        ApproachEndPathS = pathS;
        StartTravelHeadingRadians = startHeading;
        GeometryStrategy = geometryStrategy;
        ContinuousFailureReason = continuousFailureReason;
    }
    public PathConnectionMode Mode { get; }
    public EmPlanningResult PlanningResult { get; }
    public double ApproachEndReferenceS { get; }
    public double ApproachEndPathS { get; }
    public double StartTravelHeadingRadians { get; }
    public string GeometryStrategy { get; }
    public string ContinuousFailureReason { get; }
}
