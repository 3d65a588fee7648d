/*
 * Turns chart samples, planner configuration and planning-cycle results into plain text.
 * CreateCurveReport writes five CSV-like sections: LS, ST and speed come from the chart samples,
 * while acceleration and jerk are read directly from the trajectory points. CreateConfiguration
 * prints the EM scheduling, solver, validation and longitudinal limits. It also derives a knot
 * count and a jerk-limited stopping distance horizon. Create summarises the latest cycle. For a
 * published trajectory, it recomputes peak speed, acceleration and jerk by finite differences.
 * Otherwise it lists the expected failure fields that the failure reason lacks. Every number is
 * formatted with the invariant culture, so the text does not change with the machine's locale.
 */
namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;

/// <summary>Immutable text payload containing axis data and diagnostic summaries.</summary>
public sealed class TrajectoryObservationDiagnostic {
    /// <summary>
    /// A null text is stored as an empty string, so Text is never null.
    /// </summary>
    public TrajectoryObservationDiagnostic(string text) { Text = text ?? string.Empty; }
    public string Text { get; }
}

/// <summary>Converts charts and planning state to stable text without chart-library dependencies.</summary>
public static class TrajectoryObservationDiagnostics {
    /// <summary>Serializes raw LS, ST, speed, acceleration, and jerk values.</summary>
    public static TrajectoryObservationDiagnostic CreateCurveReport(TrajectoryObservationCharts charts, EmTrajectory trajectory) {
        // A missing input yields a placeholder report instead of an exception.
        if (charts == null || trajectory == null) {
            return new TrajectoryObservationDiagnostic("curve report unavailable");
        }
        var points = trajectory.Points;
        var report = new StringBuilder();
        report.AppendLine("LS_CURVE");
        report.AppendLine("index,referenceS(m),lateralOffset(m)");
        // The index here is the LS sample position, not the trajectory point index, because Build
        // skips points whose projection failed.
        for (var index = 0; index < charts.LsSamples.Count; index++) {
            var sample = charts.LsSamples[index];
            // The "R" format writes a double so that parsing it back gives the same value.
            report.AppendLine(index.ToString(CultureInfo.InvariantCulture) + "," +
                              sample.PathS.ToString("R", CultureInfo.InvariantCulture) + "," +
                              sample.LateralOffset.ToString("R", CultureInfo.InvariantCulture));
        }
        report.AppendLine("ST_CURVE");
        report.AppendLine("index,time(s),pathS(m)");
        for (var index = 0; index < charts.StSamples.Count; index++) {
            var sample = charts.StSamples[index];
            report.AppendLine(index.ToString(CultureInfo.InvariantCulture) + "," +
                              sample.TimeFromStart.ToString("R", CultureInfo.InvariantCulture) + "," +
                              sample.PathS.ToString("R", CultureInfo.InvariantCulture));
        }
        report.AppendLine("SPEED_CURVE");
        report.AppendLine("index,time(s),signedSpeed(m/s)");
        for (var index = 0; index < charts.SpeedSamples.Count; index++) {
            var sample = charts.SpeedSamples[index];
            report.AppendLine(index.ToString(CultureInfo.InvariantCulture) + "," +
                              sample.TimeFromStart.ToString("R", CultureInfo.InvariantCulture) + "," +
                              sample.SignedLongitudinalVelocity.ToString("R", CultureInfo.InvariantCulture));
        }
        report.AppendLine("ACCELERATION_CURVE");
        report.AppendLine("index,time(s),acceleration(m/s2)");
        // Acceleration is the stored LongitudinalAcceleration of each trajectory point, not a
        // value derived from the speed samples.
        for (var index = 0; index < points.Count; index++) {
            var point = points[index];
            report.AppendLine(index.ToString(CultureInfo.InvariantCulture) + "," +
                              point.TimeFromStart.ToString("R", CultureInfo.InvariantCulture) + "," +
                              point.LongitudinalAcceleration.ToString("R", CultureInfo.InvariantCulture));
        }
        report.AppendLine("JERK_CURVE");
        report.AppendLine("index,time(s),jerk(m/s3)");
        // The bound index + 1 < Count leaves out the final point, so the jerk section has Count -
        // 1 rows and is empty for zero or one point.
        for (var index = 0; index + 1 < points.Count; index++) {
            var point = points[index];
            report.AppendLine(index.ToString(CultureInfo.InvariantCulture) + "," +
                              point.TimeFromStart.ToString("R", CultureInfo.InvariantCulture) + "," +
                              point.LongitudinalJerk.ToString("R", CultureInfo.InvariantCulture));
        }
        return new TrajectoryObservationDiagnostic(report.ToString());
    }

