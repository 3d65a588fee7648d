// Stand-in for the upper host's ClumsyDance.SimpleAgvInterface (scheduler script base): Queue runs the phases in order on the
// caller's thread, stations are locks held in this process. Hook: SimpleAgvInterface.Stations (held station ids).
namespace ClumsyDance
{
    public abstract class SimpleAgvInterface
    {
        public static readonly HashSet<int> Stations = new();
        private static readonly object QueueLock = new();
        public int token = Environment.TickCount & int.MaxValue;

        protected void Queue(Action phase)
        {
            lock (QueueLock) phase();
        }

        protected void Queue(Action prepare, Action execute)
        {
            lock (QueueLock)
            {
                prepare?.Invoke();
                execute?.Invoke();
            }
        }

        protected void Queue(Func<Task> prepare, Func<Task> execute)
        {
            lock (QueueLock)
            {
                prepare?.Invoke()?.GetAwaiter().GetResult();
                execute?.Invoke()?.GetAwaiter().GetResult();
            }
        }

        protected bool TryLock(int stationId)
        {
            lock (Stations) return Stations.Add(stationId);
        }

        protected void Leave(int stationId)
        {
            lock (Stations) Stations.Remove(stationId);
        }
    }
}
