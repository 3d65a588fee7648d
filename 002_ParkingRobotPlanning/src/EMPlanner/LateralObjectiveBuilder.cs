/*
 * Adds the lateral QP objective into a caller-owned sparse Hessian and linear-cost vector, one
 * weighted squared affine residual at a time, without resetting either. Every term goes through
 * AddSquaredResidual, which divides its weight by the square of a scale taken from configuration
 * or vehicle limits. The terms cover l, dl and ddl at each station and DDDL per interval. They
 * also cover the distance to a previous trajectory's l, curvature linearized around the given
 * candidate, the change of that curvature per meter between stations, and the final l for rolling
 * terminals.
 */
using ParkingRobot.Planning.Utils;
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class LateralObjectiveBuilder
{
    public void AddTerms(
        LateralPlanningInput input,
        LateralVariableLayout layout,
        LateralCandidate linearization,
        SparseTripletBuilder hessian,
        IList<double> linearCost)
    {
        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        if (layout == null)
        {
            throw new ArgumentNullException(nameof(layout));
        }

        if (linearization == null)
        {
            throw new ArgumentNullException(nameof(linearization));
        }

        if (hessian == null)
        {
            throw new ArgumentNullException(nameof(hessian));
        }

        // linearCost is indexed by solver column, so its length must equal the layout's variable
        // count.
        if (linearCost == null || linearCost.Count != layout.VariableCount)
        {
            throw new ArgumentException(
                "Linear cost must match the lateral layout.",
                nameof(linearCost));
        }

        LateralConfiguration lateral = input.Configuration.Lateral ??
            throw new ArgumentException("Missing lateral configuration.");
        LateralWeights weights = lateral.Weights ??
            throw new ArgumentException("Missing lateral weights.");

        // Each scale normalizes its residual, so a value equal to the configured maximum costs
        // exactly its weight; for example, a 2 m lateral limit with weight 1 gives a Hessian
        // factor of 2/4 = 0.5.
        double lateralScale = RequirePositive(
            input.Configuration.Corridor.MaximumLateralOffsetMeters,
            "lateral scale");
        double slopeScale = RequirePositive(
            lateral.MaximumLateralSlope,
            "slope scale");
        double secondDerivativeScale = RequirePositive(
            lateral.MaximumLateralSecondDerivativePerMeter,
            "second-derivative scale");
        double thirdDerivativeScale = RequirePositive(
            lateral.MaximumLateralThirdDerivativePerSquareMeter,
            "third-derivative scale");
        double curvatureScale = RequirePositive(
            LateralCurvatureLinearization.GetMaximumVehicleCurvature(
                input.Vehicle),
            "curvature scale");
        double curvatureVariationScale =
            GetCurvatureVariationScale(input);

        for (int index = 0; index < layout.StationCount; index++)
        {
            AddSquaredResidual(
                hessian,
                linearCost,
                new[] { layout.L(index) },
                new[] { 1.0 },
                0.0,
                weights.ReferenceOffset,
                lateralScale);

            AddSquaredResidual(
                hessian,
                linearCost,
                new[] { layout.DL(index) },
                new[] { 1.0 },
                0.0,
                weights.HeadingDeviation,
                slopeScale);

            AddSquaredResidual(
                hessian,
                linearCost,
                new[] { layout.DDL(index) },
                new[] { 1.0 },
                0.0,
                weights.SecondDerivative,
                secondDerivativeScale);
        }

        // DDDL terms are per interval, so there is one fewer than the stations.
        for (int index = 0; index < layout.StationCount - 1; index++)
        {
            AddSquaredResidual(
                hessian,
                linearCost,
                new[] { layout.DDDL(index) },
                new[] { 1.0 },
                0.0,
                weights.ThirdDerivative,
                thirdDerivativeScale);
        }

        AddPreviousTrajectoryTerms(
            input,
            layout,
            hessian,
            linearCost,
            weights.PreviousTrajectory,
            lateralScale);

        // The curvature terms are exact only at the candidate passed in as linearization;
        // elsewhere they follow its tangent approximation.
        IReadOnlyList<LateralCurvatureLinearization> curvature =
            LateralCurvatureLinearization.Create(
                input,
                layout,
                linearization);

        for (int index = 0; index < curvature.Count; index++)
        {
            AddSquaredResidual(
                hessian,
                linearCost,
                curvature[index].VariableIndices,
                curvature[index].Gradient,
                curvature[index].Constant,
                weights.Curvature,
                curvatureScale);
        }

        // This reuses the per-station linearizations, so each variation term is affine in the six
        // variables of two neighbouring stations.
        AddCurvatureVariationTerms(
            input.ReferenceStations,
            curvature,
            hessian,
            linearCost,
            weights.CurvatureVariation,
            curvatureVariationScale);

        if (input.TerminalType == LateralTerminalType.Rolling)
        {
            AddSquaredResidual(
                hessian,
                linearCost,
                new[] { layout.L(layout.StationCount - 1) },
                new[] { 1.0 },
                0.0,
                weights.RollingTerminal,
                lateralScale);
        }
    }

    private static void AddPreviousTrajectoryTerms(
        LateralPlanningInput input,
        LateralVariableLayout layout,
        SparseTripletBuilder hessian,
        IList<double> linearCost,
        double weight,
        double lateralScale)
    {
        // With no seed, no previous-trajectory terms are added at all, whatever the weight.
        if (input.PreviousTrajectorySeed.Count == 0)
        {
            return;
        }

        for (int index = 0; index < layout.StationCount; index++)
        {
            double previousL = InterpolatePreviousL(
                input.PreviousTrajectorySeed,
                input.ReferenceStations[index]);
            AddSquaredResidual(
                hessian,
                linearCost,
                new[] { layout.L(index) },
                new[] { 1.0 },
                -previousL,
                weight,
                lateralScale);
        }
    }

    private static void AddCurvatureVariationTerms(
        IReadOnlyList<double> stations,
        IReadOnlyList<LateralCurvatureLinearization> curvature,
        SparseTripletBuilder hessian,
        IList<double> linearCost,
        double weight,
        double scale)
    {
        // The residual is (κ[i+1] - κ[i]) / Δs with each κ in affine form. Both gradients and the
        // constant difference are divided by Δs, so Δs = 0.5 doubles every coefficient.
        for (int index = 0; index < curvature.Count - 1; index++)
        {
            double distance =
                stations[index + 1] - stations[index];

            if (!IsFinite(distance) || distance <= 0.0)
            {
                throw new ArgumentException(
                    "Curvature variation requires strictly increasing stations.",
                    nameof(stations));
            }

            LateralCurvatureLinearization start = curvature[index];
            LateralCurvatureLinearization end = curvature[index + 1];
            int[] indices =
                new int[start.VariableIndices.Count + end.VariableIndices.Count];
            double[] gradient = new double[indices.Length];

            // This assumes both stations expose the same number of variables, which Create always
            // gives (three).
            for (int variable = 0;
                variable < start.VariableIndices.Count;
                variable++)
            {
                indices[variable] = start.VariableIndices[variable];
                gradient[variable] =
                    -start.Gradient[variable] / distance;
                indices[start.VariableIndices.Count + variable] =
                    end.VariableIndices[variable];
                gradient[start.VariableIndices.Count + variable] =
                    end.Gradient[variable] / distance;
            }

            AddSquaredResidual(
                hessian,
                linearCost,
                indices,
                gradient,
                (end.Constant - start.Constant) / distance,
                weight,
                scale);
        }
    }

    /// <summary>
    /// For residual r = g·x + c and factor f = 2w/s², the Hessian gets f·g_i·g_j and the linear
    /// cost gets f·c·g_i. Then ½xᵀPx + qᵀx equals (w/s²)·r² minus the constant (w/s²)·c². Only the
    /// upper triangle is written: the column loop starts at row, and each pair is stored as (min,
    /// max). A zero weight is allowed and adds zeros.
    /// </summary>
    private static void AddSquaredResidual(
        SparseTripletBuilder hessian,
        IList<double> linearCost,
        IReadOnlyList<int> indices,
        IReadOnlyList<double> gradient,
        double constant,
        double weight,
        double scale)
    {
        if (indices.Count != gradient.Count || indices.Count == 0 ||
            !IsFinite(constant))
        {
            throw new ArgumentException(
                "Affine residual is invalid.");
        }

        if (!IsFinite(weight) || weight < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(weight));
        }

        double factor = 2.0 * weight / (scale * scale);

        for (int row = 0; row < indices.Count; row++)
        {
            if (!IsFinite(gradient[row]) || indices[row] < 0 ||
                indices[row] >= linearCost.Count)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(gradient));
            }

            // Example: previous l = 0.4 gives c = -0.4. With f = 0.5 this adds -0.2 to the cost
            // and 0.5 to the diagonal, so the term alone is minimized at l = 0.4.
            linearCost[indices[row]] +=
                factor * constant * gradient[row];

            for (int column = row; column < indices.Count; column++)
            {
                if (!IsFinite(gradient[column]) ||
                    indices[column] < 0 ||
                    indices[column] >= linearCost.Count)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(gradient));
                }

                int variableA = Math.Min(indices[row], indices[column]);
                int variableB = Math.Max(indices[row], indices[column]);
                hessian.Add(
                    variableA,
                    variableB,
                    factor * gradient[row] * gradient[column]);
            }
        }
    }

    /// <summary>
    /// The seed is read as ascending in ReferenceS. Queries before the first or after the last
    /// sample are clamped to the end offsets, and between samples l is interpolated linearly. For
    /// example, samples (0, 0.2) and (2, 0.6) give 0.5 at s = 1.5. A zero-length span returns the
    /// later sample's offset.
    /// </summary>
    private static double InterpolatePreviousL(
        IReadOnlyList<FrenetProjection> seed,
        double referenceS)
    {
        if (referenceS <= seed[0].ReferenceS)
        {
            return seed[0].LateralOffset;
        }

        for (int index = 1; index < seed.Count; index++)
        {
            if (referenceS <= seed[index].ReferenceS)
            {
                FrenetProjection start = seed[index - 1];
                FrenetProjection end = seed[index];
                double span = end.ReferenceS - start.ReferenceS;

                if (span <= 0.0)
                {
                    return end.LateralOffset;
                }

                return start.LateralOffset +
                    (end.LateralOffset - start.LateralOffset) *
                    (referenceS - start.ReferenceS) / span;
            }
        }

        return seed[seed.Count - 1].LateralOffset;
    }

    private static double GetCurvatureVariationScale(
        LateralPlanningInput input)
    {
        LongitudinalConfiguration longitudinal =
            input.Configuration.Longitudinal;

        // The gradient limit at the minimum executable speed is the scale, so a variation equal to
        // that limit costs the full weight.
        if (!ExecutablePathGeometryPolicy.TryGetMaximumSpatialGradient(
                longitudinal.MaximumCurvatureRatePerMeterPerSecond,
                longitudinal.MinimumExecutableSpeedMetersPerSecond,
                out double scale))
        {
            throw new ArgumentException(
                "Executable spatial curvature-gradient limits are invalid.",
                nameof(input));
        }

        return scale;
    }

    private static double RequirePositive(
        double value,
        string name)
    {
        if (!IsFinite(value) || value <= 0.0)
        {
            // The name is reported as the exception's parameter name.
            throw new ArgumentOutOfRangeException(name);
        }

        return value;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
