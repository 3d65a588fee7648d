/*
 * Checks that the speeds a longitudinal candidate would publish stay within the task road limits
 * and any additional path limits. TryValidatePublication first rejects candidates that need too
 * many samples, then builds a TrajectorySampleSchedule. It maps each sample's path station to a
 * reference station and runs TryCheckAdditional, then TryCheck, stopping at the first failure.
 * Failure reasons are semicolon-separated key=value text with G17 numbers.
 */
using System.Globalization;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner
{
    internal static class TaskRoadSpeedValidation
    {
        internal static bool TryCheck(
            TrustedReferencePath reference,
            double referenceS,
            double pathS,
            double timeSeconds,
            double speed,
            double tolerance,
            out string reason)
        {
            reason = string.Empty;
            if (double.IsNaN(speed) || double.IsInfinity(speed) || speed < 0d ||
                double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0d)
            {
                reason = "has invalid task road speed or tolerance.";
                return false;
            }
            // Only the road limit is used from the reference limits at this station.
            reference.GetLimits(referenceS, out _, out _, out double roadLimit, out _);
            // The tolerance widens the gate: with a 2.0 m/s limit and 0.05 tolerance, 2.04 passes
            // and 2.06 fails.
            if (speed <= roadLimit + tolerance) return true;
            string sections = string.Empty;
            // Lists every section whose range contains referenceS within 1e-9, so a station on a
            // shared boundary lists both neighbouring sections.
            for (int index = 0; index < reference.Sections.Count; index++)
            {
                TrustedRouteSection section = reference.Sections[index];
                if (referenceS < section.StartS - 1e-9 || referenceS > section.EndS + 1e-9) continue;
                sections += (sections.Length == 0 ? string.Empty : "|") + index
                    .ToString(CultureInfo.InvariantCulture) + "[" + Format(section.StartS) + ":" +
                    Format(section.EndS) + ":" + Format(section.SpeedLimit) + "]";
            }
            // excessMps is measured over the raw limit and gateExcessMps over limit plus
            // tolerance; with the numbers above, 2.06 gives 0.06 and 0.01.
            reason = "exceeds the task road speed limit." + ";speedMps=" + Format(speed) +
                ";roadLimitMps=" + Format(roadLimit) + ";toleranceMps=" + Format(tolerance) +
                ";excessMps=" + Format(speed - roadLimit) + ";gateExcessMps=" +
                Format(speed - roadLimit - tolerance) + ";referenceS=" + Format(referenceS) +
                ";pathS=" + Format(pathS) + ";timeS=" + Format(timeSeconds) + ";roadSections=" + sections;
            return false;
        }
        internal static bool TryValidatePublication(
            LongitudinalPlanningInput input,
            PathSpeedLimit speedLimit,
            LongitudinalCandidate candidate,
            out string reason)
        {
            reason = string.Empty;
            // Without a task reference nothing is checked: not the sample count, the additional
            // limits or road speed.
            if (speedLimit.TaskReference == null) return true;
            EmPlannerConfiguration configuration = input.Configuration;
            bool full = input.PlanningScope == EmPlanningScope.FullDirectionSegment;
            // Full-direction-segment scope builds samples with no zero-speed hold; other scopes
            // use the configured hold.
            double hold = full ? 0d : configuration.Longitudinal.ZeroSpeedHoldSeconds;
            // Both tolerances fall back to the general kinematic tolerance when the
            // numerical-tolerance block gives no value.
            double positionTolerance = configuration.NumericalTolerances?
                .AssemblyPathSToleranceMeters ?? configuration.Validation.KinematicTolerance;
            double speedTolerance = configuration.NumericalTolerances?
                .TaskRoadSpeedToleranceMetersPerSecond ?? configuration.Validation.KinematicTolerance;
            // The count is checked before the schedule is built, so an oversized candidate is
            // rejected without generating its samples.
            if (TrajectorySampleSchedule.ExceedsMaximumSampleCount(
                candidate,
                configuration.Scheduling.OutputTimeStepSeconds,
                hold,
                input.Mode,
                full,
                configuration.Scheduling.MaximumPublishedSampleCount,
                out int requiredSamples))
            {
                reason = "ST publication exceeds MaximumPublishedSampleCount;required-at-least=" +
                    requiredSamples.ToString();
                return false;
            }
            TrajectorySampleSchedule schedule = new TrajectorySampleSchedule(
                candidate,
                configuration.Scheduling.OutputTimeStepSeconds,
                hold,
                input.Mode,
                full,
                positionTolerance);
            LateralPathInterpolator interpolator = new LateralPathInterpolator(input.Path);
            foreach (TrajectorySample sample in schedule.Samples)
            {
                double referenceS = interpolator.Interpolate(sample.PathS).ReferenceS;
                // The additional limit is checked first, so its reason is the one reported when
                // both limits are exceeded.
                if (!TryCheckAdditional(speedLimit, sample.PathS, sample.ProgressSpeed, out reason) ||
                    !TryCheck(speedLimit.TaskReference, referenceS, sample.PathS, sample.TimeFromStart,
                    sample.ProgressSpeed, speedTolerance, out reason))
                {
                    reason = "ST publication sample " + reason;
                    return false;
                }
            }
            return true;
        }
        internal static bool TryCheckAdditional(
            PathSpeedLimit limits,
            double pathS,
            double speed,
            out string reason)
        {
            reason = string.Empty;
            if (limits?.AdditionalSpeedLimits == null) return true;
            double limit = limits.AdditionalMaximumSpeedAt(pathS);
            // A fixed 1e-10 slack is used here instead of the configured speed tolerance.
            if (speed <= limit + 1e-10) return true;
            reason = "exceeds additional path speed limit;pathS=" + Format(pathS) +
                ";speedMps=" + Format(speed) + ";limitMps=" + Format(limit);
            return false;
        }
        /// <summary>
        /// G17 with the invariant culture writes doubles that round-trip exactly, whatever the
        /// thread culture.
        /// </summary>
        private static string Format(double value) =>
            value.ToString("G17", CultureInfo.InvariantCulture);
    }
}
