// Stand-in for the lower host's IO link to the upper host (see README.md, "Joined hosts"): the cart side of the field
// exchange the two hosts do by name. It serves one upper host (PilotHost) on a TCP port of 127.0.0.1; each line either
// side sends is one JSON object. Upper host -> cart: {"upper": {FIELD: value, ...}, "wheels": {"LF": [angle deg, speed
// m/s], ...}}; the cart's [AsUpperIO] fields named there are written before each scan, and the module commands go to
// the cart's chassis wheels (Th*/Speed*) while the cart is under C-layer control (ClumsyControl). Cart -> upper host,
// after each scan: {"lower": {every [AsLowerIO] field}, "wheels": {"LF": [measured angle, measured speed], ...},
// "clumsy": ClumsyControl}. When no line has come for LinkTimeoutMs, the [AsUpperIO(timeOutReset = true)] fields are
// cleared and the wheel speeds set to 0.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CartActivator;
using MDCSToolBox.Medulla.Chassis.MultiWheel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static HostLink.LinkFields;

namespace CartHost;

public sealed class PilotLink : IDisposable
{
    public const int LinkTimeoutMs = 500;
    static readonly string[] Modules = { "LF", "LR", "RF", "RR" };

    readonly MultiWheelCartDefinition _cart;
    readonly TcpListener _listener;
    readonly Action<string> _log;
    readonly object _sync = new();
    JObject _inbound;
    long _inboundAt;
    StreamWriter _writer;
    TcpClient _client;
    bool _timedOut = true;

    int _sessions;
    /// <summary>How many upper hosts have connected and gone again.</summary>
    public int Sessions => Volatile.Read(ref _sessions);

    public PilotLink(MultiWheelCartDefinition cart, int port, Action<string> log = null)
    {
        _cart = cart;
        _log = log ?? Console.WriteLine;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(Serve) { IsBackground = true, Name = "PilotLink" }.Start();
        _log($"[link] serving the upper host on 127.0.0.1:{port}");
    }

    void Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or InvalidOperationException) { return; }
            _log("[link] upper host connected");
            lock (_sync) _client = client;
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            {
                lock (_sync) _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                try
                {
                    for (string line; (line = reader.ReadLine()) != null;)
                        lock (_sync) { _inbound = JObject.Parse(line); _inboundAt = Environment.TickCount64; }
                }
                catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException) { }
                lock (_sync) _writer = null;
            }
            _log("[link] upper host disconnected");
            Interlocked.Increment(ref _sessions);
        }
    }

    /// <summary>Before the scan: the upper host's latest fields and wheel commands, or the timeout reset.</summary>
    public void BeforeScan()
    {
        JObject message;
        lock (_sync)
        {
            message = _inbound;
            _inbound = null;
            if (message == null && !_timedOut && Environment.TickCount64 - _inboundAt > LinkTimeoutMs)
            {
                _timedOut = true;
                _log("[link] upper host silent: timeOutReset fields cleared, wheels stopped");
                foreach (var field in IoFields(_cart, "AsUpperIO").Where(f => f.GetCustomAttribute<AsUpperIO>()?.timeOutReset == true))
                    field.SetValue(_cart, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                if (_cart.ClumsyControl) ApplyWheels(_cart, Modules.ToDictionary(m => m, _ => (float.NaN, 0f)));
            }
        }
        if (message == null) return;
        _timedOut = false;
        ApplyUpper(_cart, message);
    }

    /// <summary>After the scan: the cart's [AsLowerIO] fields and wheel feedback to the upper host.</summary>
    public void AfterScan()
    {
        lock (_sync)
        {
            if (_writer == null) return;
            try { _writer.WriteLine(CollectLower(_cart).ToString(Formatting.None)); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { _writer = null; }
        }
    }

    /// <summary>Writes the [AsUpperIO] fields a message names, and its wheel commands while the cart is under C-layer control.</summary>
    public static void ApplyUpper(MultiWheelCartDefinition cart, JObject message)
    {
        Apply(cart, (JObject)message["upper"], "AsUpperIO");
        if (cart.ClumsyControl && message["wheels"] is JObject wheels)
            ApplyWheels(cart, wheels.Properties().ToDictionary(p => p.Name, p => (p.Value[0].Value<float>(), p.Value[1].Value<float>())));
    }

    /// <summary>The message the cart sends up: its [AsLowerIO] fields, measured module angle/speed and ClumsyControl.</summary>
    public static JObject CollectLower(MultiWheelCartDefinition cart)
    {
        var wheels = new JObject
        {
            ["LF"] = new JArray(cart.ActualThLeftFront, cart.ActualSpeedLeftFront),
            ["LR"] = new JArray(cart.ActualThLeftRear, cart.ActualSpeedLeftRear),
            ["RF"] = new JArray(cart.ActualThRightFront, cart.ActualSpeedRightFront),
            ["RR"] = new JArray(cart.ActualThRightRear, cart.ActualSpeedRightRear),
        };
        return new JObject { ["lower"] = Collect(cart, "AsLowerIO"), ["wheels"] = wheels, ["clumsy"] = cart.ClumsyControl };
    }

    /// <summary>Module commands (angle deg, NaN = keep; speed m/s) through the cart's chassis wheels, which write Th*/Speed*.</summary>
    static void ApplyWheels(MultiWheelCartDefinition cart, IDictionary<string, (float Angle, float Speed)> commands)
    {
        if (cart.Chassis == null) return;
        foreach (var wheel in cart.Chassis.GetSteerWheels())
        {
            var name = Modules.FirstOrDefault(n => Math.Sign(wheel.Position.X) == (n[1] == 'F' ? 1 : -1) && Math.Sign(wheel.Position.Y) == (n[0] == 'L' ? 1 : -1));
            if (name == null || !commands.TryGetValue(name, out var command)) continue;
            if (float.IsFinite(command.Angle)) wheel.WriteAngle(command.Angle);
            wheel.SpeedWriter(command.Speed);
        }
    }

    /// <summary>Stops serving and closes the upper host's connection, which ends its side of the link.</summary>
    public void Dispose()
    {
        _listener.Stop();
        lock (_sync) _client?.Close();
    }
}
