// Stand-in for the lower "cart" host program (see README.md, "CartHost (004)"): builds the cart definition, applies
// its [AsInitParam] values, runs the init sequence, scans the [UseLadderLogic] routines and the manual controller,
// takes [AsUpperIO] inputs and reads any field back. Program.cs drives it from the command line or a script.
using System.Globalization;
using System.Reflection;
using CartActivator;
using Newtonsoft.Json.Linq;

namespace CartHost;

public sealed class CartRuntime : IDisposable
{
    /// <summary>Priority the host gives its on-screen manual controller while it is open.</summary>
    public const int ManualControllerPriority = 3;
    public const string ManualControllerPriorityDesc = "ManualController";
    private const int TickMilliseconds = 10;
    private const int ManualScanMilliseconds = 50;

    private readonly List<Routine> _routines = new();
    private readonly HashSet<string> _reportedErrors = new();
    private readonly Dictionary<FieldInfo, object> _upperIo = new();
    private readonly Action<string> _log;
    private long _nextManualScan;
    private bool _disposed;

    private sealed class Routine
    {
        public object Logic;
        public MethodInfo Operation;
        public int Interval;
        public long NextAt;
        public int Iteration;
    }

    public CartDefinition Cart { get; }
    /// <summary>The IO link to the upper host when the hosts are joined (params "PilotLinkPort"), else null.</summary>
    public PilotLink Link { get; set; }
    public object ManualController { get; }
    public bool ManualControllerOpen { get; set; }
    public string ManualControllerStatus => (string)ManualController?.GetType().GetField("statusText")?.GetValue(ManualController);

    public CartRuntime(Type cartType, Action<string> log = null)
    {
        _log = log ?? Console.WriteLine;
        Cart = (CartDefinition)Activator.CreateInstance(cartType);
        foreach (var use in cartType.GetCustomAttributes<UseLadderLogic>())
        {
            var logic = Activator.CreateInstance(use.logic);
            SetCartField(logic);
            _routines.Add(new Routine
            {
                Logic = logic,
                Operation = use.logic.GetMethod("Operation", new[] { typeof(int) }),
                Interval = Math.Max(1, use.scanInterval),
            });
        }
        var manual = cartType.GetCustomAttribute<UseManualController>();
        if (manual != null)
        {
            ManualController = Activator.CreateInstance(manual.manualController);
            SetCartField(ManualController);
            // The host creates the controls the controller declares with [AsControlItem].
            foreach (var item in manual.manualController.GetFields().Where(f => f.IsDefined(typeof(AsControlItem), true)))
                item.SetValue(ManualController, item.GetValue(ManualController) ?? Activator.CreateInstance(item.FieldType));
        }
    }

    /// <summary>The cart definition the host loads from an assembly: the one that registers ladder logic.</summary>
    public static Type FindCartType(Assembly assembly, string name = null) =>
        assembly.GetTypes().Where(t => typeof(CartDefinition).IsAssignableFrom(t) && !t.IsAbstract)
            .Where(t => name == null ? t.GetCustomAttributes<UseLadderLogic>().Any() : t.Name == name || t.FullName == name)
            .Single();

    /// <summary>Sets the [AsInitParam] fields named in a JSON object; other names are reported and skipped.</summary>
    public void ApplyInitParams(JObject values)
    {
        foreach (var property in values.Properties())
        {
            var field = FindField(property.Name);
            if (field?.GetCustomAttribute<AsInitParam>() == null)
            {
                _log($"[params] {property.Name}: not an [AsInitParam] field, skipped");
                continue;
            }
            field.SetValue(Cart, property.Value.ToObject(field.FieldType));
        }
    }

    /// <summary>CustomInit, CommunicationInit, ChassisInit in the host's order; a failing step is reported and the next runs.</summary>
    public void Initialize()
    {
        foreach (var (name, step) in new (string, Action)[]
                 { ("CustomInit", Cart.CustomInit), ("CommunicationInit", Cart.CommunicationInit), ("ChassisInit", Cart.ChassisInit) })
        {
            try { step(); _log($"[init] {name}: ok"); }
            catch (Exception ex) { _log($"[init] {name}: {ex.GetBaseException().Message}"); }
        }
    }

