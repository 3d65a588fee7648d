/*
 * Holds one two-leg detection snapshot: a detection pose in world coordinates, two points in that
 * pose's local frame, a shared radius and a diagnostic. A null diagnostic is stored as an empty
 * string.
 */
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

public sealed class TwoLegProjectionInput
{
    public TwoLegProjectionInput(bool hasDetection, float detectionWorldX, float detectionWorldY,
        double detectionHeadingRadians, float firstLocalX, float firstLocalY,
        float secondLocalX, float secondLocalY, float radiusMm, string diagnostic = null)
    {
        HasDetection = hasDetection;
        DetectionWorldX = detectionWorldX;
        DetectionWorldY = detectionWorldY;
        DetectionHeadingRadians = detectionHeadingRadians;
        FirstLocalX = firstLocalX;
        FirstLocalY = firstLocalY;
        SecondLocalX = secondLocalX;
        SecondLocalY = secondLocalY;
        RadiusMm = radiusMm;
        Diagnostic = diagnostic ?? string.Empty;
    }

    public bool HasDetection { get; }
    public float DetectionWorldX { get; }
    public float DetectionWorldY { get; }
    public double DetectionHeadingRadians { get; }
    public float FirstLocalX { get; }
    public float FirstLocalY { get; }
    public float SecondLocalX { get; }
    public float SecondLocalY { get; }
    public float RadiusMm { get; }
    public string Diagnostic { get; }

    public bool IsValid
    {
        get
        {
            // Without a detection the snapshot is valid whatever its numbers. With one, every
            // coordinate, the heading and the radius must be finite, and the radius may be zero
            // but not negative. The projector tests HasDetection first, so it only relies on the
            // second branch.
            return !HasDetection
                || (NumericGuard.IsFinite(DetectionWorldX) && NumericGuard.IsFinite(DetectionWorldY)
                    && NumericGuard.IsFinite(DetectionHeadingRadians)
                    && NumericGuard.IsFinite(FirstLocalX) && NumericGuard.IsFinite(FirstLocalY)
                    && NumericGuard.IsFinite(SecondLocalX) && NumericGuard.IsFinite(SecondLocalY)
                    && NumericGuard.IsFinite(RadiusMm) && RadiusMm >= 0);
        }
    }
}
