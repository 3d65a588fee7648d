// Stand-in for the upper host program that loads the pilot plug-in (001_MultiWheelC). It plays the host
// around the plug-in: `list` prints the movement tests, `run "<name>"` runs one, `agv <Method> [args]`
// calls an AGV script method the way the upper scheduler would. The chassis is a plain kinematic
// simulation (ChassisSimulator); see README.md, "Stand-ins".
using System.Runtime.InteropServices;

namespace PilotHost;

public static class Program
{
    const string Usage =
        "usage: PilotHost [--config FILE] [--layout FILE] list\n" +
        "       PilotHost [--config FILE] [--layout FILE] run \"<test name>\"\n" +
        "       PilotHost [--config FILE] [--layout FILE] agv <Method> [args...]";

    public static int Main(string[] args)
    {
        string configPath = Path.Combine(AppContext.BaseDirectory, "pilot-config.json");
        string layoutPath = Path.Combine(AppContext.BaseDirectory, "layout.json");
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config" && i + 1 < args.Length) configPath = args[++i];
            else if (args[i] == "--layout" && i + 1 < args.Length) layoutPath = args[++i];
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
            case "run" when rest.Count == 2:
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
                bool ok = host.RunTest(test, stop.Token);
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
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }
}
