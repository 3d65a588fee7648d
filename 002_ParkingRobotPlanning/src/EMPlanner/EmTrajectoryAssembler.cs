/*
 * Turns a longitudinal candidate and a lateral path into a timed trajectory. It samples the
 * candidate's piecewise constant-jerk motion at fixed time steps and places each progress value on
 * the path through LateralPathInterpolator. Progress speed and acceleration are made signed by the
 * travel direction. The sample count is capped by the configured publishing limit. Exceptions from
 * interpolation or point construction become a ValidationFailed status, not a thrown error.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Samples the validated longitudinal candidate at the output time step and places each sample on
/// the validated lateral path. Within a knot interval the motion is the exact constant-jerk
/// polynomial; pose, yaw and curvature come from the path at the sampled PathS. A stopping
/// trajectory ends on an anchor at rest on the boundary.
/// </summary>
internal sealed class EmTrajectoryAssembler
{
    private readonly EmPlannerConfiguration configuration;

    public EmTrajectoryAssembler(EmPlannerConfiguration configuration)
    {
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public EmPlanningStatus TryAssemble(
        LateralPath path,
        LongitudinalPlanningResult longitudinal,
        EmTrajectoryMetadata metadata,
        out EmTrajectory trajectory,
        out string failureReason)
    {
        trajectory = null;
        failureReason = string.Empty;
        LongitudinalCandidate candidate = longitudinal?.Candidate;
        if (path is null || path.Points.Count < 2 || candidate is null || metadata is null)
        {
            failureReason = "Assembly needs a lateral path, a longitudinal candidate and metadata.";
            return EmPlanningStatus.InvalidInput;
        }

        double step = configuration.Scheduling.OutputTimeStepSeconds;
        IReadOnlyList<double> times = candidate.KnotTimes;
        double duration = times[times.Count - 1];
        // The small epsilon stops rounding error from adding a sample when the duration is a whole
        // number of steps. Example: duration 2.0 s and step 0.1 s give 21 samples. Duration 2.05 s
        // gives ceil(20.5)+1 = 22 samples, and the last is moved to 2.05 s.
        int sampleCount = (int)Math.Ceiling(duration / step - 1e-9) + 1;
        if (sampleCount > configuration.Scheduling.MaximumPublishedSampleCount)
        {
            failureReason = "The trajectory needs more samples than may be published.";
            return EmPlanningStatus.FullSegmentResourceLimitExceeded;
        }

        bool stops = metadata.LongitudinalMode == EmLongitudinalMode.ExactStopAtBoundary;
        double pathEnd = path.Points[path.Points.Count - 1].PathS;
        double sign = metadata.Direction == TravelDirection.Forward ? 1.0 : -1.0;
        // Only the final sample of a stopping trajectory is marked with this boundary. Every other
        // point gets EmBoundaryType.None.
        EmBoundaryType terminalBoundary = metadata.TerminalType switch
        {
            EmTerminalType.Goal => EmBoundaryType.Goal,
            EmTerminalType.GearSwitch => EmBoundaryType.GearSwitchApproach,
            _ => EmBoundaryType.RollingSafetyStop
        };
        var interpolator = new LateralPathInterpolator(path);
        var points = new List<EmTrajectoryPoint>(sampleCount);
        // previousS and interval carry over between samples. Because t only grows, the interval
        // index only moves forward.
        double previousS = 0.0;
        int interval = 0;
        try
        {
            for (int sample = 0; sample < sampleCount; sample++)
            {
                bool isLast = sample == sampleCount - 1;
                // The last sample is pinned to the exact duration, not to a multiple of the step.
                double t = isLast ? duration : sample * step;
                while (interval < candidate.J.Count - 1 && t > times[interval + 1])
                {
                    interval++;
                }

                double tau = t - times[interval];
                double jerk = candidate.J[interval];
                double s = candidate.S[interval] + candidate.U[interval] * tau +
                           0.5 * candidate.A[interval] * tau * tau + jerk * tau * tau * tau / 6.0;
                double u = candidate.U[interval] + candidate.A[interval] * tau + 0.5 * jerk * tau * tau;
                double a = candidate.A[interval] + jerk * tau;
                // Progress is clamped to never fall below the previous sample and to stay within
                // [0, pathEnd]. Progress speed is kept non-negative, so sampling overshoot cannot
                // move the vehicle backward along the path.
                s = Math.Clamp(Math.Max(s, previousS), 0.0, pathEnd);
                u = Math.Max(0.0, u);
                // A stop ends exactly on the path end with zero speed, acceleration and jerk. The
                // validator expects these values for the terminal anchor.
                if (isLast && stops)
                {
                    s = pathEnd;
                    u = 0.0;
                    a = 0.0;
                    jerk = 0.0;
                }

                InterpolatedLateralPathPoint pose = interpolator.Interpolate(s);
                points.Add(new EmTrajectoryPoint(
                    pose.X,
                    pose.Y,
                    pose.Yaw,
                    sign * u,
                    t,
                    pose.VehicleCurvature,
                    metadata.SegmentIndex,
                    Math.Max(0.0, pose.ReferenceS),
                    s,
                    metadata.Direction,
                    isLast && stops ? terminalBoundary : EmBoundaryType.None,
                    sign * a,
                    sign * jerk));
                previousS = s;
            }

            trajectory = new EmTrajectory(metadata, points, path);
            return EmPlanningStatus.Success;
        }
        catch (ArgumentException exception)
        {
            // On an ArgumentException no trajectory is returned, and the message is passed on as
            // the failure reason.
            failureReason = "Trajectory assembly failed: " + exception.Message;
            return EmPlanningStatus.ValidationFailed;
        }
    }
}
