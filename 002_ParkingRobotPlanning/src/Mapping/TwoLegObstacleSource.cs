/*
 * Adapts a stored two-leg input to IMapObstacleSource, holding the source id, version and required
 * flag and running the projector afresh on every ProjectToWorld call.
 */
namespace ParkingRobot.Planning.Mapping;

public sealed class TwoLegObstacleSource : IMapObstacleSource
{
    private readonly TwoLegProjectionInput _input;

    public TwoLegObstacleSource(string sourceId, long sourceVersion, bool isRequired,
        TwoLegProjectionInput input)
    {
        SourceId = sourceId;
        SourceVersion = sourceVersion;
        IsRequired = isRequired;
        _input = input;
    }

    public string SourceId { get; }
    public long SourceVersion { get; }
    public bool IsRequired { get; }

    public ObstacleProjectionResult ProjectToWorld()
    {
        return TwoLegObstacleProjector.Project(_input);
    }
}
