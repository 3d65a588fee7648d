/*
 * Builds a SequentialLongitudinalOptimizer from the given QP solver, a new PathSpeedLimitBuilder,
 * a constraint builder and a LongitudinalSolutionValidator. Each Plan overload is forwarded to the
 * matching Optimize overload of that one optimizer.
 */
namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class LongitudinalPlanner
    {
        private readonly SequentialLongitudinalOptimizer _optimizer;

        public LongitudinalPlanner(IQpSolver qpSolver)
            : this(qpSolver, new LongitudinalConstraintBuilder(new LongitudinalObjectiveBuilder()))
        {
        }

        /// <summary>
        /// Lets internal callers supply their own constraint builder; the public constructor passes
        /// one that wraps a new objective builder. A null solver or builder throws before the
        /// optimizer is built.
        /// </summary>
        internal LongitudinalPlanner(IQpSolver qpSolver, LongitudinalConstraintBuilder constraintBuilder)
        {
            _optimizer = new SequentialLongitudinalOptimizer(
                qpSolver ?? throw new ArgumentNullException(nameof(qpSolver)),
                new PathSpeedLimitBuilder(),
                constraintBuilder ?? throw new ArgumentNullException(nameof(constraintBuilder)),
                new LongitudinalSolutionValidator());
        }

        public LongitudinalPlanningResult Plan(LongitudinalPlanningInput input, CancellationToken cancellationToken)
        {
            return _optimizer.Optimize(input, cancellationToken);
        }

        internal LongitudinalPlanningResult Plan(
            LongitudinalPlanningInput input,
            LongitudinalComponentDeadline componentDeadline,
            CancellationToken cancellationToken)
        {
            return _optimizer.Optimize(
                input, componentDeadline, cancellationToken);
        }

        /// <summary>
        /// Passes a path speed limit that the caller has already built, along with the deadline.
        /// </summary>
        internal LongitudinalPlanningResult Plan(
            LongitudinalPlanningInput input,
            PathSpeedLimit precomputedSpeedLimit,
            LongitudinalComponentDeadline componentDeadline,
            CancellationToken cancellationToken)
        {
            return _optimizer.Optimize(
                input, precomputedSpeedLimit, componentDeadline,
                cancellationToken);
        }
    }
}
