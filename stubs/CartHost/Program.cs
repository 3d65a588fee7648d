// Stand-in for the lower "cart" host program (see README.md, "CartHost (004)"): the console front end of CartRuntime.
// Usage: CartHost [--params FILE] [--cart TYPE] [--workdir DIR] [--script FILE] [COMMAND ...]
// Commands (on the command line or one per script line; '#' starts a comment):
//   set FIELD=VALUE       cart field, e.g. an [AsUpperIO] input        remote on|off     open/close the manual controller
//   remote ITEM.M=VALUE   manual controller item, e.g. SpeedPad.y=0.5  press NAME        [IOObjectUtility] button
//   wait MS               run the scan loop                            print F[,F...]    print fields
//   joined MS             run the scan loop until the next joined upper host has left (at most MS)
//   print lower|upper|monitor|params   print all fields of that kind; print remote: the manual controller's status   feed NAME         print a DObject feed's post count
using CartActivator;
using CartHost;
using FundamentalLib;
using Newtonsoft.Json.Linq;

string paramsPath = Path.Combine(AppContext.BaseDirectory, "params.json");
string cartName = null, workdir = Path.Combine(AppContext.BaseDirectory, "run"), script = null;
var commands = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--params": paramsPath = Path.GetFullPath(args[++i]); break;
        case "--cart": cartName = args[++i]; break;
        case "--workdir": workdir = Path.GetFullPath(args[++i]); break;
        case "--script": script = Path.GetFullPath(args[++i]); break;
        default: commands.Add(args[i]); break;
    }
}
var tokens = new List<string>();
if (script != null)
    foreach (var line in File.ReadAllLines(script))
        tokens.AddRange(line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
tokens.AddRange(commands);

// ChassisInit reads ../chassis.json against the working directory; the default puts it at the program's own chassis.json.
Directory.CreateDirectory(workdir);
Directory.SetCurrentDirectory(workdir);
var cartType = CartRuntime.FindCartType(typeof(MedullaAdapter.ParkingCartDefinition).Assembly, cartName);
Console.WriteLine($"[host] cart {cartType.Name}, params {paramsPath}, working directory {workdir}");
using var runtime = new CartRuntime(cartType);
var hostParams = File.Exists(paramsPath) ? JObject.Parse(File.ReadAllText(paramsPath)) : new JObject();
// "PilotLinkPort": the 127.0.0.1 port the upper host (PilotHost) joins on, see README "Joined hosts"; absent = runs alone.
hostParams.Remove("PilotLinkPort", out var pilotLinkPort);
runtime.ApplyInitParams(hostParams);
runtime.Initialize();
if (pilotLinkPort != null) runtime.Link = new PilotLink((MDCSToolBox.Medulla.Chassis.MultiWheel.MultiWheelCartDefinition)runtime.Cart, pilotLinkPort.Value<int>());

for (int i = 0; i < tokens.Count; i++)
{
    string command = tokens[i], argument = i + 1 < tokens.Count ? tokens[i + 1] : "";
    try
    {
        switch (command)
        {
            case "set": Assign(argument, runtime.Set); i++; break;
            case "remote" when argument is "on" or "off": runtime.ManualControllerOpen = argument == "on"; i++; break;
            case "remote": Assign(argument, runtime.SetControl); i++; break;
            case "press": runtime.Press(argument); Console.WriteLine($"[host] pressed {argument}"); i++; break;
            case "wait": runtime.Run(int.Parse(argument)); i++; break;
            case "joined": // scan until the joined upper host has come and gone, at most MS (README "Joined hosts")
                for (long end = Environment.TickCount64 + int.Parse(argument), sessions = runtime.Link?.Sessions ?? -1;
                     Environment.TickCount64 < end && runtime.Link?.Sessions == sessions;) runtime.Run(100);
                i++; break;
            case "feed":
                Console.WriteLine($"{argument}.PostCount = {DObject.Find(argument)?.PostCount ?? 0}"); i++; break;
            case "print":
                var names = argument switch
                {
                    "lower" => runtime.FieldsWith(typeof(AsLowerIO)),
                    "upper" => runtime.FieldsWith(typeof(AsUpperIO)),
                    "monitor" => runtime.FieldsWith(typeof(IOObjectMonitor)),
                    "params" => runtime.FieldsWith(typeof(AsInitParam)),
                    "remote" => Array.Empty<string>(),
                    _ => argument.Split(',', StringSplitOptions.RemoveEmptyEntries),
                };
                if (argument == "remote") Console.WriteLine($"remote.statusText = {runtime.ManualControllerStatus}");
                foreach (var name in names) Console.WriteLine($"{name} = {runtime.Format(name)}");
                i++;
                break;
            case "quit": i = tokens.Count; break;
            default: Console.WriteLine($"[host] unknown command {command}"); break;
        }
    }
    // Only commands with an argument throw, before their i++: skip the argument so it is not run as a command.
    catch (Exception ex) { Console.WriteLine($"[host] {command} {argument}: {ex.GetBaseException().Message}"); i++; }
}
Console.WriteLine("[host] shutdown");
runtime.Link?.Dispose();
runtime.Dispose();
Console.WriteLine($"HardwareCommunicationStatus = {runtime.Format("HardwareCommunicationStatus")}");

static void Assign(string text, Action<string, string> set)
{
    int eq = text.IndexOf('=');
    if (eq <= 0) throw new ArgumentException($"expected NAME=VALUE, got {text}");
    set(text[..eq], text[(eq + 1)..]);
}
