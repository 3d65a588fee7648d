using System;

namespace MultiWheelC.Avoidance.GeneralAvoid;

public sealed class GaStopReviewSettings
{
    public sealed class Probe
    {
        public float XMm { get; set; } = float.NaN;
        public float YMm { get; set; } = float.NaN;
        public float ZMm { get; set; } = float.NaN;
        public float YawDegrees { get; set; } = float.NaN;
        public float HorizontalHalfAngleDegrees { get; set; } = float.NaN;
        public float VerticalHalfAngleDegrees { get; set; } = float.NaN;
    }

    public float ClusterGapMm = float.NaN;
    public float MatchToleranceMm = float.NaN;
    public float MinApproachMm = float.NaN;
    public float ApproachToleranceMm = float.NaN;
    public float EchoToleranceMm = float.NaN;
    public Probe[]? Probes;
    public int EchoMaxSkewMs;
    public int FrameMaxAgeMs;
    public int ClearFrames;
    public int ClearDurationMs;
    public float? ClearHysteresisMm;
    public float ClearRayAngleDegrees = float.NaN;
    public float ClearBehindMm = float.NaN;
    internal bool UseDirectionalEcho { get; private init; }

    internal static GaStopReviewSettings Simple() => new()
    {
        UseDirectionalEcho = true,
        ClusterGapMm = 35f,
        MatchToleranceMm = 40f,
        MinApproachMm = 20f,
        ApproachToleranceMm = 15f,
        EchoToleranceMm = 50f,
        EchoMaxSkewMs = 80,
        FrameMaxAgeMs = 200,
        ClearFrames = 2,
        ClearDurationMs = 50,
        ClearBehindMm = 100f,
        ClearRayAngleDegrees = 2f
    };

    internal GaStopReviewSettings ValidatedCopy()
    {
        Positive(ClusterGapMm, nameof(ClusterGapMm));
        Positive(MatchToleranceMm, nameof(MatchToleranceMm));
        Positive(MinApproachMm, nameof(MinApproachMm));
        Positive(ApproachToleranceMm, nameof(ApproachToleranceMm));
        Positive(EchoToleranceMm, nameof(EchoToleranceMm));
        Positive(EchoMaxSkewMs, nameof(EchoMaxSkewMs));
        Positive(FrameMaxAgeMs, nameof(FrameMaxAgeMs));
        Positive(ClearDurationMs, nameof(ClearDurationMs));
        Angle(ClearRayAngleDegrees, nameof(ClearRayAngleDegrees));
        Positive(ClearBehindMm, nameof(ClearBehindMm));
        if (ClearHysteresisMm is { } value) Positive(value, nameof(ClearHysteresisMm));
        // ClearFrames must be at least 2, so a value of 1 or 0 throws even though the other
        // integer settings only need to be positive.
        if (ClearFrames < 2) throw new ArgumentOutOfRangeException(nameof(ClearFrames));
        // With directional echo off, exactly six probes are required. A null array also throws
        // here, because null != 6 is true. With directional echo on, Probes may be null or any
        // length, but the loop below still checks every probe that is present.
        if (!UseDirectionalEcho && Probes?.Length != 6)
            throw new ArgumentException("需要按协议字节顺序配置六个探头", nameof(Probes));
        // The `?? 0` makes the loop run zero times when Probes is null.
        for (var i = 0; i < (Probes?.Length ?? 0); i++)
        {
            var probe = Probes![i];
            var name = $"{nameof(Probes)}[{i}]";
            // NaN defaults fail `float.IsFinite`, so a probe whose position or yaw was never set
            // is rejected, as is a null entry.
            if (probe is null || !float.IsFinite(probe.XMm) || !float.IsFinite(probe.YMm)
                || !float.IsFinite(probe.ZMm) || !float.IsFinite(probe.YawDegrees))
                throw new ArgumentException("需要标定探头位置和朝向", name);
            Angle(probe.HorizontalHalfAngleDegrees, name + "." + nameof(probe.HorizontalHalfAngleDegrees));
            Angle(probe.VerticalHalfAngleDegrees, name + "." + nameof(probe.VerticalHalfAngleDegrees));
        }
        // MemberwiseClone is shallow, so the copy shares the same Probes array and Probe objects
        // with this instance.
        return (GaStopReviewSettings)MemberwiseClone();
    }

    private static void Positive(float value, string name)
    {
        if (!float.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name);
    }

    private static void Angle(float value, string name)
    {
        // The condition is written as a negated range so that NaN fails, since every comparison
        // with NaN is false. The bounds are open: 0 and 90 throw, while a value such as 2 passes.
        if (!(value > 0f && value < 90f))
            throw new ArgumentOutOfRangeException(name);
    }
}
