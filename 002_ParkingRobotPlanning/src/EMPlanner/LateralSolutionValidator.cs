/*
 * Rechecks a lateral candidate and its sampled geometry against the planning input before the path
 * is marked as validated. Both public TryValidate overloads run the same core checks: station
 * alignment and finiteness, discrete dynamics, corridor and derivative limits, start offset,
 * terminal pins, per-point finiteness, PathS order and curvature, and finally the trusted path's
 * own check. The overload that takes a geometry evaluation also builds a curvature-rate
 * observation from the longitudinal speed limits for the travel direction. On any failure the out
 * path stays null and failureReason names the first rule that was broken.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Checks a lateral candidate and its reconstructed geometry independently of the QP that produced
/// it: exact discrete dynamics, corridor and derivative bounds, the start state, terminal pins,
/// vehicle curvature and, for a trusted path, its sections and fixed stations. A candidate that
/// passes is returned as an independently validated path.
/// </summary>
internal sealed class LateralSolutionValidator
{
    public bool TryValidate(
        LateralPlanningInput input,
        LateralCandidate candidate,
        LateralPath geometry,
        out LateralPath validated,
        out string failureReason)
    {
        // validated is nulled first so every early return leaves it null.
        validated = null;
        if (!TryValidateCore(input, candidate, geometry, out failureReason))
        {
            return false;
        }

        // The validated path reuses the geometry's points and spline, differing only in its second
        // argument being true.
        validated = new LateralPath(geometry.Points, true, geometry.SplineGeometry);
        return true;
    }

    public bool TryValidate(
        LateralPlanningInput input,
        LateralCandidate candidate,
        LateralGeometryEvaluation geometry,
        out LateralPath validated,
        out LateralGeometryValidationObservation observation,
        out string failureReason)
    {
        validated = null;
        observation = null;
        // Checked here because geometry.Path is read before the core's own null check can run.
        if (geometry is null)
        {
            failureReason = "Lateral geometry is required.";
            return false;
        }

        if (!TryValidateCore(input, candidate, geometry.Path, out failureReason))
        {
            return false;
        }

        LongitudinalConfiguration longitudinal = input.Configuration.Longitudinal;
        // Forward travel takes the forward speed maximum; any other direction takes the reverse
        // maximum.
        double directionMaximum = input.ReferenceSegment.Direction == TravelDirection.Forward
            ? longitudinal.MaximumForwardSpeedMetersPerSecond
            : longitudinal.MaximumReverseSpeedMetersPerSecond;
        try
        {
            observation = LateralGeometryValidationObservation.Create(
                geometry.CurvatureGradientProfile,
                longitudinal.MaximumCurvatureRatePerMeterPerSecond,
                longitudinal.MinimumExecutableSpeedMetersPerSecond,
                directionMaximum);
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException from building the observation becomes a validation failure
            // instead of escaping; observation stays null.
            failureReason = "Lateral geometry observation failed: " + exception.Message;
            return false;
        }

        validated = new LateralPath(geometry.Path.Points, true, geometry.Path.SplineGeometry);
        return true;
    }

    private static bool TryValidateCore(
        LateralPlanningInput input,
        LateralCandidate candidate,
        LateralPath geometry,
        out string failureReason)
    {
        failureReason = string.Empty;
        // Null inputs and geometry with fewer than two points fail here instead of throwing
        // further down.
        if (input is null || candidate is null || geometry is null || geometry.Points.Count < 2)
        {
            failureReason = "Lateral input, candidate and geometry are required.";
            return false;
        }

        EmPlannerConfiguration configuration = input.Configuration;
        double spatial = configuration.Validation.SpatialToleranceMeters;
        double kinematic = configuration.Validation.KinematicTolerance;
        int count = input.ReferenceStations.Count;
        if (candidate.ReferenceStations.Count != count)
        {
            failureReason = "Lateral candidate stations do not match the input.";
            return false;
        }

        for (int index = 0; index < count; index++)
        {
            // Stations must match the input's within an absolute 1e-12, far tighter than the
            // spatial tolerance; one failure text covers both a station mismatch and non-finite L,
            // DL or DDL.
            if (Math.Abs(candidate.ReferenceStations[index] - input.ReferenceStations[index]) > 1e-12 ||
                !double.IsFinite(candidate.L[index]) || !double.IsFinite(candidate.DL[index]) ||
                !double.IsFinite(candidate.DDL[index]))
            {
                failureReason = "Lateral candidate values must be finite on the input stations.";
                return false;
            }
        }

        if (!candidate.SatisfiesExactDiscreteDynamics(spatial))
        {
            failureReason = "Lateral candidate violates its exact discrete dynamics.";
            return false;
        }

        double maximumOffset = configuration.Corridor.MaximumLateralOffsetMeters;
        double slope = configuration.Lateral.MaximumLateralSlope;
        double second = configuration.Lateral.MaximumLateralSecondDerivativePerMeter;
        double third = configuration.Lateral.MaximumLateralThirdDerivativePerSquareMeter;
        for (int index = 0; index < count; index++)
        {
            LateralInterval interval = input.Corridor.Stations[index];
            double l = candidate.L[index];
            // The allowed band is the corridor interval clipped to ±MaximumLateralOffsetMeters and
            // widened by the spatial tolerance. Example: interval [-1.5, 0.8], offset limit 1.0
            // and tolerance 0.01 accept l in [-1.01, 0.81].
            if (l < Math.Max(interval.MinimumL, -maximumOffset) - spatial ||
                l > Math.Min(interval.MaximumL, maximumOffset) + spatial)
            {
                failureReason = "Lateral offset leaves the static corridor at station " + index + ".";
                return false;
            }

            // DDDL has one value per interval, so it is read only for the first count-1 stations;
            // each limit gets the kinematic tolerance added to it.
            if (Math.Abs(candidate.DL[index]) > slope + kinematic ||
                Math.Abs(candidate.DDL[index]) > second + kinematic ||
                (index < count - 1 && Math.Abs(candidate.DDDL[index]) > third + kinematic))
            {
                failureReason = "Lateral derivative limit exceeded at station " + index + ".";
                return false;
            }
        }

        if (Math.Abs(candidate.L[0] - input.StartProjection.LateralOffset) > spatial)
        {
            failureReason = "Lateral candidate does not start at the projected vehicle offset.";
            return false;
        }

        // Inputs from the LateralPlanningInput constructor are never Free, so this pin always
        // applies to them: the last offset must lie within the spatial tolerance of zero and the
        // last slope within the kinematic tolerance of zero.
        if (input.TerminalType != LateralTerminalType.Free &&
            (Math.Abs(candidate.L[count - 1]) > spatial || Math.Abs(candidate.DL[count - 1]) > kinematic))
        {
            failureReason = "Lateral candidate does not end on the reference.";
            return false;
        }

        double maximumCurvature = LateralCurvatureLinearization.GetMaximumVehicleCurvature(input.Vehicle);
        // Starting at negative infinity lets the first point pass the order check with any PathS
        // above it, while the negated comparison still rejects NaN.
        double previousPathS = double.NegativeInfinity;
        IReadOnlyList<LateralPathPoint> points = geometry.Points;
        for (int index = 0; index < points.Count; index++)
        {
            LateralPathPoint point = points[index];
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.VehicleYaw) ||
                !double.IsFinite(point.VehicleCurvature) || !(point.PathS > previousPathS))
            {
                failureReason = "Lateral geometry must be finite with strictly increasing PathS.";
                return false;
            }

            // The kinematic tolerance is applied both relatively and absolutely: a limit of 0.2
            // per metre with tolerance 0.01 allows |curvature| up to 0.2·1.01 + 0.01 = 0.212.
            if (Math.Abs(point.VehicleCurvature) > maximumCurvature * (1.0 + kinematic) + kinematic)
            {
                failureReason = "Lateral geometry exceeds the vehicle curvature limit at point " + index + ".";
                return false;
            }

            previousPathS = point.PathS;
        }

        // The trusted path check runs last and, when it fails, supplies its own failureReason.
        if (input.TrustedPath is not null && !input.TrustedPath.ValidateCandidate(candidate, spatial, out failureReason))
        {
            return false;
        }

        return true;
    }
}
