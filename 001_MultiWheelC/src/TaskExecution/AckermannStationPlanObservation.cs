/*
 * Lets a station-planning run publish its current stage and timings while another thread reads a
 * consistent snapshot for diagnostics. Each Update replaces one immutable Step by a volatile
 * write, and Snapshot reads it once, so it never mixes fields from two updates.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace MultiWheelC.TaskExecution
{
    /// <summary>跨线程原子读取最后阶段；不阻塞规划线程，也不参与任何运动决策。</summary>
    internal sealed class AckermannStationPlanObservation
    {
        private sealed class Step
        {
            internal readonly string Stage;
            internal readonly double QueueMs,ReadMs;
            internal readonly double? StateAgeMs;
            internal readonly DateTimeOffset? CapturedAt;
            internal readonly long? Sequence;
            internal Step(string stage,double queue,double read,double? age,DateTimeOffset? captured,long? sequence){Stage=stage;QueueMs=queue;ReadMs=read;StateAgeMs=age;CapturedAt=captured;Sequence=sequence;}
        }
        private readonly int target;
        /// <summary>
        /// Target and budget are only reported in Snapshot, not enforced here.
        /// </summary>
        private readonly TimeSpan budget;
        /// <summary>
        /// Started at construction, so elapsed time includes time spent queued.
        /// </summary>
        private readonly Stopwatch clock=Stopwatch.StartNew();
        private Step current=new Step("queued",0,0,null,null,null);

        internal AckermannStationPlanObservation(int target,TimeSpan budget)
        { this.target=target; this.budget=budget; }
        internal string Stage { get { return Volatile.Read(ref current).Stage; } }
        internal void Update(string stage,double queueMs,double readMs,double? stateAgeMs,DateTimeOffset? capturedAt,long? sequence)
        { Volatile.Write(ref current,new Step(stage,queueMs,readMs,stateAgeMs,capturedAt,sequence)); }
        internal string Snapshot()
        {
            var step=Volatile.Read(ref current);
            double elapsed=clock.Elapsed.TotalMilliseconds;
            // While queued, queue time is the live elapsed time. While reading, read time is
            // elapsed minus the stored queue time, so queue 12.0 ms at 20.0 ms elapsed gives 8.0
            // ms. Later stages use stored values.
            double queueMs=step.Stage=="queued" ? elapsed : step.QueueMs;
            double readMs=step.Stage=="read" ? elapsed-queueMs : step.ReadMs;
            // Fields are separated by full-width semicolons so the log's detail formatting splits
            // them; missing values print as 未知.
            return FormattableString.Invariant($"规划阶段={AckermannDiagnosticLog.Phase(step.Stage)}；规划终点={target}；累计={elapsed:F1} ms；预算={budget.TotalMilliseconds:F0} ms；排队={queueMs:F1} ms；读取={readMs:F1} ms；定位来源=Detour；新帧观察距检查={AckermannDiagnosticLog.Number(step.StateAgeMs)} ms；Detour tick={step.Sequence?.ToString(CultureInfo.InvariantCulture) ?? "未知"}；新帧观察时刻={step.CapturedAt?.ToString("O",CultureInfo.InvariantCulture) ?? "未知"}");
        }
    }
}
