/*
 * Defines the published trajectory. EmTrajectory holds metadata, a read-only copy of its points
 * and an optional execution path. When that path is given, it checks every point against the path
 * interpolated at the point's PathS. EmTrajectoryMetadata and EmTrajectoryPoint validate their
 * inputs in their constructors and expose only getters afterwards. Each point also derives speed,
 * planar velocity and yaw rate from its signed velocity. ExecutionGeometrySample is the value
 * TrySampleExecutionGeometry returns when the execution path can be sampled at the requested arc
 * length.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class EmTrajectory
{
    /// <summary>
    /// Equivalent to passing no execution path, which skips every geometry agreement check,
    /// including the segment and direction checks against the metadata.
    /// </summary>
    public EmTrajectory(EmTrajectoryMetadata metadata, IReadOnlyList<EmTrajectoryPoint> points)
        : this(metadata, points, null)
    {
    }

    public EmTrajectory(
        EmTrajectoryMetadata metadata,
        IReadOnlyList<EmTrajectoryPoint> points,
        LateralPath? executionPath)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
            throw new ArgumentException("A published trajectory requires at least one point.", nameof(points));

        // Copies the caller's list into a private array behind a ReadOnlyCollection, so later
        // changes to that list do not alter Points. A null element is rejected during the copy.
        EmTrajectoryPoint[] copiedPoints = new EmTrajectoryPoint[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            EmTrajectoryPoint point = points[i];
            if (point is null)
                throw new ArgumentException("Trajectory points cannot contain null values.", nameof(points));
            copiedPoints[i] = point;
        }

        Metadata = metadata;
        Points = new ReadOnlyCollection<EmTrajectoryPoint>(copiedPoints);

        if (executionPath is not null)
        {
            executionInterpolator = new LateralPathInterpolator(executionPath);
            // Each ReferenceS must be strictly greater than the one before it. Starting from
            // negative infinity lets the first point pass whatever its value, while equal
            // neighbours such as 2.0 then 2.0 throw.
            double previousReferenceS = double.NegativeInfinity;
            foreach (LateralPathPoint path in executionPath.Points)
            {
                if (path.ReferenceS <= previousReferenceS)
                {
                    throw new ArgumentException(
                        "Execution geometry reference progress must strictly increase.",
                        nameof(executionPath));
                }
                previousReferenceS = path.ReferenceS;
            }

            // All four tolerances are 1e-9 in their units, so the stored points must essentially
            // be exact samples of this path rather than an approximation of it.
            const double PositionAgreementMeters = 1e-9;
            const double ReferenceAgreementMeters = 1e-9;
            const double HeadingAgreementRadians = 1e-9;
            const double CurvatureAgreementPerMeter = 1e-9;
            foreach (EmTrajectoryPoint point in copiedPoints)
            {
                // Each point is looked up by its PathS, and the result must match the point's
                // position, yaw and curvature. Its SegmentLocalS must match the path's ReferenceS
                // at that spot, and its segment index and direction must equal the metadata's. The
                // yaw difference is passed through NormalizeYaw before comparison instead of being
                // compared raw.
                InterpolatedLateralPathPoint interpolated =
                    executionInterpolator.Interpolate(point.PathS);
                if (point.SegmentIndex != metadata.SegmentIndex ||
                    point.Direction != metadata.Direction ||
                    Math.Abs(point.X - interpolated.X) > PositionAgreementMeters ||
                    Math.Abs(point.Y - interpolated.Y) > PositionAgreementMeters ||
                    Math.Abs(LateralPathInterpolator.NormalizeYaw(point.Yaw - interpolated.Yaw))
                        > HeadingAgreementRadians ||
                    Math.Abs(point.SegmentLocalS - interpolated.ReferenceS) > ReferenceAgreementMeters ||
                    Math.Abs(point.VehicleCurvature - interpolated.VehicleCurvature) >
                        CurvatureAgreementPerMeter)
                {
                    throw new ArgumentException(
                        "Execution geometry disagrees with a stored trajectory point.",
                        nameof(executionPath));
                }
            }
        }
        ExecutionPath = executionPath;
    }

    public EmTrajectoryMetadata Metadata { get; }
    public IReadOnlyList<EmTrajectoryPoint> Points { get; }
    public LateralPath? ExecutionPath { get; }

    /// <summary>
    /// Returns null when no execution path was supplied. Unlike TrySampleExecutionGeometry, it lets
    /// any exception from Interpolate propagate.
    /// </summary>
    internal InterpolatedLateralPathPoint? InterpolateExecutionGeometry(double pathS)
        => executionInterpolator?.Interpolate(pathS);

    /// <summary>
    /// Returns false with a default sample when there is no execution path or when pathS is NaN or
    /// infinite. The finiteness check runs before Interpolate is called, and exception types other
    /// than the one caught below propagate.
    /// </summary>
    public bool TrySampleExecutionGeometry(double pathS, out ExecutionGeometrySample sample)
    {
        sample = default;
        if (executionInterpolator is null || !double.IsFinite(pathS))
            return false;
        try
        {
            InterpolatedLateralPathPoint interpolated = executionInterpolator.Interpolate(pathS);
            sample = new ExecutionGeometrySample(
                interpolated.ReferenceS,
                interpolated.X,
                interpolated.Y,
                interpolated.Yaw,
                interpolated.VehicleCurvature);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            // An arc-length outside the execution path span yields no sample.
            return false;
        }
    }

    /// <summary>
    /// Set only in the constructor and only when an execution path is given. Null means the
    /// trajectory has no execution geometry.
    /// </summary>
    private readonly LateralPathInterpolator? executionInterpolator;
}

/// <summary>
/// Identifies and classifies one trajectory. The constructor rejects blank IDs, negative sequence,
/// snapshot or segment numbers, and enum values that are not defined.
/// </summary>
public sealed class EmTrajectoryMetadata
{
    public EmTrajectoryMetadata(
        string trajectoryId,
        DateTimeOffset generatedAtUtc,
        DateTimeOffset effectiveAtUtc,
        long? mapSnapshotId,
        string referencePathId,
        long vehicleStateSequenceId,
        string? previousTrajectoryId,
        int segmentIndex,
        TravelDirection direction,
        EmTerminalType terminalType,
        EmLongitudinalMode longitudinalMode,
        EmPlanningScope planningScope,
        string? coordinateFrameId = null)
    {
        if (string.IsNullOrWhiteSpace(trajectoryId))
            throw new ArgumentException("A trajectory ID is required.", nameof(trajectoryId));
        // A null snapshot ID passes because a lifted comparison with null is false.
        // EmPlanningRequest.ForTrustedPath checks HasValue on this property to reject map-based
        // previous trajectories.
        if (mapSnapshotId < 0L)
            throw new ArgumentOutOfRangeException(nameof(mapSnapshotId));
        if (string.IsNullOrWhiteSpace(referencePathId))
            throw new ArgumentException("A reference path ID is required.", nameof(referencePathId));
        if (vehicleStateSequenceId < 0L)
            throw new ArgumentOutOfRangeException(nameof(vehicleStateSequenceId));
        if (segmentIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(segmentIndex));
        if (!Enum.IsDefined(typeof(TravelDirection), direction))
            throw new ArgumentOutOfRangeException(nameof(direction));
        if (!Enum.IsDefined(typeof(EmTerminalType), terminalType))
            throw new ArgumentOutOfRangeException(nameof(terminalType));
        if (!Enum.IsDefined(typeof(EmLongitudinalMode), longitudinalMode))
            throw new ArgumentOutOfRangeException(nameof(longitudinalMode));
        if (!Enum.IsDefined(typeof(EmPlanningScope), planningScope))
            throw new ArgumentOutOfRangeException(nameof(planningScope));

        TrajectoryId = trajectoryId;
        GeneratedAtUtc = generatedAtUtc;
        EffectiveAtUtc = effectiveAtUtc;
        MapSnapshotId = mapSnapshotId;
        // CoordinateFrameId is neither required nor checked and may stay null.
        CoordinateFrameId = coordinateFrameId;
        ReferencePathId = referencePathId;
        VehicleStateSequenceId = vehicleStateSequenceId;
        // A missing previous ID is stored as an empty string, so PreviousTrajectoryId is never
        // null.
        PreviousTrajectoryId = previousTrajectoryId ?? string.Empty;
        SegmentIndex = segmentIndex;
        Direction = direction;
        TerminalType = terminalType;
        LongitudinalMode = longitudinalMode;
        PlanningScope = planningScope;
    }

    public string TrajectoryId { get; }
    public DateTimeOffset GeneratedAtUtc { get; }
    public DateTimeOffset EffectiveAtUtc { get; }
    public long? MapSnapshotId { get; }
    public string? CoordinateFrameId { get; }
    public string ReferencePathId { get; }
    public long VehicleStateSequenceId { get; }
    public string PreviousTrajectoryId { get; }
    public int SegmentIndex { get; }
    public TravelDirection Direction { get; }
    public EmTerminalType TerminalType { get; }
    public EmLongitudinalMode LongitudinalMode { get; }
    public EmPlanningScope PlanningScope { get; }
}

/// <summary>
/// One timed sample of the trajectory. Every double input goes through
/// ContractNumeric.RequireFinite. Time, segment index and both arc lengths must be non-negative,
/// while velocity, acceleration and jerk may be negative.
/// </summary>
public sealed class EmTrajectoryPoint
{
    public EmTrajectoryPoint(
        double x,
        double y,
        double yaw,
        double signedLongitudinalVelocity,
        double timeFromStart,
        double vehicleCurvature,
        int segmentIndex,
        double segmentLocalS,
        double pathS,
        TravelDirection direction,
        EmBoundaryType boundaryType,
        double longitudinalAcceleration,
        double longitudinalJerk)
    {
        ContractNumeric.RequireFinite(x, nameof(x));
        ContractNumeric.RequireFinite(y, nameof(y));
        ContractNumeric.RequireFinite(yaw, nameof(yaw));
        ContractNumeric.RequireFinite(signedLongitudinalVelocity, nameof(signedLongitudinalVelocity));
        ContractNumeric.RequireFinite(timeFromStart, nameof(timeFromStart));
        ContractNumeric.RequireFinite(vehicleCurvature, nameof(vehicleCurvature));
        ContractNumeric.RequireFinite(segmentLocalS, nameof(segmentLocalS));
        ContractNumeric.RequireFinite(pathS, nameof(pathS));
        ContractNumeric.RequireFinite(longitudinalAcceleration, nameof(longitudinalAcceleration));
        ContractNumeric.RequireFinite(longitudinalJerk, nameof(longitudinalJerk));
        if (segmentIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(segmentIndex));
        if (timeFromStart < 0.0)
            throw new ArgumentOutOfRangeException(nameof(timeFromStart));
        if (segmentLocalS < 0.0)
            throw new ArgumentOutOfRangeException(nameof(segmentLocalS));
        if (pathS < 0.0)
            throw new ArgumentOutOfRangeException(nameof(pathS));
        if (!Enum.IsDefined(typeof(TravelDirection), direction))
            throw new ArgumentOutOfRangeException(nameof(direction));
        if (!Enum.IsDefined(typeof(EmBoundaryType), boundaryType))
            throw new ArgumentOutOfRangeException(nameof(boundaryType));

        X = x;
        Y = y;
        Yaw = yaw;
        SignedLongitudinalVelocity = signedLongitudinalVelocity;
        // All derived values come from the signed velocity. Speed is its magnitude, the planar
        // velocity is that velocity projected on the heading, and yaw rate is velocity times
        // curvature. With velocity -2, yaw 0 and curvature 0.1, Speed is 2, VelocityX is -2,
        // VelocityY is 0 and YawRate is -0.2.
        Speed = Math.Abs(signedLongitudinalVelocity);
        VelocityX = signedLongitudinalVelocity * Math.Cos(yaw);
        VelocityY = signedLongitudinalVelocity * Math.Sin(yaw);
        YawRate = signedLongitudinalVelocity * vehicleCurvature;
        TimeFromStart = timeFromStart;
        VehicleCurvature = vehicleCurvature;
        SegmentIndex = segmentIndex;
        SegmentLocalS = segmentLocalS;
        PathS = pathS;
        Direction = direction;
        BoundaryType = boundaryType;
        LongitudinalAcceleration = longitudinalAcceleration;
        LongitudinalJerk = longitudinalJerk;
    }

    public double X { get; }
    public double Y { get; }
    public double Yaw { get; }
    public double SignedLongitudinalVelocity { get; }
    public double Speed { get; }
    public double VelocityX { get; }
    public double VelocityY { get; }
    public double YawRate { get; }
    public double TimeFromStart { get; }
    public double VehicleCurvature { get; }
    public int SegmentIndex { get; }
    public double SegmentLocalS { get; }
    public double PathS { get; }
    public TravelDirection Direction { get; }
    public EmBoundaryType BoundaryType { get; }
    public double LongitudinalAcceleration { get; }
    public double LongitudinalJerk { get; }
}

/// <summary>
/// Read-only result of sampling the execution path. Its constructor is internal, and a failed
/// TrySampleExecutionGeometry leaves it at its default value with every field zero.
/// </summary>
public readonly struct ExecutionGeometrySample
{
    internal ExecutionGeometrySample(
        double referenceS,
        double x,
        double y,
        double yaw,
        double vehicleCurvature)
    {
        ReferenceS = referenceS;
        X = x;
        Y = y;
        Yaw = yaw;
        VehicleCurvature = vehicleCurvature;
    }

    public double ReferenceS { get; }
    public double X { get; }
    public double Y { get; }
    public double Yaw { get; }
    public double VehicleCurvature { get; }
}
