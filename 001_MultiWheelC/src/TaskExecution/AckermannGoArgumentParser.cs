/*
 * Builds immutable AckermannGo route segments from raw arguments and defines two small helpers.
 * AckermannSegment.Create checks the numeric arguments and copies the type-info array. It has
 * AckermannGeometry parse the path from millimetre endpoints scaled to metres. The constructor
 * then derives the departure and arrival body headings by adding a half turn when Reverse is set
 * and passing the result through an AckermannHeadingPolicy, and path sampling is delegated to the
 * parsed geometry. QueueReferencePolicy supplies the reference pose from one vehicle or a fleet
 * centre, and RotationRequest turns a degree angle into a relative turn from a starting yaw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Numerics;

namespace MultiWheelC.TaskExecution;

public sealed class AckermannSegment
{
    private readonly AckermannGeometry geometry;

    /// <summary>
    /// Only reached through Create, which has already validated the values and parsed the geometry
    /// from the same raw copy; the constructor itself checks nothing.
    /// </summary>
    private AckermannSegment(
        float srcX,
        float srcY,
        int srcId,
        float dstX,
        float dstY,
        int dstId,
        int trackId,
        float speed,
        bool reverse,
        float carDirectionBias,
        bool enableCarAbsoluteDirection,
        float carAbsoluteDirection,
        bool lateralControl,
        int lateralMin,
        int lateralMax,
        float[] raw,
        AckermannGeometry geometry)
    {
        // Positions and lateral bounds arrive in millimetres and are stored in metres, e.g. srcX
        // 2500 becomes 2.5.
        SourceXMeters = srcX * 0.001;
        SourceYMeters = srcY * 0.001;
        SourceStationId = srcId;
        TargetXMeters = dstX * 0.001;
        TargetYMeters = dstY * 0.001;
        TargetStationId = dstId;
        TrackId = trackId;
        SpeedMetersPerSecond = speed;
        Reverse = reverse;
        CarDirectionBiasDegrees = carDirectionBias;
        EnableCarAbsoluteDirection = enableCarAbsoluteDirection;
        CarAbsoluteDirectionDegrees = carAbsoluteDirection;
        HeadingPolicy = new AckermannHeadingPolicy(
            carDirectionBias,
            enableCarAbsoluteDirection,
            carAbsoluteDirection);
        EnableLateralControl = lateralControl;
        LMinMeters = lateralMin * 0.001;
        LMaxMeters = lateralMax * 0.001;
        RawTypeInfo = new ReadOnlyCollection<float>(raw);
        this.geometry = geometry;
        GeometryDepartureHeadingRadians = geometry.DepartureHeading;
        GeometryArrivalHeadingRadians = geometry.ArrivalHeading;
        // Reverse adds π to both geometric headings before the policy applies bias or absolute
        // override, so a path departing at 0.5 rad gives the policy about 3.64 rad while the
        // sampled path itself is unchanged.
        double reverseHeadingOffset = reverse ? Math.PI : 0;
        StartHeadingRadians = HeadingPolicy.Apply(GeometryDepartureHeadingRadians + reverseHeadingOffset);
        EndTransitionHeadingRadians = HeadingPolicy.Apply(GeometryArrivalHeadingRadians + reverseHeadingOffset);
    }

    public static AckermannSegment Create(
        float srcX,
        float srcY,
        int srcId,
        float dstX,
        float dstY,
        int dstId,
        int trackId,
        float speed,
        bool reverse,
        float carDirectionBias,
        bool enableCarAbsoluteDirection,
        float carAbsoluteDirection,
        bool lateralControl,
        int lateralMin,
        int lateralMax,
        params float[] typeInfo)
    {
        // Float coordinates, speed and both angles are each handed to
        // AckermannGeometry.EnsureFinite ahead of the ID, speed and bound checks.
        foreach (float value in new[] { srcX, srcY, dstX, dstY, speed, carDirectionBias, carAbsoluteDirection })
            AckermannGeometry.EnsureFinite(value);
        if (srcId < 0 || dstId < 0 || trackId < 0)
            throw new ArgumentException("Station and track IDs must be nonnegative.");
        if (speed <= 0)
            throw new ArgumentException("AckermannGo speed must be positive; reverse carries the travel mode.");
        // Equal lateral bounds pass; the comparison is on the raw integer millimetres.
        if (lateralMin > lateralMax) throw new ArgumentException("Lateral bounds must be ordered.");
        // params still lets a caller pass an explicit null array, which this catches; an empty
        // array goes on to AckermannGeometry.Parse.
        if (typeInfo == null) throw new ArgumentNullException(nameof(typeInfo));
        // The clone means later writes to the caller's array reach neither RawTypeInfo nor the
        // geometry parsed from it.
        float[] raw = (float[])typeInfo.Clone();
        AckermannGeometry geometry = AckermannGeometry.Parse(
            srcX * 0.001,
            srcY * 0.001,
            dstX * 0.001,
            dstY * 0.001,
            raw);
        return new AckermannSegment(
            srcX,
            srcY,
            srcId,
            dstX,
            dstY,
            dstId,
            trackId,
            speed,
            reverse,
            carDirectionBias,
            enableCarAbsoluteDirection,
            carAbsoluteDirection,
            lateralControl,
            lateralMin,
            lateralMax,
            raw,
            geometry);
    }

    public int SourceStationId { get; }
    public int TargetStationId { get; }
    public int TrackId { get; }
    /// <summary>Trusted map breakpoints are authored in millimetres; public route points are meters.</summary>
    public double SourceXMeters { get; }
    public double SourceYMeters { get; }
    public double TargetXMeters { get; }
    public double TargetYMeters { get; }
    public double SpeedMetersPerSecond { get; }
    public bool Reverse { get; }
    public double CarDirectionBiasDegrees { get; }
    public bool EnableCarAbsoluteDirection { get; }
    public double CarAbsoluteDirectionDegrees { get; }
    public AckermannHeadingPolicy HeadingPolicy { get; }
    /// <summary>Departure body heading after absolute override, bias, and Reverse offset.</summary>
    public double StartHeadingRadians { get; }
    /// <summary>
    /// Same value as StartHeadingRadians under a second name.
    /// </summary>
    public double DepartureBodyHeadingRadians => StartHeadingRadians;
    /// <summary>Arrival transition heading.</summary>
    public double EndTransitionHeadingRadians { get; }
    public bool EnableLateralControl { get; }
    public double LMinMeters { get; }
    public double LMaxMeters { get; }
    public IReadOnlyList<float> RawTypeInfo { get; }
    public double GeometryDepartureHeadingRadians { get; }
    public double GeometryArrivalHeadingRadians { get; }
    /// <summary>
    /// Defaults ask for at most 0.1 m between samples, 1 mm chord error and 10000 points; how these
    /// combine is decided by AckermannGeometry.Sample.
    /// </summary>
    public IReadOnlyList<AckermannPathPoint> Sample(
        double maxStepMeters = 0.1,
        double maxChordErrorMeters = 0.001,
        int maxPoints = 10000) =>
        geometry.Sample(maxStepMeters, maxChordErrorMeters, maxPoints);
}

public sealed class AckermannPathPoint
{
    internal AckermannPathPoint(double x, double y, double heading, double curvature, double s)
    {
        XMeters = x; YMeters = y; PathHeadingRadians = heading; CurvaturePerMeter = curvature; SegmentSMeters = s;
    }
    public double XMeters { get; }
    public double YMeters { get; }
    public double PathHeadingRadians { get; }
    public double CurvaturePerMeter { get; }
    public double SegmentSMeters { get; }
}

public sealed class QueueReferencePolicy
{
    private readonly Func<AckermannDetourPose> readPose;

    private QueueReferencePolicy(Func<AckermannDetourPose> readPose, bool fleetCenter)
    {
        this.readPose = readPose ?? throw new ArgumentNullException(nameof(readPose));
        IsFleetCenter = fleetCenter;
    }

    public bool IsFleetCenter { get; }

    /// <summary>
    /// Without a delegate the single-vehicle policy reads from AckermannBusinessPoseReader.Read;
    /// FleetCenter has no such default, and a null delegate there fails in the constructor.
    /// </summary>
    public static QueueReferencePolicy SingleVehicle(Func<AckermannDetourPose>? readPose = null) =>
        new(readPose ?? AckermannBusinessPoseReader.Read, false);

    public static QueueReferencePolicy FleetCenter(Func<AckermannDetourPose> readCenterPose) =>
        new(readCenterPose, true);

    /// <summary>
    /// A delegate that returns null becomes an InvalidOperationException here rather than a null
    /// pose reaching callers.
    /// </summary>
    internal AckermannDetourPose ReadPose() =>
        readPose() ?? throw new InvalidOperationException("Business reference pose is unavailable.");
}

internal readonly struct RotationRequest
{
    internal bool UseAbsoluteHeading { get; }
    internal double AngleDegrees { get; }

    internal RotationRequest(bool useAbsoluteHeading, double angleDegrees)
    {
        // NaN and infinities are rejected at construction, so RelativeRadians never starts from a
        // nonfinite angle.
        if (!double.IsFinite(angleDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(angleDegrees));
        }

        UseAbsoluteHeading = useAbsoluteHeading;
        AngleDegrees = angleDegrees;
    }

    /// <summary>
    /// Relative requests return the angle converted to radians, e.g. 90 degrees gives π/2; absolute
    /// requests treat the angle as a target heading and return FleetRotationGoal.Difference between
    /// it and the starting yaw.
    /// </summary>
    internal double RelativeRadians(double startYawRadians)
    {
        double radians = AngleDegrees * Math.PI / 180.0;
        return UseAbsoluteHeading
            ? FleetRotationGoal.Difference(radians, startYawRadians)
            : radians;
    }
}
