/*
 * Holds three records for the deterministic reference speed build: a set of settable diagnostic
 * counters, a validated station-pair intent for a peak search, and a certificate that hands back a
 * stored phase list for one rising span. The intent and the certificate keep speeds as raw
 * IEEE-754 bit patterns, so the certificate's lookup succeeds only for the same station indices
 * and bit-identical speeds. Both check their inputs in the constructor and throw ArgumentException
 * on any violation, so every instance satisfies the stated index-ordering and speed-sign rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Parameter-free horizon diagnostics accepted by the deterministic reference
/// build.
/// </summary>
internal sealed class DeterministicReferenceBuildStatistics
{
    /// <summary>
    /// Plain settable values with no checks or synchronization; every member starts at zero except
    /// OwnershipRecoveryRetainedProbeIndex.
    /// </summary>
    internal int PeakProbeCount { get; set; }

    internal int EnvelopeSegmentCount { get; set; }

    internal int EnvelopeCrossingCount { get; set; }

    internal int ContinuousValidationCount { get; set; }

    internal int RequiredStationTraversalCount { get; set; }

    internal int RequiredStationVisitCount { get; set; }

    internal int BoundaryInversionCount { get; set; }

    internal int BoundaryBisectionIterationCount { get; set; }

    internal int StructuredRepairCount { get; set; }

    internal int RightAlignedRisingSpanOverrideCount { get; set; }

    internal int FullCandidateBuildCount { get; set; }

    internal int TerminalEnvelopeRepairProbeCount { get; set; }

    internal int TerminalEnvelopeRepairPostSearchFullBuildCount { get; set; }

    internal int TerminalEnvelopeRepairPostSearchNormalizationCount { get; set; }

    internal double TerminalEnvelopeRepairRetainedEntrySpeedMetersPerSecond { get; set; }

    internal int OwnershipRecoveryAttemptCount { get; set; }

    internal int OwnershipRecoverySynthesizedProbeCount { get; set; }

    internal int OwnershipRecoveryExactDynamicsRejectCount { get; set; }

    internal int OwnershipRecoveryFullValidationCount { get; set; }

    internal int OwnershipRecoverySkippedDuplicateProbeCount { get; set; }

    internal double OwnershipRecoveryRetainedEntrySpeedMetersPerSecond { get; set; }

    /// <summary>
    /// Starts at -1 rather than zero, unlike every other member.
    /// </summary>
    internal int OwnershipRecoveryRetainedProbeIndex { get; set; } = -1;
}

/// <summary>
/// A parameter-free structural authority used only by the horizon builder's
/// scalar peak search. It identifies a station pair and fixed immediate-entry
/// speed whose configured peak locally exceeds both endpoint speeds; it
/// deliberately contains neither a speed threshold nor a tuned magnitude.
/// </summary>
internal sealed class RetainedPeakAuthorityIntent
{
    internal RetainedPeakAuthorityIntent(
        int leftStationIndex,
        int rightStationIndex,
        double fixedStartSpeed,
        double peakSpeed)
    {
        // Requires 0 ≤ left < right and a finite, non-negative start speed strictly below a finite
        // peak; equality is excluded, so a flat pair is rejected.
        if (leftStationIndex < 0 ||
            rightStationIndex <= leftStationIndex ||
            !IsFinite(fixedStartSpeed) ||
            fixedStartSpeed < 0.0 ||
            !IsFinite(peakSpeed) ||
            peakSpeed <= fixedStartSpeed)
        {
            throw new ArgumentException("Retained-peak authority intent inputs are invalid.");
        }

        LeftStationIndex = leftStationIndex;
        RightStationIndex = rightStationIndex;
        // Speeds are kept as exact bit patterns; only PeakSpeed is decoded back, while the start
        // speed is exposed only as bits.
        FixedStartSpeedBits = BitConverter.DoubleToInt64Bits(fixedStartSpeed);
        PeakSpeedBits = BitConverter.DoubleToInt64Bits(peakSpeed);
    }

    internal int LeftStationIndex { get; }

    internal int RightStationIndex { get; }

    internal long FixedStartSpeedBits { get; }

    internal long PeakSpeedBits { get; }

    internal double PeakSpeed => BitConverter.Int64BitsToDouble(PeakSpeedBits);

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

/// <summary>
/// Exact motion witness for one prefix-valid retained rising span. It never
/// enters entry identity, remainder planning, state classification, terminal
/// attainability, or action authority; it supplies only the already committed
/// common-prefix remainder to the immediate recovery's suffix proof.
/// </summary>
internal sealed class RightAlignedRisingSpanCertificate
{
    private readonly IReadOnlyList<BoundedJerkMotionPhase> _motion;

    internal RightAlignedRisingSpanCertificate(
        int leftStationIndex,
        int rightStationIndex,
        double leftSpeed,
        double rightSpeed,
        IReadOnlyList<BoundedJerkMotionPhase> motion)
    {
        // Stricter than the intent: the left speed must be strictly positive, the right speed
        // strictly larger, and the motion non-empty.
        if (leftStationIndex < 0 ||
            rightStationIndex <= leftStationIndex ||
            !IsFinite(leftSpeed) ||
            leftSpeed <= 0.0 ||
            !IsFinite(rightSpeed) ||
            rightSpeed <= leftSpeed ||
            motion == null ||
            motion.Count == 0)
        {
            throw new ArgumentException("Right-aligned rising-span certificate inputs are invalid.");
        }

        // Each phase must have finite jerk and a positive finite duration; phases are copied into
        // a private array wrapped read-only, so later changes to the caller's list cannot alter
        // the stored motion.
        var copy = new BoundedJerkMotionPhase[motion.Count];
        for (var index = 0; index < copy.Length; index++)
        {
            var phase = motion[index];
            if (!IsFinite(phase.JerkMetersPerSecondCubed) ||
                !IsFinite(phase.DurationSeconds) ||
                phase.DurationSeconds <= 0.0)
            {
                throw new ArgumentException("Right-aligned rising-span certificate motion is invalid.");
            }

            copy[index] = phase;
        }

        LeftStationIndex = leftStationIndex;
        RightStationIndex = rightStationIndex;
        LeftSpeedBits = BitConverter.DoubleToInt64Bits(leftSpeed);
        RightSpeedBits = BitConverter.DoubleToInt64Bits(rightSpeed);
        _motion = new ReadOnlyCollection<BoundedJerkMotionPhase>(copy);
    }

    internal int LeftStationIndex { get; }

    internal int RightStationIndex { get; }

    internal long LeftSpeedBits { get; }

    internal long RightSpeedBits { get; }

    /// <summary>
    /// Returns the stored motion only when both station indices match and both speeds are
    /// bit-identical; a speed differing only in its last bit fails. A station mismatch is reported
    /// before a speed mismatch.
    /// </summary>
    internal bool TryGetMotion(
        int leftStationIndex,
        int rightStationIndex,
        double leftSpeed,
        double rightSpeed,
        out IReadOnlyList<BoundedJerkMotionPhase> motion,
        out string failureReason)
    {
        motion = null!;
        failureReason = string.Empty;
        if (leftStationIndex != LeftStationIndex || rightStationIndex != RightStationIndex)
        {
            failureReason = "The right-aligned rising-span certificate station pair does not match.";
            return false;
        }

        if (BitConverter.DoubleToInt64Bits(leftSpeed) != LeftSpeedBits ||
            BitConverter.DoubleToInt64Bits(rightSpeed) != RightSpeedBits)
        {
            failureReason = "The right-aligned rising-span certificate speed bits do not match.";
            return false;
        }

        motion = _motion;
        return true;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