    /// <summary>Formats the EM time/distance window and retained optimization resolution limits.</summary>
    public static TrajectoryObservationDiagnostic CreateConfiguration(EmPlannerConfiguration configuration) {
        // A missing section of any kind is reported as an ArgumentNullException for configuration
        // as a whole.
        if (configuration == null || configuration.Scheduling == null || configuration.Solver == null ||
            configuration.Longitudinal == null || configuration.Validation == null) {
            throw new ArgumentNullException(nameof(configuration));
        }

        var horizon = configuration.Scheduling.TimeHorizonSeconds;
        var step = configuration.Scheduling.OutputTimeStepSeconds;
        // This counts both ends of the horizon; for example, a 2 s horizon with a 0.5 s step gives
        // ceil(4) + 1 = 5 knots. The checked context turns an out-of-range result into an
        // OverflowException.
        var knotCount = checked((int)Math.Ceiling(horizon / step) + 1);
        var longitudinal = configuration.Longitudinal;
        JerkLimitedStoppingProfile forward;
        JerkLimitedStoppingProfile reverse;
        string failure;
        // Forward and reverse stopping use the same acceleration, deceleration and jerk limits and
        // differ only in their top speed. If either calculation fails, the method throws, and the
        // failure text is not used.
        if (!JerkLimitedStoppingMath.TryCalculate(
                longitudinal.MaximumForwardSpeedMetersPerSecond,
                longitudinal.MaximumAccelerationMetersPerSecondSquared,
                longitudinal.MaximumDecelerationMetersPerSecondSquared,
                longitudinal.MaximumJerkMetersPerSecondCubed,
                out forward,
                out failure) ||
            !JerkLimitedStoppingMath.TryCalculate(
                longitudinal.MaximumReverseSpeedMetersPerSecond,
                longitudinal.MaximumAccelerationMetersPerSecondSquared,
                longitudinal.MaximumDecelerationMetersPerSecondSquared,
                longitudinal.MaximumJerkMetersPerSecondCubed,
                out reverse,
                out failure)) {
            throw new ArgumentException("The configuration cannot construct the jerk-limited stopping diagnostic.", nameof(configuration));
        }

        // The longer of the two stopping distances is reported; a tie picks forward.
        var stoppingProfile = forward.DistanceMeters >= reverse.DistanceMeters ? forward : reverse;
        var highSpeed = Math.Max(longitudinal.MaximumForwardSpeedMetersPerSecond, longitudinal.MaximumReverseSpeedMetersPerSecond);
        // Adds the stop distance to the distance covered at top speed during one replan period.
        // For example, a 1.2 m stop at 1.0 m/s with a 0.5 s period gives 1.7 m. The value is only
        // printed, not compared with DistanceHorizonMeters.
        var requiredDistanceHorizon = stoppingProfile.DistanceMeters + highSpeed * configuration.Scheduling.ReplanPeriodSeconds;
        return new TrajectoryObservationDiagnostic(
            "planning configuration:\n" +
            "timeHorizon=" + Format(horizon, "F2") + "s\n" +
            "distanceHorizon=" + Format(configuration.Scheduling.DistanceHorizonMeters, "F2") + "m\n" +
            "outputTimeStep=" + Format(step, "F2") + "s\n" +
            "outputFrequency=" + Format(1d / step, "F2") + "Hz\n" +
            "trajectoryKnots=" + knotCount.ToString(CultureInfo.InvariantCulture) + "\n" +
            "maximumOsqpIterations=" + configuration.Solver.MaximumOsqpIterations.ToString(CultureInfo.InvariantCulture) + "\n" +
            "solverTimeout=" + Format(configuration.Scheduling.SolverTimeoutSeconds, "F2") + "s\n" +
            "replanPeriod=" + Format(configuration.Scheduling.ReplanPeriodSeconds, "F2") + "s\n" +
            "kinematicTolerance=" + Format(configuration.Validation.KinematicTolerance, "G17") + "\n" +
            "stopSpeedToleranceMetersPerSecond=" + Format(longitudinal.StopSpeedToleranceMetersPerSecond, "G17") + "\n" +
            "terminalPositionToleranceMeters=" + Format(configuration.Validation.TerminalPositionToleranceMeters, "G17") + "\n" +
            "terminalYawToleranceRadians=" + Format(configuration.Validation.TerminalYawToleranceRadians, "G17") + "\n" +
            "maximumOptimizationTimeStepSeconds=" + Format(configuration.Scheduling.MaximumOptimizationTimeStepSeconds, "F3") + "\n" +
            "maximumOptimizationSpatialStepMeters=" + Format(configuration.Scheduling.MaximumOptimizationSpatialStepMeters, "F3") + "\n" +
            "maximumOptimizationKnotCount=" + configuration.Scheduling.MaximumOptimizationKnotCount.ToString(CultureInfo.InvariantCulture) + "\n" +
            "maximumPublishedSampleCount=" + configuration.Scheduling.MaximumPublishedSampleCount.ToString(CultureInfo.InvariantCulture) + "\n" +
            "maximumForwardSpeedMetersPerSecond=" + Format(longitudinal.MaximumForwardSpeedMetersPerSecond, "F3") + "\n" +
            "maximumReverseSpeedMetersPerSecond=" + Format(longitudinal.MaximumReverseSpeedMetersPerSecond, "F3") + "\n" +
            "maximumAccelerationMetersPerSecondSquared=" + Format(longitudinal.MaximumAccelerationMetersPerSecondSquared, "F3") + "\n" +
            "maximumDecelerationMetersPerSecondSquared=" + Format(longitudinal.MaximumDecelerationMetersPerSecondSquared, "F3") + "\n" +
            "maximumJerkMetersPerSecondCubed=" + Format(longitudinal.MaximumJerkMetersPerSecondCubed, "F3") + "\n" +
            "maximumJerkLimitedStopDistance=" + Format(stoppingProfile.DistanceMeters, "F3") + "m\n" +
            "maximumJerkLimitedStopDuration=" + Format(stoppingProfile.DurationSeconds, "F3") + "s\n" +
            "requiredDistanceHorizon=" + Format(requiredDistanceHorizon, "F3") + "m");
    }

