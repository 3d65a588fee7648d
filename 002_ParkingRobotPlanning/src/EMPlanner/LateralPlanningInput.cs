/*
 * Bundles and checks the inputs of one lateral optimisation and carries its outcome back. The
 * LateralPlanningInput constructor rejects missing required inputs, an undefined terminal type,
 * and corridors with fewer than two stations or with station S values that do not increase. It
 * then derives the lateral terminal type and copies the stations and the trajectory seed into
 * read-only lists. LateralPlanningResult pairs a status with an optional path, a failure text that
 * is never null and, when built by internal callers, a geometry observation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// How the lateral path ends. Every type but Free pins the last offset and slope to the reference;
/// Rolling also pulls the last offset toward it in the objective.
/// </summary>
public enum LateralTerminalType
{
    /// <summary>
    /// The LateralPlanningInput constructor never maps to Free; it yields only Rolling or Exact.
    /// </summary>
    Free,
    Rolling,
    Exact
}

/// <summary>
/// Everything one lateral optimisation needs: the reference segment, the corridor whose stations
/// are the optimisation stations, the start projection and the terminal type.
/// </summary>
public sealed class LateralPlanningInput
{
    public LateralPlanningInput(
        DirectionSegmentView referenceSegment,
        StaticCorridor corridor,
        FrenetProjection startProjection,
        EmTerminalType terminalType,
        VehicleParameters vehicle,
        EmPlannerConfiguration configuration,
        IReadOnlyList<FrenetProjection> previousTrajectorySeed,
        TrustedReferencePath? trustedPath,
        PlanningGridMap map,
        double? initialGeometricCurvaturePerMeter)
    {
        ReferenceSegment = referenceSegment ?? throw new ArgumentNullException(nameof(referenceSegment));
        Corridor = corridor ?? throw new ArgumentNullException(nameof(corridor));
        StartProjection = startProjection ?? throw new ArgumentNullException(nameof(startProjection));
        Vehicle = vehicle ?? throw new ArgumentNullException(nameof(vehicle));
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        // Enum.IsDefined rejects integers cast to EmTerminalType that name no member, so the
        // mapping below only ever sees declared values.
        if (!Enum.IsDefined(typeof(EmTerminalType), terminalType))
        {
            throw new ArgumentOutOfRangeException(nameof(terminalType));
        }

        // Corridor was null-checked above, which this line relies on because it reads
        // corridor.Stations.
        if (corridor.Stations.Count < 2)
        {
            throw new ArgumentException("Lateral planning needs at least two corridor stations.", nameof(corridor));
        }

        var stations = new double[corridor.Stations.Count];
        for (int index = 0; index < stations.Length; index++)
        {
            stations[index] = corridor.Stations[index].ReferenceS;
            // The negated comparison also fails when either value is NaN, so any NaN station
            // throws; equal neighbours throw too, for example 0.0, 0.5, 0.5.
            if (index > 0 && !(stations[index] > stations[index - 1]))
            {
                throw new ArgumentException("Lateral stations must strictly increase.", nameof(corridor));
            }
        }

        EmTerminalType = terminalType;
        // Only RollingSafetyStop becomes Rolling and every other defined value becomes Exact, so
        // TerminalType is never Free here.
        TerminalType = terminalType == EmTerminalType.RollingSafetyStop
            ? LateralTerminalType.Rolling
            : LateralTerminalType.Exact;
        ReferenceStations = new ReadOnlyCollection<double>(stations);
        // A null seed becomes an empty list; otherwise the items are copied into a new list, so
        // later changes to the caller's list are not seen here.
        PreviousTrajectorySeed = new ReadOnlyCollection<FrenetProjection>(
            previousTrajectorySeed is null ? new List<FrenetProjection>() : new List<FrenetProjection>(previousTrajectorySeed));
        TrustedPath = trustedPath;
        Map = map;
        InitialGeometricCurvaturePerMeter = initialGeometricCurvaturePerMeter;
    }

    public DirectionSegmentView ReferenceSegment { get; }

    public StaticCorridor Corridor { get; }

    public FrenetProjection StartProjection { get; }

    public EmTerminalType EmTerminalType { get; }

    public LateralTerminalType TerminalType { get; }

    public VehicleParameters Vehicle { get; }

    public EmPlannerConfiguration Configuration { get; }

    public IReadOnlyList<FrenetProjection> PreviousTrajectorySeed { get; }

    public TrustedReferencePath? TrustedPath { get; }

    public PlanningGridMap Map { get; }

    public double? InitialGeometricCurvaturePerMeter { get; }

    /// <summary>
    /// Corridor station S values, strictly increasing; the optimisation variables live on them.
    /// </summary>
    public IReadOnlyList<double> ReferenceStations { get; }
}

public sealed class LateralPlanningResult
{
    /// <summary>
    /// The public constructor always leaves GeometryObservation null; only internal callers can
    /// attach one.
    /// </summary>
    public LateralPlanningResult(EmPlanningStatus status, LateralPath? path, string failureReason)
        : this(status, path, failureReason, null)
    {
    }

    internal LateralPlanningResult(
        EmPlanningStatus status,
        LateralPath? path,
        string failureReason,
        LateralGeometryValidationObservation? geometryObservation)
    {
        Status = status;
        Path = path;
        // A null reason is stored as an empty string, so callers can read FailureReason without a
        // null check.
        FailureReason = failureReason ?? string.Empty;
        GeometryObservation = geometryObservation;
    }

    public EmPlanningStatus Status { get; }

    public LateralPath? Path { get; }

    public string FailureReason { get; }

    internal LateralGeometryValidationObservation? GeometryObservation { get; }
}
