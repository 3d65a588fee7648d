/*
 * Immutable outcome of a smoothing run, built only through two factories because the constructor
 * is private. PublishLocalG2 accepts the four publishing statuses (Complete, PartialImprovement,
 * NotNeeded, Unchanged). It requires a non-empty path and segments plus feasible diagnostics, and
 * it stores copies of all three lists with the method set to LocalG2Quintic. Failure accepts every
 * other defined status, leaves Method null and shares the static empty lists. Any instance with a
 * non-empty path therefore comes from PublishLocalG2 and has passed its checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.PathSmoothing
{
    public sealed class PathSmoothingResult
    {
        /// <summary>
        /// Read-only wrappers around empty lists, so every failure result can share them without
        /// one result changing another.
        /// </summary>
        private static readonly IReadOnlyList<SmoothedPathPoint> EmptyPath =
            new ReadOnlyCollection<SmoothedPathPoint>(new List<SmoothedPathPoint>());

        private static readonly IReadOnlyList<SmoothedPathSegment> EmptySegments =
            new ReadOnlyCollection<SmoothedPathSegment>(new List<SmoothedPathSegment>());
        private static readonly IReadOnlyList<PathSmoothingRegionReport> EmptyRegionReports =
            new ReadOnlyCollection<PathSmoothingRegionReport>(
                new List<PathSmoothingRegionReport>());

        private PathSmoothingResult(
            PathSmoothingStatus status,
            SmoothingMethod? method,
            IReadOnlyList<SmoothedPathPoint> path,
            IReadOnlyList<SmoothedPathSegment> segments,
            PathSmoothingDiagnostics diagnostics,
            IReadOnlyList<PathSmoothingRegionReport> regionReports)
        {
            Status = status;
            Method = method;
            Path = path;
            Segments = segments;
            RegionReports = regionReports;
            // Only Failure can pass null diagnostics, because publishing rejects them. Without
            // diagnostics, a zeroed metrics object with a zero duration and an explanatory message
            // is used.
            Diagnostics = diagnostics ?? new PathSmoothingDiagnostics(
                new PathQualityMetrics(),
                TimeSpan.Zero,
                "No smoothing diagnostics were supplied.");
        }

        public PathSmoothingStatus Status { get; }

        /// <summary>
        /// Null for failures; LocalG2Quintic for every published result.
        /// </summary>
        public SmoothingMethod? Method { get; }

        public IReadOnlyList<SmoothedPathPoint> Path { get; }

        public IReadOnlyList<SmoothedPathSegment> Segments { get; }

        public IReadOnlyList<PathSmoothingRegionReport> RegionReports { get; }

        public PathSmoothingDiagnostics Diagnostics { get; }

        public static PathSmoothingResult PublishLocalG2(
            PathSmoothingStatus status,
            IReadOnlyList<SmoothedPathPoint> path,
            IReadOnlyList<SmoothedPathSegment> segments,
            PathSmoothingDiagnostics diagnostics,
            IReadOnlyList<PathSmoothingRegionReport> regionReports)
        {
            // Only these four statuses describe a path that can be published. Failure enforces the
            // same set from the opposite side.
            if (status != PathSmoothingStatus.Complete &&
                status != PathSmoothingStatus.PartialImprovement &&
                status != PathSmoothingStatus.NotNeeded &&
                status != PathSmoothingStatus.Unchanged)
            {
                throw new ArgumentException(
                    "Use a Local G2 publication status.",
                    nameof(status));
            }
            // Checked here because the CopyReadOnly in this class reads source.Count without a
            // null test, and ValidatePublishedResult does not check region reports. An empty list
            // is accepted.
            if (regionReports == null)
            {
                throw new ArgumentNullException(nameof(regionReports));
            }

            // Validation has to run before copying, for the same reason: a null path or segment
            // list would otherwise fail inside CopyReadOnly.
            ValidatePublishedResult(path, segments, diagnostics);
            return new PathSmoothingResult(
                status,
                SmoothingMethod.LocalG2Quintic,
                CopyReadOnly(path),
                CopyReadOnly(segments),
                diagnostics,
                CopyReadOnly(regionReports));
        }

        public static PathSmoothingResult Failure(
            PathSmoothingStatus status,
            PathSmoothingDiagnostics diagnostics)
        {
            // Failure refuses the publishing statuses, so a "successful" result can never carry an
            // empty path.
            if (status == PathSmoothingStatus.Complete ||
                status == PathSmoothingStatus.PartialImprovement ||
                status == PathSmoothingStatus.NotNeeded ||
                status == PathSmoothingStatus.Unchanged)
            {
                throw new ArgumentException(
                    "Use PublishLocalG2 to publish a path.",
                    nameof(status));
            }
            // Rejects integers cast to the enum that match no named status, which the equality
            // tests above would let through.
            if (!Enum.IsDefined(typeof(PathSmoothingStatus), status))
            {
                throw new ArgumentOutOfRangeException(nameof(status));
            }

            return new PathSmoothingResult(
                status,
                null,
                EmptyPath,
                EmptySegments,
                diagnostics,
                EmptyRegionReports);
        }

        /// <summary>
        /// Throws ArgumentException on the first broken rule. The list elements themselves are not
        /// inspected.
        /// </summary>
        private static void ValidatePublishedResult(
            IReadOnlyList<SmoothedPathPoint> path,
            IReadOnlyList<SmoothedPathSegment> segments,
            PathSmoothingDiagnostics diagnostics)
        {
            if (path == null || path.Count == 0)
            {
                throw new ArgumentException(
                    "Published smoothing results require a non-empty path.",
                    nameof(path));
            }
            if (segments == null || segments.Count == 0)
            {
                throw new ArgumentException(
                    "Published smoothing results require non-empty segments.",
                    nameof(segments));
            }
            if (diagnostics == null || diagnostics.Metrics == null ||
                !diagnostics.Metrics.IsFeasible)
            {
                throw new ArgumentException(
                    "Published smoothing results require feasible diagnostics.",
                    nameof(diagnostics));
            }
        }

        /// <summary>
        /// Shallow copy into a fresh read-only list, so the caller's later changes to its list do
        /// not show in the result. It does not accept null.
        /// </summary>
        private static IReadOnlyList<T> CopyReadOnly<T>(IReadOnlyList<T> source)
        {
            var copied = new List<T>(source.Count);
            for (int index = 0; index < source.Count; index++)
            {
                copied.Add(source[index]);
            }

            return new ReadOnlyCollection<T>(copied);
        }
    }
}
