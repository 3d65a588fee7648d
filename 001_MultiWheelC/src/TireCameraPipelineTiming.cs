/*
 * Builds one latency record per camera frame and hands each record to a lazily created background
 * log. Each record splits the time from the frame's st_time to result readiness into projection
 * wait, projection, detection wait and detection-plus-association. Stage timestamps are compared
 * on the G.watch millisecond clock that NowMs reads.
 */
using System.Diagnostics; using System.Runtime.CompilerServices; using ClumsyCore;
namespace MultiWheelC; internal static class TireCameraPipelineTiming { internal static double NowMs=>G.watch.ElapsedTicks*1000d/Stopwatch.Frequency;
 /// <summary>
 /// Only the first Result for a given frame object is queued for logging. Later calls still return
 /// their own Result, but it is not written.
 /// </summary>
 internal static Result Complete(string camera,ClumsyDance.Sensors.Camera3D.Camera3DFrame frame,string path,double? projectionStartedMs,double? projectionCompletedMs,double? detectionStartedMs,double resultReadyMs,bool detected,string status){var result=new Result(camera,frame,path,projectionStartedMs,projectionCompletedMs,detectionStartedMs,resultReadyMs,detected,status);if(Recorded.TryAdd(frame,result))Log.Value.TryAdd(result);return result;}
 internal static void FlushOnExit(){if(Log.IsValueCreated)Log.Value.Dispose();}
 /// <summary>
 /// Frames are held weakly, so an entry disappears once its frame is collected.
 /// </summary>
 static readonly ConditionalWeakTable<ClumsyDance.Sensors.Camera3D.Camera3DFrame,Result> Recorded=new();
 /// <summary>
 /// The log file and its writer thread are created only when the first record is added. FlushOnExit
 /// skips disposal if that never happened.
 /// </summary>
 static readonly Lazy<TireCameraTimingLog> Log=new(()=>TireCameraTimingLog.Create());
 internal sealed class Projection(ClumsyDance.Sensors.Camera3D.Camera3DFrame frame,int outputTick,double startedMs,double completedMs){internal readonly ClumsyDance.Sensors.Camera3D.Camera3DFrame Frame=frame;internal readonly int OutputTick=outputTick;internal readonly double StartedMs=startedMs,CompletedMs=completedMs;}
 internal sealed class Result { public Result(string camera,ClumsyDance.Sensors.Camera3D.Camera3DFrame frame,string path,double? projectionStartedMs,double? projectionCompletedMs,double? detectionStartedMs,double resultReadyMs,bool detected,string status){this.camera=camera;frameCounter=frame.counter;frameTimeMs=frame.st_time;this.path=path;this.detected=detected;this.status=status;cFrameReadyMs=frame.st_time;this.projectionStartedMs=projectionStartedMs;this.projectionCompletedMs=projectionCompletedMs;this.detectionStartedMs=detectionStartedMs;this.resultReadyMs=resultReadyMs;}
 public string kind=>"frame"; public int schemaVersion=>1;public string clockDomain=>"ClumsyCore.G.watch";public string startBoundary=>"camera3d_parsed_frame_st_time";public int startResolutionMs=>1;
 public string camera{get;} public long frameCounter{get;} public long frameTimeMs{get;} public string path{get;} public bool waitDetectionIncludesLidarPostprocessing=>path=="virtual_lidar";
 public bool detected{get;} public string status{get;} public double cFrameReadyMs{get;} public double? projectionStartedMs{get;} public double? projectionCompletedMs{get;}
 public double? detectionStartedMs{get;} public double resultReadyMs{get;}
 /// <summary>
 /// A stage delta is null whenever either of its bounds is missing, so a path without projection
 /// leaves its projection deltas null.
 /// </summary>
 public double? waitProjectionMs=>Delta(cFrameReadyMs,projectionStartedMs); public double? projectionMs=>Delta(projectionStartedMs,projectionCompletedMs); public double? waitDetectionMs=>Delta(projectionCompletedMs,detectionStartedMs);
 public double? detectionAndAssociationMs=>Delta(detectionStartedMs,resultReadyMs); public double? totalMs=>Delta(cFrameReadyMs,resultReadyMs);
 public bool complete=>waitProjectionMs!=null&&projectionMs!=null&&waitDetectionMs!=null&&detectionAndAssociationMs!=null&&totalMs!=null;
 /// <summary>
 /// When deltas are missing, the record is classed as missing stages if totalMs exists and every
 /// stage bound that is present produced its delta. Otherwise a bound is out of order, for example
 /// frame ready at 100 with projection started at 90.
 /// </summary>
 public string timingStatus=>!complete?cFrameReadyMs>=0&&totalMs!=null&&(projectionStartedMs==null||waitProjectionMs!=null)&&(projectionCompletedMs==null||projectionMs!=null)&&(detectionStartedMs==null||projectionCompletedMs==null||waitDetectionMs!=null)&&(detectionStartedMs==null||detectionAndAssociationMs!=null)?"stage_timestamps_unavailable":"invalid_timestamp_order":"complete";
 /// <summary>
 /// Returns null for a non-finite bound, a negative start, or an end before its start. For example,
 /// (5, 3) yields null rather than -2.
 /// </summary>
 static double? Delta(double? start,double? end)=>start is not double a||end is not double b||!double.IsFinite(a)||!double.IsFinite(b)||a<0||b<a?null:b-a; }
}
