/*
 * Holds the data passed to and from under-car perception. A request carries operation and request
 * ids, a stage and the robot pose. The observation returns a detour target and polygon obstacles.
 * The vehicle state pairs pose and velocity with their own sequence counters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MultiWheelC;
using MultiWheelC.TaskExecution;

namespace MultiWheelC.TaskExecution.UnderCar;

/// <summary>
/// The robot pose gives yaw in radians, while the detour target below gives heading in degrees.
/// </summary>
public readonly record struct UnderCarPose(double XMillimeters, double YMillimeters, double YawRadians);
public readonly record struct UnderCarDetourPose(double XMillimeters, double YMillimeters, double HeadingDegrees);
public readonly record struct UnderCarPoint(double XMillimeters, double YMillimeters);

public sealed class UnderCarObstacle
{
    public IReadOnlyList<UnderCarPoint> Vertices { get; }

    public UnderCarObstacle(IReadOnlyList<UnderCarPoint> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // Copies the vertices into a new array, so later edits to the caller's list do not change
        // this obstacle.
        Vertices = Array.AsReadOnly(vertices.ToArray());
    }
}

public sealed record UnderCarPerceptionRequest(Guid OperationId, Guid RequestId, UnderCarStage Stage, UnderCarPose RobotPose);
public sealed record UnderCarObservation(UnderCarDetourPose Target, IReadOnlyList<UnderCarObstacle> Obstacles);

public interface IUnderCarPerception
{
    Task<UnderCarObservation> ObserveAsync(UnderCarPerceptionRequest request, CancellationToken token);
    /// <summary>
    /// This default-implemented no-op lets implementers skip per-operation cleanup.
    /// </summary>
    void EndOperation(Guid operationId) { }
}

public sealed record UnderCarVehicleState(
    UnderCarPose Pose,
    long PoseSequence,
    long VelocitySequence,
    double VxMetersPerSecond,
    double VyMetersPerSecond,
    double OmegaRadiansPerSecond);
