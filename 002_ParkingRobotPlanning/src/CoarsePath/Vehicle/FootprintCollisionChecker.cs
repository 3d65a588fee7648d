/*
 * Decides whether the vehicle rectangle stays inside the grid and clear of occupied cells, either
 * at one pose or along a straight move between two poses, and reports the smallest sampled body
 * clearance. A pose check first requires every corner to map into the grid. It then accepts at
 * once when the map's conservative centre distance exceeds the circumradius, and otherwise runs an
 * exact rectangle-versus-cell test on the occupied cells inside the rectangle's envelope. Moves
 * with exactly equal headings are certified in one pass by sweeping the rectangle against occupied
 * cells. Turning moves are split into segments whose midpoints are checked with an inflated
 * rectangle, and a bounded-heading certifier is tried when a midpoint fails. Optional performance
 * counters record phases and cell visits without changing any result.
 */
using System;
using ParkingRobot.Planning.CoarsePath.Search;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Vehicle
{
    /// <summary>Conservative discrete-pose and continuous-motion checks against the occupancy grid.</summary>
    public sealed class FootprintCollisionChecker
    {
        public FootprintCollisionChecker()
        {
        }

        /// <summary>
        /// Public entry without performance tracking. additionalMarginMeters inflates only the
        /// rectangle tested for collision; bodyClearanceMeters is measured from the rectangle
        /// without that extra margin.
        /// </summary>
        public bool IsPoseCollisionFree(
            Pose2D pose,
            PlanningGridMap map,
            VehicleParameters vehicle,
            double additionalMarginMeters,
            out double bodyClearanceMeters)
        {
            return IsPoseCollisionFree(pose, map, vehicle, additionalMarginMeters, out bodyClearanceMeters, null);
        }

        internal bool IsPoseCollisionFree(
            Pose2D pose,
            PlanningGridMap map,
            VehicleParameters vehicle,
            double additionalMarginMeters,
            out double bodyClearanceMeters,
            SearchPerformanceAccumulator performance)
        {
            performance?.Increment(CoarsePathPerformanceCounter.PoseCollisionCheck);
            // Zero is reported whenever the check fails before a distance is read.
            bodyClearanceMeters = 0.0;
            // The body footprint is built first with zero extra margin because it supplies the
            // centre and radius for the clearance figure.
            if (map == null ||
                !NumericGuard.IsFinite(additionalMarginMeters) ||
                additionalMarginMeters < 0.0 ||
                !VehicleFootprint.TryCreate(pose, vehicle, 0.0, out VehicleFootprint bodyFootprint))
            {
                return false;
            }

            VehicleFootprint checkedFootprint = bodyFootprint;
            // With no extra margin the body footprint doubles as the checked one, which saves a
            // second construction.
            if (additionalMarginMeters != 0.0 &&
                !VehicleFootprint.TryCreate(pose, vehicle, additionalMarginMeters, out checkedFootprint))
            {
                return false;
            }

            return IsFootprintCollisionFree(
                bodyFootprint,
                checkedFootprint,
                map,
                out bodyClearanceMeters,
                performance);
        }

        /// <summary>
        /// Both footprints come from the same pose, so they share a centre and differ only in size.
        /// </summary>
        private static bool IsFootprintCollisionFree(
            VehicleFootprint bodyFootprint,
            VehicleFootprint checkedFootprint,
            PlanningGridMap map,
            out double bodyClearanceMeters,
            SearchPerformanceAccumulator performance)
        {
            bodyClearanceMeters = 0.0;
            // Containment is tested on the larger checked rectangle, so the inflated margin must
            // stay inside the grid as well.
            if (!AreCornersInsideMap(checkedFootprint, map))
            {
                return false;
            }

            // The distance is read at the footprint centre, which sits at the vehicle offset from
            // the pose rather than at the pose itself.
            double centerDistance = map.GetConservativeObstacleDistanceMeters(
                bodyFootprint.CenterX,
                bodyFootprint.CenterY);
            // Clearance uses the body radius even when the collision test uses the inflated one.
            // Example: a centre distance of 2.0 m and a body circumradius of 1.5 m give 0.5 m.
            bodyClearanceMeters = GetBodyClearance(centerDistance, bodyFootprint.CircumscribedRadiusMeters);

            // Footprints and the body circumradius are in metres. When the certified centre-to-obstacle distance
            // exceeds that distance, no rectangle can touch the occupied-cell centre used by the grid's safe metric.
            if (centerDistance > checkedFootprint.CircumscribedRadiusMeters)
            {
                performance?.Increment(CoarsePathPerformanceCounter.PoseDistanceFastAccept);
                return true;
            }

            // This is the slow path: occupied cells near the rectangle are tested one by one only
            // when the centre distance cannot rule out contact.
            return !IntersectsOccupiedCell(checkedFootprint, map, performance);
        }

        /// <summary>
        /// Public entry without performance tracking; maximumCenterStepMeters must be positive and
        /// finite.
        /// </summary>
        public bool IsSweptMotionCollisionFree(
            Pose2D from,
            Pose2D to,
            PlanningGridMap map,
            VehicleParameters vehicle,
            double maximumCenterStepMeters,
            out double minimumBodyClearanceMeters)
        {
            return IsSweptMotionCollisionFree(from, to, map, vehicle, maximumCenterStepMeters, out minimumBodyClearanceMeters, null);
        }

        internal bool IsSweptMotionCollisionFree(
            Pose2D from,
            Pose2D to,
            PlanningGridMap map,
            VehicleParameters vehicle,
            double maximumCenterStepMeters,
            out double minimumBodyClearanceMeters,
            SearchPerformanceAccumulator performance)
        {
            // The phase stays open until the method returns, including the time spent in any
            // nested certification call.
            using var sweepPhase = performance?.Enter(CoarsePathPerformancePhase.SweepPrimary);
            performance?.Increment(CoarsePathPerformanceCounter.SweptMotionCheck);
            minimumBodyClearanceMeters = 0.0;
            if (map == null || from == null || to == null ||
                !NumericGuard.IsFinite(maximumCenterStepMeters) ||
                maximumCenterStepMeters <= 0.0 ||
                !NumericGuard.IsFinite(from.X) || !NumericGuard.IsFinite(from.Y) || !NumericGuard.IsFinite(from.Heading) ||
                !NumericGuard.IsFinite(to.X) || !NumericGuard.IsFinite(to.Y) || !NumericGuard.IsFinite(to.Heading) ||
                !VehicleFootprint.TryCreate(from, vehicle, 0.0, out VehicleFootprint fromFootprint))
            {
                return false;
            }

            // Capping the segment length at half a cell keeps the per-segment travel estimate used
            // below within half a cell, whatever step the caller passes.
            double minimumSegmentLength = Math.Min(maximumCenterStepMeters, map.ResolutionMeters / 2.0);
            // A zero, negative or non-finite resolution ends the check here.
            if (!NumericGuard.IsPositiveFinite(minimumSegmentLength))
            {
                return false;
            }

            performance?.Increment(CoarsePathPerformanceCounter.PoseCollisionCheck);
            // The start pose is checked with no extra margin, and its clearance seeds the running
            // minimum.
            if (!IsFootprintCollisionFree(
                fromFootprint,
                fromFootprint,
                map,
                out double fromClearance,
                performance))
            {
                return false;
            }
            minimumBodyClearanceMeters = fromClearance;

            double translationX = to.X - from.X;
            double translationY = to.Y - from.Y;
            // The length is used only to size the segment count; a non-finite length ends the
            // check.
            double translationLength = Math.Sqrt(translationX * translationX + translationY * translationY);
            if (!NumericGuard.IsFinite(translationLength))
            {
                return false;
            }

            // The shortest signed difference takes the short way round. For example, going from
            // 3.1 to -3.1 rad turns by about 0.08 rad instead of 6.2.
            double headingDifference = AngleMath.ShortestSignedDifference(from.Heading, to.Heading);
            if (!NumericGuard.IsFinite(headingDifference))
            {
                return false;
            }

            // This is the lever arm from the pose reference point to the footprint centre.
            double rearOffsetDistance = Math.Sqrt(
                vehicle.FootprintOffsetXMeters * vehicle.FootprintOffsetXMeters +
                vehicle.FootprintOffsetYMeters * vehicle.FootprintOffsetYMeters);
            // Offset plus circumradius bounds the distance from the pose point to any footprint
            // point, so multiplying it by a heading change bounds how far a rotation can move that
            // point.
            double arcAmplificationMeters = rearOffsetDistance + fromFootprint.CircumscribedRadiusMeters;
            if (!NumericGuard.IsFinite(arcAmplificationMeters))
            {
                return false;
            }

            // Example: a 1.0 m translation, a 1.2 m offset, a 0.5 rad turn and a 0.05 m minimum
            // segment give ceil((1.0 + 0.6) / 0.05) = 32 segments.
            double segmentCountEstimate = Math.Ceiling(
                (translationLength + rearOffsetDistance * Math.Abs(headingDifference)) / minimumSegmentLength);
            // Counts beyond the int range are rejected before the cast.
            if (!NumericGuard.IsFinite(segmentCountEstimate) || segmentCountEstimate > int.MaxValue)
            {
                return false;
            }
            // A move with zero length and zero turn still gets one segment.
            int segmentCount = Math.Max(1, (int)segmentCountEstimate);
            // Exact floating-point equality sends only truly identical headings to the translation
            // sweep. Any nonzero turn, however small, takes the segmented path.
            if (from.Heading == to.Heading)
            {
                performance?.Increment(CoarsePathPerformanceCounter.FixedHeadingSweep);
                return IsFixedHeadingTranslationCollisionFree(
                    from,
                    to,
                    map,
                    vehicle,
                    fromFootprint,
                    segmentCount,
                    fromClearance,
                    out minimumBodyClearanceMeters,
                    performance);
            }

            performance?.Increment(CoarsePathPerformanceCounter.RotatingSweep);
            Pose2D previousPose = from;
            for (int index = 1; index <= segmentCount; index++)
            {
                // Each pose is interpolated linearly in x, y and heading from the start, not
                // accumulated from the previous pose, so rounding does not drift across segments.
                double currentFraction = (double)index / segmentCount;
                double midpointFraction = (index - 0.5) / segmentCount;
                Pose2D currentPose = new Pose2D(
                    from.X + translationX * currentFraction,
                    from.Y + translationY * currentFraction,
                    from.Heading + headingDifference * currentFraction);
                Pose2D midpointPose = new Pose2D(
                    from.X + translationX * midpointFraction,
                    from.Y + translationY * midpointFraction,
                    from.Heading + headingDifference * midpointFraction);

                double previousDeltaX = currentPose.X - previousPose.X;
                double previousDeltaY = currentPose.Y - previousPose.Y;
                double previousCenterDistance = Math.Sqrt(
                    previousDeltaX * previousDeltaX +
                    previousDeltaY * previousDeltaY);
                // This equals |headingDifference| / segmentCount up to rounding, because both
                // headings are interpolated from the start.
                double headingChangeMagnitude = Math.Abs(currentPose.Heading - previousPose.Heading);
                // Half the segment's centre step plus half the lever-arm rotation bounds how far
                // any footprint point moves from its midpoint position within the segment.
                // Inflating the midpoint rectangle by that amount covers the whole segment with
                // one check.
                double amplifiedPreviousMidpointOffset = 0.5 * (previousCenterDistance + arcAmplificationMeters * headingChangeMagnitude);
                if (!NumericGuard.IsFinite(amplifiedPreviousMidpointOffset) ||
                    !IsPoseCollisionFree(
                        midpointPose,
                        map,
                        vehicle,
                        amplifiedPreviousMidpointOffset,
                        out double midpointClearance,
                        performance))
                {
                    performance?.Increment(CoarsePathPerformanceCounter.PrimaryMidpointRejected);
                    // When a midpoint fails, the whole move gets one more chance through the
                    // bounded-heading certifier. Its answer is final, and the loop does not
                    // resume.
                    if (TryCertifyBoundedHeadingSweep(
                        from,
                        to,
                        map,
                        vehicle,
                        segmentCount,
                        headingDifference,
                        fromClearance,
                        out double boundedClearance,
                        performance))
                    {
                        minimumBodyClearanceMeters = boundedClearance;
                        return true;
                    }

                    return false;
                }

                // The reported clearance is the minimum over the start, each midpoint and the end,
                // not a continuous minimum.
                minimumBodyClearanceMeters = Math.Min(minimumBodyClearanceMeters, midpointClearance);
                previousPose = currentPose;
            }

            // The end pose is checked with no inflation, and its clearance joins the running
            // minimum.
            if (!IsPoseCollisionFree(to, map, vehicle, 0.0, out double finalBodyClearance, performance))
            {
                return false;
            }
            minimumBodyClearanceMeters = Math.Min(minimumBodyClearanceMeters, finalBodyClearance);
            return true;
        }

        /// <summary>
        /// The caller has already checked the start pose, so only the end corners are tested for
        /// containment before the sweep.
        /// </summary>
        private bool IsFixedHeadingTranslationCollisionFree(
            Pose2D from,
            Pose2D to,
            PlanningGridMap map,
            VehicleParameters vehicle,
            VehicleFootprint fromFootprint,
            int segmentCount,
            double fromClearanceMeters,
            out double minimumBodyClearanceMeters,
            SearchPerformanceAccumulator performance)
        {
            minimumBodyClearanceMeters = fromClearanceMeters;
            // Failure to build the end footprint or the sweep, including non-finite sweep bounds,
            // rejects the move.
            if (!VehicleFootprint.TryCreate(to, vehicle, 0.0, out VehicleFootprint toFootprint) ||
                !AreCornersInsideMap(toFootprint, map) ||
                !FixedHeadingTranslationSweep.TryCreate(fromFootprint, toFootprint, out FixedHeadingTranslationSweep sweep))
            {
                return false;
            }

            // One scan of occupied cells against the swept shape decides collision for the whole
            // translation; the loop below cannot reject because of obstacles.
            if (IntersectsTranslationOccupiedCell(sweep, map, performance, bounded: false))
            {
                return false;
            }

            double translationX = to.X - from.X;
            double translationY = to.Y - from.Y;
            // Midpoints only add clearance samples and require each midpoint rectangle's corners
            // to lie inside the grid.
            for (int index = 1; index <= segmentCount; index++)
            {
                double midpointFraction = (index - 0.5) / segmentCount;
                if (!VehicleFootprint.TryCreate(
                        new Pose2D(
                            from.X + translationX * midpointFraction,
                            from.Y + translationY * midpointFraction,
                            from.Heading),
                        vehicle,
                        0.0,
                        out VehicleFootprint midpointFootprint) ||
                    !AreCornersInsideMap(midpointFootprint, map))
                {
                    return false;
                }

                double midpointCenterDistance = map.GetConservativeObstacleDistanceMeters(
                    midpointFootprint.CenterX,
                    midpointFootprint.CenterY);
                minimumBodyClearanceMeters = Math.Min(
                    minimumBodyClearanceMeters,
                    GetBodyClearance(midpointCenterDistance, midpointFootprint.CircumscribedRadiusMeters));
            }

            double targetCenterDistance = map.GetConservativeObstacleDistanceMeters(
                toFootprint.CenterX,
                toFootprint.CenterY);
            minimumBodyClearanceMeters = Math.Min(
                minimumBodyClearanceMeters,
                GetBodyClearance(targetCenterDistance, toFootprint.CircumscribedRadiusMeters));
            return true;
        }

        /// <summary>
        /// Fallback for turning moves whose segmented midpoint test failed.
        /// BoundedHeadingSweep.TryCreate supplies end footprints and a translation sweep, and that
        /// sweep is tested against occupied cells as in the fixed-heading case. Midpoints then
        /// contribute clearance and containment checks, and the end pose gets a full pose check.
        /// </summary>
        private bool TryCertifyBoundedHeadingSweep(
            Pose2D from,
            Pose2D to,
            PlanningGridMap map,
            VehicleParameters vehicle,
            int segmentCount,
            double headingDeltaRadians,
            double fromClearanceMeters,
            out double minimumBodyClearanceMeters,
            SearchPerformanceAccumulator performance)
        {
            using var phase = performance?.Enter(CoarsePathPerformancePhase.BoundedCertification);
            performance?.Increment(CoarsePathPerformanceCounter.BoundedHeadingAttempt);
            // Clearance restarts from the start value, since the caller replaces whatever the
            // failed primary loop had gathered with this method's result.
            minimumBodyClearanceMeters = fromClearanceMeters;
            if (!BoundedHeadingSweep.TryCreate(
                from,
                to,
                vehicle,
                out VehicleFootprint fromFootprint,
                out VehicleFootprint toFootprint,
                out FixedHeadingTranslationSweep translation))
            {
                performance?.Increment(CoarsePathPerformanceCounter.BoundedHeadingConstructionRejected);
                return false;
            }

            if (!AreCornersInsideMap(fromFootprint, map) || !AreCornersInsideMap(toFootprint, map))
            {
                performance?.Increment(CoarsePathPerformanceCounter.BoundedHeadingBoundsRejected);
                return false;
            }

            if (IntersectsTranslationOccupiedCell(translation, map, performance, bounded: true))
            {
                performance?.Increment(CoarsePathPerformanceCounter.BoundedHeadingOccupiedCellRejected);
                return false;
            }

            double translationX = to.X - from.X;
            double translationY = to.Y - from.Y;
            for (int index = 1; index <= segmentCount; index++)
            {
                double midpointFraction = (index - 0.5) / segmentCount;
                Pose2D midpointPose = new Pose2D(
                    from.X + translationX * midpointFraction,
                    from.Y + translationY * midpointFraction,
                    from.Heading + headingDeltaRadians * midpointFraction);
                if (!VehicleFootprint.TryCreate(
                        midpointPose,
                        vehicle,
                        0.0,
                        out VehicleFootprint midpointFootprint) ||
                    !AreCornersInsideMap(midpointFootprint, map))
                {
                    performance?.Increment(CoarsePathPerformanceCounter.BoundedHeadingClearanceRejected);
                    return false;
                }

                double midpointCenterDistance = map.GetConservativeObstacleDistanceMeters(
                    midpointFootprint.CenterX,
                    midpointFootprint.CenterY);
                minimumBodyClearanceMeters = Math.Min(
                    minimumBodyClearanceMeters,
                    GetBodyClearance(midpointCenterDistance, midpointFootprint.CircumscribedRadiusMeters));
            }

            // Unlike the fixed-heading path, the end pose here is checked in full, including its
            // occupied cells.
            if (!IsPoseCollisionFree(to, map, vehicle, 0.0, out double finalBodyClearance, performance))
            {
                performance?.Increment(CoarsePathPerformanceCounter.BoundedHeadingClearanceRejected);
                return false;
            }
            minimumBodyClearanceMeters = Math.Min(minimumBodyClearanceMeters, finalBodyClearance);
            performance?.Increment(CoarsePathPerformanceCounter.BoundedHeadingAccepted);
            return true;
        }

        /// <summary>
        /// Shared occupied-cell scan for both translation certifiers; `bounded` only selects which
        /// performance phase and counters receive the tallies.
        /// </summary>
        private static bool IntersectsTranslationOccupiedCell(
            FixedHeadingTranslationSweep sweep,
            PlanningGridMap map,
            SearchPerformanceAccumulator performance,
            bool bounded)
        {
            CoarsePathPerformancePhase scanPhase = bounded
                ? CoarsePathPerformancePhase.BoundedCellScan
                : CoarsePathPerformancePhase.FixedTranslationCellScan;
            CoarsePathPerformanceCounter cellVisitCounter = bounded
                ? CoarsePathPerformanceCounter.BoundedCellVisit
                : CoarsePathPerformanceCounter.FixedTranslationCellVisit;
            CoarsePathPerformanceCounter occupiedCellCounter = bounded
                ? CoarsePathPerformanceCounter.BoundedOccupiedCellTest
                : CoarsePathPerformanceCounter.FixedTranslationOccupiedCellTest;
            CoarsePathPerformanceCounter rowVisitCounter = bounded
                ? CoarsePathPerformanceCounter.BoundedIndexRowVisit
                : CoarsePathPerformanceCounter.FixedTranslationIndexRowVisit;
            CoarsePathPerformanceCounter columnReadCounter = bounded
                ? CoarsePathPerformanceCounter.BoundedIndexColumnRead
                : CoarsePathPerformanceCounter.FixedTranslationIndexColumnRead;
            using var phase = performance?.Enter(scanPhase);
            // The sweep's padded envelope limits the scan to candidate cells.
            GetCellRange(
                map,
                sweep.MinX,
                sweep.MaxX,
                sweep.MinY,
                sweep.MaxY,
                out int firstRow,
                out int lastRow,
                out int firstCol,
                out int lastCol);

            OccupiedCellEnumerator cells = map.EnumerateOccupiedCells(firstRow, lastRow, firstCol, lastCol);
            while (cells.MoveNext())
            {
                int row = cells.Row;
                int col = cells.Column;
                performance?.Increment(occupiedCellCounter);
                GetCellBoundsMeters(
                    map,
                    row,
                    col,
                    out double cellMinX,
                    out double cellMaxX,
                    out double cellMinY,
                    out double cellMaxY);
                // The scan returns on the first cell that the sweep cannot be proved clear of.
                if (sweep.IntersectsCell(cellMinX, cellMaxX, cellMinY, cellMaxY))
                {
                    // Counts the cells up to and including the hit, in row-major order over the
                    // range. Example: rows 2..4 and columns 10..14 (5 wide) with a hit at row 3,
                    // column 12 give 1*5 + 2 + 1 = 8. Long arithmetic keeps large ranges from
                    // overflowing.
                    performance?.Add(
                        cellVisitCounter,
                        (row - (long)firstRow) * (lastCol - firstCol + 1L) + col - firstCol + 1L);
                    performance?.Add(rowVisitCounter, cells.RowVisitCount);
                    performance?.Add(columnReadCounter, cells.ColumnReadCount);
                    return true;
                }
            }

            // With no hit the whole range is charged: 3 rows by 5 columns gives 15 in the example
            // above.
            performance?.Add(cellVisitCounter, (lastRow - firstRow + 1L) * (lastCol - firstCol + 1L));
            performance?.Add(rowVisitCounter, cells.RowVisitCount);
            performance?.Add(columnReadCounter, cells.ColumnReadCount);
            return false;
        }

        /// <summary>
        /// A footprint counts as inside when TryWorldToGrid accepts all four corners; the first
        /// rejected corner ends the test.
        /// </summary>
        private static bool AreCornersInsideMap(VehicleFootprint footprint, PlanningGridMap map)
        {
            for (int cornerIndex = 0; cornerIndex < 4; cornerIndex++)
            {
                footprint.GetCorner(cornerIndex, out double x, out double y);
                if (!map.TryWorldToGrid(x, y, out _, out _))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsFootprintInsideMap(Pose2D pose, PlanningGridMap map, VehicleParameters vehicle)
        {
            return map != null &&
                   VehicleFootprint.TryCreate(pose, vehicle, 0.0, out VehicleFootprint footprint) &&
                   AreCornersInsideMap(footprint, map);
        }

        /// <summary>
        /// An infinite distance passes through as infinite clearance. Any other non-finite input
        /// gives 0, and the result is clamped at 0 so that overlap never shows as negative
        /// clearance.
        /// </summary>
        private static double GetBodyClearance(double centerDistanceMeters, double bodyRadiusMeters)
        {
            if (double.IsPositiveInfinity(centerDistanceMeters))
            {
                return double.PositiveInfinity;
            }

            return NumericGuard.IsFinite(centerDistanceMeters) && NumericGuard.IsFinite(bodyRadiusMeters)
                ? Math.Max(0.0, centerDistanceMeters - bodyRadiusMeters)
                : 0.0;
        }

        /// <summary>
        /// Exact per-cell test used for single poses. Touching counts as a hit because the
        /// separation test is strict.
        /// </summary>
        private static bool IntersectsOccupiedCell(
            VehicleFootprint footprint,
            PlanningGridMap map,
            SearchPerformanceAccumulator performance)
        {
            using var phase = performance?.Enter(CoarsePathPerformancePhase.PoseCellScan);
            GetCellRange(
                map,
                footprint.MinX,
                footprint.MaxX,
                footprint.MinY,
                footprint.MaxY,
                out int firstRow,
                out int lastRow,
                out int firstCol,
                out int lastCol);

            OccupiedCellEnumerator cells = map.EnumerateOccupiedCells(firstRow, lastRow, firstCol, lastCol);
            while (cells.MoveNext())
            {
                int row = cells.Row;
                int col = cells.Column;
                performance?.Increment(CoarsePathPerformanceCounter.PoseOccupiedCellTest);
                GetCellBoundsMeters(
                    map,
                    row,
                    col,
                    out double cellMinX,
                    out double cellMaxX,
                    out double cellMinY,
                    out double cellMaxY);
                if (OrientedRectangleCellIntersection.Intersects(footprint, cellMinX, cellMaxX, cellMinY, cellMaxY))
                {
                    performance?.Add(
                        CoarsePathPerformanceCounter.PoseCellVisit,
                        (row - (long)firstRow) * (lastCol - firstCol + 1L) + col - firstCol + 1L);
                    performance?.Add(CoarsePathPerformanceCounter.PoseIndexRowVisit, cells.RowVisitCount);
                    performance?.Add(CoarsePathPerformanceCounter.PoseIndexColumnRead, cells.ColumnReadCount);
                    return true;
                }
            }

            performance?.Add(CoarsePathPerformanceCounter.PoseCellVisit, (lastRow - firstRow + 1L) * (lastCol - firstCol + 1L));
            performance?.Add(CoarsePathPerformanceCounter.PoseIndexRowVisit, cells.RowVisitCount);
            performance?.Add(CoarsePathPerformanceCounter.PoseIndexColumnRead, cells.ColumnReadCount);
            return false;
        }

        /// <summary>
        /// Converts a metre box into inclusive row and column ranges clamped to the grid, with
        /// Bounds divided by 1000 before use alongside metre coordinates. The first index is
        /// lowered by one so that a box edge on a cell boundary still includes the neighbouring
        /// cell. Example: origin 0, resolution 0.1, minX 0.35 and maxX 0.62 give columns 2 through
        /// 6.
        /// </summary>
        private static void GetCellRange(
            PlanningGridMap map,
            double minX,
            double maxX,
            double minY,
            double maxY,
            out int firstRow,
            out int lastRow,
            out int firstCol,
            out int lastCol)
        {
            double originX = map.Bounds.XMin / 1000.0;
            double originY = map.Bounds.YMin / 1000.0;
            firstCol = Clamp((int)Math.Floor((minX - originX) / map.ResolutionMeters) - 1, 0, map.Cols - 1);
            lastCol = Clamp((int)Math.Floor((maxX - originX) / map.ResolutionMeters), 0, map.Cols - 1);
            firstRow = Clamp((int)Math.Floor((minY - originY) / map.ResolutionMeters) - 1, 0, map.Rows - 1);
            lastRow = Clamp((int)Math.Floor((maxY - originY) / map.ResolutionMeters), 0, map.Rows - 1);
        }

        private static void GetCellBoundsMeters(
            PlanningGridMap map,
            int row,
            int col,
            out double cellMinX,
            out double cellMaxX,
            out double cellMinY,
            out double cellMaxY)
        {
            // Cells start at the origin plus index times resolution. The max edge is clipped to
            // the map bound, so a partial last cell does not extend past the map.
            cellMinX = map.Bounds.XMin / 1000.0 + col * map.ResolutionMeters;
            cellMinY = map.Bounds.YMin / 1000.0 + row * map.ResolutionMeters;
            cellMaxX = Math.Min(map.Bounds.XMax / 1000.0, cellMinX + map.ResolutionMeters);
            cellMaxY = Math.Min(map.Bounds.YMax / 1000.0, cellMinY + map.ResolutionMeters);
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            return value < minimum ? minimum : (value > maximum ? maximum : value);
        }
    }
}
