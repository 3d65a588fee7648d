/*
 * Runs a framed, full-duplex link to a fleet peer over a serial port or a supplied byte stream.
 * Two long-running loops do the I/O. The reader decodes frames and either matches responses to
 * waiting callers or passes peer requests to the receive callback. The writer drains three
 * outbound sources under one shared lock: queued caller requests, a single replaceable periodic
 * frame, and queued replies to the peer. Any I/O fault moves the whole channel to a failed state:
 * pending work is failed, both loops stop, and the Faulted event fires. The instance must then be
 * replaced, because Start may be called only once.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Collections.Concurrent;

namespace MultiWheelC.Fleet;

public sealed class FleetSerialChannel : IFleetChannel
{
    private readonly SerialPort? _port;
    private readonly Func<Stream> _openStream;
    private Stream? _stream;
    private readonly int _timeoutMilliseconds;
    private const int MaximumReplies = 32;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Wake signal for the writer, capped at one permit. Several enqueues between writer passes
    /// collapse into a single wake, and the writer drains every queue on each pass.
    /// </summary>
    private readonly SemaphoreSlim _writeReady = new(0, 1);
    /// <summary>
    /// Caps concurrent ExchangeAsync calls at two. A third overlapping call fails at once instead
    /// of waiting.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(2, 2);
    private readonly object _sync = new();
    /// <summary>
    /// Caller requests awaiting a response, keyed by the frame id that the peer echoes back.
    /// </summary>
    private readonly Dictionary<Guid, TaskCompletionSource<byte[]>> _pending = [];
    /// <summary>
    /// Stopwatch timestamp of the moment each exchange request was picked for writing. Used only to
    /// measure reply latency.
    /// </summary>
    private readonly Dictionary<Guid, long> _requestSentAt = [];
    /// <summary>
    /// Periodic frames that have been written and are awaiting a reply, keyed by id, holding the
    /// write-time timestamp. Entries are dropped after the timeout or when the cap of
    /// MaximumReplies is reached.
    /// </summary>
    private readonly Dictionary<Guid, long> _periodicReplies = [];
    private readonly Queue<Outgoing> _requests = [];
    private readonly Queue<Outgoing> _replies = [];
    /// <summary>
    /// Single-slot periodic frame. A newer publish overwrites it before it is written, so only the
    /// freshest state goes out.
    /// </summary>
    private Outgoing? _latest;
    /// <summary>
    /// Bumped by ClearPeriodic. The writer drops a periodic frame whose stamped generation no
    /// longer matches.
    /// </summary>
    private long _periodicGeneration;
    /// <summary>
    /// Alternation flag between the periodic slot and the reply queue, so neither can starve the
    /// other when both have work.
    /// </summary>
    private bool _preferPeriodic = true;
    private long _sentFrames;
    private long _receivedFrames;
    private long _sentBytes;
    private long _receivedBytes;
    private long _replacedFrames;
    private long _replyTimeouts;
    private long _lateReplies;
    private long _droppedReplies;
    private long _rejectedFrames;
    private long _ioFailures;
    /// <summary>
    /// Latest measured queue, write and reply durations in milliseconds. They stay null until the
    /// first sample.
    /// </summary>
    private double? _queueMilliseconds;
    private double? _writeMilliseconds;
    private double? _replyMilliseconds;
    private double _maximumQueueMilliseconds;
    private double _maximumWriteMilliseconds;
    private double _maximumReplyMilliseconds;
    private DateTime? _lastSentUtc;
    private DateTime? _lastReceivedUtc;
    /// <summary>
    /// Optional sink for per-frame events. Every use is null-conditional, so tracing is skipped
    /// when it is unset.
    /// </summary>
    internal FleetCommunicationTrace? Trace { get; set; }

    /// <summary>
    /// Forwards an outbound frame's id, payload, direction flag and encoded length to the trace. It
    /// does nothing when no trace is attached.
    /// </summary>
    private void TraceOutgoing(
        string stage,
        Outgoing frame,
        double? durationMs = null,
        string? detail = null)
    {
        Trace?.RecordPayload(
            stage,
            frame.Payload,
            frame.Id,
            frame.Response,
            frame.Bytes.Length,
            durationMs,
            detail);
    }
    /// <summary>
    /// Callback that the reader calls synchronously for each incoming non-response frame. Its
    /// return value becomes the reply payload.
    /// </summary>
    private Func<byte[], byte[]>? _receive;
    private Task? _reader;
    private Task? _writer;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Volatile because IsRunning and the ExchangeAsync filters read it without the lock. Only
    /// Start sets it true, and Fail or Dispose clear it.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// First fault recorded by Fail. ExchangeAsync rethrows it so callers see the root cause
    /// instead of a bare cancellation.
    /// </summary>
    private volatile Exception? _failure;

    /// <summary>Raised for valid responses that match a tracked periodic frame.</summary>
    internal event Action<byte[]>? PeriodicReplyReceived;

    /// <summary>Human-readable endpoint owned by this channel.</summary>
    public string Description { get; }

    /// <summary>Whether both worker loops are accepting and processing frames.</summary>
    public bool IsRunning => _running;

    public event Action<Exception>? Faulted;

    /// <summary>
    /// Configures the port as 8N1 with no handshake and DTR/RTS off. The port is opened later, in
    /// Start.
    /// </summary>
    public FleetSerialChannel(
        string portName, int baudRate, int timeoutMilliseconds = 400)
    {
        if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException(
            "串口模式必须填写本机串口号。", nameof(portName));
        // A non-positive baud rate or timeout is rejected here, before any port object exists.
        if (baudRate <= 0 || timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(baudRate));
        _timeoutMilliseconds = timeoutMilliseconds;
        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            ReadTimeout = Math.Min(100, timeoutMilliseconds),
            WriteTimeout = timeoutMilliseconds,
            DtrEnable = false,
            RtsEnable = false,
        };
        Description = $"Serial {portName} {baudRate}/8N1";
    }

    /// <summary>
    /// Stream-based variant with no SerialPort. The factory is not called until Start.
    /// </summary>
    internal FleetSerialChannel(Func<Stream> openStream, int timeoutMilliseconds = 400)
    {
        ArgumentNullException.ThrowIfNull(openStream);
        if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
        _openStream = openStream;
        _timeoutMilliseconds = timeoutMilliseconds;
        Description = "Serial stream";
    }

    /// <summary>Opens the serial port and starts independent frame workers.</summary>
    public void Start(Func<byte[], byte[]> receive)
    {
        // Start runs under the lock so it cannot race with Dispose or a second Start.
        ArgumentNullException.ThrowIfNull(receive);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // _started stays true even if opening fails below, so a failed instance can never be
            // started again.
            if (_started) throw new InvalidOperationException("串口通道已启动过，请关闭并创建新实例。");
            _started = true;
            _receive = receive;
            try
            {
                if (_port is not null)
                {
                    _port.Open();
                    // Both buffers are discarded right after opening, so bytes left over from
                    // before this session are not decoded or sent.
                    _port.DiscardInBuffer();
                    _port.DiscardOutBuffer();
                }
                else _stream = _openStream() ?? throw new IOException("串口字节流不可用。");
                // _running is set before the loops start because both loops and EnsureRunning
                // depend on it.
                _running = true;
                // The loops are async, so StartNew returns Task<Task>. Unwrap yields the loop's
                // own task, which completes when the loop exits.
                _reader = Task.Factory.StartNew(
                        ReadLoopAsync,
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default)
                    .Unwrap();
                _writer = Task.Factory.StartNew(
                        WriteLoopAsync,
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default)
                    .Unwrap();
            }
            catch
            {
                // If opening or startup throws, the port or stream is closed before the exception
                // is rethrown to the caller.
                CloseIo(); throw;
            }
        }
    }

    public async Task<byte[]> ExchangeAsync(
        byte[] payload, CancellationToken cancellationToken = default)
    {
        // A zero-timeout wait means the call never queues for a slot. It either gets one of the
        // two slots or throws right away.
        if (!await _slots.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("串口已有消息和建队查询待确认，拒绝累积新请求。");
        var requestId = Guid.NewGuid();
        // Continuations run asynchronously, so the reader thread that completes this source does
        // not run caller code inline while it is inside its loop.
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            lock (_sync)
            {
                if (!_running || _disposed) throw new InvalidOperationException("串口通道未运行。");
                // The completion is registered before the frame is queued, so a fast response
                // cannot arrive before anything is waiting for it.
                _pending.Add(requestId, completion);
            }
            // One deadline covers both the write and the reply. For example, with 400 ms, a write
            // that takes 150 ms leaves about 250 ms for the response.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
            timeout.CancelAfter(_timeoutMilliseconds);
            var writeCompleted = false;
            try
            {
                var written = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_sync)
                {
                    EnsureRunning();
                    // Rotates the queue once through its current length and fails any request
                    // whose deadline has already expired. Live requests keep their order at the
                    // back.
                    for (var queued = _requests.Count; queued > 0; queued--)
                    {
                        var request = _requests.Dequeue();
                        if (request.Cancellation.IsCancellationRequested)
                            request.Written?.TrySetCanceled(request.Cancellation);
                        else _requests.Enqueue(request);
                    }
                    var outgoing = new Outgoing(
                        requestId,
                        FleetFrameCodec.Encode(requestId, false, payload),
                        payload,
                        false,
                        false,
                        0,
                        Stopwatch.GetTimestamp(),
                        timeout.Token,
                        written);
                    _requests.Enqueue(outgoing);
                    TraceOutgoing("Queued", outgoing);
                    WakeWriter();
                }
                // The request is first awaited as written, then as answered. writeCompleted
                // separates a write timeout from a reply timeout below.
                await written.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                writeCompleted = true;
                return await completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested && _failure is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_failure).Throw();
                throw;
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested && !_shutdown.IsCancellationRequested)
            {
                var error = new TimeoutException(writeCompleted
                    ? "无线串口请求回执超时；本次请求已结束，通道继续接收。"
                    : "无线串口写入超时；需停车检查并重新启动车队通信。");
                // A stalled write poisons the link, so the whole channel is failed. A missing
                // reply only ends this request and is counted, and the channel keeps running.
                if (!writeCompleted) Fail(error);
                else lock (_sync)
                {
                    _replyTimeouts++;
                    Trace?.RecordPayload(
                        "ReplyTimeout",
                        payload,
                        requestId,
                        false);
                }
                throw error;
            }
            catch (Exception error) when (error is IOException or TimeoutException)
            {
                Fail(error); throw;
            }
        }
        finally
        {
            // Cleanup always runs, so a late response finds no pending entry and is counted as
            // late, and the slot is always returned.
            lock (_sync)
            {
                _pending.Remove(requestId);
                _requestSentAt.Remove(requestId);
            }
            _slots.Release();
        }
    }

    /// <summary>
    /// Replaces the unwritten periodic frame. This is ephemeral transport
    /// for the dedicated fleet protocol, not a durable command queue.
    /// </summary>
    internal void PublishLatest(byte[] payload)
    {
        var requestId = Guid.NewGuid();
        // Encoding happens outside the lock, so only the slot swap and the wake are serialized.
        var bytes = FleetFrameCodec.Encode(requestId, false, payload);
        lock (_sync)
        {
            EnsureRunning();
            // Expiry is done on every publish, so stale periodic reply tracking is pruned even if
            // no diagnostics are read.
            ExpirePeriodicReplies();
            // An unwritten previous frame is discarded and counted as replaced instead of being
            // queued behind the new one.
            if (_latest is not null)
            {
                _replacedFrames++;
                TraceOutgoing("Superseded", _latest);
            }
            _latest = new Outgoing(
                requestId,
                bytes,
                payload,
                false,
                true,
                _periodicGeneration,
                Stopwatch.GetTimestamp(),
                _shutdown.Token);
            TraceOutgoing("Queued", _latest);
            WakeWriter();
        }
    }

    /// <summary>Drops the unwritten periodic frame and stops tracking periodic replies.</summary>
    internal void ClearPeriodic()
    {
        lock (_sync)
        {
            // Raising the generation marks any periodic frame stamped earlier as stale for the
            // writer's check.
            _periodicGeneration++;
            if (_latest is not null)
            {
                _replacedFrames++;
                TraceOutgoing("Cleared", _latest);
            }
            _latest = null;
            // Replies to periodic frames already sent no longer raise PeriodicReplyReceived. They
            // will be counted as late.
            _periodicReplies.Clear();
        }
    }

    internal Diagnostics ReadDiagnostics()
    {
        lock (_sync)
        {
            // Pruning first means PendingReplies excludes periodic entries already past the
            // timeout.
            ExpirePeriodicReplies();
            return new Diagnostics(
                _sentFrames,
                _receivedFrames,
                _sentBytes,
                _receivedBytes,
                _replacedFrames,
                _replyTimeouts,
                _lateReplies,
                _droppedReplies,
                _rejectedFrames,
                _ioFailures,
                _periodicReplies.Count + _pending.Count,
                _requests.Count + _replies.Count + (_latest is null ? 0 : 1),
                _queueMilliseconds,
                _writeMilliseconds,
                _replyMilliseconds,
                _lastSentUtc,
                _lastReceivedUtc,
                _maximumQueueMilliseconds,
                _maximumWriteMilliseconds,
                _maximumReplyMilliseconds);
        }
    }

    /// <summary>
    /// Written is set only for caller exchange requests. Periodic frames and replies to the peer
    /// have no completion to signal.
    /// </summary>
    private sealed record Outgoing(
        Guid Id,
        byte[] Bytes,
        byte[] Payload,
        bool Response,
        bool Periodic,
        long Generation,
        long QueuedAt,
        CancellationToken Cancellation,
        TaskCompletionSource? Written = null);

    internal sealed record Diagnostics(
        long SentFrames,
        long ReceivedFrames,
        long SentBytes,
        long ReceivedBytes,
        long ReplacedFrames,
        long ReplyTimeouts,
        long LateReplies,
        long DroppedReplies,
        long RejectedFrames,
        long IoFailures,
        int PendingReplies,
        int QueuedWrites,
        double? QueueMilliseconds,
        double? WriteMilliseconds,
        double? ReplyMilliseconds,
        DateTime? LastSentUtc,
        DateTime? LastReceivedUtc,
        double MaximumQueueMilliseconds,
        double MaximumWriteMilliseconds,
        double MaximumReplyMilliseconds);

    // Caller must own _sync before touching this deadline index.
    private void ExpirePeriodicReplies()
    {
        // Iterates over a snapshot, because removing entries while enumerating the dictionary
        // directly would throw.
        foreach (var pending in _periodicReplies.ToArray())
        {
            // An entry expires once its age reaches the timeout. For example, with 400 ms, an
            // entry written 399 ms ago is kept and one written 400 ms ago is removed.
            if (Stopwatch.GetElapsedTime(pending.Value).TotalMilliseconds < _timeoutMilliseconds)
                continue;
            _periodicReplies.Remove(pending.Key);
            _replyTimeouts++;
            Trace?.Record(
                "ReplyTimeout",
                requestId: pending.Key,
                durationMs: Stopwatch
                    .GetElapsedTime(pending.Value).TotalMilliseconds);
        }
    }

    private void EnsureRunning()
    {
        // Throws IOException instead of InvalidOperationException. Inside ExchangeAsync, that
        // exception type is caught and routed to Fail.
        if (!_running || _disposed) throw new IOException("串口通道已停止。");
    }

    private void WakeWriter()
    {
        // Releasing only from zero keeps the one-permit semaphore from throwing
        // SemaphoreFullException. Every caller holds _sync here, which serializes the check and
        // the release.
        if (_writeReady.CurrentCount == 0) _writeReady.Release();
    }

    private void Fail(Exception error)
    {
        lock (_sync)
        {
            // Only the first failure is recorded and reported. Later calls return without doing
            // anything.
            if (!_running) return;
            _running = false;
            _failure = error;
            _ioFailures++;
            Trace?.Record(
                "ChannelFault",
                detail: error.Message);
            // Waiting exchanges and not-yet-written requests receive the fault itself rather than
            // a cancellation.
            foreach (var completion in _pending.Values)
                completion.TrySetException(error);
            foreach (var frame in _requests)
                frame.Written?.TrySetException(error);
            _requests.Clear();
            _replies.Clear();
            _latest = null;
            _periodicReplies.Clear();
            _requestSentAt.Clear();
        }
        // Cancellation, closing and the event all happen outside the lock, so loop code woken by
        // them can take _sync without deadlocking.
        _shutdown.Cancel();
        CloseIo();
        Faulted?.Invoke(error);
    }

    private void CloseIo()
    {
        // Close errors are swallowed, because this runs on paths that are already failing or
        // shutting down.
        try { _port?.Close(); }
        catch (Exception error) when (error is IOException or InvalidOperationException) { }
        try { _stream?.Dispose(); }
        catch (IOException) { }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _running = false;
            // Dispose cancels waiters instead of faulting them, and it does not raise Faulted.
            foreach (var completion in _pending.Values) completion.TrySetCanceled();
            _pending.Clear();
            _requestSentAt.Clear();
            foreach (var frame in _requests) frame.Written?.TrySetCanceled();
            _requests.Clear();
            _replies.Clear();
            _latest = null;
            _periodicReplies.Clear();
        }
        _shutdown.Cancel();
        CloseIo();
        // The port is disposed after CloseIo. The stream has already been disposed inside CloseIo.
        _port?.Dispose();
    }

    private async Task ReadLoopAsync()
    {
        // A single decoder persists across reads, so a frame split over several reads is
        // reassembled.
        var decoder = new FleetFrameCodec.Decoder(_timeoutMilliseconds);
        var buffer = new byte[2048];
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                // If the port read times out, count stays 0 and an empty span is fed. The loop
                // then re-checks shutdown.
                var count = 0; try
                {
                    count = _port is not null
                        ? _port.Read(buffer, 0, buffer.Length)
                        : await _stream!.ReadAsync(buffer.AsMemory(), _shutdown.Token)
                            .ConfigureAwait(false);
                    // A zero-byte read is treated as a lost connection, which ends the loop and
                    // faults the channel.
                    if (count == 0) throw new EndOfStreamException("无线串口字节流已断开。");
                }
                catch (TimeoutException) { }
                var frames = decoder.Feed(buffer.AsSpan(0, count));
                lock (_sync)
                {
                    _receivedBytes += count;
                    // The decoder's rejection count is cumulative. The trace records only the
                    // increase since the last read, then the mirror is updated.
                    if (decoder.RejectedFrames != _rejectedFrames)
                        Trace?.Record(
                            "FrameRejected",
                            detail: $"DecoderRejectedDelta={decoder.RejectedFrames - _rejectedFrames}");
                    _rejectedFrames = decoder.RejectedFrames;
                }
                foreach (var frame in frames)
                {
                    lock (_sync)
                    {
                        _receivedFrames++;
                        _lastReceivedUtc = DateTime.UtcNow;
                    }
                    Trace?.RecordPayload(
                        "FrameReceived",
                        frame.Payload,
                        frame.RequestId,
                        frame.IsResponse,
                        frame.Payload.Length + 25);
                    if (frame.IsResponse)
                    {
                        var wasPeriodicReply = false;
                        TaskCompletionSource<byte[]>? requestCompletion;
                        lock (_sync)
                        {
                            // Lookup order is a pending exchange first, then a tracked periodic
                            // frame. A response matching neither is counted as late.
                            ExpirePeriodicReplies();
                            _pending.TryGetValue(frame.RequestId, out requestCompletion);
                            if (requestCompletion is not null &&
                                _requestSentAt.TryGetValue(frame.RequestId, out var correlatedAt))
                            {
                                _replyMilliseconds =
                                    Stopwatch.GetElapsedTime(correlatedAt).TotalMilliseconds;
                                _maximumReplyMilliseconds =
                                    Math.Max(_maximumReplyMilliseconds, _replyMilliseconds.Value);
                            }
                            if (requestCompletion is null &&
                                _periodicReplies.Remove(frame.RequestId, out var periodicAt))
                            {
                                wasPeriodicReply = true;
                                _replyMilliseconds =
                                    Stopwatch.GetElapsedTime(periodicAt).TotalMilliseconds;
                                _maximumReplyMilliseconds =
                                    Math.Max(_maximumReplyMilliseconds, _replyMilliseconds.Value);
                            }
                            if (requestCompletion is null && !wasPeriodicReply)
                            {
                                _lateReplies++;
                                Trace?.RecordPayload(
                                    "LateReply",
                                    frame.Payload,
                                    frame.RequestId,
                                    true);
                            }
                            else Trace?.RecordPayload(
                                "ReplyMatched",
                                frame.Payload,
                                frame.RequestId,
                                true,
                                durationMs: _replyMilliseconds);
                        }
                        // The waiter and the periodic event are signalled outside the lock, so
                        // their handlers cannot block the reader while it holds _sync.
                        requestCompletion?.TrySetResult(frame.Payload);
                        if (wasPeriodicReply)
                            PeriodicReplyReceived?.Invoke(frame.Payload);
                    }
                    else
                    {
                        // The callback runs on the reader thread, outside the lock. A throw from
                        // it reaches the outer catch and faults the channel.
                        var reply = _receive!(frame.Payload);
                        lock (_sync)
                        {
                            // Reply backlog is capped at 32. When it is full, the oldest queued
                            // reply is discarded to make room for the new one.
                            if (_replies.Count >= MaximumReplies)
                            {
                                TraceOutgoing("ReplyDropped", _replies.Dequeue());
                                _droppedReplies++;
                            }
                            var replyFrame = new Outgoing(
                                frame.RequestId,
                                FleetFrameCodec.Encode(frame.RequestId, true, reply),
                                reply,
                                true,
                                false,
                                0,
                                Stopwatch.GetTimestamp(),
                                _shutdown.Token);
                            _replies.Enqueue(replyFrame);
                            TraceOutgoing("Queued", replyFrame);
                            WakeWriter();
                        }
                    }
                }
            }
        }
        catch (Exception error)
        {
            if (!_shutdown.IsCancellationRequested) Fail(error);
        }
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                if (_port is not null)
                {
                    // For a real port this blocks the long-running thread. For a stream the wait
                    // is awaited instead.
                    _writeReady.Wait(_shutdown.Token);
                }
                else await _writeReady.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                // Inner loop drains every source after each wake. It breaks when all three are
                // empty and then waits again.
                while (!_shutdown.IsCancellationRequested)
                {
                    Outgoing? outgoing;
                    lock (_sync)
                    {
                        // Caller requests always go first. Otherwise the periodic slot and the
                        // reply queue alternate. For example, with both non-empty and the flag
                        // true, the periodic frame goes and the flag clears, then a reply goes and
                        // it sets again.
                        if (_requests.Count > 0)
                            outgoing = _requests.Dequeue();
                        else if (_latest is not null
                                 && (_preferPeriodic || _replies.Count == 0))
                        {
                            outgoing = _latest; _latest = null;
                            _preferPeriodic = false;
                        }
                        else if (_replies.Count > 0)
                        {
                            outgoing = _replies.Dequeue();
                            _preferPeriodic = true;
                        }
                        else break;
                        // A frame whose token is cancelled is skipped. Its writer task becomes
                        // cancelled, so the waiting caller sees its own timeout.
                        if (outgoing.Cancellation.IsCancellationRequested)
                        {
                            TraceOutgoing("Cancelled", outgoing);
                            outgoing.Written?.TrySetCanceled(outgoing.Cancellation);
                            continue;
                        }
                        _queueMilliseconds = Stopwatch
                            .GetElapsedTime(outgoing.QueuedAt)
                            .TotalMilliseconds;
                        _maximumQueueMilliseconds =
                            Math.Max(_maximumQueueMilliseconds, _queueMilliseconds.Value);
                        // Periodic frames that waited at least the timeout, or that belong to an
                        // older generation, are dropped unsent instead of transmitting stale
                        // state.
                        if (outgoing.Periodic &&
                            (_queueMilliseconds >= _timeoutMilliseconds ||
                             outgoing.Generation != _periodicGeneration))
                        {
                            _replacedFrames++;
                            TraceOutgoing(
                                "StaleBeforeWrite",
                                outgoing,
                                _queueMilliseconds);
                            continue;
                        }
                        if (outgoing.Periodic)
                        {
                            ExpirePeriodicReplies();
                            // At 32 tracked periodic replies, the entry with the oldest write
                            // timestamp is evicted and counted as a dropped reply.
                            if (_periodicReplies.Count >= MaximumReplies)
                            {
                                var evicted = _periodicReplies
                                    .MinBy(pair => pair.Value)
                                    .Key;
                                _periodicReplies.Remove(evicted);
                                _droppedReplies++;
                                Trace?.Record(
                                    "ReplyTrackingEvicted",
                                    requestId: evicted);
                            }
                            // Tracking starts before the write, while still under the lock, so a
                            // very fast reply can already be matched.
                            _periodicReplies.Add(outgoing.Id, Stopwatch.GetTimestamp());
                        }
                        else if (outgoing.Written is not null)
                            _requestSentAt[outgoing.Id] = Stopwatch.GetTimestamp();
                    }
                    var writeStart = Stopwatch.GetTimestamp();
                    using var writeTimeout = CancellationTokenSource
                        .CreateLinkedTokenSource(_shutdown.Token);
                    // This token bounds stream writes. Port writes rely on the SerialPort
                    // WriteTimeout set in the constructor instead.
                    writeTimeout.CancelAfter(_timeoutMilliseconds);
                    try
                    {
                        TraceOutgoing(
                            "WriteStarted",
                            outgoing,
                            _queueMilliseconds);
                        if (_port is not null)
                            _port.Write(outgoing.Bytes, 0, outgoing.Bytes.Length);
                        else await _stream!
                            .WriteAsync(outgoing.Bytes, writeTimeout.Token)
                            .AsTask()
                            .WaitAsync(writeTimeout.Token)
                            .ConfigureAwait(false);
                        lock (_sync)
                        {
                            _sentFrames++; _sentBytes += outgoing.Bytes.Length;
                            _lastSentUtc = DateTime.UtcNow;
                            _writeMilliseconds = Stopwatch
                                .GetElapsedTime(writeStart)
                                .TotalMilliseconds;
                            _maximumWriteMilliseconds =
                                Math.Max(_maximumWriteMilliseconds, _writeMilliseconds.Value);
                            TraceOutgoing(
                                "WriteCompleted",
                                outgoing,
                                _writeMilliseconds);
                        }
                        outgoing.Written?.TrySetResult();
                    }
                    catch (Exception writeError)
                    {
                        var failure = writeError;
                        // A cancellation not caused by shutdown can only come from the write
                        // deadline, so it is reported as a timeout.
                        if (failure is OperationCanceledException && !_shutdown.IsCancellationRequested)
                            failure = new TimeoutException("无线串口写入超时；需停车检查并重新启动车队通信。", failure);
                        TraceOutgoing(
                            "WriteFailed",
                            outgoing,
                            Stopwatch.GetElapsedTime(writeStart).TotalMilliseconds,
                            failure.Message);
                        outgoing.Written?.TrySetException(failure);
                        // Rethrowing ends the write loop. The outer catch then fails the whole
                        // channel unless shutdown is already under way.
                        throw failure;
                    }
                }
            }
        }
        catch (Exception error)
        {
            if (!_shutdown.IsCancellationRequested) Fail(error);
        }
    }
}
