using System.Net;
using System.Net.Http.Headers;

namespace MultiWheelC.Fleet;

/// <summary>
/// The fleet link over HTTP: this vehicle listens on its own address and answers each POST body
/// with the receive callback's reply; ExchangeAsync POSTs to the peer's address and returns the
/// reply body. Both addresses are base URLs such as http://127.0.0.1:18080/.
/// </summary>
public sealed class FleetHttpChannel : IFleetChannel
{
    private readonly HttpClient _client;
    private readonly object _sync = new();
    private HttpListener? _listener;
    private Task? _loop;
    private volatile bool _running;
    private bool _disposed;

    public FleetHttpChannel(string localAddress, string peerAddress, int timeoutMilliseconds)
    {
        if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
        LocalAddress = ToBase(localAddress, nameof(localAddress));
        PeerAddress = ToBase(peerAddress, nameof(peerAddress));
        _client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds) };
        Description = $"HTTP {LocalAddress} ↔ {PeerAddress}";
    }

    public Uri LocalAddress { get; }
    public Uri PeerAddress { get; }
    public string Description { get; }
    public bool IsRunning => _running;
    public event Action<Exception>? Faulted;

    public void Start(Func<byte[], byte[]> receive)
    {
        ArgumentNullException.ThrowIfNull(receive);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_running) throw new InvalidOperationException("车队HTTP通道已启动。");
            var listener = new HttpListener();
            listener.Prefixes.Add(LocalAddress.ToString());
            listener.Start();
            _listener = listener;
            _running = true;
            _loop = Task.Run(() => ServeAsync(listener, receive));
        }
    }

    public async Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (!_running) throw new InvalidOperationException("车队HTTP通道尚未启动。");
        using var content = new ByteArrayContent(payload);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        try
        {
            using var response = await _client.PostAsync(PeerAddress, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException error) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"车队HTTP请求超时：{PeerAddress}", error);
        }
    }

    private async Task ServeAsync(HttpListener listener, Func<byte[], byte[]> receive)
    {
        try
        {
            while (_running)
            {
                HttpListenerContext context = await listener.GetContextAsync().ConfigureAwait(false);
                _ = Task.Run(() => Answer(context, receive));
            }
        }
        catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException)
        {
            // Stopping the listener ends GetContextAsync; anything else while running is a fault.
            if (_running)
            {
                _running = false;
                Faulted?.Invoke(error);
            }
        }
    }

    private static void Answer(HttpListenerContext context, Func<byte[], byte[]> receive)
    {
        var response = context.Response;
        try
        {
            using var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            byte[] reply = receive(body.ToArray()) ?? Array.Empty<byte>();
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = reply.Length;
            response.OutputStream.Write(reply, 0, reply.Length);
        }
        catch (Exception)
        {
            // The peer sees the failure as an error status and reports it on its side.
            response.StatusCode = (int)HttpStatusCode.InternalServerError;
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose()
    {
        HttpListener? listener;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _running = false;
            listener = _listener;
            _listener = null;
        }
        try { listener?.Close(); } catch (Exception) { }
        _client.Dispose();
    }

    private static Uri ToBase(string address, string name)
    {
        if (string.IsNullOrWhiteSpace(address) || !Uri.TryCreate(address.Trim(), UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("车队地址须为 http:// 开头的绝对地址。", name);
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri + "/");
    }
}
