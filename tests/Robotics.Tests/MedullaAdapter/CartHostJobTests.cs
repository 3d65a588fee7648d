/*
 * Tests CartRuntime's parking cart as CartHost runs it: each test builds a fresh runtime from the
 * params.json and chassis.json copied next to the test binaries, then drives it through scans,
 * settings, button presses or direct calls and checks the cart's fields. Start is shared by most
 * tests and changes the process working directory while it initializes, so the tests in the
 * "CartHost" collection must not run in parallel with each other. Reply reads a clamp decision
 * back from the cart's reply field for a given request id.
 */
using System.Diagnostics;
using CartActivator;
using CartHost;
using FundamentalLib;
using MedullaAdapter;
using Newtonsoft.Json.Linq;
using ParkingRobot.IO;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;

namespace Robotics.Tests.MedullaAdapter;

/// <summary>The cart's jobs as CartHost starts them: params.json (GhostMode) and chassis.json shipped with CartHost.</summary>
[Collection("CartHost")]
public class CartHostJobTests
{
    /// <summary>
    /// Gives each runtime its own temporary "run" directory, so logs and the copied chassis.json
    /// never collide between tests.
    /// </summary>
    private static CartRuntime Start(bool withChassis = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), "carthost-" + Guid.NewGuid().ToString("N"), "run");
        Directory.CreateDirectory(dir);
        // chassis.json goes one level above "run" because initialization reads "../chassis.json";
        // leaving it out is how the missing-chassis case is built.
        if (withChassis) File.Copy(Path.Combine(AppContext.BaseDirectory, "chassis.json"), Path.Combine(dir, "..", "chassis.json"));
        var runtime = new CartRuntime(CartRuntime.FindCartType(typeof(ParkingCartDefinition).Assembly), _ => { });
        // Init params are applied before Initialize, matching the order CartHost uses.
        runtime.ApplyInitParams(JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "params.json"))));
        ((ParkingCartDefinition)runtime.Cart).WheelSpeedDiagnosticDirectory = Path.Combine(dir, "logs");
        string previous = Directory.GetCurrentDirectory();
        // ChassisInit reads ../chassis.json against the working directory, as CartHost sets it.
        Directory.SetCurrentDirectory(dir);
        // The finally block puts the previous working directory back even when initialization
        // throws.
        try { runtime.Initialize(); }
        finally { Directory.SetCurrentDirectory(previous); }
        return runtime;
    }

    private static ParkingCartDefinition Cart(CartRuntime runtime) => (ParkingCartDefinition)runtime.Cart;

    /// <summary>
    /// The test fails here if no decision for that request id can be read back.
    /// </summary>
    private static ClampDecision Reply(ParkingCartDefinition cart, int request)
    {
        Assert.True(ClampRequestFeedback.TryRead(cart.ClampRequestReply, request, out var decision));
        return decision;
    }

    [Fact]
    public void InitSequenceBindsTheMotionLayoutFromChassisJson()
    {
        using var runtime = Start();
        // An empty error string marks a successful chassis initialization.
        Assert.Equal("", Cart(runtime).NewMotionInitializationError);
        Assert.NotNull(Cart(runtime).NewMotionAdapter);
        Assert.False(Cart(runtime).UseTransmitter);
        using var missing = Start(withChassis: false);
        // Without chassis.json, initialization still completes and reports the failure through
        // this error text.
        Assert.StartsWith("底盘初始化失败", Cart(missing).NewMotionInitializationError);
    }

    [Fact]
    public void ControlCycleWithoutHardwareStopsAndRejectsTheClampRequest()
    {
        using var runtime = Start();
        runtime.Set("ClampMotionAllowedFromC", "true");
        runtime.Set("ClampRequestId", "7");
        runtime.Run(150);
        var cart = Cart(runtime);
        Assert.Equal("硬件公共运动许可不可用。", cart.CarStatu);
        Assert.Equal(ClampDecision.HardwareFault, Reply(cart, 7));
        // With no hardware the send limit is held at zero.
        Assert.Equal(0f, cart.SendThresSpeed);
    }

    [Fact]
    public void VirtualRemoteSubmitsUnderTheManualControllerPriority()
    {
        using var runtime = Start();
        runtime.ManualControllerOpen = true;
        runtime.SetControl("SpeedPad.y", "0.5");
        runtime.Run(120);
        var command = Cart(runtime).LatestVirtualManualCommand;
        // Comparing the three values as one tuple checks speed, priority and the absence of a stop
        // reason together.
        Assert.Equal((0.5f, CartRuntime.ManualControllerPriority, (string)null), (command.Y, command.Priority, command.StopReason));
        runtime.SetControl("CrabMode.on", "true");
        runtime.SetControl("SpinMode.on", "true");
        runtime.Run(120);
        Assert.Equal("横移和旋转模式不能同时打开", Cart(runtime).LatestVirtualManualCommand.StopReason);
    }

    [Fact]
    public void WheelTargetsLandInTheSteeringFieldsWhileTheModulesAlign()
    {
        using var runtime = Start();
        var cart = Cart(runtime);
        cart.NewMotionOwnsOutput = true;
        // All four module states are zero while the request turns the modules 90 degrees, so the
        // adapter aligns them first and sets no wheel speed.
        var setpoint = cart.NewMotionAdapter.Compute(new Twist2D(0, 0.3, 0), new (double, double)[4], 0.05);
        cart.WriteNewMotionTargets(setpoint);
        Assert.Equal(MultiSteerSetpointStatus.AligningAndSpinning, setpoint.Status);
        Assert.Equal(90f, Math.Abs(cart.ThLeftFront), 3);
        Assert.Equal(90f, Math.Abs(cart.ThRightRear), 3);
        Assert.Equal(0f, cart.SpeedLeftFrontLeft);
    }

    [Fact]
    public void DiffSteerCorrectsOnlyTheModuleOffItsTarget()
    {
        using var runtime = Start();
        var cart = Cart(runtime);
        // Setting every sequence to 1 and recording feedback gives each module a steering reading;
        // only the left-front target differs from it.
        cart.ActualThLeftFrontSequence = cart.ActualThLeftRearSequence = cart.ActualThRightFrontSequence = cart.ActualThRightRearSequence = 1;
        cart.RecordSteeringFeedback(15, Stopwatch.GetTimestamp());
        cart.ThLeftFront = 10;
        new DiffSteerController().Update(cart, 0.05);
        Assert.True(cart.SpeedLFR > 0);
        Assert.Equal(-cart.SpeedLFR, cart.SpeedLFL);
        Assert.Equal((0f, 0f), (cart.SpeedRRL, cart.SpeedRRR));
    }

    [Fact]
    public void SendLimitRampsTowardTheSafetyLimitAtTheChassisAcceleration()
    {
        using var runtime = Start();
        var cart = Cart(runtime);
        (cart.ThresSpeed, cart.SendThresSpeed) = (1f, 0.2f);
        // UpdateSendSpeedLimit is private, so it is called through reflection.
        var ramp = typeof(MotorRoutine).GetMethod("UpdateSendSpeedLimit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        ramp.Invoke(new MotorRoutine { cart = cart }, new object[] { 0.05 });
        // From 0.2 toward 1 the limit rises by 0.025 in 0.05 s, which is 0.5 m/s²; toward 0 it
        // falls from 0.225 to 0.185, 0.04 in 0.05 s, which is 0.8 m/s².
        Assert.Equal(0.225f, cart.SendThresSpeed, 4);
        cart.ThresSpeed = 0f;
        ramp.Invoke(new MotorRoutine { cart = cart }, new object[] { 0.05 });
        Assert.Equal(0.185f, cart.SendThresSpeed, 4);
    }

    [Fact]
    public void WheelOdometryIntegratesBodyVelocityAndPostsTheFeed()
    {
        // Needs no runtime, because the publisher works on the cart fields alone.
        var cart = new ParkingCartDefinition { ActualBodyVelocityValid = true, ActualBodyVx = 0.5f, ActualBodyOmega = 0.1f };
        var odometry = new WheelOdomPublisher();
        odometry.Update(cart, 0.05);
        odometry.Update(cart, 0.05);
        // 0.5 m/s over one 0.05 s step gives 25 mm, and the counter reads 1, so only one of the
        // two updates integrates.
        Assert.Equal(25f, cart.WheelOdomX, 3);
        Assert.Equal(1, cart.WheelOdomCounter);
        // The message ends with v and w in the pose's units: mm/s and °/s.
        byte[] message = DObject.Find(WheelOdomPublisher.FeedName).Latest;
        // 0.5 m/s is 500 mm/s, and 0.1 rad/s times 180/π is 5.7296 °/s.
        Assert.Equal(500f, BitConverter.ToSingle(message, message.Length - 8));
        Assert.Equal(5.7296f, BitConverter.ToSingle(message, message.Length - 4), 4);
    }

    [Fact]
    public void AlarmRoutineRaisesAndClearsTheArmDriveAlarm()
    {
        using var runtime = Start();
        runtime.Set("LeftArmErrorCode", "5");
        runtime.Run(120);
        // A nonzero left-arm error code raises a level-2 alarm; writing 0 clears it on a later
        // scan.
        Assert.Equal((2, "左夹臂驱动报警"), (Cart(runtime).AlarmLevel, Cart(runtime).AlarmInfo));
        runtime.Set("LeftArmErrorCode", "0");
        runtime.Run(120);
        Assert.Equal(0, Cart(runtime).AlarmLevel);
    }

    [Fact]
    public void ButtonsDisableResetAndToggleTheDiagnosticLog()
    {
        using var runtime = Start();
        var cart = Cart(runtime);
        runtime.Press("轮子下使能");
        runtime.Set("ClampMotionAllowedFromC", "true");
        runtime.Set("ClampRequestId", "3");
        runtime.Run(120);
        // After the disable button, the operator status is Hold and a pending clamp request is
        // answered Disabled.
        Assert.Equal((OperatorCondition.Hold, "驱动已下使能"), cart.ReadOperatorStatus());
        Assert.Equal(ClampDecision.Disabled, Reply(cart, 3));
        runtime.Press("复位");
        Assert.True(cart.ResetPressedFromM);
        runtime.Press("切换诊断记录");
        Assert.True(cart.WheelSpeedDiagnosticEnabled);
        runtime.Press("切换诊断记录");
        Assert.False(cart.WheelSpeedDiagnosticEnabled);
    }

    [Fact]
    public void ShutdownReleasesTheHardwareAndLaterScansDoNothing()
    {
        // This runtime is not wrapped in using, because the test disposes it itself and then keeps
        // scanning.
        var runtime = Start();
        runtime.Run(60);
        runtime.Dispose();
        var cart = Cart(runtime);
        // After disposal the status text reports the connection closed and State is -1; the later
        // Run leaves the text unchanged.
        Assert.Equal(("仿真模式，未连接硬件；连接已关闭", -1), (cart.HardwareCommunicationStatus, cart.State));
        runtime.Run(60);
        Assert.Equal("仿真模式，未连接硬件；连接已关闭", cart.HardwareCommunicationStatus);
    }
}
