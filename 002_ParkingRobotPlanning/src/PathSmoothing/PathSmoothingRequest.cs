/*
 * Bundles the inputs for one path-smoothing run (coarse path, direction segments, grid map,
 * vehicle and configuration) and snapshots them when it is built. The constructor copies both
 * lists into new read-only lists and deep-copies the vehicle and configuration objects, so later
 * edits to the caller's objects do not reach the request. The map is stored by reference. The
 * Vehicle and Configuration getters hand out a fresh copy on every read, so a caller that mutates
 * the returned object leaves the stored snapshot unchanged. While copying the coarse path, any
 * point whose body clearance is positive infinity gets a finite cap instead: the diagonal length
 * of the map bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.PathSmoothing
{
    public sealed class PathSmoothingRequest
    {
        /// <summary>
        /// Private snapshots that are exposed only through the copying properties below.
        /// </summary>
        private readonly VehicleParameters _vehicle;
        private readonly PathSmoothingConfiguration _configuration;

        public PathSmoothingRequest(
            IReadOnlyList<CoarsePathPoint> coarsePath,
            IReadOnlyList<PathSegment> segments,
            PlanningGridMap map,
            VehicleParameters vehicle,
            PathSmoothingConfiguration configuration)
        {
            // This takes the map parameter rather than the Map property, which is assigned later.
            // A null coarse path gives an empty list, and a null map leaves every point as it was.
            CoarsePath = CopyCoarsePath(coarsePath, map);
            // A shallow copy: a null list becomes empty, but each segment object is the caller's
            // own instance.
            Segments = CopyReadOnly(segments);
            Map = map;
            _vehicle = CopyVehicle(vehicle);
            _configuration = CopyConfiguration(configuration);
        }

        public IReadOnlyList<CoarsePathPoint> CoarsePath { get; }

        public IReadOnlyList<PathSegment> Segments { get; }

        public PlanningGridMap Map { get; }

        /// <summary>
        /// Each read builds a new VehicleParameters, so two reads return different objects with
        /// equal values.
        /// </summary>
        public VehicleParameters Vehicle => CopyVehicle(_vehicle);

        public PathSmoothingConfiguration Configuration => CopyConfiguration(_configuration);

        /// <summary>
        /// Copies the list element by element and replaces a point only when its BodyClearance is
        /// positive infinity and the map gives a positive, finite cap. The replacement keeps every
        /// other field, so downstream code can do arithmetic on clearances without meeting
        /// infinity.
        /// </summary>
        private static IReadOnlyList<CoarsePathPoint> CopyCoarsePath(
            IReadOnlyList<CoarsePathPoint> source,
            PlanningGridMap map)
        {
            List<CoarsePathPoint> copied =
                new List<CoarsePathPoint>(source == null ? 0 : source.Count);
            // The bound spans are divided by 1000 to get the values named in metres, and the
            // subtraction is done in double. With no map or no bounds the width becomes NaN, which
            // makes the cap NaN.
            double mapWidthMeters = map?.Bounds == null
                ? double.NaN
                : ((double)map.Bounds.XMax - map.Bounds.XMin) / 1000.0;
            double mapHeightMeters = map?.Bounds == null
                ? double.NaN
                : ((double)map.Bounds.YMax - map.Bounds.YMin) / 1000.0;
            // The cap is the bounds diagonal. For example, spans of 40000 and 30000 give 40 and
            // 30, so the cap is 50. A NaN cap fails the "greater than 0.0" test below, so nothing
            // is replaced.
            double conservativeFiniteClearanceCap = Math.Sqrt(
                mapWidthMeters * mapWidthMeters + mapHeightMeters * mapHeightMeters);

            if (source != null)
            {
                foreach (CoarsePathPoint point in source)
                {
                    // Null points and points with finite clearance are added unchanged.
                    copied.Add(
                        point != null &&
                        double.IsPositiveInfinity(point.BodyClearance) &&
                        conservativeFiniteClearanceCap > 0.0 &&
                        !double.IsInfinity(conservativeFiniteClearanceCap)
                            ? new CoarsePathPoint(
                                point.X,
                                point.Y,
                                point.Heading,
                                point.UnwrappedHeading,
                                point.ArcLength,
                                point.Direction,
                                point.VehicleCurvature,
                                conservativeFiniteClearanceCap,
                                point.IsGearSwitchPoint,
                                point.Source)
                            : point);
                }
            }

            return copied.AsReadOnly();
        }

        private static IReadOnlyList<T> CopyReadOnly<T>(IReadOnlyList<T> source)
        {
            var copied = new List<T>(source == null ? 0 : source.Count);
            if (source != null)
            {
                for (int index = 0; index < source.Count; index++)
                {
                    copied.Add(source[index]);
                }
            }

            return new ReadOnlyCollection<T>(copied);
        }

        /// <summary>
        /// Copies only the seven listed properties and returns null for null input.
        /// </summary>
        private static VehicleParameters CopyVehicle(VehicleParameters source)
        {
            if (source == null)
            {
                return null;
            }

            return new VehicleParameters
            {
                LengthMeters = source.LengthMeters,
                WidthMeters = source.WidthMeters,
                SafetyMarginMeters = source.SafetyMarginMeters,
                FootprintOffsetXMeters = source.FootprintOffsetXMeters,
                FootprintOffsetYMeters = source.FootprintOffsetYMeters,
                MaximumCurvaturePerMeter = source.MaximumCurvaturePerMeter,
                MinimumTurningRadiusMeters = source.MinimumTurningRadiusMeters
            };
        }

        /// <summary>
        /// Internal, so other types in the assembly can take the same deep copy. The nested
        /// LocalG2Quintic initializer has no new, so it sets properties on the instance the new
        /// configuration already holds. This requires source.LocalG2Quintic to be non-null; if it
        /// is null, reading it throws.
        /// </summary>
        internal static PathSmoothingConfiguration CopyConfiguration(
            PathSmoothingConfiguration source)
        {
            if (source == null)
            {
                return null;
            }

            return new PathSmoothingConfiguration
            {
                MaximumSpatialCurvatureGradientPerSquareMeter =
                    source.MaximumSpatialCurvatureGradientPerSquareMeter,
                OutputSpacingMeters = source.OutputSpacingMeters,
                MaximumCollisionCheckStepMeters = source.MaximumCollisionCheckStepMeters,
                MinimumClearanceReserveMeters = source.MinimumClearanceReserveMeters,
                CurvatureLimitRadiusToleranceMeters =
                    source.CurvatureLimitRadiusToleranceMeters,
                LocalG2Quintic =
                {
                    MinimumWindowLengthMeters =
                        source.LocalG2Quintic.MinimumWindowLengthMeters,
                    PreferredWindowLengthMeters =
                        source.LocalG2Quintic.PreferredWindowLengthMeters,
                    MaximumWindowLengthMeters =
                        source.LocalG2Quintic.MaximumWindowLengthMeters,
                    MaximumDeviationMeters =
                        source.LocalG2Quintic.MaximumDeviationMeters,
                    AbsoluteCurvatureJumpFloorPerMeter =
                        source.LocalG2Quintic.AbsoluteCurvatureJumpFloorPerMeter,
                    CurvatureJumpRatioOfMaximum =
                        source.LocalG2Quintic.CurvatureJumpRatioOfMaximum,
                    MinimumPeakGradientImprovementRatio =
                        source.LocalG2Quintic.MinimumPeakGradientImprovementRatio,
                    MaximumVariationCostRegressionRatio =
                        source.LocalG2Quintic.MaximumVariationCostRegressionRatio,
                    MaximumCandidatesPerRegion =
                        source.LocalG2Quintic.MaximumCandidatesPerRegion
                }
            };
        }
    }
}
