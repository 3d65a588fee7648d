namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Describes the circumscribed rectangle used for vehicle and safety-margin clearance.
/// </summary>
public sealed class VehicleParameters
{
	/// <summary>
	/// Gets or sets the circumscribed rectangle length in meters.
	/// </summary>
	public double LengthMeters { get; set; }

	/// <summary>
	/// Gets or sets the circumscribed rectangle width in meters.
	/// </summary>
	public double WidthMeters { get; set; }

	/// <summary>
	/// Gets or sets the safety margin in meters.
	/// </summary>
	public double SafetyMarginMeters { get; set; }

	/// <summary>
	/// Gets or sets the rectangle center X offset from the vehicle reference point, in meters.
	/// </summary>
	public double FootprintOffsetXMeters { get; set; }

	/// <summary>
	/// Gets or sets the rectangle center Y offset from the vehicle reference point, in meters.
	/// </summary>
	public double FootprintOffsetYMeters { get; set; }

	/// <summary>
	/// Gets or sets the maximum signed steering curvature in 1/m.
	/// Hybrid A* available curvature is limited by
	/// min(this value, 1 / MinimumTurningRadiusMeters).
	/// </summary>
	public double? MaximumCurvaturePerMeter { get; set; }

	/// <summary>
	/// Gets or sets the minimum turning radius in meters.
	/// Hybrid A* available curvature is limited by
	/// min(MaximumCurvaturePerMeter, 1 / this value).
	/// </summary>
	public double? MinimumTurningRadiusMeters { get; set; }
}
