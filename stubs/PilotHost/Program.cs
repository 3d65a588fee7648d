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
        "       PilotHost [--config FILE] [--layout FILE] press <component> <method> [SECONDS]   (a layout component's button)\n" +
        "       PilotHost [--config FILE] [--layout FILE] --script FILE   (run/agv/press/stations/wait lines in one host; '&' = don't wait)";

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
        string script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config" && i + 1 < args.Length) configPath = args[++i];
            else if (args[i] == "--layout" && i + 1 < args.Length) layoutPath = args[++i];
            else if (args[i] == "--car" && i + 1 < args.Length) HostRuntime.CarNumOverride = int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
            else if (args[i] == "--hold" && i + 1 < args.Length) holdSeconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
            else if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
            else rest.Add(args[i]);
        }
        if (script != null) return RunScript(configPath, layoutPath, File.ReadAllLines(script));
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
                Func<ClumsyCore.Pilot.MovementTest> create;
                try { create = TestFactory(rest.Skip(1).ToList()); }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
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
                bool ok = host.RunTest(create(), stop.Token);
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
                bool ok = Agv(host, rest.Skip(1).ToList());
                host.PrintState();
                return ok ? 0 : 1;
            }
            case "press" when rest.Count >= 3:
            {
                // A layout component's button, pressed after SECONDS (default 1) of sensor data.
                using var host = HostRuntime.Start(configPath, layoutPath);
                Thread.Sleep(TimeSpan.FromSeconds(rest.Count >= 4 ? double.Parse(rest[3], System.Globalization.CultureInfo.InvariantCulture) : 1));
                if (!Press(rest[1], rest[2])) return 2;
                Thread.Sleep(500);
                Console.WriteLine($"[host] {rest[1]} status 0.5 s later: {Newtonsoft.Json.JsonConvert.SerializeObject(ClumsyCore.Configuration.conf.layout.FindByName<ClumsyCore.LayoutDefinition.Component>(rest[1]).getStatus())}");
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

    /// <summary>
    /// `run "<name>" FIELD=VALUE…`: the test found and its public fields' values read now, so a bad name or
    /// field stops before the host starts; the factory creates the test with those fields set, as the host's
    /// property grid does before Test().
    /// </summary>
    static Func<ClumsyCore.Pilot.MovementTest> TestFactory(List<string> words)
    {
        var test = HostRuntime.FindTest(words[0]) ?? throw new ArgumentException($"no movement test named \"{words[0]}\"; see `list`.");
        var values = words.Skip(1).Select(a => a.Split('=', 2)).Select(p =>
        {
            var field = test.GetField(p[0]) ?? throw new ArgumentException($"{test.Name} has no field {p[0]}");
            return (field, value: HostRuntime.ConvertArgument(p.Length > 1 ? p[1] : "", field.FieldType));
        }).ToList();
        return () =>
        {
            var instance = (ClumsyCore.Pilot.MovementTest)Activator.CreateInstance(test);
            foreach (var (field, value) in values) field.SetValue(instance, value);
            return instance;
        };
    }

    /// <summary>
    /// `agv <Method> [args…]` on the host's script object; false when the call or (with <paramref name="wait"/>:
    /// waiting until the host queue is idle) a phase it queued failed.
    /// </summary>
    static bool Agv(HostRuntime host, List<string> words, bool wait = true)
    {
        object result;
        try { result = host.InvokeAgv(words[0], words.Skip(1).ToArray(), wait); }
        catch (Exception e)
        {
            Console.WriteLine($"[host] AGV.{words[0]} failed: {((e as System.Reflection.TargetInvocationException)?.InnerException ?? e).Message}");
            return false;
        }
        Console.WriteLine($"[host] AGV.{words[0]} " + (result != null ? $"returned {result}" : wait ? "done" : "queued"));
        return true;
    }

    /// <summary>A [MethodMember] button of a layout component, its status printed before and after; false when there is none.</summary>
    static bool Press(string name, string button)
    {
        var component = ClumsyCore.Configuration.conf.layout.FindByName<ClumsyCore.LayoutDefinition.Component>(name);
        var method = component?.GetType().GetMethod(button, Type.EmptyTypes);
        if (method?.GetCustomAttributes(typeof(ClumsyCore.MethodMemberAttribute), true).Length is not > 0)
        {
            Console.Error.WriteLine($"no layout component \"{name}\" with a button {button}()");
            return false;
        }
        Console.WriteLine($"[host] {name} status: {Newtonsoft.Json.JsonConvert.SerializeObject(component.getStatus())}");
        method.Invoke(component, null);
        Console.WriteLine($"[host] pressed {name}.{button}(); status: {Newtonsoft.Json.JsonConvert.SerializeObject(component.getStatus())}");
        return true;
    }

    /// <summary>
    /// `--script FILE`: one host and one AGV script object for all lines, as the real host keeps running. One
    /// command a line ('#' starts a comment): run "<name>" [FIELD=VALUE…], agv <Method> [args…], press
    /// <component> <method>, stations <id,id…> (the scheduler's early-finish stations for the script:
    /// AckermannTaskForEarlyFinish), wait MS. A line ending in '&' starts its job and goes on at once; an `agv` call
    /// is made on the script's thread, so the calls keep the script's order, and without '&' the script goes on
    /// once the host queue is idle. At the end the script waits for the jobs it started and the host queue.
    /// Ctrl-C calls TestStop() of the running tests.
    /// </summary>
    static int RunScript(string configPath, string layoutPath, string[] lines)
    {
        using var host = HostRuntime.Start(configPath, layoutPath);
        using var stop = new CancellationTokenSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; stop.Cancel(); });
        var started = new List<Thread>();
        int failedBefore = ClumsyDance.SimpleAgvInterface.FailedPhases;
        bool ok = true;
        foreach (var line in lines)
        {
            var words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) continue;
            bool background = words[^1] == "&";
            if (background) words.RemoveAt(words.Count - 1);
            Console.WriteLine("[script] " + string.Join(' ', words) + (background ? " &" : ""));
            Func<bool> job;
            try
            {
                var create = words[0] == "run" ? TestFactory(words.Skip(1).ToList()) : null;
                job = words[0] switch
                {
                    "run" => () => host.RunTest(create(), stop.Token),
                    "agv" => () => Agv(host, words.Skip(1).ToList(), !background),
                    "press" => () => Press(words[1], words[2]),
                    "stations" => () => ((MultiWheelC.PilotDefinition)host.Pilot).AckermannTaskForEarlyFinish(((ClumsyDance.SimpleAgvInterface)host.Script).token, words[1]) != null,
                    "wait" => () => { stop.Token.WaitHandle.WaitOne(int.Parse(words[1])); return true; },
                    _ => throw new ArgumentException("unknown command " + words[0]),
                };
            }
            catch (Exception e)
            {
                Console.WriteLine($"[script] {e.Message}");
                ok = false;
                continue;
            }
            void Run()
            {
                try { if (!job()) ok = false; }
                catch (Exception e) { Console.WriteLine($"[script] {words[0]} failed: {(e.InnerException ?? e).Message}"); ok = false; }
            }
            if (!background || words[0] == "agv") Run();
            else
            {
                started.Add(new Thread(Run) { Name = "script " + words[0] });
                started[^1].Start();
            }
        }
        started.ForEach(t => t.Join());
        ClumsyDance.SimpleAgvInterface.WaitIdle();
        if (ClumsyDance.SimpleAgvInterface.FailedPhases > failedBefore) ok = false;
        host.PrintState();
        return ok ? 0 : 1;
    }
}
