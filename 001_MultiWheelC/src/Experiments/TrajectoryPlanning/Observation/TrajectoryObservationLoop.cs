/*
 * Drives the controller once per caller tick without ever awaiting. A planning cycle runs as a
 * task, and its result is collected on the first later tick that finds it completed. At most one
 * planning task is outstanding: segment advances and new cycles are considered only while none is
 * in flight. Each tick returns a snapshot of the observation and the planning status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ParkingRobot.Planning.EMPlanner;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// Immutable per-tick record that the loop hands to its caller.
    /// </summary>
    public sealed class TrajectoryObservationLoopTick
    {
        internal TrajectoryObservationLoopTick(
            TrajectoryObservationObservation observation,
            PlanningCycleResult latestCycle,
            TimeSpan latestPlanningElapsed,
            bool planningInFlight,
            bool planningStarted,
            bool planningCompleted,
            bool segmentAdvanced,
            TrajectoryObservationSegmentState segmentState)
        {
            Observation = observation ?? throw new ArgumentNullException(nameof(observation));
            // May be null, either before any cycle has completed or right after a segment advance.
            LatestCycle = latestCycle;
            // Measured between the tick time that started the cycle and the tick time that
            // consumed it, so its resolution is the tick period.
            LatestPlanningElapsed = latestPlanningElapsed;
            PlanningInFlight = planningInFlight;
            PlanningStarted = planningStarted;
            PlanningCompleted = planningCompleted;
            SegmentAdvanced = segmentAdvanced;
            SegmentState = segmentState ?? throw new ArgumentNullException(nameof(segmentState));
        }

        public TrajectoryObservationObservation Observation { get; }
        public PlanningCycleResult LatestCycle { get; }
        public TimeSpan LatestPlanningElapsed { get; }
        public bool PlanningInFlight { get; }
        public bool PlanningStarted { get; }
        public bool PlanningCompleted { get; }
        public bool SegmentAdvanced { get; }
        public TrajectoryObservationSegmentState SegmentState { get; }

        // Every tick is logged; no subsampling is applied.
        public bool ShouldLog => true;
    }

    public sealed class TrajectoryObservationLoop
    {
        private readonly TrajectoryObservationController controller;
        /// <summary>
        /// Null whenever no planning cycle is outstanding; this null is the gate for advancing and
        /// for starting cycles.
        /// </summary>
        private Task<PlanningCycleResult> planningTask;
        private DateTimeOffset planningStartedAtUtc;
        private PlanningCycleResult latestCycle;
        private TimeSpan latestPlanningElapsed;

        public TrajectoryObservationLoop(TrajectoryObservationController controller)
        {
            this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        public TrajectoryObservationLoopTick Tick(
            DateTimeOffset now,
            VehicleMotionState state,
            CancellationToken cancellationToken)
        {
            if (state is null) throw new ArgumentNullException(nameof(state));
            cancellationToken.ThrowIfCancellationRequested();

            // Consumed first, so a cycle that finished since the last tick frees the slot for an
            // advance or a new cycle in this same tick.
            bool planningCompleted = ConsumeCompletedPlanning(now);
            // Short-circuits while a cycle is in flight, so the tracker is not updated and no
            // promotion happens mid-solve.
            bool segmentAdvanced = planningTask is null && controller.TryAdvanceSegment(now, state);

            // A replacement segment has no publication yet. Drop its predecessor's diagnostic until
            // the new single-segment cycle succeeds, so its Tp is not mistaken for a current failure.
            if (segmentAdvanced)
            {
                latestCycle = null;
            }

            bool planningStarted = false;

            if (planningTask is null && controller.ShouldStartCycle(now))
            {
                planningStarted = true;
                planningStartedAtUtc = now;
                // The task may already be complete on return, for example through an early
                // cancellation or a deadline result; the next line collects it immediately, with
                // an elapsed time of zero.
                planningTask = controller.StartCycle(now, state, cancellationToken);
                planningCompleted |= ConsumeCompletedPlanning(now);
            }

            // Observe runs on every tick, even while planning is in flight, against whatever
            // trajectory is currently published.
            TrajectoryObservationObservation observation = controller.Observe(now, state);
            return new TrajectoryObservationLoopTick(
                observation,
                latestCycle,
                latestPlanningElapsed,
                planningTask is not null,
                planningStarted,
                planningCompleted,
                segmentAdvanced,
                controller.SegmentState);
        }

        private bool ConsumeCompletedPlanning(DateTimeOffset observedAtUtc)
        {
            Task<PlanningCycleResult> completed = planningTask;
            // A task that is still running is left alone and checked again on the next tick.
            if (completed is null || !completed.IsCompleted) return false;

            // The outstanding request owns its own cancellation source and cleans up when finished.
            // Nevertheless consume ordinary failures explicitly so they never appear as unobserved.
            latestCycle = completed.GetAwaiter().GetResult();
            // Clamped at zero if the tick clock moves backwards. Example: started at 10.0 s and
            // observed at 9.9 s gives an elapsed time of zero.
            TimeSpan elapsed = observedAtUtc - planningStartedAtUtc;
            latestPlanningElapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
            planningTask = null;
            return true;
        }
    }
}
