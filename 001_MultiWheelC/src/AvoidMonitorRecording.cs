/*
 * Records the car's obstacle-avoidance state to hourly CSV files while a speed limit is active. A
 * timer calls OnTick every 30 ms, and ticks run one at a time under _gate. Sample drives a small
 * event state machine: a limit sets _triggerUtc, and clearing it starts a one-minute tail. Rows go
 * to the file keyed by trigger hour and car; OpenWriter repairs a torn last line and widens older
 * headers before appending. Once a minute PruneExpired deletes files more than 48 hours old, and
 * IO failures back off for one second rather than stopping the timer.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ClumsyCore;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;

/// <summary>车端避障运行记录：每 30 ms 采样一次，限速触发后按小时写 CSV。</summary>
internal sealed partial class AvoidMonitorRecording : IDisposable
{
    private const int SampleIntervalMs = 30;
    private static readonly TimeSpan Retention = TimeSpan.FromHours(48);
    // 兼容北京时间小时文件名与旧 avoid_ 前缀文件名。
    private static readonly Regex MonitorFileName = new(
        @"\A(?:(?<beijing>[0-9]{8}_[0-9]{2})|avoid_(?:hour_(?<hour>[0-9]{8}_[0-9]{2})Z|[0-9]{8}_[0-9]{6}_[0-9]{3}))_Car[0-9]+\.csv\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Files with this header or TaskCsvHeader are rewritten to CsvHeader by UpgradeHourlyCsv,
    /// padding each row with the columns they lack.
    /// </summary>
    private static readonly string LegacyCsvHeader = string.Join(",",
        "UtcTime","UnixMs","MRxUnixMs","RxSeq","FrameValid",
        "Dist1","Dist2","Dist3","Dist4","Dist5","Dist6","FiltMinCm","ActiveMask",
        "UseUltra","Shield","SonicSpeed","UseGA","ShieldGaTire","ShieldGaMain","GaSpeed",
        "GaMergePts","GaClearEmpty","GaUntrustEmpty","GaEmptySticky",
        "ThresSpeed","TheoryThresSpeed","AvoidTheoryOnly","SendThresSpeed",
        "ClumsyControl","ChassisMode","AvoidCmdVx","AvoidCmdVy","AvoidCmdW",
        "ClumsySpeedX","ClumsySpeedY","ClumsySpeedW",
        "BodyVx","BodyVy","BodyOmega","BodyVelValid","TriggerUtcTime");
    private static readonly string TaskCsvHeader = LegacyCsvHeader + ",LimitMask,ActiveDriveTasks";
    private static readonly string CsvHeader = TaskCsvHeader +
        ",SonicStartUtc,SonicOutputUtc,GaStartUtc,GaOutputUtc";

    /// <summary>
    /// Serialises timer ticks against each other and against Dispose, and guards all mutable fields
    /// below.
    /// </summary>
    private readonly object _gate = new();
    private readonly PilotDefinition _pilot;
    private readonly string _directory;
    private Timer? _timer;
    private bool _disposed;
    private StreamWriter? _writer;
    private string? _filePath;
    /// <summary>
    /// Together with _fileCar, identifies the file _writer is open on, so RecordSample knows when
    /// to reopen.
    /// </summary>
    private DateTime _fileHourUtc;
    private int _fileCar;
    // 事件随触发小时文件而定；限速解除 1 min 后关闭当前文件。
    private DateTime? _triggerUtc;
    private DateTime? _tailUntilUtc;
    private int _eventCar;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first sample prunes immediately, then once a minute
    /// after that.
    /// </summary>
    private DateTime _nextPruneUtc;
    /// <summary>
    /// After an IO failure, samples before this time are skipped, giving a one-second back-off.
    /// </summary>
    private DateTime _retryWriteUtc;

    internal AvoidMonitorRecording(PilotDefinition pilot, string directory)
    {
        _pilot = pilot;
        _directory = directory;
    }

    internal void Start()
    {
        _timer = new Timer(OnTick);
        // Due time 0 fires the first tick at once. Overlapping callbacks are not queued; OnTick
        // drops any tick that finds _gate taken.
        _timer.Change(0, SampleIntervalMs);
    }

    private void OnTick(object? state)
    {
        if (!Monitor.TryEnter(_gate)) return;
        try
        {
            if (_disposed) return;
            // Once another PilotDefinition becomes Self, this recorder stops itself; Dispose
            // re-enters _gate, which Monitor allows.
            if (!ReferenceEquals(PilotDefinition.Self, _pilot))
            {
                Dispose();
                return;
            }
            Sample(DateTime.UtcNow);
        }
        catch (Exception e)
        {
            // Any other exception only updates the status text; the timer keeps firing, so the
            // next tick tries again.
            _pilot.AvoidMonitorStatus = "避障监测失败：" + e.Message;
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    /// <summary>
    /// Takes the clock as an argument; OnTick passes DateTime.UtcNow while holding _gate.
    /// </summary>
    internal void Sample(DateTime utcNow)
    {
        var hourNow = UtcHour(utcNow);

        RecordSample(utcNow, hourNow);
        if (utcNow >= _nextPruneUtc)
        {
            _nextPruneUtc = utcNow.AddMinutes(1);
            PruneExpired(utcNow, hourNow - Retention);
        }
    }

    private void RecordSample(DateTime utcNow, DateTime hourNow)
    {
        var conf = PilotDefinition.Conf;
        var enabled = conf?.AvoidMonitorRecordingEnabled ?? false;
        var car = _pilot.CarNum;
        var theory = _pilot.ThresSpeed;
        var gaLimit = _pilot.GaSpeed;
        var sonicLimit = _pilot.SonicSpeed;
        bool limited = IsLimited(theory) || IsLimited(gaLimit) || IsLimited(sonicLimit);

        if (limited && enabled && car > 0)
        {
            // A running event (trigger set, no tail, same car) keeps its first trigger time. A
            // limit that returns during the tail starts a new event: limited at t0, cleared at t1
            // (tail t1+60 s), limited again at t1+20 s sets the trigger to t1+20 s.
            if (!(_triggerUtc.HasValue && !_tailUntilUtc.HasValue && _eventCar == car))
                _triggerUtc = utcNow;
            _eventCar = car;
            _tailUntilUtc = null;
        }
        else if (_triggerUtc != null)
        {
            // ??= fixes the tail end at the first unlimited sample, so later unlimited samples do
            // not push it out.
            _tailUntilUtc ??= utcNow.AddMinutes(1);
        }

        // With no tail set, the lifted comparison utcNow > null is false, so an active event
        // continues. A car-number change also ends the event.
        if (!enabled || car <= 0 || car != _eventCar || _triggerUtc is null || utcNow > _tailUntilUtc)
        {
            _triggerUtc = null;
            _tailUntilUtc = null;
            _retryWriteUtc = default;
            CloseWriter();
            _pilot.AvoidMonitorStatus = !enabled
                ? "已关闭"
                : (car <= 0 ? "等待车号" : "已开启，等待避障触发");
            return;
        }
        if (utcNow < _retryWriteUtc) return;

        var triggerHour = UtcHour(_triggerUtc.Value);
        // A trigger older than the retention window would name a file that pruning deletes, so
        // rows go to the current hour instead.
        if (triggerHour < hourNow - Retention) triggerHour = hourNow;
        try
        {
            var driveTasks = ReadActiveDriveTasks();
            if (_writer is null || _fileHourUtc != triggerHour || _fileCar != car)
                OpenWriter(triggerHour, car);
            // conf cannot be null here: enabled is true only when conf is non-null.
            WriteSample(utcNow, _triggerUtc.Value, conf!.UseGeneralAvoidance, theory, gaLimit, sonicLimit, driveTasks);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            CloseWriter();
            _retryWriteUtc = utcNow.AddSeconds(1);
            _pilot.AvoidMonitorStatus = "避障日志写入失败：" + exception.Message;
        }
    }

    /// <summary>
    /// Truncates to the hour and stamps the result as UTC whatever the input's Kind.
    /// </summary>
    private static DateTime UtcHour(DateTime time) =>
        new(time.Year, time.Month, time.Day, time.Hour, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// NaN and infinities mean no limit. For example, 0.5 counts as limited; 1.0 and NaN do not.
    /// </summary>
    private static bool IsLimited(float speed) => float.IsFinite(speed) && speed < 1f;

    private void OpenWriter(DateTime hourUtc, int car)
    {
        CloseWriter();
        // File names use Beijing time (UTC+8). For example, a 16:00 UTC trigger hour becomes hour
        // 00 of the next Beijing day.
        var beijingHour = hourUtc.AddHours(8).ToString("yyyyMMdd_HH", CultureInfo.InvariantCulture);
        var path = Path.Combine(_directory, FormattableString.Invariant($"{beijingHour}_Car{car}.csv"));
        Directory.CreateDirectory(_directory);
        var stream = new FileStream(
            path,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.Read);
        try
        {
            // The upgrade replaces the file on disk, so this handle must be closed first and a new
            // one opened and seeked to the end.
            if (PrepareAppend(stream))
            {
                stream.Dispose();
                UpgradeHourlyCsv(path);
                stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.Read);
                stream.Seek(0, SeekOrigin.End);
            }
            _writer = new StreamWriter(stream);
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        // Length is zero for a new file, and also for one PrepareAppend truncated to empty, so
        // both get a header.
        var isNewFile = stream.Length == 0;
        // Each row is pushed out as it is written. A line torn by an interrupted write is trimmed
        // by PrepareAppend on the next open.
        _writer.AutoFlush = true;
        if (isNewFile) WriteHeader(_writer, hourUtc, car);
        _filePath = path;
        _fileHourUtc = hourUtc;
        _fileCar = car;
        _pilot.AvoidMonitorStatus = "正在记录：" + path;
    }

    /// <summary>
    /// Returns true when the header is an older layout needing upgrade. Returns false with the
    /// stream positioned for writing: at the end for a current header, at 0 for an empty file.
    /// </summary>
    private static bool PrepareAppend(FileStream stream)
    {
        var end = stream.Length;
        // Scans backwards for the last newline and drops any bytes after it. For "a\nb" (length
        // 3), end stops at 2 and the stray "b" is cut.
        while (end > 0)
        {
            stream.Position = end - 1;
            if (stream.ReadByte() == '\n') break;
            end--;
        }
        if (end != stream.Length) stream.SetLength(end);
        if (end == 0)
        {
            stream.Position = 0;
            return false;
        }
        stream.Position = 0;
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: 1024, leaveOpen: true);
        var firstLine = reader.ReadLine();
        var secondLine = reader.ReadLine();
        if (secondLine == CsvHeader)
        {
            // The reader buffered ahead, so the position is reset to the end before appending.
            stream.Position = end;
            return false;
        }
        if (secondLine == LegacyCsvHeader || secondLine == TaskCsvHeader) return true;
        // A metadata line with nothing usable after it is wiped so the file can be rewritten from
        // scratch. Any other layout is refused.
        if (firstLine?.StartsWith("# AvoidMonitor ", StringComparison.Ordinal) == true
            && reader.Peek() < 0)
        {
            stream.SetLength(0);
            stream.Position = 0;
            return false;
        }
        throw new InvalidDataException("已有避障日志的 CSV 表头不匹配。");
    }

    private static void UpgradeHourlyCsv(string path)
    {
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            long validLength;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // Re-checks on the fresh handle; false means nothing needs upgrading.
                if (!PrepareAppend(input)) return;
                validLength = input.Length;
                input.Position = 0;
                using var reader = new StreamReader(input);
                var firstLine = reader.ReadLine();
                // Legacy rows lack six columns (LimitMask, ActiveDriveTasks and the four timing
                // columns); task rows lack only the four.
                var missing = reader.ReadLine() == LegacyCsvHeader
                    ? ",,,,,,"
                    : ",,,,";
                using var output = new StreamWriter(new FileStream(temporaryPath, FileMode.CreateNew,
                    FileAccess.Write));
                output.WriteLine(firstLine);
                output.WriteLine(CsvHeader);
                while (reader.ReadLine() is { } line) output.WriteLine(line + missing);
            }
            // Rows appended after the copy would be lost by the move. The IOException sends
            // RecordSample into its one-second retry.
            if (new FileInfo(path).Length != validLength)
                throw new IOException("避障日志在更新表头时已被追加，下次采样重试。");
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // Runs on every path. After a successful move or an early return the temporary file is
            // already gone.
            File.Delete(temporaryPath);
        }
    }

    private static void WriteHeader(StreamWriter writer, DateTime hourUtc, int car)
    {
        // 先写 # 元信息头再写 CSV 表头。
        writer.WriteLine(FormattableString.Invariant(
            $"# AvoidMonitor hourUtc={hourUtc:O} Car={car} ") +
            "cols=漏斗+超声+命令+实速 UtcTime/UnixMs=与 carin·carout 同口径C墙钟UTC；" +
            "Thres=雷达/宿主；Ga=点云；Sonic=超声；TheoryThres=三路合成理论；" +
            "SendThres=M实际；AvoidTheoryOnly=1时SendThres不夹；" +
            "GaMergePts/GaClearEmpty/GaUntrustEmpty/GaEmptySticky=GA空帧分类（Sticky=1粘旧GaSpeed；Clear且无点可恢复）；" +
            "AvoidCmd=与 AutoAvoidance.SendV* 同口径；ClumsySpeed=任务命令；Body=实速；" +
            "TriggerUtcTime=本次避障首次限速采样；" +
            "LimitMask=当前限速来源（1雷达、2点云、4超声，可叠加；0解除后续录）；" +
            "ActiveDriveTasks=采样时执行的本车动作");
        writer.WriteLine(CsvHeader);
    }

    private static string ReadActiveDriveTasks()
    {
        // Lists unfinished tasks, minus blank names and the listed fleet, recorder and
        // tag-detection tasks, with duplicates dropped by ordinal comparison.
        var names = DriveTask.GetRunningTasks()
            .Where(task => !task.IsEnd)
            .Select(task => task.name)
            .Where(name => !string.IsNullOrWhiteSpace(name)
                && name is not "Fleet" and not "UltrasonicMonitorRecording"
                and not "Ga2DMonitorRecording" and not "FleetManualRecording" and not "AprilTagDetection")
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (names.Length == 0) return string.Empty;
        // Joined names become one quoted CSV field: line breaks become spaces and quotes are
        // doubled. No tasks leaves the field empty.
        var csv = string.Join(" | ", names)
            .Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ')
            .Replace("\"", "\"\"");
        return '"' + csv + '"';
    }

    /// <summary>
    /// Reports the task command speeds under Clumsy control, otherwise the manual speeds.
    /// </summary>
    private static (float X, float Y, float Omega) AvoidCommandSpeeds(PilotDefinition pilot) =>
        pilot.ClumsyControl
            ? (pilot.ClumsySpeedX, pilot.ClumsySpeedY, pilot.ClumsySpeedW)
            : (pilot.ManualSpeedX, pilot.ManualSpeedY, pilot.ManualSpeedW);

    /// <summary>
    /// G9 gives enough digits for a float to round-trip exactly, and the invariant culture keeps
    /// '.' as the decimal point.
    /// </summary>
    private static string F(float value) =>
        value.ToString("G9", CultureInfo.InvariantCulture);

    // 清理旧文件失败（如文件被占用）不应中断当前记录；日志清理尽力而为，
    // 下一轮清理会继续重试。
    private void PruneExpired(DateTime utcNow, DateTime oldestHourUtc)
    {
        if (!Directory.Exists(_directory)) return;
        var cutoff = utcNow - Retention;
        try
        {
            foreach (var path in Directory.EnumerateFiles(_directory, "*.csv"))
            {
                // The open file is skipped. CloseWriter clears _filePath, so a closed file becomes
                // eligible.
                if (path == _filePath) continue;
                var match = MonitorFileName.Match(Path.GetFileName(path));
                if (!match.Success) continue;
                try
                {
                    var hour = match.Groups["hour"];
                    var beijingHour = match.Groups["beijing"];
                    // Beijing-named hours are compared with the oldest UTC hour shifted by eight
                    // hours. For example, with hourNow at 10:00 UTC, the Beijing-18 file from two
                    // days earlier is kept and Beijing-17 is deleted.
                    bool expired = beijingHour.Success
                        ? DateTime.TryParseExact(beijingHour.Value, "yyyyMMdd_HH",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var beijingTime)
                          && beijingTime < oldestHourUtc.AddHours(8)
                        : hour.Success
                            ? DateTime.TryParseExact(hour.Value, "yyyyMMdd_HH", CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                    out var oldHour)
                              && oldHour < oldestHourUtc
                            : File.GetLastWriteTimeUtc(path) <= cutoff;
                    if (expired) File.Delete(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    ReportIoError("避障日志清理失败：" + exception.Message);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportIoError("避障日志枚举失败：" + exception.Message);
        }
    }

    // close/Dispose 路径保持与 Dispose 一致——不向上传播 IO/权限异常，记录日志后继续。
    private void CloseWriter()
    {
        // Fields are cleared before Dispose, so a failing close still leaves no writer behind.
        var closingWriter = _writer;
        _writer = null;
        _filePath = null;
        try { closingWriter?.Dispose(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportIoError("关闭避障日志失败：" + exception.Message);
        }
    }

    // 车端无人值守进程：stderr 可能已被父进程关闭（成为无效句柄抛 ObjectDisposedException
    // 或 IO 异常），判为局部可恢复失败；不能上抛以免打崩 Dispose() 的清理路径。
    private static void ReportIoError(string message)
    {
        try { Console.Error.WriteLine(message); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // Unlike OnTick, this waits for _gate, so a tick already running finishes before the
        // writer is closed. Setting _disposed makes later ticks return early.
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
            CloseWriter();
        }
    }
}
