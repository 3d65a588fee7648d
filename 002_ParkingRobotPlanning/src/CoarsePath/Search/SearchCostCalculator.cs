/*
 * Prices one search move as its length, scaled by direction and raised by curvature and low
 * clearance, plus fixed penalties for a gear switch and each curvature level changed. Calculate
 * first runs ValidateInput, which throws on any out-of-range argument or configuration value
 * instead of returning a sentinel. It also throws when the final sum is not finite or is negative.
 */
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Search;

public sealed class SearchCostCalculator
{
    public SearchCostCalculator()
    {
    }

    /// <summary>
    /// Worked example: length 0.5, reverse multiplier 2, curvature ratio 0.5 with weight 1,
    /// clearance 0.1 against a cost distance of 0.5 with weight 2. These give 0.5 times 2 times (1
    /// + 0.5 + 1.6) = 3.1. A gear switch penalty of 5 and one level at 0.2 bring the total to 8.3.
    /// </summary>
    public double Calculate(
        double lengthMeters,
        TravelDirection direction,
        bool isGearSwitch,
        double curvaturePerMeter,
        double maximumCurvaturePerMeter,
        int curvatureLevelDelta,
        double bodyClearanceMeters,
        HybridAStarConfiguration configuration)
    {
        ValidateInput(
            lengthMeters,
            direction,
            curvaturePerMeter,
            maximumCurvaturePerMeter,
            bodyClearanceMeters,
            configuration);

        double directionMultiplier = direction == TravelDirection.Reverse
            ? configuration.ReverseCostMultiplier
            : 1.0;
        // Dividing by the maximum puts curvature on a 0 to 1 scale, which validation guarantees by
        // requiring the curvature to lie within the maximum.
        double curvatureRatio = Math.Abs(curvaturePerMeter / maximumCurvaturePerMeter);
        double clearanceDeficit = GetClearanceDeficit(
            bodyClearanceMeters,
            configuration.ClearanceCostDistanceMeters);
        double absoluteCurvatureLevelDelta = Math.Abs(curvatureLevelDelta);
        double motionCost = lengthMeters * directionMultiplier * (
            1.0 +
            configuration.CurvatureMagnitudeWeight * curvatureRatio +
            configuration.ClearanceCostWeight * clearanceDeficit);
        double gearSwitchCost = isGearSwitch ? configuration.GearSwitchPenaltyMeters : 0.0;
        double curvatureChangeCost =
            configuration.CurvatureChangePenaltyMetersPerLevel * absoluteCurvatureLevelDelta;
        double cost = motionCost + gearSwitchCost + curvatureChangeCost;
        // Large finite inputs can still overflow the sum to infinity; that case is reported
        // against the length parameter.
        if (!NumericGuard.IsFinite(cost) || cost < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lengthMeters),
                "The calculated cost must remain finite and non-negative.");
        }

        return cost;
    }

    /// <summary>
    /// Checks every input the formula uses, plus the heuristic weight, and throws the first failing
    /// check as an out-of-range or null-argument exception. Infinite clearance is allowed here,
    /// unlike infinite length or curvature.
    /// </summary>
    private static void ValidateInput(
        double lengthMeters,
        TravelDirection direction,
        double curvaturePerMeter,
        double maximumCurvaturePerMeter,
        double bodyClearanceMeters,
        HybridAStarConfiguration? configuration)
    {
        if (!NumericGuard.IsFinite(lengthMeters) || lengthMeters < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(lengthMeters));
        }

        if (direction != TravelDirection.Forward && direction != TravelDirection.Reverse)
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        if (!NumericGuard.IsFinite(curvaturePerMeter))
        {
            throw new ArgumentOutOfRangeException(nameof(curvaturePerMeter));
        }

        if (!NumericGuard.IsPositiveFinite(maximumCurvaturePerMeter))
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCurvaturePerMeter));
        }

        if (Math.Abs(curvaturePerMeter) > maximumCurvaturePerMeter)
        {
            throw new ArgumentOutOfRangeException(nameof(curvaturePerMeter));
        }

        if (double.IsNaN(bodyClearanceMeters) || bodyClearanceMeters < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(bodyClearanceMeters));
        }

        if (configuration is null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        ValidateNonNegativeFinite(configuration.HeuristicWeight, nameof(configuration.HeuristicWeight));
        if (!NumericGuard.IsPositiveFinite(configuration.ReverseCostMultiplier))
        {
            throw new ArgumentOutOfRangeException(nameof(configuration.ReverseCostMultiplier));
        }

        ValidateNonNegativeFinite(
            configuration.GearSwitchPenaltyMeters,
            nameof(configuration.GearSwitchPenaltyMeters));
        ValidateNonNegativeFinite(
            configuration.CurvatureMagnitudeWeight,
            nameof(configuration.CurvatureMagnitudeWeight));
        ValidateNonNegativeFinite(
            configuration.CurvatureChangePenaltyMetersPerLevel,
            nameof(configuration.CurvatureChangePenaltyMetersPerLevel));
        ValidateNonNegativeFinite(
            configuration.ClearanceCostWeight,
            nameof(configuration.ClearanceCostWeight));
        if (!NumericGuard.IsPositiveFinite(configuration.ClearanceCostDistanceMeters))
        {
            throw new ArgumentOutOfRangeException(
                nameof(configuration.ClearanceCostDistanceMeters));
        }
    }

    private static void ValidateNonNegativeFinite(double value, string parameterName)
    {
        if (!NumericGuard.IsFinite(value) || value < 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Maps clearance to a 0 to 1 shortfall: zero clearance gives 1, and any clearance at or beyond
    /// the cost distance gives 0. For example, 0.1 m against 0.5 m gives 0.8. Infinite clearance is
    /// handled first so it yields 0 directly.
    /// </summary>
    private static double GetClearanceDeficit(
        double bodyClearanceMeters,
        double clearanceCostDistanceMeters)
    {
        if (double.IsPositiveInfinity(bodyClearanceMeters))
        {
            return 0.0;
        }

        double deficit = 1.0 - (bodyClearanceMeters / clearanceCostDistanceMeters);
        return deficit > 0.0 ? deficit : 0.0;
    }
}
