/*
 * PlanningCycleInput captures a request, its derived identity, the cycle time and a sanitized
 * replan period when a cycle is submitted. PlanningCycleResult is the immutable record the
 * coordinator returns and passes to its sink.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class PlanningCycleInput
    {
        public PlanningCycleInput(EmPlanningRequest request, DateTimeOffset now)
        {
            Request = request ?? throw new ArgumentNullException(nameof(request));
            // The identity is derived here, so this constructor throws the same argument
            // exceptions as FromRequest.
            Identity = PlanningCycleIdentity.FromRequest(request);
            Now = now;
            ReplanPeriodSeconds = ReadReplanPeriod(request.Configuration);
        }

        public EmPlanningRequest Request { get; }
        public PlanningCycleIdentity Identity { get; }
        public DateTimeOffset Now { get; }
        public double ReplanPeriodSeconds { get; }

        private static double ReadReplanPeriod(EmPlannerConfiguration configuration)
        {
            // A missing configuration or scheduling block, NaN, infinity, zero or a negative value
            // all fall back to 0.2 s; for example -1 gives 0.2 and 0.5 stays 0.5.
            double value = configuration?.Scheduling?.ReplanPeriodSeconds ?? 0.2;
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0d
                ? 0.2
                : value;
        }
    }

    public sealed class PlanningCycleResult
    {
        public PlanningCycleResult(
            long version,
            PlanningCycleIdentity identity,
            EmPlanningResult result,
            bool published,
            string diagnostic)
        {
            // Versions must be positive; the coordinator's counter starts at 1.
            if (version <= 0) throw new ArgumentOutOfRangeException(nameof(version));
            Version = version;
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            Result = result ?? throw new ArgumentNullException(nameof(result));
            Published = published;
            Diagnostic = diagnostic ?? string.Empty;
        }

        public long Version { get; }
        public PlanningCycleIdentity Identity { get; }
        public EmPlanningResult Result { get; }
        public bool Published { get; }
        public string Diagnostic { get; }

        /// <summary>
        /// Copy that differs only in its diagnostic, used when a sink failure is appended.
        /// </summary>
        internal PlanningCycleResult WithDiagnostic(string diagnostic)
        {
            return new PlanningCycleResult(
                Version,
                Identity,
                Result,
                Published,
                diagnostic);
        }
    }
}
