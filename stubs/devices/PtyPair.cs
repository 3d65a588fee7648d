// Stand-in wiring for the cart's RS-485 links: a pty pair made by Debian's socat. The cart opens CartEnd (a link
// named by the cart's port-name parameter); the device stand-in opens DeviceEnd (CartEnd + ".dev").
using System.Diagnostics;
using System.IO.Ports;

namespace Devices;

public sealed class PtyPair : IDisposable
{
    private readonly Process socat;

    public PtyPair(string cartEnd)
    {
        CartEnd = Path.GetFullPath(cartEnd);
        DeviceEnd = CartEnd + ".dev";
        Directory.CreateDirectory(Path.GetDirectoryName(CartEnd));
        foreach (var link in new[] { CartEnd, DeviceEnd }) if (File.Exists(link) || Directory.Exists(link)) File.Delete(link);
        var start = new ProcessStartInfo("socat", $"pty,raw,echo=0,link={CartEnd} pty,raw,echo=0,link={DeviceEnd}")
            { RedirectStandardError = true, UseShellExecute = false };
        socat = Process.Start(start) ?? throw new InvalidOperationException("socat did not start");
        var deadline = Stopwatch.StartNew();
        while (!(File.Exists(CartEnd) && File.Exists(DeviceEnd)))
        {
            if (socat.HasExited || deadline.ElapsedMilliseconds > 5000)
                throw new IOException("socat made no pty pair: " + (socat.HasExited ? socat.StandardError.ReadToEnd() : "timeout"));
            Thread.Sleep(20);
        }
    }

    public string CartEnd { get; }
    public string DeviceEnd { get; }

    public SerialPort OpenDeviceEnd(int baudRate)
    {
        var port = new SerialPort(DeviceEnd, baudRate, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
        port.Open();
        return port;
    }

    public void Dispose()
    {
        if (!socat.HasExited) { socat.Kill(); socat.WaitForExit(2000); }
        socat.Dispose();
    }
}
