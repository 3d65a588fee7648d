/*
 * Builds a lateral corridor along a reference direction segment. After validating inputs and
 * sorting the seed projections by S, it samples stations from start to end at the configured
 * spacing. At each station it collision-checks the vehicle footprint across lateral offsets and
 * keeps the contiguous free run that contains the seed's interpolated offset. Each interval must
 * overlap the one before it, or the build fails. The first failure stops the build, sets
 * failureReason, and leaves corridor null.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class StaticCorridorBuilder
{
    /// <summary>
    /// Epsilon is the comparison tolerance for every S and L test here; ReconstructionDenominator
    /// is passed as-is to FrenetTransform.TryReconstruct.
    /// </summary>
    private const double Epsilon = 1e-12;
    private const double ReconstructionDenominator = 1e-12;
    private readonly FootprintCollisionChecker _collisionChecker;

    public StaticCorridorBuilder() : this(new FootprintCollisionChecker())
    {
    }

    public StaticCorridorBuilder(FootprintCollisionChecker collisionChecker)
    {
        _collisionChecker = collisionChecker ?? throw new ArgumentNullException(nameof(collisionChecker));
    }

    public bool TryBuild(
        DirectionSegmentView segment,
        double startReferenceS,
        double endReferenceS,
        IReadOnlyList<FrenetProjection> seed,
        PlanningGridMap map,
        VehicleParameters vehicle,
        CorridorConfiguration configuration,
        out StaticCorridor corridor,
        out string failureReason)
    {
        corridor = null;
        failureReason = string.Empty;
        if (!TryValidateInput(segment, startReferenceS, endReferenceS, map, vehicle, configuration, out failureReason))
        {
            return false;
        }

        if (!TryReadSeeds(seed, segment, out List<SeedSample> seeds, out failureReason))
        {
            return false;
        }

        List<LateralInterval> intervals = new List<LateralInterval>();
        LateralInterval previous = null;
        // Example stations: start 0, end 2.5, spacing 1 gives 0, 1, 2, 2.5.
        foreach (double station in CreateStations(startReferenceS, endReferenceS, configuration.LongitudinalSampleSpacingMeters))
        {
            FrenetReferencePoint reference;
            try
            {
                reference = ReferencePathInterpolator.Interpolate(segment, station);
            }
            catch (ArgumentException)
            {
                failureReason = $"Reference interpolation failed at S={station}.";
                return false;
            }

            // Interpolated from the sorted seeds; with no seeds it is 0.
            double seedL = GetSeedL(seeds, station);
            // A seed outside ±MaximumLateralOffsetMeters lies beyond the lateral samples and could
            // never fall inside a free run, so it is rejected here.
            if (seedL < -configuration.MaximumLateralOffsetMeters - Epsilon ||
                seedL > configuration.MaximumLateralOffsetMeters + Epsilon)
            {
                failureReason = $"Seed lateral offset is outside configured bounds at S={station}.";
                return false;
            }

            if (!TrySelectSeedConnectedInterval(
                reference,
                seedL,
                map,
                vehicle,
                configuration,
                out double minimumL,
                out double maximumL))
            {
                failureReason = $"Seed-connected free interval disappeared at S={station}.";
                return false;
            }

            LateralInterval current = new LateralInterval(station, minimumL, maximumL, seedL);
            // Neighbouring intervals must share some L range. For example, previous [-0.5, 0.2]
            // and current [0.3, 0.8] give 0.3 > 0.2, so the build fails.
            if (previous != null &&
                Math.Max(previous.MinimumL, current.MinimumL) >
                Math.Min(previous.MaximumL, current.MaximumL) + Epsilon)
            {
                failureReason = $"Seed-connected corridor loses overlap at S={station}.";
                return false;
            }

            intervals.Add(current);
            previous = current;
        }

        corridor = new StaticCorridor(intervals);
        return true;
    }

    private static bool TryValidateInput(
        DirectionSegmentView segment,
        double startReferenceS,
        double endReferenceS,
        PlanningGridMap map,
        VehicleParameters vehicle,
        CorridorConfiguration configuration,
        out string failureReason)
    {
        failureReason = string.Empty;
        if (segment == null || map == null || vehicle == null || configuration == null || !map.PlanningReady)
        {
            failureReason = "A planning-ready map, vehicle, segment, and corridor configuration are required.";
            return false;
        }

        // An end equal to the start is allowed and yields a single station.
        if (!IsFinite(startReferenceS) ||
            !IsFinite(endReferenceS) ||
            startReferenceS < 0.0 ||
            endReferenceS < startReferenceS ||
            endReferenceS > segment.LengthMeters + Epsilon)
        {
            failureReason = "Requested corridor S anchors are invalid.";
            return false;
        }

        if (!IsPositiveFinite(configuration.LongitudinalSampleSpacingMeters) ||
            !IsPositiveFinite(configuration.LateralSampleSpacingMeters) ||
            !IsFinite(configuration.MaximumLateralOffsetMeters) ||
            configuration.MaximumLateralOffsetMeters < 0.0 ||
            !IsFinite(configuration.AdditionalClearanceReserveMeters) ||
            configuration.AdditionalClearanceReserveMeters < 0.0 ||
            !IsPositiveFinite(configuration.MaximumCollisionCheckStepMeters))
        {
            failureReason = "Corridor configuration is invalid.";
            return false;
        }

        if (!IsPositiveFinite(vehicle.LengthMeters) ||
            !IsPositiveFinite(vehicle.WidthMeters) ||
            !IsFinite(vehicle.SafetyMarginMeters) ||
            vehicle.SafetyMarginMeters < 0.0)
        {
            failureReason = "Vehicle footprint dimensions are invalid.";
            return false;
        }

        return true;
    }

    private static bool TryReadSeeds(
        IReadOnlyList<FrenetProjection> input,
        DirectionSegmentView segment,
        out List<SeedSample> seeds,
        out string failureReason)
    {
        seeds = new List<SeedSample>();
        failureReason = string.Empty;
        // A null seed list means no seeds, so every station uses offset 0.
        if (input == null)
        {
            return true;
        }

        for (int i = 0; i < input.Count; i++)
        {
            FrenetProjection projection = input[i];
            if (projection == null ||
                projection.ReferencePoint == null ||
                projection.ReferenceS < -Epsilon ||
                projection.ReferenceS > segment.LengthMeters + Epsilon ||
                !IsFinite(projection.LateralOffset))
            {
                failureReason = "Corridor seeds must belong to the selected direction segment.";
                return false;
            }

            seeds.Add(new SeedSample(projection.ReferenceS, projection.LateralOffset));
        }

        // Sorting by S lets GetSeedL scan in order; seeds with equal S may end up in any order.
        seeds.Sort((left, right) => left.ReferenceS.CompareTo(right.ReferenceS));
        return true;
    }

    /// <summary>
    /// Always yields the start. Candidates within Epsilon of the end are skipped so the end is not
    /// repeated, and the end itself is yielded only when it is past the start. Positions come from
    /// repeated addition of the spacing.
    /// </summary>
    private static IEnumerable<double> CreateStations(
        double startReferenceS,
        double endReferenceS,
        double spacing)
    {
        yield return startReferenceS;
        double candidate = startReferenceS + spacing;
        while (candidate < endReferenceS - Epsilon)
        {
            yield return candidate;
            candidate += spacing;
        }

        if (endReferenceS > startReferenceS + Epsilon)
        {
            yield return endReferenceS;
        }
    }

    /// <summary>
    /// Walks the sorted samples and groups collision-free samples into runs. A run ends at a
    /// blocked sample, which is skipped because it is already known to collide, or at a gap wider
    /// than the spacing, where that sample starts the next search. Returns the first run that
    /// contains the seed sample.
    /// </summary>
    private bool TrySelectSeedConnectedInterval(
        FrenetReferencePoint reference,
        double seedL,
        PlanningGridMap map,
        VehicleParameters vehicle,
        CorridorConfiguration configuration,
        out double minimumL,
        out double maximumL)
    {
        minimumL = 0.0;
        maximumL = 0.0;
        List<double> samples = CreateLateralSamples(
            seedL,
            configuration.MaximumLateralOffsetMeters,
            configuration.LateralSampleSpacingMeters);

        int i = 0;
        while (i < samples.Count)
        {
            if (!IsCollisionFree(reference, samples[i], map, vehicle, configuration))
            {
                i++;
                continue;
            }

            double start = samples[i];
            double end = samples[i];
            bool containsSeed = Math.Abs(samples[i] - seedL) <= Epsilon;
            i++;
            for (; i < samples.Count; i++)
            {
                double expectedSpacing = samples[i] - end;
                if (expectedSpacing > configuration.LateralSampleSpacingMeters + Epsilon)
                {
                    break;
                }

                if (!IsCollisionFree(reference, samples[i], map, vehicle, configuration))
                {
                    i++;
                    break;
                }

                end = samples[i];
                containsSeed |= Math.Abs(samples[i] - seedL) <= Epsilon;
            }

            if (containsSeed)
            {
                minimumL = start;
                maximumL = end;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a grid from −max up to just below +max, then adds ±max and the seed; values within
    /// Epsilon of an existing sample are not added again. For example, max 1, spacing 0.4 and seed
    /// 0.1 give −1, −0.6, −0.2, 0.1, 0.2, 0.6, 1.
    /// </summary>
    private static List<double> CreateLateralSamples(
        double seedL,
        double maximumOffset,
        double spacing)
    {
        List<double> samples = new List<double>();
        for (double current = -maximumOffset; current < maximumOffset - Epsilon; current += spacing)
        {
            AddSortedUnique(samples, current);
        }

        AddSortedUnique(samples, maximumOffset);
        AddSortedUnique(samples, -maximumOffset);
        AddSortedUnique(samples, seedL);
        samples.Sort();
        return samples;
    }

    /// <summary>
    /// A pose that cannot be reconstructed counts as blocked. The clearance reserve is passed on to
    /// the footprint checker.
    /// </summary>
    private bool IsCollisionFree(
        FrenetReferencePoint reference,
        double lateralOffset,
        PlanningGridMap map,
        VehicleParameters vehicle,
        CorridorConfiguration configuration)
    {
        if (!FrenetTransform.TryReconstruct(
            reference,
            lateralOffset,
            0.0,
            ReconstructionDenominator,
            out Pose2D pose))
        {
            return false;
        }

        return _collisionChecker.IsPoseCollisionFree(
            pose,
            map,
            vehicle,
            configuration.AdditionalClearanceReserveMeters,
            out _);
    }

    /// <summary>
    /// Clamps to the first or last seed outside their S range and interpolates linearly between
    /// them. For example, seeds (0, 0.2) and (10, 0.6) at S = 2.5 give 0.2 + 0.4 × 0.25 = 0.3.
    /// Where two seeds share an S, the later one's offset is used.
    /// </summary>
    private static double GetSeedL(IReadOnlyList<SeedSample> seeds, double referenceS)
    {
        if (seeds.Count == 0)
        {
            return 0.0;
        }

        if (referenceS <= seeds[0].ReferenceS)
        {
            return seeds[0].LateralOffset;
        }

        for (int i = 1; i < seeds.Count; i++)
        {
            SeedSample current = seeds[i];
            if (referenceS <= current.ReferenceS)
            {
                SeedSample previous = seeds[i - 1];
                double span = current.ReferenceS - previous.ReferenceS;
                if (span <= Epsilon)
                {
                    return current.LateralOffset;
                }

                return previous.LateralOffset +
                    ((current.LateralOffset - previous.LateralOffset) * (referenceS - previous.ReferenceS) / span);
            }
        }

        return seeds[seeds.Count - 1].LateralOffset;
    }

    /// <summary>
    /// Appends only when no existing value lies within Epsilon; despite the name it does not sort,
    /// and the caller sorts afterwards.
    /// </summary>
    private static void AddSortedUnique(List<double> samples, double value)
    {
        for (int i = 0; i < samples.Count; i++)
        {
            if (Math.Abs(samples[i] - value) <= Epsilon)
            {
                return;
            }
        }

        samples.Add(value);
    }

    private static bool IsPositiveFinite(double value)
    {
        return IsFinite(value) && value > 0.0;
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private sealed class SeedSample
    {
        public SeedSample(double referenceS, double lateralOffset)
        {
            ReferenceS = referenceS;
            LateralOffset = lateralOffset;
        }

        public double ReferenceS { get; }

        public double LateralOffset { get; }
    }
}
