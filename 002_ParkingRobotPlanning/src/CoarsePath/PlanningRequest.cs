using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Carries inputs required to invoke Hybrid A* planning.
/// </summary>
public sealed class PlanningRequest
{
	/// <summary>
	/// Gets or sets the caller-owned planning map. The library treats it as read-only.
	/// Some entry points may internally create a test-only copy for distance-field construction.
	/// </summary>
	public PlanningGridMap Map { get; set; }

	/// <summary>
	/// Gets or sets the start pose.
	/// </summary>
	public Pose2D Start { get; set; }

	/// <summary>
	/// Gets or sets the goal pose.
	/// </summary>
	public Pose2D Goal { get; set; }

	/// <summary>
	/// Gets or sets the extended vehicle and safety-body parameters.
	/// </summary>
	public VehicleParameters Vehicle { get; set; }

	/// <summary>
	/// Gets or sets Hybrid A* parameters.
	/// </summary>
	public HybridAStarConfiguration Configuration { get; set; }

	/// <summary>
	/// Gets or sets an optional current steering curvature in 1/m.
	/// Its absolute value must not exceed the caller-provided vehicle curvature limit.
	/// </summary>
	public double StartVehicleCurvature { get; set; }

	/// <summary>
	/// Gets or sets an optional initial travel direction.
	/// Null means preferred initial motion is unknown.
	/// A specified reverse direction requires reverse permission.
	/// </summary>
	public TravelDirection? StartDirection { get; set; }

	/// <summary>
	/// Gets or sets the goal heading acceptance condition.
	/// </summary>
	public GoalDirectionConstraint GoalDirection { get; set; }

	/// <summary>
	/// Initializes an empty request with the provided heading ignored at goal.
	/// </summary>
	public PlanningRequest()
	{
		// Zero curvature passes the preflight limit check for any vehicle whose curvature limit is
		// valid. StartDirection stays null, meaning the preferred initial motion is unknown.
		StartVehicleCurvature = 0.0;
		// Preflight accepts only Any, Forward or Reverse. Any other enum value is reported as
		// InvalidRequest.
		GoalDirection = GoalDirectionConstraint.Any;
	}
}
