// Stand-in for the upper host's plug-in runtime: loads the layout and the pilot config, creates the
// pilot found by reflection, publishes Self/Conf, calls StandardInit(), keeps the simulated lower layer
// running, runs movement tests on a worker thread and calls AGV script methods.
using System.Globalization;
using System.Reflection;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot;
using Newtonsoft.Json;

namespace PilotHost;

public sealed class HostRuntime : IDisposable
{
    /// <summary>The plug-in assembly (001): the one that holds the pilot definition.</summary>
    public static Assembly PluginAssembly => typeof(MultiWheelC.PilotDefinition).Assembly;

    public BasicPilotBase Pilot { get; }
    public object Config { get; }
    public ChassisSimulator Simulator { get; }
    public HostLayout Layout { get; }
    /// <summary>The AGV script object the scheduler calls for this host session.</summary>
    public object Script { get; } = Activator.CreateInstance(PluginAssembly.GetTypes().Single(t =>
        !t.IsAbstract && typeof(ClumsyDance.SimpleAgvInterface).IsAssignableFrom(t)));

    readonly Dictionary<FieldInfo, object> _upperAtStart;

    HostRuntime(BasicPilotBase pilot, object config, ChassisSimulator simulator, HostLayout layout)
    {
        Pilot = pilot;
        Config = config;
        Simulator = simulator;
        Layout = layout;
        _upperAtStart = UpperIo().ToDictionary(f => f, f => f.GetValue(pilot));
    }

    IEnumerable<FieldInfo> UpperIo() => Pilot.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
        .Where(f => f.IsDefined(typeof(AsUpperIOAttribute), true));

