/*
 * Immutable list of lateral path points, plus a validation flag and an optional execution
 * geometry. The constructor copies the caller's list into a new read-only collection and rejects
 * null entries, so later changes to the source list do not reach Points. The point objects
 * themselves are shared, not cloned, and an empty list is accepted. The public constructor always
 * leaves SplineGeometry null; only internal callers can attach one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class LateralPath
{
    public LateralPath(
        IReadOnlyList<LateralPathPoint> points,
        bool independentlyValidated)
        : this(
            points,
            independentlyValidated,
            splineGeometry: null)
    {
    }

    internal LateralPath(
        IReadOnlyList<LateralPathPoint> points,
        bool independentlyValidated,
        IExecutionPathGeometry? splineGeometry)
    {
        if (points == null)
        {
            throw new ArgumentNullException(nameof(points));
        }

        var copy = new List<LateralPathPoint>(points.Count);

        for (int index = 0; index < points.Count; index++)
        {
            if (points[index] == null)
            {
                throw new ArgumentException(
                    "Lateral path points cannot contain null values.",
                    nameof(points));
            }

            copy.Add(points[index]);
        }

        Points = new ReadOnlyCollection<LateralPathPoint>(copy);
        IsIndependentlyValidated = independentlyValidated;
        SplineGeometry = splineGeometry;
    }

    public IReadOnlyList<LateralPathPoint> Points { get; }

    public bool IsIndependentlyValidated { get; }

    internal IExecutionPathGeometry? SplineGeometry { get; }
}
