/*
 * A movement test that asks for the AGV's lateral offset and front-wheel steering, builds a
 * closed-loop run request from its public tuning fields, and hands it to
 * EmClosedLoopMovementTestRunner. A generation counter under InputSync lets TestStop cancel a
 * prompt in progress: each check between prompts throws OperationCanceledException once the
 * generation has moved, and the final start is skipped. inputActive rejects a second Test call
 * while one is still prompting, and it is always cleared when Test exits.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using MultiWheelC.Experiments.TrajectoryPlanning.Observation;
using MultiWheelC.Experiments.TrajectoryPlanning.UnderCar;
using System;
using System.Globalization;
using System.Numerics;
using System.Threading;

namespace MultiWheelC
{
    [MovementTest(name = "钻车测试")]
    public sealed class UnderCarMovementTest : MovementTest
    {
        /// <summary>
        /// Guards inputGeneration and inputActive, and orders the runner's Start and Stop calls
        /// against each other.
        /// </summary>
        private static readonly object InputSync = new object();
        private static long inputGeneration;
        private static bool inputActive;
        /// <summary>
        /// Each request gets the next obstacle snapshot version, starting at 1. The obstacle list
        /// itself is always empty.
        /// </summary>
        private static long nextObstacleVersion;

        /// <summary>
        /// These defaults feed CreateRequest and become the prompts' blank-input values for offset
        /// and steering. Units differ: padding is in metres, resolution in millimetres.
        /// </summary>
        public double MapPaddingMeters = 1.0;
        public float MapResolutionMm = 100.0f;
        public double BootstrapTimeoutSeconds = 15.0;
        public double SolverTimeoutSeconds = 5.0;
        public int MaximumOsqpIterations = 100000;
        public double VehicleLengthMeters = 0.8;
        public double VehicleWidthMeters = 0.6;
        public double SafetyMarginMeters = 0.05;
        public double AdditionalClearanceReserveMeters = 0.0;
        /// <summary>
        /// 1.25 / 1.5 ≈ 0.833 per metre, which corresponds to a minimum turning radius of 1.2 m.
        /// </summary>
        public double MaximumCurvaturePerMeter = 1.25 / 1.5;
        public double MaximumAccelerationMetersPerSecondSquared = 0.45;
        public double MaximumDecelerationMetersPerSecondSquared = 0.55;
        public double MaximumJerkMetersPerSecondCubed = 0.65;
        public double MaximumLateralAccelerationMetersPerSecondSquared = 0.35;
        public double OutputTimeStepSeconds = 0.1;
        public double MaximumCommandSpeedMetersPerSecond = 1.0;
        public double ExecutionTimeoutSeconds = 120.0;
        public double MaximumAngularSpeedRadiansPerSecond = 0.2;
        public double MaximumCycleIntervalSeconds = 0.3;
        public double TerminalTimeoutSeconds = 15.0;
        public float WheelAlignmentToleranceDegrees = 2.0f;
        public double WheelAlignmentTimeoutSeconds = 8.0;
        public bool EnableTrackingErrorRecording = true;
        public bool EnableTrackingErrorPlot = false;
        /// <summary>
        /// Both default to 0 and are only used as the prompts' blank-input values.
        /// </summary>
        public double LateralOffsetMeters;
        public double WheelSteeringDegrees;

        /// <summary>
        /// The runner is stopped before the prompts, so a previous run cannot keep moving while new
        /// input is being read.
        /// </summary>
        public override void Test()
        {
            long generation;
            lock (InputSync)
            {
                // A concurrent call returns at once instead of opening a second prompt.
                if (inputActive)
                {
                    Console.WriteLine("[钻车测试] 上次输入尚未结束。");
                    return;
                }
                inputActive = true;
                generation = ++inputGeneration;
                EmClosedLoopMovementTestRunner.Stop();
            }

            try
            {
                // 先用测试控件中的安全默认值构建完整请求；留空的交互输入
                // 会保持该请求，而不会触发另一套场景参数或旧常量。
                // First build the full request from the test's safe default
                // fields; blank interactive input retains it rather than
                // applying another scenario or legacy constant.
                EmClosedLoopRunRequest request = CreateRequest(
                    new UnderCarScenarioInput(
                        LateralOffsetMeters,
                        WheelSteeringDegrees));

                // Checked before each prompt, so a TestStop between prompts cancels the sequence
                // without asking for the next value.
                EnsureInputActive(generation);
                double lateralOffset = ReadNumber(
                    "AGV 横向偏移（m，左侧为正、右侧为负）",
                    request.UnderCarInput.LateralOffsetMeters);
                EnsureInputActive(generation);
                double steering = ReadNumber(
                    "前轮摆角（deg，左转为正，范围 -40 至 +40）",
                    request.UnderCarInput.WheelSteeringDegrees);
                request = request.WithUnderCarInput(
                    new UnderCarScenarioInput(
                        lateralOffset,
                        steering));

                // Checked again under the lock, so a TestStop that lands after the last prompt
                // still prevents the start.
                lock (InputSync)
                {
                    if (generation != inputGeneration)
                        return;
                    EmClosedLoopMovementTestRunner.Start(request);
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[钻车测试] 输入已取消。");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[钻车测试] 测试未启动：{ex.Message}");
            }
            finally
            {
                // Runs after a cancellation, an error or the stale-generation return, so Test can
                // be called again.
                lock (InputSync)
                {
                    inputActive = false;
                }
            }
        }

        /// <summary>
        /// Bumping the generation invalidates any prompt in progress. The runner is stopped even
        /// when no input is pending.
        /// </summary>
        public override void TestStop()
        {
            bool cancelInput;
            lock (InputSync)
            {
                inputGeneration++;
                cancelInput = inputActive;
                EmClosedLoopMovementTestRunner.Stop();
            }

            // Closing this tool removes the direct-call user's
            // GetInput wait; do not rely on future keyboard input.
            // 关闭此工具会解除直接调用用户正在等待的输入；不要依赖后续按键。
            if (cancelInput)
                ClumsyCore.UI.CancelUI();
        }

        /// <summary>
        /// Builds the settings from this test's fields with full-direction-segment planning scope
        /// and painter visualization on, then packs them with the speed, timeout, wheel-alignment
        /// and tracking options into one request.
        /// </summary>
        internal EmClosedLoopRunRequest CreateRequest(
            UnderCarScenarioInput input)
        {
            var settings = new TrajectoryObservationSettings
            {
                PlanningScope = ParkingRobot.Planning.EMPlanner.EmPlanningScope.FullDirectionSegment,
                MapPaddingMeters = MapPaddingMeters,
                MapResolutionMillimeters = MapResolutionMm,
                BootstrapTimeoutSeconds = BootstrapTimeoutSeconds,
                SolverTimeoutSeconds = SolverTimeoutSeconds,
                MaximumOsqpIterations = MaximumOsqpIterations,
                VehicleLengthMeters = VehicleLengthMeters,
                VehicleWidthMeters = VehicleWidthMeters,
                SafetyMarginMeters = SafetyMarginMeters,
                AdditionalClearanceReserveMeters = AdditionalClearanceReserveMeters,
                MaximumCurvaturePerMeter = MaximumCurvaturePerMeter,
                MaximumAccelerationMetersPerSecondSquared = MaximumAccelerationMetersPerSecondSquared,
                MaximumDecelerationMetersPerSecondSquared = MaximumDecelerationMetersPerSecondSquared,
                MaximumJerkMetersPerSecondCubed = MaximumJerkMetersPerSecondCubed,
                MaximumLateralAccelerationMetersPerSecondSquared = MaximumLateralAccelerationMetersPerSecondSquared,
                OutputTimeStepSeconds = OutputTimeStepSeconds,
                EnableNativePainterVisualization = true
            }.CreateValidatedSnapshot();

            return new EmClosedLoopRunRequest(
                null,
                settings,
                Array.Empty<TrajectoryObservationObstacle>(),
                Interlocked.Increment(ref nextObstacleVersion),
                MaximumCommandSpeedMetersPerSecond,
                ExecutionTimeoutSeconds,
                WheelAlignmentToleranceDegrees,
                WheelAlignmentTimeoutSeconds,
                new EmClosedLoopTrackingOptions(
                    EnableTrackingErrorRecording,
                    EnableTrackingErrorPlot),
                input,
                MaximumAngularSpeedRadiansPerSecond,
                MaximumCycleIntervalSeconds,
                TerminalTimeoutSeconds);
        }

        private static void EnsureInputActive(long generation)
        {
            lock (InputSync)
            {
                if (generation != inputGeneration)
                    throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// A null result from GetInput counts as cancellation. Blank or whitespace input returns
        /// the default. For example, under a culture with comma decimals, "0.3" fails the first
        /// parse and is then read as 0.3 by the invariant parse.
        /// </summary>
        private static double ReadNumber(string label, double defaultValue)
        {
            object raw = ClumsyCore.UI.GetInput(
                label + $"；留空默认 {defaultValue.ToString("G", CultureInfo.InvariantCulture)}", "");
            if (raw == null)
                throw new OperationCanceledException();
            string text = Convert.ToString(
                raw,
                CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(text))
                return defaultValue;
            // Only if both the current-culture and the invariant-culture parse fail does the input
            // count as invalid, and then ArgumentException names the field.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new ArgumentException("请输入有效数值：" + label);
            return value;
        }
    }
}