    /// <summary>Every [MovementTest] class of the plug-in with its display name.</summary>
    public static IReadOnlyList<(string Name, Type Type)> ListTests() =>
        PluginAssembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(MovementTest).IsAssignableFrom(t))
            .Select(t => (Name: t.GetCustomAttribute<MovementTestAttribute>()?.name, Type: t))
            .Where(t => t.Name != null)
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>By display name, else by class name.</summary>
    public static Type FindTest(string name)
    {
        var tests = ListTests();
        return tests.FirstOrDefault(t => t.Name == name).Type
            ?? tests.FirstOrDefault(t => t.Type.Name == name).Type;
    }

    /// <summary>
    /// Loads the layout (Configuration.conf.layout), starts the simulated chassis and the sensor
    /// drivers, creates the pilot and its config (defaults when the file is absent), publishes them as
    /// Self/Conf and calls StandardInit().
    /// </summary>
    /// <summary>Set by `--car N`: the car number the simulated lower layer reports instead of the layout's.</summary>
    public static int? CarNumOverride;

    public static HostRuntime Start(string configPath, string layoutPath)
    {
        var layout = HostLayout.Load(layoutPath);
        if (CarNumOverride is int carNum) layout.Simulation.CarNum = carNum;
        Configuration.conf = new ConfigRoot { layout = layout.Layout };

        Type pilotType = PluginAssembly.GetTypes().Single(t =>
            !t.IsAbstract && typeof(BasicPilotBase).IsAssignableFrom(t));
        Type baseType = pilotType.BaseType;
        while (!baseType.IsGenericType) baseType = baseType.BaseType;
        Type configType = baseType.GetGenericArguments()[0];

        object config = File.Exists(configPath)
            ? JsonConvert.DeserializeObject(File.ReadAllText(configPath), configType)
            : Activator.CreateInstance(configType);
        Console.WriteLine(File.Exists(configPath)
            ? $"[host] config {Path.GetFullPath(configPath)}"
            : $"[host] no config file {configPath}; defaults");

        var pilot = (BasicPilotBase)Activator.CreateInstance(pilotType);
        SetStatic(baseType, "Self", pilot);
        SetStatic(baseType, "Conf", config);

        var simulator = new ChassisSimulator(layout.Simulation, layout.CreateChassis(), pilot);
        BasicPilotBase.ChassisFactory = () => simulator.Chassis;
        // Joined with CartHost (config "CartLinkAddress", README "Joined hosts"): the cart's feedback replaces the simulation.
        if (CartLink.FromConfig(configPath, pilot, simulator.Chassis, layout.Simulation) == null) simulator.Start();
        layout.StartSensors();
        // The lower layer must have published feedback before the plug-in starts its motions.
        Thread.Sleep(100);
        pilot.StandardInit();
        // Config "PicoHttpPort": the host's HTTP server for the pilot's handlers (e.g. /getOptimizedPath) on 127.0.0.1.
        if (File.Exists(configPath) && (int?)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(configPath))["PicoHttpPort"] is int port)
            try { PicoHttpServer.Start(port); Console.WriteLine($"[host] PicoHttpServer on http://127.0.0.1:{port}/"); }
            catch (System.Net.HttpListenerException e) { Console.WriteLine($"[host] PicoHttpServer: port {port}: {e.Message}"); }
        Console.WriteLine($"[host] StandardInit done: {pilotType.FullName}, car {layout.Simulation.CarNum}");
        return new HostRuntime(pilot, config, simulator, layout);
    }

    static void SetStatic(Type type, string name, object value)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        var field = type.GetField(name, flags);
        if (field != null) field.SetValue(null, value);
        else type.GetProperty(name, flags).SetValue(null, value);
    }

    /// <summary>
    /// Creates the test, calls Test() on a worker thread and waits for it to end; a cancel calls
    /// TestStop() and keeps waiting. False when Test() threw.
    /// </summary>
    public bool RunTest(Type testType, CancellationToken stop) =>
        RunTest((MovementTest)Activator.CreateInstance(testType), stop);

    public bool RunTest(MovementTest test, CancellationToken stop)
    {
        string name = test.GetType().GetCustomAttribute<MovementTestAttribute>()?.name ?? test.GetType().Name;
        Exception failure = null;
        var worker = new Thread(() =>
        {
            try { test.Test(); }
            catch (Exception e) { failure = e; }
        }) { Name = "MovementTest " + name };
        Console.WriteLine($"[host] Test() \"{name}\"");
        worker.Start();
        using (stop.Register(() =>
        {
            try { test.TestStop(); }
            catch (Exception e) { Console.WriteLine("[host] TestStop() failed: " + e.Message); }
        }))
            worker.Join();
        if (failure != null)
        {
            Console.WriteLine($"[host] test \"{name}\" failed: {failure}");
            return false;
        }
        Console.WriteLine($"[host] test \"{name}\" ended");
        return true;
    }

    /// <summary>
    /// Calls the AGV script method with this name and number of arguments, the strings converted to
    /// the parameter types. Instance methods run on the host's one script object, as the scheduler's calls do.
    /// The call returns once its phases are queued; with <paramref name="wait"/> this then waits until the host
    /// queue is idle and throws the first failure of the phases the call queued.
    /// </summary>
    public object InvokeAgv(string method, string[] args, bool wait = true)
    {
        var candidates = Script.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Where(m => m.Name == method && m.GetParameters().Length == args.Length).ToList();
        if (candidates.Count == 0)
            throw new MissingMethodException($"AGV has no public method {method} with {args.Length} argument(s).");
        Exception last = null;
        foreach (var m in candidates)
        {
            object[] values;
            try
            {
                values = m.GetParameters().Select((p, i) => ConvertArgument(args[i], p.ParameterType)).ToArray();
            }
            catch (FormatException e) { last = e; continue; }
            object target = m.IsStatic ? null : Script;
            Console.WriteLine($"[host] AGV.{method}({string.Join(", ", args)})");
            object result = null;
            Task queued = ClumsyDance.SimpleAgvInterface.Track("AGV." + method, () => result = m.Invoke(target, values));
            if (result is Task task) task.GetAwaiter().GetResult();
            if (wait)
            {
                ClumsyDance.SimpleAgvInterface.WaitIdle();
                queued.GetAwaiter().GetResult();
            }
            return result is Task ? null : result;
        }
        throw last ?? new ArgumentException("arguments do not fit " + method);
    }

    internal static object ConvertArgument(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(bool))
            return text is "1" or "true" or "True" ? true
                : text is "0" or "false" or "False" ? false
                : throw new FormatException(text);
        if (type.IsEnum) return Enum.Parse(type, text);
        // An array (e.g. AckermannGo's params float[] typeInfo) is given comma-separated.
        if (type.IsArray)
        {
            string[] items = text.Length == 0 ? [] : text.Split(',');
            var array = Array.CreateInstance(type.GetElementType(), items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(ConvertArgument(items[i], type.GetElementType()), i);
            return array;
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>Pose and the plug-in's status fields, printed when a job has ended.</summary>
    public void PrintState()
    {
        var l = ClumsyCore.Interfaces.DetourInterface.lastLocation;
        if (l != null)
            Console.WriteLine(FormattableString.Invariant($"[host] pose x={l.x:F1} mm y={l.y:F1} mm th={l.th:F2} deg"));
        Console.WriteLine(FormattableString.Invariant(
            $"[host] module angles (layout order) {string.Join(" ", Simulator.Chassis.GetSteerWheels().Select(w => $"{w.ReadAngle():F1}"))} deg; OpenChargeByClumsy = {Pilot.OpenChargeByClumsy}"));
        foreach (var f in Pilot.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                     .Where(f => f.GetCustomAttribute<FieldMemberAttribute>() != null && f.FieldType == typeof(string)))
            Console.WriteLine($"[host] {f.Name} = {f.GetValue(Pilot)}");
        // The plug-in's outputs to the lower layer that changed since StandardInit.
        foreach (var f in UpperIo().Where(f => !Equals(f.GetValue(Pilot), _upperAtStart[f])))
            Console.WriteLine($"[host] {f.Name}: {_upperAtStart[f]} -> {f.GetValue(Pilot)}");
    }

    public void Dispose()
    {
        Simulator.Stop();
        Layout.StopSensors();
    }
}
