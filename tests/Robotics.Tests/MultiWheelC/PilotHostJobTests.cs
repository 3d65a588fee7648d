/*
 * Runs the host's movement, monitor and switch jobs on one shared simulated vehicle, the way the
 * PilotHost runner does. Each job is checked by its change in pose, by avoidance values on
 * PilotDefinition, or by the CSV files it writes. The fixture lives for the whole "PilotHost"
 * collection, so the pose carries over from one test to the next; each test reads its start pose
 * first and measures the relative turn or distance. Jobs are created from their class or looked up
 * by their listed name, dialog answers come from a StringReader put in UI.Input, and log checks
 * take files written since a timestamp taken before the run.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using MultiWheelC;
using MultiWheelC.BlindWalk;
using PilotHost;

namespace Robotics.Tests.MultiWheelC;

/// <summary>One host for all 001 job tests: layout, config, simulated vehicle and StandardInit, as PilotHost starts them.</summary>
public sealed class PilotHostFixture : IDisposable
{
    /// <summary>
    /// The host starts when xunit first creates the fixture and is disposed once after the last
    /// test of the collection.
    /// </summary>
    public HostRuntime Host { get; } = HostRuntime.Start(
        Path.Combine(AppContext.BaseDirectory, "pilot-config.json"),
        Path.Combine(AppContext.BaseDirectory, "layout.json"));

    public PilotDefinition Pilot => (PilotDefinition)Host.Pilot;

    public void Dispose() => Host.Dispose();
}

/// <summary>
/// Parallel runs are turned off because the tests share static state: UI.Input, the Detour pose and
/// PilotDefinition.Conf.
/// </summary>
[CollectionDefinition("PilotHost", DisableParallelization = true)]
public sealed class PilotHostCollection : ICollectionFixture<PilotHostFixture> { }

/// <summary>Each job is run the way `PilotHost run` runs it: Test() on a worker thread, dialogs answered from scripted input.</summary>
[Collection("PilotHost")]
public sealed class PilotHostJobTests(PilotHostFixture f)
{
    bool Run(MovementTest test, string input = "", int stopAfterMs = -1)
    {
        UI.Input = new StringReader(input);
        using var stop = new CancellationTokenSource();
        if (stopAfterMs >= 0) stop.CancelAfter(stopAfterMs);
        return f.Host.RunTest(test, stop.Token);
    }

    /// <summary>
    /// Resolves a listed test name to its type; Activator needs a parameterless constructor on it.
    /// </summary>
    bool Run(string name, string input = "", int stopAfterMs = -1) =>
        Run((MovementTest)Activator.CreateInstance(HostRuntime.FindTest(name)), input, stopAfterMs);

    /// <summary>
    /// Reads the pose through DetourInterface rather than the simulator; th is in degrees.
    /// </summary>
    static Location Pose() => DetourInterface.getCartLocation();

    /// <summary>
    /// IEEERemainder wraps the difference into -180 to 180: from 170 to -100 is -270, which becomes
    /// +90.
    /// </summary>
    static double Turned(double fromDeg) => Math.IEEERemainder(Pose().th - fromDeg, 360);

    /// <summary>
    /// Planar distance in the pose's units, which are millimetres, as the 4 m test's 3900 to 4100
    /// range shows.
    /// </summary>
    static double Moved(Location from) => Math.Sqrt(Math.Pow(Pose().x - from.x, 2) + Math.Pow(Pose().y - from.y, 2));

    /// <summary>
    /// Unlike the car-access helper, this one also searches subfolders and takes a file pattern.
    /// </summary>
    static string[] NewFiles(string dir, DateTime sinceUtc, string pattern = "*.csv") => Directory.Exists(dir)
        ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Where(p => File.GetLastWriteTimeUtc(p) >= sinceUtc).ToArray()
        : [];

    static string Log(params string[] parts) => Path.Combine([AppContext.BaseDirectory, .. parts]);

    [Fact]
    public void ListAndStandardInit_TestsListed_BackgroundWorkRunning()
    {
        var names = HostRuntime.ListTests().Select(t => t.Name).ToList();
        Assert.Contains("SendXYThSpeed：原地自转90°", names);
        Assert.Contains("诊断：Detour静态定位记录", names);
        Assert.NotNull(f.Pilot.MotionChassis);
        // Gives the avoidance loops 300 ms to publish before their values are read.
        Thread.Sleep(300);
        // Fed clear ultrasonic frames and no host limit: the avoidance loops publish no limit.
        Assert.Equal(1f, f.Pilot.SonicSpeed);
        Assert.Equal(1f, f.Pilot.TheoryThresSpeed);
        Assert.True(f.Pilot.MotionResetSupported);
    }

    [Fact]
    public void Rotate90_TurnsQuarterAndSavesCsv()
    {
        var since = DateTime.UtcNow;
        double start = Pose().th;
        Assert.True(Run(new TestRotate90()));
        // The quarter turn must land within 3° of 90.
        Assert.InRange(Turned(start), 87, 93);
        Assert.NotEmpty(NewFiles(TrackingExperimentRecorder.DefaultOutputDirectory, since));
    }

    [Fact]
    public void RotateAngle_TurnsByInput_RefusesZeroHalfTurnGarbageAndCancel()
    {
        double start = Pose().th;
        Assert.True(Run("SendXYThSpeed：输入角度原地自转", "-30\n"));
        Assert.InRange(Turned(start), -32, -28);
        // Each of these inputs, the empty one included, is refused: the job still returns true,
        // but the heading stays within 0.2°.
        foreach (var input in new[] { "", "0\n", "180\n", "-180\n", "abc\n" })
        {
            start = Pose().th;
            Assert.True(Run("SendXYThSpeed：输入角度原地自转", input));
            Assert.InRange(Turned(start), -0.2, 0.2);
        }
    }

    [Fact]
    public void WheelOdometryRotateAngle_TurnsByInputFromWheelFeedback()
    {
        double start = Pose().th;
        Assert.True(Run("轮组里程计：输入角度原地相对自转", "40\n"));
        // A turn driven by wheel feedback gets a wider ±4° window than the ±2° window of the
        // commanded turn.
        Assert.InRange(Turned(start), 36, 44);
    }

    [Fact]
    public void AlignWheelsForward_SteersAllModulesToHeading()
    {
        // Steering every module to 30° and waiting 400 ms gives the job an offset to undo before
        // it runs.
        foreach (var wheel in f.Host.Simulator.Chassis.GetSteerWheels()) wheel.WriteAngle(30);
        Thread.Sleep(400);
        Assert.True(Run(new AlignWheelsForwardTest()));
        Assert.All(f.Host.Simulator.Chassis.GetSteerWheels(), w => Assert.InRange(w.ReadAngle(), -2, 2));
    }

    [Fact]
    public void LongitudinalStep_DrivesAtInputSpeed_RefusesZero()
    {
        var start = Pose();
        // A speed of 0 is refused, so the vehicle moves less than 1 mm; start then still serves as
        // the origin for the second run.
        Assert.True(Run(new LongitudinalStepImmediateStopTest { BaselineSeconds = 0.2, CommandHoldSeconds = 1, PostStopSeconds = 0.3 }, "0\n"));
        Assert.InRange(Moved(start), 0, 1);
        var since = DateTime.UtcNow;
        // Worked: ramping to 0.4 m/s at 0.5 m/s² takes 0.8 s and 160 mm; the remaining 0.2 s adds
        // 80 mm, so the stop begins near 240 mm and ends inside 250 to 500.
        Assert.True(Run(new LongitudinalStepConfiguredDecelerationTest { BaselineSeconds = 0.2, CommandHoldSeconds = 1, PostStopSeconds = 0.3 }, "-0.4\n"));
        // Ramp at 0.5 m/s² to 0.4 m/s within the 1 s hold, then the configured deceleration.
        Assert.InRange(Moved(start), 250, 500);
        Assert.NotEmpty(NewFiles(TrackingExperimentRecorder.DefaultOutputDirectory, since));
    }

    [Fact]
    public void BlindWalk_WalksDistanceSideways_RefusesBadDirection()
    {
        var start = Pose();
        // A direction of 45 is refused and the vehicle does not move.
        Assert.True(Run(new TestBlindWalk(), "300\n45\n"));
        Assert.InRange(Moved(start), 0, 1);
        var since = DateTime.UtcNow;
        Assert.True(Run(new TestBlindWalk(), "300\n90\n"));
        // 90 = left in the body frame, which the vehicle heading turns into world axes.
        Assert.InRange(Moved(start), 260, 340);
        Assert.NotEmpty(NewFiles(Log("log", "blindwalk"), since));
    }

    [Fact]
    public void BlindWalkStress_RunsGivenRounds()
    {
        var since = DateTime.UtcNow;
        // Five dialog answers, one per line; the CSV must then have more than 10 lines.
        Assert.True(Run(new TestBlindWalkStress(), "0\n400\n100\n200\n2\n"));
        var csv = Assert.Single(NewFiles(Log("log", "blindwalk_stress"), since));
        Assert.True(File.ReadAllLines(csv).Length > 10);
    }

    [Fact]
    public void NewControllerStraight_TracksStraightLine()
    {
        var start = Pose();
        var since = DateTime.UtcNow;
        // Worked: accelerating at 1 m/s² to 1 m/s covers 0.5 m, braking covers another 0.5 m and
        // cruising the other 3 m, so the 4 m line ends within 100 mm.
        var test = new NewControllerStraight4mTest
        {
            CruiseSpeedMetersPerSecond = 1.0, AccelerationMetersPerSecondSquared = 1.0, DecelerationMetersPerSecondSquared = 1.0,
        };
        Assert.True(Run(test, "0\n"));
        Assert.InRange(Moved(start), 3900, 4100);
        // Each run of this job writes exactly two files to the recorder's folder.
        Assert.Equal(2, NewFiles(TrackingExperimentRecorder.DefaultOutputDirectory, since).Length);
    }

    [Fact]
    public void NewControllerOffset_RefusesOffsetBeyond30cm()
    {
        var start = Pose();
        // The answer is an offset in centimetres; 31 is past the 30 cm limit, so the job is
        // refused and the vehicle stays put.
        Assert.True(Run(new NewControllerStraight4mTest(), "31\n"));
        Assert.InRange(Moved(start), 0, 1);
    }

    [Fact]
    public void NewControllerStraight_StopWhileTracking_EndsWithoutFaultAndSavesCsv()
    {
        var since = DateTime.UtcNow;
        // TestStop clears the test's provider while Test() still waits on the drive task.
        Assert.True(Run(new NewControllerStraight4mTest(), "0\n", stopAfterMs: 2000));
        Assert.Equal(2, NewFiles(TrackingExperimentRecorder.DefaultOutputDirectory, since).Length);
    }

    [Fact]
    public void UltrasonicAndGaSwitches_TestsAndAgvMethodsSetTheShields()
    {
        Assert.True(Run("超声避障-关（临时）"));
        Assert.True(f.Pilot.ShieldUltrasonicAvoid);
        Assert.True(Run("超声避障-开（临时）"));
        Assert.False(f.Pilot.ShieldUltrasonicAvoid);
        Assert.True(Run("GA轮胎源-关（临时）"));
        Assert.True(Run("GA主相机源-关（临时）"));
        Assert.True(f.Pilot.ShieldGaTire && f.Pilot.ShieldGaMain);
        Assert.True(Run("GA轮胎源-开（临时）"));
        Assert.True(Run("GA主相机源-开（临时）"));
        Assert.False(f.Pilot.ShieldGaTire || f.Pilot.ShieldGaMain);

        // The AGV methods set the same shield flags as the switch jobs above.
        f.Host.InvokeAgv("StopSonic", []);
        f.Host.InvokeAgv("StopGaTire", []);
        f.Host.InvokeAgv("StopGaMain", []);
        Assert.True(f.Pilot.ShieldUltrasonicAvoid && f.Pilot.ShieldGaTire && f.Pilot.ShieldGaMain);
        f.Host.InvokeAgv("OpenSonic", []);
        f.Host.InvokeAgv("OpenGaTire", []);
        f.Host.InvokeAgv("OpenGaMain", []);
        Assert.False(f.Pilot.ShieldUltrasonicAvoid || f.Pilot.ShieldGaTire || f.Pilot.ShieldGaMain);

        // Opening is refused while the config master switch is off; shielding is not.
        var conf = (PilotConfig)f.Host.Config;
        conf.UseUltrasonicAvoidance = false;
        try
        {
            // InvokeAgv calls through reflection, so the method's InvalidOperationException comes
            // back wrapped as the inner exception.
            var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => f.Host.InvokeAgv("OpenSonic", []));
            Assert.IsType<InvalidOperationException>(e.InnerException);
        }
        finally { conf.UseUltrasonicAvoidance = true; }
    }

    [Fact]
    public void UltrasonicKicks_PulseRequestAndCountKick()
    {
        // Counters are read first, so each job must raise its own counter by exactly one.
        int enter = f.Pilot.UltrasonicEnterMatrixKick, exit = f.Pilot.UltrasonicExitMatrixKick;
        int write = f.Pilot.UltrasonicBeamWriteKick, read = f.Pilot.UltrasonicBeamReadKick;
        Assert.True(Run("超声-进矩阵"));
        Assert.True(Run("超声-退矩阵"));
        Assert.True(Run("超声-写波束4"));
        // UltrasonicBeamProbe holds the beam index of the last write or read job: 4, then 2.
        Assert.Equal(4, f.Pilot.UltrasonicBeamProbe);
        Assert.True(Run("超声-读波束角2"));
        Assert.Equal(2, f.Pilot.UltrasonicBeamProbe);
        Assert.Equal((enter + 1, exit + 1, write + 1, read + 1),
            (f.Pilot.UltrasonicEnterMatrixKick, f.Pilot.UltrasonicExitMatrixKick, f.Pilot.UltrasonicBeamWriteKick, f.Pilot.UltrasonicBeamReadKick));
        // After the jobs all request flags are false again, so each request is a pulse and not a
        // held state.
        Assert.False(f.Pilot.ReqUltrasonicEnterMatrix || f.Pilot.ReqUltrasonicExitMatrix || f.Pilot.ReqUltrasonicBeamWrite || f.Pilot.ReqUltrasonicBeamRead);
    }

    /// <summary>A monitor recording runs until its stop test is run; the CSV then holds the rows recorded.</summary>
    void RecordThenStop(string start, string stop, string logDir)
    {
        var since = DateTime.UtcNow;
        // The monitor job blocks until it is stopped, so it runs on a worker; after 1.5 s it must
        // still be running.
        var worker = Task.Run(() => Run(start));
        Thread.Sleep(1500);
        Assert.False(worker.IsCompleted);
        Assert.True(Run(stop));
        // After the stop job, the worker has 5 s to finish, and it must return true.
        Assert.True(worker.Wait(5000) && worker.Result);
        var csv = Assert.Single(NewFiles(logDir, since));
        Assert.True(File.ReadAllLines(csv).Length > 5, csv);
    }

    [Fact]
    public void UltrasonicMonitor_RecordsUntilStopped() =>
        RecordThenStop("超声波监测（Dist+M到时）", "停止超声波监测记录", Log("log", "sonic"));

    [Fact]
    public void Ga2DMonitor_RecordsCameraFramesUntilStopped() =>
        RecordThenStop("Ga2D监测（详细）", "停止Ga2D监测记录", Log("log", "ga2d"));

    [Fact]
    public void FleetManualRecording_RecordsUntilStopped() =>
        RecordThenStop("双车遥控记录（CSV+相机故障帧，只记录）", "停止双车遥控记录（本车CSV+相机故障帧）", Log("logs", "motion-tests"));

    /// <summary>Front probes at 20 cm: ultrasonic avoidance sets SonicSpeed 0, so the lower layer holds a blind walk.</summary>
    [Fact]
    public void UltrasonicObstacleAhead_HoldsBlindWalk()
    {
        var start = Pose();
        var settings = f.Host.Simulator.Settings;
        var clear = settings.UltrasonicDistanceCm;
        // The first three probes read 20 cm and the other three read 255.
        settings.UltrasonicDistanceCm = [20, 20, 20, 255, 255, 255];
        try
        {
            // Read while the walk is held: once it is stopped no probe is active and SonicSpeed returns to 1.
            float held = 1f;
            // The timer fires once at 2.5 s, before the 3 s cancel, while the walk is still held.
            using var sample = new Timer(_ => held = f.Pilot.SonicSpeed, null, 2500, Timeout.Infinite);
            Assert.True(Run("纯盲走", "1000\n0\n", stopAfterMs: 3000));
            Assert.Equal(0f, held);
        }
        finally { settings.UltrasonicDistanceCm = clear; }
        // Held by the ultrasonic limit, the 1000 mm walk covers less than 50 mm.
        Assert.InRange(Moved(start), 0, 50);
    }

    [Fact]
    public void DetourStaticDiagnostic_SamplesForItsDurationAndSavesCsv()
    {
        var since = DateTime.UtcNow;
        // 0.02 minutes is 1.2 s of sampling, enough for more than 10 CSV lines.
        Assert.True(Run(new DetourStaticDiagnosticTest { DurationMinutes = 0.02 }));
        var csv = Assert.Single(NewFiles(Log("DetourStaticDiagnostics"), since));
        Assert.True(File.ReadAllLines(csv).Length > 10);
    }
}
