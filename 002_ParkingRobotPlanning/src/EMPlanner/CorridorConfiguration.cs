/*
 * Holds corridor sampling, lateral-offset, clearance-reserve and collision-step settings as
 * mutable properties. Copy gives an independent instance, so a caller can change one without
 * changing the other.
 */
namespace ParkingRobot.Planning.EMPlanner;

public sealed class CorridorConfiguration
{
    public double LongitudinalSampleSpacingMeters { get; set; }
    public double LateralSampleSpacingMeters { get; set; }
    public double MaximumLateralOffsetMeters { get; set; }
    public double AdditionalClearanceReserveMeters { get; set; }
    public double MaximumCollisionCheckStepMeters { get; set; }

    /// <summary>
    /// Copies the five properties one by one; a new property left out here would come back as zero
    /// in every copy.
    /// </summary>
    internal CorridorConfiguration Copy() =>
        new CorridorConfiguration {
            LongitudinalSampleSpacingMeters = LongitudinalSampleSpacingMeters,
            LateralSampleSpacingMeters = LateralSampleSpacingMeters,
            MaximumLateralOffsetMeters = MaximumLateralOffsetMeters,
            AdditionalClearanceReserveMeters = AdditionalClearanceReserveMeters,
            MaximumCollisionCheckStepMeters = MaximumCollisionCheckStepMeters
        };
}
