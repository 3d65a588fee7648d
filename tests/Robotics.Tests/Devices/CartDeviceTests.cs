using System.Runtime.InteropServices;
using CartHost;
using Devices;
using MedullaAdapter;
using Newtonsoft.Json.Linq;

namespace Robotics.Tests.Devices;

/// <summary>The cart's device jobs run as CartHost runs them, GhostMode off, against the device stand-ins:
/// libcontrolcan.so (CAN drives, encoders, ultrasonic), the Modbus-TCP IO module, the remote and battery on socat ptys.</summary>
[Collection("CartHost")]
public class CartDeviceTests : IDisposable
{
    /// <summary>
    /// These change the native process environment, which Environment.SetEnvironmentVariable does
    /// not touch on Unix, so native code loaded into the process can read the values.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    private readonly string dir = Path.Combine(Path.GetTempPath(), "cartdev-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Bit 0 is the closed e-stop circuit, so every test starts with the e-stop released unless it
    /// clears this bit.
    /// </summary>
    private readonly NetworkIoModule netio = new() { Inputs = 0x0001 };
    private readonly List<IDisposable> owned = new();
    private CartRuntime runtime;

    /// <summary>
    /// chassis.json is copied one level above the run directory, because run becomes the working
    /// directory while Initialize runs; the empty port names leave the remote and battery links
    /// unconfigured unless a test passes a pty.
    /// </summary>
    private ParkingCartDefinition Start(string remotePort = "", string batteryPort = "", bool ultrasonic = false)
    {
        Directory.CreateDirectory(Path.Combine(dir, "run"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "chassis.json"), Path.Combine(dir, "chassis.json"));
        runtime = new CartRuntime(typeof(ParkingCartDefinition), _ => { });
        runtime.ApplyInitParams(JObject.FromObject(new
        {
            GhostMode = false, DriveCanChannel = 0, ArmCanChannel = 1, EnableCanNodeGuard = true,
            NetworkIoAddress = "127.0.0.1", NetworkIoPort = netio.Port, RemotePortName = remotePort, BatteryPortName = batteryPort,
            EnableUltrasonic = ultrasonic, ThBiasLeftFront = 180, ThBiasLeftRear = 180, ThBiasRightFront = 180, ThBiasRightRear = 180,
            EnableWheelSpeedDiagnosticAtStartup = false,
        }));
        // The working directory is process-wide, so it is changed only around Initialize and is
        // restored even if Initialize throws.
        string previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Path.Combine(dir, "run"));
        try { runtime.Initialize(); }
        finally { Directory.SetCurrentDirectory(previous); }
        return (ParkingCartDefinition)runtime.Cart;
    }

    /// <summary>
    /// The manual controller must be open before its controls count; a mode is switched on through
    /// its "&lt;mode&gt;.on" control, then the pad and threshold are set, and the crab test expects
    /// a body speed near 0.5 × 0.2 = 0.1.
    /// </summary>
    private void VirtualRemote(string mode = null)
    {
        runtime.ManualControllerOpen = true;
        if (mode != null) runtime.SetControl(mode + ".on", "true");
        runtime.SetControl("SpeedPad.y", "0.5");
        runtime.SetControl("SpeedThreshold.val", "0.2");
    }

    /// <summary>
    /// Returning the item lets a test create and register a disposable in one expression.
    /// </summary>
    private T Own<T>(T item) where T : IDisposable { owned.Add(item); return item; }

    /// <summary>
    /// The runtime goes first, so the cart stops using its links before they close; the list is
    /// reversed so each item, for example a BatteryPack, is disposed before the PtyPair it was
    /// opened on.
    /// </summary>
    public void Dispose()
    {
        runtime?.Dispose();
        owned.Reverse();
        owned.ForEach(item => item.Dispose());
        netio.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DrivesEnableAndTurnTheModulesOverCanWithNodeGuarding()
    {
        var cart = Start();
        // The first second of scans runs without a controller, and only then is crab mode
        // commanded.
        runtime.Run(1000);
        VirtualRemote("CrabMode");
        runtime.Run(3500);
        Assert.True(cart.CanNodeGuardReady);
        Assert.Equal(0x0227, cart.LeftFrontLeftStateCode);
        // In crab mode both the left-front and the right-rear modules are expected to turn to
        // about −90°.
        Assert.InRange(cart.ActualThLeftFront, -91f, -88f);
        Assert.InRange(cart.ActualThRightRear, -91f, -88f);
        Assert.InRange(cart.ActualBodyVy, 0.09f, 0.11f);
        // The commanded wheel speed must match the speed read back over CAN within 0.01.
        Assert.Equal(cart.SpeedLFL, cart.ActualSpeedLeftFrontLeft, 0.01f);
    }

    [Fact]
    public void StartupAutoResetClearsTheDrivesCommunicationFault()
    {
        setenv("CONTROLCAN_STARTUP_FAULT", "8100", 1);
        try
        {
            var cart = Start();
            runtime.Run(1500);
            Assert.Equal("启动通信故障已自动复位，十个驱动器新反馈确认正常", cart.StartupMotorResetStatus);
            Assert.Equal(0, cart.RightArmErrorCode);
        }
        finally { unsetenv("CONTROLCAN_STARTUP_FAULT"); }
    }

    [Fact]
    public void EmergencyStopStopsTheCartAndResetReleasesIt()
    {
        var cart = Start();
        // ChargePort is set so that the charge output bit can be seen switching off when the
        // e-stop opens.
        cart.ChargePort = true;
        runtime.Run(1000);
        VirtualRemote();
        runtime.Run(1500);
        Assert.True(cart.ActualBodyVx > 0.05f);
        Assert.Equal(1, netio.Outputs & 1); // charge
        // Clearing bit 0 opens the e-stop circuit; the cart is expected to stop, and the outputs
        // drop to the red light alone (0x0002).
        netio.Inputs = 0x0000;
        runtime.Run(500);
        Assert.Equal(1, cart.EmergencyPressed);
        Assert.Equal(0f, cart.ActualBodyVx);
        Assert.Equal(0x0002, netio.Outputs); // red, charge off
        // 0x0003 holds the circuit closed with the reset bit on for 300 ms, and 0x0001 then
        // releases reset; the virtual remote is still set, so the cart drives again.
        netio.Inputs = 0x0003;
        runtime.Run(300);
        netio.Inputs = 0x0001;
        runtime.Run(2000);
        Assert.Equal(0, cart.EmergencyPressed);
        Assert.True(cart.ActualBodyVx > 0.05f);
    }

    [Fact]
    public void BatteryValuesReachTheCartOverModbusRtu()
    {
        var link = Own(new PtyPair(Path.Combine(dir, "battery")));
        // The pack answers at 9600 baud on the device end of the pty, and the cart opens the other
        // end.
        var battery = Own(new BatteryPack(link.OpenDeviceEnd(9600)) { Voltage = 48.7f, Current = -3.2f, Soc = 61, Soh = 90 });
        var cart = Start(batteryPort: link.CartEnd);
        runtime.Run(600);
        Assert.Equal("正常", cart.BatteryCommunicationStatus);
        Assert.Equal((48.7f, -3.2f, 61f, 90f), (cart.Voltage, cart.ElectricCurrent, cart.Soc, cart.SOH));
    }

    [Fact]
    public void BatteryThatDoesNotAnswerTimesOut()
    {
        // No BatteryPack is attached, so nothing answers, and 600 ms of scans must be enough for
        // the read to time out.
        var link = Own(new PtyPair(Path.Combine(dir, "battery")));
        var cart = Start(batteryPort: link.CartEnd);
        runtime.Run(600);
        Assert.Equal("电池通信超时", cart.BatteryCommunicationStatus);
        Assert.False(cart.BatteryReadSucceeded);
    }

    [Fact]
    public void RadioRemoteDrivesTheCartUntilItsFramesStop()
    {
        var link = Own(new PtyPair(Path.Combine(dir, "remote")));
        var remote = Own(new RemoteTransmitter(link.OpenDeviceEnd(115200)));
        var cart = Start(remotePort: link.CartEnd);
        runtime.Run(1000);
        // An SA value of 0 is the switch end that the protocol test treats as valid; SC = 2
        // selects spin, and LeftX 700 is off the 1024 centre, which turns the cart.
        remote.SA = 0;
        runtime.Run(500);
        remote.SC = 2; // spin
        remote.LeftX = 700;
        runtime.Run(3000);
        Assert.Equal("实体遥控：Running", cart.CarStatu);
        Assert.True(cart.ActualBodyOmega > 0.2f);
        // Once the transmitter stops sending, 500 ms without frames must be enough for the cart to
        // drop the link and stop turning.
        remote.On = false;
        runtime.Run(500);
        Assert.False(cart.TransmitterConnected);
        Assert.Equal(0f, cart.ActualBodyOmega);
    }

    [Fact]
    public void UltrasonicControllerIsConfiguredAndReportsDistances()
    {
        // The expected results show 150 cm becoming 1.5 m, 2 and 0 reported as −1 and invalid, and
        // 0.9 m for the fourth to sixth sensors.
        setenv("CONTROLCAN_ULTRASONIC_CM", "150,2,0,90", 1);
        try
        {
            var cart = Start(ultrasonic: true);
            runtime.Run(3000);
            Assert.Equal("已收到矩阵数据，配置回显已确认", cart.UltrasonicInitializationStatus);
            Assert.Equal([1.5f, -1f, -1f, 0.9f, 0.9f, 0.9f], cart.UltrasonicDistancesMeters);
            Assert.Equal([true, false, false, true, true, true], cart.UltrasonicValid);
        }
        finally { unsetenv("CONTROLCAN_ULTRASONIC_CM"); }
    }
}
