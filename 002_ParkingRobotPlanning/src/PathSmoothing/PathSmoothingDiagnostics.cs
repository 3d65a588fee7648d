/*
 * Immutable records that the smoothing stage reports: the diagnostics of one run, the quality
 * metrics of a dense path, and a report for each Local G2 region. The constructors only store
 * their arguments, replacing null references with empty values, so readers never see null metrics,
 * reasons or mismatch lists. The region report copies its mismatch list, so later changes to the
 * caller's list do not reach the report. No value is derived or validated here; every number is
 * taken as its producer computed it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.PathSmoothing
{
    /// <summary>
    /// Metrics, elapsed time and termination reason of one smoothing run.
    /// </summary>
    public sealed class PathSmoothingDiagnostics
    {
        /// <summary>
        /// A null metrics argument becomes a parameterless PathQualityMetrics, so Metrics is never
        /// null. A null reason becomes the empty string, and elapsed is kept as given.
        /// </summary>
        public PathSmoothingDiagnostics(PathQualityMetrics metrics, TimeSpan elapsed, string terminationReason)
        {
            Metrics = metrics ?? new PathQualityMetrics();
            Elapsed = elapsed;
            TerminationReason = terminationReason ?? string.Empty;
        }

        public PathQualityMetrics Metrics { get; }

        public TimeSpan Elapsed { get; }

        public string TerminationReason { get; }
    }

    /// <summary>
    /// Quality of a dense path. The four delta values compare against the raw path and are zero
    /// when no comparison was made. The parameterless form is the empty, infeasible metric.
    /// </summary>
    public sealed class PathQualityMetrics
    {
        /// <summary>
        /// Every property keeps its default value, false or zero.
        /// </summary>
        public PathQualityMetrics()
        {
        }

        /// <summary>
        /// Each value is stored exactly as given. No range check is made, and nothing checks that
        /// IsFeasible agrees with the other values.
        /// </summary>
        public PathQualityMetrics(
            bool isFeasible,
            double pathLengthMeters,
            double maximumAbsoluteVehicleCurvaturePerMeter,
            double maximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
            double rootMeanSquareVehicleCurvaturePerMeter,
            double totalAbsoluteCurvatureVariationPerMeter,
            double curvatureVariationEnergy,
            double minimumBodyClearanceMeters,
            double pathLengthDeltaPercent,
            double maximumCurvatureDeltaPercent,
            double totalCurvatureVariationDeltaPercent,
            double minimumBodyClearanceDeltaMeters)
        {
            IsFeasible = isFeasible;
            PathLengthMeters = pathLengthMeters;
            MaximumAbsoluteVehicleCurvaturePerMeter = maximumAbsoluteVehicleCurvaturePerMeter;
            MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter = maximumAbsoluteVehicleCurvatureDerivativePerSquareMeter;
            RootMeanSquareVehicleCurvaturePerMeter = rootMeanSquareVehicleCurvaturePerMeter;
            TotalAbsoluteCurvatureVariationPerMeter = totalAbsoluteCurvatureVariationPerMeter;
            CurvatureVariationEnergy = curvatureVariationEnergy;
            MinimumBodyClearanceMeters = minimumBodyClearanceMeters;
            PathLengthDeltaPercent = pathLengthDeltaPercent;
            MaximumCurvatureDeltaPercent = maximumCurvatureDeltaPercent;
            TotalCurvatureVariationDeltaPercent = totalCurvatureVariationDeltaPercent;
            MinimumBodyClearanceDeltaMeters = minimumBodyClearanceDeltaMeters;
        }

        public bool IsFeasible { get; }

        public double PathLengthMeters { get; }

        /// <summary>
        /// The peak absolute curvature and the peak curvature derivative along the path, both taken
        /// from the producer rather than computed here.
        /// </summary>
        public double MaximumAbsoluteVehicleCurvaturePerMeter { get; }

        public double MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter { get; }

        public double RootMeanSquareVehicleCurvaturePerMeter { get; }

        public double TotalAbsoluteCurvatureVariationPerMeter { get; }

        public double CurvatureVariationEnergy { get; }

        /// <summary>Same value as CurvatureVariationEnergy, under the name the Local G2 gates use.</summary>
        public double CurvatureVariationCost => CurvatureVariationEnergy;

        /// <summary>
        /// The smallest body clearance along the path, stored as given; it is not recomputed from
        /// the path.
        /// </summary>
        public double MinimumBodyClearanceMeters { get; }

        public double PathLengthDeltaPercent { get; }

        public double MaximumCurvatureDeltaPercent { get; }

        public double TotalCurvatureVariationDeltaPercent { get; }

        public double MinimumBodyClearanceDeltaMeters { get; }
    }

    /// <summary>
    /// Outcome of one Local G2 region: its first window, the curvature mismatches it covered, the
    /// chosen candidate and the raw and result metrics of the window.
    /// </summary>
    public sealed class PathSmoothingRegionReport
    {
        /// <summary>
        /// Each argument is stored unchanged except the mismatch list, which is copied. A null list
        /// gives an empty collection.
        /// </summary>
        public PathSmoothingRegionReport(
            int segmentIndex,
            double startArcLengthMeters,
            double endArcLengthMeters,
            IReadOnlyList<double> curvatureMismatchesPerMeter,
            double windowLengthMeters,
            double replacedLengthMeters,
            double leftWindowLengthMeters,
            double rightWindowLengthMeters,
            int candidateCount,
            int selectedCandidateIndex,
            PathSmoothingRegionStatus status,
            PathSmoothingRegionFailureReason failureReason,
            double rawPeakCurvatureDerivativePerSquareMeter,
            double resultPeakCurvatureDerivativePerSquareMeter,
            double rawCurvatureVariationCost,
            double resultCurvatureVariationCost,
            double maximumDeviationMeters,
            double minimumBodyClearanceMeters,
            double maximumAbsoluteVehicleCurvaturePerMeter,
            bool supportsConfiguredMinimumSpeed)
        {
            SegmentIndex = segmentIndex;
            StartArcLengthMeters = startArcLengthMeters;
            EndArcLengthMeters = endArcLengthMeters;
            // Copying into a new List separates the report from the caller's list, and the
            // ReadOnlyCollection wrapper blocks writes through the property.
            CurvatureMismatchesPerMeter = new ReadOnlyCollection<double>(new List<double>(curvatureMismatchesPerMeter ?? Array.Empty<double>()));
            WindowLengthMeters = windowLengthMeters;
            ReplacedLengthMeters = replacedLengthMeters;
            LeftWindowLengthMeters = leftWindowLengthMeters;
            RightWindowLengthMeters = rightWindowLengthMeters;
            CandidateCount = candidateCount;
            SelectedCandidateIndex = selectedCandidateIndex;
            Status = status;
            FailureReason = failureReason;
            RawPeakCurvatureDerivativePerSquareMeter = rawPeakCurvatureDerivativePerSquareMeter;
            ResultPeakCurvatureDerivativePerSquareMeter = resultPeakCurvatureDerivativePerSquareMeter;
            RawCurvatureVariationCost = rawCurvatureVariationCost;
            ResultCurvatureVariationCost = resultCurvatureVariationCost;
            MaximumDeviationMeters = maximumDeviationMeters;
            MinimumBodyClearanceMeters = minimumBodyClearanceMeters;
            MaximumAbsoluteVehicleCurvaturePerMeter = maximumAbsoluteVehicleCurvaturePerMeter;
            SupportsConfiguredMinimumSpeed = supportsConfiguredMinimumSpeed;
        }

        public int SegmentIndex { get; }

        /// <summary>
        /// The arc-length range of the region in meters, stored as given; nothing checks that the
        /// start comes before the end.
        /// </summary>
        public double StartArcLengthMeters { get; }

        public double EndArcLengthMeters { get; }

        public IReadOnlyList<double> CurvatureMismatchesPerMeter { get; }

        /// <summary>
        /// The window, replaced, left and right lengths are independent arguments, and the
        /// constructor does not check that they fit together.
        /// </summary>
        public double WindowLengthMeters { get; }

        public double ReplacedLengthMeters { get; }

        public double LeftWindowLengthMeters { get; }

        public double RightWindowLengthMeters { get; }

        public int CandidateCount { get; }

        /// <summary>
        /// Stored as given, whatever CandidateCount is.
        /// </summary>
        public int SelectedCandidateIndex { get; }

        /// <summary>
        /// Status and FailureReason are independent arguments; the constructor does not tie a
        /// failure reason to a failed status.
        /// </summary>
        public PathSmoothingRegionStatus Status { get; }

        public PathSmoothingRegionFailureReason FailureReason { get; }

        /// <summary>
        /// The raw and result values come in pairs, describing the window before and after
        /// replacement. Their difference is not computed here.
        /// </summary>
        public double RawPeakCurvatureDerivativePerSquareMeter { get; }

        public double ResultPeakCurvatureDerivativePerSquareMeter { get; }

        public double RawCurvatureVariationCost { get; }

        public double ResultCurvatureVariationCost { get; }

        public double MaximumDeviationMeters { get; }

        public double MinimumBodyClearanceMeters { get; }

        public double MaximumAbsoluteVehicleCurvaturePerMeter { get; }

        /// <summary>
        /// Stored as given; it is not derived from the curvature values above.
        /// </summary>
        public bool SupportsConfiguredMinimumSpeed { get; }
    }
}
