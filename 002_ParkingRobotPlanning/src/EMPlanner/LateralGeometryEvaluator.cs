/*
 * Turns a lateral candidate (l, dl, ddl at each reference station) back into Cartesian geometry
 * and checks it along the way. The internal TryEvaluate first requires the candidate's stations to
 * equal the input's. Reconstruct then computes position, yaw and curvature per station, and
 * CalculateActualPathSAndCurvatureDerivative adds arc length along the reconstructed points and a
 * finite-difference curvature derivative. The samples feed SpatialCurvatureGradientProfileBuilder
 * and are then copied into LateralPathPoints. Failed checks return false with a reason, and
 * ArgumentExceptions raised inside the try block are caught and their messages reused.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class LateralGeometryEvaluator
{
    public bool TryEvaluate(
        LateralPlanningInput input,
        LateralCandidate candidate,
        out LateralPath? path,
        out string failureReason)
    {
        // The path stays null on every false return.
        path = null;

        if (!TryEvaluate(
            input,
            candidate,
            out LateralGeometryEvaluation? evaluation,
            out failureReason))
        {
            return false;
        }

        // evaluation is non-null whenever the internal overload returns true.
        path = evaluation!.Path;
        return true;
    }

    internal bool TryEvaluate(
        LateralPlanningInput input,
        LateralCandidate candidate,
        out LateralGeometryEvaluation? evaluation,
        out string failureReason)
    {
        evaluation = null;
        failureReason = string.Empty;

        // The checks below index candidate arrays by input station, so the station lists must
        // agree first.
        if (!HasMatchingStations(input, candidate, out failureReason))
        {
            return false;
        }

        try
        {
            List<GeometrySample>? samples = Reconstruct(
                input,
                candidate,
                out failureReason);

            if (samples == null)
            {
                return false;
            }

            // This reports failure only through failureReason; an empty string means every sample
            // now has PathS and VehicleCurvatureDerivative.
            CalculateActualPathSAndCurvatureDerivative(
                samples,
                out failureReason);

            if (failureReason.Length != 0)
            {
                return false;
            }

            // The profile is built over actual arc length along the reconstructed points, not over
            // reference stations.
            var curvatureStations = new double[samples.Count];
            var curvatures = new double[samples.Count];

            for (int index = 0; index < samples.Count; index++)
            {
                curvatureStations[index] = samples[index].PathS;
                curvatures[index] = samples[index].VehicleCurvature;
            }

            if (!SpatialCurvatureGradientProfileBuilder.TryBuild(
                    curvatureStations,
                    curvatures,
                    input.Configuration.Validation.SpatialToleranceMeters,
                    out SpatialCurvatureGradientProfile? curvatureProfile,
                    out failureReason))
            {
                return false;
            }

            var points = new List<LateralPathPoint>(samples.Count);

            for (int index = 0; index < samples.Count; index++)
            {
                GeometrySample sample = samples[index];
                // Clamping lets the last point reuse the last DDDL entry when DDDL is shorter than
                // the station list; for example, 5 points with 4 DDDL values give point 4 the
                // value DDDL[3].
                double curvatureRate = candidate.DDDL[
                    Math.Min(index, candidate.DDDL.Count - 1)];

                points.Add(new LateralPathPoint(
                    sample.ReferenceS,
                    sample.PathS,
                    sample.L,
                    sample.DL,
                    sample.DDL,
                    curvatureRate,
                    sample.X,
                    sample.Y,
                    sample.VehicleYaw,
                    sample.GeometricCurvature,
                    sample.VehicleCurvature,
                    sample.VehicleCurvatureDerivative));
            }

            // curvatureProfile is non-null because TryBuild returned true.
            evaluation = new LateralGeometryEvaluation(
                new LateralPath(points, independentlyValidated: false),
                curvatureProfile!);
            return true;
        }
        catch (ArgumentException exception)
        {
            // This also catches ArgumentOutOfRangeException from LateralPathPoint's constructor
            // and from list indexers, such as samples[0] when there are no stations.
            failureReason = exception.Message;
            return false;
        }
    }

    private static List<GeometrySample>? Reconstruct(
        LateralPlanningInput input,
        LateralCandidate candidate,
        out string failureReason)
    {
        failureReason = string.Empty;
        // 1 - k·l must stay at or above this positive minimum; as l approaches 1/k the offset
        // point approaches the reference's centre of curvature.
        double denominatorMinimum =
            input.Configuration.Frenet.MinimumFrenetDenominator;

        if (!IsFinite(denominatorMinimum) || denominatorMinimum <= 0.0)
        {
            failureReason = "The minimum Frenet denominator is invalid.";
            return null;
        }

        double distanceSign = input.ReferenceSegment.Direction ==
            TravelDirection.Forward
                ? 1.0
                : -1.0;
        var samples = new List<GeometrySample>(
            candidate.ReferenceStations.Count);

        for (int index = 0;
            index < candidate.ReferenceStations.Count;
            index++)
        {
            FrenetReferencePoint reference =
                ReferencePathInterpolator.Interpolate(
                    input.ReferenceSegment,
                    candidate.ReferenceStations[index]);

            double l = candidate.L[index];
            double dl = candidate.DL[index];
            double ddl = candidate.DDL[index];
            double denominator =
                1.0 - reference.GeometricCurvature * l;

            // Example: k = 0.2 and l = 4 give 1 - 0.8 = 0.2, so a configured minimum of 0.3
            // rejects this station.
            if (!IsFinite(denominator) || denominator < denominatorMinimum)
            {
                failureReason =
                    "Frenet denominator is below the hard minimum at station " +
                        index + ".";
                return null;
            }

            // Heading of the offset curve is the reference travel heading plus the angle of (dl, 1
            // - k·l) relative to the tangent.
            double travelYaw = reference.TravelYaw + Math.Atan2(dl, denominator);
            // When reversing, the vehicle faces opposite to its travel heading, so π is added
            // before normalizing.
            double vehicleYaw = input.ReferenceSegment.Direction ==
                TravelDirection.Forward
                    ? AngleMath.NormalizeRadians(travelYaw)
                    : AngleMath.NormalizeRadians(
                        travelYaw + Math.PI);
            // The offset runs along the left normal (-sin, cos) of the travel heading, so heading
            // 0 and l = 1 move the point to y + 1.
            double x = reference.X - l * Math.Sin(reference.TravelYaw);
            double y = reference.Y + l * Math.Cos(reference.TravelYaw);
            double geometricCurvature = CalculateGeometricCurvature(
                reference,
                l,
                dl,
                ddl,
                distanceSign * reference.VehicleCurvatureDerivative);
            // The vehicle curvature changes sign for reverse travel, the same scaling
            // LateralCurvatureLinearization applies.
            double vehicleCurvature = distanceSign * geometricCurvature;

            if (!IsFinite(travelYaw) || !IsFinite(vehicleYaw) ||
                !IsFinite(x) || !IsFinite(y) ||
                !IsFinite(geometricCurvature) ||
                !IsFinite(vehicleCurvature))
            {
                failureReason =
                    "Reconstructed lateral geometry is non-finite at station " +
                        index + ".";
                return null;
            }

            samples.Add(new GeometrySample(
                candidate.ReferenceStations[index],
                l,
                dl,
                ddl,
                x,
                y,
                travelYaw,
                vehicleYaw,
                geometricCurvature,
                vehicleCurvature));
        }

        return samples;
    }

    /// <summary>
    /// This is a second pass, because PathS needs every point's position and the derivative needs
    /// every PathS. PathS is the cumulative chord length between consecutive points, and each step
    /// must be positive, so two coincident points fail. It returns at the first bad station and
    /// leaves later samples unset.
    /// </summary>
    private static void CalculateActualPathSAndCurvatureDerivative(
        IReadOnlyList<GeometrySample> samples,
        out string failureReason)
    {
        failureReason = string.Empty;
        // With zero samples this index throws ArgumentOutOfRangeException, which the caller's
        // catch reports as a failure.
        samples[0].PathS = 0.0;

        for (int index = 1; index < samples.Count; index++)
        {
            double deltaX = samples[index].X - samples[index - 1].X;
            double deltaY = samples[index].Y - samples[index - 1].Y;
            double ds = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            if (!IsFinite(ds) || ds <= 0.0)
            {
                failureReason =
                    "Reconstructed path S is not strictly increasing at station " +
                        index + ".";
                return;
            }

            samples[index].PathS = samples[index - 1].PathS + ds;
        }

        for (int index = 0; index < samples.Count; index++)
        {
            // Interior points use a central difference and the endpoints use one-sided ones. For
            // PathS 0, 1, 2.5 with curvatures 0, 0.1, 0.4, the derivatives are 0.1, 0.16 and 0.2.
            int previous = index == 0 ? 0 : index - 1;
            int next = index == samples.Count - 1
                ? samples.Count - 1
                : index + 1;
            double span =
                samples[next].PathS -
                samples[previous].PathS;

            // A single sample has previous = next = 0, so its span is zero and the path fails
            // here.
            if (!IsFinite(span) || span <= 0.0)
            {
                failureReason =
                    "Path-S curvature derivative span is invalid at station " +
                        index + ".";
                return;
            }

            double derivative =
                (samples[next].VehicleCurvature -
                 samples[previous].VehicleCurvature) / span;

            if (!IsFinite(derivative))
            {
                failureReason =
                    "Vehicle curvature derivative is non-finite at station " +
                        index + ".";
                return;
            }

            samples[index].VehicleCurvatureDerivative = derivative;
        }
    }

    private static bool HasMatchingStations(
        LateralPlanningInput input,
        LateralCandidate candidate,
        out string failureReason)
    {
        failureReason = string.Empty;

        if (input == null || candidate == null)
        {
            failureReason = "Lateral input and candidate are required.";
            return false;
        }

        if (candidate.ReferenceStations.Count !=
            input.ReferenceStations.Count)
        {
            failureReason =
                "Candidate station count does not match the lateral input.";
            return false;
        }

        for (int index = 0; index < input.ReferenceStations.Count; index++)
        {
            // Stations are compared element-wise within an absolute 1e-12.
            if (Math.Abs(candidate.ReferenceStations[index] -
                    input.ReferenceStations[index]) > 1e-12)
            {
                failureReason =
                    "Candidate stations do not match the lateral input.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Frenet curvature of the offset curve: (D²·k + D·ddl + k'·l·dl + 2·k·dl²) / (D² + dl²)^1.5,
    /// with D = 1 - k·l. On a straight reference this reduces to ddl / (1 + dl²)^1.5. Reconstruct's
    /// denominator check keeps the norm positive there, and the caller checks the result for
    /// finiteness.
    /// </summary>
    internal static double CalculateGeometricCurvature(
        FrenetReferencePoint reference,
        double l,
        double dl,
        double ddl,
        double referenceCurvatureDerivative)
    {
        double denominator =
            1.0 - reference.GeometricCurvature * l;
        double norm = denominator * denominator + dl * dl;
        return (
                denominator * denominator * reference.GeometricCurvature +
                denominator * ddl +
                referenceCurvatureDerivative * l * dl +
                2.0 * reference.GeometricCurvature * dl * dl
            ) / (norm * Math.Sqrt(norm));
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// The first eight values are set by Reconstruct; PathS and VehicleCurvatureDerivative stay
    /// zero until the second pass fills them.
    /// </summary>
    private sealed class GeometrySample
    {
        public GeometrySample(
            double referenceS,
            double l,
            double dl,
            double ddl,
            double x,
            double y,
            double travelYaw,
            double vehicleYaw,
            double geometricCurvature,
            double vehicleCurvature)
        {
            ReferenceS = referenceS;
            L = l;
            DL = dl;
            DDL = ddl;
            X = x;
            Y = y;
            TravelYaw = travelYaw;
            VehicleYaw = vehicleYaw;
            GeometricCurvature = geometricCurvature;
            VehicleCurvature = vehicleCurvature;
        }

        public double ReferenceS { get; }

        public double L { get; }

        public double DL { get; }

        public double DDL { get; }

        public double X { get; }

        public double Y { get; }

        public double TravelYaw { get; }

        public double VehicleYaw { get; }

        public double GeometricCurvature { get; }

        public double VehicleCurvature { get; }

        public double PathS { get; set; }

        public double VehicleCurvatureDerivative { get; set; }
    }
}
