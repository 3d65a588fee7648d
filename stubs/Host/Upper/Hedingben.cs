// Stand-in for the upper host's ClumsyCore.Pilot.Hedingben toast helper: prints to standard output.
namespace ClumsyCore.Pilot
{
    public static class Hedingben
    {
        public static void ToastText(string text, string channel = null) => Foundation.Chronicle.Toast(text, channel ?? "Hedingben");
    }
}
