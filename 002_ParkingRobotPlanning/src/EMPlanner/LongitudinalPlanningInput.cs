/*
 * Checks and stores everything the longitudinal planner needs for one plan: the lateral path,
 * direction, initial speed and acceleration, terminal type and mode, configuration, knot schedule
 * and previous-trajectory samples. There are three public constructors, and they chain eight
 * arguments to nine to eleven. The eight-argument form derives the mode from the terminal type.
 * The nine-argument form picks rolling-horizon scope with a schedule built from the
 * configuration's horizon and output step. The main constructor checks each argument and the
 * pairings of mode, terminal type, scope and schedule, then stores a rebuilt path and copies of
 * the configuration, schedule and samples. Derived properties read the stop boundary, terminal
 * path-S and direction speed limit from those stored values.
 */
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class LongitudinalPlanningInput
    {
        /// <summary>
        /// How far the first path-S may sit from zero: a start of 1e-13 passes and 1e-11 fails.
        /// </summary>
        private const double PathSTolerance = 1e-12;

        /// <summary>
        /// The rolling schedule is built as a constructor argument, so a configuration or
        /// scheduling section that is null throws ArgumentNullException before the main checks run.
        /// </summary>
        public LongitudinalPlanningInput(
            LateralPath path,
            CoarsePath.TravelDirection direction,
            double initialProgressSpeedMetersPerSecond,
            double initialAccelerationMetersPerSecondSquared,
            EmTerminalType terminalType,
            EmLongitudinalMode mode,
            EmPlannerConfiguration configuration,
            IReadOnlyList<double> previousPathS,
            IReadOnlyList<double> previousProgressSpeedMetersPerSecond)
            : this(
                path,
                direction,
                initialProgressSpeedMetersPerSecond,
                initialAccelerationMetersPerSecondSquared,
                terminalType,
                mode,
                configuration,
                EmPlanningScope.RollingHorizon,
                CreateRollingSchedule(configuration),
                previousPathS,
                previousProgressSpeedMetersPerSecond)
        {
        }

        public LongitudinalPlanningInput(
            LateralPath path,
            CoarsePath.TravelDirection direction,
            double initialProgressSpeedMetersPerSecond,
            double initialAccelerationMetersPerSecondSquared,
            EmTerminalType terminalType,
            EmLongitudinalMode mode,
            EmPlannerConfiguration configuration,
            EmPlanningScope planningScope,
            LongitudinalKnotSchedule knotSchedule,
            IReadOnlyList<double> previousPathS,
            IReadOnlyList<double> previousProgressSpeedMetersPerSecond)
        {
            // The path must already be marked as independently validated and hold at least two
            // points; CopyAndValidatePath then checks its path-S values.
            if (path == null || !path.IsIndependentlyValidated || path.Points.Count < 2)
                throw new ArgumentException("Longitudinal planning requires an independently validated lateral path with at least two points.", nameof(path));
            if (!Enum.IsDefined(typeof(CoarsePath.TravelDirection), direction))
                throw new ArgumentOutOfRangeException(nameof(direction));
            // The initial speed must be finite and non-negative, while the initial acceleration
            // only has to be finite, so negative values pass.
            if (!IsFinite(initialProgressSpeedMetersPerSecond) ||
                initialProgressSpeedMetersPerSecond < 0.0)
                throw new ArgumentOutOfRangeException(nameof(initialProgressSpeedMetersPerSecond));
            if (!IsFinite(initialAccelerationMetersPerSecondSquared))
                throw new ArgumentOutOfRangeException(nameof(initialAccelerationMetersPerSecondSquared));
            if (!Enum.IsDefined(typeof(EmTerminalType), terminalType))
                throw new ArgumentOutOfRangeException(nameof(terminalType));
            if (!Enum.IsDefined(typeof(EmLongitudinalMode), mode))
                throw new ArgumentOutOfRangeException(nameof(mode));
            // These two checks form a two-way rule: RollingContinuation if and only if the
            // terminal type is RollingSafetyStop.
            if (mode == EmLongitudinalMode.RollingContinuation &&
                terminalType != EmTerminalType.RollingSafetyStop)
                throw new ArgumentException("Rolling continuation requires a rolling window boundary.");
            if (mode != EmLongitudinalMode.RollingContinuation &&
                terminalType == EmTerminalType.RollingSafetyStop)
                throw new ArgumentException("Stop-boundary modes require Goal or GearSwitch.");
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));
            if (!Enum.IsDefined(typeof(EmPlanningScope), planningScope))
                throw new ArgumentOutOfRangeException(nameof(planningScope));
            if (knotSchedule == null)
                throw new ArgumentNullException(nameof(knotSchedule));
            // Scope and schedule must agree: full-segment scope exactly when the schedule is
            // adaptive, and rolling scope exactly when it is not.
            if ((planningScope == EmPlanningScope.FullDirectionSegment) !=
                knotSchedule.IsAdaptive)
                throw new ArgumentException("Full-direction planning requires an adaptive schedule and rolling planning requires a rolling schedule.",
                    nameof(knotSchedule));

            Path = CopyAndValidatePath(path);
            Direction = direction;
            InitialProgressSpeedMetersPerSecond = initialProgressSpeedMetersPerSecond;
            InitialAccelerationMetersPerSecondSquared = initialAccelerationMetersPerSecondSquared;
            TerminalType = terminalType;
            Mode = mode;
            Configuration = configuration.Copy();
            PlanningScope = planningScope;
            KnotSchedule = knotSchedule.Copy();
            // Null previous samples become empty lists, and then the objective builder adds no
            // previous-trajectory terms.
            PreviousPathS = CopyFiniteNonnegative(previousPathS, "previousPathS");
            PreviousProgressSpeedMetersPerSecond = CopyFiniteNonnegative(
                previousProgressSpeedMetersPerSecond, "previousProgressSpeedMetersPerSecond");
            // The objective builder reads both lists at the same knot index, so their lengths must
            // be equal.
            if (PreviousPathS.Count != PreviousProgressSpeedMetersPerSecond.Count)
                throw new ArgumentException(
                    "Previous path-S and progress-speed samples must have matching counts.",
                    nameof(previousProgressSpeedMetersPerSecond));
        }

        /// <summary>
        /// The mode is derived from the terminal type: RollingSafetyStop gives RollingContinuation, and
        /// Goal or GearSwitch gives ExactStopAtBoundary.
        /// </summary>
        public LongitudinalPlanningInput(
            LateralPath path,
            CoarsePath.TravelDirection direction,
            double initialProgressSpeedMetersPerSecond,
            double initialAccelerationMetersPerSecondSquared,
            EmTerminalType terminalType,
            EmPlannerConfiguration configuration,
            IReadOnlyList<double> previousPathS,
            IReadOnlyList<double> previousProgressSpeedMetersPerSecond)
            : this(
                path,
                direction,
                initialProgressSpeedMetersPerSecond,
                initialAccelerationMetersPerSecondSquared,
                terminalType,
                terminalType == EmTerminalType.RollingSafetyStop
                    ? EmLongitudinalMode.RollingContinuation
                    : EmLongitudinalMode.ExactStopAtBoundary,
                configuration,
                previousPathS,
                previousProgressSpeedMetersPerSecond)
        {
        }

        public LateralPath Path { get; }
        public CoarsePath.TravelDirection Direction { get; }
        public double InitialProgressSpeedMetersPerSecond { get; }
        public double InitialAccelerationMetersPerSecondSquared { get; }
        public EmTerminalType TerminalType { get; }
        public EmLongitudinalMode Mode { get; }
        public EmPlannerConfiguration Configuration { get; }
        public EmPlanningScope PlanningScope { get; }
        public LongitudinalKnotSchedule KnotSchedule { get; }
        public IReadOnlyList<double> PreviousPathS { get; }
        public IReadOnlyList<double> PreviousProgressSpeedMetersPerSecond { get; }
        /// <summary>
        /// Path-S of the last stored point, which always exists because the path holds at least two
        /// points.
        /// </summary>
        public double PathUpperBoundS { get { return Path.Points[Path.Points.Count - 1].PathS; } }
        public bool HasStopBoundary { get { return TerminalType != EmTerminalType.RollingSafetyStop; } }
        /// <summary>
        /// NaN for RollingSafetyStop, the one terminal type without a stop boundary.
        /// </summary>
        public double StopBoundaryPathS { get { return HasStopBoundary ? PathUpperBoundS : double.NaN; } }
        /// <summary>
        /// Goal and GearSwitch map to their boundary types; every other terminal type, including
        /// RollingSafetyStop, gives None.
        /// </summary>
        public EmBoundaryType StopBoundaryType
        {
            get
            {
                if (TerminalType == EmTerminalType.Goal)
                    return EmBoundaryType.Goal;
                if (TerminalType == EmTerminalType.GearSwitch)
                    return EmBoundaryType.GearSwitchApproach;
                return EmBoundaryType.None;
            }
        }
        /// <summary>
        /// Equal to PathUpperBoundS whatever the terminal type.
        /// </summary>
        public double TerminalPathS { get { return PathUpperBoundS; } }
        /// <summary>
        /// Forward uses the forward limit; every other direction uses the reverse limit.
        /// </summary>
        public double DirectionMaximumSpeedMetersPerSecond
        {
            get
            {
                return Direction == CoarsePath.TravelDirection.Forward
                    ? Configuration.Longitudinal.MaximumForwardSpeedMetersPerSecond
                    : Configuration.Longitudinal.MaximumReverseSpeedMetersPerSecond;
            }
        }

        /// <summary>
        /// Rebuilds each point field by field into a new LateralPath. It rejects null points,
        /// path-S values that are not finite or not strictly increasing, and a first path-S farther
        /// than PathSTolerance from zero, so 0, 0.5, 0.5 fails on the repeat.
        /// </summary>
        private static LateralPath CopyAndValidatePath(LateralPath source)
        {
            var points = new List<LateralPathPoint>(source.Points.Count);
            double previous = double.NegativeInfinity;
            for (int index = 0; index < source.Points.Count; ++index)
            {
                LateralPathPoint point = source.Points[index];
                if (point == null || !IsFinite(point.PathS) || point.PathS <= previous)
                    throw new ArgumentException("Lateral PathS must be finite and strictly increasing for ST planning.", nameof(source));
                if (index == 0 && Math.Abs(point.PathS) > PathSTolerance)
                    throw new ArgumentException("The lateral PathS supplied to ST must begin at zero.", nameof(source));
                points.Add(new LateralPathPoint(
                    point.ReferenceS, point.PathS, point.L, point.DL, point.DDL, point.DDDL, point.X, point.Y,
                    point.VehicleYaw, point.GeometricCurvature, point.VehicleCurvature, point.VehicleCurvatureDerivative));
                previous = point.PathS;
            }
            return new LateralPath(points, true);
        }

        /// <summary>
        /// Null becomes an empty read-only list; otherwise each value must be finite and at least
        /// zero.
        /// </summary>
        private static IReadOnlyList<double> CopyFiniteNonnegative(IReadOnlyList<double> source, string parameterName)
        {
            var values = new List<double>(source == null ? 0 : source.Count);
            if (source != null)
            {
                for (int index = 0; index < source.Count; ++index)
                {
                    if (!IsFinite(source[index]) || source[index] < 0.0)
                        throw new ArgumentOutOfRangeException(parameterName);
                    values.Add(source[index]);
                }
            }
            return new ReadOnlyCollection<double>(values);
        }

        /// <summary>
        /// Checks the configuration itself because it runs as a constructor argument, before the
        /// main constructor's own null check.
        /// </summary>
        private static LongitudinalKnotSchedule CreateRollingSchedule(
            EmPlannerConfiguration configuration)
        {
            if (configuration == null || configuration.Scheduling == null)
                throw new ArgumentNullException(nameof(configuration));
            return LongitudinalKnotSchedule.CreateRolling(
                configuration.Scheduling.TimeHorizonSeconds,
                configuration.Scheduling.OutputTimeStepSeconds);
        }

        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
