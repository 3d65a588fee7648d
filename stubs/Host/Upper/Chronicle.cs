// Stand-in for the upper host's Foundation.Chronicle (log and toast channel): prints to standard output.
namespace Foundation
{
    public static class Chronicle
    {
        private static readonly object Sync = new();

        public static void Toast(string message, string channel)
        {
            lock (Sync) Console.WriteLine($"[toast:{channel}] {message}");
        }

        public static void Log(string message)
        {
            lock (Sync) Console.WriteLine($"[log] {message}");
        }
    }
}
