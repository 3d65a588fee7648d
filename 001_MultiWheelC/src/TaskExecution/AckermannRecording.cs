/*
 * Ackermann recording type that hands every setting to MotionRecording, defaulting to capacity
 * 2048, 64 MiB parts and 512 MiB sessions.
 */
namespace MultiWheelC.TaskExecution
{
    public sealed class AckermannRecording:MotionRecording
    {
        public AckermannRecording(string directory,System.Action<string>warning=null,int capacity=2048,long maximumPartBytes=64L*1024*1024,long maximumSessionBytes=512L*1024*1024,System.Func<string,System.IO.Stream>openStream=null):base(directory,warning,capacity,maximumPartBytes,maximumSessionBytes,openStream){}
    }
}
