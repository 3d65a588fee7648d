// Stand-in for the upper host's ClumsyCore.Pilot.Unity.Types.StopReasonEnum (DriveTask.stopped_reason values).
namespace ClumsyCore.Pilot.Unity.Types
{
    public static class StopReasonEnum
    {
        public const int Normal = 0;
    }
}
