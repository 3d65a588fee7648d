/*
 * Runs a straight 3 m trajectory-tracking test; each subclass supplies only the pose source. Test
 * wraps RunTest in diagnostic logging. Under a lock, RunTest asks diagnostics whether to begin,
 * stops the chassis, starts a DriveTask over RunMovement and waits for it. It then clears the task
 * and stops the chassis again. RunMovement waits for motor feedback, then reads the start pose and
 * steps a TrajectoryTrackingMovement. TestStop sets the stop flag, stops any held task and stops
 * the chassis.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC;

/// <summary>
/// 基类：3m / 0.3 m/s / 11 点梯形速度曲线。
/// </summary>
public abstract class TrajectoryTrackingTestBase : MovementTest
{
    private const double LineLengthMeters = 3.00;
    private const double ReferenceSpeedMetersPerSecond = 0.30;
    /// <summary>
    /// These fields are static, so one lock and one held task are shared by every subclass and
    /// instance.
    /// </summary>
    private static readonly object TaskLock = new();
    private static DriveTask? _task;

    /// <summary>
    /// Set per instance. Once TestStop sets it, TryBeginTest receives true on every later run of
    /// that same instance.
    /// </summary>
    private bool _stopRequested;

    protected abstract Func<Pose2D> CreatePoseReader();

    public override void Test()
    {
        MotionDiagnosticLogger.RunTest(GetType().Name, diagnostics => RunTest(diagnostics));
    }

    private void RunTest(MotionDiagnosticLogger diagnostics)
    {
        DriveTask task;
        MultiWheelChassisAdapter chassis;
        lock (TaskLock)
        {
            if (!diagnostics.TryBeginTest(_stopRequested, _task != null))
                return;

            chassis = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.MotionChassis;
            chassis.Stop();
            task = new DriveTask(diagnostics.Track(RunMovement(diagnostics)), null, true);
            _task = task;
        }

        try
        {
            diagnostics.WaitForExit(task);
        }
        finally
        {
            // The chassis is stopped here whether the wait returned or threw.
            lock (TaskLock)
            {
                _task = null;
                chassis.Stop();
            }
        }
    }

    private IEnumerable<bool> RunMovement(MotionDiagnosticLogger diagnostics)
    {
        foreach (bool pending in MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                                    .WaitForMotorFeedback())
        {
            yield return pending;
        }

        // The reader is created only after motor feedback arrives, so the odometry reader samples
        // its start distance at that point.
        Func<Pose2D> readBodyPose = CreatePoseReader();
        Pose2D start = readBodyPose();

        Trajectory2D trajectory = CreateStraightTrajectory(start);
        var movement = new TrajectoryTrackingMovement(trajectory, readBodyPose) { Diagnostics = diagnostics };
        foreach (bool running in movement.Get())
        {
            yield return running;
        }
    }

    public override void TestStop()
    {
        lock (TaskLock)
        {
            _stopRequested = true;
            try
            {
                _task?.Stop();
            }
            finally
            {
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.MotionChassis.Stop();
            }
        }
    }

    private static Trajectory2D CreateStraightTrajectory(Pose2D start)
    {
        // Eleven points at s = 0, 0.3, ..., 3.0 m along the start heading. Speed is 0 at both ends
        // and 0.3 everywhere else. For i = 5: s = 1.5 and pose = start + 1.5·(cos, sin).
        TrajectoryPoint[] points = new TrajectoryPoint[11];
        double cos = Math.Cos(start.YawRadians);
        double sin = Math.Sin(start.YawRadians);

        for (int i = 0; i <= 10; i++)
        {
            double s = LineLengthMeters * i / 10.0;
            var pose = new Pose2D(
                start.XMeters + s * cos,
                start.YMeters + s * sin,
                start.YawRadians);
            double speed = (i == 0 || i == 10) ? 0.0 : ReferenceSpeedMetersPerSecond;
            points[i] = new TrajectoryPoint(s, pose, 0.0, speed);
        }

        return new Trajectory2D(points);
    }
}
