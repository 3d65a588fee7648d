/*
 * Builds a Ackermann control trajectory from an EM trajectory: it validates the time profile,
 * merges profile knots with execution-geometry vertices, and walks them in PathS order to produce
 * Trajectory2D points whose arc length is the running straight-line distance between knots. A
 * parallel mapping array keeps each emitted knot's control arc length, PathS and ReferenceS, so
 * that sampling by control arc length and converting PathS both interpolate within one bracket of
 * that table. Handoff tokens and session state are checked against a trajectory before a
 * VehicleMotionState is produced. The options class only validates and stores tuning values.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Utils;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;
using Pose2D = VehicleMotionControl.Primitives.Pose2D;

namespace MultiWheelC.TaskExecution
{
    /// <summary>
    /// Preserves actual EM geometry while exposing a strictly increasing Ackermann control arc length.
    /// Source geometry knots are never removed.
    /// </summary>
    public sealed class AckermannControlTrajectory
    {
        /// <summary>
        /// Used both as a distance tolerance and, in the body-direction check, as a tolerance in
        /// radians.
        /// </summary>
        private const double CoordinateRoundoffMeters = 1e-6;
        private const double MinimumControlSegmentMeters = 1e-6;
        private const double HandoffPositionAgreementMeters = 1e-6;
        /// <summary>
        /// Tolerance shared by the yaw, signed-speed, reference-speed and curvature comparisons in
        /// CreateHandoffState.
        /// </summary>
        private const double HandoffScalarAgreement = 1e-9;

        /// <summary>
        /// One entry per emitted control knot, with ControlS and PathS both strictly increasing, so
        /// every adjacent pair gives a nonzero interpolation span.
        /// </summary>
        private readonly MappingPoint[] mapping;
        /// <summary>
        /// Collapsed profile from ValidateAndCollapseProfile, searched by PathS to recover time,
        /// speed and acceleration.
        /// </summary>
        private readonly EmTrajectoryPoint[] profile;

        private AckermannControlTrajectory(
            EmTrajectory source,
            Trajectory2D control,
            MappingPoint[] mapping,
            EmTrajectoryPoint[] profile,
            AckermannHeadingPolicy headingPolicy,
            double? motionDirection)
        {
            SourceTrajectory = source;
            HeadingPolicy = headingPolicy;
            MotionDirectionInBodyRadians = motionDirection;
            ControlTrajectory = control;
            this.mapping = mapping;
            this.profile = profile;
        }

        public EmTrajectory SourceTrajectory { get; }
        public Trajectory2D ControlTrajectory { get; }
        public Trajectory2D ToVehicleTrajectory() => ControlTrajectory;
        public AckermannHeadingPolicy HeadingPolicy { get; }

        /// <summary>
        /// Non-null only when this immutable trajectory has one common body-frame chassis direction.
        /// </summary>
        public double? MotionDirectionInBodyRadians { get; }

        /// <summary>
        /// Walks the union of profile knots and execution-path vertices in ascending PathS.
        /// Vertices are kept or the call throws; profile-only samples may be dropped when they
        /// coincide with a neighbour. Control arc length accumulates chord length, so geometry at
        /// (0,0) then (3,4) gives controlS 0 and then 5. Because the first and last knots are owned
        /// and never dropped, the result holds at least two mapping points.
        /// </summary>
        public static AckermannControlTrajectory Create(
            EmTrajectory trajectory,
            AckermannHeadingPolicy? headingPolicy = null)
        {
            if (trajectory == null) throw new ArgumentNullException(nameof(trajectory));
            headingPolicy ??= AckermannHeadingPolicy.Default;

            var profilePoints = ValidateAndCollapseProfile(trajectory);
            double firstPathS = profilePoints[0].PathS;
            double lastPathS = profilePoints[^1].PathS;

            // Owned knots are the profile's end PathS values plus every execution-path vertex
            // strictly inside that range; vertices outside the profile range are left out.
            var ownedKnots = new SortedSet<double> { firstPathS, lastPathS };
            foreach (var source in trajectory.ExecutionPath.Points)
                if (source.PathS > firstPathS && source.PathS < lastPathS)
                    ownedKnots.Add(source.PathS);

            var pathSKnots = new List<double>(ownedKnots);
            // SortedSet removes duplicates, so a profile knot that equals a vertex PathS is
            // visited once, as an owned knot.
            var allKnots = new SortedSet<double>(ownedKnots);
            foreach (var point in profilePoints)
                allKnots.Add(point.PathS);

            var controlPoints = new List<TrajectoryPoint>(allKnots.Count);
            var mappings = new List<MappingPoint>(allKnots.Count);

            // Reverse travel flips the curvature sign written to the control points; the speed
            // stored there is a magnitude.
            double backwardSign = trajectory.Metadata.Direction == TravelDirection.Reverse ? -1.0 : 1.0;
            double controlS = 0.0;
            // body stays the common body-frame offset between geometry yaw and chassis yaw until
            // any knot differs from it by more than the tolerance; then the property is reported
            // as null.
            double? body = null;
            bool mixedBody = false;
            int source_i = 0;

            foreach (double pathS in allKnots)
            {
                // Advances to the first owned knot at or after pathS, stopping at the last one, so
                // for a profile-only knot source_i points to the next owned vertex.
                while (source_i < pathSKnots.Count - 1 && pathSKnots[source_i] < pathS)
                    ++source_i;
                bool isOwnedGeometryKnot = pathSKnots[source_i] == pathS;

                if (!trajectory.TrySampleExecutionGeometry(pathS, out ExecutionGeometrySample geometry))
                    throw new ArgumentException("Control knot is outside the actual execution geometry.", nameof(trajectory));

                var profileState = SampleProfile(profilePoints, pathS);
                double chassisYaw = headingPolicy.Apply(geometry.Yaw);
                // Offset between path yaw and the chassis yaw chosen by the heading policy;
                // skipped samples below still take part in this check.
                double boundaryBody = AngleMath.NormalizeRadians(geometry.Yaw - chassisYaw);
                if (!body.HasValue)
                    body = boundaryBody;
                else if (Math.Abs(AngleMath.NormalizeRadians(boundaryBody - body.Value)) > CoordinateRoundoffMeters)
                    mixedBody = true;

                var pose = new Pose2D(geometry.X, geometry.Y, chassisYaw);
                // The first knot starts the control arc at zero without a gap test.
                if (controlPoints.Count > 0)
                {
                    double gap = Distance(controlPoints[^1].PoseInWorld, pose);
                    if (!isOwnedGeometryKnot)
                    {
                        if (!trajectory.TrySampleExecutionGeometry(pathSKnots[source_i], out ExecutionGeometrySample next))
                            throw new ArgumentException("Next control knot is outside the actual execution geometry.", nameof(trajectory));
                        // The sample lies on the actual segment. If it coincides with the
                        // previous control point or the next actual vertex, omit only this
                        // computed sample. Never remove an owned execution-geometry vertex.
                        var nextPose = new Pose2D(next.X, next.Y, next.Yaw);
                        // Only computed profile samples are dropped here, with no mapping entry,
                        // so mapping stays strictly increasing in ControlS.
                        if (gap < CoordinateRoundoffMeters || Distance(pose, nextPose) < CoordinateRoundoffMeters) continue;
                    }

                    // Owned geometry must not be removed merely because it is close to
                    // its neighbor. A zero-length control segment is not a valid
                    // representation.
                    if (gap < CoordinateRoundoffMeters)
                        throw new ArgumentException("Actual geometry knots are too close for a control segment; refusing to remove or move a geometry vertex.", nameof(trajectory));

                    // Each accepted gap is at least CoordinateRoundoffMeters, which keeps ControlS
                    // strictly increasing for Trajectory2D and for the ratio divisions in
                    // sampling.
                    controlS += gap;
                }

                var v = geometry.VehicleCurvature;
                var point = new TrajectoryPoint(
                    controlS,
                    pose,
                    backwardSign * v,
                    Math.Abs(profileState.Speed));
                controlPoints.Add(point);
                // ReferenceS is recorded per knot so it can be linearly interpolated later by
                // control arc length.
                mappings.Add(new MappingPoint(controlS, pathS, geometry.ReferenceS));
            }

            var controlTrajectory = new Trajectory2D(controlPoints);
            return new AckermannControlTrajectory(
                trajectory,
                controlTrajectory,
                mappings.ToArray(),
                profilePoints.ToArray(),
                headingPolicy,
                mixedBody ? null : body);
        }

        /// <summary>
        /// Finds the mapping bracket around the control arc length, takes the pose and speed from
        /// the control trajectory, interpolates PathS and ReferenceS with the same ratio, and reads
        /// time and acceleration from the profile at that PathS. For example, brackets at ControlS
        /// 2.0 and 4.0 with PathS 1.0 and 3.0 map localControlS 3.0 to PathS 2.0.
        /// </summary>
        public AckermannTrajectorySample SampleAtControlArcLength(double localControlS)
        {
            // Values up to 1e-6 outside [0, total length] are clamped; farther values throw.
            localControlS = InDomain(localControlS, 0.0, ControlTrajectory.TotalLengthMeters, nameof(localControlS));
            // Returns the lower index of the bracket; the next index always exists because mapping
            // has at least two entries.
            int index = FindBracket(localControlS, usePathS: false);
            var lower = mapping[index];
            var upper = mapping[index + 1];
            double ratio = (localControlS - lower.ControlS) / (upper.ControlS - lower.ControlS);
            var controlPoint = ControlTrajectory.SampleAtArcLength(localControlS);
            double pathS = Lerp(lower.PathS, upper.PathS, ratio);
            var state = SampleProfile(profile, pathS);
            return new AckermannTrajectorySample(
                controlPoint,
                pathS,
                Lerp(lower.ReferenceS, upper.ReferenceS, ratio),
                state.Time,
                state.Acceleration,
                SourceTrajectory.Metadata.Direction == TravelDirection.Reverse ? -1.0 : 1.0);
        }

        public AckermannVehicleTrajectorySample SampleVehicleAtControlArcLength(double localControlS)
            => SampleVehicleAtControlArcLength(localControlS, 0.0);

        /// <summary>
        /// Same sample with its time shifted by timeOriginSeconds, so a caller can place this
        /// trajectory's start on its own time line.
        /// </summary>
        internal AckermannVehicleTrajectorySample SampleVehicleAtControlArcLength(
            double localControlS,
            double timeOriginSeconds)
        {
            var sample = SampleAtControlArcLength(localControlS);
            var point = sample.ControlPoint;
            return new AckermannVehicleTrajectorySample(
                point,
                sample.PathS,
                sample.SegmentLocalS,
                timeOriginSeconds + sample.TimeFromStartSeconds,
                sample.AccelerationMetersPerSecondSquared,
                sample.SignedSpeedMetersPerSecond);
        }

        /// <summary>
        /// Checks that the token's reference point matches this trajectory at the token arc length
        /// minus controlArcOffset, then builds the state from the token's pose, speed and curvature
        /// with the trajectory's acceleration. With token arc length 12.3 and offset 10.0 the check
        /// samples local control arc length 2.3.
        /// </summary>
        public VehicleMotionState CreateHandoffState(
            AckermannHandoffToken token,
            double controlArcOffset,
            DateTimeOffset capturedAtUtc,
            long sequenceId)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            if (!IsFinite(controlArcOffset) || controlArcOffset < 0.0)
                throw new ArgumentOutOfRangeException(nameof(controlArcOffset));
            if (sequenceId < 0) throw new ArgumentOutOfRangeException(nameof(sequenceId));
            var tokenPoint = token.ReferencePoint;

            // A local arc length outside this trajectory's domain throws
            // ArgumentOutOfRangeException from InDomain before any agreement test.
            var sample = SampleVehicleAtControlArcLength(tokenPoint.ArcLengthMeters - controlArcOffset);
            var samplePoint = sample.ControlPoint;
            double dx = tokenPoint.PoseInWorld.XMeters - samplePoint.PoseInWorld.XMeters;
            double dy = tokenPoint.PoseInWorld.YMeters - samplePoint.PoseInWorld.YMeters;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            // Position uses a metre tolerance; yaw, signed speed, reference speed and curvature
            // each use the scalar tolerance.
            bool ownerMismatch = distance > HandoffPositionAgreementMeters ||
                Math.Abs(AngleMath.NormalizeRadians(tokenPoint.PoseInWorld.YawRadians - samplePoint.PoseInWorld.YawRadians)) > HandoffScalarAgreement ||
                Math.Abs(token.SignedSpeedMetersPerSecond - sample.SignedSpeedMetersPerSecond) > HandoffScalarAgreement ||
                Math.Abs(tokenPoint.ReferenceSpeedMetersPerSecond - samplePoint.ReferenceSpeedMetersPerSecond) > HandoffScalarAgreement ||
                Math.Abs(tokenPoint.CurvaturePerMeter - samplePoint.CurvaturePerMeter) > HandoffScalarAgreement;
            if (ownerMismatch)
                throw new ArgumentException("The H token does not agree with this trajectory at the supplied control arc offset.", nameof(token));

            // Converts to the planning Pose2D type, which is separate from the control Pose2D
            // alias at the top.
            return new VehicleMotionState(
                new ParkingRobot.Planning.CoarsePath.Pose2D(tokenPoint.PoseInWorld.XMeters, tokenPoint.PoseInWorld.YMeters, tokenPoint.PoseInWorld.YawRadians),
                token.SignedSpeedMetersPerSecond,
                sample.AccelerationMetersPerSecondSquared,
                capturedAtUtc,
                sequenceId,
                tokenPoint.CurvaturePerMeter);
        }

        /// <summary>
        /// Inverse of the ControlS-to-PathS mapping; PathS values in mapping are distinct SortedSet
        /// entries, so the divisor is never zero.
        /// </summary>
        public double ToControlArcLength(double pathS)
        {
            pathS = InDomain(pathS, mapping[0].PathS, mapping[^1].PathS, nameof(pathS));
            int index = FindBracket(pathS, usePathS: true);
            var lower = mapping[index];
            var upper = mapping[index + 1];
            return Lerp(lower.ControlS, upper.ControlS, (pathS - lower.PathS) / (upper.PathS - lower.PathS));
        }

        /// <summary>
        /// Requires one direction segment that starts moving, never stops inside, and ends exactly
        /// at rest. Samples within the roundoff of the terminal position collapse into the terminal
        /// point, added once; repeated-PathS stationary samples are dropped. Returns the profile
        /// list used for all later time, speed and acceleration lookups.
        /// </summary>
        private static List<EmTrajectoryPoint> ValidateAndCollapseProfile(EmTrajectory trajectory)
        {
            if (trajectory.ExecutionPath == null)
                throw new ArgumentException("Ackermann task execution requires the actual EM ExecutionPath.", nameof(trajectory));
            if (trajectory.Points.Count < 2)
                throw new ArgumentException("A moving trajectory requires at least two time samples.", nameof(trajectory));
            var first = trajectory.Points[0];
            var terminal = trajectory.Points[^1];
            // Exact zeros are required at the terminal; a small residual speed or acceleration is
            // rejected.
            if (terminal.PathS <= first.PathS ||
                terminal.SignedLongitudinalVelocity != 0.0 || terminal.LongitudinalAcceleration != 0.0)
                throw new ArgumentException("A continuous task trajectory requires positive progress and an exact zero-speed, zero-acceleration terminal.", nameof(trajectory));

            var points = new List<EmTrajectoryPoint>(trajectory.Points.Count);
            EmTrajectoryPoint? previous = null;
            bool moving = false;
            foreach (var point in trajectory.Points)
            {
                // A point within the roundoff of the terminal in both PathS and position counts as
                // part of the final stop.
                bool trailingBoundary = terminal.PathS - point.PathS <= AckermannControlTrajectory.CoordinateRoundoffMeters &&
                    Math.Abs(point.X - terminal.X) <= AckermannControlTrajectory.CoordinateRoundoffMeters &&
                    Math.Abs(point.Y - terminal.Y) <= AckermannControlTrajectory.CoordinateRoundoffMeters;
                bool sameDirectionSegment = point.SegmentIndex == trajectory.Metadata.SegmentIndex &&
                    point.Direction == trajectory.Metadata.Direction;
                // Forward points must have nonnegative speed and reverse points nonpositive speed.
                if (!sameDirectionSegment ||
                    (point.SignedLongitudinalVelocity > 0.0 && point.Direction != TravelDirection.Forward) ||
                    (point.SignedLongitudinalVelocity < 0.0 && point.Direction != TravelDirection.Reverse))
                    throw new ArgumentException("Control conversion requires one direction segment with consistent signed speed.", nameof(trajectory));
                // A non-default boundary type is allowed only at the terminal PathS.
                if (point.PathS < terminal.PathS && point.BoundaryType != EmBoundaryType.None)
                    throw new ArgumentException("A terminal boundary cannot occur inside a continuous control trajectory.", nameof(trajectory));
                // Zero speed is allowed only at the first PathS or at the trailing boundary.
                if (!trailingBoundary && point.PathS > first.PathS && point.SignedLongitudinalVelocity == 0.0)
                    throw new ArgumentException("An internal stop requires a separate execution phase.", nameof(trajectory));
                if (previous != null && (point.TimeFromStart <= previous.TimeFromStart || point.PathS < previous.PathS))
                    throw new ArgumentException("EM time must strictly increase and PathS must not decrease.", nameof(trajectory));

                if (trailingBoundary)
                {
                    // ReferenceEquals keeps the terminal from being appended twice when several
                    // trailing points collapse onto it.
                    if (points.Count == 0 || !ReferenceEquals(points[^1], terminal))
                        points.Add(terminal);
                    previous = point;
                    continue;
                }

                // Given the internal-stop check above, this branch can pass only for repeated
                // stationary samples at the first PathS.
                if (previous != null && point.PathS == previous.PathS)
                {
                    // Equal progress is representable only as a short stationary
                    // interval. It must not look like a reverse spatial step.
                    if (point.SignedLongitudinalVelocity != 0.0 || previous.SignedLongitudinalVelocity != 0.0 ||
                        point.LongitudinalAcceleration != 0.0 || previous.LongitudinalAcceleration != 0.0)
                        throw new ArgumentException("Repeated progress is only representable for stationary samples.", nameof(trajectory));
                }
                else points.Add(point);
                moving |= point.SignedLongitudinalVelocity != 0.0;
                previous = point;
            }

            // Fails when every nontrailing sample is stationary or when collapsing left fewer than
            // two profile points.
            if (!moving || points.Count < 2)
                throw new ArgumentException("The control trajectory must contain a moving reference.", nameof(trajectory));
            return points;
        }

        /// <summary>
        /// Binary search leaves low and high adjacent with points[low].PathS below pathS whenever
        /// pathS exceeds the first PathS, then interpolates speed, acceleration and time linearly.
        /// For PathS 1.0 and 2.0 with speeds 0.4 and 0.6, pathS 1.5 gives 0.5.
        /// </summary>
        private static ProfileState SampleProfile(IReadOnlyList<EmTrajectoryPoint> points, double pathS)
        {
            int low = 0, high = points.Count - 1;
            while (high - low > 1)
            {
                int middle = low + (high - low) / 2;
                if (points[middle].PathS < pathS) low = middle;
                else high = middle;
            }
            var a = points[low];
            var b = points[high];
            double ratio = (pathS - a.PathS) / (b.PathS - a.PathS);
            return new ProfileState(
                Lerp(a.SignedLongitudinalVelocity, b.SignedLongitudinalVelocity, ratio),
                Lerp(a.LongitudinalAcceleration, b.LongitudinalAcceleration, ratio),
                Lerp(a.TimeFromStart, b.TimeFromStart, ratio));
        }

        /// <summary>
        /// Same bisection over mapping by PathS or ControlS; a value equal to the first entry
        /// returns index 0.
        /// </summary>
        private int FindBracket(double value, bool usePathS)
        {
            int low = 0, high = mapping.Length - 1;
            while (high - low > 1)
            {
                int middle = low + (high - low) / 2;
                double candidate = usePathS ? mapping[middle].PathS : mapping[middle].ControlS;
                if (candidate < value) low = middle;
                else high = middle;
            }
            return low;
        }

        /// <summary>
        /// Clamps into [first, last] after allowing the roundoff on either side, so -5e-7 becomes
        /// 0.0 while -2e-6 throws.
        /// </summary>
        private static double InDomain(double value, double first, double last, string name)
        {
            if (!IsFinite(value) || value < first - CoordinateRoundoffMeters || value > last + CoordinateRoundoffMeters)
                throw new ArgumentOutOfRangeException(name, "Progress must remain inside this trajectory's mapping domain.");
            return Math.Max(first, Math.Min(last, value));
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static double Lerp(double first, double last, double ratio) => first + (last - first) * ratio;
        private static double Distance(Pose2D first, Pose2D last)
        {
            double dx = last.XMeters - first.XMeters;
            double dy = last.YMeters - first.YMeters;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Row of the lookup table linking control arc length, EM PathS and ReferenceS.
        /// </summary>
        private readonly record struct MappingPoint(double ControlS, double PathS, double ReferenceS);
        private readonly record struct ProfileState(double Speed, double Acceleration, double Time);
    }

    public sealed class AckermannTrajectorySample
    {
        internal AckermannTrajectorySample(
            TrajectoryPoint controlPoint,
            double pathS,
            double segmentLocalS,
            double timeFromStartSeconds,
            double accelerationMetersPerSecondSquared,
            double directionSign)
        {
            ControlPoint = controlPoint;
            // The control point stores speed magnitude, so the direction sign restores a negative
            // value for reverse travel.
            SignedSpeedMetersPerSecond = directionSign * controlPoint.ReferenceSpeedMetersPerSecond;
            PathS = pathS;
            SegmentLocalS = segmentLocalS;
            TimeFromStartSeconds = timeFromStartSeconds;
            AccelerationMetersPerSecondSquared = accelerationMetersPerSecondSquared;
        }

        public TrajectoryPoint ControlPoint { get; }
        public double PathS { get; }
        public double SegmentLocalS { get; }
        public double TimeFromStartSeconds { get; }
        public double SignedSpeedMetersPerSecond { get; }
        public double AccelerationMetersPerSecondSquared { get; }
    }

    public sealed class AckermannContinuationOptions
    {
        public AckermannContinuationOptions(
            double brakeDecelerationMetersPerSecondSquared,
            double accelerationUpperBoundMetersPerSecondSquared = 1.0,
            double extraDistanceMeters = 0.1,
            double maximumStateAgeSeconds = 0.25,
            double curvaturePreviewSeconds = 0.2,
            double maximumCurvaturePreviewMeters = 0.12,
            double terminalApproachDistanceMeters = 0.05,
            double stopEquivalentDelaySeconds = 0.33,
            double terminalBrakingPreviewMeters = 0.02)
        {
            // Brake deceleration, extra distance, maximum state age and terminal approach distance
            // must be strictly positive; the remaining values may be zero.
            Positive(brakeDecelerationMetersPerSecondSquared, nameof(brakeDecelerationMetersPerSecondSquared));
            Nonnegative(accelerationUpperBoundMetersPerSecondSquared, nameof(accelerationUpperBoundMetersPerSecondSquared));
            Positive(extraDistanceMeters, nameof(extraDistanceMeters));
            Positive(maximumStateAgeSeconds, nameof(maximumStateAgeSeconds));
            Nonnegative(curvaturePreviewSeconds, nameof(curvaturePreviewSeconds));
            Nonnegative(maximumCurvaturePreviewMeters, nameof(maximumCurvaturePreviewMeters));
            Positive(terminalApproachDistanceMeters, nameof(terminalApproachDistanceMeters));
            Nonnegative(stopEquivalentDelaySeconds, nameof(stopEquivalentDelaySeconds));
            Nonnegative(terminalBrakingPreviewMeters, nameof(terminalBrakingPreviewMeters));
            BrakeDecelerationMetersPerSecondSquared = brakeDecelerationMetersPerSecondSquared;
            AccelerationUpperBoundMetersPerSecondSquared = accelerationUpperBoundMetersPerSecondSquared;
            ExtraDistanceMeters = extraDistanceMeters;
            MaximumStateAgeSeconds = maximumStateAgeSeconds;
            CurvaturePreviewSeconds = curvaturePreviewSeconds;
            MaximumCurvaturePreviewMeters = maximumCurvaturePreviewMeters;
            TerminalApproachDistanceMeters = terminalApproachDistanceMeters;
            StopEquivalentDelaySeconds = stopEquivalentDelaySeconds;
            TerminalBrakingPreviewMeters = terminalBrakingPreviewMeters;
        }

        public double BrakeDecelerationMetersPerSecondSquared { get; }
        public double AccelerationUpperBoundMetersPerSecondSquared { get; }
        public double ExtraDistanceMeters { get; }
        public double MaximumStateAgeSeconds { get; }
        public double CurvaturePreviewSeconds { get; }
        public double MaximumCurvaturePreviewMeters { get; }
        public double TerminalApproachDistanceMeters { get; }
        public double StopEquivalentDelaySeconds { get; }
        public double TerminalBrakingPreviewMeters { get; }

        private static void Positive(double value, string name)
        {
            if (!Finite(value) || value <= 0.0) throw new ArgumentOutOfRangeException(name);
        }

        private static void Nonnegative(double value, string name)
        {
            if (!Finite(value) || value < 0.0) throw new ArgumentOutOfRangeException(name);
        }

        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Captures a control point and speed from one session cycle, tied to the exact session and
    /// reference trajectory instances it came from.
    /// </summary>
    public sealed class AckermannHandoffToken
    {
        private readonly VehicleControlSession owner;
        private readonly Trajectory2D source;

        internal AckermannHandoffToken(
            VehicleControlSession owner,
            Trajectory2D source,
            VehicleControlCycle cycle,
            TrajectoryPoint point,
            double signedSpeed,
            double requiredStopDistanceAfterHMeters,
            bool fullBudget,
            double leadSeconds)
        {
            this.owner = owner;
            this.source = source;
            ReferenceId = cycle.ReferenceId;
            TrajectoryRevision = cycle.ReferenceRevision;
            CycleId = cycle.CycleId;
            ReferencePoint = point;
            SignedSpeedMetersPerSecond = signedSpeed;
            RequiredStopDistanceAfterHMeters = requiredStopDistanceAfterHMeters;
            UsesFullBudget = fullBudget;
            // Nominal time is fixed when the token is built, from the wall clock plus the lead.
            NominalTimeUtc = DateTimeOffset.UtcNow.AddSeconds(leadSeconds);
        }

        public TrajectoryPoint ReferencePoint { get; }
        public double SignedSpeedMetersPerSecond { get; }
        public double RequiredStopDistanceAfterHMeters { get; }
        internal bool UsesFullBudget { get; }
        internal DateTimeOffset NominalTimeUtc { get; }

        public string ReferenceId { get; }
        public long TrajectoryRevision { get; }
        public long CycleId { get; }

        /// <summary>
        /// Current only for the same session and reference trajectory objects while running with
        /// matching id and revision; an equal but separately built trajectory does not match.
        /// </summary>
        public bool IsCurrent(VehicleControlSession session)
            => ReferenceEquals(owner, session) &&
               session.State == VehicleControlSessionState.Running &&
               ReferenceEquals(source, session.ReferenceTrajectory) &&
               ReferenceId == session.ReferenceId &&
               TrajectoryRevision == session.ReferenceRevision;

        /// <summary>
        /// Applicable only when the latest cycle has a projection, has not yet had a request
        /// applied, and carries this token's reference id and revision.
        /// </summary>
        public bool CanApply(VehicleControlSession session)
        {
            if (!IsCurrent(session)) return false;
            var cycle = session.LatestCycle;
            if (cycle == null || cycle.AppliedRequestId.HasValue ||
                cycle.ReferenceId != ReferenceId || cycle.ReferenceRevision != TrajectoryRevision ||
                !cycle.Projection.HasValue)
                return false;
            var projection = cycle.Projection.Value;
            // The token point must lie more than 1e-6 past the projected arc length and at or
            // beyond the end vertex of the projected segment, which must exist in the source.
            return projection.SegmentStartIndex + 1 < source.Count &&
                ReferencePoint.ArcLengthMeters > projection.ArcLengthMeters + 1e-6 &&
                ReferencePoint.ArcLengthMeters >= source[projection.SegmentStartIndex + 1].ArcLengthMeters;
        }
    }
}
