/*
 * Collects diagnostics for EM planning: the options pick which traces are wanted and name an
 * optional sink, and EmPlanningDiagnostics passes text to that sink. EmPlanningTrace is a
 * lock-guarded, fixed-capacity recorder. A phase opens with StartPhase, takes an outcome through
 * its scope or SetCurrentPhaseOutcome, and closes when the scope is disposed. QP attempts and
 * several single-value observations are stored beside the phases, and most observations keep the
 * first value set. Snapshot copies all of it into an immutable EmPlanningTraceSnapshot, and phases
 * still open are timed up to the moment of the snapshot. EmLongitudinalObservationSnapshot turns a
 * lateral path, speed limit and knot schedule into per-index records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Configures diagnostic output for EM planning.
/// </summary>
public sealed class EmPlannerDebugOptions
{
    /// <summary>Enables the aggregate phase and solver summary when a sink is supplied.</summary>
    public bool EnableSummary { get; set; }

    /// <summary>Enables Frenet projection boundary records.</summary>
    public bool EnableProjectionTrace { get; set; }

    /// <summary>Enables corridor seed, interval, clamp, and rejection records.</summary>
    public bool EnableCorridorTrace { get; set; }

    /// <summary>Enables lateral solver assembly and diagnostic indexes.</summary>
    public bool EnableLateralSolverTrace { get; set; }

    /// <summary>Enables longitudinal solver assembly and diagnostic indexes.</summary>
    public bool EnableLongitudinalSolverTrace { get; set; }

    /// <summary>Enables a bounded human-readable trajectory sample dump.</summary>
    public bool EnableTrajectoryDump { get; set; }

    /// <summary>Enables visualization output.</summary>
    public bool EnableVisualization { get; set; }

    /// <summary>Optional receiver for diagnostic records. Use null to disable delivery.</summary>
    public IEmPlannerDebugSink Sink { get; set; }
}

/// <summary>
/// Returned diagnostics from debug sink delivery.
/// </summary>
public sealed class EmPlanningDiagnostics
{
    /// <summary>
    /// Only grows; nothing in this class clears it, so it holds one entry for each failed write
    /// over the object's lifetime.
    /// </summary>
    private readonly List<string> _debugSinkFailures = new List<string>();

    /// <summary>Exception summaries from the optional sink; no sink means no summaries.</summary>
    public IReadOnlyList<string> DebugSinkFailures => new List<string>(_debugSinkFailures).AsReadOnly();

    /// <summary>
    /// Does nothing without options or a sink and does not look at the Enable flags, so filtering
    /// is the caller's job. A null message is sent as an empty string. Any exception from the sink
    /// is caught and recorded as "FullTypeName: message" instead of reaching the caller.
    /// </summary>
    public void WriteDebug(EmPlannerDebugOptions options, string message)
    {
        if (options == null || options.Sink == null)
        {
            return;
        }

        try
        {
            options.Sink.Write(message ?? string.Empty);
        }
        catch (Exception exception)
        {
            _debugSinkFailures.Add(exception.GetType().FullName + ": " + exception.Message);
        }
    }
}

/// <summary>
/// Immutable, reported form of one phase; a null name or outcome becomes an empty string.
/// </summary>
internal sealed class EmPlanningPhaseTraceEntry
{
    internal EmPlanningPhaseTraceEntry(
        string name,
        long ordinal,
        TimeSpan startOffset,
        TimeSpan elapsed,
        string outcome)
    {
        Name = name ?? string.Empty;
        Ordinal = ordinal;
        StartOffset = startOffset;
        Elapsed = elapsed;
        Outcome = outcome ?? string.Empty;
    }

    internal string Name { get; }

    /// <summary>
    /// One-based start order: EmPlanningTrace assigns slot index + 1.
    /// </summary>
    internal long Ordinal { get; }

    /// <summary>
    /// Offset of the phase start from the trace's origin timestamp, which is taken when the trace
    /// is constructed.
    /// </summary>
    internal TimeSpan StartOffset { get; }

    internal TimeSpan Elapsed { get; }

    internal string Outcome { get; }
}

/// <summary>
/// Read-only view of a trace. Empty holds no phases, no QP attempts and null observations, and is
/// not truncated.
/// </summary>
internal sealed class EmPlanningTraceSnapshot
{
    internal static readonly EmPlanningTraceSnapshot Empty = new EmPlanningTraceSnapshot(
        Array.Empty<EmPlanningPhaseTraceEntry>(),
        Array.Empty<LongitudinalSolveTraceEntry>(),
        false);

    /// <summary>
    /// Null arrays become empty ones. The given arrays are wrapped rather than copied, so callers
    /// must not change them afterwards; EmPlanningTrace.Snapshot passes newly built arrays.
    /// </summary>
    internal EmPlanningTraceSnapshot(
        EmPlanningPhaseTraceEntry[] phases,
        LongitudinalSolveTraceEntry[] qpAttempts,
        bool truncated,
        EmLongitudinalObservationSnapshot longitudinalObservation = null,
        EmPlanningStatus? longitudinalStatus = null,
        LongitudinalPreparationStatistics preparationStatistics = null,
        LongitudinalBudgetObservation longitudinalBudgetObservation = null,
        LateralGeometryValidationObservation lateralGeometryObservation = null)
    {
        Phases = Array.AsReadOnly(phases ?? Array.Empty<EmPlanningPhaseTraceEntry>());
        QpAttempts = Array.AsReadOnly(qpAttempts ?? Array.Empty<LongitudinalSolveTraceEntry>());
        Truncated = truncated;
        LongitudinalObservation = longitudinalObservation;
        LongitudinalStatus = longitudinalStatus;
        // Stores the result of the statistics' own Snapshot() rather than the instance it was
        // given.
        PreparationStatistics = preparationStatistics == null ? null : preparationStatistics.Snapshot();
        LongitudinalBudgetObservation = longitudinalBudgetObservation;
        LateralGeometryObservation = lateralGeometryObservation;
    }

    internal IReadOnlyList<EmPlanningPhaseTraceEntry> Phases { get; }

    internal IReadOnlyList<LongitudinalSolveTraceEntry> QpAttempts { get; }

    /// <summary>
    /// Set when EmPlanningTrace dropped a phase or a QP attempt because its capacity was full.
    /// </summary>
    internal bool Truncated { get; }

    internal EmLongitudinalObservationSnapshot LongitudinalObservation { get; }

    /// <summary>
    /// Stays null until an outcome is recorded.
    /// </summary>
    internal EmPlanningStatus? LongitudinalStatus { get; }

    internal LongitudinalPreparationStatistics PreparationStatistics { get; }

    internal LongitudinalBudgetObservation LongitudinalBudgetObservation { get; }

    internal LateralGeometryValidationObservation LateralGeometryObservation { get; }
}

/// <summary>
/// Flattens three longitudinal inputs into index-aligned record lists and builds a
/// curvature-gradient profile from the path's stations and curvatures. Any invalid input makes the
/// constructor throw.
/// </summary>
internal sealed class EmLongitudinalObservationSnapshot
{
    internal EmLongitudinalObservationSnapshot(
        LateralPath path,
        PathSpeedLimit speedLimit,
        LongitudinalKnotSchedule schedule,
        double spatialToleranceMeters)
    {
        // Names the first null argument, checked in the order path, speedLimit, schedule.
        if (path == null || speedLimit == null || schedule == null)
        {
            throw new ArgumentNullException(path == null ? nameof(path)
                : speedLimit == null ? nameof(speedLimit) : nameof(schedule));
        }

        // Each source needs at least two entries. The speed-limit stations must match the maximum
        // speeds, and the knot times must match both reference lists.
        if (path.Points.Count < 2 || speedLimit.PathS.Count < 2 || schedule.KnotTimes.Count < 2 ||
            speedLimit.PathS.Count != speedLimit.MaximumSpeedMetersPerSecond.Count ||
            schedule.KnotTimes.Count != schedule.ReferencePathS.Count ||
            schedule.KnotTimes.Count != schedule.ReferenceSpeedMetersPerSecond.Count)
        {
            throw new ArgumentException(
                "Longitudinal observation sources must be aligned and non-empty.");
        }

        double[] stations = new double[path.Points.Count];
        double[] curvatures = new double[path.Points.Count];
        for (int i = 0; i < path.Points.Count; i++)
        {
            stations[i] = path.Points[i].PathS;
            curvatures[i] = path.Points[i].VehicleCurvature;
        }
        // A failure to build the profile is rethrown with the builder's own message.
        if (!SpatialCurvatureGradientProfileBuilder.TryBuild(
            stations,
            curvatures,
            spatialToleranceMeters,
            out SpatialCurvatureGradientProfile profile,
            out string profileFailure))
        {
            throw new ArgumentException(profileFailure);
        }

        // The peak interval is copied into every node, so each record stands alone without the
        // profile.
        SpatialCurvatureGradientInterval peakInterval =
            profile.Intervals[profile.PeakIntervalIndex];
        EmLateralGeometryObservation[] nodes = new EmLateralGeometryObservation[path.Points.Count];
        for (int i = 0; i < nodes.Length; i++)
        {
            LateralPathPoint point = path.Points[i];
            // The left secant comes from interval i−1 and the right secant from interval i, and
            // both are null at the path ends. With 3 points, node 0 gets (null, interval 0), node
            // 1 gets (interval 0, interval 1) and node 2 gets (interval 1, null). This indexing
            // assumes one interval for each pair of adjacent points.
            nodes[i] = new EmLateralGeometryObservation(
                i,
                point.PathS,
                point.VehicleCurvature,
                point.VehicleCurvatureDerivative,
                i == 0 ? null : profile.Intervals[i - 1].GradientPerSquareMeter,
                i + 1 == nodes.Length ? null : profile.Intervals[i].GradientPerSquareMeter,
                profile.PeakIntervalIndex,
                peakInterval.StartStation,
                peakInterval.EndStation,
                profile.MaximumAbsoluteGradientPerSquareMeter);
        }

        EmSpeedEnvelopeStationObservation[] stationObservations =
            new EmSpeedEnvelopeStationObservation[speedLimit.PathS.Count];
        for (int i = 0; i < stationObservations.Length; i++)
        {
            stationObservations[i] = new EmSpeedEnvelopeStationObservation(
                i,
                speedLimit.PathS[i],
                speedLimit.MaximumSpeedMetersPerSecond[i],
                speedLimit.LateralAccelerationSpeedLimitsMetersPerSecond[i],
                speedLimit.CurvatureRateSpeedLimitsMetersPerSecond[i],
                speedLimit.StoppingSpeedLimitsMetersPerSecond[i]);
        }

        EmLongitudinalScheduleKnotObservation[] knots =
            new EmLongitudinalScheduleKnotObservation[schedule.KnotTimes.Count];
        for (int i = 0; i < knots.Length; i++)
        {
            // Without a strict reference, all four strict fields are null. Jerk is also null when
            // i equals J.Count: for example, with 5 knots and 4 jerk values, knot 4 gets null
            // instead of an out-of-range read.
            knots[i] = new EmLongitudinalScheduleKnotObservation(
                i,
                schedule.KnotTimes[i],
                schedule.ReferencePathS[i],
                schedule.ReferenceSpeedMetersPerSecond[i],
                schedule.StrictReference == null ? null : schedule.StrictReference.S[i],
                schedule.StrictReference == null ? null : schedule.StrictReference.U[i],
                schedule.StrictReference == null ? null : schedule.StrictReference.A[i],
                schedule.StrictReference == null || i == schedule.StrictReference.J.Count
                    ? null
                    : schedule.StrictReference.J[i]);
        }

        LateralNodes = Array.AsReadOnly(nodes);
        SpeedEnvelopeStations = Array.AsReadOnly(stationObservations);
        ScheduleKnots = Array.AsReadOnly(knots);
        CurvatureGradientProfile = profile;
    }

    internal IReadOnlyList<EmLateralGeometryObservation> LateralNodes { get; }

    internal IReadOnlyList<EmSpeedEnvelopeStationObservation> SpeedEnvelopeStations { get; }

    internal IReadOnlyList<EmLongitudinalScheduleKnotObservation> ScheduleKnots { get; }

    internal SpatialCurvatureGradientProfile CurvatureGradientProfile { get; }
}

/// <summary>
/// Per-node lateral geometry record. CentredDerivative is the path point's own curvature
/// derivative, while the secants are the profile's interval gradients next to the node.
/// </summary>
internal sealed class EmLateralGeometryObservation
{
    internal EmLateralGeometryObservation(
        int index,
        double pathS,
        double curvature,
        double centredDerivative,
        double? leftSecant,
        double? rightSecant,
        int peakIntervalIndex,
        double peakStartPathS,
        double peakEndPathS,
        double peakAbsoluteCurvatureGradient)
    {
        Index = index;
        PathS = pathS;
        Curvature = curvature;
        CentredDerivative = centredDerivative;
        LeftSecant = leftSecant;
        RightSecant = rightSecant;
        PeakIntervalIndex = peakIntervalIndex;
        PeakStartPathS = peakStartPathS;
        PeakEndPathS = peakEndPathS;
        PeakAbsoluteCurvatureGradient = peakAbsoluteCurvatureGradient;
    }

    internal int Index { get; }

    internal double PathS { get; }

    internal double Curvature { get; }

    internal double CentredDerivative { get; }

    internal double? LeftSecant { get; }

    internal double? RightSecant { get; }

    /// <summary>
    /// The four peak fields are the same on every node of one snapshot.
    /// </summary>
    internal int PeakIntervalIndex { get; }

    internal double PeakStartPathS { get; }

    internal double PeakEndPathS { get; }

    internal double PeakAbsoluteCurvatureGradient { get; }
}

/// <summary>
/// Per-station speed-envelope record: the combined maximum speed next to the lateral-acceleration,
/// curvature-rate and stopping limits at the same index.
/// </summary>
internal sealed class EmSpeedEnvelopeStationObservation
{
    internal EmSpeedEnvelopeStationObservation(
        int index,
        double pathS,
        double maximumSpeed,
        double lateralAccelerationLimit,
        double curvatureRateLimit,
        double stoppingLimit)
    {
        Index = index;
        PathS = pathS;
        MaximumSpeed = maximumSpeed;
        LateralAccelerationLimit = lateralAccelerationLimit;
        CurvatureRateLimit = curvatureRateLimit;
        StoppingLimit = stoppingLimit;
    }

    internal int Index { get; }

    internal double PathS { get; }

    internal double MaximumSpeed { get; }

    internal double LateralAccelerationLimit { get; }

    internal double CurvatureRateLimit { get; }

    internal double StoppingLimit { get; }
}

/// <summary>
/// Per-knot schedule record. The four-argument constructor leaves all strict-reference fields null.
/// </summary>
internal sealed class EmLongitudinalScheduleKnotObservation
{
    internal EmLongitudinalScheduleKnotObservation(
        int index,
        double time,
        double referencePathS,
        double referenceSpeed)
        : this(
            index,
            time,
            referencePathS,
            referenceSpeed,
            null,
            null,
            null,
            null)
    {
    }

    internal EmLongitudinalScheduleKnotObservation(
        int index,
        double time,
        double referencePathS,
        double referenceSpeed,
        double? strictReferencePathS,
        double? strictReferenceSpeed,
        double? strictReferenceAcceleration,
        double? strictReferenceJerk)
    {
        Index = index;
        Time = time;
        ReferencePathS = referencePathS;
        ReferenceSpeed = referenceSpeed;
        StrictReferencePathS = strictReferencePathS;
        StrictReferenceSpeed = strictReferenceSpeed;
        StrictReferenceAcceleration = strictReferenceAcceleration;
        StrictReferenceJerk = strictReferenceJerk;
    }

    internal int Index { get; }

    internal double Time { get; }

    internal double ReferencePathS { get; }

    internal double ReferenceSpeed { get; }

    internal double? StrictReferencePathS { get; }

    internal double? StrictReferenceSpeed { get; }

    internal double? StrictReferenceAcceleration { get; }

    internal double? StrictReferenceJerk { get; }
}

/// <summary>
/// Thread-safe recorder for one planning run. Every mutable field is read or written only under
/// gate, and clock readings are taken before the lock is entered.
/// </summary>
internal sealed class EmPlanningTrace
{
    /// <summary>
    /// Capacities: 64 phases and 12 QP attempts. Anything beyond them is dropped and the truncated
    /// flag is set.
    /// </summary>
    private const int MaximumPhaseEntries = 64;
    private const int MaximumQpEntries = 12;
    private readonly object gate = new object();
    /// <summary>
    /// Injectable tick source; timestampFrequency is ticks per second and is used to convert tick
    /// deltas to durations.
    /// </summary>
    private readonly Func<long> timestampProvider;
    private readonly long timestampFrequency;
    private readonly long originTimestamp;
    private readonly PhaseSlot[] phases = new PhaseSlot[MaximumPhaseEntries];
    private readonly LongitudinalSolveTraceEntry[] qpAttempts =
        new LongitudinalSolveTraceEntry[MaximumQpEntries];
    private int phaseCount;
    private int qpCount;
    private bool truncated;
    private EmLongitudinalObservationSnapshot longitudinalObservation;
    private EmPlanningStatus? longitudinalStatus;
    private LongitudinalPreparationStatistics preparationStatistics;
    private LongitudinalBudgetObservation longitudinalBudgetObservation;
    private LateralGeometryValidationObservation lateralGeometryObservation;

    /// <summary>
    /// Default clock: Stopwatch ticks at Stopwatch.Frequency.
    /// </summary>
    internal EmPlanningTrace()
        : this(Stopwatch.GetTimestamp, Stopwatch.Frequency)
    {
    }

    internal EmPlanningTrace(Func<long> timestampProvider, long timestampFrequency)
    {
        this.timestampProvider = timestampProvider ?? throw new ArgumentNullException(nameof(timestampProvider));
        if (timestampFrequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        }

        this.timestampFrequency = timestampFrequency;
        // Origin read once; every phase StartOffset is measured from here.
        originTimestamp = timestampProvider();
    }

    /// <summary>
    /// The start time is read before taking the lock, so time spent waiting on it counts as part of
    /// the phase. When all 64 slots are used, returns the shared Ignored scope, whose calls do
    /// nothing, and marks the trace truncated.
    /// </summary>
    internal EmPlanningPhaseScope StartPhase(string name)
    {
        long started = timestampProvider();
        lock (gate)
        {
            if (phaseCount >= MaximumPhaseEntries)
            {
                truncated = true;
                return EmPlanningPhaseScope.Ignored;
            }

            int index = phaseCount++;
            phases[index] = new PhaseSlot(name ?? string.Empty, index + 1L, started);
            return new EmPlanningPhaseScope(this, index);
        }
    }

    /// <summary>
    /// A null entry is ignored without marking truncation; the 13th and later attempts are dropped
    /// with truncation marked.
    /// </summary>
    internal void AddQpAttempt(LongitudinalSolveTraceEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        lock (gate)
        {
            if (qpCount >= MaximumQpEntries)
            {
                truncated = true;
                return;
            }

            qpAttempts[qpCount++] = entry;
        }
    }

    /// <summary>
    /// The snapshot is built outside the lock, so invalid inputs throw even when an observation is
    /// already stored. Only the first successful call is kept.
    /// </summary>
    internal void SetLongitudinalObservation(
        LateralPath path,
        PathSpeedLimit speedLimit,
        LongitudinalKnotSchedule schedule,
        double spatialToleranceMeters)
    {
        EmLongitudinalObservationSnapshot observation = new EmLongitudinalObservationSnapshot(
            path,
            speedLimit,
            schedule,
            spatialToleranceMeters);
        lock (gate)
        {
            if (longitudinalObservation == null)
            {
                longitudinalObservation = observation;
            }
        }
    }

    /// <summary>
    /// Only the first non-null observation is kept; null calls are ignored.
    /// </summary>
    internal void SetLateralGeometryObservation(
        LateralGeometryValidationObservation observation)
    {
        if (observation == null)
        {
            return;
        }

        lock (gate)
        {
            if (lateralGeometryObservation == null)
            {
                lateralGeometryObservation = observation;
            }
        }
    }

    /// <summary>
    /// The first status recorded wins; later calls are ignored.
    /// </summary>
    internal void SetLongitudinalOutcome(EmPlanningStatus status)
    {
        lock (gate)
        {
            if (longitudinalStatus == null)
            {
                longitudinalStatus = status;
            }
        }
    }

    /// <summary>
    /// Unlike the other setters, each call replaces the stored value, so the last call wins. It
    /// stores the statistics' Snapshot() result.
    /// </summary>
    internal void SetPreparationStatistics(LongitudinalPreparationStatistics statistics)
    {
        if (statistics == null)
        {
            return;
        }

        lock (gate)
        {
            preparationStatistics = statistics.Snapshot();
        }
    }

    /// <summary>
    /// The first non-null observation is kept.
    /// </summary>
    internal void SetLongitudinalBudgetObservation(LongitudinalBudgetObservation observation)
    {
        if (observation == null)
        {
            return;
        }

        lock (gate)
        {
            if (longitudinalBudgetObservation == null)
            {
                longitudinalBudgetObservation = observation;
            }
        }
    }

    /// <summary>
    /// Scans from the newest slot to the oldest and sets the outcome on the most recently started
    /// phase that is still open. With A and B open, B gets it; once B's scope is disposed, A does.
    /// Has no effect when every phase is completed.
    /// </summary>
    internal void SetCurrentPhaseOutcome(string outcome)
    {
        lock (gate)
        {
            for (int i = phaseCount - 1; i >= 0; i--)
            {
                PhaseSlot slot = phases[i];
                if (slot != null && !slot.Completed)
                {
                    slot.Outcome = outcome ?? string.Empty;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Called through a scope. Invalid or completed indexes are ignored, so a phase's outcome is
    /// fixed once it completes.
    /// </summary>
    private void SetPhaseOutcome(int index, string outcome)
    {
        lock (gate)
        {
            if (index < 0 || index >= phaseCount || phases[index] == null || phases[index].Completed)
            {
                return;
            }

            phases[index].Outcome = outcome ?? string.Empty;
        }
    }

    /// <summary>
    /// The end time is read before the lock. A second completion is ignored, so EndedAt keeps the
    /// first value.
    /// </summary>
    private void CompletePhase(int index)
    {
        long ended = timestampProvider();
        lock (gate)
        {
            if (index < 0 || index >= phaseCount || phases[index] == null || phases[index].Completed)
            {
                return;
            }

            phases[index].EndedAt = ended;
            phases[index].Completed = true;
        }
    }

    /// <summary>
    /// A phase still open is measured to the time of this call, so its Elapsed grows between
    /// snapshots. QP attempts are copied, so the snapshot is not affected by later additions.
    /// </summary>
    internal EmPlanningTraceSnapshot Snapshot()
    {
        long now = timestampProvider();
        lock (gate)
        {
            EmPlanningPhaseTraceEntry[] result = new EmPlanningPhaseTraceEntry[phaseCount];
            for (int i = 0; i < phaseCount; i++)
            {
                PhaseSlot slot = phases[i];
                long endedAt = slot.Completed ? slot.EndedAt : now;
                result[i] = new EmPlanningPhaseTraceEntry(
                    slot.Name,
                    slot.Ordinal,
                    ToDuration(slot.StartedAt - originTimestamp),
                    ToDuration(endedAt - slot.StartedAt),
                    slot.Outcome);
            }

            LongitudinalSolveTraceEntry[] qp = new LongitudinalSolveTraceEntry[qpCount];
            Array.Copy(qpAttempts, qp, qpCount);
            return new EmPlanningTraceSnapshot(
                result,
                qp,
                truncated,
                longitudinalObservation,
                longitudinalStatus,
                preparationStatistics,
                longitudinalBudgetObservation,
                lateralGeometryObservation);
        }
    }

    /// <summary>
    /// Non-positive deltas become zero. For example, 2,500,000 ticks at 10,000,000 Hz gives 0.25 s.
    /// </summary>
    private TimeSpan ToDuration(long timestampDelta)
    {
        if (timestampDelta <= 0)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromSeconds(timestampDelta / (double)timestampFrequency);
    }

    /// <summary>
    /// Mutable per-phase state held under the trace lock. Outcome starts as "completed", so a phase
    /// whose outcome is never set reports that, even while still open.
    /// </summary>
    private sealed class PhaseSlot
    {
        internal PhaseSlot(string name, long ordinal, long startedAt)
        {
            Name = name;
            Ordinal = ordinal;
            StartedAt = startedAt;
            Outcome = "completed";
        }

        internal string Name { get; }

        internal long Ordinal { get; }

        internal long StartedAt { get; }

        internal long EndedAt { get; set; }

        internal bool Completed { get; set; }

        internal string Outcome { get; set; }
    }

    /// <summary>
    /// Handle for one phase. Dispose completes the phase at most once through this scope, and
    /// SetOutcome after Dispose does nothing. Ignored has no owner, so both calls do nothing on it.
    /// </summary>
    internal sealed class EmPlanningPhaseScope : IDisposable
    {
        internal static readonly EmPlanningPhaseScope Ignored = new EmPlanningPhaseScope(null, -1);
        private readonly EmPlanningTrace owner;
        private readonly int index;
        private bool disposed;

        internal EmPlanningPhaseScope(EmPlanningTrace owner, int index)
        {
            this.owner = owner;
            this.index = index;
        }

        internal void SetOutcome(string outcome)
        {
            if (!disposed)
            {
                owner?.SetPhaseOutcome(index, outcome);
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            owner?.CompletePhase(index);
        }
    }
}
