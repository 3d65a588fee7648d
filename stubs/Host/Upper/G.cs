// Stand-in for the upper host's ClumsyCore.G (process clock).
namespace ClumsyCore
{
    public static class G
    {
        public static readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
    }
}
