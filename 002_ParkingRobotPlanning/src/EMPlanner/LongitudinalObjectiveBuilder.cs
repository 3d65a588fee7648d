/*
 * Adds diagonal quadratic penalties to the longitudinal QP objective. Each term is a weighted
 * squared residual, divided by a physical scale, and goes into the Hessian diagonal and the linear
 * cost. Speeds are pulled toward a reference: for full-segment planning this is the schedule's
 * per-knot speed, otherwise the path speed limit at the iterate's clamped position. Acceleration
 * and jerk are pulled toward zero, and knots that have previous samples are pulled toward the
 * previous trajectory. A terminal acceleration term is added in every mode except exact stop.
 */
namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class LongitudinalObjectiveBuilder
    {
        public void AddTerms(
            LongitudinalPlanningInput input,
            PathSpeedLimit speedLimit,
            LongitudinalVariableLayout layout,
            LongitudinalCandidate iterate,
            SparseTripletBuilder hessian,
            IList<double> linearCost)
        {
            // Rejects a cost vector, iterate or layout whose sizes disagree before any term is
            // added.
            if (input == null || speedLimit == null || layout == null ||
                iterate == null || hessian == null || linearCost == null ||
                linearCost.Count != layout.VariableCount ||
                iterate.KnotTimes.Count != layout.KnotCount)
                throw new ArgumentException("ST objective inputs do not match the variable layout.");
            var config = input.Configuration.Longitudinal;
            var weights = config.Weights ?? throw new ArgumentException("Longitudinal weights are required.");
            // Each residual is divided by a scale so that the weights compare unitless quantities;
            // acceleration uses the larger of the acceleration and deceleration limits.
            double speedScale = RequirePositive(input.DirectionMaximumSpeedMetersPerSecond, "speedScale");
            double accelScale = RequirePositive(
                Math.Max(config.MaximumAccelerationMetersPerSecondSquared,
                    config.MaximumDecelerationMetersPerSecondSquared), "accelerationScale");
            double jerkScale = RequirePositive(config.MaximumJerkMetersPerSecondCubed, "jerkScale");
            // A path end at or below zero gives a scale of 1.
            double pathScale = input.PathUpperBoundS > 0.0 ? input.PathUpperBoundS : 1.0;

            for (int knot = 0; knot < layout.KnotCount; ++knot)
            {
                // Clamped into [0, PathUpperBoundS] before the speed-limit lookup: with a 10 m
                // path, an iterate at 10.3 looks up the limit at 10.
                double clampedPathS = Math.Max(
                    0.0, Math.Min(input.PathUpperBoundS, iterate.S[knot]));
                double referenceSpeed = input.PlanningScope == EmPlanningScope.FullDirectionSegment
                    ? input.KnotSchedule.ReferenceSpeedMetersPerSecond[knot]
                    : speedLimit.MaximumSpeedAt(clampedPathS);
                AddSquaredResidual(hessian, linearCost, layout.U(knot), referenceSpeed, weights.ReferenceSpeed, speedScale);
                AddSquaredResidual(hessian, linearCost, layout.A(knot), 0.0, weights.Acceleration, accelScale);
                // Previous-trajectory terms go only on knots that have a previous sample and never
                // on the last knot: with 3 samples and 10 knots, knots 0 to 2 get them.
                if (knot < layout.KnotCount - 1 &&
                    knot < input.PreviousPathS.Count)
                {
                    AddSquaredResidual(hessian, linearCost, layout.S(knot),
                        input.PreviousPathS[knot], weights.PreviousTrajectory,
                        pathScale);
                    AddSquaredResidual(hessian, linearCost, layout.U(knot),
                        input.PreviousProgressSpeedMetersPerSecond[knot],
                        weights.PreviousTrajectory, speedScale);
                }
            }
            // One jerk term per interval, KnotCount - 1 in all.
            for (int interval = 0; interval < layout.KnotCount - 1; ++interval)
                AddSquaredResidual(hessian, linearCost, layout.J(interval), 0.0, weights.Jerk, jerkScale);
            // Outside exact-stop mode the last knot's acceleration gets this extra penalty on top
            // of its per-knot term.
            if (input.Mode != EmLongitudinalMode.ExactStopAtBoundary)
                AddSquaredResidual(hessian, linearCost, layout.A(layout.KnotCount - 1), 0.0, weights.TerminalAcceleration, accelScale);
        }

        /// <summary>
        /// Writes w*((x - r)/s)^2 as 0.5*H*x^2 + q*x plus a constant, with H = 2w/s^2 and q = -H*r.
        /// For w = 1, s = 2 and r = 1.5 this gives H = 0.5 and q = -0.75.
        /// </summary>
        private static void AddSquaredResidual(SparseTripletBuilder hessian, IList<double> linearCost,
            int variable, double reference, double weight, double scale)
        {
            if (!IsFinite(reference) || !IsFinite(weight) || weight < 0.0 || !IsFinite(scale) || scale <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(reference));
            // A zero weight adds nothing, not even a zero Hessian entry.
            if (weight == 0.0) return;
            double hessianCoefficient = 2.0 * weight / (scale * scale);
            hessian.Add(variable, variable, hessianCoefficient);
            linearCost[variable] += -hessianCoefficient * reference;
        }

        private static double RequirePositive(double value, string name)
        {
            if (!IsFinite(value) || value <= 0.0) throw new ArgumentOutOfRangeException(name);
            return value;
        }

        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
