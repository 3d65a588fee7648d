using System;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// Session cleanup intentionally removes only per-session visualization layers after a terminal
    /// state or connection loss. A packaging/content failure is reported separately and strokes remain.
    /// </summary>
    public static class TrajectoryObservationSessionLifecycle
    {
        /// <summary>
        /// Any reason not listed throws. A new end reason must be given an explicit clear-or-keep
        /// decision here.
        /// </summary>
        public static bool ShouldClearLayers(TrajectoryObservationSessionEndReason reason)
        {
            switch (reason)
            {
                case TrajectoryObservationSessionEndReason.RouteCompleted:
                case TrajectoryObservationSessionEndReason.TransportStopped:
                    return true;

                case TrajectoryObservationSessionEndReason.ContentFailure:
                    return false;

                default:
                    throw new ArgumentOutOfRangeException(nameof(reason));
            }
        }
    }
}
