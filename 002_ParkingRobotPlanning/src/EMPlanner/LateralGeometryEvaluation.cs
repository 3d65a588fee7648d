/*
 * Immutable result of LateralGeometryEvaluator.TryEvaluate, pairing the reconstructed path with
 * the curvature-gradient profile built from its path-S samples; both are required to be non-null.
 */
using ParkingRobot.Planning.Utils;
using System;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class LateralGeometryEvaluation
{
    internal LateralGeometryEvaluation(
        LateralPath path,
        SpatialCurvatureGradientProfile curvatureGradientProfile)
    {
        Path = path ?? throw new ArgumentNullException(nameof(path));
        CurvatureGradientProfile = curvatureGradientProfile ??
            throw new ArgumentNullException(
                nameof(curvatureGradientProfile));
    }

    internal LateralPath Path { get; }

    internal SpatialCurvatureGradientProfile CurvatureGradientProfile { get; }
}
