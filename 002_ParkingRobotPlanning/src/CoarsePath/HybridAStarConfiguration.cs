using System;

namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// Carries Hybrid A* coarse-path search parameters.
/// Numeric thresholds are used directly in SI units.
/// Defaults are conservative library defaults, not field-calibrated controller values.
/// </summary>
public sealed class HybridAStarConfiguration
{
	/// <summary>
	/// Gets or sets motion primitive arc length in meters.
	/// </summary>
	public double PrimitiveLengthMeters { get; set; }

	/// <summary>
	/// Gets or sets path integration spacing in meters.
	/// </summary>
	public double IntegrationStepMeters { get; set; }

	/// <summary>
	/// Gets or sets pose-collision check spacing in meters.
	/// A smaller value checks poses more often, and a larger value checks them less often.
	/// This value does not define a swept-footprint guarantee.
	/// </summary>
	public double MaximumCollisionCheckStepMeters { get; set; }

	/// <summary>
	/// Gets or sets heading resolution in radians.
	/// </summary>
	public double HeadingResolutionRadians { get; set; }

	/// <summary>
	/// Gets or sets the odd discrete curvature level count.
	/// </summary>
	public int CurvatureLevelCount { get; set; }

	/// <summary>
	/// Gets or sets the successful position tolerance measured from
	/// the target pose origin to the candidate pose origin in meters.
	/// </summary>
	public double GoalPositionToleranceMeters { get; set; }

	/// <summary>
	/// Gets or sets the successful heading tolerance in radians.
	/// </summary>
	public double GoalHeadingToleranceRadians { get; set; }

	/// <summary>
	/// Gets or sets the maximum number of expanded nodes.
	/// Zero permits only an already successful start condition and reports expansion limits otherwise.
	/// </summary>
	public int MaximumExpandedNodes { get; set; }

	/// <summary>
	/// Gets or sets total search timeout measured from the shared planning budget start.
	/// Zero rejects expansion while preserving earlier stop-reason precedence.
	/// </summary>
	public TimeSpan SearchTimeout { get; set; }

	/// <summary>
	/// Gets or sets heuristic cost multiplier.
	/// </summary>
	public double HeuristicWeight { get; set; }

	/// <summary>
	/// Gets or sets reverse travel cost multiplier.
	/// </summary>
	public double ReverseCostMultiplier { get; set; }

	/// <summary>
	/// Gets or sets travel direction switch penalty in meters.
	/// </summary>
	public double GearSwitchPenaltyMeters { get; set; }

	/// <summary>
	/// Gets or sets curvature magnitude penalty weight.
	/// </summary>
	public double CurvatureMagnitudeWeight { get; set; }

	/// <summary>
	/// Gets or sets penalty in meters for one-index curvature level changes.
	/// </summary>
	public double CurvatureChangePenaltyMetersPerLevel { get; set; }

	/// <summary>
	/// Gets or sets clearance cost weight against the caller-supplied road-plus-body clearance field.
	/// The library neither generates nor modifies that field.
	/// </summary>
	public double ClearanceCostWeight { get; set; }

	/// <summary>
	/// Gets or sets clearance cost normalization distance in meters.
	/// </summary>
	public double ClearanceCostDistanceMeters { get; set; }

	/// <summary>
	/// Gets or sets whether reverse motion is allowed.
	/// </summary>
	public bool AllowReverse { get; set; }

	/// <summary>
	/// Gets or sets whether driving direction may switch.
	/// </summary>
	public bool AllowDirectionChanges { get; set; }

	/// <summary>
	/// Gets or sets whether performance diagnostics may be collected.
	/// Successful planning remains available when measurements fail.
	/// </summary>
	public bool EnablePerformanceDiagnostics { get; set; }

	/// <summary>
	/// Initializes conservative library defaults, not field-calibrated controller values.
	/// </summary>
	public HybridAStarConfiguration()
	{
		// These defaults pass the planner's preflight checks. A primitive of 0.25 m over 0.05 m
		// integration steps gives 5 integration intervals.
		PrimitiveLengthMeters = 0.25;
		IntegrationStepMeters = 0.05;
		// This is half the integration step, so poses are collision-checked at twice the
		// integration density.
		MaximumCollisionCheckStepMeters = 0.025;
		// This is π/36 rad (5°), so a full turn spans 72 resolution steps. Preflight requires a
		// positive value no larger than 2π.
		HeadingResolutionRadians = 0.08726646259971647;
		// Preflight rejects even counts and counts below 3.
		CurvatureLevelCount = 5;
		GoalPositionToleranceMeters = 0.15;
		GoalHeadingToleranceRadians = 0.08726646259971647;
		// Preflight accepts zero and rejects only negative values.
		MaximumExpandedNodes = 200000;
		// A negative value fails preflight. Plan also builds an unlimited budget instead of using
		// it.
		SearchTimeout = TimeSpan.FromSeconds(5.0);
		HeuristicWeight = 1.0;
		ReverseCostMultiplier = 1.5;
		GearSwitchPenaltyMeters = 1.0;
		CurvatureMagnitudeWeight = 0.10;
		CurvatureChangePenaltyMetersPerLevel = 0.05;
		ClearanceCostWeight = 0.2;
		ClearanceCostDistanceMeters = 0.5;
		AllowReverse = true;
		AllowDirectionChanges = true;
	}

	/// <summary>
	/// A shallow copy is enough because every member is a double, int, bool or TimeSpan. The copy
	/// does not follow later changes to the caller's instance.
	/// </summary>
	internal HybridAStarConfiguration Copy()
	{
		return (HybridAStarConfiguration)MemberwiseClone();
	}
}
