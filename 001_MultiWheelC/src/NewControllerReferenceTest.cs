/*
 * Runs straight-line trajectory-tracking experiments with a geometric controller. A lateral start
 * offset is read and the vehicle's start pose is shifted sideways by it. A 4 m profiled trajectory
 * is built from that pose and drawn. A DriveTask that tracks it then runs while a recorder logs
 * each control cycle. The helper class handles the offset input, the pose shift and the trajectory
 * name. The base test holds the shared flow, and its subclasses change only the cruise sign, the
 * body motion direction, how the direction is resolved, the wheel return and the name.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using System;
using System.Drawing;
using System.Numerics;

namespace MultiWheelC
{
    /// <summary>
    /// 读取用户输入的轨迹横向安装偏移。正值向车体左侧偏移，范围-30～30cm。
    /// </summary>
    internal static class TrajectoryExperimentInput
    {
        private const double MaximumOffsetCentimeters = 30.0d;

        /// <summary>
        /// The input is in centimeters and returned in meters. For example, 15 becomes 0.15 and -31
        /// is rejected. On failure the output is 0 and the caller does not start the test.
        /// </summary>
        public static bool TryReadLateralOffsetMeters(out double lateralOffsetMeters)
        {
            lateralOffsetMeters = 0.0d;
            string offsetText = UI.GetInput("输入轨迹横向偏移（cm，左正右负，范围-30～30）：", "");
            double offsetCentimeters;
            // The current culture is tried first and the invariant culture second, so a period
            // decimal still parses when the local culture uses a comma.
            bool parsed = double.TryParse(
                offsetText,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out offsetCentimeters) ||
                double.TryParse(
                    offsetText,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out offsetCentimeters);
            if (!parsed ||
                double.IsNaN(offsetCentimeters) ||
                double.IsInfinity(offsetCentimeters) ||
                Math.Abs(offsetCentimeters) > MaximumOffsetCentimeters)
            {
                Console.WriteLine("轨迹横向偏移必须是-30～30cm之间的有限数值，测试未启动。");
                return false;
            }

            lateralOffsetMeters = offsetCentimeters / 100.0d;
            return true;
        }

        /// <summary>
        /// Moves the pose along its own left unit vector (-sin yaw, cos yaw) and keeps the yaw.
        /// Example: yaw 0 with 0.1 m gives y + 0.1, while yaw 90° with 0.1 m gives x - 0.1. A
        /// negative offset moves right.
        /// </summary>
        public static GallaZa.Shared.Pose2D OffsetPoseLaterally(
            GallaZa.Shared.Pose2D poseInWorld,
            double lateralOffsetMeters)
        {
            double leftX = -Math.Sin(poseInWorld.YawRadians);
            double leftY = Math.Cos(poseInWorld.YawRadians);
            return new GallaZa.Shared.Pose2D(
                poseInWorld.XMeters + leftX * lateralOffsetMeters,
                poseInWorld.YMeters + leftY * lateralOffsetMeters,
                poseInWorld.YawRadians);
        }

        /// <summary>
        /// The offset becomes whole millimeters with a sign. Example: 0.15 gives
        /// "Base_Offset+150mm" and 0 gives "Base_Offset0mm".
        /// </summary>
        public static string BuildTrajectoryName(string baseName, double lateralOffsetMeters)
        {
            return baseName + "_Offset" +
                (lateralOffsetMeters * 1000.0d).ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture) +
                "mm";
        }
    }

    /// <summary>
    /// 新版几何控制器的直线轨迹跟踪测试执行体。
    /// 使用Stanley横向控制和PID速度控制。
    /// </summary>
    [MovementTest(name = "新版控制器：4m直线轨迹跟踪")]
    public class NewControllerStraight4mTest : MovementTest
    {
        private const float MillimetersPerMeter = 1000.0f;

        /// <summary>
        /// One named painter shared by all runs of this test. It is cleared before drawing and
        /// again when a run ends or is stopped.
        /// </summary>
        private readonly Painter _painter = UI.GetPainter("NewControllerStraight4m", true);
        /// <summary>
        /// Non-null while a run is active. Test refuses to start again until it is cleared in
        /// finally or by TestStop.
        /// </summary>
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;

        /// <summary>当前运行中的状态来源。</summary>
        private IVehicleStateProvider _stateProvider;

        /// <summary>测试编号，参与实验输出目录与文件名生成。</summary>
        public int TrialNumber = 1;

        /// <summary>巡航速度（米/秒）。</summary>
        public double CruiseSpeedMetersPerSecond = 0.4;

        /// <summary>加速度（米/秒²）。</summary>
        public double AccelerationMetersPerSecondSquared = 0.2;

        /// <summary>减速度（米/秒²）。</summary>
        public double DecelerationMetersPerSecondSquared = 0.08;

        /// <summary>轨迹点间距（米）。</summary>
        public double PointSpacingMeters = 0.02;

        /// <summary>轨迹命名基础值。</summary>
        protected virtual string ExperimentTrajectoryBaseName
        {
            get { return "ProfiledStraight4m"; }
        }

        /// <summary>车体坐标下的平移方向（弧度）。</summary>
        protected virtual double MotionDirectionInBodyRadians
        {
            get { return 0.0d; }
        }

        /// <summary>若为true，由轨迹起止点确定平移方向。</summary>
        protected virtual bool ResolveMotionDirectionFromTrajectory
        {
            get { return false; }
        }

        /// <summary>若为true，轨迹结束后各舵轮恢复到车体x轴方向。</summary>
        protected virtual bool ReturnWheelsForwardAfterCompletion
        {
            get { return false; }
        }

        /// <inheritdoc />
        public override void Test()
        {
            // Guards against a second start while the previous DriveTask is still set.
            if (_task != null)
            {
                Console.WriteLine("新版4m直线轨迹测试已经在运行，请先停止当前测试。");
                return;
            }

            double lateralOffsetMeters;
            if (!TrajectoryExperimentInput.TryReadLateralOffsetMeters(out lateralOffsetMeters))
                return;

            var chassis = BasicPilotBase.Chassis as CommonUsage.Chassis.MultiWheelChassis;
            if (chassis == null)
            {
                Console.WriteLine("当前底盘不是MultiWheelChassis，无法执行新版轨迹测试。");
                return;
            }

            // The provider is stored in the field only after a valid start state is read, so a
            // failed read leaves no provider behind.
            WheelFeedbackVehicleStateProvider stateProvider = ParkingVehicleStateProviderFactory.Create(chassis);
            VehicleState initialVehicleState;
            if (!stateProvider.TryGetState(out initialVehicleState))
            {
                Console.WriteLine("无法读取有效停车状态起点位姿：" + stateProvider.LastFailureReason);
                _stateProvider = null;
                return;
            }
            _stateProvider = stateProvider;
            // The trajectory starts at the measured pose moved sideways by the entered offset, not
            // at the vehicle's actual position. The controller must first remove that offset.
            GallaZa.Shared.Pose2D experimentStartPoseInWorld = TrajectoryExperimentInput.OffsetPoseLaterally(initialVehicleState.PoseInWorld, lateralOffsetMeters);
            Trajectory2D trajectory = TestTrajectoryFactory.CreateStraight4Meters(
                experimentStartPoseInWorld,
                CruiseSpeedMetersPerSecond,
                AccelerationMetersPerSecondSquared,
                DecelerationMetersPerSecondSquared,
                PointSpacingMeters,
                MotionDirectionInBodyRadians);
            DrawTrajectory(trajectory);

            var startPositionMilliMeters = ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            var referenceEndPositionMilliMeters = ToMillimeterVector(trajectory.EndPoint.PoseInWorld);
            // The recorder gets the trajectory's end points in millimeters, a fixed 50 ms interval
            // and the body motion direction in degrees.
            TrackingExperimentRecorder recorder = new TrackingExperimentRecorder(
                "NewStanleyPid",
                TrajectoryExperimentInput.BuildTrajectoryName(ExperimentTrajectoryBaseName, lateralOffsetMeters),
                TrialNumber,
                startPositionMilliMeters,
                referenceEndPositionMilliMeters,
                (float)CruiseSpeedMetersPerSecond,
                0.0f,
                50,
                (float)GallaZa.Shared.AngleMath.RadiansToDegrees(MotionDirectionInBodyRadians),
                (float)AccelerationMetersPerSecondSquared,
                (float)DecelerationMetersPerSecondSquared,
                chassis,
                stateProvider);
            _recorder = recorder;
            // ControlPointRadius is converted from millimeters to meters. RecordControlCycle
            // divides by it to turn the front angle into a yaw rate.
            double controlPointRadiusMeters = chassis.ControlPointRadius / MillimetersPerMeter;

            var movement = new TrajectoryTrackingMovement
            {
                Trajectory = trajectory,
                StateProvider = _stateProvider,
                MotionDirectionInBodyRadians = ResolveMotionDirectionFromTrajectory
                    ? (double?)null
                    : MotionDirectionInBodyRadians,
                ReturnWheelsForwardAfterCompletion = ReturnWheelsForwardAfterCompletion,
                CycleObserver = delegate (ParkingGeometricController controller)
                {
                    // The field is read on each cycle, not captured once. After TestStop clears it
                    // the cast gives null, and the velocity diagnostics step is skipped.
                    RecordControlCycle(recorder, controller, controlPointRadiusMeters, _stateProvider as WheelFeedbackVehicleStateProvider);
                }
            };

            recorder.Start();
            try
            {
                // Wait blocks this thread until the movement finishes or is stopped.
                _task = new DriveTask(movement.Get());
                _task.Wait();
                // A short pause after completion before the zero command and the final settled
                // state are recorded.
                System.Threading.Thread.Sleep(400);
                recorder.UpdateCommand(
                    0.0f,
                    0.0f);
                VehicleState finalVehicleState;
                if (stateProvider.TryGetState(out finalVehicleState))
                    recorder.UpdateProcessedState(finalVehicleState);
            }
            finally
            {
                _task?.Stop();
                recorder.UpdateCommand(0.0f, 0.0f);
                recorder.StopAndSave();
                _painter.Clear();
                _task = null;
                _recorder = null;
                _stateProvider = null;
            }
        }

        /// <inheritdoc />
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0.0f, 0.0f);
            _recorder?.StopAndSave();
            _painter.Clear();
            _task = null;
            _recorder = null;
            _stateProvider = null;
        }

        private void DrawTrajectory(Trajectory2D trajectory)
        {
            _painter.Clear();
            for (int index = 0; index < trajectory.Count; index++)
            {
                Vector2 position = ToMillimeterVector(trajectory[index].PoseInWorld);
                _painter.DrawDot(
                    Color.Cyan,
                    position.X,
                    position.Y,
                    3.0f);
                if (index == 0)
                    continue;

                Vector2 previous = ToMillimeterVector(trajectory[index - 1].PoseInWorld);
                _painter.DrawLine(
                    Color.DeepSkyBlue,
                    previous.X,
                    previous.Y,
                    position.X,
                    position.Y,
                    false,
                    false,
                    2,
                    false);
            }

            Vector2 start = ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            Vector2 end = ToMillimeterVector(trajectory.EndPoint.PoseInWorld);
            _painter.DrawDot(
                Color.LimeGreen,
                start.X,
                start.Y,
                8.0f);
            _painter.DrawDot(
                Color.OrangeRed,
                end.X,
                end.Y,
                8.0f);
        }

        /// <summary>
        /// Called once per controller cycle. Timing, processed state and velocity diagnostics are
        /// always attempted. Reference, GCP angles and commands are logged only when the cycle
        /// produced a final command.
        /// </summary>
        private static void RecordControlCycle(
            TrackingExperimentRecorder recorder,
            ParkingGeometricController controller,
            double controlPointRadiusMeters,
            WheelFeedbackVehicleStateProvider stateProvider)
        {
            if (controller.LastCycleTiming.HasValue)
                recorder.RecordControlCycleTiming(
                    controller.LastCycleTiming.Value,
                    -1,
                    controller.LastRequestedCommand,
                    controller.LastCommand);
            if (controller.LastVehicleState.HasValue)
                recorder.UpdateProcessedState(controller.LastVehicleState.Value);
            UpdateVelocityDiagnostics(recorder, stateProvider);

            // Without a final command, the earlier reference and command values stay as they were
            // in the recorder.
            GcpMotionCommand? command = controller.LastCommand;
            if (!command.HasValue)
                return;

            if (controller.LastProjection.HasValue &&
                controller.LastControlReferenceSpeedMetersPerSecond.HasValue)
            {
                TrajectoryProjection projection = controller.LastProjection.Value;
                recorder.UpdateControlReference(
                    projection.ArcLengthMeters,
                    controller.LastControlReferenceSpeedMetersPerSecond.Value,
                    projection.LateralErrorMeters,
                    projection.HeadingErrorRadians,
                    projection.DistanceToTrajectoryMeters,
                    projection.RemainingDistanceMeters,
                    controller.LastCurvaturePreviewDistanceMeters ?? 0.0d,
                    controller.LastFeedforwardCurvaturePerMeter ?? projection.ReferencePoint.CurvaturePerMeter);
            }

            // When no separate requested command exists, the final command is logged as both
            // requested and final.
            GcpMotionCommand requestedCommand = controller.LastRequestedCommand ?? command.Value;
            GcpMotionCommand finalCommand = command.Value;
            recorder.UpdateGcpCommand(
                requestedCommand.FrontAngleRadians,
                requestedCommand.RearAngleRadians,
                finalCommand.FrontAngleRadians,
                finalCommand.RearAngleRadians);

            // The yaw rate is speed × tan(front angle) / control-point radius, and the rear angle
            // is not used. Example: 0.4 m/s, front 0.1 rad and radius 0.5 m give about 0.4 ×
            // 0.1003 / 0.5 ≈ 0.080 rad/s.
            double frontTan = Math.Tan(finalCommand.FrontAngleRadians);
            double yawRateRadiansPerSecond = finalCommand.SpeedMetersPerSecond *
                (frontTan / controlPointRadiusMeters);
            recorder.UpdateCommand(
                (float)finalCommand.SpeedMetersPerSecond,
                (float)yawRateRadiansPerSecond);
        }

        /// <summary>
        /// Does nothing when the provider is missing or reports no diagnostics yet, so a cycle
        /// without them leaves the recorder's previous values.
        /// </summary>
        private static void UpdateVelocityDiagnostics(TrackingExperimentRecorder recorder, WheelFeedbackVehicleStateProvider stateProvider)
        {
            if (stateProvider == null)
                return;

            double referenceResidualYawRateRadiansPerSecond;
            bool residualSaturated;
            double unwheeledAngularVelocityRadiansPerSecond;
            double unwheeledSpeedMetersPerSecond;
            double transverseResidualMetersPerSecond;
            double longitudinalResidualMetersPerSecond;
            bool unwheeledSaturated;

            if (!stateProvider.TryGetLatestVelocityDiagnostics(
                    out referenceResidualYawRateRadiansPerSecond,
                    out residualSaturated,
                    out unwheeledAngularVelocityRadiansPerSecond,
                    out unwheeledSpeedMetersPerSecond,
                    out transverseResidualMetersPerSecond,
                    out longitudinalResidualMetersPerSecond,
                    out unwheeledSaturated))
                return;

            recorder.UpdateVelocityDiagnostics(
                referenceResidualYawRateRadiansPerSecond,
                residualSaturated,
                unwheeledAngularVelocityRadiansPerSecond,
                unwheeledSpeedMetersPerSecond,
                transverseResidualMetersPerSecond,
                longitudinalResidualMetersPerSecond,
                unwheeledSaturated);
        }

        private static Vector2 ToMillimeterVector(GallaZa.Shared.Pose2D poseInWorld)
        {
            return new Vector2(
                (float)(poseInWorld.XMeters * MillimetersPerMeter),
                (float)(poseInWorld.YMeters * MillimetersPerMeter));
        }
    }

    /// <summary>
    /// 新版几何控制器4m倒车轨迹跟踪测试，底盘车头朝前并向车尾方向平移。
    /// </summary>
    [MovementTest(name = "新版控制器：4m直线倒车轨迹跟踪")]
    public sealed class NewControllerReverseStraight4mTest : NewControllerStraight4mTest
    {
        /// <summary>
        /// The subclass's field initializers run before this body, so the negative speed replaces
        /// the base default of 0.4. The direction stays 0, so the trajectory runs toward the rear.
        /// </summary>
        public NewControllerReverseStraight4mTest()
        {
            CruiseSpeedMetersPerSecond = -0.4;
        }

        protected override string ExperimentTrajectoryBaseName
        {
            get { return "ProfiledReverseStraight4m"; }
        }
    }

    /// <summary>
    /// 45°蟹行4m轨迹跟踪测试，轨迹结束后各舵轮回正。
    /// </summary>
    [MovementTest(name = "新版控制器：45°蟹行4m直线轨迹跟踪")]
    public sealed class NewControllerCrab45Straight4mTest : NewControllerStraight4mTest
    {
        /// <summary>
        /// The trajectory factory is given 45° and the recorder logs it as the direction. Because
        /// the direction is resolved from the trajectory, the movement itself gets null and takes
        /// it from the trajectory's start and end.
        /// </summary>
        protected override double MotionDirectionInBodyRadians
        {
            get { return Math.PI / 4.0d; }
        }

        protected override bool ResolveMotionDirectionFromTrajectory
        {
            get { return true; }
        }

        protected override bool ReturnWheelsForwardAfterCompletion
        {
            get { return true; }
        }

        protected override string ExperimentTrajectoryBaseName
        {
            get { return "ProfiledCrab45Straight4m"; }
        }
    }
}
