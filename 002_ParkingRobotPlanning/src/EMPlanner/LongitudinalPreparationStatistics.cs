/*
 * Collects timing counters and an ordered, capped list of phase observations for one longitudinal
 * preparation component, then closes and checks that component's timeline. Phases are added
 * through RecordPhase, AppendPhase or Absorb, and each gets an ordinal equal to its list position.
 * The first phase whose outcome is not "completed" becomes the terminal one, and after that
 * ordinary appends throw. StartOptimizer and FinishOptimizer mark an optimizer window once each,
 * in that order, and CompleteComponent or CompleteOptimizerReturn closes the component exactly
 * once. TryValidateClosedComponentTimeline then checks the closed timeline, Snapshot copies the
 * state and Absorb merges another instance into this one.
 */
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class LongitudinalPreparationStatistics
{
    /// <summary>
    /// Upper bound on stored phases; RecordPhase, AppendPhase, Absorb and CompleteOptimizerReturn
    /// check it before adding and throw InvalidOperationException once 128 phases are held.
    /// </summary>
    private const int MaximumPhaseCount = 128;
    /// <summary>
    /// Phase observations in recording order; every append path in this class assigns an ordinal
    /// equal to the entry's index at the time it is added.
    /// </summary>
    private readonly List<LongitudinalComponentPhaseObservation> _phases = new();

    /// <summary>
    /// Ordinal of the phase that set Truncated, or -1 until such a phase is added. Absorb replaces
    /// it with the other instance's value whenever that value is 0 or more.
    /// </summary>
    internal int TruncatedPhaseOrdinal { get; set; } = -1;

    /// <summary>
    /// Name of the phase that ended the component, set when the component is closed; validation
    /// requires a recorded phase with exactly this name. Empty until closure.
    /// </summary>
    internal string TerminalPhase { get; private set; } = string.Empty;

    /// <summary>
    /// Successor skipped when the terminal phase did not complete; a null argument is stored as
    /// empty. Validation requires it to be non-blank when the terminal outcome is not "completed".
    /// </summary>
    internal string TerminalSkippedSuccessor { get; private set; } = string.Empty;

    /// <summary>
    /// Fixed by the first SetSkippedSuccessorHint call or taken from an absorbed instance; later
    /// conflicting values throw.
    /// </summary>
    internal string SkippedSuccessorHint { get; private set; } = string.Empty;

    /// <summary>
    /// Source timestamp frequency; Absorb keeps the larger of the two values instead of summing
    /// them.
    /// </summary>
    internal long TimestampFrequency { get; set; }

    /// <summary>
    /// Per-stage tick counters; Absorb adds these together, so merging several instances yields
    /// totals.
    /// </summary>
    internal long TrustRegionElapsedTicks { get; set; }

    internal long ObjectiveTermsElapsedTicks { get; set; }

    internal long CurvaturePublicationElapsedTicks { get; set; }

    internal long QpRowEmissionElapsedTicks { get; set; }

    internal long HessianFinalizeElapsedTicks { get; set; }

    internal long ConstraintFinalizeElapsedTicks { get; set; }

    internal long QpImmutableCopyElapsedTicks { get; set; }

    internal long AnchorAuditElapsedTicks { get; set; }

    internal long SpeedEnvelopeElapsedTicks { get; set; }

    internal long ScheduleTotalElapsedTicks { get; set; }

    internal long StrictReferenceElapsedTicks { get; set; }

    /// <summary>
    /// Unlike the stage counters, this and ComponentRemainingTicks are replaced by Absorb with the
    /// absorbed instance's values, so the last merged instance wins.
    /// </summary>
    internal long ComponentElapsedTicks { get; set; }

    internal long ComponentRemainingTicks { get; set; }

    /// <summary>
    /// Visit and triplet counters, summed by Absorb.
    /// </summary>
    internal int EnvelopeStationVisits { get; set; }

    internal int AffineRunVisits { get; set; }

    internal int ConstraintTripletCount { get; set; }

    /// <summary>
    /// Set whenever a non-completed phase is added and only OR-ed by Absorb; nothing in this class
    /// clears it.
    /// </summary>
    internal bool Truncated { get; set; }

    /// <summary>
    /// Optimizer window bounds as component offsets, each written at most once. StartOptimizer sets
    /// the start, FinishOptimizer sets an end no earlier than the start, and Absorb fills whichever
    /// bound is missing.
    /// </summary>
    internal TimeSpan? OptimizerStartOffset { get; private set; }

    internal TimeSpan? OptimizerEndOffset { get; private set; }

    /// <summary>
    /// Closure facts written once at completion. Actual elapsed is the end offset, overrun is the
    /// time beyond the grant (zero when within it), exclusive sum totals the "exclusive" phase
    /// durations, and unowned gap is actual minus that sum. Example: end 12 ms, grant 10 ms and
    /// exclusive phases totalling 9 ms give overrun 2 ms and gap 3 ms.
    /// </summary>
    internal TimeSpan? ComponentActualElapsed { get; private set; }

    internal TimeSpan? ComponentOverrun { get; private set; }

    internal TimeSpan? ComponentExclusiveSum { get; private set; }

    internal TimeSpan? ComponentUnownedGap { get; private set; }

    /// <summary>
    /// Tells an explicitly set empty hint apart from no hint, so a later non-empty hint conflicts
    /// with an earlier empty one.
    /// </summary>
    private bool SkippedSuccessorHintSet { get; set; }

    /// <summary>
    /// Read-only wrapper over the live list: callers see later additions but cannot add through it.
    /// </summary>
    internal IReadOnlyList<LongitudinalComponentPhaseObservation> Phases => _phases.AsReadOnly();

    /// <summary>
    /// Renumbers the incoming observation to the next position, discarding its original ordinal;
    /// capacity and terminal rules come from AddPhaseObservation.
    /// </summary>
    internal void AppendPhase(LongitudinalComponentPhaseObservation phase)
    {
        AddPhaseObservation(phase.WithOrdinal(_phases.Count));
    }

    /// <summary>
    /// Null input is a no-op. Phases are appended one at a time, so a throw partway through leaves
    /// the earlier ones added.
    /// </summary>
    internal void AppendPhases(IReadOnlyList<LongitudinalComponentPhaseObservation>? phases)
    {
        if (phases is null)
        {
            return;
        }

        foreach (LongitudinalComponentPhaseObservation phase in phases)
        {
            AppendPhase(phase);
        }
    }

    /// <summary>
    /// Builds a component-relative phase from raw timestamps. Duration is the timestamp difference
    /// divided by the deadline's frequency, clamped to zero if the end precedes the start. Example:
    /// frequency 10,000,000, start 1,000 and end 21,000 give 20,000 / 10,000,000 = 0.002 s. The end
    /// offset is the converted start plus this duration, not a conversion of endTimestamp.
    /// </summary>
    internal void RecordPhase(
        string name,
        long startTimestamp,
        long endTimestamp,
        string outcome,
        string scope,
        int visitCount,
        LongitudinalComponentDeadline deadline)
    {
        if (deadline is null)
        {
            throw new ArgumentNullException(nameof(deadline));
        }

        // Same capacity and single-terminal checks as AddPhaseObservation, needed here because
        // this overload adds to the list directly.
        if (_phases.Count >= MaximumPhaseCount)
        {
            throw new InvalidOperationException(
                "Longitudinal preparation phase capacity has been exceeded.");
        }

        if (TryGetTerminal(_phases, out _))
        {
            throw new InvalidOperationException(
                "A terminal preparation phase has already been recorded.");
        }

        TimeSpan start = deadline.ToComponentOffset(startTimestamp);
        TimeSpan elapsed = TimeSpan.FromSeconds(
            (double)(endTimestamp - startTimestamp) / deadline.TimestampFrequency);
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        TimeSpan end = start + elapsed;
        var phase = new LongitudinalComponentPhaseObservation(
            name,
            _phases.Count,
            start,
            elapsed,
            end,
            outcome,
            scope,
            visitCount);
        _phases.Add(phase);
        // A non-completed outcome makes this the terminal phase, which blocks later RecordPhase,
        // AppendPhase and Absorb phase additions.
        if (phase.Outcome != "completed")
        {
            Truncated = true;
            TruncatedPhaseOrdinal = (int)phase.Ordinal;
        }
    }

    /// <summary>
    /// Offset-based overload: duration is endOffset minus startOffset. An end before the start
    /// throws instead of being clamped as in the timestamp overload.
    /// </summary>
    internal void RecordPhase(
        string name,
        TimeSpan startOffset,
        TimeSpan endOffset,
        string outcome,
        string scope,
        int visitCount)
    {
        if (endOffset < startOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(endOffset));
        }

        var phase = new LongitudinalComponentPhaseObservation(
            name,
            _phases.Count,
            startOffset,
            endOffset - startOffset,
            endOffset,
            outcome,
            scope,
            visitCount);
        AddPhaseObservation(phase);
    }

    /// <summary>
    /// Must run once, before FinishOptimizer; a second call throws instead of moving the boundary.
    /// </summary>
    internal void StartOptimizer(long timestamp, LongitudinalComponentDeadline deadline)
    {
        if (deadline is null)
        {
            throw new ArgumentNullException(nameof(deadline));
        }

        if (OptimizerStartOffset.HasValue)
        {
            throw new InvalidOperationException(
                "Optimizer start boundary is already set.");
        }

        OptimizerStartOffset = deadline.ToComponentOffset(timestamp);
    }

    /// <summary>
    /// Requires a prior StartOptimizer, may run only once, and rejects an end offset earlier than
    /// the recorded start.
    /// </summary>
    internal void FinishOptimizer(long timestamp, LongitudinalComponentDeadline deadline)
    {
        if (deadline is null)
        {
            throw new ArgumentNullException(nameof(deadline));
        }

        if (OptimizerEndOffset.HasValue)
        {
            throw new InvalidOperationException(
                "Optimizer end boundary is already set.");
        }

        if (!OptimizerStartOffset.HasValue)
        {
            throw new InvalidOperationException(
                "Optimizer end requires a recorded start boundary.");
        }

        TimeSpan end = deadline.ToComponentOffset(timestamp);
        if (end < OptimizerStartOffset.Value)
        {
            throw new ArgumentOutOfRangeException(nameof(timestamp));
        }

        OptimizerEndOffset = end;
    }

    /// <summary>
    /// Converts the end timestamp through the deadline and uses the deadline's observation grant,
    /// then defers to the offset overload for every check.
    /// </summary>
    internal void CompleteComponent(
        long endTimestamp,
        LongitudinalComponentDeadline deadline,
        string terminalPhase,
        string terminalSkippedSuccessor)
    {
        if (deadline is null)
        {
            throw new ArgumentNullException(nameof(deadline));
        }

        CompleteComponent(
            deadline.ToComponentOffset(endTimestamp),
            deadline.ComponentGrantForObservation,
            terminalPhase,
            terminalSkippedSuccessor);
    }

    /// <summary>
    /// Closes the component once; a second call, or a later CompleteOptimizerReturn, throws because
    /// ComponentActualElapsed is already set. Negative offsets or grants and a blank terminal name
    /// are rejected before any state changes.
    /// </summary>
    internal void CompleteComponent(
        TimeSpan actualEndOffset,
        TimeSpan componentGrant,
        string terminalPhase,
        string terminalSkippedSuccessor)
    {
        if (ComponentActualElapsed.HasValue)
        {
            throw new InvalidOperationException(
                "The component boundary is already complete.");
        }

        if (actualEndOffset < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(actualEndOffset));
        }

        if (componentGrant < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(componentGrant));
        }

        if (string.IsNullOrWhiteSpace(terminalPhase))
        {
            throw new ArgumentException(
                "A terminal phase is required.",
                nameof(terminalPhase));
        }

        // Only phases whose scope is exactly "exclusive" count. Time in phases with any other
        // scope is left out of the sum and so appears in the unowned gap.
        TimeSpan exclusiveSum = TimeSpan.Zero;
        for (int i = 0; i < _phases.Count; i++)
        {
            if (_phases[i].Scope == "exclusive")
            {
                exclusiveSum += _phases[i].Elapsed;
            }
        }

        ComponentActualElapsed = actualEndOffset;
        ComponentOverrun = actualEndOffset > componentGrant
            ? actualEndOffset - componentGrant
            : TimeSpan.Zero;
        ComponentExclusiveSum = exclusiveSum;
        // Negative when the exclusive phases together exceed the actual end.
        ComponentUnownedGap = actualEndOffset - exclusiveSum;
        TerminalPhase = terminalPhase;
        TerminalSkippedSuccessor = terminalSkippedSuccessor ?? string.Empty;
    }

    /// <summary>
    /// Appends an exclusive "optimizer-return" phase from optimizerEndOffset to
    /// actualReturnEndOffset, then closes the component at the return end. With no terminal yet,
    /// the phase takes returnOutcome and goes through AddPhaseObservation, so a non-completed
    /// outcome makes it the terminal. With a terminal already present, it is added as completed
    /// straight to the list, bypassing the terminal rule, and the earlier terminal's name becomes
    /// the component's terminal phase.
    /// </summary>
    internal void CompleteOptimizerReturn(
        TimeSpan optimizerEndOffset,
        TimeSpan actualReturnEndOffset,
        TimeSpan componentGrant,
        string returnOutcome,
        string skippedSuccessor)
    {
        if (ComponentActualElapsed.HasValue)
        {
            throw new InvalidOperationException(
                "The component boundary is already complete.");
        }

        // Repeated here because the direct add below skips AddPhaseObservation's capacity check.
        if (_phases.Count >= MaximumPhaseCount)
        {
            throw new InvalidOperationException(
                "Longitudinal preparation phase capacity has been exceeded.");
        }

        _ = TryGetTerminal(_phases, out LongitudinalComponentPhaseObservation? optimizerTerminal);
        var optimizerReturn = new LongitudinalComponentPhaseObservation(
            "optimizer-return",
            _phases.Count,
            optimizerEndOffset,
            actualReturnEndOffset - optimizerEndOffset,
            actualReturnEndOffset,
            optimizerTerminal is null ? returnOutcome : "completed",
            "exclusive",
            1);
        if (optimizerTerminal is null)
        {
            AddPhaseObservation(optimizerReturn);
        }
        else
        {
            _phases.Add(optimizerReturn);
        }

        CompleteComponent(
            actualReturnEndOffset,
            componentGrant,
            optimizerTerminal?.Name ?? optimizerReturn.Name,
            skippedSuccessor);
    }

    /// <summary>
    /// The first call fixes the hint, with null stored as empty; repeating the same value is a
    /// no-op and a different value throws. Example: after "stop", a call with null throws because
    /// empty differs from "stop".
    /// </summary>
    internal void SetSkippedSuccessorHint(string? hint)
    {
        string value = hint ?? string.Empty;
        if (SkippedSuccessorHintSet)
        {
            if (SkippedSuccessorHint != value)
            {
                throw new InvalidOperationException(
                    "Conflicting skipped-successor hint was set.");
            }

            return;
        }

        SkippedSuccessorHint = value;
        SkippedSuccessorHintSet = true;
    }

    /// <summary>
    /// Checks a closed component's timeline and returns false with the first failing reason; it
    /// neither throws nor changes state. Every comparison uses a tolerance that
    /// LongitudinalTimingTickMath derives from the given frequency.
    /// </summary>
    internal bool TryValidateClosedComponentTimeline(
        long timestampFrequency,
        out string failure)
    {
        failure = string.Empty;
        if (timestampFrequency <= 0L)
        {
            failure = "A positive timestamp frequency is required.";
            return false;
        }

        if (!ComponentActualElapsed.HasValue ||
            !ComponentExclusiveSum.HasValue ||
            !ComponentUnownedGap.HasValue)
        {
            failure = "The component boundary has not been completed.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(TerminalPhase))
        {
            failure = "A terminal phase is required.";
            return false;
        }

        TimeSpan oneTick = TimeSpan.FromTicks(LongitudinalTimingTickMath.AllowedTimeSpanTicks(timestampFrequency));
        // Actual elapsed must equal exclusive sum plus unowned gap within tolerance; values merged
        // by Absorb from different instances can break this.
        TimeSpan residual =
            ComponentActualElapsed.Value -
            ComponentExclusiveSum.Value -
            ComponentUnownedGap.Value;
        if (residual > oneTick || residual < -oneTick)
        {
            failure = "Component closure residual exceeds one source tick.";
            return false;
        }

        bool optimizerStart = OptimizerStartOffset.HasValue;
        bool optimizerEnd = OptimizerEndOffset.HasValue;
        if (optimizerStart != optimizerEnd)
        {
            failure = "Optimizer start and end boundaries must be paired.";
            return false;
        }

        // Without an optimizer window, exclusive phases must own all of the elapsed time, so the
        // gap itself must be within tolerance.
        if (!optimizerStart)
        {
            if (ComponentUnownedGap.Value > oneTick ||
                ComponentUnownedGap.Value < -oneTick)
            {
                failure = "Component unowned gap exceeds one source tick.";
                return false;
            }
        }
        else
        {
            // With an optimizer window, measures how much of it the exclusive phases cover,
            // clipping each phase to the window. Example: window 10–50 ms with exclusive phases
            // 0–20 ms and 40–60 ms covers 10 + 10 = 20 ms, leaving an optimizer residual of 20 ms.
            // The unowned gap must then be at least 20 ms minus tolerance, because the uncovered
            // optimizer time has to be part of it.
            long optimizerSpan =
                OptimizerEndOffset!.Value.Ticks -
                OptimizerStartOffset!.Value.Ticks;
            long covered = 0L;
            for (int i = 0; i < _phases.Count; i++)
            {
                LongitudinalComponentPhaseObservation phase = _phases[i];
                if (string.Equals(phase.Scope, "exclusive", StringComparison.Ordinal))
                {
                    long phaseStart = Math.Max(
                        OptimizerStartOffset.Value.Ticks,
                        phase.ComponentStartOffset.Ticks);
                    long phaseEnd = Math.Min(
                        OptimizerEndOffset.Value.Ticks,
                        phase.ComponentEndOffset.Ticks);
                    if (phaseEnd > phaseStart)
                    {
                        covered += phaseEnd - phaseStart;
                    }
                }
            }

            TimeSpan optimizerResidual = TimeSpan.FromTicks(optimizerSpan - covered);
            if (optimizerResidual < -oneTick)
            {
                failure = "Optimizer residual is materially negative.";
                return false;
            }

            if (ComponentUnownedGap.Value - optimizerResidual < -oneTick)
            {
                failure =
                    "Component unowned gap is smaller than the optimizer residual.";
                return false;
            }
        }

        // Walks all phases in order. The terminal is the last phase whose name matches
        // TerminalPhase, whatever its scope. The first exclusive phase must start at offset zero
        // or earlier, and each later exclusive phase must start no earlier than the previous one
        // ends.
        LongitudinalComponentPhaseObservation? terminal = null;
        LongitudinalComponentPhaseObservation? last = null;
        for (int i = 0; i < _phases.Count; i++)
        {
            LongitudinalComponentPhaseObservation phase = _phases[i];
            if (string.Equals(phase.Name, TerminalPhase, StringComparison.Ordinal))
            {
                terminal = phase;
            }

            if (!string.Equals(phase.Scope, "exclusive", StringComparison.Ordinal))
            {
                continue;
            }

            if (last is null)
            {
                if (phase.ComponentStartOffset > TimeSpan.Zero)
                {
                    failure =
                        "The first component-exclusive phase must start at zero.";
                    return false;
                }
            }
            else if (phase.ComponentStartOffset < last.ComponentEndOffset)
            {
                failure = "Component-exclusive phases overlap.";
                return false;
            }

            last = phase;
        }

        if (last is null)
        {
            failure = "The component timeline has no exclusive phase.";
            return false;
        }

        // The final exclusive phase must end at the actual component end within tolerance.
        TimeSpan lastEndGap =
            ComponentActualElapsed.Value - last.ComponentEndOffset;
        if (lastEndGap > oneTick || lastEndGap < -oneTick)
        {
            failure =
                "The last component-exclusive phase does not close at the actual endpoint.";
            return false;
        }

        if (terminal is null)
        {
            failure = "The terminal phase does not exist in the component timeline.";
            return false;
        }

        // Outcome is compared with the exact string "completed", so any other outcome counts as a
        // timeout or cancellation.
        if (terminal.Outcome != "completed" &&
            string.IsNullOrWhiteSpace(TerminalSkippedSuccessor))
        {
            failure =
                "A timeout or cancelled terminal must name the skipped successor.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds an independent instance with the same values and a new phase list renumbered from
    /// zero, so later additions here do not reach the snapshot. Private setters are reachable
    /// because the initializer runs inside the class.
    /// </summary>
    internal LongitudinalPreparationStatistics Snapshot()
    {
        return new LongitudinalPreparationStatistics
        {
            TimestampFrequency = TimestampFrequency,
            TrustRegionElapsedTicks = TrustRegionElapsedTicks,
            ObjectiveTermsElapsedTicks = ObjectiveTermsElapsedTicks,
            CurvaturePublicationElapsedTicks = CurvaturePublicationElapsedTicks,
            QpRowEmissionElapsedTicks = QpRowEmissionElapsedTicks,
            HessianFinalizeElapsedTicks = HessianFinalizeElapsedTicks,
            ConstraintFinalizeElapsedTicks = ConstraintFinalizeElapsedTicks,
            QpImmutableCopyElapsedTicks = QpImmutableCopyElapsedTicks,
            AnchorAuditElapsedTicks = AnchorAuditElapsedTicks,
            SpeedEnvelopeElapsedTicks = SpeedEnvelopeElapsedTicks,
            ScheduleTotalElapsedTicks = ScheduleTotalElapsedTicks,
            StrictReferenceElapsedTicks = StrictReferenceElapsedTicks,
            ComponentElapsedTicks = ComponentElapsedTicks,
            ComponentRemainingTicks = ComponentRemainingTicks,
            EnvelopeStationVisits = EnvelopeStationVisits,
            AffineRunVisits = AffineRunVisits,
            ConstraintTripletCount = ConstraintTripletCount,
            Truncated = Truncated,
            TruncatedPhaseOrdinal = TruncatedPhaseOrdinal,
            OptimizerStartOffset = OptimizerStartOffset,
            OptimizerEndOffset = OptimizerEndOffset,
            ComponentActualElapsed = ComponentActualElapsed,
            ComponentOverrun = ComponentOverrun,
            ComponentExclusiveSum = ComponentExclusiveSum,
            ComponentUnownedGap = ComponentUnownedGap,
            TerminalPhase = TerminalPhase,
            TerminalSkippedSuccessor = TerminalSkippedSuccessor,
            SkippedSuccessorHint = SkippedSuccessorHint,
            SkippedSuccessorHintSet = SkippedSuccessorHintSet,
            PhasesPrivate = CopyPhases(_phases, 0L)
        };
    }

    /// <summary>
    /// Merges another instance into this one. Stage ticks, visits and triplets add up, frequency
    /// takes the maximum, component elapsed and remaining ticks are replaced, and Truncated is
    /// OR-ed. Optimizer bounds, closure facts, terminal texts and the hint are filled when absent
    /// and throw when the two sides differ. The other instance's phases are appended last with new
    /// ordinals, so if this instance already holds a terminal phase, that step throws after the
    /// other fields are merged.
    /// </summary>
    internal void Absorb(LongitudinalPreparationStatistics? other)
    {
        if (other is null)
        {
            return;
        }

        TimestampFrequency = Math.Max(TimestampFrequency, other.TimestampFrequency);
        TrustRegionElapsedTicks += other.TrustRegionElapsedTicks;
        ObjectiveTermsElapsedTicks += other.ObjectiveTermsElapsedTicks;
        CurvaturePublicationElapsedTicks += other.CurvaturePublicationElapsedTicks;
        QpRowEmissionElapsedTicks += other.QpRowEmissionElapsedTicks;
        HessianFinalizeElapsedTicks += other.HessianFinalizeElapsedTicks;
        ConstraintFinalizeElapsedTicks += other.ConstraintFinalizeElapsedTicks;
        QpImmutableCopyElapsedTicks += other.QpImmutableCopyElapsedTicks;
        AnchorAuditElapsedTicks += other.AnchorAuditElapsedTicks;
        SpeedEnvelopeElapsedTicks += other.SpeedEnvelopeElapsedTicks;
        ScheduleTotalElapsedTicks += other.ScheduleTotalElapsedTicks;
        StrictReferenceElapsedTicks += other.StrictReferenceElapsedTicks;
        ComponentElapsedTicks = other.ComponentElapsedTicks;
        ComponentRemainingTicks = other.ComponentRemainingTicks;
        EnvelopeStationVisits += other.EnvelopeStationVisits;
        AffineRunVisits += other.AffineRunVisits;
        ConstraintTripletCount += other.ConstraintTripletCount;
        Truncated |= other.Truncated;
        // Taken as-is from the other instance, where it counted positions in that instance's own
        // list.
        if (other.TruncatedPhaseOrdinal >= 0)
        {
            TruncatedPhaseOrdinal = other.TruncatedPhaseOrdinal;
        }

        AbsorbOptimizerBoundary(
            other.OptimizerStartOffset,
            $"{nameof(OptimizerStartOffset)}");
        AbsorbOptimizerBoundary(
            other.OptimizerEndOffset,
            $"{nameof(OptimizerEndOffset)}");
        ComponentActualElapsed = AbsorbNullable(
            ComponentActualElapsed,
            other.ComponentActualElapsed,
            $"{nameof(ComponentActualElapsed)}");
        ComponentOverrun = AbsorbNullable(
            ComponentOverrun,
            other.ComponentOverrun,
            $"{nameof(ComponentOverrun)}");
        ComponentExclusiveSum = AbsorbNullable(
            ComponentExclusiveSum,
            other.ComponentExclusiveSum,
            $"{nameof(ComponentExclusiveSum)}");
        ComponentUnownedGap = AbsorbNullable(
            ComponentUnownedGap,
            other.ComponentUnownedGap,
            $"{nameof(ComponentUnownedGap)}");
        TerminalPhase = AbsorbText(
            TerminalPhase,
            other.TerminalPhase,
            $"{nameof(TerminalPhase)}");
        TerminalSkippedSuccessor = AbsorbText(
            TerminalSkippedSuccessor,
            other.TerminalSkippedSuccessor,
            $"{nameof(TerminalSkippedSuccessor)}");
        if (other.SkippedSuccessorHintSet)
        {
            if (SkippedSuccessorHintSet &&
                SkippedSuccessorHint != other.SkippedSuccessorHint)
            {
                throw new InvalidOperationException(
                    "Conflicting skipped-successor hint was absorbed.");
            }

            SkippedSuccessorHint = other.SkippedSuccessorHint;
            SkippedSuccessorHintSet = true;
        }

        foreach (LongitudinalComponentPhaseObservation phase in other._phases)
        {
            AddPhaseObservation(phase.WithOrdinal(_phases.Count));
        }
    }

    /// <summary>
    /// Picks the start or end property by comparing name with nameof(OptimizerStartOffset); any
    /// other name targets the end boundary.
    /// </summary>
    private void AbsorbOptimizerBoundary(TimeSpan? value, string name)
    {
        if (!value.HasValue)
        {
            return;
        }

        TimeSpan? target = name == nameof(OptimizerStartOffset)
            ? OptimizerStartOffset
            : OptimizerEndOffset;
        if (target.HasValue && target.Value != value.Value)
        {
            throw new InvalidOperationException(
                $"Conflicting optimizer boundary was absorbed: {name}");
        }

        if (name == nameof(OptimizerStartOffset))
        {
            OptimizerStartOffset = value;
        }
        else
        {
            OptimizerEndOffset = value;
        }
    }

    /// <summary>
    /// A null other keeps current, an absent or equal current takes other, and two different values
    /// throw.
    /// </summary>
    private static TimeSpan? AbsorbNullable(
        TimeSpan? current,
        TimeSpan? other,
        string name)
    {
        if (!other.HasValue)
        {
            return current;
        }

        if (current.HasValue && current.Value != other.Value)
        {
            throw new InvalidOperationException(
                $"Conflicting component closure fact was absorbed: {name}");
        }

        return other;
    }

    /// <summary>
    /// A null or empty other keeps current, an empty current accepts other, and two different
    /// non-empty texts throw.
    /// </summary>
    private static string AbsorbText(string current, string other, string name)
    {
        if (string.IsNullOrEmpty(other))
        {
            return current;
        }

        if (!string.IsNullOrEmpty(current) && current != other)
        {
            throw new InvalidOperationException(
                $"Conflicting component closure text was absorbed: {name}");
        }

        return other;
    }

    /// <summary>
    /// The setter serves Snapshot's initializer. It replaces the contents of the existing list, not
    /// the list object, and null leaves it empty.
    /// </summary>
    private List<LongitudinalComponentPhaseObservation> PhasesPrivate
    {
        get => _phases;
        set
        {
            _phases.Clear();
            if (value is not null)
            {
                _phases.AddRange(value);
            }
        }
    }

    /// <summary>
    /// Copies into a new list, numbering ordinals consecutively from firstOrdinal.
    /// </summary>
    private static List<LongitudinalComponentPhaseObservation> CopyPhases(
        IReadOnlyList<LongitudinalComponentPhaseObservation> source,
        long firstOrdinal)
    {
        var result = new List<LongitudinalComponentPhaseObservation>(source.Count);
        foreach (LongitudinalComponentPhaseObservation phase in source)
        {
            result.Add(phase.WithOrdinal(firstOrdinal + result.Count));
        }

        return result;
    }

    /// <summary>
    /// Shared append rule: reject past capacity or once a terminal phase exists, then mark the
    /// component truncated when this phase did not complete.
    /// </summary>
    private void AddPhaseObservation(LongitudinalComponentPhaseObservation phase)
    {
        if (_phases.Count >= MaximumPhaseCount)
        {
            throw new InvalidOperationException(
                "Longitudinal preparation phase capacity has been exceeded.");
        }

        if (TryGetTerminal(_phases, out _))
        {
            throw new InvalidOperationException(
                "A terminal preparation phase has already been recorded.");
        }

        _phases.Add(phase);
        if (phase.Outcome != "completed")
        {
            Truncated = true;
            TruncatedPhaseOrdinal = (int)phase.Ordinal;
        }
    }

    /// <summary>
    /// Scans from the end for the latest phase whose outcome is not "completed". Returns false with
    /// null when the list is empty or every phase completed.
    /// </summary>
    private static bool TryGetTerminal(
        IReadOnlyList<LongitudinalComponentPhaseObservation> phases,
        out LongitudinalComponentPhaseObservation? terminal)
    {
        for (int i = phases.Count - 1; i >= 0; i--)
        {
            if (phases[i].Outcome != "completed")
            {
                terminal = phases[i];
                return true;
            }
        }

        terminal = null;
        return false;
    }
}
