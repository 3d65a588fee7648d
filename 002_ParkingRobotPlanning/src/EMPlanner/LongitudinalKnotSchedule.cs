/*
 * Holds an immutable, checked time grid for longitudinal planning, with a reference path-S and a
 * reference speed for each knot. It can also carry adaptive-only data: a terminal hold start
 * index, a strict reference candidate, a build time and a stopping envelope certificate. Every
 * constructor, factory and Copy ends in the nine-argument private constructor. That constructor
 * copies and checks each list and enforces which optional pieces may appear together. Rolling
 * schedules come from CreateRolling with all-zero references. Adaptive ones come from
 * CreateAdaptive or CreateValidatedAdaptive, and the latter first checks that the strict reference
 * holds still at the guide's final path-S.
 */
#nullable disable

using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class LongitudinalKnotSchedule
    {
        /// <summary>
        /// Public form without a terminal hold: -1 means no hold index and passes the range check
        /// whether or not the schedule is adaptive.
        /// </summary>
        public LongitudinalKnotSchedule(
            IReadOnlyList<double> knotTimes,
            IReadOnlyList<double> referencePathS,
            IReadOnlyList<double> referenceSpeedMetersPerSecond,
            bool isAdaptive)
            : this(knotTimes, referencePathS, referenceSpeedMetersPerSecond, isAdaptive, -1)
        {
        }

        /// <summary>
        /// Public form without a strict reference: it passes null and zero build time, so the
        /// schedule is never marked prevalidated and can carry no certificate.
        /// </summary>
        public LongitudinalKnotSchedule(
            IReadOnlyList<double> knotTimes,
            IReadOnlyList<double> referencePathS,
            IReadOnlyList<double> referenceSpeedMetersPerSecond,
            bool isAdaptive,
            int terminalHoldStartIndex)
            : this(knotTimes, referencePathS, referenceSpeedMetersPerSecond,
                isAdaptive, terminalHoldStartIndex, null, TimeSpan.Zero)
        {
        }

        /// <summary>
        /// Adds the strict reference and build time but always passes false for prevalidation, so
        /// the main constructor then requires the certificate to be null.
        /// </summary>
        private LongitudinalKnotSchedule(
            IReadOnlyList<double> knotTimes,
            IReadOnlyList<double> referencePathS,
            IReadOnlyList<double> referenceSpeedMetersPerSecond,
            bool isAdaptive,
            int terminalHoldStartIndex,
            LongitudinalCandidate strictReference,
            TimeSpan referenceBuildElapsed)
            : this(knotTimes, referencePathS, referenceSpeedMetersPerSecond,
                isAdaptive, terminalHoldStartIndex, strictReference,
                referenceBuildElapsed, false, null)
        {
        }

        /// <summary>
        /// Main constructor reached by every other path. It throws ArgumentException or
        /// ArgumentOutOfRangeException on the first broken rule and stores new read-only lists, a
        /// rebuilt strict reference and the certificate's Copy.
        /// </summary>
        private LongitudinalKnotSchedule(
            IReadOnlyList<double> knotTimes,
            IReadOnlyList<double> referencePathS,
            IReadOnlyList<double> referenceSpeedMetersPerSecond,
            bool isAdaptive,
            int terminalHoldStartIndex,
            LongitudinalCandidate strictReference,
            TimeSpan referenceBuildElapsed,
            bool strictReferenceIsPrevalidated,
            LongitudinalStoppingEnvelopeCertificate stoppingEnvelopeCertificate)
        {
            // Times are copied first because the next two copies check their lengths against
            // KnotTimes.Count.
            KnotTimes = CopyTimes(knotTimes);
            ReferencePathS = CopyNondecreasing(referencePathS, KnotTimes.Count, "referencePathS");
            ReferenceSpeedMetersPerSecond = CopyNonnegative(referenceSpeedMetersPerSecond, KnotTimes.Count, "referenceSpeedMetersPerSecond");
            // An adaptive schedule must end with a speed of exactly 0.0, so a small leftover such
            // as 1e-9 is rejected.
            if (isAdaptive &&
                ReferenceSpeedMetersPerSecond[ReferenceSpeedMetersPerSecond.Count - 1] != 0.0)
                throw new ArgumentException("An adaptive full-segment schedule must end at exact zero speed.", nameof(referenceSpeedMetersPerSecond));
            IsAdaptive = isAdaptive;
            // Knots start at exactly zero, so the last knot time is the duration: knots 0, 0.5 and
            // 1.0 give 1.0.
            TotalDurationSeconds = KnotTimes[KnotTimes.Count - 1];
            // Any value other than -1 needs an adaptive schedule and must lie between 1 and Count
            // - 1. For 5 knots only 1 through 4 pass, so knot 0 can never start the hold.
            if (terminalHoldStartIndex != -1 &&
                (!isAdaptive || terminalHoldStartIndex < 1 ||
                    terminalHoldStartIndex >= KnotTimes.Count))
                throw new ArgumentOutOfRangeException(
                    nameof(terminalHoldStartIndex));
            TerminalHoldStartIndex = terminalHoldStartIndex;
            if (strictReference != null)
            {
                // Only an adaptive schedule may carry a strict reference, and its knot times must
                // equal this grid value by value.
                if (!isAdaptive ||
                    !HasMatchingTimes(KnotTimes, strictReference.KnotTimes))
                    throw new ArgumentException(
                        "A strict reference must use the adaptive schedule time grid.",
                        nameof(strictReference));
                // A new candidate is built from the reference's arrays instead of keeping the
                // caller's instance.
                StrictReference = new LongitudinalCandidate(
                    strictReference.KnotTimes, strictReference.S,
                    strictReference.U, strictReference.A,
                    strictReference.J);
            }

            // These three checks tie the flag and the certificate together: prevalidated needs
            // both a strict reference and a certificate, and a certificate is refused without the
            // flag.
            if (strictReferenceIsPrevalidated && StrictReference == null)
                throw new ArgumentException("A prevalidated marker requires an owned strict reference.",
                    nameof(strictReferenceIsPrevalidated));
            if (strictReferenceIsPrevalidated &&
                stoppingEnvelopeCertificate == null)
                throw new ArgumentException("A prevalidated adaptive schedule requires a stopping envelope certificate.",
                    nameof(stoppingEnvelopeCertificate));
            if (!strictReferenceIsPrevalidated &&
                stoppingEnvelopeCertificate != null)
                throw new ArgumentException("A stopping envelope certificate requires a prevalidated strict reference.",
                    nameof(stoppingEnvelopeCertificate));
            StrictReferenceIsPrevalidated = strictReferenceIsPrevalidated;
            // Stored through its Copy, or null when none was given.
            StoppingEnvelopeCertificate = stoppingEnvelopeCertificate?.Copy();
            // A negative build time is rejected; zero is allowed and is what the public
            // constructors pass.
            if (referenceBuildElapsed < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(referenceBuildElapsed));
            ReferenceBuildElapsed = referenceBuildElapsed;
        }

        public IReadOnlyList<double> KnotTimes { get; }

        public IReadOnlyList<double> ReferencePathS { get; }

        public IReadOnlyList<double> ReferenceSpeedMetersPerSecond { get; }

        public double TotalDurationSeconds { get; }

        public bool IsAdaptive { get; }

        /// <summary>
        /// -1 when no hold was set; otherwise the first knot of the terminal hold in an adaptive
        /// schedule.
        /// </summary>
        public int TerminalHoldStartIndex { get; }

        public LongitudinalCandidate StrictReference { get; }

        /// <summary>
        /// Zero unless given through the strict-reference factories.
        /// </summary>
        public TimeSpan ReferenceBuildElapsed { get; }
        /// <summary>
        /// True only for schedules made by CreateValidatedAdaptive or copied from one.
        /// </summary>
        internal bool StrictReferenceIsPrevalidated { get; }
        internal LongitudinalStoppingEnvelopeCertificate StoppingEnvelopeCertificate
        { get; }

        /// <summary>
        /// Adaptive schedule without a strict reference: the hold index is range-checked but not
        /// compared with any trajectory.
        /// </summary>
        internal static LongitudinalKnotSchedule CreateAdaptive(
            IReadOnlyList<double> knotTimes,
            IReadOnlyList<double> referencePathS,
            IReadOnlyList<double> referenceSpeedMetersPerSecond,
            int terminalHoldStartIndex)
        {
            return new LongitudinalKnotSchedule(
                knotTimes, referencePathS, referenceSpeedMetersPerSecond,
                true, terminalHoldStartIndex);
        }

        /// <summary>
        /// Takes the knot times from the strict reference itself, so the time-grid match holds by
        /// construction; the result is not marked prevalidated.
        /// </summary>
        internal static LongitudinalKnotSchedule CreateAdaptive(
            IReadOnlyList<double> referencePathS,
            IReadOnlyList<double> referenceSpeedMetersPerSecond,
            LongitudinalCandidate strictReference,
            int terminalHoldStartIndex,
            TimeSpan referenceBuildElapsed)
        {
            if (strictReference == null)
                throw new ArgumentNullException(nameof(strictReference));
            return new LongitudinalKnotSchedule(
                strictReference.KnotTimes, referencePathS,
                referenceSpeedMetersPerSecond, true, terminalHoldStartIndex,
                strictReference, referenceBuildElapsed);
        }

        /// <summary>
        /// Checks the terminal hold against the strict reference before construction, then builds
        /// the only kind of schedule marked prevalidated, carrying the certificate.
        /// </summary>
        internal static LongitudinalKnotSchedule CreateValidatedAdaptive(
            IReadOnlyList<double> referencePathS,
            IReadOnlyList<double> referenceSpeedMetersPerSecond,
            LongitudinalCandidate strictReference,
            int terminalHoldStartIndex,
            TimeSpan referenceBuildElapsed,
            LongitudinalStoppingEnvelopeCertificate stoppingEnvelopeCertificate)
        {
            if (strictReference == null)
                throw new ArgumentNullException(nameof(strictReference));
            if (stoppingEnvelopeCertificate == null)
                throw new ArgumentNullException(nameof(stoppingEnvelopeCertificate));
            VerifyOwnedTerminalHold(referencePathS, strictReference,
                terminalHoldStartIndex);
            return new LongitudinalKnotSchedule(
                strictReference.KnotTimes, referencePathS,
                referenceSpeedMetersPerSecond, true, terminalHoldStartIndex,
                strictReference, referenceBuildElapsed, true,
                stoppingEnvelopeCertificate);
        }

        /// <summary>
        /// Throws unless every strict-reference knot from terminalHoldStartIndex on sits exactly at
        /// the guide's final path-S with zero speed and acceleration, and every jerk entry from
        /// that index on is zero. Values are compared by raw bits, so -0.0 fails against 0.0, and
        /// so does any rounding difference.
        /// </summary>
        internal static void VerifyOwnedTerminalHold(
            IReadOnlyList<double> referencePathS,
            LongitudinalCandidate strictReference,
            int terminalHoldStartIndex)
        {
            if (referencePathS == null || referencePathS.Count < 2)
                throw new ArgumentException("A validated adaptive schedule requires an objective guide.",
                    nameof(referencePathS));
            // The range is checked against the reference's S count because this runs before the
            // constructor has checked any knot times.
            if (terminalHoldStartIndex < 1 ||
                terminalHoldStartIndex >= strictReference.S.Count)
                throw new ArgumentException(
                    "A validated adaptive schedule requires a valid terminal hold start.",
                    nameof(terminalHoldStartIndex));
            long terminalBits = BitConverter.DoubleToInt64Bits(
                referencePathS[referencePathS.Count - 1]);
            long zeroBits = BitConverter.DoubleToInt64Bits(0.0);
            for (int knot = terminalHoldStartIndex;
                knot < strictReference.S.Count; ++knot)
            {
                if (BitConverter.DoubleToInt64Bits(strictReference.S[knot]) != terminalBits ||
                    BitConverter.DoubleToInt64Bits(strictReference.U[knot]) != zeroBits ||
                    BitConverter.DoubleToInt64Bits(strictReference.A[knot]) != zeroBits)
                    throw new ArgumentException("The strict reference terminal hold must own the exact objective-guide terminal PathS with exact zero speed and acceleration at knot " +
                        knot + ".", nameof(strictReference));
            }
            // The loop runs to J.Count, so if J holds 5 entries and the hold starts at 3, entries
            // 3 and 4 must be zero.
            for (int interval = terminalHoldStartIndex;
                interval < strictReference.J.Count; ++interval)
            {
                if (BitConverter.DoubleToInt64Bits(strictReference.J[interval]) != zeroBits)
                    throw new ArgumentException("The strict reference terminal hold must own exact zero jerk at interval " +
                        interval + ".", nameof(strictReference));
            }
        }

        /// <summary>
        /// Goes through the main constructor, so every rule is checked again and the lists, the
        /// strict reference and the certificate are rebuilt.
        /// </summary>
        internal LongitudinalKnotSchedule Copy()
        {
            return new LongitudinalKnotSchedule(
                KnotTimes, ReferencePathS, ReferenceSpeedMetersPerSecond,
                IsAdaptive, TerminalHoldStartIndex, StrictReference,
                ReferenceBuildElapsed, StrictReferenceIsPrevalidated,
                StoppingEnvelopeCertificate);
        }

        /// <summary>
        /// Not adaptive, so neither the final-zero-speed rule nor a hold applies. One zero array is
        /// passed as both reference lists, and the constructor copies each into its own collection.
        /// </summary>
        public static LongitudinalKnotSchedule CreateRolling(
            double timeHorizonSeconds, double timeStepSeconds)
        {
            var knots = LongitudinalCandidate.CreateKnotTimes(timeHorizonSeconds, timeStepSeconds);
            var zeroes = new double[knots.Count];
            return new LongitudinalKnotSchedule(knots, zeroes, zeroes, false);
        }

        /// <summary>
        /// Needs at least two knots, the first exactly 0.0 and each one finite and strictly above
        /// the one before. Starting previous at negative infinity lets index 0 pass the ordering
        /// test, while 0, 0.1, 0.1 fails on the repeat.
        /// </summary>
        private static IReadOnlyList<double> CopyTimes(IReadOnlyList<double> source)
        {
            if (source == null || source.Count < 2)
                throw new ArgumentException("At least two time knots are required.", nameof(source));
            var copy = new List<double>(source.Count);
            double previous = double.NegativeInfinity;
            for (int index = 0; index < source.Count; ++index)
            {
                if (!IsFinite(source[index]) ||
                    source[index] <= previous ||
                    index == 0 && source[index] != 0.0)
                    throw new ArgumentException("Time knots must be finite, begin at exact zero, and strictly increase.",
                        nameof(source));
                copy.Add(source[index]);
                previous = source[index];
            }
            return new ReadOnlyCollection<double>(copy);
        }

        /// <summary>
        /// Unlike the times, repeated values pass: 0, 2, 2, 3 is accepted, so the reference may
        /// stand still.
        /// </summary>
        private static IReadOnlyList<double> CopyNondecreasing(
            IReadOnlyList<double> source, int expectedCount, string parameterName)
        {
            // The count check runs first, so source[0] is read only when the list has the knot
            // count of at least two.
            if (source == null || source.Count != expectedCount || source[0] != 0.0)
                throw new ArgumentException("Reference PathS must begin at exact zero and match the knot count.",
                    parameterName);
            var copy = new List<double>(source.Count);
            double previous = double.NegativeInfinity;
            for (int index = 0; index < source.Count; ++index)
            {
                if (!IsFinite(source[index]) || source[index] < previous)
                    throw new ArgumentException("Reference PathS must be finite and nondecreasing.",
                        parameterName);
                copy.Add(source[index]);
                previous = source[index];
            }
            return new ReadOnlyCollection<double>(copy);
        }

        private static IReadOnlyList<double> CopyNonnegative(
            IReadOnlyList<double> source, int expectedCount, string parameterName)
        {
            if (source == null || source.Count != expectedCount)
                throw new ArgumentException("Reference speeds must match the knot count.", parameterName);
            var copy = new List<double>(source.Count);
            for (int index = 0; index < source.Count; ++index)
            {
                // Each speed must be finite and at least zero; a bad value throws
                // ArgumentOutOfRangeException, while a length mismatch throws ArgumentException.
                if (!IsFinite(source[index]) || source[index] < 0.0)
                    throw new ArgumentOutOfRangeException(parameterName);
                copy.Add(source[index]);
            }
            return new ReadOnlyCollection<double>(copy);
        }

        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Uses exact element-by-element equality, so any rounding difference in a knot time counts
        /// as a mismatch.
        /// </summary>
        private static bool HasMatchingTimes(IReadOnlyList<double> left, IReadOnlyList<double> right)
        {
            if (left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; ++index)
                if (left[index] != right[index]) return false;
            return true;
        }
    }
}
