/*
 * Records communication events for a single vehicle, peer and channel into a bounded in-memory
 * queue, and appends them as CSV rows to a file. Record and RecordPayload add entries under a
 * lock, each with a strictly increasing sequence number, and drop the oldest entry once Capacity
 * is reached. FleetCommunicationTraceWriter follows up to eight traces, each with its own cursor.
 * AppendPending pulls the entries after each cursor through ReadAfter, writes them with CsvLine,
 * then moves the cursor forward. The first row of each batch carries the count of entries that
 * were dropped before they could be written.
 */
using System.Diagnostics;

namespace MultiWheelC.Fleet;

internal sealed class FleetCommunicationTrace(
    int vehicleId,
    int peerId,
    string channel,
    TimeProvider clock)
{
    /// <summary>
    /// Once this many entries are held, each new entry removes the oldest one. Readers that fall
    /// behind learn how many they lost through ReadAfter.
    /// </summary>
    internal const int Capacity = 2048;

    /// <summary>
    /// The column order must match the array built in CsvLine, which has 18 values. A mismatch
    /// would shift every cell under the wrong heading.
    /// </summary>
    internal const string CsvHeader =
        "RunId,VehicleId,PeerVehicleId,Channel,EventSequence,Utc,MonotonicMs,Stage,RequestId,IsResponse,MessageType,SessionId,MessageSequence,AppliedCommandSequence,Bytes,DurationMs,MissingEvents,Detail";

    /// <summary>
    /// Guards _events and _sequence, so recording threads and the writer's ReadAfter see one
    /// consistent order.
    /// </summary>
    private readonly object _sync = new();
    private readonly Queue<Entry> _events = new();
    /// <summary>
    /// Monotonic start point for MonotonicMs, so that column counts elapsed time since this trace
    /// was built rather than following wall-clock changes.
    /// </summary>
    private readonly long _origin = clock.GetTimestamp();
    /// <summary>
    /// Pre-incremented in Record, so the first entry gets sequence 1 and a reader cursor of 0 means
    /// nothing has been read yet.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// A fresh value per instance, written on every row, so rows from different traces that share
    /// one file can be told apart.
    /// </summary>
    internal Guid RunId { get; } = Guid.NewGuid();

    internal int VehicleId { get; } = vehicleId;

    internal int PeerId { get; } = peerId;

    internal string Channel { get; } = channel;

    internal void Record(
        string stage,
        object? message = null,
        Guid? requestId = null,
        bool? response = null,
        int? bytes = null,
        double? durationMs = null,
        string? detail = null)
    {
        // The as casts yield null for any other type, so only these two types fill the session and
        // sequence columns.
        FleetCommand? command = message as FleetCommand;
        FleetReport? report = message as FleetReport;
        lock (_sync)
        {
            // Drops exactly one entry because each call adds exactly one, which keeps Count at or
            // below Capacity.
            if (_events.Count == Capacity) _events.Dequeue();
            // A command is labelled "Command." plus its Kind, any other message by its type name,
            // and no message leaves the type null. Session and sequence come from the command
            // first and otherwise from the report. Detail is cut to 512 characters.
            _events.Enqueue(new Entry(
                ++_sequence,
                clock.GetUtcNow().UtcDateTime,
                clock.GetElapsedTime(_origin).TotalMilliseconds,
                stage,
                requestId,
                response,
                command is null ? message?.GetType().Name
                    : $"Command.{command.Kind}",
                command?.SessionId ?? report?.SessionId,
                command?.Sequence ?? report?.Sequence,
                report?.LastAppliedCommandSequence,
                bytes,
                durationMs,
                detail?.Length > 512 ? detail[..512] : detail));
        }
    }

    internal void RecordPayload(
        string stage,
        byte[] payload,
        Guid? requestId = null,
        bool? response = null,
        int? bytes = null,
        double? durationMs = null,
        string? detail = null)
    {
        object? message = null;
        try
        {
            message = FleetBinaryCodec.Decode(payload);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException
                      or InvalidDataException)
        {
            // Replaces any detail the caller passed. The message stays null, so the row still
            // records the stage and byte count without any message fields.
            detail = $"Undecodable payload: {exception.Message}";
        }

        // Without an explicit count, the raw payload length is logged, even when decoding failed.
        Record(stage, message, requestId, response, bytes ?? payload.Length,
            durationMs, detail);
    }

    internal Batch ReadAfter(long cursor)
    {
        lock (_sync)
        {
            // The queue is in sequence order, so the result is ascending and its last element is
            // the newest entry.
            Entry[] events = _events.Where(e => e.EventSequence > cursor).ToArray();
            // The gap between the cursor and the oldest retained entry is what was dropped. For
            // example, cursor 100 with oldest sequence 151 gives 151 - 100 - 1 = 50 lost entries
            // (101 to 150). When nothing is newer than the cursor, Max yields 0.
            long missing = _events.Count == 0
                ? 0
                : Math.Max(0, _events.Peek().EventSequence - cursor - 1);
            return new Batch(events, missing);
        }
    }

    /// <summary>
    /// missingEvents is passed separately because it belongs to the batch, not to the entry. The
    /// writer passes it only for the first row.
    /// </summary>
    internal string CsvLine(Entry entry, long missingEvents) => string.Join(",",
        new object?[]
        {
            RunId,
            VehicleId,
            PeerId,
            Channel,
            entry.EventSequence,
            entry.Utc.ToString("O"),
            entry.MonotonicMs,
            entry.Stage,
            entry.RequestId,
            entry.IsResponse,
            entry.MessageType,
            entry.SessionId,
            entry.MessageSequence,
            entry.AppliedCommandSequence,
            entry.Bytes,
            entry.DurationMs,
            missingEvents,
            entry.Detail
        }.Select(Cell));

    /// <summary>
    /// Null becomes an empty cell and bool becomes 1 or 0. Strings are quoted, with CR and LF
    /// turned into spaces and quotes doubled, so every row stays on one line. Numbers and other
    /// values use the invariant culture, and doubles use round-trip format.
    /// </summary>
    private static string Cell(object? value) => value switch
    {
        null => string.Empty,
        bool boolean => boolean ? "1" : "0",
        string text => $"\"{text.Replace("\r", " ").Replace("\n", " ")
            .Replace("\"", "\"\"")}\"",
        double real => real.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(value,
            System.Globalization.CultureInfo.InvariantCulture)!,
    };

    /// <summary>
    /// Nullable fields that were not supplied become empty CSV cells.
    /// </summary>
    internal sealed record Entry(
        long EventSequence,
        DateTime Utc,
        double MonotonicMs,
        string Stage,
        Guid? RequestId,
        bool? IsResponse,
        string? MessageType,
        Guid? SessionId,
        long? MessageSequence,
        long? AppliedCommandSequence,
        int? Bytes,
        double? DurationMs,
        string? Detail);

    /// <summary>
    /// MissingEvents counts entries that were dropped between the reader's cursor and the first
    /// entry in Events.
    /// </summary>
    internal sealed record Batch(Entry[] Events, long MissingEvents);
}

