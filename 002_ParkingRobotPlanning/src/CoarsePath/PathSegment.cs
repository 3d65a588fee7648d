namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Describes a full-resolution path segment whose points share one travel direction.
/// </summary>
public sealed class PathSegment
{
	/// <summary>
	/// Gets the zero-based segment index.
	/// </summary>
	public int SegmentIndex { get; }

	/// <summary>
	/// Gets the travel direction.
	/// </summary>
	public TravelDirection Direction { get; }

	/// <summary>
	/// Gets the inclusive starting point index.
	/// </summary>
	public int StartIndex { get; }

	/// <summary>
	/// Gets the inclusive ending point index.
	/// </summary>
	public int EndIndex { get; }

	/// <summary>
	/// Gets whether this segment begins at a travel direction switch.
	/// </summary>
	public bool StartsAtGearSwitch { get; }

	/// <summary>
	/// Gets whether this segment ends at a travel direction switch.
	/// </summary>
	public bool EndsAtGearSwitch { get; }

	/// <summary>
	/// Creates a path segment.
	/// </summary>
	/// <param name="segmentIndex">Zero-based segment index.</param>
	/// <param name="direction">Travel direction.</param>
	/// <param name="startIndex">Inclusive starting point index.</param>
	/// <param name="endIndex">Inclusive ending point index.</param>
	/// <param name="startsAtGearSwitch">Whether the segment starts at a direction switch.</param>
	/// <param name="endsAtGearSwitch">Whether the segment ends at a direction switch.</param>
	public PathSegment(int segmentIndex, TravelDirection direction, int startIndex, int endIndex, bool startsAtGearSwitch, bool endsAtGearSwitch)
	{
		// Both indices are inclusive, so a segment covering points 10 through 14 has EndIndex 14
		// and holds five points. Values are stored as given. Nothing checks their order or range,
		// or that the gear-switch flags agree with neighbouring segments.
		SegmentIndex = segmentIndex;
		Direction = direction;
		StartIndex = startIndex;
		EndIndex = endIndex;
		StartsAtGearSwitch = startsAtGearSwitch;
		EndsAtGearSwitch = endsAtGearSwitch;
	}
}