    /// <summary>Formats concise planning status, latest summary, and available failed-cycle information.</summary>
    public static TrajectoryObservationDiagnostic Create(
        PlanningCycleResult latestCycle,
        TimeSpan elapsed,
        bool planningInFlight,
        EmTrajectory publishedTrajectory) {
        // Without a cycle, the only status is pending when a plan is in flight, or not-started
        // otherwise.
        if (latestCycle == null) {
            return new TrajectoryObservationDiagnostic(planningInFlight ? "planning status=pending" : "planning status=not-started");
        }
        var text = "planning cycle=" + latestCycle.Version.ToString(CultureInfo.InvariantCulture) +
                   " status=" + latestCycle.Result.Status +
                   " published=" + latestCycle.Published +
                   " elapsed=" + Math.Max(0d, elapsed.TotalMilliseconds).ToString("F0", CultureInfo.InvariantCulture) + "ms";
        if (planningInFlight) text += "\nreplan=pending";
        // The numeric summary appears only when the cycle was published and carries a trajectory.
        if (latestCycle.Published && latestCycle.Result.Trajectory != null) {
            text += "\n" + CreateTrajectorySummary(latestCycle.Result.Trajectory);
        }
        if (!string.IsNullOrWhiteSpace(latestCycle.Result.FailureReason)) text += "\nreason=" + latestCycle.Result.FailureReason;
        // The list of missing fields appears only on the opposite branch, so a given report shows
        // either the trajectory summary or the missing-field lines, never both.
        if (!latestCycle.Published || latestCycle.Result.Trajectory == null) {
            var failureSummary = CreateMissingFailureSummary(latestCycle.Result.FailureReason);
            if (!string.IsNullOrEmpty(failureSummary)) text += "\n" + failureSummary;
        }
        return new TrajectoryObservationDiagnostic(text);
    }

