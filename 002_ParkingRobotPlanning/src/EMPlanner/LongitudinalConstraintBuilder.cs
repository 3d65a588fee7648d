/*
 * Assembles the sparse quadratic program for one trusted longitudinal solve. TryBuildTrusted
 * checks the inputs and list lengths, cancellation and the deadline, then lets the objective
 * builder fill the Hessian and linear term. It writes the constraint rows through RowWriter and
 * finalises both matrices into a QuadraticProgram, timing each step into the statistics. The rows
 * bound each knot by the trust region, tie neighbouring knots together with the same constant-jerk
 * integration as LongitudinalCandidate.Integrate, pin the start state and, in exact-stop mode,
 * hold the tail at the stop boundary. Invalid bounds surface as ArgumentException and become an
 * Infeasible status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Builds the trusted longitudinal QP around an anchor candidate. Variables follow
/// LongitudinalVariableLayout [S | U | A | J]. Rows are emitted in exactly the order that
/// LongitudinalQpFeasibilityAudit.GetRowCategory reads them: per knot PathS trust, speed, the
/// speed envelope rows (from the second knot) and acceleration; then jerk, low-speed deceleration
/// release, continuous nonnegative speed, monotonic progress, exact dynamics, exact start and the
/// exact stop tail.
/// </summary>
internal sealed class LongitudinalConstraintBuilder
{
    /// <summary>
    /// One-sided rows use this largest finite bound as their open side, because RowWriter.Add
    /// rejects non-finite bounds.
    /// </summary>
    private const double Infinity = QuadraticProgram.MaximumFiniteBound;
    private readonly LongitudinalObjectiveBuilder _objectiveBuilder;

    public LongitudinalConstraintBuilder(LongitudinalObjectiveBuilder objectiveBuilder)
    {
        _objectiveBuilder = objectiveBuilder ?? throw new ArgumentNullException(nameof(objectiveBuilder));
    }

    public LongitudinalPreparationStatus TryBuildTrusted(
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit,
        LongitudinalCandidate anchor,
        LongitudinalEnvelopeTrustRegion trustRegion,
        double convergenceTolerance,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        out LongitudinalPreparationStatistics statistics,
        out QuadraticProgram problem,
        out string failureReason)
    {
        problem = null;
        failureReason = string.Empty;
        // Statistics are assigned before any check, so the out value is set even on early returns.
        statistics = new LongitudinalPreparationStatistics
        {
            TimestampFrequency = deadline?.TimestampFrequency ?? Stopwatch.Frequency
        };
        // Without a deadline, timings read Stopwatch directly; with one, they read its provider,
        // so all recorded ticks share TimestampFrequency.
        Func<long> now = deadline is null ? Stopwatch.GetTimestamp : deadline.Now;
        long start = now();
        if (input is null || speedLimit is null || anchor is null || trustRegion is null)
        {
            failureReason = "Trusted longitudinal QP inputs must be present.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        int count = input.KnotSchedule.KnotTimes.Count;
        // The anchor must share the schedule length because its A values are read per knot in the
        // release rows below.
        if (anchor.KnotTimes.Count != count || trustRegion.MinimumPathS.Count != count ||
            trustRegion.MaximumPathS.Count != count || trustRegion.HardSpeedSlope.Count != count)
        {
            failureReason = "The anchor and trust region must match the knot schedule.";
            return LongitudinalPreparationStatus.Infeasible;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return LongitudinalPreparationStatus.Cancelled;
        }

        // The deadline is checked here before construction and, when present, again inside
        // TryCreateMeasured; cancellation is rechecked after the rows are emitted.
        if (deadline?.IsExpired == true)
        {
            return LongitudinalPreparationStatus.SolverTimedOut;
        }

        try
        {
            var layout = new LongitudinalVariableLayout(count);
            var hessian = new SparseTripletBuilder(layout.VariableCount, layout.VariableCount, true);
            var linear = new double[layout.VariableCount];
            long objectiveStart = now();
            _objectiveBuilder.AddTerms(input, speedLimit, layout, anchor, hessian, linear);
            long rowsStart = now();
            statistics.ObjectiveTermsElapsedTicks = rowsStart - objectiveStart;

            LongitudinalConfiguration limits = input.Configuration.Longitudinal;
            double maximumAcceleration = limits.MaximumAccelerationMetersPerSecondSquared;
            double maximumDeceleration = limits.MaximumDecelerationMetersPerSecondSquared;
            double maximumJerk = limits.MaximumJerkMetersPerSecondCubed;
            double maximumSpeed = input.DirectionMaximumSpeedMetersPerSecond;
            IReadOnlyList<double> times = input.KnotSchedule.KnotTimes;
            int stabilizationStart = StabilizationStart(input);
            var rows = new RowWriter(layout.VariableCount);

            for (int knot = 0; knot < count; knot++)
            {
                rows.Add(trustRegion.MinimumPathS[knot], trustRegion.MaximumPathS[knot], (layout.S(knot), 1.0));
                rows.Add(0.0, maximumSpeed, (layout.U(knot), 1.0));
                // With a certified stopping envelope, each knot after the first gets two rows of
                // the form u ≤ intercept + slope·s: one for the hard envelope and one for the
                // stopping envelope widened by its allowance. Otherwise it gets a single generic
                // envelope row. Knot 0 gets none, since the start rows pin its S, U and A.
                if (knot > 0 && trustRegion.HasCertifiedStoppingEnvelope)
                {
                    rows.Add(-Infinity, trustRegion.HardSpeedIntercept[knot],
                        (layout.U(knot), 1.0), (layout.S(knot), -trustRegion.HardSpeedSlope[knot]));
                    rows.Add(-Infinity,
                        trustRegion.StoppingSpeedIntercept[knot] + trustRegion.StoppingAllowanceMetersPerSecond[knot],
                        (layout.U(knot), 1.0), (layout.S(knot), -trustRegion.StoppingSpeedSlope[knot]));
                }
                else if (knot > 0)
                {
                    rows.Add(-Infinity, trustRegion.SpeedIntercept[knot],
                        (layout.U(knot), 1.0), (layout.S(knot), -trustRegion.SpeedSlope[knot]));
                }

                // The lower bound is the negated deceleration limit, so that limit is read as a
                // magnitude.
                rows.Add(-maximumDeceleration, maximumAcceleration, (layout.A(knot), 1.0));
            }

            for (int interval = 0; interval < count - 1; interval++)
            {
                rows.Add(-maximumJerk, maximumJerk, (layout.J(interval), 1.0));
            }

            // A deceleration can only be released to zero with bounded jerk while the speed still
            // covers a²/(2·jerk); the row is that convex bound linearised at the anchor.
            for (int knot = 0; knot < count; knot++)
            {
                double anchorAcceleration = Math.Min(0.0, anchor.A[knot]);
                rows.Add(-anchorAcceleration * anchorAcceleration / (2.0 * maximumJerk), Infinity,
                    (layout.U(knot), 1.0), (layout.A(knot), -anchorAcceleration / maximumJerk));
            }

            // The speed at each interval midpoint stays nonnegative.
            for (int interval = 0; interval < count - 1; interval++)
            {
                double h = times[interval + 1] - times[interval];
                // u + a·h/2 + j·h²/8 is the constant-jerk speed at the interval midpoint; together
                // with the knot speed rows it keeps speed nonnegative at three points of each
                // interval.
                rows.Add(0.0, Infinity,
                    (layout.U(interval), 1.0), (layout.A(interval), 0.5 * h), (layout.J(interval), h * h / 8.0));
            }

            for (int interval = 0; interval < count - 1; interval++)
            {
                // Progress may not decrease from one knot to the next.
                rows.Add(0.0, Infinity, (layout.S(interval + 1), 1.0), (layout.S(interval), -1.0));
            }

            for (int interval = 0; interval < count - 1; interval++)
            {
                double h = times[interval + 1] - times[interval];
                // These three equalities are Integrate's update written as rows, so any feasible
                // solution integrates exactly from knot to knot.
                rows.Add(0.0, 0.0,
                    (layout.A(interval + 1), 1.0), (layout.A(interval), -1.0), (layout.J(interval), -h));
                rows.Add(0.0, 0.0,
                    (layout.U(interval + 1), 1.0), (layout.U(interval), -1.0), (layout.A(interval), -h),
                    (layout.J(interval), -0.5 * h * h));
                rows.Add(0.0, 0.0,
                    (layout.S(interval + 1), 1.0), (layout.S(interval), -1.0), (layout.U(interval), -h),
                    (layout.A(interval), -0.5 * h * h), (layout.J(interval), -h * h * h / 6.0));
            }

            // The start rows fix progress at zero and pin speed and acceleration to the measured
            // initial values.
            rows.Add(0.0, 0.0, (layout.S(0), 1.0));
            rows.Add(input.InitialProgressSpeedMetersPerSecond, input.InitialProgressSpeedMetersPerSecond, (layout.U(0), 1.0));
            rows.Add(input.InitialAccelerationMetersPerSecondSquared, input.InitialAccelerationMetersPerSecondSquared,
                (layout.A(0), 1.0));

            // StabilizationStart returns the knot count outside exact-stop mode, so this range
            // check leaves the tail empty in that case.
            if (stabilizationStart >= 0 && stabilizationStart < count)
            {
                for (int knot = stabilizationStart; knot < count; knot++)
                {
                    // Every tail knot sits at the stop boundary with zero speed and acceleration;
                    // with the dynamics rows, this forces zero jerk on intervals between tail
                    // knots.
                    rows.Add(input.StopBoundaryPathS, input.StopBoundaryPathS, (layout.S(knot), 1.0));
                    rows.Add(0.0, 0.0, (layout.U(knot), 1.0));
                    rows.Add(0.0, 0.0, (layout.A(knot), 1.0));
                }
            }

            long rowsEnd = now();
            statistics.QpRowEmissionElapsedTicks = rowsEnd - rowsStart;
            statistics.ConstraintTripletCount = rows.Matrix.Count;
            if (cancellationToken.IsCancellationRequested)
            {
                return LongitudinalPreparationStatus.Cancelled;
            }

            SparseCscMatrix upperTriangularP = hessian.Build();
            long hessianEnd = now();
            statistics.HessianFinalizeElapsedTicks = hessianEnd - rowsEnd;
            SparseCscMatrix constraints = rows.Build();
            long constraintsEnd = now();
            statistics.ConstraintFinalizeElapsedTicks = constraintsEnd - hessianEnd;
            LongitudinalPreparationStatus status;
            // Without a deadline the QP is built directly; with one, TryCreateMeasured may return
            // a non-success status, which is passed on unchanged.
            if (deadline is null)
            {
                problem = new QuadraticProgram(upperTriangularP, linear, constraints, rows.Lower, rows.Upper);
                status = LongitudinalPreparationStatus.Success;
            }
            else
            {
                status = QuadraticProgram.TryCreateMeasured(
                    upperTriangularP, linear, constraints, rows.Lower, rows.Upper,
                    deadline, cancellationToken, out problem, out _, out failureReason);
            }

            statistics.QpImmutableCopyElapsedTicks = now() - constraintsEnd;
            if (deadline is not null)
            {
                // The phase is recorded as truncated unless the QP was created, with the number of
                // emitted rows passed along.
                statistics.RecordPhase("trusted-qp-construction", start, now(),
                    status == LongitudinalPreparationStatus.Success ? "completed" : "truncated",
                    "exclusive", rows.Count, deadline);
            }

            return status;
        }
        catch (ArgumentException exception)
        {
            // RowWriter reports invalid bounds as ArgumentException; the problem is dropped and
            // the status becomes Infeasible.
            problem = null;
            failureReason = "Trusted longitudinal QP construction failed: " + exception.Message;
            return LongitudinalPreparationStatus.Infeasible;
        }
    }

    /// <summary>
    /// First knot of the exact-stop tail; the knot count when the mode does not stop exactly.
    /// </summary>
    internal static int StabilizationStart(LongitudinalPlanningInput input)
    {
        // Outside exact-stop mode the knot count is returned, which the builder's range check
        // treats as an empty tail.
        if (input.Mode != EmLongitudinalMode.ExactStopAtBoundary)
        {
            return input.KnotSchedule.KnotTimes.Count;
        }

        // A full direction segment uses the schedule's terminal hold index; otherwise the index is
        // derived from the knot times and the output time step.
        return input.PlanningScope == EmPlanningScope.FullDirectionSegment
            ? input.KnotSchedule.TerminalHoldStartIndex
            : LongitudinalTerminalSchedule.GetStabilizationStartIndex(
                input.KnotSchedule.KnotTimes,
                input.Configuration.Scheduling.OutputTimeStepSeconds);
    }

    private sealed class RowWriter
    {
        private readonly int _columns;

        public RowWriter(int columns)
        {
            _columns = columns;
        }

        public List<(int Row, int Column, double Value)> Matrix { get; } = new();

        public List<double> Lower { get; } = new();

        public List<double> Upper { get; } = new();

        public int Count => Lower.Count;

        public void Add(double lower, double upper, params (int Column, double Value)[] terms)
        {
            // Rejects NaN, infinite and crossed bounds; the index in the message is the one the
            // row would have received.
            if (!double.IsFinite(lower) || !double.IsFinite(upper) || lower > upper)
            {
                throw new ArgumentException("Longitudinal row " + Count + " has invalid bounds.");
            }

            foreach ((int column, double value) in terms)
            {
                // Zero coefficients are skipped, so the sparse matrix holds only nonzero entries.
                if (value != 0.0)
                {
                    Matrix.Add((Count, column, value));
                }
            }

            // The bounds are already finite here; clamping keeps them within ±MaximumFiniteBound.
            Lower.Add(Math.Max(-Infinity, lower));
            Upper.Add(Math.Min(Infinity, upper));
        }

        public SparseCscMatrix Build()
        {
            // The matrix is sized Count × columns, with rows numbered in the order Add was called.
            var builder = new SparseTripletBuilder(Count, _columns);
            foreach ((int row, int column, double value) in Matrix)
            {
                builder.Add(row, column, value);
            }

            return builder.Build();
        }
    }
}
