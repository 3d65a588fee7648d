// Stand-in for the upper host's IO link to the lower host (see README.md, "Joined hosts"): the pilot side of the
// field exchange the two hosts do by name, used instead of ChassisSimulator when the pilot config names
// "CartLinkAddress" (host:port of CartHost's PilotLink on 127.0.0.1). Every cycle it sends the pilot's [AsUpperIO]
// fields and the chassis' module commands (angle deg, speed m/s) as one JSON line, and applies the cart's latest
// answer: its [AsLowerIO] fields, the measured module angles and speeds as the chassis' wheel feedback, and
// ClumsyControl; the pose (DetourInterface.lastLocation) is integrated from the cart's ActualBodyVx/Vy/Omega.
using System.Diagnostics;
using System.Net.Sockets;
using ClumsyCore.Interfaces;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static HostLink.LinkFields;

namespace PilotHost;

public sealed class CartLink
{
    readonly BasicPilotBase _pilot;
    readonly MultiWheelChassis _chassis;
    readonly int _cycleMs;
    readonly StreamWriter _writer;
    readonly object _sync = new();
    JObject _inbound;
    double _x, _y, _th; // mm, mm, rad

    CartLink(BasicPilotBase pilot, MultiWheelChassis chassis, SimulationSettings settings, TcpClient client)
    {
        _pilot = pilot;
        _chassis = chassis;
        _cycleMs = settings.CycleMs;
        (_x, _y, _th) = (settings.StartX, settings.StartY, settings.StartTh * Math.PI / 180);
        _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        var reader = new StreamReader(client.GetStream());
        new Thread(() =>
        {
            try
            {
                for (string line; (line = reader.ReadLine()) != null;)
                    lock (_sync) _inbound = JObject.Parse(line);
            }
            catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException) { }
            Console.WriteLine("[link] cart host disconnected");
            _closed = true;
        }) { IsBackground = true, Name = "CartLink reader" }.Start();
    }

    /// <summary>
    /// Joins the cart host when the config file names "CartLinkAddress": connects, starts the exchange and waits
    /// for the cart's first answer. Null when the setting is absent (PilotHost runs alone); exits with 1 when the cart
    /// host can't be reached.
    /// </summary>
    public static CartLink FromConfig(string configPath, BasicPilotBase pilot, MultiWheelChassis chassis, SimulationSettings settings)
    {
        string address = File.Exists(configPath) ? (string)JObject.Parse(File.ReadAllText(configPath))["CartLinkAddress"] : null;
        if (string.IsNullOrEmpty(address)) return null;
        int colon = address.LastIndexOf(':');
        var client = new TcpClient { NoDelay = true };
        try { client.Connect(address[..colon], int.Parse(address[(colon + 1)..])); }
        catch (SocketException ex)
        {
            Console.Error.WriteLine($"[link] the cart host at {address} can't be reached: {ex.Message}");
            Environment.Exit(1);
        }
        var link = new CartLink(pilot, chassis, settings, client);
        new Thread(link.Loop) { IsBackground = true, Name = "CartLink" }.Start();
        var clock = Stopwatch.StartNew();
        while (link.Pending && clock.Elapsed.TotalSeconds < 5) Thread.Sleep(10);
        Console.WriteLine($"[link] joined the cart host at {address}" + (link.Pending ? " (no answer yet)" : ""));
        return link;
    }

    volatile bool _answered, _closed;
    bool Pending => !_answered;

    void Loop()
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        // The link ends with the cart host's connection; the pose then stays where the cart left it.
        while (!_closed)
        {
            Thread.Sleep(_cycleMs);
            double now = clock.Elapsed.TotalSeconds;
            try
            {
                _writer.WriteLine(CollectUpper(_pilot, _chassis).ToString(Formatting.None));
                JObject message;
                lock (_sync) { message = _inbound; _inbound = null; }
                if (message != null) { ApplyLower(_pilot, _chassis, message); _answered = true; }
                Integrate(Math.Min(now - last, 0.1));
            }
            catch (IOException) { Console.WriteLine("[link] cart host gone"); return; }
            catch (Exception e) { Console.WriteLine("[link] " + e.Message); }
            last = now;
        }
    }

    void Integrate(double dt)
    {
        float vx = Read("ActualBodyVx"), vy = Read("ActualBodyVy"), w = Read("ActualBodyOmega");
        double c = Math.Cos(_th), s = Math.Sin(_th);
        _x += (vx * c - vy * s) * dt * 1000;
        _y += (vx * s + vy * c) * dt * 1000;
        _th = Math.IEEERemainder(_th + w * dt, 2 * Math.PI);
        DetourInterface.lastLocation = new Location
        {
            x = _x, y = _y, th = _th * 180 / Math.PI, tick = DateTime.Now.Ticks, error = null, l_step = 0,
        };
    }

    float Read(string name) =>
        _pilot.GetType().GetField(name) is { } field ? Convert.ToSingle(field.GetValue(_pilot)) : 0f;

    /// <summary>Module name by quadrant, as the cart's chassis names them: LF, LR, RF, RR.</summary>
    static string ModuleName(SteerWheel wheel) => (wheel.Position.Y > 0 ? "L" : "R") + (wheel.Position.X > 0 ? "F" : "R");

    /// <summary>The message the pilot sends down: its [AsUpperIO] fields and the chassis' module commands.</summary>
    public static JObject CollectUpper(object pilot, MultiWheelChassis chassis) => new()
    {
        ["upper"] = Collect(pilot, "AsUpperIO"),
        ["wheels"] = new JObject(chassis?.GetSteerWheels().Select(w => new JProperty(ModuleName(w), new JArray(w.GetSendAngle(), w.GetSendSpeed())))
                                 ?? Enumerable.Empty<JProperty>()),
    };

    /// <summary>Applies the cart's answer: [AsLowerIO] fields, wheel feedback, ClumsyControl and the commanded velocity.</summary>
    public static void ApplyLower(object pilot, MultiWheelChassis chassis, JObject message)
    {
        Apply(pilot, (JObject)message["lower"], "AsLowerIO");
        if (chassis != null && message["wheels"] is JObject wheels)
            foreach (var wheel in chassis.GetSteerWheels())
                if (wheels[ModuleName(wheel)] is JArray measured)
                    (wheel.FeedbackAngle, wheel.FeedbackSpeed) = (measured[0].Value<float>(), measured[1].Value<float>());
        if (pilot is BasicPilotBase host)
        {
            host.ClumsyControl = message["clumsy"]?.Value<bool>() ?? false;
            var command = chassis?.GetCarSpeed(false);
            if (command != null) (host.ClumsySpeedX, host.ClumsySpeedY, host.ClumsySpeedW) = (command.Vx, command.Vy, command.Vw);
        }
    }
}
