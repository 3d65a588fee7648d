// Stand-in for the upper host's ClumsyCore.PicoHttpServer: keeps the registered GET handlers and, once
// Start(port) is called, serves them over HTTP on 127.0.0.1 (404 for an unknown path, 500 when a handler throws).
// Hook: PicoHttpServer.Handlers (path -> handler), callable by the PilotHost program.
namespace ClumsyCore
{
    public static class PicoHttpServer
    {
        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Func<string>> Handlers = new();
        private static System.Net.HttpListener _listener;

        public static void AddGetHandler(string path, Func<string> handler) => Handlers[path] = handler;

        /// <summary>Serves the handlers at http://127.0.0.1:PORT/ until the process ends; a second call does nothing.</summary>
        public static void Start(int port)
        {
            if (_listener != null) return;
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _listener = listener;
            new Thread(() =>
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    string body;
                    try { body = Handlers.TryGetValue(context.Request.Url.AbsolutePath, out var handler) ? handler() : null; }
                    catch (Exception e) { (context.Response.StatusCode, body) = (500, e.Message); }
                    if (body == null) (context.Response.StatusCode, body) = (404, "not found");
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    context.Response.ContentLength64 = bytes.Length;
                    try { context.Response.OutputStream.Write(bytes); context.Response.Close(); }
                    catch (System.Net.HttpListenerException) { } // the client has gone
                }
            }) { IsBackground = true, Name = "PicoHttpServer" }.Start();
        }
    }
}
