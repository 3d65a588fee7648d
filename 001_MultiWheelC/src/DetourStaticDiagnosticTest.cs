/*
 * Records the cart's Detour-reported pose and its four-wheel feedback at a fixed period while the
 * vehicle is meant to stand still, then writes every sample to a CSV file and reports the largest
 * pose steps seen. Test runs on the caller's thread: it checks settings, stops the drive, starts a
 * background sampling thread and waits until the set duration passes or TestStop raises the stop
 * flag. Each sampling cycle builds one DiagnosticSample from a Detour read and a wheel read,
 * derives deltas against the previous successful Detour read, and appends the sample to a list
 * guarded by _sampleSyncRoot. A session number taken at start is checked at each step, so a
 * sampling thread from an earlier run that outlived its Join cannot add samples or move the delta
 * baseline of a new run. Test's finally block stops the drive when a chassis was found, joins the
 * thread and saves the CSV once recording has begun.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;
using System.Globalization;
using ClumsyCore.Pilot;
using ClumsyCore.Interfaces;
using CommonUsage.Chassis;
using FundamentalLib;
using GallaZa.Shared;
using MDCSToolBox.Clumsy.Pilot;

namespace MultiWheelC
{
    /// <summary>
    /// One run records the pose noise of a standing cart, and a second concurrent call to Test is
    /// refused by the _testRunning guard.
    /// </summary>
    [MovementTestAttribute(name = "诊断：Detour静态定位记录")]
    public sealed class DetourStaticDiagnosticTest : MovementTest
    {
        /// <summary>
        /// One row of the CSV. Nullable fields stay null when a value was not measured, such as
        /// every delta on the first Detour read of a run or the wheel values after a failed wheel
        /// read, and they are written as empty cells.
        /// </summary>
        private sealed class DiagnosticSample
        {
            public double ElapsedSeconds;
            public string LocalTimestamp;
            public bool DetourReadSucceeded;
            public double DetourCallDurationMilliseconds;
            public long? DetourTickRaw;
            public string DetourTimestamp;
            public bool DetourTimestampValid;
            public double? DetourDataAgeMilliseconds;
            public double? DetourLStep;
            public double? DetourXMillimeters;
            public double? DetourYMillimeters;
            public double? DetourYawDegrees;
            public double? LocalDeltaMilliseconds;
            public double? DetourTickDeltaMilliseconds;
            public double? DeltaXMillimeters;
            public double? DeltaYMillimeters;
            public double? DeltaYawDegrees;
            public double? DeltaPositionMillimeters;
            public bool IsRepeatedTick;
            public bool IsRepeatedPose;
            public bool IsOutOfOrderTick;
            public bool WheelReadSucceeded;
            public double? WheelBodyVxMetersPerSecond;
            public double? WheelBodyVyMetersPerSecond;
            public double? WheelBodyOmegaDegreesPerSecond;
            public double? ActualSteerLeftFrontDegrees;
            public double? ActualSteerLeftRearDegrees;
            public double? ActualSteerRightFrontDegrees;
            public double? ActualSteerRightRearDegrees;
            public double? ActualSpeedLeftFrontMetersPerSecond;
            public double? ActualSpeedLeftRearMetersPerSecond;
            public double? ActualSpeedRightFrontMetersPerSecond;
            public double? ActualSpeedRightRearMetersPerSecond;
            public string FailureReason;
        }

        /// <summary>
        /// Guards _samples, which the sampling thread appends to while SaveCsvAndReport copies it
        /// on the test thread.
        /// </summary>
        private readonly object _sampleSyncRoot = new object();
        private readonly List<DiagnosticSample> _samples = new List<DiagnosticSample>();
        private readonly Stopwatch _clock = new Stopwatch();
        private MultiWheelChassis _chassis;
        private Thread _samplingThread;
        /// <summary>
        /// Read by the sampling loop on each pass; volatile so that a false written by Test or
        /// TestStop is seen without a lock.
        /// </summary>
        private volatile bool _sampling;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked, so only one Test call records at a time;
        /// the end of the finally block sets it back to 0.
        /// </summary>
        private int _testRunning;
        /// <summary>
        /// Set to 1 by TestStop and polled by Test's wait loop; its value when the wait ends
        /// decides whether the run counts as completed automatically.
        /// </summary>
        private int _stopRequested;
        /// <summary>
        /// Incremented once per run; each sampling thread keeps the value it was started with and
        /// stops writing once the field differs.
        /// </summary>
        private int _sessionId;
        /// <summary>
        /// Baseline of the last successful Detour read, used only by CaptureDetourDelta on the
        /// sampling thread and cleared by ResetSession before that thread starts.
        /// </summary>
        private bool _hasPreviousDetourSample;
        private double _previousElapsedSeconds;
        private long _previousDetourTick;
        private double _previousDetourXMillimeters;
        private double _previousDetourYMillimeters;
        private double _previousDetourYawDegrees;

        /// <summary>
        /// Run length; the default of 20 minutes gives a wait of 1200 seconds measured on _clock.
        /// </summary>
        public double DurationMinutes = 20.0;
        /// <summary>
        /// Pause after each sample, allowed from 20 to 5000 ms, so the real period is this value
        /// plus the time spent reading.
        /// </summary>
        public int SampleIntervalMilliseconds = 50;
        /// <summary>
        /// Full path of the CSV written for the current run, or empty until SaveCsvAndReport has
        /// run.
        /// </summary>
        public string SavedFilePath { get; private set; } = string.Empty;

        public override void Test()
        {
            // A second caller returns here without touching shared state; this return lies outside
            // the try, so it leaves the running flag of the first caller alone.
            if (Interlocked.CompareExchange(ref _testRunning, 1, 0) != 0)
            {
                Console.WriteLine("Detour静态诊断已经在运行。");
                return;
            }

            var recordingStarted = false;
            var completedAutomatically = false;
            Exception testFailure = null;
            try
            {
                // Invalid settings throw before recordingStarted is set, so a run with bad
                // settings writes no CSV.
                ValidateSettings();
                _chassis = BasicPilotBase.Chassis as MultiWheelChassis;
                if (_chassis == null)
                {
                    throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法读取四轮反馈。");
                }

                // The session is reset before the thread is created, so the lambda captures the
                // new id and the run starts with an empty list and no delta baseline.
                var sessionId = ResetSession();
                // Stops the drive before sampling begins; the finally block repeats this on every
                // exit.
                _chassis.PredefinedDriveStop();
                _sampling = true;
                // The clock restarts before the thread starts, so the first sample's
                // ElapsedSeconds is near zero and the duration check below counts from here.
                _clock.Restart();
                recordingStarted = true;
                // A background thread does not keep the process alive if Test never reaches its
                // join.
                _samplingThread = new Thread(() => SamplingLoop(sessionId))
                {
                    IsBackground = true,
                    Name = "DetourStaticDiagnostic"
                };
                _samplingThread.Start();

                Console.WriteLine("Detour静态诊断开始：" +
                    $"时长={DurationMinutes:F1}min，" +
                    $"主动读取周期={SampleIntervalMilliseconds}ms，" +
                    "车辆必须保持静止。");
                Hedingben.ToastText($"Detour静态诊断开始，预计{DurationMinutes:F1}分钟后自动结束。");

                var durationSeconds = DurationMinutes * 60.0;
                // Polling every 100 ms means a stop request or the end of the duration is noticed
                // within about 100 ms.
                while (Volatile.Read(ref _stopRequested) == 0 && _clock.Elapsed.TotalSeconds < durationSeconds)
                {
                    Thread.Sleep(100);
                }
                // False when TestStop has set the flag, true when the duration ran out.
                completedAutomatically = Volatile.Read(ref _stopRequested) == 0;
            }
            catch (Exception exception)
            {
                // The exception is kept so the summary reports an early end instead of a timeout
                // or a manual stop.
                testFailure = exception;
                Console.WriteLine("Detour静态诊断失败：" + exception.Message);
            }
            finally
            {
                // Stops the loop before joining; the sampling thread also leaves by itself once
                // _sessionId changes.
                _sampling = false;
                _chassis?.PredefinedDriveStop();
                // The check avoids joining the current thread, and the wait is bounded: 50 ms
                // gives max(1000, 200) = 1000 ms and 500 ms gives 2000 ms, so a slow Detour call
                // cannot hang the test.
                if (_samplingThread != null && _samplingThread != Thread.CurrentThread)
                {
                    _samplingThread.Join(Math.Max(1000, SampleIntervalMilliseconds * 4));
                }
                _clock.Stop();
                // Saving happens even after a failure once sampling began, so partial data is
                // kept; save errors are reported but not rethrown, so the fields below are still
                // reset.
                if (recordingStarted)
                {
                    try
                    {
                        SaveCsvAndReport(completedAutomatically, testFailure);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Detour静态诊断CSV保存失败：" + exception.Message);
                        Hedingben.ToastText("Detour静态诊断CSV保存失败：" + exception.Message);
                    }
                }
                _samplingThread = null;
                _chassis = null;
                Interlocked.Exchange(ref _testRunning, 0);
            }
        }

        /// <summary>
        /// Can be called from another thread while Test waits; it only sets flags and stops the
        /// drive, leaving the join and the CSV to Test's finally block.
        /// </summary>
        public override void TestStop()
        {
            Interlocked.Exchange(ref _stopRequested, 1);
            _sampling = false;
            _chassis?.PredefinedDriveStop();
        }

        /// <summary>
        /// Clears the results and delta baseline of the previous run and returns the new session
        /// id; clearing the stop flag here keeps a TestStop from an earlier run from ending this
        /// one at once.
        /// </summary>
        private int ResetSession()
        {
            lock (_sampleSyncRoot)
            {
                _samples.Clear();
            }
            Interlocked.Exchange(ref _stopRequested, 0);
            _hasPreviousDetourSample = false;
            _previousElapsedSeconds = 0.0;
            _previousDetourTick = 0L;
            _previousDetourXMillimeters = 0.0;
            _previousDetourYMillimeters = 0.0;
            _previousDetourYawDegrees = 0.0;
            SavedFilePath = string.Empty;
            return Interlocked.Increment(ref _sessionId);
        }

        /// <summary>
        /// The interval must lie in 20 to 5000 ms inclusive; any other value throws
        /// ArgumentOutOfRangeException, which Test catches and reports.
        /// </summary>
        private void ValidateSettings()
        {
            NumericGuard.EnsureFinitePositive(DurationMinutes, nameof(DurationMinutes));
            if (SampleIntervalMilliseconds < 20 || SampleIntervalMilliseconds > 5000)
            {
                throw new ArgumentOutOfRangeException(nameof(SampleIntervalMilliseconds),
                    "Detour主动读取周期必须在20ms到5000ms之间。");
            }
        }

        /// <summary>
        /// Runs until sampling is turned off or a newer session starts; the sleep comes after each
        /// capture, so the first sample is taken at once.
        /// </summary>
        private void SamplingLoop(int sessionId)
        {
            while (_sampling && sessionId == Volatile.Read(ref _sessionId))
            {
                CaptureSample(sessionId);
                Thread.Sleep(SampleIntervalMilliseconds);
            }
        }

        private void CaptureSample(int sessionId)
        {
            // Timestamps are taken before the reads, so ElapsedSeconds marks the start of the
            // cycle.
            var sample = new DiagnosticSample
            {
                ElapsedSeconds = _clock.Elapsed.TotalSeconds,
                LocalTimestamp = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
                FailureReason = string.Empty
            };
            CaptureDetour(sample, sessionId);
            // A newer session means this thread is stale, and its sample is dropped before the
            // wheels are read.
            if (sessionId != Volatile.Read(ref _sessionId))
            {
                return;
            }
            CaptureWheelFeedback(sample);
            // Also drops a sample that finished after sampling was switched off.
            if (!_sampling || sessionId != Volatile.Read(ref _sessionId))
            {
                return;
            }

            lock (_sampleSyncRoot)
            {
                _samples.Add(sample);
            }
        }

        /// <summary>
        /// Reads the Detour location once, stores its raw fields and, on success, the derived
        /// timestamp and deltas; any exception becomes failure text on the sample instead of ending
        /// the loop.
        /// </summary>
        private void CaptureDetour(DiagnosticSample sample, int sessionId)
        {
            var callWatch = Stopwatch.StartNew();
            try
            {
                var location = DetourInterface.getCartLocation();
                callWatch.Stop();
                // On success the duration covers only the getCartLocation call, not the
                // conversions after it.
                sample.DetourCallDurationMilliseconds = callWatch.Elapsed.TotalMilliseconds;
                sample.DetourReadSucceeded = true;
                sample.DetourTickRaw = Convert.ToInt64(location.tick, CultureInfo.InvariantCulture);
                sample.DetourLStep = Convert.ToDouble(location.l_step, CultureInfo.InvariantCulture);
                sample.DetourXMillimeters = Convert.ToDouble(location.x, CultureInfo.InvariantCulture);
                sample.DetourYMillimeters = Convert.ToDouble(location.y, CultureInfo.InvariantCulture);
                sample.DetourYawDegrees = Convert.ToDouble(location.th, CultureInfo.InvariantCulture);
                // Checked again before the delta step, so a stale thread cannot overwrite the
                // previous-sample fields that a newer run has just reset.
                if (sessionId != Volatile.Read(ref _sessionId))
                {
                    return;
                }

                CaptureDetourTimestamp(sample);
                CaptureDetourDelta(sample);
            }
            catch (Exception exception)
            {
                callWatch.Stop();
                sample.DetourCallDurationMilliseconds = callWatch.Elapsed.TotalMilliseconds;
                AppendFailure(sample, "Detour读取失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Treats the raw tick as DateTime ticks of 100 ns in local time, and the age is positive
        /// when the pose is older than now. A tick outside the DateTime range makes the constructor
        /// throw, leaving the timestamp empty, the valid flag false and the age null.
        /// </summary>
        private static void CaptureDetourTimestamp(DiagnosticSample sample)
        {
            try
            {
                var localTime = new DateTime(sample.DetourTickRaw.Value, DateTimeKind.Local);
                sample.DetourTimestamp = localTime.ToString("O", CultureInfo.InvariantCulture);
                sample.DetourDataAgeMilliseconds = (DateTime.Now - localTime).TotalMilliseconds;
                sample.DetourTimestampValid = true;
            }
            catch (ArgumentOutOfRangeException)
            {
                sample.DetourTimestamp = string.Empty;
            }
        }

        /// <summary>
        /// Compares with the previous successful read of this run, then makes this read the new
        /// baseline. On the first read only the baseline is stored and all deltas stay null; failed
        /// reads never reach here, so the next delta spans the gap.
        /// </summary>
        private void CaptureDetourDelta(DiagnosticSample sample)
        {
            var tick = sample.DetourTickRaw.Value;
            var x = sample.DetourXMillimeters.Value;
            var y = sample.DetourYMillimeters.Value;
            var yaw = sample.DetourYawDegrees.Value;
            if (_hasPreviousDetourSample)
            {
                sample.LocalDeltaMilliseconds = (sample.ElapsedSeconds - _previousElapsedSeconds) * 1000.0;
                // Dividing a difference in DateTime ticks by 10000 gives milliseconds: a
                // difference of 500000 ticks is 50 ms.
                sample.DetourTickDeltaMilliseconds = (tick - _previousDetourTick) / 10000.0;
                sample.DeltaXMillimeters = x - _previousDetourXMillimeters;
                sample.DeltaYMillimeters = y - _previousDetourYMillimeters;
                sample.DeltaYawDegrees = AngleMath.ShortestDifferenceDegrees(yaw, _previousDetourYawDegrees);
                // Example: previous x=100, y=200 and current x=103, y=204 give deltas of 3 and 4
                // and a position step of 5 mm.
                sample.DeltaPositionMillimeters = Math.Sqrt(
                    sample.DeltaXMillimeters.Value * sample.DeltaXMillimeters.Value +
                    sample.DeltaYMillimeters.Value * sample.DeltaYMillimeters.Value);
                // A tick smaller than the previous one marks the sample as out of order and also
                // gives a negative tick delta.
                sample.IsRepeatedTick = tick == _previousDetourTick;
                sample.IsOutOfOrderTick = tick < _previousDetourTick;
                // A repeated pose uses tolerances of 1e-6 mm and 1e-9 degrees, so only an
                // unchanged pose counts, not a small jitter.
                sample.IsRepeatedPose = sample.DeltaPositionMillimeters.Value <= 1e-6 &&
                    Math.Abs(sample.DeltaYawDegrees.Value) <= 1e-9;
            }
            _hasPreviousDetourSample = true;
            _previousElapsedSeconds = sample.ElapsedSeconds;
            _previousDetourTick = tick;
            _previousDetourXMillimeters = x;
            _previousDetourYMillimeters = y;
            _previousDetourYawDegrees = yaw;
        }

        /// <summary>
        /// Reads body speed and each wheel's angle and speed. A missing wheel or a read error is
        /// recorded as a failure, WheelReadSucceeded stays false, and values read before the error
        /// stay in the sample.
        /// </summary>
        private void CaptureWheelFeedback(DiagnosticSample sample)
        {
            try
            {
                var carSpeed = _chassis.GetCarSpeed(true);
                sample.WheelBodyVxMetersPerSecond = carSpeed.Vx;
                sample.WheelBodyVyMetersPerSecond = carSpeed.Vy;
                sample.WheelBodyOmegaDegreesPerSecond = carSpeed.Vw;

                var wheels = _chassis.GetSteerWheels();
                var leftFront = FindWheel(wheels, true, true);
                var leftRear = FindWheel(wheels, false, true);
                var rightFront = FindWheel(wheels, true, false);
                var rightRear = FindWheel(wheels, false, false);
                // All four quadrants must be found before any wheel is read.
                if (leftFront == null || leftRear == null ||
                    rightFront == null || rightRear == null)
                {
                    throw new InvalidOperationException("未能按物理安装位置识别四个舵轮。");
                }
                sample.ActualSteerLeftFrontDegrees = leftFront.ReadAngle();
                sample.ActualSteerLeftRearDegrees = leftRear.ReadAngle();
                sample.ActualSteerRightFrontDegrees = rightFront.ReadAngle();
                sample.ActualSteerRightRearDegrees = rightRear.ReadAngle();
                sample.ActualSpeedLeftFrontMetersPerSecond = leftFront.ReadSpeed();
                sample.ActualSpeedLeftRearMetersPerSecond = leftRear.ReadSpeed();
                sample.ActualSpeedRightFrontMetersPerSecond = rightFront.ReadSpeed();
                sample.ActualSpeedRightRearMetersPerSecond = rightRear.ReadSpeed();
                sample.WheelReadSucceeded = true;
            }
            catch (Exception exception)
            {
                AppendFailure(sample, "四轮反馈读取失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Sorts a wheel by the signs of its mounting position: X &gt;= 0 is front and Y &gt;= 0 is
        /// left, so a wheel at exactly 0 counts as front or left. The first wheel in a quadrant
        /// wins, and if two wheels share a quadrant another quadrant may return null.
        /// </summary>
        private static SteerWheel FindWheel(IReadOnlyList<SteerWheel> wheels, bool requireFront, bool requireLeft)
        {
            foreach (var wheel in wheels)
            {
                var isFront = wheel.PhysicalPosition.X >= 0.0f;
                var isLeft = wheel.PhysicalPosition.Y >= 0.0f;
                if (isFront == requireFront && isLeft == requireLeft)
                {
                    return wheel;
                }
            }
            return null;
        }

        /// <summary>
        /// Joins the failure texts of one sample with a full-width semicolon, so a Detour failure
        /// and a wheel failure both survive.
        /// </summary>
        private static void AppendFailure(DiagnosticSample sample, string reason)
        {
            sample.FailureReason = string.IsNullOrWhiteSpace(sample.FailureReason)
                ? reason
                : sample.FailureReason + "；" + reason;
        }

        /// <summary>
        /// Copies the list under the lock, writes a header and one row per sample, then prints and
        /// toasts a summary with sample counts and the largest steps.
        /// </summary>
        private void SaveCsvAndReport(bool completedAutomatically, Exception testFailure)
        {
            List<DiagnosticSample> copiedSamples;
            lock (_sampleSyncRoot)
            {
                copiedSamples = new List<DiagnosticSample>(_samples);
            }

            var directoryPath = Path.Combine(AppContext.BaseDirectory, "DetourStaticDiagnostics");
            // CreateDirectory does nothing when the folder exists; the millisecond timestamp in
            // the name keeps separate runs from sharing a file.
            Directory.CreateDirectory(directoryPath);
            SavedFilePath = Path.Combine(directoryPath,
                $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_DetourStaticDiagnostic.csv");

            // UTF8Encoding(true) writes a byte order mark, which lets readers that look for one
            // detect UTF-8 for the non-ASCII failure texts; the false argument overwrites any
            // existing file.
            using (var writer = new StreamWriter(SavedFilePath, false, new UTF8Encoding(true)))
            {
                // Header order must match the value order in the row call below, since columns are
                // matched by position only.
                WriteCsvRow(writer,
                    "ElapsedSeconds",
                    "LocalTimestamp",
                    "DetourReadSucceeded",
                    "DetourCallDurationMilliseconds",
                    "DetourTickRaw",
                    "DetourTimestamp",
                    "DetourTimestampValid",
                    "DetourDataAgeMilliseconds",
                    "DetourLStep",
                    "DetourXMillimeters",
                    "DetourYMillimeters",
                    "DetourYawDegrees",
                    "LocalDeltaMilliseconds",
                    "DetourTickDeltaMilliseconds",
                    "DeltaXMillimeters",
                    "DeltaYMillimeters",
                    "DeltaYawDegrees",
                    "DeltaPositionMillimeters",
                    "IsRepeatedTick",
                    "IsRepeatedPose",
                    "IsOutOfOrderTick",
                    "WheelReadSucceeded",
                    "WheelBodyVxMetersPerSecond",
                    "WheelBodyVyMetersPerSecond",
                    "WheelBodyOmegaDegreesPerSecond",
                    "ActualSteerLeftFrontDegrees",
                    "ActualSteerLeftRearDegrees",
                    "ActualSteerRightFrontDegrees",
                    "ActualSteerRightRearDegrees",
                    "ActualSpeedLeftFrontMetersPerSecond",
                    "ActualSpeedLeftRearMetersPerSecond",
                    "ActualSpeedRightFrontMetersPerSecond",
                    "ActualSpeedRightRearMetersPerSecond",
                    "FailureReason");
                foreach (var sample in copiedSamples)
                {
                    WriteCsvRow(writer,
                        sample.ElapsedSeconds,
                        sample.LocalTimestamp,
                        sample.DetourReadSucceeded,
                        sample.DetourCallDurationMilliseconds,
                        sample.DetourTickRaw,
                        sample.DetourTimestamp,
                        sample.DetourTimestampValid,
                        sample.DetourDataAgeMilliseconds,
                        sample.DetourLStep,
                        sample.DetourXMillimeters,
                        sample.DetourYMillimeters,
                        sample.DetourYawDegrees,
                        sample.LocalDeltaMilliseconds,
                        sample.DetourTickDeltaMilliseconds,
                        sample.DeltaXMillimeters,
                        sample.DeltaYMillimeters,
                        sample.DeltaYawDegrees,
                        sample.DeltaPositionMillimeters,
                        sample.IsRepeatedTick,
                        sample.IsRepeatedPose,
                        sample.IsOutOfOrderTick,
                        sample.WheelReadSucceeded,
                        sample.WheelBodyVxMetersPerSecond,
                        sample.WheelBodyVyMetersPerSecond,
                        sample.WheelBodyOmegaDegreesPerSecond,
                        sample.ActualSteerLeftFrontDegrees,
                        sample.ActualSteerLeftRearDegrees,
                        sample.ActualSteerRightFrontDegrees,
                        sample.ActualSteerRightRearDegrees,
                        sample.ActualSpeedLeftFrontMetersPerSecond,
                        sample.ActualSpeedLeftRearMetersPerSecond,
                        sample.ActualSpeedRightFrontMetersPerSecond,
                        sample.ActualSpeedRightRearMetersPerSecond,
                        sample.FailureReason);
                }
            }

            var successCount = 0;
            double maxPositionStep = 0.0;
            double maxYawStep = 0.0;
            foreach (var sample in copiedSamples)
            {
                if (sample.DetourReadSucceeded)
                {
                    successCount++;
                }
                // Null deltas count as zero through GetValueOrDefault, so first samples and failed
                // reads do not raise the maxima; yaw uses the absolute value so negative steps
                // count too.
                maxPositionStep = Math.Max(maxPositionStep,
                    sample.DeltaPositionMillimeters.GetValueOrDefault());
                maxYawStep = Math.Max(maxYawStep,
                    Math.Abs(sample.DeltaYawDegrees.GetValueOrDefault()));
            }

            // An exception outranks the completion flag when the summary text is chosen.
            var reason = testFailure != null
                ? "因异常提前结束"
                : (completedAutomatically ? "到达设定时长，已自动结束" : "收到手动停止请求");
            var summary = "Detour静态诊断" + reason + "；" +
                $"样本={copiedSamples.Count}，有效Detour样本={successCount}，" +
                $"最大位置阶跃={maxPositionStep:F2}mm，" +
                $"最大航向阶跃={maxYawStep:F3}°；" +
                "CSV=" + SavedFilePath;
            Console.WriteLine(summary);
            Hedingben.ToastText(summary);
        }

        /// <summary>
        /// Nullable fields passed through params object[] box to null when they have no value, and
        /// FormatCsvValue writes those as empty cells.
        /// </summary>
        private static void WriteCsvRow(TextWriter writer, params object[] values)
        {
            var cells = new string[values.Length];
            for (var index = 0; index < values.Length; index++)
            {
                cells[index] = FormatCsvValue(values[index]);
            }
            writer.WriteLine(string.Join(",", cells));
        }

        /// <summary>
        /// Booleans become 1 or 0, and numbers use the invariant culture, so decimals always use a
        /// dot that cannot clash with the comma separator.
        /// </summary>
        private static string FormatCsvValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string text;
            if (value is bool boolValue)
            {
                text = boolValue ? "1" : "0";
            }
            else if (value is IFormattable formattable)
            {
                text = formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            else
            {
                text = value.ToString();
            }

            // Text with a comma, quote or line break is quoted and its inner quotes doubled: a"b,c
            // becomes "a""b,c".
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return text;
            }
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
