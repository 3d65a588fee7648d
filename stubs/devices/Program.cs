// Stand-in device rack for a cart run (see README.md, "Stand-ins"): the network IO module on 127.0.0.1, and with
// --pty-dir the radio remote (DIR/remote) and the battery (DIR/battery) over socat pty pairs.
// Usage: Devices [--netio-port 1502] [--pty-dir DIR] [--state FILE] [KEY=VALUE ...]
// Keys (also read from the state file, one per line, re-read when it changes):
//   estop=0|1 reset=0|1 wheel1..2=0|1 clamp1..4=0|1      network IO inputs (estop=1 opens the e-stop circuit)
//   remote=on|off rx= ry= lx= (raw 353..1694) sa= sb= sc= sd= (switch position 0..2)
//   voltage= current= soc= soh=                          battery values
using Devices;

int port = 1502;
string ptyDir = null, stateFile = null;
var settings = new List<string>();
for (int i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--netio-port": port = int.Parse(args[++i]); break;
        case "--pty-dir": ptyDir = args[++i]; break;
        case "--state": stateFile = args[++i]; break;
        default: settings.Add(args[i]); break;
    }

using var netio = new NetworkIoModule(port);
netio.Inputs = 0x0001;
ushort lastOutputs = 0xFFFF;
netio.OutputsWritten += outputs =>
{
    if (outputs == lastOutputs) return;
    lastOutputs = outputs;
    Console.WriteLine($"[netio] outputs 0x{outputs:X4}: charge={outputs & 1} red={outputs >> 1 & 1} green={outputs >> 2 & 1} yellow={outputs >> 3 & 1}");
};
Console.WriteLine($"[netio] Modbus-TCP on 127.0.0.1:{netio.Port}");

PtyPair remoteLink = null, batteryLink = null;
RemoteTransmitter remote = null;
BatteryPack battery = null;
if (ptyDir != null)
{
    Directory.CreateDirectory(ptyDir);
    remoteLink = new PtyPair(Path.Combine(ptyDir, "remote"));
    batteryLink = new PtyPair(Path.Combine(ptyDir, "battery"));
    remote = new RemoteTransmitter(remoteLink.OpenDeviceEnd(115200));
    battery = new BatteryPack(batteryLink.OpenDeviceEnd(9600));
    Console.WriteLine($"[serial] remote {remoteLink.CartEnd}, battery {batteryLink.CartEnd}");
}

void Apply(string line)
{
    var parts = line.Split('#')[0].Trim().Split('=', 2);
    if (parts.Length != 2) return;
    string key = parts[0].Trim(), value = parts[1].Trim();
    int bit = key switch { "estop" => 0, "reset" => 1, "wheel1" => 2, "wheel2" => 3, "clamp1" => 4, "clamp2" => 5, "clamp3" => 6, "clamp4" => 7, _ => -1 };
    if (bit >= 0)
    {
        bool on = value is "1" or "on";
        if (bit == 0) on = !on; // the e-stop input is the closed circuit
        netio.Inputs = (ushort)(on ? netio.Inputs | 1 << bit : netio.Inputs & ~(1 << bit));
    }
    else if (remote != null && key is "remote") remote.On = value is "on" or "1";
    else if (remote != null && key is "rx" or "ry" or "lx")
    {
        short raw = short.Parse(value);
        if (key == "rx") remote.RightX = raw; else if (key == "ry") remote.RightY = raw; else remote.LeftX = raw;
    }
    else if (remote != null && key is "sa" or "sb" or "sc" or "sd")
    {
        int position = int.Parse(value);
        if (key == "sa") remote.SA = position; else if (key == "sb") remote.SB = position; else if (key == "sc") remote.SC = position; else remote.SD = position;
    }
    else if (battery != null && key is "voltage" or "current" or "soc" or "soh")
    {
        float number = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        if (key == "voltage") battery.Voltage = number; else if (key == "current") battery.Current = number; else if (key == "soc") battery.Soc = number; else battery.Soh = number;
    }
    else { Console.WriteLine($"[devices] unknown setting {line}"); return; }
    Console.WriteLine($"[devices] {key}={value}");
}

foreach (var setting in settings) Apply(setting);
using var exit = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; exit.Set(); };
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; exit.Set(); });
DateTime stamp = default;
int applied = 0;
while (!exit.Wait(100))
{
    if (stateFile == null || !File.Exists(stateFile) || File.GetLastWriteTimeUtc(stateFile) == stamp) continue;
    stamp = File.GetLastWriteTimeUtc(stateFile);
    var lines = File.ReadAllLines(stateFile);
    if (lines.Length < applied) applied = 0; // rewritten: apply it whole
    foreach (var line in lines[applied..]) Apply(line);
    applied = lines.Length;
}
// A serial port whose socat has ended can block in Dispose for good; the process ends without waiting for it.
Task.Run(() => { remote?.Dispose(); battery?.Dispose(); }).Wait(1000);
remoteLink?.Dispose(); batteryLink?.Dispose();
