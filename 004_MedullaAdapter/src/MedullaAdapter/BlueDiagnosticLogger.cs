/*
 * Records chassis-control diagnostics into rotating CSV segment files, with a background writer
 * thread doing all file work. Control code calls Start once and then
 * TryBeginSnapshot/RecordSnapshot, RecordPacket, the Observe methods and RecordEvent; each adds
 * entries to bounded queues under _gate and pulses the writer. A fault event copies buffered MCU
 * packets from the previous 8 seconds into the data queue and keeps capturing packets for 4
 * seconds afterwards. The writer drains events before data, opens segments lazily and deletes the
 * oldest files to stay within the quota. It closes the segment once logging is disabled and the
 * queues are empty, and Shutdown disables logging and waits briefly for it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace MedullaAdapter
{
    /// <summary>
    /// 底盘主程序现场日志记录器
    /// 记录主程序底盘控制现场快照数据
    /// </summary>

    internal sealed class BlueDiagnosticLogger
    {
        /// <summary>
        /// Used both to name new segments and to find existing ones for quota cleanup, so files
        /// with another prefix are never counted or deleted.
        /// </summary>
        private const string FilePrefix = "blue-diagnostic_";
        /// <summary>
        /// When a queue is full, the new entry is discarded and counted in _dropped; queued entries
        /// are kept.
        /// </summary>
        private const int EventCapacity = 256;
        private const int PacketCapacity = 512;
        /// <summary>
        /// Pre- and post-fault windows expressed in Stopwatch ticks: 8 seconds before a fault and 4
        /// seconds after it.
        /// </summary>
        private static readonly long PreFaultTicks = Stopwatch.Frequency * 8;
        private static readonly long PostFaultTicks = Stopwatch.Frequency * 4;
        /// <summary>
        /// The true argument makes GetPreamble return the UTF-8 BOM, which OpenSegment writes at
        /// the start of each segment.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(true);
        /// <summary>
        /// The order of these columns must match the order of the values array passed to
        /// RecordSnapshot, because Encode writes values positionally.
        /// </summary>
        internal const string SnapshotColumns =
            "ControlIteration,ControlSource,PreparationPhase,ClumsyControl,FleetFormationActive,AlarmLevel,LightMode,EmergencyPressed,WaitStart," +
            "PreparaStart,DisableFromM,DisableFromC,SendThresSpeed,CmdLFLMps,CmdLFRMps,CmdLRLMps,CmdLRRMps,CmdRFLMps,CmdRFRMps,CmdRRLMps,CmdRRRMps," +
            "PcOutputLFLMps,PcOutputLFRMps,PcOutputLRLMps,PcOutputLRRMps,PcOutputRFLMps,PcOutputRFRMps,PcOutputRRLMps,PcOutputRRRMps," +
            "ActualLFLMps,ActualLFRMps,ActualLRLMps,ActualLRRMps,ActualRFLMps,ActualRFRMps,ActualRRLMps,ActualRRRMps," +
            "TargetThLFDegrees,TargetThLRDegrees,TargetThRFDegrees,TargetThRRDegrees,ActualThLFDegrees,ActualThLRDegrees,ActualThRFDegrees,ActualThRRDegrees," +
            "ActualBodyVxMps,ActualBodyVyMps,ActualBodyOmegaRadps,ActualBodyVelocityValid,ClampMotionAllowedFromC,WheelDisableForArmRequest," +
            "WheelArmInterlockStage,WheelArmRestoreAllowed,LeftArmCommand,RightArmCommand,LeftArmPcOutput,RightArmPcOutput,LeftArmPosition,RightArmPosition," +
            "LeftArmActualRpm,RightArmActualRpm,LeftArmControlWord,RightArmControlWord,LeftArmTxControlWord,RightArmTxControlWord,LeftArmTxSpeedRaw,RightArmTxSpeedRaw,McuRxAgeMs,LeftArmState,RightArmState,LeftArmError,RightArmError,LeftArmStateAgeMs,RightArmStateAgeMs," +
            "LeftArmSpeedAgeMs,RightArmSpeedAgeMs";
        private const string Header =
            "UtcTime,MonotonicTicks,Kind,Detail,PayloadBase64,DroppedRecords," + SnapshotColumns;
        /// <summary>
        /// Number of snapshot columns, taken as the comma count plus one; Encode pads every row to
        /// this width.
        /// </summary>
        private static readonly int SnapshotColumnCount = SnapshotColumns.Count(character => character == ',') + 1;

        private readonly long _segmentBytes;
        private readonly long _quotaBytes;
        private readonly int _dataCapacity;
        /// <summary>
        /// Guards the queues and all mutable state, and also serves as the Monitor object the
        /// writer waits on.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Events are dequeued ahead of data, so they are written first even when the data queue is
        /// backed up.
        /// </summary>
        private readonly Queue<Entry> _events = new();
        private readonly Queue<Entry> _data = new();
        /// <summary>
        /// Packets from up to the last 8 seconds, capped at PacketCapacity; they reach the file
        /// only when a fault copies them or they arrive inside the post-fault window.
        /// </summary>
        private readonly Queue<Entry> _recentPackets = new();
        private Thread _writer;
        /// <summary>
        /// Volatile so the public methods can make a quick check without the lock before confirming
        /// it inside the lock.
        /// </summary>
        private volatile bool _shutdown;
        private volatile bool _enabled;
        /// <summary>
        /// Earliest tick at which the next snapshot may begin; 0 allows one immediately.
        /// </summary>
        private long _nextSnapshotAt;
        /// <summary>
        /// Packets whose ticks are less than or equal to this value go straight to the data queue.
        /// </summary>
        private long _postUntil;
        private long _dropped;
        /// <summary>
        /// 0 means no packet has arrived since logging was last toggled; read without the lock by
        /// PacketAgeMilliseconds.
        /// </summary>
        private long _lastPacketAt;
        /// <summary>
        /// Last observed alarm, red-light and parse state, used to log only changes; SetEnabled
        /// clears them so the first observation after enabling is always logged.
        /// </summary>
        private int? _alarmLevel;
        private string _alarmInfo;
        private string _redReason;
        private string _parseError;
        private WriteState _writeState;
        private string _writeError;
        private string _path = "";
        /// <summary>
        /// SetEnabled does not clear it, so settings unchanged across a re-enable produce no new
        /// Settings event, though each new segment still writes them as SettingsAtRotation.
        /// </summary>
        private volatile string _settings;

        /// <summary>
        /// Defaults are 16 MiB per segment and 512 MiB for all segments in the directory.
        /// </summary>
        internal BlueDiagnosticLogger(long segmentBytes = 16 * 1024 * 1024, long quotaBytes = 512 * 1024 * 1024, int dataCapacity = 2048)
        {
            _segmentBytes = segmentBytes;
            _quotaBytes = quotaBytes;
            _dataCapacity = dataCapacity;
        }

        internal bool Enabled => _enabled;
        internal string Status => ReadStatus().Status;
        internal long DroppedRecords => Interlocked.Read(ref _dropped);
        /// <summary>
        /// Maps the write state to a status text and appends the cumulative drop count when it is
        /// non-zero.
        /// </summary>
        internal (bool Enabled, string Status, string Path, long DroppedRecords) ReadStatus()
        {
            lock (_gate)
            {
                // WriteFailed reads differently depending on whether logging is still enabled,
                // since the writer keeps retrying only while it is.
                string writeStatus = _writeState switch
                {
                    WriteState.WaitingForWrite => "已开启，等待写入",
                    WriteState.Recording => "已开启，记录中",
                    WriteState.Draining => "已关闭，正在保存已采集记录",
                    WriteState.Stopped => "已关闭",
                    WriteState.StartupFailed => "已关闭，启动失败：" + _writeError,
                    WriteState.WriteFailed when _enabled => "已开启，写入失败，正在重试：" + _writeError,
                    WriteState.WriteFailed => "已关闭，收尾写入失败：" + _writeError,
                    _ => "等待启动",
                };
                var dropped = DroppedRecords;
                if (dropped != 0) writeStatus += $"，累计丢弃 {dropped} 条";
                return (_enabled, writeStatus, _path, dropped);
            }
        }

        /// <summary>
        /// Starts at most one writer; calls after a writer exists or after Shutdown do nothing. The
        /// LoggingEnabled event is queued before the thread starts, and a failed thread start
        /// clears it again and reports StartupFailed.
        /// </summary>
        internal void Start(string directory, int carNumber)
        {
            lock (_gate)
            {
                if (_writer != null || _shutdown) return;
                SetEnabled(true);
                _writer = new Thread(() => WriteLoop(directory, carNumber)) { IsBackground = true, Name = "BlueDiagnosticWriter" };
                try
                {
                    _writer.Start();
                }
                catch (Exception error)
                {
                    _writer = null;
                    _enabled = false;
                    _events.Clear();
                    _writeError = error.Message;
                    _writeState = WriteState.StartupFailed;
                }
            }
        }

        /// <summary>
        /// Switching only works while a writer exists and Shutdown has not been called.
        /// </summary>
        internal void Toggle()
        {
            lock (_gate)
            {
                if (_writer != null && !_shutdown)
                    SetEnabled(!_enabled);
            }
        }

        /// <summary>
        /// Must run under _gate, because Enqueue pulses the monitor. Resets all change-tracking and
        /// fault-window state so each enabled period starts fresh, and queues a LoggingEnabled or
        /// LoggingDisabled marker event.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            _nextSnapshotAt = 0;
            _alarmLevel = null;
            _alarmInfo = _redReason = _parseError = null;
            _recentPackets.Clear();
            _postUntil = 0;
            Volatile.Write(ref _lastPacketAt, 0);
            _writeState = enabled ? WriteState.WaitingForWrite : WriteState.Draining;
            Enqueue(_events, EventCapacity, new Entry(Stopwatch.GetTimestamp(), DateTime.UtcNow, enabled ? "LoggingEnabled" : "LoggingDisabled"));
        }

        /// <summary>
        /// Limits snapshots to one per tenth of a second; for example, with a 10 MHz Stopwatch a
        /// true result at tick 5,000,000 blocks further snapshots until tick 6,000,000. A true
        /// result is meant to be followed by RecordSnapshot.
        /// </summary>
        internal bool TryBeginSnapshot(long ticks)
        {
            if (!_enabled) return false;
            lock (_gate)
            {
                if (!_enabled || ticks < _nextSnapshotAt) return false;
                _nextSnapshotAt = ticks + Stopwatch.Frequency / 10;
                return true;
            }
        }

        /// <summary>
        /// The values array is queued by reference and encoded later on the writer thread, so the
        /// caller should not change it after passing it in.
        /// </summary>
        internal void RecordSnapshot(long ticks, object[] values)
        {
            lock (_gate)
                if (_enabled) Enqueue(_data, _dataCapacity, new Entry(ticks, DateTime.UtcNow, "Snapshot", Snapshot: values));
        }

        /// <summary>
        /// Logs the settings text only when it differs from the last one recorded; it is not a
        /// fault.
        /// </summary>
        internal void RecordSettings(string settings, long ticks)
        {
            lock (_gate)
            {
                if (!_enabled || _settings == settings) return;
                _settings = settings;
                AddEvent("Settings", settings, ticks, false);
            }
        }

        /// <summary>
        /// A level change to 1 or 2 is a fault and is logged as AlarmLevel1 or AlarmLevel2. The
        /// same level with new info gives AlarmInfoChanged, and any other change, including the
        /// first observation of level 0, gives AlarmChanged.
        /// </summary>
        internal void ObserveAlarm(int level, int emergency, bool dispatchLost, string alarmInfo, string vehicleStatus, long ticks)
        {
            if (!_enabled) return;
            lock (_gate)
            {
                if (!_enabled || (_alarmLevel == level && _alarmInfo == alarmInfo)) return;
                var previous = _alarmLevel;
                _alarmLevel = level;
                _alarmInfo = alarmInfo;
                bool faulted = previous != level && (level is 1 or 2);
                string kind = faulted ? $"AlarmLevel{level}" : previous == level ? "AlarmInfoChanged" : "AlarmChanged";
                AddEvent(kind, $"PreviousLevel={previous}; Level={level}; AlarmInfo={alarmInfo}; " +
                        $"Emergency={emergency}; DispatchLost={dispatchLost}; VehicleStatus={vehicleStatus}", ticks, faulted);
            }
        }

        /// <summary>
        /// Only the current reason is stored while red; a red light with a null reason equals the
        /// cleared state and logs nothing. Clearing logs the previous reason.
        /// </summary>
        internal void ObserveRedLight(bool red, string reason, long ticks)
        {
            if (!_enabled) return;
            lock (_gate)
            {
                string current = red ? reason : null;
                if (!_enabled || _redReason == current) return;
                string previous = _redReason;
                _redReason = current;
                AddEvent(red ? "RedLight" : "RedLightCleared", red ? current : previous, ticks, red);
            }
        }

        internal void RecordEvent(string kind, string detail, long ticks, bool fault = false)
        {
            if (!_enabled) return;
            lock (_gate)
                if (_enabled) AddEvent(kind, detail, ticks, fault);
        }

        /// <summary>
        /// A fault clears the snapshot throttle so the next snapshot is taken at once. If the fault
        /// falls outside the current post window, buffered packets from the last 8 seconds that
        /// were not already written are copied.
        /// </summary>
        private void AddEvent(string kind, string detail, long ticks, bool fault)
        {
            Enqueue(_events, EventCapacity, new Entry(ticks, DateTime.UtcNow, kind, Detail: detail));
            if (!fault) return;
            _nextSnapshotAt = 0;
            // Example: a first fault at T sets the window to T+4s. A second fault at T+2s copies
            // nothing and extends the window to T+6s. A fault at T+5s after a T+4s window copies
            // only packets later than T+4s.
            if (ticks > _postUntil)
            {
                foreach (var packet in _recentPackets)
                    if (packet.Ticks >= ticks - PreFaultTicks && packet.Ticks > _postUntil)
                        Enqueue(_data, _dataCapacity, packet);
            }
            _postUntil = Math.Max(_postUntil, ticks + PostFaultTicks);
        }

        /// <summary>
        /// Every packet goes into the recent buffer; it is queued for writing only inside a
        /// post-fault window. A change of parse error is logged, and the move into an error counts
        /// as a fault.
        /// </summary>
        internal void RecordPacket(long ticks, byte[] payload, string parseError = null)
        {
            if (!_enabled) return;
            lock (_gate)
            {
                if (!_enabled) return;
                Volatile.Write(ref _lastPacketAt, ticks);
                var entry = new Entry(ticks, DateTime.UtcNow, "McuPacket", parseError, Payload: payload);
                // Drops packets older than 8 seconds, and drops the oldest while the buffer is
                // full, so it never holds more than PacketCapacity entries.
                while (_recentPackets.TryPeek(out var oldest) && (oldest.Ticks < ticks - PreFaultTicks || _recentPackets.Count >= PacketCapacity))
                    _recentPackets.Dequeue();
                _recentPackets.Enqueue(entry);
                if (ticks <= _postUntil) Enqueue(_data, _dataCapacity, entry);
                if (_parseError != parseError)
                {
                    _parseError = parseError;
                    AddEvent(parseError == null ? "McuParseRecovered" : "McuParseError", parseError, ticks, parseError != null);
                }
            }
        }

        /// <summary>
        /// Example: with a 10 MHz Stopwatch, 500,000 ticks since the last packet gives 50 ms.
        /// Earlier ticks clamp to 0, and null means no packet since the last toggle.
        /// </summary>
        internal double? PacketAgeMilliseconds(long ticks)
        {
            var last = Volatile.Read(ref _lastPacketAt);
            return last == 0 ? null : Math.Max(0, (ticks - last) * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// Callers must hold _gate, because Monitor.Pulse throws otherwise; the pulse wakes the
        /// writer if it is waiting.
        /// </summary>
        private void Enqueue(Queue<Entry> queue, int capacity, Entry entry)
        {
            if (queue.Count == capacity) Interlocked.Increment(ref _dropped);
            else
            {
                queue.Enqueue(entry);
                Monitor.Pulse(_gate);
            }
        }

        /// <summary>
        /// Runs only once. It queues the disabled marker, lets the writer drain the remaining
        /// entries, and waits at most two seconds for it to finish.
        /// </summary>
        internal void Shutdown()
        {
            Thread writer;
            lock (_gate)
            {
                if (_shutdown) return;
                if (_enabled) SetEnabled(false);
                _shutdown = true;
                writer = _writer;
                Monitor.Pulse(_gate);
            }
            if (writer == null) return;
            writer.Join(TimeSpan.FromSeconds(2));
        }

        private void WriteLoop(string directory, int carNumber)
        {
            FileStream file = null;
            long fileBytes = 0, segmentBytes = 0;
            var idle = Stopwatch.StartNew();
            var fieldMap = ReadFieldMap();
            while (true)
            {
                Entry entry;
                bool hasEntry, stopSegment;
                lock (_gate)
                {
                    // Without an open file the writer sleeps until pulsed; with one it wakes every
                    // 200 ms so the idle flush and the segment close can run.
                    if (_events.Count == 0 && _data.Count == 0 && !_shutdown)
                        Monitor.Wait(_gate, file == null ? Timeout.Infinite : 200);
                    hasEntry = _events.TryDequeue(out entry) || _data.TryDequeue(out entry);
                    if (!hasEntry && _shutdown) break;
                    // Both queues are empty and logging is off, so the current segment can be
                    // closed.
                    stopSegment = !hasEntry && !_enabled;
                }
                try
                {
                    if (hasEntry)
                    {
                        var bytes = Encode(entry);
                        // A new segment is opened when none is open or this entry would push the
                        // current file past the segment size.
                        if (file == null || fileBytes + bytes.Length > _segmentBytes)
                        {
                            CloseSegment(ref file);
                            file = OpenSegment(directory, carNumber, fieldMap);
                            // segmentBytes stays at the size of the new segment's header lines, so
                            // the check below asks whether the entry fits in an otherwise empty
                            // segment.
                            fileBytes = segmentBytes = file.Position;
                            idle.Restart();
                        }
                        // Entries larger than a whole segment can never fit, so they are counted
                        // as dropped.
                        if (segmentBytes + bytes.Length <= _segmentBytes) file.Write(bytes);
                        else Interlocked.Increment(ref _dropped);
                        fileBytes = file.Position;
                        lock (_gate)
                        {
                            _writeState = _enabled ? WriteState.Recording : WriteState.Draining;
                        }
                    }
                    if (stopSegment)
                    {
                        CloseSegment(ref file);
                        lock (_gate)
                        {
                            if (!_enabled && _writeState != WriteState.WriteFailed)
                                _writeState = WriteState.Stopped;
                        }
                    }
                    else if (file != null && idle.ElapsedMilliseconds >= 500)
                    {
                        file.Flush();
                        idle.Restart();
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    if (hasEntry) Interlocked.Increment(ref _dropped);
                    ReportWriteFailure(error);
                    try
                    {
                        CloseSegment(ref file);
                    }
                    catch (IOException closeError)
                    {
                        ReportWriteFailure(closeError);
                    }
                    if (!_shutdown) Thread.Sleep(1000);
                }
            }
            try { CloseSegment(ref file); }
            catch (IOException error) { ReportWriteFailure(error); }
            // A WriteFailed state stays visible after exit instead of being replaced by Stopped.
            lock (_gate)
                if (_writeState != WriteState.WriteFailed)
                    _writeState = WriteState.Stopped;
        }

        private void ReportWriteFailure(Exception error)
        {
            lock (_gate)
            {
                _writeError = error.Message;
                _writeState = WriteState.WriteFailed;
            }
        }

        /// <summary>
        /// The reference is cleared before Dispose, so even if Dispose throws, the writer holds no
        /// broken stream and opens a new one next time.
        /// </summary>
        private static void CloseSegment(ref FileStream file)
        {
            var current = file;
            file = null;
            current?.Dispose();
        }

        private FileStream OpenSegment(string directory, int carNumber, string fieldMap)
        {
            directory = string.IsNullOrWhiteSpace(directory) ? "logs/blue-diagnostic" : directory;
            // A relative directory is resolved against the application base directory, not the
            // current working directory.
            var directoryInfo = Directory.CreateDirectory(Path.GetFullPath(directory, AppContext.BaseDirectory));
            // Names start with a UTC timestamp, so ordinal order puts the oldest segments first.
            var existing = directoryInfo.GetFiles(FilePrefix + "*.csv").OrderBy(file => file.Name, StringComparer.Ordinal).ToArray();
            long quotaBytes = existing.Sum(file => file.Length);
            foreach (var oldFile in existing)
            {
                // Deletes oldest files until a full new segment fits; with the defaults, deletion
                // stops once existing files total at most 496 MiB.
                if (quotaBytes <= _quotaBytes - _segmentBytes) break;
                var oldBytes = oldFile.Length;
                oldFile.Delete();
                quotaBytes -= oldBytes;
            }
            var utcTime = DateTime.UtcNow;
            var ticks = Stopwatch.GetTimestamp();
            // The timestamp to 100 ns plus a GUID keeps names unique; CreateNew below fails rather
            // than overwrite.
            var file = FormattableString.Invariant($"{FilePrefix}{utcTime:yyyyMMdd_HHmmss_fffffff}_Car{carNumber}_{Guid.NewGuid():N}.csv");
            var path = Path.Combine(directoryInfo.FullName, file);
            // FileShare.Read lets other processes read the file while it is being written.
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
            try
            {
                stream.Write(Utf8.GetPreamble());
                stream.Write(Utf8.GetBytes(Header + "\n"));
                // The Stopwatch frequency lets readers turn MonotonicTicks into time, and the
                // module version id identifies the running build.
                stream.Write(Encode(new Entry(ticks, utcTime, "Segment", $"CarNum={carNumber}; StopwatchFrequency={Stopwatch.Frequency}; Build={typeof(BlueDiagnosticLogger).Module.ModuleVersionId}")));
                if (fieldMap != null) stream.Write(Encode(new Entry(ticks, utcTime, "McuFieldMap", fieldMap)));
                var settings = _settings;
                if (settings != null) stream.Write(Encode(new Entry(ticks, utcTime, "SettingsAtRotation", settings)));
                stream.Flush();
                // Published under the lock because ReadStatus reads it from other threads.
                lock (_gate) _path = path;
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Read once when the writer starts; null when the assembly has no such embedded resource.
        /// </summary>
        private static string ReadFieldMap()
        {
            using var stream = typeof(BlueDiagnosticLogger).Assembly.GetManifestResourceStream("MCURoutine.bin.json");
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Columns follow Header: UTC time, ticks, kind, detail, Base64 payload and the drop count
        /// as it stands at encode time, not queue time, followed by the snapshot cells.
        /// </summary>
        private byte[] Encode(Entry entry)
        {
            var line = new StringBuilder();
            line.Append(entry.UtcTime.ToString("O", CultureInfo.InvariantCulture)).Append(',')
                .Append(entry.Ticks.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(entry.Kind).Append(',');
            AppendCell(line, entry.Detail);
            line.Append(',');
            if (entry.Payload != null) line.Append(Convert.ToBase64String(entry.Payload));
            line.Append(',').Append(DroppedRecords.ToString(CultureInfo.InvariantCulture));
            var snapshot = entry.Snapshot;
            if (snapshot != null) foreach (var value in snapshot) { line.Append(','); AppendCell(line, value); }
            // Padding keeps every row the same width: an event row gets SnapshotColumnCount empty
            // cells, and a snapshot with N values gets the rest.
            line.Append(',', SnapshotColumnCount - (snapshot?.Length ?? 0)).Append('\n');
            return Utf8.GetBytes(line.ToString());
        }

        /// <summary>
        /// Null writes an empty cell, booleans write 1 or 0, and numbers use the invariant culture.
        /// Strings are quoted, with CR and LF replaced by spaces and quotes doubled, so each entry
        /// stays on one CSV line.
        /// </summary>
        private static void AppendCell(StringBuilder line, object value)
        {
            switch (value)
            {
                case null:
                    return;
                case bool boolean:
                    line.Append(boolean ? '1' : '0');
                    break;
                case string text:
                    line.Append('"').Append(text.Replace('\r', ' ').Replace('\n', ' ').Replace("\"", "\"\"")).Append('"');
                    break;
                case IFormattable formattable:
                    line.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
                    break;
                default:
                    line.Append(value);
                    break;
            }
        }

        private readonly record struct Entry(long Ticks, DateTime UtcTime,
            string Kind, string Detail = null, object[] Snapshot = null, byte[] Payload = null);

        /// <summary>
        /// WaitingForStartup is the default value before Start, and ReadStatus shows it through the
        /// default branch.
        /// </summary>
        private enum WriteState
        {
            WaitingForStartup,
            WaitingForWrite,
            Recording,
            Draining,
            Stopped,
            StartupFailed,
            WriteFailed,
        }
    }
}