    /// <summary>Runs the scan loop for the given time: each routine at its scan interval, the manual controller every 50 ms while open.</summary>
    public void Run(int milliseconds)
    {
        long end = Environment.TickCount64 + milliseconds;
        while (true)
        {
            long now = Environment.TickCount64;
            Scan(now);
            if (now >= end) break;
            Thread.Sleep((int)Math.Min(TickMilliseconds, end - now));
        }
    }

    /// <summary>One host tick: the routines that are due, then the manual controller.</summary>
    public void Scan(long now)
    {
        CartDefinition.ExpirePriority();
        // IO sync: the upper host's [AsUpperIO] values are written again before every scan.
        foreach (var (field, value) in _upperIo) field.SetValue(Cart, value);
        Link?.BeforeScan();
        foreach (var routine in _routines)
        {
            if (now < routine.NextAt) continue;
            routine.NextAt = now + routine.Interval;
            Invoke(routine.Logic.GetType().Name, () => routine.Operation.Invoke(routine.Logic, new object[] { routine.Iteration++ }));
        }
        Link?.AfterScan();
        if (ManualController == null || !ManualControllerOpen || now < _nextManualScan) return;
        _nextManualScan = now + ManualScanMilliseconds;
        if (CartDefinition.testPriority(ManualControllerPriority, ManualControllerPriorityDesc))
            Invoke(ManualController.GetType().Name, () => ManualController.GetType().GetMethod("Operation", Type.EmptyTypes)!.Invoke(ManualController, null));
    }

    /// <summary>Sets a cart field from text. An [AsUpperIO] field keeps the value, as the upper host writes it every scan.</summary>
    public void Set(string name, string value)
    {
        var field = FindField(name) ?? throw new ArgumentException($"no field {name}");
        object converted = Convert(value, field.FieldType);
        field.SetValue(Cart, converted);
        if (field.IsDefined(typeof(AsUpperIO), true)) _upperIo[field] = converted;
    }

    /// <summary>Sets a manual controller item, e.g. "SpeedPad.y" or "Open.pressed".</summary>
    public void SetControl(string path, string value)
    {
        var parts = path.Split('.');
        var item = ManualController.GetType().GetField(parts[0])?.GetValue(ManualController)
                   ?? throw new ArgumentException($"no control {parts[0]}");
        var member = item.GetType().GetField(parts[1]) ?? throw new ArgumentException($"no member {path}");
        member.SetValue(item, Convert(value, member.FieldType));
    }

    public object Get(string name) => (FindField(name) ?? throw new ArgumentException($"no field {name}")).GetValue(Cart);

    public string Format(string name) => FormatValue(Get(name));

    /// <summary>Calls an [IOObjectUtility] button of the cart.</summary>
    public void Press(string name)
    {
        var method = Cart.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetCustomAttribute<IOObjectUtility>() != null)
                     ?? throw new ArgumentException($"no [IOObjectUtility] {name}");
        Invoke(name, () => method.Invoke(Cart, null));
    }

    /// <summary>Names of the fields carrying the given attribute (AsLowerIO, AsUpperIO, IOObjectMonitor, AsInitParam).</summary>
    public IEnumerable<string> FieldsWith(Type attribute) =>
        Cart.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.IsDefined(attribute, true)).Select(f => f.Name);

    public IEnumerable<string> Buttons =>
        Cart.GetType().GetMethods().Where(m => m.GetCustomAttribute<IOObjectUtility>() != null).Select(m => m.Name);

    /// <summary>Host shutdown: the cart releases its hardware.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (Cart is IDisposable disposable) Invoke("Shutdown", disposable.Dispose);
    }

    private void Invoke(string what, Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            string message = $"[{what}] {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}";
            if (_reportedErrors.Add(message)) _log(message);
        }
    }

    private void SetCartField(object logic)
    {
        var field = logic.GetType().GetField("cart", BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new InvalidOperationException($"{logic.GetType().Name} has no cart field");
        field.SetValue(logic, Cart);
    }

    private FieldInfo FindField(string name) =>
        Cart.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);

    private static object Convert(string text, Type type)
    {
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(string)) return text;
        return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public static string FormatValue(object value) => value switch
    {
        null => "null",
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        System.Collections.IEnumerable items => "[" + string.Join(", ", items.Cast<object>().Select(FormatValue)) + "]",
        _ => value.ToString(),
    };
}
