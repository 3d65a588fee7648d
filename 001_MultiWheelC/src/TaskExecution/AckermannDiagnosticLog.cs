/*
 * Collects transport-chain diagnostic records from many threads, numbers them under one lock, and
 * prints them through a single background drain. Every record is also sent to an optionally
 * attached motion recording. Admit filters by level and once-key, formats the caller's lazy
 * details outside the lock, and queues at most 256 printable records; overflow is only counted and
 * later reported as one DiagnosticsDropped warning. ReportFailure keeps just the first error,
 * enriched with evidence that Attach and AddStage hung on the exception object, and holds it
 * outside the bounded queue so it cannot be dropped. Until a recording is attached, records wait
 * in a bounded prelude that AttachRecording replays in sequence order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Buffers.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ParkingRobot.Planning.EMPlanner;

namespace MultiWheelC.TaskExecution
{
    /// <summary>运输链诊断的唯一写入点。产品进度是 INFO，详细因果链是 DEBUG；不可替代证据直接进入有界有序播报。</summary>
    public sealed class AckermannDiagnosticLog : IEmPlannerDebugSink
    {
        /// <summary>
        /// Bounds the printable console queue, the remembered once-keys and the pre-recording
        /// prelude; all three use this same limit.
        /// </summary>
        private const int Capacity = 256;
        /// <summary>
        /// Soft width in characters for one output line of details: AppendDetail starts a new
        /// indented line when adding a segment would exceed it.
        /// </summary>
        private const int ExpectedSegmentLimit = 96;
        /// <summary>
        /// Shared by all instances, so each log gets its own session tag S1, S2 and so on in
        /// creation order, used in every printed prefix and recording entry.
        /// </summary>
        private static long sessions;
        private readonly object sync = new object();
        private readonly Queue<Record> pending = new Queue<Record>();
        private readonly Action<string> sink;
        private readonly Func<bool> detailedEnabled;
        private readonly string session = "S" + Interlocked.Increment(ref sessions);
        /// <summary>
        /// Keys already admitted by Write; paired with onceOrder so that only the latest 256 keys
        /// are remembered and an evicted key can be logged again.
        /// </summary>
        private readonly HashSet<string> once = new HashSet<string>();
        private readonly Queue<string> onceOrder = new Queue<string>();
        /// <summary>
        /// True while one Drain task owns the console sink; read and written only under sync, so at
        /// most one drain runs at a time.
        /// </summary>
        private bool draining;
        private long sequence;
        /// <summary>
        /// Printable records rejected for capacity since the last DiagnosticsDropped warning; Drain
        /// reports and resets it once the queue is empty.
        /// </summary>
        private long dropped;
        private DateTime lastDate;
        /// <summary>
        /// Only the first reported failure is kept; it lives apart from pending so a full queue
        /// cannot drop it, and failurePending says whether it still has to be printed.
        /// </summary>
        private Record firstFailure;
        private bool failurePending;
        /// <summary>
        /// First session record, kept so AttachRecording can replay it even after the prelude has
        /// evicted it.
        /// </summary>
        private Record sessionStarted;
        /// <summary>
        /// Null until AttachRecording; while null, new records are buffered in recordingPrelude
        /// instead of being published.
        /// </summary>
        private MotionRecording recording;
        private readonly Queue<Record> recordingPrelude = new Queue<Record>();
        /// <summary>
        /// Records lost before a recording was attached (prelude evictions and capacity drops),
        /// handed to ReportDiagnosticGap on attach.
        /// </summary>
        private long recordingPreludeMissing;
        /// <summary>
        /// When set, INFO progress is printed even with detailed logging off; DEBUG still needs
        /// detailed logging.
        /// </summary>
        internal bool PrintProgressWithoutDetails { get; init; }

        /// <param name="detailedEnabled">在排队时读取一次。</param>
        /// <param name="sink">默认控制台；测试可替换，调用方应捕获自身输出异常。</param>
        public AckermannDiagnosticLog(Func<bool> detailedEnabled = null, Action<string> sink = null)
        {
            this.detailedEnabled = detailedEnabled ?? (() => false);
            this.sink = sink ?? (line =>
            {
                // Any line containing " ERROR ", which Format produces for ERROR-level records,
                // goes to standard error; everything else goes to standard output.
                if (line.Contains(" ERROR ")) Console.Error.WriteLine(line); else Console.WriteLine(line);
            });
        }
        /// <summary>
        /// A throwing delegate counts as disabled, so the setting itself cannot break a diagnostic
        /// call.
        /// </summary>
        public bool DetailedEnabled { get { try { return detailedEnabled(); } catch { return false; } } }
        /// <summary>
        /// Debug details run only when detailed logging is on, and onceKey suppresses repeats of
        /// the same key.
        /// </summary>
        internal void Write(string name, Func<string> details=null, string onceKey=null, string route=null) => Admit("DEBUG", name, details, route, onceKey);
        /// <summary>
        /// Planner messages enter as INFO events named EmPlanning, so they follow the same printing
        /// rule as other progress.
        /// </summary>
        void IEmPlannerDebugSink.Write(string message) => Info("EmPlanning", message);
        internal void Info(string name,string details="",string route=null) => Admit("INFO", name, () => details, route, null);
        internal void Warn(string name,string details) => Admit("WARN", name, () => details, null, null);
        internal void AttachRecording(MotionRecording target)
        {
            if (target is null) return;
            lock (sync)
            {
                // Re-attaching the same target does nothing, which keeps the prelude from being
                // replayed twice.
                if (ReferenceEquals(recording, target)) return;
                recording = target;
                var ordered = new List<Record>(recordingPrelude);
                // The session and failure records are added back if the bounded prelude has
                // already evicted them; Record has no Equals override, so Contains compares
                // references.
                if (sessionStarted is not null && !ordered.Contains(sessionStarted)) ordered.Add(sessionStarted);
                if (firstFailure is not null && !ordered.Contains(firstFailure)) ordered.Add(firstFailure);
                // Sorting by sequence restores creation order, since the two re-added records may
                // be older than everything left in the prelude.
                ordered.Sort(delegate(Record left,Record right){ return left.Sequence.CompareTo(right.Sequence); });
                // The gap is reported before the replay so the recording knows how many earlier
                // records are missing; a throwing recording is ignored.
                try { target.ReportDiagnosticGap(recordingPreludeMissing); } catch {}
                foreach (var item in ordered) PublishRecording(item);
                // Once the prelude is cleared, attaching a different target later replays only the
                // session and first-failure records.
                recordingPrelude.Clear();
                recordingPreludeMissing = 0;
            }
        }
        /// <summary>
        /// Runs in three steps: a cheap check under the lock; formatting of details with the lock
        /// released, so slow value callbacks do not block other threads; then a second check and
        /// enqueue under the lock, since another thread may have filled the queue or used the
        /// once-key meanwhile.
        /// </summary>
        private void Admit(string level,string name,Func<string> details,string route,string onceKey)
        {
            bool detailed = DetailedEnabled;
            // Read once here and used for the whole admission, even if the setting changes during
            // formatting.
            if (level == "DEBUG" && !detailed) return;
            // WARN and admitted DEBUG records always print; INFO prints only with detailed logging
            // or PrintProgressWithoutDetails. Non-printing records still get a sequence number and
            // go to the recording.
            bool mayPrint = level != "INFO" || detailed || PrintProgressWithoutDetails;
            lock (sync)
            {
                if (onceKey is not null && once.Contains(onceKey)) return;
                // Only printable records are limited; a full queue counts a drop instead of
                // blocking the caller.
                if (mayPrint && pending.Count >= Capacity) { DropOrdinaryRecord(); return; }
            }
            // 调用方提供惰性诊断值；值对象或格式化失败都不能改变路径规划、执行或等待结果。
            string formatted;
            try { formatted = details?.Invoke() ?? ""; } catch (Exception error) { formatted = "诊断采集失败=" + error.GetType().Name; }
            lock (sync)
            {
                if (onceKey is not null && once.Contains(onceKey)) return;
                // 详细日志可能在采集期间关闭；普通进度不因此丢失键出现时刻。
                if (mayPrint && pending.Count >= Capacity) { DropOrdinaryRecord(); return; }
                EnsureSession(detailed);
                // Checked again because EnsureSession may just have queued a session or date
                // record and filled the last slot.
                if (mayPrint && pending.Count >= Capacity) { DropOrdinaryRecord(); return; }
                if (onceKey is not null)
                {
                    once.Add(onceKey); onceOrder.Enqueue(onceKey);
                    // Evicting the oldest key bounds memory to 256 keys; an evicted key is
                    // admitted again the next time it is written.
                    if (onceOrder.Count > Capacity) once.Remove(onceOrder.Dequeue());
                }
                // Text flattens CR and LF to spaces, so these details reach FormatDetails as a
                // single line.
                QueueConsole(NewRecord(level,name,Text(formatted),route), mayPrint);
            }
        }
        /// <summary>
        /// Records only the first failure per log; later calls return without output. Evidence
        /// attached to the exception supplies the event name, leading details and extra lines:
        /// stored details 发生环节=轨迹求解 plus caller details x=1 become 发生环节=轨迹求解；x=1.
        /// </summary>
        public void ReportFailure(Exception error,string eventName="ExecutionFailed",string route=null,string details="")
        {
            if (error is null) return;
            bool detailed = DetailedEnabled;
            lock (sync)
            {
                if (firstFailure is not null) return;
                FailureEvidence evidence;
                if (FailureEvidenceStore.TryGetValue(error, out evidence))
                {
                    if (!string.IsNullOrEmpty(evidence.Event)) eventName = evidence.Event;
                    details = evidence.Details + (string.IsNullOrEmpty(details) ? "" : "；" + details);
                }
                EnsureSession(detailed);
                // If the exception's own ToString throws, its type name and message are used
                // instead, so a faulty ToString still leaves a record.
                string original; try { original = error.ToString(); } catch { original = error.GetType().FullName + ": " + error.Message; }
                details = Text(details);
                // Evidence lines are added after Text has flattened the details, each on a new
                // line indented by two spaces; FormatDetails later strips that indent and treats
                // each as its own line.
                if (evidence != null)
                    foreach (var extra in evidence.Lines)
                        details += "\n  " + extra;
                // The full exception text is stored separately as Original and printed last,
                // indented under the details.
                firstFailure = NewRecord("ERROR",eventName,details,route,original);
                failurePending = true;
                // The failure is not placed in pending, so capacity never applies; Drain picks it
                // up through failurePending.
                StartDrain();
            }
        }
        /// <summary>
        /// Hangs evidence on an exception without keeping it alive. A second call merges: the first
        /// non-null event name wins, details are joined with a full-width semicolon, and lines are
        /// appended in call order.
        /// </summary>
        internal static void Attach(Exception error,string eventName,string details,params string[] lines)
        {
            lock (FailureEvidenceStore)
            {
                FailureEvidence old;
                if (FailureEvidenceStore.TryGetValue(error, out old))
                {
                    eventName = old.Event ?? eventName;
                    details = old.Details + "；" + details;
                    var merged = new List<string>(old.Lines);
                    merged.AddRange(lines);
                    lines = merged.ToArray();
                    // ConditionalWeakTable.Add throws on an existing key, so the old entry is
                    // removed before the merged one is added; the static lock makes the removal
                    // and addition one step.
                    FailureEvidenceStore.Remove(error);
                }
                FailureEvidenceStore.Add(error, new FailureEvidence(eventName, details, lines));
            }
        }
        /// <summary>
        /// Adds only a stage label, such as 发生环节=轨迹求解 for "plan"; the null event name keeps any
        /// earlier name and never overrides the one passed to ReportFailure.
        /// </summary>
        internal static void AddStage(Exception error,string phase) => Attach(error, null, "发生环节=" + AckermannDiagnosticLog.Phase(phase));
        private static readonly ConditionalWeakTable<Exception,FailureEvidence> FailureEvidenceStore = new ConditionalWeakTable<Exception,FailureEvidence>();
        /// <summary>
        /// Lines are flattened with Text when stored, so each stays a single line when appended to
        /// failure details.
        /// </summary>
        private sealed class FailureEvidence { internal readonly string Event,Details;internal readonly string[] Lines;internal FailureEvidence(string name,string details,string[] lines){Event=name;Details=details;Lines=Array.ConvertAll(lines,AckermannDiagnosticLog.Text);} }
        /// <summary>
        /// Called under sync before new records. The first call queues a SessionStarted record, and
        /// a DateChanged record follows whenever the local date differs from the last one seen, so
        /// each printed day carries its timezone, build and detail-logging state.
        /// </summary>
        private void EnsureSession(bool detailed)
        {
            var now = DateTimeOffset.Now;
            if (lastDate == now.Date) return;
            var reason = lastDate == default ? "SessionStarted" : "DateChanged";
            lastDate = now.Date;
            var assembly = typeof(AckermannDiagnosticLog).Assembly;
            // The build tag is the assembly version plus the first 8 hex digits of the module
            // version id.
            var record = NewRecord("INFO", reason, FormattableString.Invariant($"日期={now:yyyy-MM-dd}，时区=UTC{now:zzz}，构建={assembly.GetName().Version}/{typeof(AckermannDiagnosticLog).Module.ModuleVersionId.ToString("N").Substring(0,8)}，详细日志={(detailed ? "开启" : "关闭")}"));
            // Printed under the same rule as other INFO; the record still goes to the recording
            // either way.
            QueueConsole(record, detailed || PrintProgressWithoutDetails);
            if (sessionStarted is null) sessionStarted = record;
        }
        private void QueueConsole(Record record,bool print) { if (!print) return; pending.Enqueue(record); StartDrain(); }
        /// <summary>
        /// Assigns the next sequence number (callers hold sync) and captures both wall-clock and
        /// Stopwatch time. Without a recording the record joins the prelude; once 256 are held, the
        /// oldest is evicted and counted as missing unless it is the session or first-failure
        /// record, which AttachRecording re-adds.
        /// </summary>
        private Record NewRecord(string level,string name,string details,string route=null,string original=null)
            { var timestamp=DateTimeOffset.Now; var monotonic=Stopwatch.GetTimestamp(); var record=new Record(timestamp,monotonic,++sequence,level,name,details,route,original); if (recording is not null) PublishRecording(record); else { if (recordingPrelude.Count==Capacity){var old=recordingPrelude.Dequeue(); if (!ReferenceEquals(old,firstFailure) && !ReferenceEquals(old,sessionStarted)) recordingPreludeMissing++;} recordingPrelude.Enqueue(record);} return record; }
        /// <summary>
        /// Counts a lost printable record twice: once for the console warning and once as a gap for
        /// the recording, either now or at attach.
        /// </summary>
        private void DropOrdinaryRecord()
        {
            dropped++;
            if (recording is null) { recordingPreludeMissing++; return; }
            try { recording.ReportDiagnosticGap(1); } catch {}
        }
        /// <summary>
        /// Sends a structured entry plus a lazy formatter for the text form, flagging ERROR
        /// records; recording failures are swallowed so diagnostics cannot disturb execution.
        /// </summary>
        private void PublishRecording(Record record)
        {
            try { recording.WriteDiagnostic(new { diagnosticSession=session, sequence=record.Sequence, occurredAt=record.OccurredAt, monotonicTicks=record.Monotonic, level=record.Level, name=record.Name, summary=Summary(record.Name), details=record.Details, route=record.Route, exception=record.Original }, () => Format(record), record.Level=="ERROR"); } catch {}
        }
        /// <summary>
        /// Must be called under sync; starts a background drain only if none is running.
        /// </summary>
        private void StartDrain() { if (draining) return; draining=true; Task.Run(Drain); }
        /// <summary>
        /// Takes one record per pass under the lock and writes it outside the lock, so a slow sink
        /// never blocks producers. It ends only after clearing draining inside the lock when
        /// nothing is left, so a record queued afterwards starts a fresh drain.
        /// </summary>
        private void Drain()
        {
            while (true)
            {
                Record record;
                lock (sync)
                {
                    // The first failure is printed before any queued record with a higher
                    // sequence, keeping console order: with pending 5 and 6 and failure 7, it
                    // prints 5, 6, then 7. When the queue is empty but drops were counted, one
                    // DiagnosticsDropped warning is created and printed directly.
                    if (failurePending && (pending.Count==0 || firstFailure.Sequence < pending.Peek().Sequence)) { record=firstFailure; failurePending=false; }
                    else if (pending.Count!=0) record=pending.Dequeue();
                    else if (dropped!=0) { record=NewRecord("WARN","DiagnosticsDropped","丢弃="+dropped+"条，首条任务错误独立保留"); dropped=0; }
                    else { draining=false; return; }
                }
                // Sink exceptions are ignored so the drain keeps going.
                try { sink(Format(record)); } catch {}
            }
        }
        private string Format(Record record)
        {
            var route = string.IsNullOrEmpty(record.Route) ? "" : " " + Text(record.Route);
            // 时间始终是进程镜像本地时间；UTC 时区只记录一次，避免每条摘要都恢复本地/UTC 心算。
            var prefix=FormattableString.Invariant($"{record.OccurredAt:HH:mm:ss.fff} {record.Level} [Ackermann/{session}#{record.Sequence:000}{route}] {record.Name} | {Summary(record.Name)}");
            if (!string.IsNullOrEmpty(record.Details)) prefix+=FormatDetails(record.Details);
            // Exception text is normalised to LF, and each of its lines is indented by two spaces
            // under the record.
            if (record.Original is not null) prefix+="\n  原始异常="+record.Original.Replace("\r\n","\n").Replace("\n","\n  ");
            return prefix;
        }
        /// <summary>
        /// Works line by line, and each input line starts a new indented output line. A segment
        /// ends after a full-width semicolon at bracket depth zero, or after a comma or full-width
        /// comma followed by key=. For example, a=1，b=2；c=3 becomes the lines a=1，b=2； and c=3:
        /// b=2； still fits within 96 columns, but the semicolon forces c=3 onto a new line.
        /// </summary>
        private static string FormatDetails(string details)
        {
            // 恢复已记录值之间的顶层边界，并让字符串、括号和数组内部逗号保持不可拆分。
            // 全角分号总是诊断字段边界；逗号只在后面紧跟字段名时才拆分。
            var result = new StringBuilder();
            var lines = details.Split('\n');
            for (int lineIndex=0; lineIndex<lines.Length; lineIndex++)
            {
                // Lines after the first that begin with two spaces are evidence lines added by
                // ReportFailure; their indent is removed because AppendDetail adds its own.
                var line = lineIndex>0 && lines[lineIndex].StartsWith("  ",StringComparison.Ordinal) ? lines[lineIndex].Substring(2) : lines[lineIndex];
                int segmentStart=0, column=0, depth=0; char quote='\0';
                for (int i=0;i<line.Length;i++)
                {
                    // Once a segment begins with a key ending in 原因, Reason or Failure, the rest
                    // of the line stays one segment, so punctuation inside a reason is never
                    // split.
                    if (i==segmentStart && IsReasonField(line,segmentStart)) break;
                    char c=line[i];
                    // Inside a quote nothing splits; a quote character preceded by a backslash
                    // does not close it.
                    if (quote!='\0') { if (c==quote && (i==0 || line[i-1]!='\\')) quote='\0'; continue; }
                    // A left curly double quote is closed by the right curly one; straight quotes
                    // are closed by themselves.
                    if (c=='"' || c=='\'' || c=='\u201c') { quote=(c=='\u201c')?'\u201d':c; continue; }
                    if (c=='(' || c=='\uff08' || c=='[' || c=='{') { depth++; continue; }
                    // Depth never goes below zero, so a stray closing bracket does not block later
                    // splits.
                    if (c==')' || c=='\uff09' || c==']' || c=='}') { if (depth>0) depth--; continue; }
                    if (depth!=0 || !(c=='\uff1b' || (c==',' || c=='\uff0c')&&FieldKeyEnd(line,i+1)>=0)) continue;
                    // The delimiter stays at the end of its segment.
                    AppendDetail(result,line,segmentStart,i-segmentStart+1,ref column);
                    segmentStart=i+1;
                    // Only a full-width semicolon forces the next segment onto a new line; after a
                    // comma, the next segment may stay on the same line.
                    if (c=='\uff1b') column=0;
                }
                // Appends whatever follows the last split, or the whole line when no split
                // occurred.
                AppendDetail(result,line,segmentStart,line.Length-segmentStart,ref column);
            }
            return result.ToString();
        }
        private static void AppendDetail(StringBuilder result, string line, int start, int count, ref int column)
        {
            if (count == 0) return;
            // A new indented line starts for the first segment of each line, after a semicolon, or
            // when the segment would push the line past 96 characters; a single segment longer
            // than that is not cut.
            if (column == 0 || column + count > ExpectedSegmentLimit) { result.Append("\n  "); column = 0; }
            result.Append(line, start, count);
            column += count;
        }
        /// <summary>
        /// True when a key=value field starts at start and its trimmed key ends with 原因 (ordinal)
        /// or, ignoring case, with Reason or Failure.
        /// </summary>
        private static bool IsReasonField(string line,int start)
        {
            int end=FieldKeyEnd(line,start); if (end<0) return false;
            var key=line.Substring(start,end-start).Trim();
            return key.EndsWith("原因",StringComparison.Ordinal) || key.EndsWith("Reason",StringComparison.OrdinalIgnoreCase) || key.EndsWith("Failure",StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the index of '=' when, after optional whitespace, one or more letters, digits or
        /// underscores are followed directly by '='; otherwise returns -1. For " speed=3" from 0 it
        /// returns 6.
        /// </summary>
        private static int FieldKeyEnd(string line,int start)
        {
            int name=start; while (name<line.Length && char.IsWhiteSpace(line[name])) name++;
            int keyStart=name; while (name<line.Length && (char.IsLetterOrDigit(line[name]) || line[name]=='_')) name++;
            return name>keyStart && name<line.Length && line[name]=='=' ? name : -1;
        }
        /// <summary>
        /// Null becomes 未提供, and CR and LF become spaces, so a value never breaks a printed line.
        /// </summary>
        internal static string Text(string value) => (value ?? "未提供").Replace('\r',' ').Replace('\n',' ');
        /// <summary>
        /// Null becomes 未知; other values are formatted with the invariant culture, one decimal by
        /// default, so 2.36 gives 2.4.
        /// </summary>
        internal static string Number(double? value,string format="F1") => value is not null ? value.Value.ToString(format,CultureInfo.InvariantCulture) : "未知";
        /// <summary>
        /// Maps internal stage codes to the labels used in failure details and plan snapshots;
        /// unknown codes are passed through Text.
        /// </summary>
        internal static string Phase(string phase)
        {
            switch(phase){
                case "queued":return "等待规划线程";case "read":return "读取实测状态";
                case "start-check":return "起步检查";case "plan":return "轨迹求解";case "complete":return "规划完成";
                case "station-start":return "站点启动";case "arrival":return "到站处理";case "arrival-alignment":return "到站转向";case "start-alignment":return "起步朝向对齐";
                case "prepare":return "路段准备";case "execute":return "Queue执行";case "enqueue":return "路段入队";case "release":return "释放本地提交";
                case "continuation-complete":return "H提交与Applied确认";
                case "continuation-capture":return "H捕获";default:return Text(phase);
            }
        }
        /// <summary>
        /// Gives each event name its readable summary for the printed prefix and the recording
        /// entry; unknown names serve as their own summary.
        /// </summary>
        private static string Summary(string name)
        {
            switch(name){
                case "SessionStarted":return "日志会话建立";case "RecordingStarted":return "测试录制已请求开启";case "RecordingNotice":return "测试录制状态提示";case "FleetTrackingState":return "Fleet行驶状态与到站判断";case "DateChanged":return "日志日期变更";
                case "ExecutionStarted":return "开始执行";case "QueueDrained":return "当前已入队路段完成";
                case "StopRequested":return "已请求停止，保留资源";case "InputRejected":return "路段输入未通过校验";
                case "HostSetupFailed":return "宿主装配失败";case "EnqueueFailed":return "路段入队失败";
                case "ExecutionFailed":return "任务执行失败";case "UnexpectedCancellation":return "任务意外取消";case "StartPoseRejected":return "起步位姿超差";case "ArrivalPoseRejected":return "到站旋转后位姿复核失败";
                case "DetourBeforeRotation":return "准备旋转：Detour原始位姿";case "ArrivalRotationCompleted":return "旋转动作完成";case "DetourWaiting":return "等待旋转后Detour更新";case "DetourWaitProgress":return "持续等待旋转后Detour新帧";
                case "DetourUpdated":return "已取得后续Detour帧";case "DetourAfterRotation":return "旋转后Detour原始位姿";case "DetourPoseAccepted":return "旋转后复核通过";
                case "DetourWaitEnded":return "Detour等待中断";
                case "StationPlanFailed":return "站点规划失败";case "StationPlanTimeout":return "站点规划超时";
                case "MeasurementWaiting":return "等待可用实测状态";case "AuthorizationFailed":return "站点授权调用失败";
                case "AuthorizationStarted":return "开始申请站点授权";case "AuthorizationAttempt":return "本次授权返回";case "AuthorizationWaiting":return "等待站点授权";case "AuthorizationPriorRelease":return "等待同一站点前次释放提交";case "AuthorizationGranted":return "站点授权获批";
                case "RoadTurningRadiusNotice":return "道路存在小半径采样点";case "RuntimeOptions":return "运行诊断参数";
                case "StopBoundary":return "道路接头保留停车";
                case "StationPlanBegin":return "开始站点规划";case "StationPlanReady":return "站点轨迹已生成";case "StationExtensionUnavailable":return "沿用已规划的起步路线";case "StationPlanTiming":return "站点规划耗时";
                case "MotionStartBegin":return "调用轨迹执行";case "MotionStartReturn":return "轨迹执行调用已返回";
                case "ExecuteEnter":return "进入Queue执行回调";case "ExecuteReady":return "本段已具备执行条件";case "ExecuteReturn":return "本段Queue执行回调结束";
                case "MotionCycleBegin":return "开始处理运动周期";case "ControlReady":return "控制循环已激活（不代表状态可用）";case "ControlStateUnavailable":return "控制状态不可用，进入停车等待";case "ControlStateWaiting":return "控制状态持续不可用";case "ControlStateRecovered":return "本周期已取得车辆状态";case "ControlStateWaitEnded":return "运动结束，关闭控制状态等待记录";
                case "ControlCompleted":return "轨迹控制已完成";case "ControlTerminalPose":return "控制结束时的最后有效位姿";
                case "ArrivalWaiting":return "控制结束后等待业务到站条件";case "MotionFinished":return "运动枚举已结束并清理";
                case "StartAlignmentBegin":return "开始起步朝向对齐";case "StartAlignmentReturn":return "起步朝向对齐已返回";
                case "ArrivalAlignmentBegin":return "开始到站转向";case "ArrivalAlignmentReturn":return "到站转向已返回";
                case "ArrivalRange":return "已满足到站位置与进度条件";case "ArrivalRest":return "到站位置已取得停稳反馈";case "ArrivalMotionInactive":return "到站位置运动所有权已归还";case "ArrivalConfirmed":return "已确认业务到站";
                case "SourceClearancePending":return "尚未抵达目标站的释放容差范围，保留源站锁";
                case "LeaveBegin":return "调用站点释放";case "LeaveSubmitted":return "站点释放已本地提交";case "LeaveFailed":return "站点释放本地提交失败";
                case "ContinuationCaptureBegin":return "开始寻找H";
                case "ContinuationCaptureDeferred":return "暂未取得H，保留原停车轨迹";case "CaptureUnavailable":return "本次H捕获未通过，保留原停车轨迹";case "ContinuationCaptureExpired":return "H捕获超时，保留原停车轨迹";case "CaptureReady":return "控制线程已取得H";
                case "ContinuationCaptured":return "运行器已收到H";case "ContinuationPlanBegin":return "开始规划H后缀";case "ContinuationPlanReady":return "H后缀规划完成";case "ContinuationPlanFailed":return "H后缀规划失败，保留原停车轨迹";
                case "ContinuationNotSubmitted":return "H后缀未提交";case "ContinuationSubmitBegin":return "提交H后缀轨迹";case "ContinuationApplied":return "H Applied，等待实测到站";
                case "ContinuationRejected":return "H交接被拒绝，保留原停车轨迹";case "ApplyRejected":return "执行器拒绝H后缀";case "ContinuationExpired":return "H接续预算到期";
                case "HOutcomeUnconfirmed":return "H提交后的Applied结果未确认";case "DiagnosticsDropped":return "日志输出积压，部分普通记录丢失";default:return name;
            }
        }
        /// <summary>
        /// Immutable once built, so the drain thread can format it outside the lock.
        /// </summary>
        private sealed class Record
        {
            internal readonly DateTimeOffset OccurredAt;
            internal readonly long Monotonic,Sequence;
            internal readonly string Level,Name,Details,Route,Original;
            internal Record(DateTimeOffset at,long monotonic,long sequence,string level,string name,string details,string route,string original){OccurredAt=at;Monotonic=monotonic;Sequence=sequence;Level=level;Name=name;Details=details;Route=route;Original=original;}
        }
    }

}
