/*
 * Runs a three-part motion test on a MultiWheelChassis. It starts from the current pose shifted
 * sideways by a typed offset and tracks a straight, a smoothed left arc and another straight. It
 * then rotates in place by InPlaceLeftTurnDegrees and tracks a final straight from the same point.
 * The plan is drawn and a recorder is started, then a MotionPlanExecutor runs inside a DriveTask
 * while Test blocks on it. Executor callbacks push each cycle's reference, command, timing and
 * velocity diagnostics into the recorder. _task and _recorder are shared with TestStop, and a
 * non-null _task rejects a second run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Exp;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using CommonUsage.Chassis.MultiWheelRecoAgent;
using CommonUsage.Stuff;
using MultiWheelC;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using GallaZa.Shared;

namespace MultiWheelC;

/// <summary>
/// 包含连续轨迹组合问题复现实验的新版底盘运动测试。
/// </summary>
[MovementTest("新版控制器：直线-圆弧-折线组合测试")]
public sealed class CompositeStopTurnGoTest : MovementTest
{
    private readonly DTools.Painter _painter =
        UI.GetPainter("CompositeStopTurnGoTest");
    /// <summary>
    /// Used both for plot and recorder coordinates and to turn the chassis ControlPointRadius from
    /// millimeters into meters.
    /// </summary>
    private const float MillimetersPerMeter = 1000f;
    /// <summary>
    /// Assigned only once the plan is built and cleared again on every exit path, so it marks a run
    /// in progress.
    /// </summary>
    private DriveTask? _task;
    private TrackingExperimentRecorder? _recorder;

    /// <summary>
    /// Passed to the recorder with the trajectory name to tell repeated runs apart.
    /// </summary>
    public int TrialNumber = 1;
    /// <summary>
    /// Lengths, radii and spacing are in meters and angles in degrees; angles are converted to
    /// radians before reaching the trajectory factory.
    /// </summary>
    public double StraightLengthMeters = 2.0;
    public double TurnRadiusMeters = 2.0;
    public double TurnAngleDegrees = 90.0;
    public double CurvatureTransitionLengthMeters = 0.8;
    public double InPlaceLeftTurnDegrees = 90.0;
    public double FinalStraightLengthMeters = 4.5;
    public double StraightMaximumSpeedMetersPerSecond = 0.4;
    public double CurveMaximumSpeedMetersPerSecond = 0.30;
    public double AccelerationMetersPerSecondSquared = 0.20;
    public double DecelerationMetersPerSecondSquared = 0.08;
    public double PointSpacingMeters = 0.02;
    public override void Test()
    {
        if (_task is not null)
        {
            Console.WriteLine("曲线-停车自转-直线组合测试已经在运行。");
            return;
        }

        // When no offset is read, the test returns before touching the chassis or creating any
        // state.
        if (!TrajectoryExperimentInput.TryReadLateralOffsetMeters(out double relativeLateralOffset))
        {
            return;
        }

        // Only this chassis type is handled, because its ControlPointRadius and the state provider
        // factory are needed below.
        if (BasicPilotBase.Chassis is not MultiWheelChassis chassis)
        {
            Console.WriteLine("当前底盘不是MultiWheelChassis，无法执行组合运动测试。");
            return;
        }

        // This one provider supplies the start pose, the executor's feedback, the recorder's state
        // and the velocity diagnostics, so all of them read the same source.
        var stateProvider = ParkingVehicleStateProviderFactory.Create(chassis);
        if (!stateProvider.TryGetState(out VehicleState currentState))
        {
            Console.WriteLine("无法读取组合运动起点状态：" + stateProvider.LastFailureReason);
            return;
        }
        var source = TrajectoryExperimentInput.OffsetPoseLaterally(
            currentState!.PoseInWorld,
            relativeLateralOffset);

        // 轨迹 1：直线、带曲率过渡的圆弧、再次直线。
        Trajectory2D firstTrajectory =
            TestTrajectoryFactory.CreateStraightSmoothLeftTurnStraight(
                source,
                StraightLengthMeters,
                TurnRadiusMeters,
                AngleMath.DegreesToRadians(TurnAngleDegrees),
                CurvatureTransitionLengthMeters,
                StraightMaximumSpeedMetersPerSecond,
                CurveMaximumSpeedMetersPerSecond,
                AccelerationMetersPerSecondSquared,
                DecelerationMetersPerSecondSquared,
                PointSpacingMeters);
        // The in-place rotation happens at this pose, so its position is reused for the final
        // straight.
        Pose2D firstEnd = firstTrajectory.EndPoint.PoseInWorld;

        // 车辆到达第一条轨迹终点后原地左转 90 度，航向连续创建后续直线轨迹。
        double rotatedHeading = AngleMath.NormalizeRadians(
            firstEnd.YawRadians + AngleMath.DegreesToRadians(InPlaceLeftTurnDegrees));
        // X and Y are kept unchanged because the turn is in place. Only the heading differs from
        // the first trajectory's end.
        var rotationStart = new Pose2D(
            firstEnd.XMeters, firstEnd.YMeters, rotatedHeading);
        Trajectory2D finalTrajectory = TestTrajectoryFactory.CreateStraight(
            rotationStart,
            FinalStraightLengthMeters,
            StraightMaximumSpeedMetersPerSecond,
            AccelerationMetersPerSecondSquared,
            DecelerationMetersPerSecondSquared,
            PointSpacingMeters);

        // Drawn before execution starts. The magenta dot marks where the rotation takes place.
        DrawPlan(firstTrajectory, finalTrajectory, firstEnd);
        // Segments run in array order. The first tracking segment finishes only within 0.05 m of
        // its end, below 0.03 m/s and within 3 degrees of heading, so the rotation starts from
        // near standstill. The final segment keeps its default finish settings.
        MotionPlanSegment[] segments =
        [
            new TrackMotionPlanSegment(firstTrajectory)
            {
                FinishDistanceMeters = 0.05,
                FinishSpeedMetersPerSecond = 0.03,
                FinishHeadingToleranceRadians = AngleMath.DegreesToRadians(3.0)
            },
            new RotateInPlaceMotionPlanSegment(rotatedHeading),
            new TrackMotionPlanSegment(finalTrajectory)
        ];
        string baseTrajectoryName = TrajectoryExperimentInput.BuildTrajectoryName(
            "SmoothTurnStopRotateStraight",
            relativeLateralOffset);
        // Start and end points are given in millimeters, from the first trajectory's start to the
        // final trajectory's end. The straight-section speed limit is recorded as the maximum
        // speed.
        _recorder = new TrackingExperimentRecorder(
            "NewStanleyPidComposite",
            baseTrajectoryName,
            TrialNumber,
            ToMillimeterVector(firstTrajectory.StartPoint.PoseInWorld),
            ToMillimeterVector(finalTrajectory.EndPoint.PoseInWorld),
            (float)StraightMaximumSpeedMetersPerSecond,
            0f,
            50,
            0f,
            (float)AccelerationMetersPerSecondSquared,
            (float)DecelerationMetersPerSecondSquared,
            chassis,
            stateProvider);
        // Started before the executor is created so the whole run, including the first segment
        // switch, is captured.
        _recorder.Start();

        // For example, a ControlPointRadius of 500 mm becomes 0.5 m for the curvature calculation
        // below.
        double controlPointRadiusMeters = chassis.ControlPointRadius / MillimetersPerMeter;
        var executor = new MotionPlanExecutor
        {
            Segments = segments,
            StateProvider = stateProvider,
            SegmentStarted = (int index, MotionPlanSegment segment) =>
            {
                // Clearing and zeroing at each segment start keeps the previous segment's
                // reference and steering values out of the new segment's records. The rotation
                // segment sets no tracking reference of its own.
                _recorder?.ClearControlReference();
                _recorder?.ClearGcpCommand();
                _recorder?.UpdateCommand(0f, 0f);
                Console.WriteLine(
                    $"组合运动开始第{index + 1}段：" + segment.GetType().Name);
            },
            TrackingCycleObserver = (int index, ParkingGeometricController controller) =>
                RecordTrackingCycle(
                    index,
                    controller,
                    controlPointRadiusMeters,
                    stateProvider),
            RotationCommandObserver = (int index, double omega) =>
            {
                // The rotation segment reports only an angular rate, so its linear speed is logged
                // as 0.
                _recorder?.UpdateCommand(0f, (float)omega);
            }
        };

        // Wait blocks this call until the plan ends. The finally block stops the task and saves
        // the record even when Wait throws.
        try
        {
            _task = new DriveTask(executor.Get());
            _task.Wait();
        }
        finally
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0, 0);
            _recorder?.StopAndSave();
            // Clearing both fields lets a later Test call pass the running check again.
            _task = null;
            _recorder = null;
            _painter?.Clear();
        }
    }

    /// <summary>
    /// Performs the same teardown as Test's finally block. After it runs, that block finds both
    /// fields null and does not save a second time.
    /// </summary>
    public override void TestStop()
    {
        _task?.Stop();
        _recorder?.UpdateCommand(0, 0);
        _recorder?.StopAndSave();
        _task = null;
        _recorder = null;
        _painter?.Clear();
    }
    private void DrawPlan(
        Trajectory2D firstTrajectory,
        Trajectory2D finalTrajectory,
        Pose2D rotationPoseInWorld)
    {
        // Any earlier drawing is removed first, so only this plan is shown.
        _painter.Clear();
        DrawTrajectory(firstTrajectory, Color.DeepSkyBlue);
        DrawTrajectory(finalTrajectory, Color.Gold);
        Vector2 rotationPoint = ToMillimeterVector(rotationPoseInWorld);
        _painter.DrawDot(Color.Magenta, rotationPoint.X, rotationPoint.Y, 10);
    }
    private void DrawTrajectory(Trajectory2D trajectory, Color color)
    {
        // Each point gets a dot and a line back to its previous point. The first point has no
        // predecessor, so it only gets a dot.
        for (int index = 0; index < trajectory.Count; index++)
        {
            Vector2 point = ToMillimeterVector(trajectory[index].PoseInWorld);
            _painter.DrawDot(color, point.X, point.Y, 3);
            if (index == 0)
            {
                continue;
            }

            Vector2 previous = ToMillimeterVector(trajectory[index - 1].PoseInWorld);
            _painter.DrawLine(
                color,
                previous.X,
                previous.Y,
                point.X,
                point.Y,
                false,
                false,
                2);
        }
    }

    /// <summary>
    /// Called once per tracking control cycle. Timing, processed state and velocity diagnostics are
    /// each recorded only when available, independently of one another.
    /// </summary>
    private void RecordTrackingCycle(
        int motionSegmentIndex,
        ParkingGeometricController controller,
        double controlPointRadiusMeters,
        WheelFeedbackVehicleStateProvider stateProvider)
    {
        if (controller.LastCycleTiming is ParkingControlCycleTiming cycleTiming)
        {
            _recorder?.RecordControlCycleTiming(
                cycleTiming,
                motionSegmentIndex,
                controller.LastRequestedCommand,
                controller.LastCommand);
        }

        if (controller.LastVehicleState is VehicleState state)
        {
            _recorder?.UpdateProcessedState(state);
        }

        if (stateProvider.TryGetLatestVelocityDiagnostics(
                out double rawLinearSpeedMetersPerSecond,
                out bool rawLinearSpeedAccepted,
                out double projectedLinearVelocityMetersPerSecond,
                out double filteredLinearVelocityMetersPerSecond,
                out double angularVelocityRadPerSec,
                out double filteredAngularVelocityRadPerSec,
                out bool angularVelocityAccepted))
        {
            _recorder?.UpdateVelocityDiagnostics(
                rawLinearSpeedMetersPerSecond,
                rawLinearSpeedAccepted,
                projectedLinearVelocityMetersPerSecond,
                filteredLinearVelocityMetersPerSecond,
                angularVelocityRadPerSec,
                filteredAngularVelocityRadPerSec,
                angularVelocityAccepted);
        }

        // Before the controller has issued any command there is nothing to log for the reference
        // or the command, so the method returns early.
        if (!controller.LastCommand.HasValue)
        {
            return;
        }

        // The reference is logged only when both the projection and the reference speed exist. The
        // preview distance falls back to 0, and the curvature falls back to the reference point's
        // curvature when no feedforward value is set.
        if (controller.LastProjection.HasValue &&
            controller.LastControlReferenceSpeedMetersPerSecond.HasValue)
        {
            TrajectoryProjection projection = controller.LastProjection.Value;
            double? feedforwardCurvature = controller.LastFeedforwardCurvaturePerMeter;
            _recorder?.UpdateControlReference(
                projection.ArcLengthMeters,
                controller.LastControlReferenceSpeedMetersPerSecond.Value,
                projection.LateralErrorMeters,
                projection.HeadingErrorRadians,
                projection.DistanceToTrajectoryMeters,
                projection.RemainingDistanceMeters,
                controller.LastCurvaturePreviewDistanceMeters.GetValueOrDefault(),
                feedforwardCurvature.HasValue
                    ? feedforwardCurvature.Value
                    : projection.ReferencePoint.CurvaturePerMeter);
        }

        // When no separate request exists, the applied angles are logged in place of the requested
        // ones.
        GcpMotionCommand? requestedCommand = controller.LastRequestedCommand;
        GcpMotionCommand appliedCommand = controller.LastCommand!.Value;
        _recorder?.UpdateGcpCommand(
            requestedCommand is GcpMotionCommand requested
                ? requested.FrontAngleRadians
                : appliedCommand.FrontAngleRadians,
            requestedCommand is GcpMotionCommand rearRequested
                ? rearRequested.RearAngleRadians
                : appliedCommand.RearAngleRadians,
            appliedCommand.FrontAngleRadians,
            appliedCommand.RearAngleRadians);

        // 与 ParkingGeometricController 内部的运动学关系保持一致：
        // curvature = tan(control_point_steering_angle) / L_cp，omega = speed * curvature。
        // 该参数直接等于控制周期实际下发的 [speed, omega]。
        double commandCurvature =
            Math.Tan(appliedCommand.FrontAngleRadians) / controlPointRadiusMeters;
        // For example, a front angle of 0.1 rad gives tan of about 0.1003. With a 0.5 m radius the
        // curvature is about 0.2007 per meter, and at 0.3 m/s omega is about 0.060 rad/s. A zero
        // front angle gives zero omega.
        double commandOmega =
            appliedCommand.SpeedMetersPerSecond * commandCurvature;
        _recorder?.UpdateCommand(
            (float)appliedCommand.SpeedMetersPerSecond,
            (float)commandOmega);
    }

    /// <summary>
    /// 全局位姿单位为米；绘图与实验数据记录使用毫米。
    /// </summary>
    private static Vector2 ToMillimeterVector(Pose2D poseInWorld)
    {
        // For example, X = 1.25 m becomes 1250 mm, narrowed to float.
        return new Vector2(
            (float)(poseInWorld.XMeters * MillimetersPerMeter),
            (float)(poseInWorld.YMeters * MillimetersPerMeter));
    }
}