/// <summary>
/// Collects rows from the followed traces into one file created on first use. After any I/O failure
/// it stops writing for good and reports through Error.
/// </summary>
internal sealed class FleetCommunicationTraceWriter(string path) : IDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// Kept in follow order, so the trace followed earliest is the one evicted first.
    /// </summary>
    private readonly Queue<Source> _sources = [];
    private StreamWriter? _writer;
    private bool _disposed;

    /// <summary>
    /// Once set, AppendPending returns at once, so no more rows are written.
    /// </summary>
    internal string? Error { get; private set; }

    internal void Follow(FleetCommunicationTrace trace)
    {
        if (trace is null) return;
        lock (_sync)
        {
            // Null traces, traces already followed and calls made after Dispose are ignored, which
            // stops any trace from being written twice.
            if (_disposed || _sources.Any(s => ReferenceEquals(s.Trace, trace)))
                return;
            if (_sources.Count == 8)
            {
                Source evicted = _sources.Dequeue();
                // The eviction notice is recorded in the incoming trace, so the file shows which
                // RunId stopped being recorded.
                trace.Record("RecordingRunEvicted", detail:
                    $"RunId={evicted.Trace.RunId}; further events from this run are not recorded");
            }

            _sources.Enqueue(new Source(trace));
        }
    }

    internal void AppendPending()
    {
        if (Error is not null || _disposed) return;
        Source[] sources;
        // Copies the sources under the lock so file I/O runs without holding it, and Follow can
        // proceed in the meantime.
        lock (_sync) sources = [.. _sources];
        try
        {
            foreach (Source source in sources)
            {
                FleetCommunicationTrace trace = source.Trace;
                FleetCommunicationTrace.Batch batch = trace.ReadAfter(source.Cursor);
                if (batch.Events.Length == 0) continue;
                if (_writer is null)
                {
                    // The file and its header are created only when the first non-empty batch
                    // arrives. Because of CreateNew, an existing file raises IOException, which
                    // sets Error and stops writing rather than overwriting.
                    Directory.CreateDirectory(Path.GetDirectoryName(
                        Path.GetFullPath(path))!);
                    // An existing file must not be truncated.
                    _writer = new StreamWriter(
                        new FileStream(path, FileMode.CreateNew,
                            FileAccess.Write, FileShare.Read),
                        new System.Text.UTF8Encoding(true), bufferSize: 65536);
                    _writer.WriteLine(FleetCommunicationTrace.CsvHeader);
                }

                // Only the first row of a batch carries the gap, so summing the MissingEvents
                // column gives the total lost.
                for (int index = 0; index < batch.Events.Length; index++)
                    _writer.WriteLine(trace.CsvLine(batch.Events[index],
                        index == 0 ? batch.MissingEvents : 0));
                // The cursor moves only after the whole batch has been written, so the next call
                // resumes right after the last row written.
                source.Cursor = batch.Events[^1].EventSequence;
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                      or ArgumentException or NotSupportedException)
        {
            // The message is kept and the writer closed. The guard at the top then blocks every
            // later append.
            Error = exception.Message;
            Close();
        }
    }

    internal void Flush()
    {
        try
        {
            _writer?.Flush();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            Error = exception.Message;
            Close();
        }
    }

    private void Close()
    {
        try
        {
            _writer?.Dispose();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Keeps the error that caused the close rather than one raised while disposing.
            Error ??= exception.Message;
        }
        finally
        {
            // Cleared even if Dispose threw, so Flush and Close never reuse a broken writer.
            _writer = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        AppendPending();
        Flush();
        Close();
        lock (_sync) _disposed = true;
    }

    private sealed class Source(FleetCommunicationTrace trace)
    {
        internal readonly FleetCommunicationTrace Trace = trace;
        /// <summary>
        /// Starts at 0, so the first read returns every retained entry and counts anything already
        /// dropped as missing.
        /// </summary>
        internal long Cursor;
    }
}
