/*
 * Builds the status text for the observation view, and every variant opens with the observe-only
 * line. When there is no observation or selected point, the text says so. Otherwise it shows the
 * point's time, path S, signed speed and yaw rate to two decimals in invariant culture; for
 * example, a time of 1.236 becomes "1.24". Both variants end with the projection failure count.
 */
using System.Globalization;
using ParkingRobot.Planning.EMPlanner;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    public static class TrajectoryObservationPresentationText
    {
        public static string Create(TrajectoryObservationObservation observation, TrajectoryObservationCharts charts)
        {
            // Computed before the null check so both branches end with the same line, with
            // "unavailable" standing in when charts is null.
            var projectionFailures = charts == null
                ? "unavailable"
                : charts.FailedProjectionCount.ToString(CultureInfo.InvariantCulture);
            if (observation == null || observation.SelectedPoint == null)
            {
                return "OBSERVE_ONLY: no chassis command is sent.\n" +
                    "selected trajectory point unavailable\n" +
                    "LS projection failures=" + projectionFailures;
            }
            EmTrajectoryPoint selectedPoint = observation.SelectedPoint;
            return "OBSERVE_ONLY: no chassis command is sent.\n" +
                "selected t=" + selectedPoint.TimeFromStart.ToString("F2", CultureInfo.InvariantCulture) +
                " s, path-S=" + selectedPoint.PathS.ToString("F2", CultureInfo.InvariantCulture) + " m\n" +
                "signed speed=" + selectedPoint.SignedLongitudinalVelocity.ToString("F2", CultureInfo.InvariantCulture) +
                " m/s, yaw rate=" + selectedPoint.YawRate.ToString("F2", CultureInfo.InvariantCulture) + " rad/s\n" +
                "LS projection failures=" + projectionFailures;
        }
    }
}
