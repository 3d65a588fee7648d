/*
 * Runs a trajectory-tracking experiment on a multi-wheel chassis. It reads a lateral offset and
 * the starting state from the parking state provider, builds a straight–left semicircle–straight
 * trajectory from the offset pose, draws it, and drives it with TrajectoryTrackingMovement in a
 * DriveTask. On each control cycle the CycleObserver copies the controller's timing, processed
 * state, velocity diagnostics, projection reference, GCP steering angles and derived speed
 * commands into a TrackingExperimentRecorder. The recorder is started before the drive and saved
 * in a finally block. _task, _recorder and _stateProvider hold the active run for TestStop, and a
 * non-null _task stops a second Test from starting. A sealed subclass overrides the virtual
 * properties to run the same path with 45° crab motion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using ClumsyCore.Pilot;
using ClumsyCore.Devices.Navigation.Location;
using ClumsyCore;


using CommonUsage.Peripherals.Sensor;

using static ClumsyCore.Pilot.MovementStaticMethod;

using System.Numerics;
using ClumsyCore.DTools;
using System.Security.Policy;
using ClumsyCore.Peripherals.Encoders;
using System.Drawing.Drawing2D;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using CommonUsage.Peripherals.Motor;
using CommonUsage.Chassis;
using ClumsyCore.Chassis;
using ClumsyCore.Interfaces;
using FundamentalLib.SimpleExpression;
using System.Numerics;
using System.Threading;
using System.Timers;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using GallaZa.Shared;


namespace MultiWheelC

{
    /// <summary>
    /// The protected virtual properties are the hooks that subclasses override to change motion
    /// direction, direction resolution, the final wheel pose and the recording name.
    /// </summary>
    [MovementTest(name = "新版控制器：直线-左半圆-直线轨迹跟踪")]
    public class NewControllerStraightSemicircleStraightTest : MovementTest
    {
        /// <summary>
        /// Trajectories use meters, while the painter and the recorder's start and target points
        /// use millimeters; this constant converts between them.
        /// </summary>
        private const float MillimetersPerMeter = 1000f;
        /// <summary>
        /// One painter per instance; it is cleared at the start of DrawTrajectory and again when a
        /// run ends or is stopped.
        /// </summary>
        private readonly ClumsyCore.DTools.Painter _painter = UI.GetPainter(
            "NewControllerStraightSemicircleStraight",
            true);

        private DriveTask? _task;
        private TrackingExperimentRecorder? _recorder;
        private IVehicleStateProvider? _stateProvider;

        public int TrialNumber = 1;
        public double StraightLengthMeters = 3.0;
        public double TurnRadiusMeters = 2.0;
        public double CurvatureTransitionLengthMeters = 0.7;
        public double StraightMaximumSpeedMetersPerSecond = 0.4;
        public double SemicircleMaximumSpeedMetersPerSecond = 0.3;
        public double AccelerationMetersPerSecondSquared = 0.2;
        public double DecelerationMetersPerSecondSquared = 0.08;
        public double PointSpacingMeters = 0.02;

        /// <summary>
        /// Passed to the trajectory factory in radians and to the recorder in degrees; the base
        /// test drives along the body's forward axis (0 rad).
        /// </summary>
        protected virtual double MotionDirectionInBodyRadians
            => 0.0;

        /// <summary>
        /// When true, the movement receives null instead of MotionDirectionInBodyRadians, while the
        /// trajectory is still built with the property's value.
        /// </summary>
        protected virtual bool ResolveMotionDirectionFromTrajectory
            => false;

        protected virtual bool ReturnWheelsForwardAfterCompletion
            => false;

        protected virtual string ExperimentTrajectoryBaseName
            => "ProfiledStraightSmoothLeftTurnStraight";

        public override void Test()
        {
            // Guard against re-entry: _task is non-null only between DriveTask creation and the
            // finally block or TestStop.
            if (_task != null)
            {
                Console.WriteLine("新版直线-左半圆-直线测试已经在运行，请先停止当前测试。");
                return;
            }

            // If the offset input is rejected, Test returns before any chassis or recorder work.
            if (!TrajectoryExperimentInput.TryReadLateralOffsetMeters(
                    out double lateralOffsetMeters))
            {
                return;
            }

            MultiWheelChassis? chassis =
                MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis as MultiWheelChassis;
            if (chassis is null)
            {
                Console.WriteLine("当前底盘不是MultiWheelChassis，无法执行新版轨迹测试。");
                return;
            }

            // Declared with its concrete type so that TryGetState failures can report
            // LastFailureReason and the observer can fetch velocity diagnostics.
            WheelFeedbackVehicleStateProvider stateProvider =
                ParkingVehicleStateProviderFactory.Create(chassis);
            if (!stateProvider.TryGetState(out VehicleState startingState))
            {
                Console.WriteLine(
                    $"无法读取有效停车状态起点位姿：{stateProvider.LastFailureReason}"
                );
                _stateProvider = null;
                return;
            }

            _stateProvider = stateProvider;
            // The trajectory is built from the starting pose shifted sideways by the entered
            // offset, not from the measured pose itself.
            Pose2D originalStartingPose =
                TrajectoryExperimentInput.OffsetPoseLaterally(
                    startingState.PoseInWorld,
                    lateralOffsetMeters);

            Trajectory2D trajectory =
                TestTrajectoryFactory.CreateStraightLeftSemicircleStraight(
                    originalStartingPose,
                    StraightLengthMeters,
                    TurnRadiusMeters,
                    CurvatureTransitionLengthMeters,
                    StraightMaximumSpeedMetersPerSecond,
                    SemicircleMaximumSpeedMetersPerSecond,
                    AccelerationMetersPerSecondSquared,
                    DecelerationMetersPerSecondSquared,
                    PointSpacingMeters,
                    MotionDirectionInBodyRadians);
            DrawTrajectory(trajectory);

            Vector2 startingPoint =
                ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            Vector2 targetPoint =
                ToMillimeterVector(trajectory.EndPoint.PoseInWorld);
            // The trajectory name combines the subclass's base name with the lateral offset, so
            // runs with different offsets get separate labels.
            var recorder = new TrackingExperimentRecorder(
                "NewStanleyPid",
                TrajectoryExperimentInput.BuildTrajectoryName(
                    ExperimentTrajectoryBaseName,
                    lateralOffsetMeters),
                TrialNumber,
                startingPoint,
                targetPoint,
                (float)StraightMaximumSpeedMetersPerSecond,
                0f,
                50,
                (float)AngleMath.RadiansToDegrees(
                    MotionDirectionInBodyRadians),
                (float)AccelerationMetersPerSecondSquared,
                (float)DecelerationMetersPerSecondSquared,
                chassis,
                stateProvider);
            _recorder = recorder;
            // Converts the chassis control point radius from mm to m, e.g. 500 mm gives 0.5 m, for
            // the curvature calculation in RecordControlCycle.
            double controlPointRadiusMeters =
                chassis.ControlPointRadius / MillimetersPerMeter;

            // The observer captures the local recorder, so cycles keep recording after TestStop
            // clears _recorder; _stateProvider is read on each cycle, so diagnostics stop once it
            // is null.
            var movement = new TrajectoryTrackingMovement
            {
                Trajectory = trajectory,
                StateProvider = _stateProvider,
                MotionDirectionInBodyRadians =
                    ResolveMotionDirectionFromTrajectory
                        ? null
                        : MotionDirectionInBodyRadians,
                ReturnWheelsForwardAfterCompletion =
                    ReturnWheelsForwardAfterCompletion,
                CycleObserver = controller => RecordControlCycle(
                    recorder,
                    controller,
                    controlPointRadiusMeters,
                    _stateProvider as WheelFeedbackVehicleStateProvider)
            };

            // Started just before the try block, so the finally block always saves a recording
            // that was started.
            recorder.Start();
            try
            {
                _task = new DriveTask(movement.Get(), saveStates: true);
                _task.Wait();
                // After the task ends, the recorder runs 400 ms more, then gets a zero command and
                // a final state sample if one can be read.
                Thread.Sleep(400);
                recorder.UpdateCommand(0f, 0f);
                if (stateProvider.TryGetState(out VehicleState finalState))
                    recorder.UpdateProcessedState(finalState);
            }
            finally
            {
                // Runs on normal end or on an exception: stops the task, zeroes the command,
                // saves, clears the drawing and releases the run's fields so Test can run again.
                _task?.Stop();
                recorder.UpdateCommand(0f, 0f);
                recorder.StopAndSave();
                _painter.Clear();
                _task = null;
                _recorder = null;
                _stateProvider = null;
            }
        }

        /// <summary>
        /// Stops the run from outside Test; Test's own finally block still runs its cleanup on the
        /// captured local recorder once Wait returns.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0f, 0f);
            _recorder?.StopAndSave();
            _painter.Clear();
            _task = null;
            _recorder = null;
            _stateProvider = null;
        }

        /// <summary>
        /// Draws each trajectory point as a cyan dot, joins consecutive points with blue lines, and
        /// marks the start in green and the end in red with larger dots, all in millimeters.
        /// </summary>
        private void DrawTrajectory(Trajectory2D trajectory)
        {
            _painter.Clear();
            for (int index = 0; index < trajectory.Count; index++)
            {
                Vector2 currentPoint =
                    ToMillimeterVector(trajectory[index].PoseInWorld);
                _painter.DrawDot(Color.Cyan, currentPoint.X, currentPoint.Y, 3f);
                if (index == 0)
                    continue;

                Vector2 previousPoint =
                    ToMillimeterVector(trajectory[index - 1].PoseInWorld);
                _painter.DrawLine(
                    Color.DeepSkyBlue,
                    previousPoint.X,
                    previousPoint.Y,
                    currentPoint.X,
                    currentPoint.Y,
                    false,
                    false,
                    2,
                    false
                );
            }

            Vector2 startingPoint =
                ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            Vector2 targetPoint =
                ToMillimeterVector(trajectory.EndPoint.PoseInWorld);
            _painter.DrawDot(Color.LimeGreen, startingPoint.X, startingPoint.Y, 8f);
            _painter.DrawDot(Color.OrangeRed, targetPoint.X, targetPoint.Y, 8f);
        }

        /// <summary>
        /// Records in a fixed order: timing, then processed state and velocity diagnostics, then
        /// command data; with no LastCommand, only the first three are written for that cycle.
        /// </summary>
        private static void RecordControlCycle(
            TrackingExperimentRecorder recorder,
            ParkingGeometricController controller,
            double controlPointRadiusMeters,
            WheelFeedbackVehicleStateProvider? stateProvider)
        {
            if (controller.LastCycleTiming.HasValue)
            {
                // Timing is logged with both the requested and the allocated command.
                recorder.RecordControlCycleTiming(
                    controller.LastCycleTiming.Value,
                    -1,
                    controller.LastRequestedCommand,
                    controller.LastCommand);
            }

            if (controller.LastVehicleState.HasValue)
                recorder.UpdateProcessedState(controller.LastVehicleState.Value);
            UpdateVelocityDiagnostics(recorder, stateProvider);

            if (!controller.LastCommand.HasValue)
                return;

            // The reference is written only when both the projection and the reference speed
            // exist; a missing preview distance becomes 0, and a missing feedforward curvature
            // falls back to the reference point's curvature.
            if (controller.LastProjection.HasValue &&
                controller.LastControlReferenceSpeedMetersPerSecond.HasValue)
            {
                TrajectoryProjection projection =
                    controller.LastProjection.Value;
                recorder.UpdateControlReference(
                    projection.ArcLengthMeters,
                    controller.LastControlReferenceSpeedMetersPerSecond.Value,
                    projection.LateralErrorMeters,
                    projection.HeadingErrorRadians,
                    projection.DistanceToTrajectoryMeters,
                    projection.RemainingDistanceMeters,
                    controller.LastCurvaturePreviewDistanceMeters
                        .GetValueOrDefault(),
                    controller.LastFeedforwardCurvaturePerMeter ??
                        projection.ReferencePoint.CurvaturePerMeter);
            }

            // The written command is the controller's requested command when it has one, otherwise
            // the allocated command; both sets of front and rear angles are logged.
            GcpMotionCommand writtenCommand =
                controller.LastRequestedCommand ?? controller.LastCommand.Value;
            GcpMotionCommand allocatedCommand = controller.LastCommand.Value;
            recorder.UpdateGcpCommand(
                writtenCommand.FrontAngleRadians,
                writtenCommand.RearAngleRadians,
                allocatedCommand.FrontAngleRadians,
                allocatedCommand.RearAngleRadians
            );

            // Curvature is derived from the allocated front angle as tan(angle)/radius; e.g. 0.1
            // rad with a 0.5 m radius gives about 0.2007 1/m, and at 0.3 m/s the angular speed is
            // about 0.0602 rad/s.
            double allocatedCurvature =
                Math.Tan(allocatedCommand.FrontAngleRadians) /
                controlPointRadiusMeters;
            double allocatedAngularSpeed =
                allocatedCommand.SpeedMetersPerSecond * allocatedCurvature;

            recorder.UpdateCommand(
                (float)allocatedCommand.SpeedMetersPerSecond,
                (float)allocatedAngularSpeed
            );
        }

        /// <summary>
        /// Does nothing when there is no wheel-feedback provider or when it reports no diagnostics
        /// for the latest cycle.
        /// </summary>
        private static void UpdateVelocityDiagnostics(
            TrackingExperimentRecorder recorder,
            WheelFeedbackVehicleStateProvider? stateProvider)
        {
            if (stateProvider is null ||
                !stateProvider.TryGetLatestVelocityDiagnostics(
                    out double rawVelocityXInBodyMetersPerSecond,
                    out bool rawVelocityXSolutionAvailable,
                    out double rawVelocityYInBodyMetersPerSecond,
                    out double rawYawRateRadiansPerSecond,
                    out double gatedVelocityXInBodyMetersPerSecond,
                    out double gatedYawRateRadiansPerSecond,
                    out bool admittedVelocityXObservation))
            {
                return;
            }

            recorder.UpdateVelocityDiagnostics(
                rawVelocityXInBodyMetersPerSecond,
                rawVelocityXSolutionAvailable,
                rawVelocityYInBodyMetersPerSecond,
                rawYawRateRadiansPerSecond,
                gatedVelocityXInBodyMetersPerSecond,
                gatedYawRateRadiansPerSecond,
                admittedVelocityXObservation);
        }

        /// <summary>
        /// Converts meters to millimeter floats for drawing and recording, e.g. (1.25, -0.4) m
        /// gives (1250, -400).
        /// </summary>
        private static Vector2 ToMillimeterVector(Pose2D poseInWorld)
            => new(
                (float)(poseInWorld.XMeters * MillimetersPerMeter),
                (float)(poseInWorld.YMeters * MillimetersPerMeter));
    }

    /// <summary>
    /// Uses the same path with a π/4 body direction (recorded as 45°); the movement resolves its
    /// direction from the trajectory, the wheels return forward after completion, and results get a
    /// separate trajectory name.
    /// </summary>
    [MovementTest(name = "新版控制器：45°蟹行直线-左半圆-直线轨迹跟踪")]
    public sealed class NewControllerCrab45StraightSemicircleStraightTest
        : NewControllerStraightSemicircleStraightTest
    {
        protected override double MotionDirectionInBodyRadians
            => Math.PI / 4.0;

        protected override bool ResolveMotionDirectionFromTrajectory
            => true;

        protected override bool ReturnWheelsForwardAfterCompletion
            => true;

        protected override string ExperimentTrajectoryBaseName
            => "ProfiledCrab45StraightSmoothLeftTurnStraight";
    }
}
