// Stand-in for the upper host's ClumsyCore.PicoHttpServer: keeps the registered GET handlers (no server runs).
// Hook: PicoHttpServer.Handlers (path -> handler), callable by the PilotHost program.
namespace ClumsyCore
{
    public static class PicoHttpServer
    {
        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Func<string>> Handlers = new();

        public static void AddGetHandler(string path, Func<string> handler) => Handlers[path] = handler;
    }
}
