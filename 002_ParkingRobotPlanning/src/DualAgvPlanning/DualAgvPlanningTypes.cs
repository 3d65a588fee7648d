/*
 * Holds the data that goes into and comes out of dual-AGV planning: validated car dimensions, the
 * fixed offsets of a clamped master-slave assembly, a mutable request that can be snapshotted, a
 * result, per-stage snapshots and a joined master trajectory. The assembly geometry composes a
 * master pose with fixed offsets to get the body and slave poses, and uses the inverse body offset
 * to turn a body goal into a master goal. MasterAgvTrajectory takes per-direction EM trajectories
 * that each start at local time and path S zero. It checks that each pair meets at one stopped
 * gear-switch pose and shifts their points onto a single running time and path axis. Sampling
 * finds the segment by its time offset and passes interpolation to TrajectorySampler.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.DualAgvPlanning
{
    /// <summary>
    /// Car dimensions that are checked once in the constructor and cannot change afterwards.
    /// </summary>
    public sealed class PassengerVehicleGeometryConfiguration
    {
        public static PassengerVehicleGeometryConfiguration CreateDefault()
        {
            // Default 4.8 m long and 1.8 m wide car, with a -1.5 m front axle offset and a 0.1 m
            // margin; |-1.5| is within half the length (2.4), so the check passes.
            return new PassengerVehicleGeometryConfiguration(4.8, 1.8, -1.5, 0.1);
        }

        public PassengerVehicleGeometryConfiguration(double lengthMeters, double widthMeters,
            double frontAxleToBodyCenterMeters, double safetyMarginMeters)
        {
            // Throws when length or width fail NumericGuard.IsPositiveFinite, the axle offset
            // fails NumericGuard.IsFinite or is more than half the length (4.8 m allows up to ±2.4
            // m), or the margin is non-finite or negative.
            if (!NumericGuard.IsPositiveFinite(lengthMeters)
                || !NumericGuard.IsPositiveFinite(widthMeters)
                || !NumericGuard.IsFinite(frontAxleToBodyCenterMeters)
                || Math.Abs(frontAxleToBodyCenterMeters) > lengthMeters / 2.0
                || !NumericGuard.IsFinite(safetyMarginMeters) || safetyMarginMeters < 0.0)
            {
                throw new ArgumentException("Vehicle dimensions, front axle offset or safety margin are invalid.");
            }
            LengthMeters = lengthMeters;
            WidthMeters = widthMeters;
            FrontAxleToBodyCenterMeters = frontAxleToBodyCenterMeters;
            SafetyMarginMeters = safetyMarginMeters;
        }

        public double LengthMeters { get; }

        public double WidthMeters { get; }

        public double FrontAxleToBodyCenterMeters { get; }

        public double SafetyMarginMeters { get; }
    }

    /// <summary>Immutable geometry of a clamped master-slave assembly.</summary>
    public sealed class ClampedAssemblyGeometry
    {
        /// <summary>
        /// Stores every value as given; this constructor checks none of them.
        /// </summary>
        internal ClampedAssemblyGeometry(string geometryId, Pose2D masterToBody,
            Pose2D masterToSlave, double masterHeadingOffsetRadians,
            PassengerVehicleGeometryConfiguration vehicle)
        {
            GeometryId = geometryId;
            MasterToBody = masterToBody;
            MasterToSlave = masterToSlave;
            MasterHeadingOffsetRadians = masterHeadingOffsetRadians;
            Vehicle = vehicle;
        }

        public string GeometryId { get; }

        public Pose2D MasterToBody { get; }

        public Pose2D MasterToSlave { get; }

        public double MasterHeadingOffsetRadians { get; }

        public PassengerVehicleGeometryConfiguration Vehicle { get; }

        public Pose2D GetBodyPose(Pose2D actualMasterPose)
        {
            // Composes the measured master pose with the fixed master-to-body offset, in that
            // order, so the offset is applied in the master frame.
            return CoordinateTransform.Compose(actualMasterPose, MasterToBody);
        }

        public Pose2D GetSlavePose(Pose2D actualMasterPose)
        {
            return CoordinateTransform.Compose(actualMasterPose, MasterToSlave);
        }

        public Pose2D GetMasterGoal(Pose2D bodyGoal)
        {
            // Composing the body goal with the inverse offset undoes what GetBodyPose does, so
            // GetBodyPose applied to this result gives back bodyGoal, up to rounding.
            return CoordinateTransform.Compose(bodyGoal, CoordinateTransform.Inverse(MasterToBody));
        }
    }

    /// <summary>
    /// Mutable inputs for one planning call. The three configuration properties start with
    /// defaults; the others start as null or zero until set.
    /// </summary>
    public sealed class DualAgvPlanningRequest
    {
        public HybridAStarConfiguration CoarseConfiguration { get; set; } = new HybridAStarConfiguration();

        public PathSmoothingConfiguration SmoothingConfiguration { get; set; } = new PathSmoothingConfiguration();

        public EmPlannerConfiguration EmConfiguration { get; set; } = EmPlannerConfiguration.CreateDefault();

        public ClampedAssemblyGeometry Geometry { get; set; }

        /// <summary>Actual master pose, captured immediately before planning.</summary>
        public Pose2D CurrentMasterPose { get; set; }

        /// <summary>Master-reference-point world velocity.</summary>
        public WorldVelocity2D MasterWorldVelocity { get; set; }

        /// <summary>Target body pose.</summary>
        public Pose2D BodyGoal { get; set; }

        /// <summary>Map bounds, resolution, obstacle sources and empty-map authorisation.</summary>
        public PlanningMapRequest MapRequest { get; set; }

        public double MaximumReferenceCurvaturePerMeter { get; set; }

        /// <summary>Actual body-reference curvature used as the E-stage seed.</summary>
        public double? StartReferenceCurvaturePerMeter { get; set; }

        /// <summary>Optional forward/reverse contract for the initial direction.</summary>
        public TravelDirection? StartDirection { get; set; }

        public GoalDirectionConstraint GoalDirection { get; set; }

        public double? InitialPathAccelerationMetersPerSecondSquared { get; set; }

        public DateTimeOffset StateCapturedAtUtc { get; set; }

        public DateTimeOffset RequestedAtUtc { get; set; }

        public DateTimeOffset EffectiveAtUtc { get; set; }

        public long StateSequenceId { get; set; }

        /// <summary>
        /// MemberwiseClone copies every property reference. The configuration objects are then
        /// replaced through their Copy or CopyConfiguration calls, and the map request is rebuilt,
        /// so later edits to those objects on the caller's request do not reach the copy. Geometry,
        /// BodyGoal and the other properties keep whatever the shallow clone gave them.
        /// </summary>
        internal DualAgvPlanningRequest Snapshot()
        {
            var copy = (DualAgvPlanningRequest)MemberwiseClone();
            copy.CoarseConfiguration = CoarseConfiguration?.Copy();
            copy.SmoothingConfiguration = PathSmoothingRequest.CopyConfiguration(SmoothingConfiguration);
            copy.EmConfiguration = EmConfiguration?.Copy();
            if (MapRequest != null)
            {
                // The obstacle list goes into a new read-only list, so adding or removing sources
                // on the caller's list later does not change the snapshot. The source objects
                // themselves are the same instances.
                copy.MapRequest = new PlanningMapRequest
                {
                    Bounds = MapRequest.Bounds,
                    ResolutionMm = MapRequest.ResolutionMm,
                    AllowExplicitEmptyMap = MapRequest.AllowExplicitEmptyMap,
                    ObstacleSources = MapRequest.ObstacleSources == null
                        ? null : new List<IMapObstacleSource>(MapRequest.ObstacleSources).AsReadOnly()
                };
            }
            return copy;
        }
    }

    public sealed class DualAgvPlanningResult
    {
        internal DualAgvPlanningResult(DualAgvPlanningStatus status, string diagnostic,
            MasterAgvTrajectory trajectory = null)
        {
            Status = status;
            // A null diagnostic is stored as an empty string, so readers never get null from
            // Diagnostic. The trajectory can be null.
            Diagnostic = diagnostic ?? string.Empty;
            Trajectory = trajectory;
        }

        public DualAgvPlanningStatus Status { get; }

        /// <summary>
        /// True only for Success; every other status counts as a failure.
        /// </summary>
        public bool Succeeded => Status == DualAgvPlanningStatus.Success;

        public string Diagnostic { get; }

        public MasterAgvTrajectory Trajectory { get; }
    }

    /// <summary>
    /// Carries the intermediate map, coarse path and smoothing output tied to one planning stage;
    /// the constructor accepts null for any of them.
    /// </summary>
    public sealed class DualAgvPlanningStageSnapshot
    {
        internal DualAgvPlanningStageSnapshot(DualAgvPlanningStage stage, PlanningGridMap map,
            PlanningResult coarsePath, PathSmoothingResult smoothing)
        {
            Stage = stage;
            Map = map;
            CoarsePath = coarsePath;
            Smoothing = smoothing;
        }

        public DualAgvPlanningStage Stage { get; }

        public PlanningGridMap Map { get; }

        public PlanningResult CoarsePath { get; }

        public PathSmoothingResult Smoothing { get; }
    }

    /// <summary>
    /// Immutable concatenation of all forward/reverse EM trajectories.
    /// </summary>
    public sealed class MasterAgvTrajectory
    {
        private readonly IReadOnlyList<EmTrajectory> segments;
        /// <summary>
        /// Entry i holds the summed duration of segments 0 to i-1, so it is the absolute time at
        /// which segment i starts.
        /// </summary>
        private readonly double[] timeOffsets;
        /// <summary>
        /// Entry i holds the summed path length of segments before i, measured the same way as
        /// timeOffsets.
        /// </summary>
        private readonly double[] pathOffsets;
        private readonly TrajectorySampler sampler = new TrajectorySampler();

        internal MasterAgvTrajectory(ClampedAssemblyGeometry geometry,
            IReadOnlyList<EmTrajectory> trajectories)
        {
            if (geometry == null || trajectories == null || trajectories.Count == 0)
            {
                throw new ArgumentException("Geometry and validated direction trajectories are required.");
            }
            Geometry = geometry;
            // The constructor copies the caller's list, so replacing items in that list afterwards
            // does not affect this trajectory.
            segments = new List<EmTrajectory>(trajectories).AsReadOnly();
            timeOffsets = new double[segments.Count];
            pathOffsets = new double[segments.Count];
            var absolutePoints = new List<MasterAgvTrajectoryPoint>();
            double time = 0.0;
            double pathS = 0.0;
            EmTrajectoryPoint previousFinal = null;
            for (int index = 0; index < segments.Count; index++)
            {
                EmTrajectory segment = segments[index];
                EmTrajectoryPoint segmentFirst = segment.Points[0];
                // Every segment must be in local coordinates, with a first point within 1e-9 of
                // time zero and path S zero; the offsets added later turn these into absolute
                // values.
                if (Math.Abs(segmentFirst.TimeFromStart) > 1e-9 || Math.Abs(segmentFirst.PathS) > 1e-9)
                {
                    throw new ArgumentException(
                        "Each direction trajectory must start at local time and path S zero.");
                }
                // From the second segment on, its first point must match the previous final point
                // within 1e-6 in x, y and wrapped yaw. Both points must be stopped, the previous
                // point must be a GearSwitchApproach, and the new one must be either None or
                // GearSwitchDeparture.
                if (previousFinal != null
                    && (Math.Abs(segmentFirst.X - previousFinal.X) > 1e-6
                        || Math.Abs(segmentFirst.Y - previousFinal.Y) > 1e-6
                        || Math.Abs(AngleMath.NormalizeRadians(segmentFirst.Yaw - previousFinal.Yaw)) > 1e-6
                        || previousFinal.Speed > 1e-6
                        || segmentFirst.Speed > 1e-6
                        || previousFinal.BoundaryType != EmBoundaryType.GearSwitchApproach
                        || (segmentFirst.BoundaryType != EmBoundaryType.None
                            && segmentFirst.BoundaryType != EmBoundaryType.GearSwitchDeparture)))
                {
                    throw new ArgumentException(
                        "Direction trajectories must join at the same stopped gear-switch pose.");
                }
                // Offsets are stored before this segment's own length is added. Segments lasting 5
                // s and 3 s get time offsets 0 and 5 and a total duration of 8.
                timeOffsets[index] = time;
                pathOffsets[index] = pathS;
                foreach (EmTrajectoryPoint point in segment.Points)
                {
                    absolutePoints.Add(RestoreSample(index, point));
                }
                // The final point's local time and path S count as this segment's duration and
                // length for the running totals.
                previousFinal = segment.Points[segment.Points.Count - 1];
                time += previousFinal.TimeFromStart;
                pathS += previousFinal.PathS;
            }
            Points = absolutePoints.AsReadOnly();
            DurationSeconds = time;
            LengthMeters = pathS;
        }

        public ClampedAssemblyGeometry Geometry { get; }

        public IReadOnlyList<MasterAgvTrajectoryPoint> Points { get; }

        public int SegmentCount => segments.Count;

        public double DurationSeconds { get; }

        public double LengthMeters { get; }

        /// <summary>
        /// Both metadata values come from the first segment only.
        /// </summary>
        public DateTimeOffset EffectiveAtUtc => segments[0].Metadata.EffectiveAtUtc;

        public long? MapSnapshotId => segments[0].Metadata.MapSnapshotId;

        /// <summary>
        /// Rejects non-finite times and times outside [0, DurationSeconds]. Otherwise it searches
        /// from the last segment back to the first and uses the first one whose offset is not after
        /// the requested time.
        /// </summary>
        public bool TrySample(double timeFromStart, out MasterAgvTrajectoryPoint sample)
        {
            sample = null;
            if (double.IsNaN(timeFromStart) || double.IsInfinity(timeFromStart)
                || timeFromStart < 0.0 || timeFromStart > DurationSeconds)
            {
                return false;
            }
            // At a join, the later segment wins. With offsets 0 and 5, t = 5 s is sampled at local
            // time 0 of the second segment, which returns its stored first point, so the departure
            // marker is used and not the earlier approach stop.
            for (int index = segments.Count - 1; index >= 0; index--)
            {
                if (timeFromStart < timeOffsets[index])
                {
                    continue;
                }
                if (!sampler.TrySampleWithinDirectionSegment(segments[index],
                    timeFromStart - timeOffsets[index], out EmTrajectoryPoint local))
                {
                    // When the chosen segment cannot be sampled, the call fails. It does not try
                    // an earlier segment.
                    return false;
                }
                sample = RestoreSample(index, local);
                return true;
            }
            return false;
        }

        private MasterAgvTrajectoryPoint RestoreSample(int index,
            EmTrajectoryPoint reference)
        {
            // The adapter turns the local EM point into a master pose and world velocity, using
            // this segment's time and path offsets and the assembly geometry.
            MasterAgvTrajectoryPoint restored = MasterAgvTrajectoryAdapter.RestoreSample(
                reference, Geometry, timeOffsets[index], pathOffsets[index]);
            // Expose the zero-length stopped start marker exactly once on the
            // concatenated route: it is entered from the preceding approach but its
            // pose and reference speed belong to this next direction segment.
            if (index > 0 && ReferenceEquals(reference, segments[index].Points[0]))
            {
                // The adapter's pose and velocity stay as they are; only the boundary type is
                // forced to GearSwitchDeparture, even when the stored first point is marked None.
                return new MasterAgvTrajectoryPoint(restored.Pose, restored.WorldVelocity, reference,
                    timeOffsets[index], pathOffsets[index],
                    EmBoundaryType.GearSwitchDeparture);
            }
            return restored;
        }
    }

    public sealed class MasterAgvTrajectoryPoint
    {
        internal MasterAgvTrajectoryPoint(Pose2D pose, WorldVelocity2D worldVelocity,
            EmTrajectoryPoint reference, double timeOffset, double pathOffset,
            EmBoundaryType? boundaryOverride = null)
        {
            Pose = pose;
            WorldVelocity = worldVelocity;
            // Time and path S become absolute. A local time of 1.2 s in a segment with a 5 s
            // offset gives 6.2 s.
            TimeFromStart = timeOffset + reference.TimeFromStart;
            PathS = pathOffset + reference.PathS;
            // SegmentIndex is copied from the EM point and is not the position of this segment in
            // the joined list.
            SegmentIndex = reference.SegmentIndex;
            Direction = reference.Direction;
            // An override replaces the point's own boundary type; without one, the stored type is
            // kept.
            BoundaryType = boundaryOverride ?? reference.BoundaryType;
            SignedReferenceSpeedMetersPerSecond = reference.SignedLongitudinalVelocity;
            ReferenceCurvaturePerMeter = reference.VehicleCurvature;
        }

        public Pose2D Pose { get; }

        public WorldVelocity2D WorldVelocity { get; }

        public double TimeFromStart { get; }

        public double PathS { get; }

        public int SegmentIndex { get; }

        public TravelDirection Direction { get; }

        public EmBoundaryType BoundaryType { get; }

        public double SignedReferenceSpeedMetersPerSecond { get; }

        public double ReferenceCurvaturePerMeter { get; }
    }
}
