namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Represents a planar vehicle center pose with heading in the positive X-right,
/// positive Y-up coordinate system.
/// </summary>
public sealed class Pose2D
{
	/// <summary>
	/// Gets the X coordinate in meters.
	/// </summary>
	public double X { get; }

	/// <summary>
	/// Gets the Y coordinate in meters.
	/// </summary>
	public double Y { get; }

	/// <summary>
	/// Gets the heading angle in radians.
	/// </summary>
	public double Heading { get; }

	/// <summary>
	/// Creates a two-dimensional pose.
	/// </summary>
	/// <param name="xMeters">The X coordinate in meters.</param>
	/// <param name="yMeters">The Y coordinate in meters.</param>
	/// <param name="headingRadians">The heading angle in radians.</param>
	public Pose2D(double xMeters, double yMeters, double headingRadians)
	{
		// Values are stored as given. The heading is not normalized, and non-finite values are
		// rejected only by planner preflight.
		X = xMeters;
		Y = yMeters;
		Heading = headingRadians;
	}
}
