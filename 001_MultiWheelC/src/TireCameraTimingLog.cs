/*
 * Writes timing records as JSON lines from a bounded queue on one background thread. Producers
 * never block, and overflow is counted instead of waited on.
 */
using System.Collections.Concurrent;using System.Diagnostics;using System.Text;
using Newtonsoft.Json;
namespace MultiWheelC;
internal sealed class TireCameraTimingLog:IDisposable{readonly BlockingCollection<TireCameraPipelineTiming.Result>rows;readonly Thread worker;long dropped;int stopped;internal long Dropped=>Interlocked.Read(ref dropped);internal string? Error{get;private set;}
internal static TireCameraTimingLog Create(){
 string path=Path.GetFullPath(Path.Combine("Logs","TireCameraTiming",$"timing_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.jsonl"));
 // The directory and file are opened on the worker thread. The writer uses UTF-8 without a
 // byte-order mark and a 64 KB buffer.
 var log=new TireCameraTimingLog(()=>{Directory.CreateDirectory(Path.GetDirectoryName(path)!);Console.WriteLine("[TireCameraTiming] 逐帧计时："+path);return new StreamWriter(path,false,new UTF8Encoding(false),65536);});
 AppDomain.CurrentDomain.ProcessExit+=(_,_)=>log.Dispose();return log;}
internal TireCameraTimingLog(Func<TextWriter> openWriter,int capacity=2048){rows=new(capacity);worker=new(()=>Write(openWriter)){IsBackground=true,Name="TireCameraTimingLog"};worker.Start();}
/// <summary>
/// Counts a drop when the log is stopped, when the queue is full, or when adding has already
/// completed.
/// </summary>
internal bool TryAdd(TireCameraPipelineTiming.Result result){if(Volatile.Read(ref stopped)==0){try{if(rows.TryAdd(result))return true;}catch(InvalidOperationException){}}Interlocked.Increment(ref dropped);return false;}
void Write(Func<TextWriter>openWriter){try{using var writer=openWriter();var flush=Stopwatch.StartNew();long reportedDrops=0;
                while(!rows.IsCompleted){if(rows.TryTake(out var row,200))writer.WriteLine(JsonConvert.SerializeObject(row));
                 // TryTake waits at most 200 ms, so the once-a-second flush still runs when idle.
                 // The loop exits only after CompleteAdding and a full drain.
                 if(flush.ElapsedMilliseconds>=1000){Report();}}Report();
 // The gap record carries the running drop total and is written only when that total changes.
 void Report(){long current=Dropped;if(current!=reportedDrops){writer.WriteLine(JsonConvert.SerializeObject(new{kind="log_gap",droppedRecords=current}));reportedDrops=current;}writer.Flush();flush.Restart();}}
 catch(Exception ex){Error=ex.Message;Interlocked.Exchange(ref stopped,1);Console.Error.WriteLine("[TireCameraTiming] 计时日志停止写入："+ex.Message);}}
/// <summary>
/// Only the first call completes adding. Each call then waits up to 2 s for the drain, except when
/// called on the worker itself.
/// </summary>
public void Dispose(){if(Interlocked.Exchange(ref stopped,1)==0)rows.CompleteAdding();if(!ReferenceEquals(Thread.CurrentThread,worker)&&!worker.Join(2000))Console.Error.WriteLine("[TireCameraTiming] 日志排空超时，剩余记录可能丢失。");}
}
