/*
 * Builds, for each station, an affine approximation of vehicle curvature in that station's l, dl
 * and ddl around a given candidate, so that a quadratic objective can penalize curvature. Create
 * interpolates the reference at each station and evaluates the Frenet curvature and its partial
 * derivatives. It flips their sign for reverse travel and keeps the gradient with the layout's
 * column indices, plus the constant that makes gradient·x + constant equal the curvature at the
 * candidate. GetMaximumVehicleCurvature turns vehicle limits into the positive bound that
 * LateralObjectiveBuilder uses as the curvature scale.
 */
using ParkingRobot.Planning.CoarsePath;
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class LateralCurvatureLinearization
{
    private LateralCurvatureLinearization(
        int[] variableIndices,
        double[] gradient,
        double constant)
    {
        VariableIndices = variableIndices;
        Gradient = gradient;
        Constant = constant;
    }

    /// <summary>
    /// Solver columns for l, dl and ddl at one station, in the same order as Gradient.
    /// </summary>
    internal IReadOnlyList<int> VariableIndices { get; }

    internal IReadOnlyList<double> Gradient { get; }

    /// <summary>
    /// Offset chosen so that the sum of Gradient[i]·x[i] plus Constant reproduces the curvature at
    /// the linearization point; it is not the curvature itself.
    /// </summary>
    internal double Constant { get; }

    internal static IReadOnlyList<LateralCurvatureLinearization> Create(
        LateralPlanningInput input,
        LateralVariableLayout layout,
        LateralCandidate linearization)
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

        // Every array below is indexed by the same station index, so the input stations, the
        // layout and the candidate must all have the same length.
        if (layout.StationCount != input.ReferenceStations.Count ||
            linearization.ReferenceStations.Count != layout.StationCount)
        {
            throw new ArgumentException(
                "Curvature linearization stations must match the lateral layout.",
                nameof(linearization));
        }

        double distanceSign = input.ReferenceSegment.Direction ==
            TravelDirection.Forward
                ? 1.0
                : -1.0;
        var result = new List<LateralCurvatureLinearization>(layout.StationCount);

        for (int index = 0; index < layout.StationCount; index++)
        {
            FrenetReferencePoint reference = ReferencePathInterpolator.Interpolate(
                input.ReferenceSegment,
                input.ReferenceStations[index]);

            double l = linearization.L[index];
            double dl = linearization.DL[index];
            double ddl = linearization.DDL[index];
            double geometricCurvature = reference.GeometricCurvature;
            // This uses the same sign scaling as LateralGeometryEvaluator.Reconstruct, so the
            // value here matches the curvature it reconstructs.
            double referenceCurvatureDerivative = distanceSign *
                reference.VehicleCurvatureDerivative;
            double denominator = 1.0 - geometricCurvature * l;
            double denominatorNorm = denominator * denominator + dl * dl;

            // The norm is zero only when 1 - k·l and dl are both zero, which would divide by zero
            // below.
            if (!IsFinite(denominatorNorm) || denominatorNorm <= 0.0)
            {
                throw new ArgumentException(
                    "Curvature linearization denominator is invalid.",
                    nameof(linearization));
            }

            // These are norm^1.5 and norm^2.5, used by the quotient rule.
            double normCubed = denominatorNorm * Math.Sqrt(denominatorNorm);
            double normFifth = normCubed * denominatorNorm;
            double numerator =
                    denominator * denominator * geometricCurvature
                    + denominator * ddl
                    + referenceCurvatureDerivative * l * dl
                    + 2.0 * geometricCurvature * dl * dl;
            // This is the curvature N / norm^1.5 at the linearization point, the same value
            // LateralGeometryEvaluator.CalculateGeometricCurvature returns.
            double denominatorDerivative = numerator / normCubed;
            // ∂N/∂l; 1 - k·l contributes -k to each derivative.
            double numeratorDL =
                -2.0 * denominator * geometricCurvature * geometricCurvature
                - geometricCurvature * ddl
                + referenceCurvatureDerivative * dl;
            double numeratorDDL =
                    referenceCurvatureDerivative * l
                    + 4.0 * geometricCurvature * dl;
            // This is ∂norm/∂l, and the next line is ∂norm/∂dl; the norm does not depend on ddl.
            double numeratorDDDL = -2.0 * denominator * geometricCurvature;
            double numeratorDDDDL = 2.0 * dl;
            // Quotient rule: ∂(N·norm^-1.5) = N'/norm^1.5 - 1.5·N·norm'/norm^2.5.
            double denominatorDerivativeDL =
                numeratorDL / normCubed -
                1.5 * numerator * numeratorDDDL / normFifth;
            double denominatorDerivativeDDL =
                numeratorDDL / normCubed -
                1.5 * numerator * numeratorDDDDL / normFifth;
            // ddl appears only linearly in N, with coefficient 1 - k·l, so this partial needs no
            // norm term.
            double denominatorDerivativeDDDL = denominator / normCubed;

            double yawRate = distanceSign * denominatorDerivative;
            double[] gradient = new[]
            {
                distanceSign * denominatorDerivativeDL,
                distanceSign * denominatorDerivativeDDL,
                distanceSign * denominatorDerivativeDDDL
            };
            // Example, forward travel on a straight reference (k = 0, k' = 0) at l = 0.5, dl = 0,
            // ddl = 0.2: the curvature is 0.2, the gradient is (0, 0, 1) and the constant is 0, so
            // curvature ≈ ddl.
            double constant = yawRate -
                gradient[0] * l -
                gradient[1] * dl -
                gradient[2] * ddl;

            if (!IsFinite(yawRate) || !IsFinite(constant) ||
                !IsFinite(gradient[0]) || !IsFinite(gradient[1]) ||
                !IsFinite(gradient[2]))
            {
                throw new ArgumentException(
                    "Curvature linearization is non-finite.",
                    nameof(linearization));
            }

            result.Add(new LateralCurvatureLinearization(
                new[] { layout.L(index), layout.DL(index), layout.DDL(index) },
                gradient,
                constant));
        }

        return result;
    }

    internal static double GetMaximumVehicleCurvature(
        VehicleParameters vehicle)
    {
        if (vehicle == null)
        {
            throw new ArgumentNullException(nameof(vehicle));
        }

        // A configured MaximumCurvaturePerMeter wins even when it is zero or negative, which then
        // throws instead of falling back to the radius. Otherwise a 5 m radius gives 0.2 per
        // meter, and a missing or non-positive radius yields NaN and throws.
        double maximumCurvature = vehicle.MaximumCurvaturePerMeter ??
            (vehicle.MinimumTurningRadiusMeters is > 0.0
                ? 1.0 / vehicle.MinimumTurningRadiusMeters.Value
                : double.NaN);

        if (!IsFinite(maximumCurvature) || maximumCurvature <= 0.0)
        {
            throw new ArgumentException(
                "Vehicle maximum curvature is required.",
                nameof(vehicle));
        }

        return maximumCurvature;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
