/*
 * Plain immutable holders for three plotted series: lateral offset against path position, path
 * position against time from start, and signed longitudinal velocity against time from start. Each
 * constructor stores its arguments unchanged.
 */
namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// No range or NaN checks are made, so callers must filter values before plotting.
    /// </summary>
    public sealed class TrajectoryObservationLsSample
    {
        public TrajectoryObservationLsSample(double pathS, double lateralOffset)
        {
            PathS = pathS;
            LateralOffset = lateralOffset;
        }

        public double PathS { get; }
        public double LateralOffset { get; }
    }

    public sealed class TrajectoryObservationStSample
    {
        public TrajectoryObservationStSample(double timeFromStart, double pathS)
        {
            TimeFromStart = timeFromStart;
            PathS = pathS;
        }

        public double TimeFromStart { get; }
        public double PathS { get; }
    }

    public sealed class TrajectoryObservationSpeedSample
    {
        public TrajectoryObservationSpeedSample(
            double timeFromStart,
            double signedLongitudinalVelocity)
        {
            TimeFromStart = timeFromStart;
            SignedLongitudinalVelocity = signedLongitudinalVelocity;
        }

        public double TimeFromStart { get; }
        public double SignedLongitudinalVelocity { get; }
    }
}
