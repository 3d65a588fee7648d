/*
 * Holds one immutable command for starting a closed-loop run, built on the UI side and read by the
 * background side. The constructor checks every limit, takes a validated copy of the settings and
 * copies the obstacle list, so later changes to the caller's objects do not reach the request. A
 * run targets either a goal pose or an under-car scenario input; at least one of the two must be
 * given. WithUnderCarInput creates a new request for an under-car scenario from an existing
 * request and keeps its execution limits.
 */
namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    using ParkingRobot.Planning.EMPlanner;
    using ParkingRobot.Planning.CoarsePath;
    using MultiWheelC.Experiments.TrajectoryPlanning.UnderCar;
    /// <summary>
    /// UI 到后台的不可变 closed-loop 启动命令；执行参数只表达真实纯电车的线速度与角速度最大绝对值约束。
    /// </summary>
    internal sealed class EmClosedLoopRunRequest
    {
        /// <summary>
        /// Rejects NaN, infinite, zero and negative values for every numeric limit, so the
        /// properties always hold finite positive numbers. obstacleSnapshotVersion is the
        /// exception: it accepts zero and rejects only negative values.
        /// </summary>
        internal EmClosedLoopRunRequest(
            Pose2D goal,
        TrajectoryObservationSettings settings,
        System.Collections.Generic.IReadOnlyList<TrajectoryObservationObstacle> obstacles,
        long obstacleSnapshotVersion,
        double maximumCommandSpeedMetersPerSecond,
        double executionTimeoutSeconds,
        float wheelAlignmentToleranceDegrees,
        double wheelAlignmentTimeoutSeconds,
        EmClosedLoopTrackingOptions trackingOptions,
        UnderCarScenarioInput underCarInput = null,
        double maximumAngularSpeedRadiansPerSecond = 0.2,
        double maximumCycleIntervalSeconds = 0.3,
        double terminalTimeoutSeconds = 15.0)
        {
            // Goal may be null only when an under-car input is supplied. WithUnderCarInput depends
            // on this, because it passes a null goal.
            if (goal == null && underCarInput == null) throw new System.ArgumentNullException("goal");
            EnsurePositive(maximumAngularSpeedRadiansPerSecond, "maximumAngularSpeedRadiansPerSecond");
            EnsurePositive(maximumCycleIntervalSeconds, "maximumCycleIntervalSeconds");
            EnsurePositive(terminalTimeoutSeconds, "terminalTimeoutSeconds");
            MaximumAngularSpeedRadiansPerSecond = maximumAngularSpeedRadiansPerSecond;
            MaximumCycleIntervalSeconds = maximumCycleIntervalSeconds;
            TerminalTimeoutSeconds = terminalTimeoutSeconds;
            Goal = goal;
            UnderCarInput = underCarInput;
            // The settings are copied and validated here, so later edits to the caller's settings
            // object do not change this request.
            Settings = (settings ?? throw new System.ArgumentNullException("settings")).CreateValidatedSnapshot();
            // The change is made on the copied snapshot, not on the caller's settings, so an
            // under-car run always draws with the native painter.
            if (underCarInput != null)
                Settings.EnableNativePainterVisualization = true;
            if (obstacles == null) throw new System.ArgumentNullException("obstacles");
            // Zero is accepted here. The bootstrap job factory still needs a positive version
            // whenever the obstacle list is not empty.
            if (obstacleSnapshotVersion < 0) throw new System.ArgumentOutOfRangeException("obstacleSnapshotVersion");
            EnsurePositive(maximumCommandSpeedMetersPerSecond, "maximumCommandSpeedMetersPerSecond");
            EnsurePositive(executionTimeoutSeconds, "executionTimeoutSeconds");
            EnsurePositive(wheelAlignmentToleranceDegrees, "wheelAlignmentToleranceDegrees");
            EnsurePositive(wheelAlignmentTimeoutSeconds, "wheelAlignmentTimeoutSeconds");
            // The array is a shallow copy: it is separate from the caller's list, but it holds the
            // same obstacle instances.
            var obstacleCopy = new TrajectoryObservationObstacle[obstacles.Count];
            for (int i = 0; i < obstacles.Count; i++)
                obstacleCopy[i] = obstacles[i];
            Obstacles = obstacleCopy;
            ObstacleSnapshotVersion = obstacleSnapshotVersion;
            MaximumCommandSpeedMetersPerSecond = maximumCommandSpeedMetersPerSecond;
            ExecutionTimeoutSeconds = executionTimeoutSeconds;
            WheelAlignmentToleranceDegrees = wheelAlignmentToleranceDegrees;
            WheelAlignmentTimeoutSeconds = wheelAlignmentTimeoutSeconds;
            TrackingOptions = trackingOptions ?? throw new System.ArgumentNullException("trackingOptions");
        }

        internal double MaximumAngularSpeedRadiansPerSecond { get; }
        internal double MaximumCycleIntervalSeconds { get; }
        internal double TerminalTimeoutSeconds { get; }
        internal Pose2D Goal { get; }
        internal UnderCarScenarioInput UnderCarInput { get; }

        /// <summary>
        /// Returns a new request with a null goal and an empty obstacle list. The settings,
        /// snapshot version, speed limits, timeouts and tracking options are carried over. The
        /// constructor copies the settings again and turns on native painter visualization.
        /// </summary>
        internal EmClosedLoopRunRequest WithUnderCarInput(UnderCarScenarioInput input)
        {
            if (input == null) throw new System.ArgumentNullException("input");
            return new EmClosedLoopRunRequest(null, Settings, System.Array.Empty<TrajectoryObservationObstacle>(),
                ObstacleSnapshotVersion, MaximumCommandSpeedMetersPerSecond, ExecutionTimeoutSeconds,
                WheelAlignmentToleranceDegrees, WheelAlignmentTimeoutSeconds, TrackingOptions, input,
                MaximumAngularSpeedRadiansPerSecond, MaximumCycleIntervalSeconds, TerminalTimeoutSeconds);
        }

        internal TrajectoryObservationSettings Settings { get; }
        internal System.Collections.Generic.IReadOnlyList<TrajectoryObservationObstacle> Obstacles { get; }
        internal long ObstacleSnapshotVersion { get; }
        internal double MaximumCommandSpeedMetersPerSecond { get; }
        internal double ExecutionTimeoutSeconds { get; }
        internal float WheelAlignmentToleranceDegrees { get; }
        internal double WheelAlignmentTimeoutSeconds { get; }
        internal EmClosedLoopTrackingOptions TrackingOptions { get; }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negatives. The float tolerance is widened to
        /// double before the check.
        /// </summary>
        private static void EnsurePositive(double value, string name)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
                throw new System.ArgumentOutOfRangeException(name, "输入必须是有限正数：" + name);
        }
    }
}
