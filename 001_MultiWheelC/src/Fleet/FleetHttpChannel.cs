/*
 * Carries fleet messages both ways over HTTP. Start binds a TcpListener and runs an accept loop in
 * the background. Each accepted connection gets its own task, which reads request headers and a
 * body, passes POST bodies to the receive callback and writes back a raw HTTP/1.1 response.
 * ExchangeAsync uses an HttpClient to POST to the peer. The volatile _running flag is shared by
 * all loops. Dispose clears it, stops the listener and closes every tracked connection, which
 * unblocks the pending accept and reads. A failure of the accept loop while running clears the
 * flag and raises Faulted once.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace MultiWheelC.Fleet;

/// <summary>
/// The fleet link over HTTP: this vehicle listens on its own address and answers each POST body
/// with the receive callback's reply; ExchangeAsync POSTs to the peer's address and returns the
/// reply body. Both addresses are base URLs such as http://127.0.0.1:18080/. The listening side is
/// a plain HTTP/1.1 responder on a TCP listener (keep-alive, Content-Length bodies).
/// </summary>
public sealed class FleetHttpChannel : IFleetChannel
{
    /// <summary>
    /// ReadHeader throws once a header grows past this many bytes without reaching its blank line.
    /// </summary>
    private const int MaximumHeaderBytes = 16 * 1024;
    /// <summary>
    /// A larger Content-Length is rejected and ends the connection.
    /// </summary>
    private const int MaximumBodyBytes = 1024 * 1024;
    private readonly HttpClient _client;
    private readonly object _sync = new();
    /// <summary>
    /// Used as a concurrent set of open connections; the byte values are unused. Dispose walks it
    /// to close sockets that may be blocked in a read.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, byte> _connections = new();
    private TcpListener? _listener;
    private Task? _loop;
    /// <summary>
    /// Volatile because the accept and connection tasks read it without taking _sync.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;

    public FleetHttpChannel(string localAddress, string peerAddress, int timeoutMilliseconds)
    {
        // A zero or negative timeout is rejected before any resource is created.
        if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
        LocalAddress = ToBase(localAddress, nameof(localAddress));
        PeerAddress = ToBase(peerAddress, nameof(peerAddress));
        // The timeout covers each whole ExchangeAsync request.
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
            // Start may run once per instance; a second call throws.
            if (_running) throw new InvalidOperationException("车队HTTP通道已启动。");
            // A host name other than an IP address listens on every interface.
            var listener = new TcpListener(IPAddress.TryParse(LocalAddress.Host, out IPAddress? ip) ? ip : IPAddress.Any,
                LocalAddress.Port);
            // If binding fails here, for example because the port is already in use, the exception
            // leaves _running false and _listener unset.
            listener.Start();
            _listener = listener;
            _running = true;
            // The accept loop runs on the thread pool, and Start returns without waiting for it.
            _loop = Task.Run(() => ServeAsync(listener, receive));
        }
    }

    public async Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Exchanging is allowed only while the channel runs, that is after Start and before
        // Dispose or a fault.
        if (!_running) throw new InvalidOperationException("车队HTTP通道尚未启动。");
        using var content = new ByteArrayContent(payload);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        try
        {
            // A non-success status from the peer, such as 500 when its receive callback threw,
            // becomes an HttpRequestException.
            using var response = await _client.PostAsync(PeerAddress, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException error) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's own timeout surfaces as TaskCanceledException while the caller's token
            // is not cancelled, and is turned into TimeoutException here. A cancellation by the
            // caller propagates unchanged.
            throw new TimeoutException($"车队HTTP请求超时：{PeerAddress}", error);
        }
    }

    private async Task ServeAsync(TcpListener listener, Func<byte[], byte[]> receive)
    {
        try
        {
            // The flag is checked only between accepts. A pending accept ends when Dispose stops
            // the listener.
            while (_running)
            {
                TcpClient connection = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                // Registered before its serving task starts, so Dispose can close it even while it
                // is still being served.
                _connections[connection] = 0;
                // Not awaited; Serve handles its own errors and always removes and disposes the
                // connection.
                _ = Task.Run(() => Serve(connection, receive));
            }
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // Stopping the listener ends the accept; anything else while running is a fault.
            if (_running)
            {
                // Cleared first so the fault is raised only once and the connection loops stop
                // after their current request.
                _running = false;
                Faulted?.Invoke(error);
            }
        }
    }

    /// <summary>Answers the requests of one connection in turn until the peer closes it.</summary>
    private void Serve(TcpClient connection, Func<byte[], byte[]> receive)
    {
        try
        {
            // Small replies go out at once instead of waiting to be coalesced.
            connection.NoDelay = true;
            using var stream = new BufferedStream(connection.GetStream());
            // Ends when the peer closes cleanly between requests (null header) or when the channel
            // stops.
            while (_running && ReadHeader(stream) is string header)
            {
                // The first line is the request line; the rest are headers.
                string[] lines = header.Split("\r\n");
                // A request without Content-Length has an empty body.
                int length = 0;
                bool close = false;
                foreach (string line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    string name = line[..colon].Trim(), value = line[(colon + 1)..].Trim();
                    // For example, "Content-Length: 2000000" exceeds the 1 MiB cap, and a
                    // non-number also fails. Either throws InvalidDataException, which ends the
                    // connection without any reply.
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                        && (!int.TryParse(value, out length) || length < 0 || length > MaximumBodyBytes))
                        throw new InvalidDataException("车队HTTP请求长度无效。");
                    if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                        && value.Equals("close", StringComparison.OrdinalIgnoreCase))
                        close = true;
                }
                // The body is read even for non-POST requests, so the next request starts at the
                // right place in the stream.
                var body = new byte[length];
                // If the peer closes in mid-body, this throws an IOException, which only ends this
                // connection.
                stream.ReadExactly(body);
                string status = "200 OK";
                byte[] reply;
                // Only the method is checked; the request path is ignored.
                if (!lines[0].StartsWith("POST ", StringComparison.Ordinal))
                {
                    status = "405 Method Not Allowed";
                    reply = Array.Empty<byte>();
                }
                else
                {
                    // A null reply is sent as an empty body with 200.
                    try { reply = receive(body) ?? Array.Empty<byte>(); }
                    catch (Exception)
                    {
                        // The peer sees the failure as an error status and reports it on its side.
                        status = "500 Internal Server Error";
                        reply = Array.Empty<byte>();
                    }
                }
                // The response repeats "Connection: close" when the request asked for it, and then
                // the loop ends.
                stream.Write(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status}\r\nContent-Type: application/octet-stream\r\nContent-Length: {reply.Length}\r\n" +
                    (close ? "Connection: close\r\n" : "") + "\r\n"));
                stream.Write(reply);
                // Flushing sends the whole reply before the next request is read.
                stream.Flush();
                if (close) break;
            }
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException or InvalidDataException)
        {
            // A broken or malformed connection ends only itself; the peer retries on a new one.
        }
        finally
        {
            _connections.TryRemove(connection, out _);
            connection.Dispose();
        }
    }

    /// <summary>The request line and headers up to the blank line; null when the peer closed the connection.</summary>
    private static string? ReadHeader(Stream stream)
    {
        var bytes = new List<byte>(256);
        while (true)
        {
            // Reads byte by byte from the BufferedStream, so body bytes that follow the header
            // stay buffered for ReadExactly.
            int next = stream.ReadByte();
            if (next < 0)
            {
                // End of stream before any byte means the peer closed between requests; end of
                // stream in mid-header throws.
                if (bytes.Count == 0) return null;
                throw new EndOfStreamException("车队HTTP请求头不完整。");
            }
            bytes.Add((byte)next);
            int n = bytes.Count;
            // The header ends at CR LF CR LF, and the returned text excludes these four bytes:
            // "POST / HTTP/1.1\r\nContent-Length: 3\r\n\r\n" yields "POST /
            // HTTP/1.1\r\nContent-Length: 3".
            if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                return Encoding.ASCII.GetString(bytes.ToArray(), 0, n - 4);
            // The terminator check comes first, so the cap applies only while no blank line has
            // been found yet.
            if (n > MaximumHeaderBytes) throw new InvalidDataException("车队HTTP请求头过长。");
        }
    }

    public void Dispose()
    {
        TcpListener? listener;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            // Cleared under the lock so Start cannot run after this, and loops stop at their next
            // check.
            _running = false;
            listener = _listener;
            _listener = null;
        }
        // Stopping the listener makes the pending accept throw; ServeAsync treats that as a normal
        // stop because _running is already false.
        try { listener?.Stop(); } catch (Exception) { }
        // Closing the sockets breaks reads blocked in Serve, whose finally blocks then remove the
        // entries.
        foreach (TcpClient connection in _connections.Keys) connection.Dispose();
        _client.Dispose();
    }

    private static Uri ToBase(string address, string name)
    {
        // Only absolute http addresses are accepted; https and relative addresses throw.
        if (string.IsNullOrWhiteSpace(address) || !Uri.TryCreate(address.Trim(), UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("车队地址须为 http:// 开头的绝对地址。", name);
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri + "/");
    }
}