    private static string Format(double value, string format) {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Recomputes the peaks from the velocities instead of reading the stored acceleration and
    /// jerk. For example, speeds 0, 0.5 and 0.75 m/s at 0.5 s spacing give accelerations 1.0 and
    /// 0.5 m/s², and a jerk of |0.5 - 1.0| / 0.5 = 1.0 m/s³. It reads points[0], so the trajectory
    /// must have at least one point.
    /// </summary>
    private static string CreateTrajectorySummary(EmTrajectory trajectory) {
        var points = trajectory.Points;
        var maximumSpeed = 0d;
        var maximumAcceleration = 0d;
        var maximumJerk = 0d;
        var previousAcceleration = 0d;
        var hasAcceleration = false;
        var directionSign = trajectory.Metadata.Direction == TravelDirection.Forward ? 1d : -1d;
        for (var index = 0; index < points.Count; index++) {
            var point = points[index];
            maximumSpeed = Math.Max(maximumSpeed, Math.Abs(point.SignedLongitudinalVelocity));
            if (index == 0) continue;
            var previous = points[index - 1];
            var deltaTime = point.TimeFromStart - previous.TimeFromStart;
            // Steps with a zero, negative or non-finite time gap are skipped. The previous
            // acceleration is kept, so the next valid step compares against it.
            if (!IsPositiveFinite(deltaTime)) continue;
            var signedAcceleration = (directionSign * point.SignedLongitudinalVelocity - directionSign * previous.SignedLongitudinalVelocity) / deltaTime;
            maximumAcceleration = Math.Max(maximumAcceleration, Math.Abs(signedAcceleration));
            // Jerk needs two accelerations, so the first valid step only stores its acceleration.
            // Each later jerk divides by the current step's time gap.
            if (hasAcceleration) maximumJerk = Math.Max(maximumJerk, Math.Abs((signedAcceleration - previousAcceleration) / deltaTime));
            previousAcceleration = signedAcceleration;
            hasAcceleration = true;
        }
        var first = points[0];
        var last = points[points.Count - 1];
        return "trajectory summary:\n" +
               "trajectoryId=" + trajectory.Metadata.TrajectoryId +
               ", points=" + points.Count.ToString(CultureInfo.InvariantCulture) +
               ", duration=" + Format(last.TimeFromStart, "F3") + "s" +
               ", pathLength=" + Format(last.PathS - first.PathS, "F3") + "m\n" +
               "maxSpeed=" + Format(maximumSpeed, "F3") + "m/s" +
               ", maxAcceleration=" + Format(maximumAcceleration, "F3") + "m/s2" +
               ", maxJerk=" + Format(maximumJerk, "F3") + "m/s3\n" +
               "longitudinalMode=" + trajectory.Metadata.LongitudinalMode + "\n" +
               "terminalSpeed=" + Format(last.SignedLongitudinalVelocity, "F3") + "m/s\n" +
               "terminalAcceleration=" + Format(last.LongitudinalAcceleration, "F3") + "m/s2";
    }

    /// <summary>
    /// Returns one "&lt;field&gt;unavailable" line for each of the five field names that does not
    /// occur in the reason. It returns an empty string when all five occur, and all five lines when
    /// the reason is null or empty.
    /// </summary>
    private static string CreateMissingFailureSummary(string failureReason) {
        var reason = failureReason ?? string.Empty;
        var missing = new List<string>();
        AddMissingFailureField(missing, reason, "longitudinalMode=");
        AddMissingFailureField(missing, reason, "remainingToBoundary=");
        AddMissingFailureField(missing, reason, "minimumStoppingDistance=");
        AddMissingFailureField(missing, reason, "minimumStoppingDuration=");
        AddMissingFailureField(missing, reason, "maximumStoppedReachableDistance=");
        return string.Join("\n", missing);
    }

    private static void AddMissingFailureField(ICollection<string> missing, string failureReason, string field) {
        // The match is an ordinal, case-sensitive substring search, so the field counts as present
        // anywhere in the text.
        if (failureReason.IndexOf(field, StringComparison.Ordinal) < 0) missing.Add(field + "unavailable");
    }

    private static bool IsPositiveFinite(double value) {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;
    }
}
