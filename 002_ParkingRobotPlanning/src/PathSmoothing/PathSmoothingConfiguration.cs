namespace ParkingRobot.Planning.PathSmoothing
{
    /// <summary>
    /// Settings of one path-smoothing run. The defaults pass PathSmoothingService's own checks;
    /// they are library defaults, not field-calibrated values.
    /// </summary>
    public sealed class PathSmoothingConfiguration
    {
        /// <summary>
        /// Curvature change per metre of path a candidate must stay under to count as drivable at
        /// the configured minimum speed (1/m²). Only ranks accepted candidates.
        /// </summary>
        public double MaximumSpatialCurvatureGradientPerSquareMeter { get; set; } = 2.0;

        /// <summary>Spacing of the published dense samples, in metres.</summary>
        public double OutputSpacingMeters { get; set; } = 0.05;

        /// <summary>Largest step between two body-collision checks, in metres.</summary>
        public double MaximumCollisionCheckStepMeters { get; set; } = 0.05;

        /// <summary>Smallest body clearance the published path must keep, in metres (≥ 0).</summary>
        public double MinimumClearanceReserveMeters { get; set; }

        /// <summary>
        /// How far the validated turning radius may fall below the vehicle's minimum radius, in
        /// metres (≥ 0, below that radius).
        /// </summary>
        public double CurvatureLimitRadiusToleranceMeters { get; set; } = 0.05;

        /// <summary>The Local G2 quintic options; never null.</summary>
        public LocalG2QuinticOptions LocalG2Quintic { get; } = new LocalG2QuinticOptions();
    }

    /// <summary>
    /// Local G2 quintic transition options. Ranges: 0 &lt; minimum ≤ preferred ≤ maximum window,
    /// deviation and jump floor &gt; 0, jump ratio in (0, 1], improvement ratio in (0, 1),
    /// regression ratio ≥ 0, at least one candidate per region.
    /// </summary>
    public sealed class LocalG2QuinticOptions
    {
        /// <summary>
        /// Twice the least a window reaches past its first and last transition, in metres (where
        /// the segment and the neighbouring regions leave room).
        /// </summary>
        public double MinimumWindowLengthMeters { get; set; } = 0.2;

        /// <summary>
        /// Twice the most a window reaches past its first and last transition, in metres; a
        /// transition this close to the previous one shares its region.
        /// </summary>
        public double PreferredWindowLengthMeters { get; set; } = 0.5;

        /// <summary>Longest stretch of transitions one region covers, in metres.</summary>
        public double MaximumWindowLengthMeters { get; set; } = 1.0;

        /// <summary>Largest distance of a candidate vertex from the raw window, in metres.</summary>
        public double MaximumDeviationMeters { get; set; } = 0.05;

        /// <summary>Smallest vehicle-curvature step treated as a transition, in 1/m.</summary>
        public double AbsoluteCurvatureJumpFloorPerMeter { get; set; } = 0.02;

        /// <summary>Transition threshold as a share of the vehicle's maximum curvature.</summary>
        public double CurvatureJumpRatioOfMaximum { get; set; } = 0.1;

        /// <summary>Share by which a candidate must lower the raw peak curvature derivative.</summary>
        public double MinimumPeakGradientImprovementRatio { get; set; } = 0.2;

        /// <summary>Share by which the curvature variation cost may grow over the raw path.</summary>
        public double MaximumVariationCostRegressionRatio { get; set; } = 0.05;

        /// <summary>Most candidates built for one region.</summary>
        public int MaximumCandidatesPerRegion { get; set; } = 9;
    }
}
