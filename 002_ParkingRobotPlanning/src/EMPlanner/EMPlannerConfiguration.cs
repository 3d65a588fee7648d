/*
 * Holds the planner's tunable settings as a tree of mutable sections: a root object with ten
 * nullable sections, each a plain property bag for scheduling, Frenet projection, corridor,
 * lateral and longitudinal optimisation, two solver setups, validation and feasibility tolerances.
 * CreateDefault builds a populated tree except for the numerical tolerances, which
 * WithIndependentTolerances derives from the validation section on a copy. Copy on the root calls
 * each section's own Copy. Apart from NumericalToleranceConfiguration.IsValid, nothing here checks
 * ranges; other values are stored exactly as given.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Root of the settings tree. Every section is optional, and only WithIndependentTolerances insists
/// that one be present: Validation, when the tolerances are missing.
/// </summary>
public sealed class EmPlannerConfiguration
{
    public SchedulingConfiguration? Scheduling { get; set; }

    public FrenetConfiguration? Frenet { get; set; }

    public CorridorConfiguration? Corridor { get; set; }

    public LateralConfiguration? Lateral { get; set; }

    public LongitudinalConfiguration? Longitudinal { get; set; }

    public SolverConfiguration? Solver { get; set; }

    /// <summary>
    /// Separate solver settings of the same type as Solver. The defaults give it 1 outer iteration,
    /// 8000 OSQP iterations, absolute tolerance 5e-3, relative tolerance 0, strict residual 3.5e-2
    /// and duality-gap termination off. Solver's defaults are 5, 4000, 5e-5, 5e-5, 5e-5 and on.
    /// </summary>
    public SolverConfiguration? LongitudinalSolver { get; set; }

    public ValidationConfiguration? Validation { get; set; }

    public LongitudinalFeasibilityConfiguration? LongitudinalFeasibility { get; set; }

    /// <summary>
    /// Left null by CreateDefault. WithIndependentTolerances fills it from Validation on a copy
    /// when it is absent.
    /// </summary>
    public NumericalToleranceConfiguration? NumericalTolerances { get; set; }

    /// <summary>
    /// Returns a copy that always carries NumericalTolerances, deriving them from Validation when
    /// they are missing. The receiver itself is never modified.
    /// </summary>
    public EmPlannerConfiguration WithIndependentTolerances()
    {
        // Copying first means the derived tolerances land only on the returned object, so calling
        // this on a shared default leaves that default untouched.
        EmPlannerConfiguration copy = Copy();
        // Tolerances already present are kept as they are, even if Validation no longer matches
        // them; only a null section triggers migration.
        if (copy.NumericalTolerances is null)
        {
            // With neither tolerances nor Validation there is nothing to derive from, so the call
            // fails rather than returning a copy without tolerances.
            if (copy.Validation is null)
            {
                throw new InvalidOperationException("Validation is required to migrate legacy tolerances.");
            }
            // With the default Validation this yields 3e-4 for the handoff position tolerance and
            // 1e-3 for the eight other tolerances.
            copy.NumericalTolerances = NumericalToleranceConfiguration.FromLegacy(copy.Validation);
        }
        return copy;
    }

    /// <summary>
    /// Builds a new tree on each call, so callers may edit the result. Values not set in the
    /// initializer come from property initializers: MaximumLongitudinalSolveSeconds stays 0.5,
    /// PositionAnchoredWeights keeps 0.1, 1, 20 and 1, and NumericalTolerances stays null.
    /// </summary>
    public static EmPlannerConfiguration CreateDefault()
    {
        // Desired speeds equal the maxima in each direction (1.0 forward, 0.5 reverse), and the
        // deceleration limit of 0.3 exceeds the acceleration limit of 0.2. No code here enforces
        // relations between these values.
        var configuration = new EmPlannerConfiguration
        {
            Scheduling = new SchedulingConfiguration
            {
                ReplanPeriodSeconds = 0.2,
                TimeHorizonSeconds = 6.0,
                DistanceHorizonMeters = 500.0,
                OutputTimeStepSeconds = 0.05,
                SolverTimeoutSeconds = 0.5,
                HandoffLookaheadSeconds = 0.3,
                MaximumVehicleStateAgeSeconds = 0.2,
                MaximumOptimizationTimeStepSeconds = 0.2,
                MaximumOptimizationSpatialStepMeters = 0.1,
                MaximumOptimizationKnotCount = 401,
                MaximumPublishedSampleCount = 5001
            },
            Corridor = new CorridorConfiguration
            {
                LongitudinalSampleSpacingMeters = 0.1,
                LateralSampleSpacingMeters = 0.025,
                MaximumLateralOffsetMeters = 0.3,
                AdditionalClearanceReserveMeters = 0.02,
                MaximumCollisionCheckStepMeters = 0.025
            },
            Frenet = new FrenetConfiguration
            {
                MaximumProjectionDistanceMeters = 0.5,
                MinimumFrenetDenominator = 0.2,
                BoundaryAnchorToleranceMeters = 1.0e-8
            },
            Lateral = new LateralConfiguration
            {
                SolverTimeoutSeconds = 0.15,
                MaximumLateralStepPerIterationMeters = 0.05,
                MaximumLateralSlope = 0.5,
                MaximumLateralSecondDerivativePerMeter = 1.0,
                MaximumLateralThirdDerivativePerSquareMeter = 2.0,
                Weights = new LateralWeights
                {
                    ReferenceOffset = 10.0,
                    HeadingDeviation = 1.0,
                    SecondDerivative = 5.0,
                    ThirdDerivative = 10.0,
                    Curvature = 5.0,
                    CurvatureVariation = 20.0,
                    PreviousTrajectory = 5.0,
                    RollingTerminal = 10.0
                }
            },
            Longitudinal = new LongitudinalConfiguration
            {
                MaximumForwardSpeedMetersPerSecond = 1.0,
                MaximumReverseSpeedMetersPerSecond = 0.5,
                MinimumExecutableSpeedMetersPerSecond = 0.3,
                DesiredForwardSpeedMetersPerSecond = 1.0,
                DesiredReverseSpeedMetersPerSecond = 0.5,
                MaximumAccelerationMetersPerSecondSquared = 0.2,
                MaximumDecelerationMetersPerSecondSquared = 0.3,
                MaximumJerkMetersPerSecondCubed = 0.5,
                MaximumLateralAccelerationMetersPerSecondSquared = 0.2,
                MaximumCurvatureRatePerMeterPerSecond = 0.55,
                StopSpeedToleranceMetersPerSecond = 0.01,
                ZeroSpeedHoldSeconds = 0.2,
                Weights = new LongitudinalWeights
                {
                    ReferenceSpeed = 10.0,
                    Acceleration = 1.0,
                    Jerk = 10.0,
                    PreviousTrajectory = 5.0,
                    TerminalAcceleration = 1.0
                }
            },
            Solver = new SolverConfiguration
            {
                MaximumOuterIterations = 5,
                MaximumOsqpIterations = 4000,
                AbsoluteTolerance = 5.0e-5,
                RelativeTolerance = 5.0e-5,
                StrictResidualTolerance = 5.0e-5,
                WarmStart = true,
                Polish = true,
                NativeVerbose = false,
                EnableDualityGapTermination = true
            },
            LongitudinalSolver = new SolverConfiguration
            {
                MaximumOuterIterations = 1,
                MaximumOsqpIterations = 8000,
                AbsoluteTolerance = 5.0e-3,
                RelativeTolerance = 0.0,
                StrictResidualTolerance = 3.5e-2,
                WarmStart = true,
                Polish = true,
                NativeVerbose = false,
                EnableDualityGapTermination = false
            },
            Validation = new ValidationConfiguration
            {
                SpatialToleranceMeters = 3.0e-4,
                KinematicTolerance = 1.0e-3,
                FiniteDifferenceJerkToleranceMetersPerSecondCubed = 5.0e-3,
                TerminalPositionToleranceMeters = 1.0e-5,
                TerminalYawToleranceRadians = 1.0e-9
            },
            LongitudinalFeasibility = new LongitudinalFeasibilityConfiguration
            {
                DynamicsPositionToleranceMeters = 5.0e-3,
                DynamicsSpeedToleranceMetersPerSecond = 1.0e-2,
                DynamicsAccelerationToleranceMetersPerSecondSquared = 5.0e-3,
                BoundaryPositionToleranceMeters = 5.0e-3,
                BoundarySpeedToleranceMetersPerSecond = 5.0e-3,
                BoundaryAccelerationToleranceMetersPerSecondSquared = 5.0e-3,
                EnvelopeDomainToleranceMeters = 1.0e-4,
                MaximumStrictReferenceSpeedEnvelopeExcessMetersPerSecond = 1.0e-2,
                MaximumPublishedHardSpeedEnvelopeExcessMetersPerSecond = 1.0e-2,
                HardSpeedGuardMetersPerSecond = 0.003,
                MaximumStoppingLinearizationErrorMetersPerSecond = 0.005,
                MaximumPublishedStoppingEnvelopeExcessMetersPerSecond = 0.005,
                MaximumPathSTrustResidualMeters = 0.01,
                PathSTrustAuditRelativeTolerance = 0.005,
                PostSolveReserveSeconds = 0.025
            }
        };
        return configuration;
    }

    /// <summary>
    /// Each present section is copied through its own Copy, and each null section stays null. For
    /// the section types declared in this file, that copy is a new object with the values copied,
    /// including nested weight objects.
    /// </summary>
    public EmPlannerConfiguration Copy()
    {
        return new EmPlannerConfiguration
        {
            Scheduling = Scheduling?.Copy(),
            Frenet = Frenet?.Copy(),
            Corridor = Corridor?.Copy(),
            Lateral = Lateral?.Copy(),
            Longitudinal = Longitudinal?.Copy(),
            Solver = Solver?.Copy(),
            LongitudinalSolver = LongitudinalSolver?.Copy(),
            Validation = Validation?.Copy(),
            LongitudinalFeasibility = LongitudinalFeasibility?.Copy(),
            NumericalTolerances = NumericalTolerances?.Copy()
        };
    }
}

/// <summary>
/// Timing, horizon and size limits stored as plain values; nothing here checks their ranges or how
/// they relate to each other.
/// </summary>
public sealed class SchedulingConfiguration
{
    public double ReplanPeriodSeconds { get; set; }
    public double TimeHorizonSeconds { get; set; }
    public double DistanceHorizonMeters { get; set; }
    public double OutputTimeStepSeconds { get; set; }
    public double SolverTimeoutSeconds { get; set; }
    /// <summary>
    /// The only property here with an initializer, so it is 0.5 unless set; CreateDefault does not
    /// set it and relies on this value.
    /// </summary>
    public double MaximumLongitudinalSolveSeconds { get; set; } = 0.5;
    public double HandoffLookaheadSeconds { get; set; }
    public double MaximumVehicleStateAgeSeconds { get; set; }
    public double MaximumOptimizationTimeStepSeconds { get; set; }
    public double MaximumOptimizationSpatialStepMeters { get; set; }
    /// <summary>
    /// Integer counts, unlike the other limits; the defaults are 401 knots and 5001 published
    /// samples.
    /// </summary>
    public int MaximumOptimizationKnotCount { get; set; }
    public int MaximumPublishedSampleCount { get; set; }

    /// <summary>
    /// Copies every property by name. A property added to the class but not listed here would fall
    /// back to its initializer, or to zero, in every copy.
    /// </summary>
    internal SchedulingConfiguration Copy()
    {
        return new SchedulingConfiguration
        {
            ReplanPeriodSeconds = ReplanPeriodSeconds,
            TimeHorizonSeconds = TimeHorizonSeconds,
            DistanceHorizonMeters = DistanceHorizonMeters,
            OutputTimeStepSeconds = OutputTimeStepSeconds,
            SolverTimeoutSeconds = SolverTimeoutSeconds,
            MaximumLongitudinalSolveSeconds = MaximumLongitudinalSolveSeconds,
            HandoffLookaheadSeconds = HandoffLookaheadSeconds,
            MaximumVehicleStateAgeSeconds = MaximumVehicleStateAgeSeconds,
            MaximumOptimizationTimeStepSeconds = MaximumOptimizationTimeStepSeconds,
            MaximumOptimizationSpatialStepMeters = MaximumOptimizationSpatialStepMeters,
            MaximumOptimizationKnotCount = MaximumOptimizationKnotCount,
            MaximumPublishedSampleCount = MaximumPublishedSampleCount
        };
    }
}

/// <summary>
/// Three projection limits without initializers, so a new instance holds zeros until they are set.
/// </summary>
public sealed class FrenetConfiguration
{
    public double MaximumProjectionDistanceMeters { get; set; }
    public double MinimumFrenetDenominator { get; set; }
    public double BoundaryAnchorToleranceMeters { get; set; }

    /// <summary>
    /// Copies all three values into a new instance.
    /// </summary>
    internal FrenetConfiguration Copy() => new() { MaximumProjectionDistanceMeters = MaximumProjectionDistanceMeters, MinimumFrenetDenominator = MinimumFrenetDenominator, BoundaryAnchorToleranceMeters = BoundaryAnchorToleranceMeters };
}

/// <summary>
/// Lateral limits plus two weight sets, Weights and PositionAnchoredWeights, which are initialised
/// differently.
/// </summary>
public sealed class LateralConfiguration
{
    /// <summary>
    /// Starts as a new instance with default weights, unlike Weights, so a new LateralConfiguration
    /// never has this null; CreateDefault relies on those defaults.
    /// </summary>
    public PositionAnchoredWeights PositionAnchoredWeights { get; set; } = new PositionAnchoredWeights();

    public double SolverTimeoutSeconds { get; set; }
    public double MaximumLateralStepPerIterationMeters { get; set; }
    public double MaximumLateralSlope { get; set; }
    public double MaximumLateralSecondDerivativePerMeter { get; set; }
    public double MaximumLateralThirdDerivativePerSquareMeter { get; set; }
    /// <summary>
    /// Null unless assigned; CreateDefault supplies all eight weights.
    /// </summary>
    public LateralWeights? Weights { get; set; }

    /// <summary>
    /// Both weight sets are copied into new objects, so the copy can be retuned without affecting
    /// this instance; a null weight set stays null.
    /// </summary>
    internal LateralConfiguration Copy()
    {
        return new LateralConfiguration
        {
            SolverTimeoutSeconds = SolverTimeoutSeconds,
            MaximumLateralStepPerIterationMeters = MaximumLateralStepPerIterationMeters,
            MaximumLateralSlope = MaximumLateralSlope,
            MaximumLateralSecondDerivativePerMeter = MaximumLateralSecondDerivativePerMeter,
            MaximumLateralThirdDerivativePerSquareMeter = MaximumLateralThirdDerivativePerSquareMeter,
            Weights = Weights?.Copy(),
            PositionAnchoredWeights = PositionAnchoredWeights?.Copy()
        };
    }
}

/// <summary>
/// Four weights with built-in defaults of 0.1, 1, 20 and 1; Bending is the largest of them.
/// </summary>
public sealed class PositionAnchoredWeights
{
    public double Reference { get; set; } = 0.1;
    public double Length { get; set; } = 1.0;
    public double Bending { get; set; } = 20.0;
    public double Variation { get; set; } = 1.0;

    /// <summary>
    /// Copies the four current weights, so edited values carry over rather than reverting to the
    /// initializers.
    /// </summary>
    internal PositionAnchoredWeights Copy() => new()
    {
        Reference = Reference,
        Length = Length,
        Bending = Bending,
        Variation = Variation
    };
}

/// <summary>
/// Eight cost weights without initializers; an instance built without values holds zero in all
/// eight.
/// </summary>
public sealed class LateralWeights
{
    public double ReferenceOffset { get; set; }
    public double HeadingDeviation { get; set; }
    public double SecondDerivative { get; set; }
    public double ThirdDerivative { get; set; }
    public double Curvature { get; set; }
    public double CurvatureVariation { get; set; }
    public double PreviousTrajectory { get; set; }
    public double RollingTerminal { get; set; }

    /// <summary>
    /// Field-for-field copy; keep it in step with the property list above.
    /// </summary>
    internal LateralWeights Copy()
    {
        return new LateralWeights
        {
            ReferenceOffset = ReferenceOffset,
            HeadingDeviation = HeadingDeviation,
            SecondDerivative = SecondDerivative,
            ThirdDerivative = ThirdDerivative,
            Curvature = Curvature,
            CurvatureVariation = CurvatureVariation,
            PreviousTrajectory = PreviousTrajectory,
            RollingTerminal = RollingTerminal
        };
    }
}

/// <summary>
/// Speed, acceleration, jerk and stop limits plus optional weights. The defaults allow 1.0 m/s
/// forward and 0.5 m/s reverse, with 0.3 m/s as the minimum executable speed.
/// </summary>
public sealed class LongitudinalConfiguration
{
    public double MaximumForwardSpeedMetersPerSecond { get; set; }
    public double MaximumReverseSpeedMetersPerSecond { get; set; }
    public double MinimumExecutableSpeedMetersPerSecond { get; set; }
    public double DesiredForwardSpeedMetersPerSecond { get; set; }
    public double DesiredReverseSpeedMetersPerSecond { get; set; }
    public double MaximumAccelerationMetersPerSecondSquared { get; set; }
    public double MaximumDecelerationMetersPerSecondSquared { get; set; }
    public double MaximumJerkMetersPerSecondCubed { get; set; }
    public double MaximumLateralAccelerationMetersPerSecondSquared { get; set; }
    public double MaximumCurvatureRatePerMeterPerSecond { get; set; }
    public double StopSpeedToleranceMetersPerSecond { get; set; }
    public double ZeroSpeedHoldSeconds { get; set; }
    /// <summary>
    /// Null unless assigned; Copy clones it when present.
    /// </summary>
    public LongitudinalWeights? Weights { get; set; }

    /// <summary>
    /// Copies all twelve scalar limits and clones Weights.
    /// </summary>
    internal LongitudinalConfiguration Copy()
    {
        return new LongitudinalConfiguration
        {
            MaximumForwardSpeedMetersPerSecond = MaximumForwardSpeedMetersPerSecond,
            MaximumReverseSpeedMetersPerSecond = MaximumReverseSpeedMetersPerSecond,
            MinimumExecutableSpeedMetersPerSecond = MinimumExecutableSpeedMetersPerSecond,
            DesiredForwardSpeedMetersPerSecond = DesiredForwardSpeedMetersPerSecond,
            DesiredReverseSpeedMetersPerSecond = DesiredReverseSpeedMetersPerSecond,
            MaximumAccelerationMetersPerSecondSquared = MaximumAccelerationMetersPerSecondSquared,
            MaximumDecelerationMetersPerSecondSquared = MaximumDecelerationMetersPerSecondSquared,
            MaximumJerkMetersPerSecondCubed = MaximumJerkMetersPerSecondCubed,
            MaximumLateralAccelerationMetersPerSecondSquared = MaximumLateralAccelerationMetersPerSecondSquared,
            MaximumCurvatureRatePerMeterPerSecond = MaximumCurvatureRatePerMeterPerSecond,
            StopSpeedToleranceMetersPerSecond = StopSpeedToleranceMetersPerSecond,
            ZeroSpeedHoldSeconds = ZeroSpeedHoldSeconds,
            Weights = Weights?.Copy()
        };
    }
}

/// <summary>
/// Five cost weights without initializers. The CreateDefault values set ReferenceSpeed and Jerk to
/// 10, ten times Acceleration and TerminalAcceleration.
/// </summary>
public sealed class LongitudinalWeights
{
    public double ReferenceSpeed { get; set; }
    public double Acceleration { get; set; }
    public double Jerk { get; set; }
    public double PreviousTrajectory { get; set; }
    public double TerminalAcceleration { get; set; }

    internal LongitudinalWeights Copy()
    {
        return new LongitudinalWeights
        {
            ReferenceSpeed = ReferenceSpeed,
            Acceleration = Acceleration,
            Jerk = Jerk,
            PreviousTrajectory = PreviousTrajectory,
            TerminalAcceleration = TerminalAcceleration
        };
    }
}

/// <summary>
/// One settings type serves both the Solver and LongitudinalSolver sections of the root. Iteration
/// limits are ints, tolerances are doubles, and the four flags are booleans.
/// </summary>
public sealed class SolverConfiguration
{
    public int MaximumOuterIterations { get; set; }
    public int MaximumOsqpIterations { get; set; }
    public double AbsoluteTolerance { get; set; }
    public double RelativeTolerance { get; set; }
    public double StrictResidualTolerance { get; set; }
    public bool WarmStart { get; set; }
    public bool Polish { get; set; }
    public bool NativeVerbose { get; set; }
    /// <summary>
    /// The only flag with an initializer, so a new instance enables duality-gap termination unless
    /// told otherwise; the default LongitudinalSolver sets it to false explicitly.
    /// </summary>
    public bool EnableDualityGapTermination { get; set; } = true;

    /// <summary>
    /// Copies all nine settings. A flag left out here would revert to false, or to true for
    /// EnableDualityGapTermination.
    /// </summary>
    internal SolverConfiguration Copy()
    {
        return new SolverConfiguration
        {
            MaximumOuterIterations = MaximumOuterIterations,
            MaximumOsqpIterations = MaximumOsqpIterations,
            AbsoluteTolerance = AbsoluteTolerance,
            RelativeTolerance = RelativeTolerance,
            StrictResidualTolerance = StrictResidualTolerance,
            WarmStart = WarmStart,
            Polish = Polish,
            NativeVerbose = NativeVerbose,
            EnableDualityGapTermination = EnableDualityGapTermination
        };
    }
}

/// <summary>
/// Validation tolerances. SpatialToleranceMeters and KinematicTolerance also seed
/// NumericalToleranceConfiguration.FromLegacy.
/// </summary>
public sealed class ValidationConfiguration
{
    public double SpatialToleranceMeters { get; set; }
    /// <summary>
    /// FromLegacy spreads this one value over eight tolerances of different units (speed,
    /// acceleration, heading, path length), so changing it moves all of them when tolerances are
    /// derived.
    /// </summary>
    public double KinematicTolerance { get; set; }
    public double FiniteDifferenceJerkToleranceMetersPerSecondCubed { get; set; }
    public double TerminalPositionToleranceMeters { get; set; }
    /// <summary>
    /// Defaults to 1e-9 radians, far tighter than the 1e-5 m terminal position tolerance.
    /// </summary>
    public double TerminalYawToleranceRadians { get; set; }

    internal ValidationConfiguration Copy()
    {
        return new ValidationConfiguration
        {
            SpatialToleranceMeters = SpatialToleranceMeters,
            KinematicTolerance = KinematicTolerance,
            FiniteDifferenceJerkToleranceMetersPerSecondCubed = FiniteDifferenceJerkToleranceMetersPerSecondCubed,
            TerminalPositionToleranceMeters = TerminalPositionToleranceMeters,
            TerminalYawToleranceRadians = TerminalYawToleranceRadians
        };
    }
}

/// <summary>
/// Fifteen tolerances, guards and reserves with no initializers and no checks; CreateDefault
/// supplies every one.
/// </summary>
public sealed class LongitudinalFeasibilityConfiguration
{
    public double DynamicsPositionToleranceMeters { get; set; }
    public double DynamicsSpeedToleranceMetersPerSecond { get; set; }
    public double DynamicsAccelerationToleranceMetersPerSecondSquared { get; set; }
    public double BoundaryPositionToleranceMeters { get; set; }
    public double BoundarySpeedToleranceMetersPerSecond { get; set; }
    public double BoundaryAccelerationToleranceMetersPerSecondSquared { get; set; }
    public double HardSpeedGuardMetersPerSecond { get; set; }
    public double EnvelopeDomainToleranceMeters { get; set; }
    public double MaximumStrictReferenceSpeedEnvelopeExcessMetersPerSecond { get; set; }
    public double MaximumPublishedHardSpeedEnvelopeExcessMetersPerSecond { get; set; }
    public double MaximumStoppingLinearizationErrorMetersPerSecond { get; set; }
    public double MaximumPublishedStoppingEnvelopeExcessMetersPerSecond { get; set; }
    public double MaximumPathSTrustResidualMeters { get; set; }
    public double PathSTrustAuditRelativeTolerance { get; set; }
    public double PostSolveReserveSeconds { get; set; }

    /// <summary>
    /// Copies all fifteen values; the declaration order differs from CreateDefault, but every
    /// property is listed.
    /// </summary>
    internal LongitudinalFeasibilityConfiguration Copy() => new()
    {
        DynamicsPositionToleranceMeters = DynamicsPositionToleranceMeters,
        DynamicsSpeedToleranceMetersPerSecond = DynamicsSpeedToleranceMetersPerSecond,
        DynamicsAccelerationToleranceMetersPerSecondSquared = DynamicsAccelerationToleranceMetersPerSecondSquared,
        BoundaryPositionToleranceMeters = BoundaryPositionToleranceMeters,
        BoundarySpeedToleranceMetersPerSecond = BoundarySpeedToleranceMetersPerSecond,
        BoundaryAccelerationToleranceMetersPerSecondSquared = BoundaryAccelerationToleranceMetersPerSecondSquared,
        HardSpeedGuardMetersPerSecond = HardSpeedGuardMetersPerSecond,
        EnvelopeDomainToleranceMeters = EnvelopeDomainToleranceMeters,
        MaximumStrictReferenceSpeedEnvelopeExcessMetersPerSecond = MaximumStrictReferenceSpeedEnvelopeExcessMetersPerSecond,
        MaximumPublishedHardSpeedEnvelopeExcessMetersPerSecond = MaximumPublishedHardSpeedEnvelopeExcessMetersPerSecond,
        MaximumStoppingLinearizationErrorMetersPerSecond = MaximumStoppingLinearizationErrorMetersPerSecond,
        MaximumPublishedStoppingEnvelopeExcessMetersPerSecond = MaximumPublishedStoppingEnvelopeExcessMetersPerSecond,
        MaximumPathSTrustResidualMeters = MaximumPathSTrustResidualMeters,
        PathSTrustAuditRelativeTolerance = PathSTrustAuditRelativeTolerance,
        PostSolveReserveSeconds = PostSolveReserveSeconds
    };
}

/// <summary>Independent numerical comparison tolerances grouped by validation purpose.</summary>
public sealed class NumericalToleranceConfiguration
{
    /// <summary>
    /// Must be strictly positive for IsValid; every other property here only needs to be finite and
    /// non-negative.
    /// </summary>
    public double TerminalReferenceSpeedBudgetMetersPerSecond { get; set; }
    public double CurvatureRatePublicationSpeedGuardMetersPerSecond { get; set; }
    public double StoppedAccelerationToleranceMetersPerSecondSquared { get; set; }
    public double HandoffPositionToleranceMeters { get; set; }
    public double HandoffHeadingToleranceRadians { get; set; }
    public double HandoffSpeedToleranceMetersPerSecond { get; set; }
    public double HandoffAccelerationToleranceMetersPerSecondSquared { get; set; }
    public double AssemblyPathSToleranceMeters { get; set; }
    public double TaskRoadSpeedToleranceMetersPerSecond { get; set; }

    /// <summary>
    /// MemberwiseClone gives a full copy only because every property is a double. A reference-typed
    /// property added later would be shared between the original and the copy.
    /// </summary>
    internal NumericalToleranceConfiguration Copy() => (NumericalToleranceConfiguration)MemberwiseClone();

    /// <summary>
    /// Accepts the configuration only when all nine values are finite and non-negative and the
    /// terminal speed budget is above zero. For example, a budget of 0 or NaN returns false, while
    /// 0 for a handoff tolerance passes.
    /// </summary>
    internal bool IsValid()
    {
        // The explicit > 0.0 test is what excludes zero; Nonnegative on the same value then
        // rejects positive infinity.
        return TerminalReferenceSpeedBudgetMetersPerSecond > 0.0 &&
            Nonnegative(TerminalReferenceSpeedBudgetMetersPerSecond) &&
            Nonnegative(CurvatureRatePublicationSpeedGuardMetersPerSecond) &&
            Nonnegative(StoppedAccelerationToleranceMetersPerSecondSquared) &&
            Nonnegative(HandoffPositionToleranceMeters) &&
            Nonnegative(HandoffHeadingToleranceRadians) &&
            Nonnegative(HandoffSpeedToleranceMetersPerSecond) &&
            Nonnegative(HandoffAccelerationToleranceMetersPerSecondSquared) &&
            Nonnegative(AssemblyPathSToleranceMeters) &&
            Nonnegative(TaskRoadSpeedToleranceMetersPerSecond);
    }

    /// <summary>
    /// Maps legacy validation onto the nine tolerances: HandoffPositionToleranceMeters takes
    /// SpatialToleranceMeters and the other eight take KinematicTolerance, which with the defaults
    /// gives 3e-4 and 1e-3. No range check is done here, so a zero KinematicTolerance yields a
    /// configuration that IsValid rejects.
    /// </summary>
    internal static NumericalToleranceConfiguration FromLegacy(ValidationConfiguration validation) => new()
    {
        TerminalReferenceSpeedBudgetMetersPerSecond = validation.KinematicTolerance,
        CurvatureRatePublicationSpeedGuardMetersPerSecond = validation.KinematicTolerance,
        StoppedAccelerationToleranceMetersPerSecondSquared = validation.KinematicTolerance,
        HandoffPositionToleranceMeters = validation.SpatialToleranceMeters,
        HandoffHeadingToleranceRadians = validation.KinematicTolerance,
        HandoffSpeedToleranceMetersPerSecond = validation.KinematicTolerance,
        HandoffAccelerationToleranceMetersPerSecondSquared = validation.KinematicTolerance,
        AssemblyPathSToleranceMeters = validation.KinematicTolerance,
        TaskRoadSpeedToleranceMetersPerSecond = validation.KinematicTolerance
    };

    /// <summary>
    /// Rejects NaN and both infinities before the sign test, so only finite values at or above zero
    /// pass; -0.0 also passes because it compares equal to zero.
    /// </summary>
    private static bool Nonnegative(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
}
