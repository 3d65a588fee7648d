/*
 * Buffers observations from caller threads in a bounded, lock-protected queue and drains them on
 * one background task, which serializes each observation to a JSON line, so callers only enqueue.
 * Write, WriteDiagnostic, ReportDiagnosticGap and Complete take the gate lock, update counters and
 * wake the writer through a one-slot semaphore. The writer dequeues one observation at a time,
 * emits a gap record for ordinals that never reached the queue, writes the record and an optional
 * plain-text line, and flushes about once per second. Records carry a session-wide sequence,
 * rotate into numbered part files, and are capped per part and per session, with bytes held back
 * for a final recording_end summary. Once accepting turns false, through Complete, an essential
 * overflow or a writer failure, new input is ignored and the writer finishes with terminal records
 * and disposes its streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MultiWheelC.TaskExecution;

/// <summary>Asynchronous JSONL task recording. The motion loop never waits for file I/O or JSON serialization.</summary>
public class MotionRecording
{
    /// <summary>
    /// Guards the queue, the pending counters, accepting, diagnosticMissing and endReason; the
    /// output, sequence and byte counters are touched only by the writer task.
    /// </summary>
    private readonly object gate = new();
    private readonly Queue<Observation> pending = new();
    private readonly Action<string>? warning;
    private readonly Func<string, Stream> openStream;
    private readonly int capacity;
    private readonly int essentialCapacity;
    private readonly long maximumPartBytes;
    private readonly long maximumSessionBytes;
    private const int TerminalReserveBytes = 2048;
    private const int MaximumSerializedRecordBytes = 64 * 1024 * 1024;
    /// <summary>
    /// A one-slot semaphore used as a coalescing wake-up flag: several signals before the writer
    /// waits collapse into a single release.
    /// </summary>
    private readonly SemaphoreSlim ready = new(0, 1);
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DateTime startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Volatile so IsAccepting can read it without the lock.
    /// </summary>
    private volatile bool accepting = true;
    private int normalPending;
    private int essentialPending;
    private int diagnosticPending;
    private bool firstDiagnosticFailureQueued;
    /// <summary>
    /// observedCount hands out an ordinal for every Write or WriteDiagnostic call that passes the
    /// accepting check, dropped or not; holes between ordinals become gap records.
    /// </summary>
    private long diagnosticMissing, observedCount, droppedCount;
    private bool incomplete, warnOnCompletion;
    private string endReason = "normal";
    private JsonSerializer serializer = null!;
    private Stream? output;
    private int part;
    /// <summary>
    /// sequence is the last sequence number written, and handledObservation is the highest ordinal
    /// already covered by a record or a gap.
    /// </summary>
    private long partBytes, sessionBytes, sequence, writtenRecordCount, writtenObservationCount, handledObservation;
    private bool outputDamaged;
    // Optional human-readable copy of every live log line, best-effort like other
    // warnings, and bounded.
    private const int DiagnosticCapacity = 256;
    /// <summary>
    /// The effective task.log cap is the smaller of this and maximumSessionBytes.
    /// </summary>
    private const long MaximumTaskLogBytes = 16L * 1024 * 1024;
    private Stream? taskOutput;
    private long taskBytes, reportedDiagnosticMissing;
    /// <summary>
    /// taskStatusPending is set by StopTaskText and cleared by WriteTaskStatus, so the truncation
    /// status is recorded once.
    /// </summary>
    private bool taskOutputStopped, taskStatusPending;
    private string taskStatusReason = "disabled";
    /// <summary>
    /// Clock time at which the next periodic flush is due; it also bounds how long the writer
    /// sleeps.
    /// </summary>
    private double nextFlushSeconds = 1;

    /// <summary>False after the queue overflows or a terminal recording failure.</summary>
    public bool IsAccepting => accepting;
    /// <summary>GUID generated for this recording session.</summary>
    public string SessionId { get; }
    /// <summary>Timestamped local directory containing JSONL parts.</summary>
    public string DirectoryPath { get; }
    /// <summary>Number of dropped observations.</summary>
    public long DroppedCount => Interlocked.Read(ref droppedCount);
    /// <summary>Background writer completion task.</summary>
    public Task Completion { get; }

    public MotionRecording(string directory, Action<string>? warning = null, int capacity = 2048,
        long maximumPartBytes = 64L * 1024 * 1024, long maximumSessionBytes = 512L * 1024 * 1024,
        Func<string, Stream>? openStream = null)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A recording directory is required.", nameof(directory));
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (maximumPartBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumPartBytes));
        if (maximumSessionBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumSessionBytes));
        this.warning = warning;
        this.capacity = capacity;
        // Essential observations get capacity/8, at least 16 and at most 256; the default 2048
        // gives 256, and a capacity of 64 gives 16.
        essentialCapacity = Math.Min(DiagnosticCapacity, Math.Max(16, capacity / 8));
        this.maximumPartBytes = maximumPartBytes;
        this.maximumSessionBytes = maximumSessionBytes;
        // The default FileMode.CreateNew makes opening fail rather than overwrite an existing
        // file.
        this.openStream = openStream ?? (path => new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
        SessionId = Guid.NewGuid().ToString("D");
        DirectoryPath = Path.Combine(directory, startedUtc.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture) + "_" + SessionId);
        // The writer starts at once; observations queue until it has opened the first part.
        Completion = Task.Run(RunAsync);
    }

    public void Write(string type, object? data, bool essential = false)
    {
        // Validation happens before the lock and the accepting check, so a bad type throws even
        // after recording has stopped.
        if (string.IsNullOrWhiteSpace(type) || type.Length > 128) throw new ArgumentException("A record type of 1 to 128 characters is required.", nameof(type));
        lock (gate)
        {
            if (!accepting) return;
            // The ordinal is taken before the capacity check, so a dropped observation leaves a
            // hole that the writer later reports as a queue_capacity gap.
            long ordinal = ++observedCount;
            // Essential and normal observations are counted against separate limits but share one
            // FIFO queue.
            if (essential ? essentialPending >= essentialCapacity : normalPending >= capacity)
            {
                Interlocked.Increment(ref droppedCount);
                // An essential drop ends the session and raises a warning at completion; a normal
                // drop is only counted.
                if (essential) { accepting = false; incomplete = true; warnOnCompletion = true; endReason = "essential_capacity"; }
            }
            else { pending.Enqueue(new Observation(ordinal, DateTime.UtcNow, clock.Elapsed.TotalSeconds, type, data, essential)); if (essential) essentialPending++; else normalPending++; }
            // Signalled even on a drop, so the writer wakes and reports the missing ordinal.
            Signal();
        }
    }

    /// <summary>Queues a live diagnostic record plus its human-readable rendering. The
    /// renderer runs on the writer thread, only for records that fit the bounded queue,
    /// so the control loop never formats strings. Overflow records its own missing range.
    /// Failures set <paramref name="firstFailure"/> so the first one reserves one
    /// dedicated slot and survives an otherwise saturated queue.</summary>
    internal void WriteDiagnostic(object? data, Func<string> text, bool firstFailure = false)
    {
        // A null renderer is ignored outright and consumes no ordinal.
        if (text == null) return;
        lock (gate)
        {
            if (!accepting) return;
            // Only the first call flagged firstFailure bypasses DiagnosticCapacity; that slot is
            // not counted in diagnosticPending, and later failures compete like any other
            // diagnostic.
            bool reserved = firstFailure && !firstDiagnosticFailureQueued;
            long ordinal = ++observedCount;
            if (!reserved && diagnosticPending >= DiagnosticCapacity)
            {
                Interlocked.Increment(ref droppedCount);
                // Diagnostic drops are also tallied in diagnosticMissing, which WriteDiagnosticGap
                // reports separately from the ordinal gap.
                diagnosticMissing++;
            }
            else
            {
                pending.Enqueue(new Observation(ordinal, DateTime.UtcNow, clock.Elapsed.TotalSeconds,
                    "diagnostic", data, false, text, reserved));
                if (reserved) firstDiagnosticFailureQueued = true; else diagnosticPending++;
            }
            Signal();
        }
    }

    /// <summary>Accounts for records a caller refused to allocate (its own pending cap).</summary>
    internal void ReportDiagnosticGap(long count)
    {
        // Adds to diagnosticMissing without taking ordinals, since these records were never
        // observed here.
        if (count <= 0) return;
        lock (gate)
        {
            if (!accepting) return;
            diagnosticMissing += count;
            Signal();
        }
    }

    public void Complete(string reason)
    {
        lock (gate)
        {
            // The first stop wins: a later Complete, or one after a failure, does not overwrite
            // endReason.
            if (!accepting) return;
            accepting = false;
            // A blank reason becomes "normal"; longer reasons are cut to 96 characters.
            endReason = string.IsNullOrWhiteSpace(reason) ? "normal" : reason[..Math.Min(96, reason.Length)];
            Signal();
        }
    }

    /// <summary>
    /// Every caller holds gate, so two releases cannot both pass the check, and the writer's wait
    /// only lowers the count, keeping it within the maximum of 1.
    /// </summary>
    private void Signal() { if (ready.CurrentCount == 0) ready.Release(); }

    private async Task RunAsync()
    {
        try
        {
            // Camel-case names, UTC dates, no type names and no indentation, so each record fits
            // on one line.
            serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                Culture = CultureInfo.InvariantCulture,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                Formatting = Formatting.None,
                TypeNameHandling = TypeNameHandling.None,
            });
            // The directory and first part are created on the writer, so a failure here ends in
            // the catch with writer_failure instead of throwing from the constructor.
            Directory.CreateDirectory(DirectoryPath);
            OpenPart();
            var assembly = typeof(MotionRecording).Assembly;
            // The session header takes the first sequence number and uses the start time with zero
            // elapsed seconds.
            WriteRecord("session_started", new
            {
                units = new { distance = "m", angle = "rad", time = "s", speed = "m/s", angularSpeed = "rad/s" },
                build = new
                {
                    name = assembly.GetName().Name, version = assembly.GetName().Version!.ToString(),
                    moduleVersionId = assembly.ManifestModule.ModuleVersionId
                },
                observationTime = "Host observation time; not sensor sampling time", sequenceScope = "Session, including part headers and explicit missing ranges",
                capacity, essentialCapacity
            }, startedUtc, 0, 0);
            // Each iteration handles at most one observation, so diagnostic gaps and due flushes
            // are checked between records.
            while (true)
            {
                Observation? observation = null;
                long observed; bool finished;
                lock (gate)
                {
                    if (pending.Count > 0)
                    {
                        observation = pending.Dequeue();
                        // The decremented counter must match the one incremented at enqueue: the
                        // reserved diagnostic slot was never counted.
                        if (observation.DiagnosticText != null) { if (!observation.ReservedFailure) diagnosticPending--; }
                        else if (observation.Essential) essentialPending--; else normalPending--;
                    }
                    // observed and finished are read under the same lock as the dequeue, so an
                    // empty queue with finished set means no later observation can arrive.
                    observed = observedCount; finished = !accepting;
                }
                WriteDiagnosticGap();
                if (observation != null)
                {
                    // Ordinals between the last handled one and this one were dropped; for
                    // example, handled 10 and this ordinal 14 give a gap of 3 for ordinals 11 to
                    // 13.
                    WriteGap(observation.Ordinal - handledObservation - 1, "queue_capacity");
                    // Only advance past an observation that reached the file; a failed
                    // write falls through to the catch below and leaves the marker stale.
                    handledObservation = observation.Ordinal - 1;
                    WriteRecord(observation.Type, observation.Data, observation.Utc, observation.ElapsedSeconds);
                    if (observation.DiagnosticText != null) WriteTaskText(observation.DiagnosticText);
                    // Written after the event that caused it, so ordering is preserved.
                    WriteTaskStatus();
                    handledObservation = observation.Ordinal;
                    writtenObservationCount++;
                }
                else
                {
                    // With the queue empty, every unhandled ordinal up to observed was dropped;
                    // for example, observed 20 and handled 17 give a gap of 3.
                    WriteGap(observed - handledObservation, "queue_capacity");
                    handledObservation = observed;
                    // The loop exits only once the queue is empty and accepting is false, so
                    // observations queued before Complete are still written.
                    if (finished) { break; }
                }
                FlushIfDue();
                if (observation == null)
                {
                    // Sleeps until the next flush is due, clamped to 1–1000 ms; a flush due at 5.0
                    // s with the clock at 4.7 s waits 300 ms, and a Signal ends the wait early.
                    int remainingMs = Math.Max(1, Math.Min(1000, (int)((nextFlushSeconds - clock.Elapsed.TotalSeconds) * 1000)));
                    await ready.WaitAsync(remainingMs).ConfigureAwait(false);
                }
            }
        }
        catch (RecordingLimitException exception)
        {
            // Limit exceptions keep their own reason, record_too_large or session_capacity, as
            // endReason.
            StopFailed(exception.Reason);
        }
        catch (Exception)
        {
            StopFailed("writer_failure");
        }
        finally
        {
            long observed;
            lock (gate)
            {
                accepting = false;
                observed = observedCount;
                // The final dropped count is everything observed but not written, which includes
                // observations lost to a failure or cleared from the queue below.
                Interlocked.Exchange(ref droppedCount, observed - writtenObservationCount);
                // On a normal end the queue is already empty; after a failure the remaining
                // observations are discarded.
                pending.Clear(); diagnosticPending = essentialPending = normalPending = 0;
            }
            try
            {
                // Terminal records are attempted only if a part is open and no write or flush on
                // it has failed.
                if (output != null && !outputDamaged)
                {
                    // The terminal gap uses endReason as its reason and may spend the reserved
                    // bytes.
                    WriteGap(observed - handledObservation, endReason, true);
                    FlushTaskText();
                    WriteTaskStatus();
                    // recording_end may also use the reserved bytes; it reports incomplete
                    // whenever anything was dropped, and partCount is part + 1 because parts are
                    // numbered from 0.
                    WriteRecord("recording_end", new
                    {
                        reason = endReason, incomplete = incomplete || DroppedCount > 0, observedCount = observed,
                        writtenObservationCount, writtenRecordCount,
                        droppedCount = DroppedCount, diagnosticMissingCount = diagnosticMissing,
                        taskLog = taskOutputStopped
                            ? new { file = "task.log", incomplete = true, reason = taskStatusReason,
                                maximumBytes = Math.Min(MaximumTaskLogBytes, maximumSessionBytes) }
                            : null,
                        partCount = part + 1
                    }, DateTime.UtcNow, clock.Elapsed.TotalSeconds, 0, terminal: true);
                    Flush();
                }
            }
            catch (Exception)
            {
                StopFailed("writer_failure");
            }
            // A failed dispose of the JSONL output marks the session incomplete and warns.
            try { output?.Dispose(); } catch (Exception) { StopFailed("writer_failure"); }
            try { taskOutput?.Dispose(); } catch (Exception) { /* best-effort */ }
            // Later Write, WriteDiagnostic, ReportDiagnosticGap and Complete calls see accepting
            // false under gate and return before Signal, so the disposed semaphore is not touched.
            ready.Dispose();
            // Set only by StopFailed and an essential overflow, so a normal Complete raises no
            // warning.
            if (warnOnCompletion)
            {
                // Diagnostic recording remains non-fatal, but its own failure must not
                // cancel or mask the underlying robot task failure being handled.
                try { warning?.Invoke("Motion recording incomplete: " + endReason + "; dropped=" + DroppedCount.ToString(CultureInfo.InvariantCulture)); }
                catch (Exception) { /* best-effort */ }
            }
        }
    }

    /// <summary>
    /// Overwrites endReason even after Complete, so a later failure is what recording_end reports.
    /// </summary>
    private void StopFailed(string reason)
    {
        lock (gate) { accepting = false; incomplete = true; warnOnCompletion = true; endReason = reason; }
    }

    /// <summary>
    /// Captured at enqueue; Data keeps the caller's object reference and is serialized later on the
    /// writer thread.
    /// </summary>
    private sealed class Observation
    {
        internal readonly long Ordinal;
        internal readonly DateTime Utc;
        internal readonly double ElapsedSeconds;
        internal readonly string Type;
        internal readonly object? Data;
        internal readonly bool Essential;
        /// <summary>Non-null marks a diagnostic record; rendered on the writer thread.</summary>
        internal readonly Func<string>? DiagnosticText;
        /// <summary>The single diagnostic failure reserved past a full queue.</summary>
        internal readonly bool ReservedFailure;
        internal Observation(long ordinal, DateTime utc, double elapsedSeconds, string type, object? data, bool essential, Func<string>? diagnosticText = null, bool reservedFailure = false)
        { Ordinal = ordinal; Utc = utc; ElapsedSeconds = elapsedSeconds; Type = type; Data = data; Essential = essential; DiagnosticText = diagnosticText; ReservedFailure = reservedFailure; }
    }

    /// <summary>
    /// Carries the reason that RunAsync stores as endReason.
    /// </summary>
    private sealed class RecordingLimitException : Exception
    {
        internal string Reason { get; }
        internal RecordingLimitException(string reason) => Reason = reason;
    }

    /// <summary>
    /// A MemoryStream that refuses to grow past a limit, so an oversized record fails while it is
    /// being serialized.
    /// </summary>
    private sealed class LimitedBuffer : MemoryStream
    {
        private readonly long maximumBytes;
        internal LimitedBuffer(long maximumBytes) => this.maximumBytes = maximumBytes;
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Length + count > maximumBytes) throw new RecordingLimitException("record_too_large");
            base.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// A count of zero or less writes nothing.
    /// </summary>
    private void WriteGap(long count, string reason, bool terminal = false)
    {
        if (count > 0) WriteRecord("gap", reason, DateTime.UtcNow, clock.Elapsed.TotalSeconds, count, terminal);
    }

    private void WriteRecord(string type, object? data, DateTime utc, double elapsedSeconds, long skipped = 0, bool terminal = false)
    {
        // Normal data cannot consume the reserved terminal bytes; the terminal record
        // can still spend them to explain why the session stopped.
        int reserve = terminal ? 0 : TerminalReserveBytes;
        // Cap for one record: the smallest of 64 MiB and the part and session limits minus the
        // reserve; the defaults give 64 MiB minus 2048 bytes.
        long maximum = Math.Min(MaximumSerializedRecordBytes, Math.Min(maximumPartBytes - reserve, maximumSessionBytes - reserve));
        var serializedBytes = Serialize(type, data, utc, elapsedSeconds, skipped, maximum, null);
        if (sessionBytes + serializedBytes.Length > maximumSessionBytes - reserve) throw new RecordingLimitException("session_capacity");
        // Only non-terminal records trigger rotation; terminal records must fit the current part.
        if (!terminal && partBytes + serializedBytes.Length > maximumPartBytes - reserve)
        {
            const long partRotationMarker = 0;
            // The marker is serialized at the current sequence, so it takes the next number.
            var marker = Serialize("recording_part", new { part = part + 1, previousPart = PartName(part), sessionMetadataPart = PartName(0), readAllParts = true }, DateTime.UtcNow, clock.Elapsed.TotalSeconds, partRotationMarker, maximum, null);
            // The record is renumbered to follow the marker; with sequence at 99 the marker
            // becomes 100 and the record 101.
            serializedBytes = Serialize(type, data, utc, elapsedSeconds, skipped, maximum, sequence + 1);
            if (marker.Length + serializedBytes.Length > maximumPartBytes - reserve) throw new RecordingLimitException("record_too_large");
            if (sessionBytes + marker.Length + serializedBytes.Length > maximumSessionBytes - reserve) throw new RecordingLimitException("session_capacity");
            // The old part is flushed and closed before the next opens, so the marker is the first
            // line of the new part.
            Flush();
            output!.Dispose();
            output = null;
            part++;
            OpenPart();
            WriteBytes(marker);
            sequence++;
            writtenRecordCount++;
        }
        // Rechecked after any rotation; when a terminal record does not fit, the failure is
        // reported as session_capacity.
        if (partBytes + serializedBytes.Length > maximumPartBytes - reserve || sessionBytes + serializedBytes.Length > maximumSessionBytes - reserve) throw new RecordingLimitException(terminal ? "session_capacity" : "record_too_large");
        WriteBytes(serializedBytes);
        // A gap record advances sequence past the whole range it describes as well as itself.
        sequence += skipped + 1;
        writtenRecordCount++;
    }

    private byte[] Serialize(string type, object? data, DateTime utc, double elapsedSeconds, long skipped, long maximumBytes, long? precedingSequence = null)
    {
        // Bounding the serializer's buffer stops oversized content while it is written.
        if (maximumBytes <= 0) throw new RecordingLimitException("record_too_large");
        // precedingSequence numbers the record as if another record had already been written
        // before it.
        long startSequence = precedingSequence ?? sequence;
        // For gaps, data carries the reason string and is replaced by the range; with sequence 40
        // and 3 skipped, the range is 41–43 and the gap record itself is 44.
        if (skipped > 0) data = new { firstSequence = startSequence + 1, lastSequence = startSequence + skipped, count = skipped, reason = (string?)data };
        using var buffer = new LimitedBuffer(maximumBytes);
        // UTF-8 without a byte-order mark; the buffer stays open so ToArray works after the
        // writers are disposed.
        using (var writer = new StreamWriter(buffer, new UTF8Encoding(false), 1024, leaveOpen: true))
        using (var json = new JsonTextWriter(writer) { CloseOutput = false })
        {
            serializer.Serialize(json, new
            {
                schemaVersion = 1, sessionId = SessionId, sequence = startSequence + skipped + 1,
                observedUtc = utc.ToString("O", CultureInfo.InvariantCulture), elapsedSeconds, type, data
            });
            json.Flush();
            // The newline counts against the record limit, because it goes through the same
            // bounded buffer.
            writer.Write('\n');
            writer.Flush();
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Six-digit zero padding, so part 2 becomes part-000002.jsonl.
    /// </summary>
    private static string PartName(int number) => "part-" + number.ToString("D6", CultureInfo.InvariantCulture) + ".jsonl";
    /// <summary>
    /// partBytes restarts for each part, while sessionBytes keeps accumulating.
    /// </summary>
    private void OpenPart() { output = openStream(Path.Combine(DirectoryPath, PartName(part))) ?? throw new IOException("Recording stream factory returned no stream."); partBytes = 0; }
    private void WriteBytes(byte[] bytes)
    {
        // A failed write marks the output damaged so no terminal records are appended after
        // partial bytes.
        try { output!.Write(bytes, 0, bytes.Length); }
        catch (Exception) { outputDamaged = true; throw; }
        partBytes += bytes.Length; sessionBytes += bytes.Length;
    }
    /// <summary>
    /// Flushes and any pending task-log status go out before the JSONL flush, which schedules the
    /// next one a second later.
    /// </summary>
    private void FlushIfDue() { if (clock.Elapsed.TotalSeconds >= nextFlushSeconds) { FlushTaskText(); WriteTaskStatus(); Flush(); } }

    /// <summary>Reports a growth in the bounded diagnostic queue as an explicit JSONL
    /// range and a durable note in the task log.</summary>
    private void WriteDiagnosticGap()
    {
        long missing;
        lock (gate) { missing = diagnosticMissing; }
        // Only growth since the last report is written.
        if (missing == reportedDiagnosticMissing) return;
        long delta = missing - reportedDiagnosticMissing;
        WriteRecord("diagnostic_gap", new
        {
            count = delta, total = missing, reason = "diagnostic_capacity",
        }, DateTime.UtcNow, clock.Elapsed.TotalSeconds);
        WriteTaskText(() => "[任务日志缺口] 因早期缓存或诊断队列容量限制，缺失=" + delta.ToString(CultureInfo.InvariantCulture)
            + "条；累计=" + missing.ToString(CultureInfo.InvariantCulture) + "条；首条任务错误独立保留。");
        // Updated only after the JSONL record is written, so a failed write leaves the growth
        // unreported.
        reportedDiagnosticMissing = missing;
        WriteTaskStatus();
    }

    /// <summary>Best-effort plain-text copy of the live log, bounded like every other queue.</summary>
    private void WriteTaskText(Func<string> format)
    {
        // Once stopped, the text log stays closed for the rest of the session.
        if (taskOutputStopped) return;
        try
        {
            // task.log is opened lazily on the first line of text.
            taskOutput ??= openStream(Path.Combine(DirectoryPath, "task.log")) ?? throw new IOException("Task log stream factory returned no stream.");
            long maximum = Math.Min(MaximumTaskLogBytes, maximumSessionBytes);
            // The caller's renderer runs here on the writer thread; if it throws, the text log
            // stops with writer_failure.
            byte[] bytes = Encoding.UTF8.GetBytes(format() + "\n");
            // One notice is the reserve, so the log cannot exceed maximum even on its own.
            byte[] notice = Encoding.UTF8.GetBytes("[任务日志截断] 文本文件达到容量上限，后续文字未写入；请同时检查 JSONL 诊断事件和 recording_end。\n");
            // A line is written only if room for the notice remains afterwards; otherwise the
            // notice is written if it fits, and the log stops with size_limit.
            if (taskBytes + bytes.Length > maximum - notice.Length)
            {
                if (taskBytes + notice.Length <= maximum) taskOutput.Write(notice, 0, notice.Length);
                taskOutput.Flush();
                StopTaskText("size_limit"); return;
            }
            taskOutput.Write(bytes, 0, bytes.Length); taskBytes += bytes.Length;
        }
        catch (Exception) { StopTaskText("writer_failure"); }
    }
    private void FlushTaskText()
    {
        if (taskOutputStopped || taskOutput == null) return;
        try { taskOutput.Flush(); } catch (Exception) { StopTaskText("writer_failure"); }
    }
    /// <summary>Bounds the text log; JSONL stays authoritative and is unaffected.</summary>
    private void StopTaskText(string reason)
    {
        // Only the first stop reason is kept.
        if (taskOutputStopped) return;
        taskOutputStopped = true; taskStatusReason = reason; taskStatusPending = true;
        try { taskOutput?.Dispose(); } catch (Exception) { /* already failing */ }
        taskOutput = null;
    }
    /// <summary>Writes the truncation status once: a log that just filled may be unable to hold it.</summary>
    private void WriteTaskStatus()
    {
        // Cleared before writing, so a failing status write is not retried.
        if (!taskStatusPending) return;
        taskStatusPending = false;
        try
        {
            // Only limit exceptions are swallowed here; I/O failures propagate to RunAsync.
            WriteRecord("task_log_status", new
            {
                file = "task.log", incomplete = true, reason = taskStatusReason,
                maximumBytes = Math.Min(MaximumTaskLogBytes, maximumSessionBytes),
            }, DateTime.UtcNow, clock.Elapsed.TotalSeconds);
        }
        catch (RecordingLimitException) { /* file full: the event above already says why */ }
        // Diagnostics stay non-fatal; never let a status report mask the failure it records.
        try { warning?.Invoke("运动任务文本日志不完整：" + taskStatusReason + "；JSONL 录制继续按原规则处理。"); }
        catch (Exception) { /* best-effort */ }
    }
    private void Flush()
    {
        // The next flush is scheduled only after a successful flush.
        try { output!.Flush(); } catch (Exception) { outputDamaged = true; throw; }
        nextFlushSeconds = clock.Elapsed.TotalSeconds + 1;
    }
}
