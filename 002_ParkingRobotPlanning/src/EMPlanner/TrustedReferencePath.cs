/*
 * Validates a task's reference geometry and the route sections that tile it, then answers
 * per-station questions about lateral bounds, speed and whether the path is fixed. The constructor
 * requires strictly increasing station values from zero, one travel direction, and sections that
 * cover the geometry exactly. It also snaps fixed stations onto the segment. GetLimits intersects
 * the bounds of the covering sections, and CreateCorridor samples those limits into a
 * StaticCorridor. PlanFixed follows the reference with zero lateral offset and checks heading and
 * curvature where free and fixed sections meet. ValidateCandidate checks a piecewise-cubic lateral
 * candidate against section bounds and fixed stations.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>Ordered task geometry with gapless route sections and motion limits.</summary>
public sealed class TrustedReferencePath
{
    /// <summary>
    /// Each shorter overload forwards to the next with defaults: no fixed stations, no position
    /// anchoring, no free start heading, derivative matching on, and 1e-6 tolerances for join
    /// heading and curvature.
    /// </summary>
    public TrustedReferencePath(
        string coordinateFrameId,
        IReadOnlyList<FrenetReferencePoint> points,
        IReadOnlyList<TrustedRouteSection> sections)
        : this(coordinateFrameId, points, sections, null)
    {
    }

    public TrustedReferencePath(
        string coordinateFrameId,
        IReadOnlyList<FrenetReferencePoint> points,
        IReadOnlyList<TrustedRouteSection> sections,
        IReadOnlyList<double>? fixedStationReferenceS)
        : this(coordinateFrameId, points, sections, fixedStationReferenceS, false)
    {
    }

    public TrustedReferencePath(
        string coordinateFrameId,
        IReadOnlyList<FrenetReferencePoint> points,
        IReadOnlyList<TrustedRouteSection> sections,
        IReadOnlyList<double>? fixedStationReferenceS,
        bool positionAnchoredGeometry)
        : this(coordinateFrameId, points, sections, fixedStationReferenceS, positionAnchoredGeometry, false)
    {
    }

    public TrustedReferencePath(
        string coordinateFrameId,
        IReadOnlyList<FrenetReferencePoint> points,
        IReadOnlyList<TrustedRouteSection> sections,
        IReadOnlyList<double>? fixedStationReferenceS,
        bool positionAnchoredGeometry,
        bool optimizeStartHeading)
        : this(coordinateFrameId, points, sections, fixedStationReferenceS, positionAnchoredGeometry, optimizeStartHeading, true, 1e-6, 1e-6)
    {
    }

    public TrustedReferencePath(
        string coordinateFrameId,
        IReadOnlyList<FrenetReferencePoint> points,
        IReadOnlyList<TrustedRouteSection> sections,
        IReadOnlyList<double>? fixedStationReferenceS,
        bool positionAnchoredGeometry,
        bool optimizeStartHeading,
        bool matchFixedSectionDerivatives,
        double joinHeadingToleranceRadians,
        double joinCurvatureTolerancePerMeter)
    {
        // Free start heading is rejected unless the geometry is position-anchored, whatever the
        // other arguments are.
        if (optimizeStartHeading && !positionAnchoredGeometry)
            throw new ArgumentException("Free start heading requires position-anchored geometry.");
        if (string.IsNullOrWhiteSpace(coordinateFrameId)) throw new ArgumentException("A coordinate frame is required.");
        // The range is 2 to 100,000 points, so there is always at least one interval to
        // interpolate over.
        if (points is null || points.Count < 2 || points.Count > 100_000) throw new ArgumentException("Invalid reference points.");
        // The points are copied into a new list, so the checks below and the segment built from
        // them see the same items.
        var geometry = new List<FrenetReferencePoint>(points);
        if (geometry[0] is null || !Enum.IsDefined(typeof(TravelDirection), geometry[0].Direction))
            throw new ArgumentException("A supported travel direction is required.");
        for (var index = 0; index < geometry.Count; index++)
        {
            var point = geometry[index];
            // The first point must sit at S=0 and each later S must be strictly greater than the
            // one before. All points must share the first point's direction and have no
            // BodyClearance.
            if (point is null || point.BodyClearance.HasValue ||
                point.Direction != geometry[0].Direction || (index == 0 ? point.ReferenceS != 0 : point.ReferenceS <= geometry[index - 1].ReferenceS))
                throw new ArgumentException("Trusted geometry requires increasing local S, one direction and no map clearance.");
        }
        if (sections is null || sections.Count == 0) throw new ArgumentException("Route sections are required.");
        var ordered = new List<TrustedRouteSection>(sections);
        // The cursor starts at 0, so the first section must start at 0 and each later section must
        // start where the previous one ended, within 1e-10. Example: [0,5] then [5,12] passes,
        // while [0,5] then [5.1,12] throws.
        var cursor = 0.0;
        foreach (var section in ordered)
        {
            if (section is null || Math.Abs(section.StartS - cursor) > 1e-10)
                throw new ArgumentException("Route sections must cover the reference without gaps or overlaps.");
            cursor = section.EndS;
        }
        // The last section must end at the final reference S. Together with the loop, this makes
        // the sections tile [0, last S] exactly.
        if (Math.Abs(cursor - geometry[^1].ReferenceS) > 1e-10) throw new ArgumentException("Route end does not match geometry.");
        CoordinateFrameId = coordinateFrameId;
        Sections = new ReadOnlyCollection<TrustedRouteSection>(ordered);
        Segment = DirectionSegmentView.FromTrustedPoints(geometry);
        // Each requested fixed S is replaced by the ReferenceS that interpolation returns there.
        // The SortedSet then orders the values and drops duplicates, and the early break in
        // GetLimits relies on that ascending order.
        var snapped = new SortedSet<double>();
        if (fixedStationReferenceS is not null)
            foreach (var value in fixedStationReferenceS)
                snapped.Add(ReferencePathInterpolator.Interpolate(Segment, value).ReferenceS);
        FixedStationReferenceS = new ReadOnlyCollection<double>(new List<double>(snapped));
        PositionAnchoredGeometry = positionAnchoredGeometry;
        OptimizeStartHeading = optimizeStartHeading;
        MatchFixedSectionDerivatives = matchFixedSectionDerivatives;
        JoinHeadingToleranceRadians = joinHeadingToleranceRadians;
        JoinCurvatureTolerancePerMeter = joinCurvatureTolerancePerMeter;
    }

    public bool PositionAnchoredGeometry { get; }
    public bool OptimizeStartHeading { get; }
    public bool MatchFixedSectionDerivatives { get; }
    public double JoinHeadingToleranceRadians { get; }
    public double JoinCurvatureTolerancePerMeter { get; }
    /// <summary>
    /// This is true only when derivative matching is off and S is a boundary, within 1e-12, of at
    /// least one free section and at least one non-free section.
    /// </summary>
    internal bool IsFreeFixedJoin(double s)=>!MatchFixedSectionDerivatives&&
        Sections.Any(a=>a.HasLateralFreedom&&(Math.Abs(a.StartS-s)<1e-12||Math.Abs(a.EndS-s)<1e-12))&&
        Sections.Any(a=>!a.HasLateralFreedom&&(Math.Abs(a.StartS-s)<1e-12||Math.Abs(a.EndS-s)<1e-12));
    /// <summary>
    /// Both the normalized yaw difference and the absolute curvature difference must be within
    /// their tolerances. Example: yaws of 0.1 and 0.1000005 rad differ by 5e-7, which passes a 1e-6
    /// limit. The diagnostic is written in invariant culture, with angles in degrees, whether the
    /// join passes or not.
    /// </summary>
    internal bool AcceptsJoin(double s,double leftYaw,double leftCurvature,double rightYaw,double rightCurvature,out string diagnostic)
    {
        var headingDifference=Math.Abs(LateralPathInterpolator.NormalizeYaw(leftYaw-rightYaw));
        var curvatureDifference=Math.Abs(leftCurvature-rightCurvature);
        var accepted=headingDifference<=JoinHeadingToleranceRadians&&curvatureDifference<=JoinCurvatureTolerancePerMeter;
        diagnostic=string.Create(CultureInfo.InvariantCulture, $"mixedJoin S={s:R}m;headingDifferenceDeg={headingDifference*180/Math.PI:R};" +
            $"headingLimitDeg={JoinHeadingToleranceRadians*180/Math.PI:R};curvatureDifferencePerMeter={curvatureDifference:R};" +
            $"curvatureLimitPerMeter={JoinCurvatureTolerancePerMeter:R};decision={(accepted?"pass":"stop")}");
        return accepted;
    }

    public string CoordinateFrameId { get; }
    public DirectionSegmentView Segment { get; }
    public IReadOnlyList<TrustedRouteSection> Sections { get; }
    public IReadOnlyList<double> FixedStationReferenceS { get; }

    /// <summary>
    /// S may stray 1e-9 beyond [0, Length]. NaN, infinity or anything further out throws.
    /// </summary>
    public void GetLimits(double s, out double minL, out double maxL, out double speed, out bool fixedPath)
    {
        if (double.IsNaN(s) || double.IsInfinity(s) || s < -1e-9 || s > Segment.LengthMeters + 1e-9)
            throw new ArgumentOutOfRangeException(nameof(s));
        GetRoadLimits(s, out minL, out maxL, out speed, out fixedPath);
        // FixedStationReferenceS is ascending, so the scan stops at the first value past S. An
        // exact hit within 1e-12 pins both bounds to zero, while speed and fixedPath keep their
        // section values.
        foreach (var fixedS in FixedStationReferenceS)
        {
            if (fixedS > s + 1e-12) break;
            if (Math.Abs(fixedS - s) <= 1e-12) { minL = 0; maxL = 0; break; }
        }
    }

    /// <summary>
    /// The limits start unbounded and are narrowed by every section within 1e-9 of S, so at a
    /// shared boundary both neighbours apply. Example: at S=5 between [0,5] (L -1..2, speed 3) and
    /// [5,12] (L -0.5..1, speed 2), the result is -0.5..1 at speed 2. The path is fixed if any
    /// covering section lacks lateral freedom.
    /// </summary>
    private void GetRoadLimits(double s, out double minL, out double maxL, out double speed, out bool fixedPath)
    {
        minL = double.NegativeInfinity; maxL = double.PositiveInfinity; speed = double.PositiveInfinity; fixedPath = false;
        foreach (var section in Sections)
        {
            if (s < section.StartS - 1e-9 || s > section.EndS + 1e-9) continue;
            minL = Math.Max(minL, section.MinimumL);
            maxL = Math.Min(maxL, section.MaximumL);
            speed = Math.Min(speed, section.SpeedLimit);
            fixedPath |= !section.HasLateralFreedom;
        }
    }

    /// <summary>
    /// Stations are the snapped start and end, the raw reference points inside [start,end], the
    /// section boundaries strictly inside, and the fixed stations in range. The seed L of 0 is
    /// always admissible, because every section bound straddles zero and fixed stations pin both
    /// bounds to 0.
    /// </summary>
    internal StaticCorridor CreateCorridor(double start, double end)
    {
        var stations = new SortedSet<double>();
        // Boundaries go through the same interpolation snap as the fixed stations, so equal inputs
        // produce equal station values and the SortedSet merges them.
        void AddBoundary(double s) => stations.Add(ReferencePathInterpolator.Interpolate(Segment, s).ReferenceS);
        AddBoundary(start);
        AddBoundary(end);
        foreach (var point in Segment.ReferencePoints)
            if (point.ReferenceS >= start && point.ReferenceS <= end) stations.Add(point.ReferenceS);
        foreach (var section in Sections)
        {
            if (section.StartS > start && section.StartS < end) AddBoundary(section.StartS);
            if (section.EndS > start && section.EndS < end) AddBoundary(section.EndS);
        }
        foreach (var fixedS in FixedStationReferenceS)
            if (fixedS >= start && fixedS <= end) AddBoundary(fixedS);
        var result = new List<LateralInterval>();
        foreach (var s in stations)
        {
            GetLimits(s, out var minimum, out var maximum, out _, out _);
            result.Add(new LateralInterval(s, minimum, maximum, 0));
        }
        return new StaticCorridor(result);
    }

    internal bool IsFixed(double s)
    {
        GetLimits(s, out _, out _, out _, out var fixedPath);
        return fixedPath;
    }

    /// <summary>
    /// The first non-free section whose range covers S, within 1e-12, supplies the point. Its own
    /// FixedGeometry is sampled at the offset from the section start, clamped to the section
    /// length; without FixedGeometry, the main segment is sampled at S.
    /// </summary>
    internal bool TryGetFixedPoint(double s, out FrenetReferencePoint point)
    {
        foreach (var section in Sections)
        {
            if (section.HasLateralFreedom || !(s >= section.StartS - 1e-12) || !(s <= section.EndS + 1e-12)) continue;
            point = section.FixedGeometry is null
                ? ReferencePathInterpolator.Interpolate(Segment, s)
                : ReferencePathInterpolator.Interpolate(section.FixedGeometry, Math.Clamp(s - section.StartS, 0, section.EndS - section.StartS));
            return true;
        }
        // When no fixed section covers S, the method returns false and the point must not be used.
        point = null!;
        return false;
    }

    /// <summary>
    /// Only sections overlapping the open interval (start,end) count, so a free section that merely
    /// touches start or end does not make the result false.
    /// </summary>
    internal bool AllFixed(double start, double end)
    {
        foreach (var section in Sections)
            if (section.EndS > start && section.StartS < end && section.HasLateralFreedom) return false;
        return true;
    }

    /// <summary>
    /// The candidate is integrated from all-zero inputs across the reference stations, so the path
    /// follows the reference itself.
    /// </summary>
    internal LateralPlanningResult PlanFixed(LateralPlanningInput input)
    {
        var candidate = LateralCandidate.Integrate(input.ReferenceStations, 0, 0, 0, new double[input.ReferenceStations.Count - 1]);
        // If either the geometric evaluation or the validation fails, the method returns
        // LateralInfeasible with that step's reason and no path.
        if (!new LateralGeometryEvaluator().TryEvaluate(input, candidate, out LateralPath? path, out var reason) ||
            !new LateralSolutionValidator().TryValidate(input, candidate, path, out path, out reason))
            return new LateralPlanningResult(EmPlanningStatus.LateralInfeasible, null, reason);
        // With derivative matching off, each point inside a fixed section takes its pose and
        // curvature from that section's fixed geometry, with the lateral terms set to zero. Points
        // elsewhere are kept as they are.
        if (!MatchFixedSectionDerivatives)
        {
            path = new LateralPath(path.Points.Select(p => TryGetFixedPoint(p.ReferenceS, out var q)
                ? new LateralPathPoint(p.ReferenceS, p.PathS,0,0,0,0,q.X,q.Y,q.VehicleYaw,q.GeometricCurvature,q.VehicleCurvature,q.VehicleCurvatureDerivative)
                : p).ToArray(), true);
        }
        var diagnostic = "";
        // Only section ends strictly inside the path's S range that are free/fixed joins are
        // checked, and every checked join adds its diagnostic.
        foreach (var section in Sections)
        {
            var joinS = section.EndS;
            if (joinS <= path.Points[0].ReferenceS || joinS >= path.Points[^1].ReferenceS || !IsFreeFixedJoin(joinS)) continue;
            // The section ending at joinS is the left side. If it is free, the left sample comes
            // from the reference segment and the right sample from the fixed geometry; otherwise
            // the two are swapped.
            var optimized = ReferencePathInterpolator.Interpolate(Segment, joinS);
            TryGetFixedPoint(joinS, out var fixedPoint);
            var left = section.HasLateralFreedom ? optimized : fixedPoint!;
            var right = section.HasLateralFreedom ? fixedPoint! : optimized;
            var ok = AcceptsJoin(joinS, left.TravelYaw, left.GeometricCurvature, right.TravelYaw, right.GeometricCurvature, out var joinDiagnostic);
            diagnostic += ";" + joinDiagnostic;
            // On a rejected join, the path is cut back to the points before joinS and one point at
            // joinS with the left side's pose. Later joins are not checked, and the status stays
            // Success with a diagnostic ending in decision=stop.
            if (!ok)
            {
                // First throws InvalidOperationException if no path point lies within 1e-10 of
                // joinS.
                var join = path.Points.First(p => Math.Abs(p.ReferenceS - joinS) < 1e-10);
                var prefix = path.Points.TakeWhile(p => p.ReferenceS < joinS - 1e-10).ToList();
                prefix.Add(new LateralPathPoint(joinS, join.PathS, 0,0,0,0,left.X,left.Y,left.VehicleYaw,left.GeometricCurvature,left.VehicleCurvature,left.VehicleCurvatureDerivative));
                path = new LateralPath(prefix, true);
                break;
            }
        }
        return new LateralPlanningResult(EmPlanningStatus.Success, path, diagnostic);
    }

    /// <summary>
    /// Each interval i carries the cubic l(s) = L + DL·s + DDL·s²/2 + DDDL·s³/6, with s measured
    /// from the interval start. Bounds are read at the interval midpoint, and a fixed interval
    /// needs all four coefficients within the tolerance.
    /// </summary>
    internal bool ValidateCandidate(LateralCandidate c, double tolerance, out string reason)
    {
        reason = "Candidate leaves the task's lateral bounds or changes a fixed section.";
        for (var i = 0; i < c.ReferenceStations.Count - 1; i++)
        {
            var start = c.ReferenceStations[i];
            var length = c.ReferenceStations[i + 1] - start;
            GetRoadLimits(start + length / 2, out var minimum, out var maximum, out _, out var fixedPath);
            if (fixedPath && (Math.Abs(c.L[i]) > tolerance || Math.Abs(c.DL[i]) > tolerance || Math.Abs(c.DDL[i]) > tolerance || Math.Abs(c.DDDL[i]) > tolerance)) return false;
            // The extremes of l on [0,length] are at the ends or at roots of l'(s) = DL + DDL·s +
            // DDDL·s²/2, solved as a line or a quadratic. Example: DL=1, DDL=-2, DDDL=0 gives
            // s=0.5 and l = L+0.25.
            var values = new List<double> { 0, length };
            var a = c.DDDL[i] / 2; var b = c.DDL[i]; var cc = c.DL[i];
            if (Math.Abs(a) < 1e-14) { if (Math.Abs(b) > 1e-14) values.Add(-cc / b); }
            else { var d = b * b - 4 * a * cc; if (d >= 0) { values.Add((-b + Math.Sqrt(d)) / (2 * a)); values.Add((-b - Math.Sqrt(d)) / (2 * a)); } }
            foreach (var s in values)
            {
                if (s < 0 || s > length) continue;
                var l = c.L[i] + c.DL[i] * s + c.DDL[i] * s * s / 2 + c.DDDL[i] * s * s * s / 6;
                if (l < minimum - tolerance || l > maximum + tolerance) return false;
            }
        }
        // The fixed stations are ascending, so the interval index only moves forward. Each station
        // is evaluated on the first interval whose end is not below it.
        var segment = 0;
        foreach (var fixedS in FixedStationReferenceS)
        {
            if (fixedS < c.ReferenceStations[0] || fixedS > c.ReferenceStations[^1]) continue;
            while (segment < c.ReferenceStations.Count - 2 && c.ReferenceStations[segment + 1] < fixedS) segment++;
            var local = fixedS - c.ReferenceStations[segment];
            var l = c.L[segment] + c.DL[segment] * local + c.DDL[segment] * local * local / 2 + c.DDDL[segment] * local * local * local / 6;
            // A station lying exactly on an interval's end also requires the next station's L to
            // be near zero, not just the cubic's value at that point.
            if (double.IsNaN(l) || double.IsInfinity(l) || Math.Abs(l) > tolerance ||
                (fixedS == c.ReferenceStations[segment + 1] && Math.Abs(c.L[segment + 1]) > tolerance))
            {
                reason = "Candidate leaves a fixed station's reference position at S=" + fixedS.ToString("R", CultureInfo.InvariantCulture) + ".";
                return false;
            }
        }
        // A successful check clears the reason to an empty string.
        reason = string.Empty;
        return true;
    }
}

/// <summary>A task section with an explicit speed limit, lateral freedom and solution bounds.</summary>
public sealed class TrustedRouteSection
{
    /// <summary>
    /// The optional fixed geometry is wrapped as its own segment, whose S is measured from the
    /// section start.
    /// </summary>
    public TrustedRouteSection(double startS, double endS, double speedLimit, bool enableLateralOptimization,
        double minimumL, double maximumL, IReadOnlyList<FrenetReferencePoint>? fixedGeometry)
        : this(startS, endS, speedLimit, enableLateralOptimization, minimumL, maximumL)
        => FixedGeometry = fixedGeometry is null ? null : DirectionSegmentView.FromTrustedPoints(fixedGeometry);

    public TrustedRouteSection(double startS, double endS, double speedLimit, bool enableLateralOptimization,
        double minimumL, double maximumL)
    {
        foreach (var value in new double[]{startS,endS,speedLimit,minimumL,maximumL}) if(double.IsNaN(value)||double.IsInfinity(value)) throw new ArgumentException("Section values must be finite.");
        // The start must be at least 0, the end must be beyond the start, and speed must be
        // positive. The bounds must straddle 0 so that the reference stays admissible, and a
        // section without optimization needs both bounds to be exactly 0.
        if (startS < 0 || endS <= startS || speedLimit <= 0 || minimumL > 0 || maximumL < 0 || (!enableLateralOptimization && (minimumL != 0 || maximumL != 0)))
            throw new ArgumentException("Invalid task section bounds; the safe reference must remain admissible.");
        StartS = startS; EndS = endS; SpeedLimit = speedLimit; EnableLateralOptimization = enableLateralOptimization;
        MinimumL = minimumL; MaximumL = maximumL;
    }
    public double StartS { get; }
    public double EndS { get; }
    public double SpeedLimit { get; }
    public bool EnableLateralOptimization { get; }
    public double MinimumL { get; }
    public double MaximumL { get; }
    public DirectionSegmentView? FixedGeometry { get; }
    /// <summary>
    /// A section with optimization enabled but bounds of 0..0 still counts as fixed.
    /// </summary>
    internal bool HasLateralFreedom => EnableLateralOptimization && MinimumL < MaximumL;
}

/// <summary>Vehicle pose plus signed longitudinal speed, optional acceleration and curvature facts.</summary>
public sealed class VehicleMotionState
{
    /// <summary>
    /// The shorter overload leaves the geometric curvature null. Neither constructor validates its
    /// arguments.
    /// </summary>
    public VehicleMotionState(Pose2D pose, double signedLongitudinalSpeedMetersPerSecond,
        double? longitudinalAccelerationMetersPerSecondSquared, DateTimeOffset capturedAtUtc, long sequenceId)
        : this(pose, signedLongitudinalSpeedMetersPerSecond, longitudinalAccelerationMetersPerSecondSquared, capturedAtUtc, sequenceId, null)
    {
    }

    public VehicleMotionState(Pose2D pose, double signedLongitudinalSpeedMetersPerSecond,
        double? longitudinalAccelerationMetersPerSecondSquared, DateTimeOffset capturedAtUtc, long sequenceId,
        double? geometricCurvaturePerMeter)
    {
        Pose = pose;
        SignedLongitudinalSpeedMetersPerSecond = signedLongitudinalSpeedMetersPerSecond;
        LongitudinalAccelerationMetersPerSecondSquared = longitudinalAccelerationMetersPerSecondSquared;
        CapturedAtUtc = capturedAtUtc; SequenceId = sequenceId;
        GeometricCurvaturePerMeter = geometricCurvaturePerMeter;
    }
    public Pose2D Pose { get; }
    public double SignedLongitudinalSpeedMetersPerSecond { get; }
    public double? LongitudinalAccelerationMetersPerSecondSquared { get; }
    public double? GeometricCurvaturePerMeter { get; }
    public DateTimeOffset CapturedAtUtc { get; }
    public long SequenceId { get; }
}

/// <summary>A lateral optimization bound at one road station.</summary>
public sealed class LateralInterval
{
    /// <summary>
    /// All values must be finite and minimum must not exceed maximum. The seed may lie at most
    /// 1e-12 outside the bounds, and any violation throws ArgumentOutOfRangeException naming
    /// referenceS.
    /// </summary>
    public LateralInterval(double referenceS, double minimumL, double maximumL, double seedL)
    {
        if (!IsFinite(referenceS)||!IsFinite(minimumL)||!IsFinite(maximumL)||!IsFinite(seedL)||minimumL>maximumL||
            seedL<minimumL-1e-12||seedL>maximumL+1e-12) throw new ArgumentOutOfRangeException(nameof(referenceS));
        ReferenceS=referenceS; MinimumL=minimumL; MaximumL=maximumL; SeedL=seedL;
    }
    public double ReferenceS { get; }
    public double MinimumL { get; }
    public double MaximumL { get; }
    public double SeedL { get; }
    private static bool IsFinite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}

/// <summary>An S-to-L static corridor of sorted lateral bounds.</summary>
public sealed class StaticCorridor
{
    /// <summary>
    /// The stations must be non-empty, non-null and in non-decreasing S order; equal S values are
    /// accepted. They are copied into a read-only list.
    /// </summary>
    public StaticCorridor(IReadOnlyList<LateralInterval> stations)
    {
        if (stations is null || stations.Count == 0) throw new ArgumentException("A static corridor requires stations.", nameof(stations));
        var result=new List<LateralInterval>(stations.Count); var previousS=double.NegativeInfinity;
        for (var i=0;i<stations.Count;i++) { var station=stations[i]; if(station is null||station.ReferenceS<previousS)throw new ArgumentException("Static corridor stations must be non-null and sorted.", nameof(stations)); result.Add(station); previousS=station.ReferenceS; }
        Stations=new ReadOnlyCollection<LateralInterval>(result);
    }
    public IReadOnlyList<LateralInterval> Stations { get; }
}
