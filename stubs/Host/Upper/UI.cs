// Stand-in for the upper host's ClumsyCore.UI: dialogs read lines from UI.Input (standard input by default), painters draw nothing.
// Hooks: UI.Input / UI.Output (settable text streams).
using System.Numerics;

namespace ClumsyCore
{
    public static class UI
    {
        public static TextReader Input = Console.In;
        public static TextWriter Output = Console.Out;
        private static readonly object Sync = new();
        private static readonly Dictionary<string, DTools.Painter> Painters = new();

        public static DTools.Painter GetPainter(string name, bool flag = false, object arg = null, Types.ClumsyWindowType window = default)
        {
            lock (Painters)
            {
                if (!Painters.TryGetValue(name ?? "", out var painter))
                    Painters[name ?? ""] = painter = new DTools.Painter(name);
                return painter;
            }
        }

        /// <summary>Prints the prompt and default and reads one line: empty = default, end of input = null (cancel).</summary>
        public static string GetInput(string prompt, string defaultValue)
        {
            lock (Sync)
            {
                Output.Write($"{prompt} [{defaultValue}]: ");
                Output.Flush();
                string line = Input.ReadLine();
                if (line == null) { Output.WriteLine(); return null; }
                line = line.Trim();
                return line.Length == 0 ? defaultValue : line;
            }
        }

        /// <summary>Reads a point "x,y" in mm; end of input or an unreadable line = null (cancel).</summary>
        public static PickedPoint GetPoint(string prompt)
        {
            string line = GetInput(prompt + " (x,y mm)", "");
            if (string.IsNullOrWhiteSpace(line)) return null;
            var parts = line.Split(',', ' ', ';').Where(p => p.Length > 0).ToArray();
            if (parts.Length < 2
                || !float.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out float y))
                return null;
            return new PickedPoint { Vector2 = new Vector2(x, y) };
        }

        public static void ShowMessage(string message, bool flag = true)
        {
            lock (Sync) Output.WriteLine("[message] " + message);
        }

        /// <summary>A console read cannot be withdrawn; a pending dialog ends with the next line.</summary>
        public static void CancelUI() { }
    }
}
