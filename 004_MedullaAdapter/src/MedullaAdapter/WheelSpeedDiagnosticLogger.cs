/*
 * Records wheel-speed diagnostics for one session into two CSV files: one line per CAN feedback
 * event, and a throttled snapshot of the cart's control and feedback state. The record methods
 * build each line on the calling thread and push it onto a bounded concurrent queue. A single
 * background writer thread takes lines off the queue and writes each to the file chosen by its
 * flag. Start opens both files, writes their headers, resets the counters and launches the writer.
 * Stop clears the running flag, wakes the writer, waits for it, then flushes and closes the files.
 * Record calls made while not running are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter
{
    internal sealed class WheelSpeedDiagnosticLogger : IDisposable
    {
        /// <summary>
        /// Limit on records waiting in the queue. Once it is reached, new records are counted as
        /// dropped instead of queued, so memory stays bounded if the writer falls behind.
        /// </summary>
        private const int MaximumQueuedRecords = 100000;
        /// <summary>
        /// Minimum spacing between snapshot lines. For example, snapshots requested at 0, 10 and 25
        /// ms keep only the ones at 0 and 25 ms, because 10 − 0 &lt; 20.
        /// </summary>
        private const double SnapshotIntervalMilliseconds = 20.0;

        /// <summary>
        /// Shared by the caller threads that produce records and the writer thread that consumes
        /// them. Each record carries the flag that picks its target file.
        /// </summary>
        private readonly ConcurrentQueue<LogRecord> _records = new();
        /// <summary>
        /// Set after every enqueue and by Stop. A writer idling in WaitOne then wakes at once
        /// instead of waiting out its 100 ms timeout.
        /// </summary>
        private readonly AutoResetEvent _recordsAvailable = new(false);
        /// <summary>
        /// Serializes Start and Stop, so the files, the counters and the writer thread are created
        /// and torn down together.
        /// </summary>
        private readonly object _lifecycleLock = new();
        /// <summary>
        /// Started in Start and stopped in Stop. The ElapsedMs values in both files are computed
        /// from _startTimestamp, not from this stopwatch.
        /// </summary>
        private System.Diagnostics.Stopwatch? _stopwatch;
        private Thread? _writerThread;
        private StreamWriter? _canWriter;
        private StreamWriter? _snapshotWriter;
        /// <summary>
        /// Volatile so that record methods on other threads, and the writer loop, see Stop's change
        /// without taking the lock.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Interlocked count of queued records, used to enforce MaximumQueuedRecords. Enqueue
        /// increments it before adding a record, and WriterLoop decrements it on each dequeue.
        /// </summary>
        private int _queuedRecordCount;
        /// <summary>
        /// Shared by both CAN record methods, so motor and steering events share one
        /// ReceiveSequence numbering, which starts at 1 after each Start.
        /// </summary>
        private long _receiveSequence;
        private long _snapshotSequence;
        /// <summary>
        /// Written as a trailer line into both files when the writer loop ends, but only if it is
        /// above zero.
        /// </summary>
        private long _droppedRecordCount;
        /// <summary>
        /// Raw Stopwatch tick value taken at Start. Every elapsed-time column in both files is
        /// measured from this value.
        /// </summary>
        private long _startTimestamp;
        /// <summary>
        /// Negative infinity makes the first snapshot after Start always pass the interval check,
        /// since any finite value minus −∞ is +∞.
        /// </summary>
        private double _lastSnapshotMilliseconds = double.NegativeInfinity;

        /// <summary>
        /// Empty until the first Start. Both paths keep the last session's values after Stop.
        /// </summary>
        public string CanLogPath { get; private set; } = "";
        public string SnapshotLogPath { get; private set; } = "";

        public bool IsRunning => _isRunning;

        /// <summary>
        /// A call made while already running returns without touching the current files. File names
        /// combine local time to the millisecond with the car number, e.g. car 3 gives
        /// "&lt;time&gt;_Car3_can.csv" and "&lt;time&gt;_Car3_snapshot.csv".
        /// </summary>
        public void Start(string directory, int carNumber)
        {
            lock (_lifecycleLock)
            {
                if (_isRunning)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(directory))
                {
                    throw new ArgumentException("轮速诊断目录不能为空。", nameof(directory));
                }

                // CreateDirectory also succeeds when the directory already exists.
                Directory.CreateDirectory(directory);
                string instance = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_Car{carNumber}";
                CanLogPath = Path.Combine(directory, instance + "_can.csv");
                SnapshotLogPath = Path.Combine(directory, instance + "_snapshot.csv");
                // CreateWriter opens without append, so an existing file with the same name is
                // replaced.
                _canWriter = CreateWriter(CanLogPath);
                _snapshotWriter = CreateWriter(SnapshotLogPath);
                // Columns must match the argument order of string.Join in RecordCanFeedback and
                // RecordSteeringAngleFeedback. Every CAN line has ten fields, and columns an event
                // type does not use are left empty.
                _canWriter.WriteLine("ElapsedMs,ReceiveSequence,CanId,EventType,ChannelName,RawRpm,SpeedMps,PositionMm,RawAngle,AngleDegrees");
                // The header must stay in step with the field order in RecordSnapshot. A new
                // column has to be added at the same position in both places, or the data shifts
                // under the wrong headings.
                _snapshotWriter.WriteLine(
                    "ElapsedMs,SnapshotSequence,ControlElapsedMs,ControlSequence,ControlAgeMs," +
                    "WheelCommandElapsedMs,WheelCommandSequence,WheelCommandAgeMs,CarNum,ManualControlMode,ManualMode," +
                    "SendThresSpeed,VoltageV,AlarmLevel,ChassisMode,WheelAbleState,DiffSteerKp,DiffSteerKi,DiffSteerKd," +
                    "DiffSteerMaxI,DiffSteerDeadZone,DiffSteerThresh,DiffSteerSpeedAcc," +
                    "DiffSteerRateFeedforwardGain,DiffSteerWheelDistanceMillimeters,DiffSteerRateFeedforwardMaximumSpeed," +
                    "FeedforwardDeltaTimeMs,TargetRateThLeftFrontDegreesPerSecond,TargetRateThLeftRearDegreesPerSecond," +
                    "TargetRateThRightFrontDegreesPerSecond,TargetRateThRightRearDegreesPerSecond,FeedforwardLimitedLeftFront,FeedforwardLimitedLeftRear," +
                    "FeedforwardLimitedRightFront,FeedforwardLimitedRightRear,PidOutLeftFront,PidOutLeftRear,PidOutRightFront,PidOutRightRear," +
                    "RateFeedforwardLeftFront,RateFeedforwardLeftRear,RateFeedforwardRightFront,RateFeedforwardRightRear," +
                    "TotalDiffLeftFront,TotalDiffLeftRear,TotalDiffRightFront,TotalDiffRightRear," +
                    "CmdLFL,CmdLFR,CmdLRL,CmdLRR,CmdRFL,CmdRFR,CmdRRL,CmdRRR," +
                    "PidLFL,PidLFR,PidLRL,PidLRR,PidRFL,PidRFR,PidRRL,PidRRR," +
                    "SentLFLMps,SentLFRMps,SentLRLMps,SentLRRMps,SentRFLMps,SentRFRMps,SentRRLMps,SentRRRMps," +
                    "CommandLimitedLFL,CommandLimitedLFR,CommandLimitedLRL,CommandLimitedLRR,CommandLimitedRFL,CommandLimitedRFR,CommandLimitedRRL,CommandLimitedRRR," +
                    "PairCommandLimitedLeftFront,PairCommandLimitedLeftRear,PairCommandLimitedRightFront,PairCommandLimitedRightRear,WheelCommandSuppressed," +
                    "ActualLFL,ActualLFR,ActualLRL,ActualLRR,ActualRFL,ActualRFR,ActualRRL,ActualRRR," +
                    "ActualLeftFront,ActualLeftRear,ActualRightFront,ActualRightRear,PositionLFL,PositionLFR,PositionLRL,PositionLRR,PositionRFL,PositionRFR,PositionRRL,PositionRRR," +
                    "CurrentLFLAmps,CurrentLFRAmps,CurrentLRLAmps,CurrentLRRAmps,CurrentRFLAmps,CurrentRFRAmps,CurrentRRLAmps,CurrentRRRAmps," +
                    "TargetThLeftFront,TargetThLeftRear,TargetThRightFront,TargetThRightRear," +
                    "ActualThLeftFront,ActualThLeftRear,ActualThRightFront,ActualThRightRear," +
                    "ErrorThLeftFront,ErrorThLeftRear,ErrorThRightFront,ErrorThRightRear," +
                    "ActualThLeftFrontReceiveElapsedMs,ActualThLeftFrontReceiveSequence,ActualThLeftFrontAgeMs," +
                    "ActualThLeftRearReceiveElapsedMs,ActualThLeftRearReceiveSequence,ActualThLeftRearAgeMs," +
                    "ActualThRightFrontReceiveElapsedMs,ActualThRightFrontReceiveSequence,ActualThRightFrontAgeMs," +
                    "ActualThRightRearReceiveElapsedMs,ActualThRightRearReceiveSequence,ActualThRightRearAgeMs");

                // Discards anything still queued from an earlier session, so it cannot land in the
                // new files.
                while (_records.TryDequeue(out _))
                {
                }

                // Counters reset here, so sequences restart at 1 and the dropped count covers only
                // this session.
                _queuedRecordCount = 0;
                _receiveSequence = 0;
                _snapshotSequence = 0;
                _droppedRecordCount = 0;
                _lastSnapshotMilliseconds = double.NegativeInfinity;
                // Set before _isRunning becomes true, so no record method measures elapsed time
                // against the previous session's start.
                _startTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                _stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Raised only after both writers exist. The writer thread uses them without null
                // checks, and the record methods use this flag as their gate.
                _isRunning = true;
                // A background thread, so it does not keep the process alive if Stop is never
                // called.
                _writerThread = new Thread(WriterLoop) { IsBackground = true, Name = "WheelSpeedDiagnosticWriter" };
                _writerThread.Start();
            }
        }

        /// <summary>
        /// Returns at once when already stopped. The flag is cleared and the event set under the
        /// lock, but Join runs outside the lock so that it is not held for up to 3 s.
        /// </summary>
        public void Stop()
        {
            Thread? thread;
            lock (_lifecycleLock)
            {
                if (!_isRunning && _writerThread == null)
                {
                    return;
                }

                // Once this is false, the writer loop keeps going only until the queue is empty.
                // It then writes the dropped-record trailer and flushes.
                _isRunning = false;
                thread = _writerThread;
                _recordsAvailable.Set();
            }

            // Waits at most 3000 ms for the writer to drain and exit.
            thread?.Join(3000);

            // Writers are flushed, disposed and set to null under the lock, so a later Start sees
            // a consistent stopped state.
            lock (_lifecycleLock)
            {
                _canWriter?.Flush();
                _snapshotWriter?.Flush();
                _canWriter?.Dispose();
                _snapshotWriter?.Dispose();
                _canWriter = null;
                _snapshotWriter = null;
                _writerThread = null;
                _stopwatch?.Stop();
            }
        }

        /// <summary>
        /// Builds a MotorSpeedPosition line, filling the rpm, speed and position columns and
        /// leaving the two angle columns empty. The CAN id prints as three-digit hex, e.g. 42 gives
        /// "0x02A".
        /// </summary>
        public void RecordCanFeedback(ushort canId, string motorName, float rawRpm, float speedMetersPerSecond, float positionMillimeters)
        {
            if (!_isRunning)
            {
                return;
            }

            // The time is taken on the caller's thread when the feedback arrives, not when the
            // line is later written.
            double elapsedMilliseconds = GetElapsedMilliseconds(System.Diagnostics.Stopwatch.GetTimestamp());
            long sequence = Interlocked.Increment(ref _receiveSequence);
            string line = string.Join(",",
                Format(elapsedMilliseconds),
                sequence.ToString(CultureInfo.InvariantCulture),
                $"0x{canId:X3}",
                "MotorSpeedPosition",
                motorName,
                Format(rawRpm),
                Format(speedMetersPerSecond),
                Format(positionMillimeters),
                "",
                "");
            Enqueue(new LogRecord(true, line));
        }

        /// <summary>
        /// Same ten-column layout as the motor line, but the rpm, speed and position columns are
        /// blank and the raw angle and degrees columns are filled.
        /// </summary>
        public void RecordSteeringAngleFeedback(ushort canId, string wheelName, int rawAngle, float angleDegrees)
        {
            if (!_isRunning)
            {
                return;
            }

            // The sequence comes from the same counter as motor feedback, so interleaved events
            // can be ordered across both types.
            double elapsedMilliseconds = GetElapsedMilliseconds(System.Diagnostics.Stopwatch.GetTimestamp());
            long sequence = Interlocked.Increment(ref _receiveSequence);
            string line = string.Join(",",
                Format(elapsedMilliseconds),
                sequence.ToString(CultureInfo.InvariantCulture),
                $"0x{canId:X3}",
                "SteeringAngle",
                wheelName,
                "",
                "",
                "",
                rawAngle.ToString(CultureInfo.InvariantCulture),
                Format(angleDegrees));
            Enqueue(new LogRecord(true, line));
        }

        /// <summary>
        /// Skips a null cart and any call within 20 ms of the last accepted snapshot. For example,
        /// a call at 35.5 ms after one accepted at 20 ms gives 15.5 &lt; 20, so it is skipped.
        /// </summary>
        public void RecordSnapshot(DiverCartDefinition cart)
        {
            if (!_isRunning || cart == null)
            {
                return;
            }

            // One timestamp serves both the row's ElapsedMs and every age column, so all ages in a
            // row refer to the same instant.
            long currentTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            double elapsedMilliseconds = GetElapsedMilliseconds(currentTimestamp);
            if (elapsedMilliseconds - _lastSnapshotMilliseconds < SnapshotIntervalMilliseconds)
            {
                return;
            }

            _lastSnapshotMilliseconds = elapsedMilliseconds;
            long sequence = Interlocked.Increment(ref _snapshotSequence);
            // Interlocked.Read reads each 64-bit value in one piece, even on 32-bit platforms.
            long controlTimestamp = Interlocked.Read(in cart.DiffSteerControlTimestamp);
            long controlSequence = Interlocked.Read(in cart.DiffSteerControlSequence);
            long commandTimestamp = Interlocked.Read(in cart.WheelCommandTimestamp);
            long commandSequence = Interlocked.Read(in cart.WheelCommandSequence);
            long actualThLeftFrontTimestamp = Interlocked.Read(in cart.ActualThLeftFrontTimestamp);
            long actualThLeftFrontSequence = Interlocked.Read(in cart.ActualThLeftFrontSequence);
            long actualThLeftRearTimestamp = Interlocked.Read(in cart.ActualThLeftRearTimestamp);
            long actualThLeftRearSequence = Interlocked.Read(in cart.ActualThLeftRearSequence);
            long actualThRightFrontTimestamp = Interlocked.Read(in cart.ActualThRightFrontTimestamp);
            long actualThRightFrontSequence = Interlocked.Read(in cart.ActualThRightFrontSequence);
            long actualThRightRearTimestamp = Interlocked.Read(in cart.ActualThRightRearTimestamp);
            long actualThRightRearSequence = Interlocked.Read(in cart.ActualThRightRearSequence);
            // Event elapsed times are blank for events stamped before Start. Ages are the snapshot
            // time minus the event time. Each pair-limited column is the OR of that pair's two
            // wheels, e.g. LeftFront is LFL || LFR. The Error columns are the target angle minus
            // the actual angle.
            string line = string.Join(",",
                Format(elapsedMilliseconds),
                sequence.ToString(CultureInfo.InvariantCulture),
                FormatEventElapsedMilliseconds(controlTimestamp),
                controlSequence.ToString(CultureInfo.InvariantCulture),
                FormatEventAgeMilliseconds(currentTimestamp, controlTimestamp),
                FormatEventElapsedMilliseconds(commandTimestamp),
                commandSequence.ToString(CultureInfo.InvariantCulture),
                FormatEventAgeMilliseconds(currentTimestamp, commandTimestamp),
                cart.CarNum.ToString(CultureInfo.InvariantCulture),
                Format((int)cart.TransmitterControlMode),
                Format(cart.ManualMode),
                Format(cart.SendThresSpeed),
                Format(cart.Voltage),
                Format(cart.AlarmLevel),
                Format(cart.ChassisMode),
                FormatBoolean(cart.WheelAbleState),
                Format(cart.DiffSteerKp),
                Format(cart.DiffSteerKi),
                Format(cart.DiffSteerKd),
                Format(cart.DiffSteerMaxI),
                Format(cart.DiffSteerDeadZone),
                Format(cart.DiffSteerThresh),
                Format(cart.DiffSteerSpeedAcc),
                Format(cart.DiffSteerRateFeedforwardGain),
                Format(cart.DiffSteerWheelDistanceMillimeters),
                Format(cart.DiffSteerRateFeedforwardMaximumSpeed),
                Format(cart.DiffSteerFeedforwardDeltaTimeMilliseconds),
                Format(cart.DiffSteerTargetRateLeftFrontDegreesPerSecond),
                Format(cart.DiffSteerTargetRateLeftRearDegreesPerSecond),
                Format(cart.DiffSteerTargetRateRightFrontDegreesPerSecond),
                Format(cart.DiffSteerTargetRateRightRearDegreesPerSecond),
                FormatBoolean(cart.DiffSteerFeedforwardLimitedLeftFront),
                FormatBoolean(cart.DiffSteerFeedforwardLimitedLeftRear),
                FormatBoolean(cart.DiffSteerFeedforwardLimitedRightFront),
                FormatBoolean(cart.DiffSteerFeedforwardLimitedRightRear),
                Format(cart.DiffSteerOutputLeftFront),
                Format(cart.DiffSteerOutputLeftRear),
                Format(cart.DiffSteerOutputRightFront),
                Format(cart.DiffSteerOutputRightRear),
                Format(cart.DiffSteerRateFeedforwardLeftFront),
                Format(cart.DiffSteerRateFeedforwardLeftRear),
                Format(cart.DiffSteerRateFeedforwardRightFront),
                Format(cart.DiffSteerRateFeedforwardRightRear),
                Format(cart.DiffSteerTotalOutputLeftFront),
                Format(cart.DiffSteerTotalOutputLeftRear),
                Format(cart.DiffSteerTotalOutputRightFront),
                Format(cart.DiffSteerTotalOutputRightRear),
                Format(cart.SpeedLeftFrontLeft),
                Format(cart.SpeedLeftFrontRight),
                Format(cart.SpeedLeftRearLeft),
                Format(cart.SpeedLeftRearRight),
                Format(cart.SpeedRightFrontLeft),
                Format(cart.SpeedRightFrontRight),
                Format(cart.SpeedRightRearLeft),
                Format(cart.SpeedRightRearRight),
                Format(cart.SpeedLFL),
                Format(cart.SpeedLFR),
                Format(cart.SpeedLRL),
                Format(cart.SpeedLRR),
                Format(cart.SpeedRFL),
                Format(cart.SpeedRFR),
                Format(cart.SpeedRRL),
                Format(cart.SpeedRRR),
                Format(cart.SentSpeedLFL),
                Format(cart.SentSpeedLFR),
                Format(cart.SentSpeedLRL),
                Format(cart.SentSpeedLRR),
                Format(cart.SentSpeedRFL),
                Format(cart.SentSpeedRFR),
                Format(cart.SentSpeedRRL),
                Format(cart.SentSpeedRRR),
                FormatBoolean(cart.WheelCommandLimitedLFL),
                FormatBoolean(cart.WheelCommandLimitedLFR),
                FormatBoolean(cart.WheelCommandLimitedLRL),
                FormatBoolean(cart.WheelCommandLimitedLRR),
                FormatBoolean(cart.WheelCommandLimitedRFL),
                FormatBoolean(cart.WheelCommandLimitedRFR),
                FormatBoolean(cart.WheelCommandLimitedRRL),
                FormatBoolean(cart.WheelCommandLimitedRRR),
                FormatBoolean(cart.WheelCommandLimitedLFL || cart.WheelCommandLimitedLFR),
                FormatBoolean(cart.WheelCommandLimitedLRL || cart.WheelCommandLimitedLRR),
                FormatBoolean(cart.WheelCommandLimitedRFL || cart.WheelCommandLimitedRFR),
                FormatBoolean(cart.WheelCommandLimitedRRL || cart.WheelCommandLimitedRRR),
                FormatBoolean(cart.WheelCommandSuppressed),
                Format(cart.ActualSpeedLeftFrontLeft),
                Format(cart.ActualSpeedLeftFrontRight),
                Format(cart.ActualSpeedLeftRearLeft),
                Format(cart.ActualSpeedLeftRearRight),
                Format(cart.ActualSpeedRightFrontLeft),
                Format(cart.ActualSpeedRightFrontRight),
                Format(cart.ActualSpeedRightRearLeft),
                Format(cart.ActualSpeedRightRearRight),
                Format(cart.ActualSpeedLeftFront),
                Format(cart.ActualSpeedLeftRear),
                Format(cart.ActualSpeedRightFront),
                Format(cart.ActualSpeedRightRear),
                Format(cart.LFLActualPos),
                Format(cart.LFRActualPos),
                Format(cart.LRLActualPos),
                Format(cart.LRRActualPos),
                Format(cart.RFLActualPos),
                Format(cart.RFRActualPos),
                Format(cart.RRLActualPos),
                Format(cart.RRRActualPos),
                Format(cart.LeftFrontLeftElectric),
                Format(cart.LeftFrontRightElectric),
                Format(cart.LeftRearLeftElectric),
                Format(cart.LeftRearRightElectric),
                Format(cart.RightFrontLeftElectric),
                Format(cart.RightFrontRightElectric),
                Format(cart.RightRearLeftElectric),
                Format(cart.RightRearRightElectric),
                Format(cart.ThLeftFront),
                Format(cart.ThLeftRear),
                Format(cart.ThRightFront),
                Format(cart.ThRightRear),
                Format(cart.ActualThLeftFront),
                Format(cart.ActualThLeftRear),
                Format(cart.ActualThRightFront),
                Format(cart.ActualThRightRear),
                Format(cart.ThLeftFront - cart.ActualThLeftFront),
                Format(cart.ThLeftRear - cart.ActualThLeftRear),
                Format(cart.ThRightFront - cart.ActualThRightFront),
                Format(cart.ThRightRear - cart.ActualThRightRear),
                FormatEventElapsedMilliseconds(actualThLeftFrontTimestamp),
                actualThLeftFrontSequence.ToString(CultureInfo.InvariantCulture),
                FormatEventAgeMilliseconds(currentTimestamp, actualThLeftFrontTimestamp),
                FormatEventElapsedMilliseconds(actualThLeftRearTimestamp),
                actualThLeftRearSequence.ToString(CultureInfo.InvariantCulture),
                FormatEventAgeMilliseconds(currentTimestamp, actualThLeftRearTimestamp),
                FormatEventElapsedMilliseconds(actualThRightFrontTimestamp),
                actualThRightFrontSequence.ToString(CultureInfo.InvariantCulture),
                FormatEventAgeMilliseconds(currentTimestamp, actualThRightFrontTimestamp),
                FormatEventElapsedMilliseconds(actualThRightRearTimestamp),
                actualThRightRearSequence.ToString(CultureInfo.InvariantCulture),
                FormatEventAgeMilliseconds(currentTimestamp, actualThRightRearTimestamp));
            // False routes the line to the snapshot file.
            Enqueue(new LogRecord(false, line));
        }

        private static StreamWriter CreateWriter(string path)
        {
            // Overwrites instead of appending, writes UTF-8 with a byte-order mark, and uses a 64
            // KB buffer.
            return new StreamWriter(path, false, new UTF8Encoding(true), 65536);
        }

        /// <summary>
        /// Increments first and backs out if the result exceeds the limit. With 100000 records
        /// queued, the next caller sees 100001, decrements again and counts one dropped record, so
        /// the queue never holds more than the limit.
        /// </summary>
        private void Enqueue(LogRecord record)
        {
            int count = Interlocked.Increment(ref _queuedRecordCount);
            if (count > MaximumQueuedRecords)
            {
                Interlocked.Decrement(ref _queuedRecordCount);
                Interlocked.Increment(ref _droppedRecordCount);
                return;
            }

            _records.Enqueue(record);
            _recordsAvailable.Set();
        }

        /// <summary>
        /// Runs on the writer thread only. The loop condition keeps it draining after Stop until
        /// the queue is empty. Any exception ends the thread with a console message.
        /// </summary>
        private void WriterLoop()
        {
            DateTime lastFlushUtc = DateTime.UtcNow;
            try
            {
                while (_isRunning || !_records.IsEmpty)
                {
                    bool wroteRecord = false;
                    while (_records.TryDequeue(out LogRecord record))
                    {
                        // Decremented per dequeue, so Enqueue's limit tracks what is really still
                        // waiting.
                        Interlocked.Decrement(ref _queuedRecordCount);
                        if (record.IsCanEvent)
                        {
                            _canWriter!.WriteLine(record.Line);
                        }
                        else
                        {
                            _snapshotWriter!.WriteLine(record.Line);
                        }

                        wroteRecord = true;
                    }

                    // Flushes only after a batch was written and at least 500 ms have passed since
                    // the last flush. A record written 300 ms after a flush stays buffered until a
                    // later batch crosses 500 ms or the final flush.
                    bool shouldFlush = wroteRecord && (DateTime.UtcNow - lastFlushUtc).TotalMilliseconds >= 500.0;
                    if (shouldFlush)
                    {
                        _canWriter!.Flush();
                        _snapshotWriter!.Flush();
                        lastFlushUtc = DateTime.UtcNow;
                    }

                    // Waits only after an empty pass. The 100 ms timeout makes the loop recheck
                    // _isRunning even if no signal arrives.
                    if (!wroteRecord)
                    {
                        _recordsAvailable.WaitOne(100);
                    }
                }

                // The trailer line begins with '#', so it can be told apart from data rows.
                long droppedCount = Interlocked.Read(in _droppedRecordCount);
                if (droppedCount > 0)
                {
                    _canWriter!.WriteLine($"# DroppedRecords={droppedCount}");
                    _snapshotWriter!.WriteLine($"# DroppedRecords={droppedCount}");
                }

                // Final flush after draining, so Stop's own flush finds little or nothing left
                // buffered.
                _canWriter!.Flush();
                _snapshotWriter!.Flush();
            }
            catch (Exception exception)
            {
                // Prints the exception message to the console. The writer thread then ends, and
                // Stop still closes the files afterward.
                Console.WriteLine("轮速诊断后台写入失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Prints up to six decimals with trailing zeros removed, using invariant culture, so the
        /// decimal point is always '.' and never clashes with the comma delimiter. For example, 2.0
        /// gives "2", 0.1234567 gives "0.123457", and 0.1f gives "0.1".
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static string FormatBoolean(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Converts ticks to milliseconds. With a Frequency of 10,000,000, a difference of 250,000
        /// ticks gives 25 ms. Timestamps earlier than Start give negative values.
        /// </summary>
        private double GetElapsedMilliseconds(long timestamp)
        {
            return (timestamp - _startTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// A timestamp earlier than Start, including zero for an event never stamped, is written as
        /// an empty field rather than a negative time.
        /// </summary>
        private string FormatEventElapsedMilliseconds(long timestamp)
        {
            if (timestamp < _startTimestamp)
                return "";
            else
                return Format(GetElapsedMilliseconds(timestamp));
        }

        /// <summary>
        /// Empty when the event was never stamped (≤ 0), or when it was stamped after
        /// currentTimestamp was read, which would give a negative age.
        /// </summary>
        private static string FormatEventAgeMilliseconds(long currentTimestamp, long eventTimestamp)
        {
            if (eventTimestamp <= 0 || eventTimestamp > currentTimestamp)
            {
                return "";
            }

            return Format((currentTimestamp - eventTimestamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        /// <summary>
        /// Stops the writer and closes the files first, then releases the wait handle that Enqueue
        /// and WriterLoop use.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _recordsAvailable.Dispose();
        }

        /// <summary>
        /// An immutable queue item pairing a finished CSV line with its target: true for the CAN
        /// file, false for the snapshot file.
        /// </summary>
        private readonly struct LogRecord
        {
            public LogRecord(bool isCanEvent, string line)
            {
                IsCanEvent = isCanEvent;
                Line = line;
            }

            public bool IsCanEvent { get; }
            public string Line { get; }
        }
    }
}
