/*
 * Records a closed-loop trajectory-tracking run to CSV and optionally plots it, turning failures
 * into status text instead of exceptions. TryCreate wires a TrackingExperimentRecorderAdapter and
 * an EmClosedLoopPlotLauncher. If construction throws, it falls back to an instance with no
 * recorder. The expected order is Start, then Observe once per control cycle, then
 * StopAndSaveAndPlot once. Observe before Start is ignored, as is any call after finalization. The
 * saved path goes to the plotter outside the lock. Requesting a plot forces recording on. The
 * adapter buffers a bounded number of cycles, evicting the oldest, and writes one CSV row per
 * buffered cycle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MultiWheelC.TaskExecution;
using ParkingRobot.Planning.CoarsePath;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
internal sealed class EmClosedLoopTrackingExperiment
{
    private readonly object lifecycleSync = new object();
    private readonly EmClosedLoopTrackingOptions options;
    private readonly Func<IEmClosedLoopPlotGenerator> plotGeneratorFactory;
    private readonly Action<string> reportStatus;
    private readonly IEmClosedLoopTrackingRecorder recorder;
    /// <summary>
    /// Ints so Interlocked can flip them: 0 means no, 1 means yes. finalized is set outside
    /// lifecycleSync, and the lock holders re-read it.
    /// </summary>
    private int started;
    private int finalized;

    internal static EmClosedLoopTrackingExperiment TryCreate(
        long sessionId,
        TravelDirection direction,
        Trajectory2D trajectory,
        double maximumCommandSpeedMetersPerSecond,
        double maximumAccelerationMetersPerSecondSquared,
        double maximumDecelerationMetersPerSecondSquared,
        EmClosedLoopTrackingOptions options,
        Action<string> reportStatus)
    {
        // A null callback becomes a no-op, so the factories and the fallback always receive a
        // non-null reporter.
        Action<string> safeReportStatus = reportStatus ?? (_ => { });
        try
        {
            // The recorder is built lazily inside the constructor's own try. Adapter failures are
            // reported there, so this catch mainly sees constructor argument failures such as null
            // options.
            return new EmClosedLoopTrackingExperiment(
                trajectory,
                options,
                trajectoryToRecord => new TrackingExperimentRecorderAdapter(
                    sessionId,
                    direction,
                    trajectoryToRecord,
                    maximumCommandSpeedMetersPerSecond,
                    maximumAccelerationMetersPerSecondSquared,
                    maximumDecelerationMetersPerSecondSquared),
                () => new EmClosedLoopPlotLauncher(safeReportStatus),
                safeReportStatus);
        }
        catch (Exception exception)
        {
            try
            {
                safeReportStatus("创建闭环跟踪实验失败：" + exception.Message);
            }
            catch
            {
            }

            // Disabled options make the constructor return before the factory runs, leaving the
            // recorder null, so every lifecycle call on this instance does nothing.
            return new EmClosedLoopTrackingExperiment(
                trajectory: null,
                options: EmClosedLoopTrackingOptions.Disabled,
                recorderFactory: _ => null,
                plotGeneratorFactory: () => null,
                reportStatus: safeReportStatus);
        }
    }

    internal EmClosedLoopTrackingExperiment(
        Trajectory2D trajectory,
        EmClosedLoopTrackingOptions options,
        Func<Trajectory2D, IEmClosedLoopTrackingRecorder> recorderFactory,
        Func<IEmClosedLoopPlotGenerator> plotGeneratorFactory,
        Action<string> reportStatus)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        if (recorderFactory is null) throw new ArgumentNullException(nameof(recorderFactory));
        this.plotGeneratorFactory = plotGeneratorFactory ?? throw new ArgumentNullException(nameof(plotGeneratorFactory));
        this.reportStatus = reportStatus ?? throw new ArgumentNullException(nameof(reportStatus));

        // With no trajectory, or with neither flag set, the recorder stays null and the instance
        // is inert.
        if (trajectory is null || !options.EffectiveRecording) return;
        if (options.EnablePlot && !options.EnableRecording)
        {
            Report("绘图已隐式启用本次 CSV 记录");
        }
        try
        {
            // A factory that returns null or throws also leaves the recorder null. The failure
            // appears as a status message, not an exception.
            recorder = recorderFactory(trajectory);
            if (recorder is null)
                Report("创建闭环跟踪实验记录器失败：记录器工厂返回空值。");
        }
        catch (Exception exception)
        {
            ReportFailure("创建闭环跟踪实验记录器失败", exception);
        }
    }

    /// <summary>
    /// Exchange marks started before recorder.Start runs, so Start is attempted at most once even
    /// if it throws. Calls after finalization return without starting.
    /// </summary>
    internal void Start()
    {
        lock (lifecycleSync)
        {
            if (recorder is null ||
                Volatile.Read(ref finalized) != 0 ||
                Interlocked.Exchange(ref started, 1) != 0)
            {
                return;
            }

            try { recorder.Start(); }
            catch (Exception exception) { ReportFailure("启动闭环跟踪实验记录失败", exception); }
        }
    }

    /// <summary>
    /// The lock serializes Observe with Start and the save, so no cycle is recorded during or after
    /// StopAndSave.
    /// </summary>
    internal void Observe(VehicleControlCycle controller)
    {
        lock (lifecycleSync)
        {
            if (recorder is null ||
                Volatile.Read(ref finalized) != 0 ||
                Volatile.Read(ref started) == 0)
            {
                return;
            }

            try { recorder.Observe(controller); }
            catch (Exception exception) { ReportFailure("记录闭环控制周期失败", exception); }
        }
    }

    internal void StopAndSaveAndPlot()
    {
        // The flag is set before taking the lock, so a second call returns at once. Callers
        // already waiting on the lock see finalized and return.
        if (Interlocked.Exchange(ref finalized, 1) != 0) return;

        string savedPath = string.Empty;
        lock (lifecycleSync)
        {
            if (recorder is null) return;
            // A save failure does not skip the path read. The path stays empty when nothing was
            // saved, which skips plotting below.
            try { recorder.StopAndSave(); }
            catch (Exception exception) { ReportFailure("保存闭环跟踪实验记录失败", exception); }
            try { savedPath = recorder.SavedFilePath; }
            catch (Exception exception) { ReportFailure("读取闭环跟踪实验保存路径失败", exception); }
        }

        // An empty path means the recorder saved no file, for example when no cycle was observed.
        // Plotting runs outside the lock, so a slow Python run does not hold lifecycleSync.
        if (!options.EnablePlot || string.IsNullOrWhiteSpace(savedPath)) return;
        try
        {
            IEmClosedLoopPlotGenerator generator = plotGeneratorFactory();
            if (generator is null)
            {
                Report("生成闭环跟踪误差图失败：绘图器工厂返回空值。");
                return;
            }

            generator.GenerateAndOpen(savedPath);
        }
        catch (Exception exception)
        {
            ReportFailure("生成闭环跟踪误差图失败", exception);
        }
    }

    /// <summary>
    /// A null exception still reports the context, followed by an empty message.
    /// </summary>
    private void ReportFailure(string context, Exception exception)
    {
        string message = exception is null ? string.Empty : exception.Message;
        Report(context + "：" + message);
    }

    private void Report(string status)
    {
        try
        {
            reportStatus(status);
        }
        catch
        {
        }
    }
}

internal sealed class EmClosedLoopTrackingOptions
{
    internal EmClosedLoopTrackingOptions(bool enableRecording, bool enablePlot)
    {
        EnableRecording = enableRecording;
        EnablePlot = enablePlot;
    }

    internal static EmClosedLoopTrackingOptions Disabled { get; } = new EmClosedLoopTrackingOptions(false, false);
    internal bool EnableRecording { get; }
    internal bool EnablePlot { get; }
    /// <summary>
    /// Plotting implies recording. (false, true) yields true, and only (false, false) yields false.
    /// </summary>
    internal bool EffectiveRecording => EnableRecording || EnablePlot;
}

internal sealed class TrackingExperimentRecorderAdapter : IEmClosedLoopTrackingRecorder
{
    private readonly object sync = new object();
    private readonly long sessionId;
    /// <summary>
    /// Holds the enum name as text for the TrajectoryName column.
    /// </summary>
    private readonly string direction;
    private readonly string directory;
    private readonly Trajectory2D trajectory;
    private readonly double maxSpeed, acceleration, deceleration;
    private readonly int capacity;
    /// <summary>
    /// Each entry pairs the cumulative elapsed seconds at that cycle with the cycle itself. Its
    /// size never exceeds capacity.
    /// </summary>
    private readonly Queue<(double time, VehicleControlCycle cycle)> rows = new();
    /// <summary>
    /// Starts at 0, so cycles with an id at or below 0 are never recorded. Duplicates and
    /// out-of-order cycles are rejected too.
    /// </summary>
    private long lastCycle;
    /// <summary>
    /// Counts evicted rows. Every written row carries the final total in its DroppedCycles column.
    /// </summary>
    private long dropped;
    /// <summary>
    /// Sums DeltaTimeSeconds over every accepted cycle, including evicted ones, so the kept rows
    /// keep their true time offset.
    /// </summary>
    private double elapsed;
    private bool started;
    private bool finalized;

    public string SavedFilePath { get; private set; } = string.Empty;

    internal TrackingExperimentRecorderAdapter(
        long sessionId,
        TravelDirection direction,
        Trajectory2D trajectory,
        double maximumSpeed,
        double maximumAcceleration,
        double maximumDeceleration,
        string? directory = null,
        int capacity = 20000)
    {
        this.sessionId = sessionId;
        this.direction = direction.ToString();
        this.trajectory = trajectory ?? throw new ArgumentNullException(nameof(trajectory));
        maxSpeed = maximumSpeed;
        acceleration = maximumAcceleration;
        deceleration = maximumDeceleration;
        this.directory = directory ?? Path.Combine(AppContext.BaseDirectory, "TrackingExperiments");
        // Runs after the other fields are set, but a non-positive capacity still fails
        // construction.
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
    }

    public void Start()
    {
        lock (sync)
        {
            // A Start after StopAndSave leaves the recorder stopped.
            if (!finalized) started = true;
        }
    }

    public void Observe(VehicleControlCycle cycle)
    {
        lock (sync)
        {
            if (!(started && !finalized) || cycle is null || cycle.CycleId <= lastCycle) return;
            lastCycle = cycle.CycleId;
            elapsed += cycle.DeltaTimeSeconds;
            // Example with capacity 20000: the 20001st accepted cycle evicts the first one and
            // sets dropped to 1.
            if (rows.Count == capacity)
            {
                rows.Dequeue();
                dropped++;
            }

            rows.Enqueue((elapsed, cycle));
        }
    }

    /// <summary>
    /// finalized is set before any early return or file I/O, so a second call does nothing even if
    /// the first write threw. With no start or no rows, no file is created and SavedFilePath stays
    /// empty.
    /// </summary>
    public void StopAndSave()
    {
        lock (sync)
        {
            if (finalized) return;
            finalized = true;
            if (!started || rows.Count == 0) return;
            Directory.CreateDirectory(directory);
            // The name combines the session id and the UTC time to milliseconds. StreamWriter's
            // false argument overwrites an existing file with the same name.
            string path = Path.Combine(
                directory,
                "EmClosedLoop_" + sessionId.ToString(CultureInfo.InvariantCulture) + "_" +
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".csv");
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
            // Columns are matched to cells by position only. Adding or moving a header name needs
            // the same change in the cells array.
            writer.WriteLine(
                "ControllerName,TrajectoryName,TrialNumber,ElapsedSeconds,CycleId,ReferenceId,ReferenceRevision,DeltaTimeSeconds," +
                "SourceSequence,VelocityObservedAtUtc,HasProcessedState,StateXMeters,StateYMeters,StateYawRadians,StateBodyVxMetersPerSecond,StateBodyVyMetersPerSecond,StateBodyOmegaRadiansPerSecond,StateVelocityEstimateValid," +
                "HasControlReference,ControlArcLengthMeters,ControlReferenceSpeedMetersPerSecond,ControlLateralErrorMeters,ControlHeadingErrorRadians,ControlDistanceToTrajectoryMeters,ControlRemainingDistanceMeters," +
                "RequestedVxMetersPerSecond,RequestedVyMetersPerSecond,RequestedOmegaRadiansPerSecond,OutputStatus,GoalReached,ReferenceStartX,ReferenceStartY,ReferenceEndX,ReferenceEndY,ReferenceSpeed,ReferenceAccelerationMetersPerSecondSquared,ReferenceDecelerationMetersPerSecondSquared,DroppedCycles," +
                "HasGcpCommand,CommandFrontGcpAngleRadians,CommandRearGcpAngleRadians,HasVelocityDiagnostics,WheelFeedbackRawBodyVxMetersPerSecond,WheelFeedbackFilteredBodyVxMetersPerSecond");
            foreach (var row in rows)
            {
                VehicleControlCycle r = row.cycle;
                VehicleControlFeedback f = r.Feedback;
                TrajectoryProjection? p = r.Projection;
                VehicleVelocityFeedback? velocity = f.VelocityObservation;
                // Reference start and end points are scaled to millimeters, while state poses stay
                // in meters. HasProcessedState is always 1, and the GCP and velocity-diagnostic
                // columns are always 0 or empty. Indexing trajectory[0] and trajectory[Count - 1]
                // requires at least one trajectory point.
                object?[] cells = { "VehicleMotionControl", "EmClosedLoop_" + sessionId + "_" + direction, sessionId, row.time, r.CycleId, r.ReferenceId, r.ReferenceRevision, r.DeltaTimeSeconds,
                    velocity?.SourceSequence, velocity?.ObservedAtUtc.ToString("O", CultureInfo.InvariantCulture), true, f.Pose.XMeters, f.Pose.YMeters, f.Pose.YawRadians,
                    f.Velocity.VxMetersPerSecond, f.Velocity.VyMetersPerSecond, f.Velocity.OmegaRadiansPerSecond, f.IsValid,
                    p.HasValue, p?.ArcLengthMeters, r.ReferenceSpeedMetersPerSecond, p?.LateralErrorMeters,
                    p?.HeadingErrorRadians, p?.DistanceToTrajectoryMeters, p?.RemainingDistanceMeters,
                    r.Command.VxMetersPerSecond, r.Command.VyMetersPerSecond, r.Command.OmegaRadiansPerSecond, r.OutputStatus?.ToString(), r.GoalReached,
                    trajectory[0].PoseInWorld.XMeters * 1000.0, trajectory[0].PoseInWorld.YMeters * 1000.0,
                    trajectory[trajectory.Count - 1].PoseInWorld.XMeters * 1000.0, trajectory[trajectory.Count - 1].PoseInWorld.YMeters * 1000.0,
                    maxSpeed, acceleration, deceleration, dropped, false, null, null, false, null, null };
                writer.WriteLine(string.Join(",", cells.Select(Format)));
            }
            // Assigned only after every row is written, so a failed write leaves the path empty
            // and skips plotting.
            SavedFilePath = path;
        }
    }

    /// <summary>
    /// Null becomes an empty cell and a bool becomes 1 or 0. Formattable values use the invariant
    /// culture, so 0.5 never turns into "0,5". Text containing a comma, quote or line break is
    /// quoted with inner quotes doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Format(object? value)
    {
        if (value is null) return string.Empty;
        if (value is bool b) return b ? "1" : "0";
        string text = value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : value.ToString()!;
        return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
            ? text
            : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
}
