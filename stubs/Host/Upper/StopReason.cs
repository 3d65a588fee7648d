// Stand-in for the upper host's ClumsyCore.StopReason constants (DriveTask.stopped_reason values).
namespace ClumsyCore
{
    public static class StopReason
    {
        public const int InvokeFail = -1;
    }
}
