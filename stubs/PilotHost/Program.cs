// Stand-in for the upper host program that loads the pilot plug-in (001_MultiWheelC). It plays the host
// around the plug-in: `list` prints the movement tests, `run "<name>"` runs one, `agv <Method> [args]`
// calls an AGV script method the way the upper scheduler would. The chassis is a plain kinematic
// simulation (ChassisSimulator); see README.md, "Stand-ins".
using System.Runtime.InteropServices;

namespace PilotHost;

public static class Program
{
    const string Usage =
        "usage: PilotHost [--config FILE] [--layout FILE] [--hold SECONDS] list\n" +
        "       PilotHost [--config FILE] [--layout FILE] run \"<test name>\"\n" +
        "       PilotHost [--config FILE] [--layout FILE] agv <Method> [args...]\n" +
        "       PilotHost [--config FILE] [--layout FILE] [--car N] serve [SECONDS]   (stays up, e.g. as the fleet peer)\n" +
        "       PilotHost [--config FILE] [--layout FILE] press <component> <method> [SECONDS]   (a layout component's button)";

    /// <summary>
    /// The process ends when the job has ended, even though the plug-in leaves foreground threads
    /// running (the host would keep running them).
    /// </summary>
    public static int Main(string[] args)
    {
        int code = Execute(args);
        Console.Out.Flush();
        Environment.Exit(code);
        return code;
    }

    static int Execute(string[] args)
    {
        string configPath = Path.Combine(AppContext.BaseDirectory, "pilot-config.json");
        string layoutPath = Path.Combine(AppContext.BaseDirectory, "layout.json");
        var rest = new List<string>();
        // The real host keeps running after a job returns; --hold keeps this one (and the work the
        // job left running, e.g. EM闭环测试's session) alive that long, or until Ctrl-C.
        double holdSeconds = 0;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config" && i + 1 < args.Length) configPath = args[++i];
            else if (args[i] == "--layout" && i + 1 < args.Length) layoutPath = args[++i];
            else if (args[i] == "--car" && i + 1 < args.Length) HostRuntime.CarNumOverride = int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
            else if (args[i] == "--hold" && i + 1 < args.Length) holdSeconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
            else rest.Add(args[i]);
        }
        if (rest.Count == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        switch (rest[0])
        {
            case "list":
                foreach (var (name, type) in HostRuntime.ListTests())
                    Console.WriteLine($"{name}\t({type.Name})");
                return 0;
            case "run" when rest.Count >= 2:
            {
                var test = HostRuntime.FindTest(rest[1]);
                if (test == null)
                {
                    Console.Error.WriteLine($"no movement test named \"{rest[1]}\"; see `list`.");
                    return 2;
                }
                using var host = HostRuntime.Start(configPath, layoutPath);
                using var stop = new CancellationTokenSource();
                using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx =>
                {
                    ctx.Cancel = true;
                    Console.WriteLine("[host] Ctrl-C: TestStop()");
                    stop.Cancel();
                });
                // Further arguments FIELD=VALUE set the test's public fields, as the host's property
                // grid does before Test().
                var instance = (ClumsyCore.Pilot.MovementTest)Activator.CreateInstance(test);
                foreach (var assignment in rest.Skip(2))
                {
                    var parts = assignment.Split('=', 2);
                    var field = test.GetField(parts[0]) ?? throw new ArgumentException($"{test.Name} has no field {parts[0]}");
                    field.SetValue(instance, HostRuntime.ConvertArgument(parts.Length > 1 ? parts[1] : "", field.FieldType));
                }
                bool ok = host.RunTest(instance, stop.Token);
                if (holdSeconds > 0 && !stop.IsCancellationRequested)
                {
                    Console.WriteLine($"[host] holding {holdSeconds} s (Ctrl-C ends the hold)");
                    stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(holdSeconds));
                }
                host.PrintState();
                return ok ? 0 : 1;
            }
            case "agv" when rest.Count >= 2:
            {
                using var host = HostRuntime.Start(configPath, layoutPath);
                object result;
                try { result = host.InvokeAgv(rest[1], rest.Skip(2).ToArray()); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[host] AGV.{rest[1]} failed: {(e.InnerException ?? e).Message}");
                    return 1;
                }
                if (result != null) Console.WriteLine($"[host] AGV.{rest[1]} returned {result}");
                host.PrintState();
                return 0;
            }
            case "press" when rest.Count >= 3:
            {
                // A [MethodMember] button of a layout component, pressed after SECONDS (default 1)
                // of sensor data; its status is printed before and after.
                using var host = HostRuntime.Start(configPath, layoutPath);
                var component = ClumsyCore.Configuration.conf.layout.FindByName<ClumsyCore.LayoutDefinition.Component>(rest[1]);
                var method = component?.GetType().GetMethod(rest[2], Type.EmptyTypes);
                if (method?.GetCustomAttributes(typeof(ClumsyCore.MethodMemberAttribute), true).Length is not > 0)
                {
                    Console.Error.WriteLine($"no layout component \"{rest[1]}\" with a button {rest[2]}()");
                    return 2;
                }
                Thread.Sleep(TimeSpan.FromSeconds(rest.Count >= 4 ? double.Parse(rest[3], System.Globalization.CultureInfo.InvariantCulture) : 1));
                Console.WriteLine($"[host] {rest[1]} status: {Newtonsoft.Json.JsonConvert.SerializeObject(component.getStatus())}");
                method.Invoke(component, null);
                Console.WriteLine($"[host] pressed {rest[1]}.{rest[2]}(); status: {Newtonsoft.Json.JsonConvert.SerializeObject(component.getStatus())}");
                Thread.Sleep(500);
                Console.WriteLine($"[host] {rest[1]} status 0.5 s later: {Newtonsoft.Json.JsonConvert.SerializeObject(component.getStatus())}");
                host.PrintState();
                return 0;
            }
            case "serve":
            {
                // The host with nothing to run: the pilot's own background work (e.g. the automatic
                // fleet standby) keeps going until SECONDS have passed or Ctrl-C.
                using var host = HostRuntime.Start(configPath, layoutPath);
                using var stop = new CancellationTokenSource();
                using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; stop.Cancel(); });
                double seconds = rest.Count >= 2 ? double.Parse(rest[1], System.Globalization.CultureInfo.InvariantCulture) : -1;
                Console.WriteLine("[host] serving" + (seconds >= 0 ? $" {seconds} s" : "") + " (Ctrl-C ends)");
                stop.Token.WaitHandle.WaitOne(seconds >= 0 ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan);
                host.PrintState();
                return 0;
            }
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }
}
