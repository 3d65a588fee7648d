// Stand-in for the upper host's ClumsyCore.DriveTask: runs a movement coroutine on its own thread, one MoveNext() per tick.
// Hook: DriveTask.TickInterval (static, tick period).
using System.Threading;

namespace ClumsyCore
{
    public class DriveTask
    {
        public static class StopedReason
        {
            public const int Manual = 0;
            public const int Exception = -1;
        }

        /// <summary>Reason given to a task stopped through Stop()/stopToken before its movement ended.</summary>
        public const int StoppedByRequest = 1;

        public static TimeSpan TickInterval = TimeSpan.FromMilliseconds(20);

        private static readonly List<DriveTask> Running = new();
        private readonly ManualResetEventSlim _done = new(false);
        private readonly IEnumerable<bool> _movement;

        public string name;
        public volatile bool stopToken;
        public int stopped_reason;
        public readonly bool stopOnFinish;
        public readonly bool saveStates;
        public Exception exception;

        public DriveTask(IEnumerable<bool> movement, string name = null, bool stopOnFinish = true, bool saveStates = false)
        {
            _movement = movement ?? throw new ArgumentNullException(nameof(movement));
            this.name = name ?? "DriveTask";
            this.stopOnFinish = stopOnFinish;
            this.saveStates = saveStates;
            lock (Running) Running.Add(this);
            new Thread(Run) { IsBackground = true, Name = "DriveTask " + this.name }.Start();
        }

        public bool IsEnd => _done.IsSet;

        public static IEnumerable<DriveTask> GetRunningTasks()
        {
            lock (Running) return Running.ToArray();
        }

        public void Stop() => stopToken = true;

        public void Wait() => _done.Wait();

        private void Run()
        {
            IEnumerator<bool> e = null;
            try
            {
                e = _movement.GetEnumerator();
                var next = DateTime.UtcNow;
                while (true)
                {
                    if (stopToken) { stopped_reason = StoppedByRequest; break; }
                    if (!e.MoveNext()) { stopped_reason = StopedReason.Manual; break; }
                    next += TickInterval;
                    var wait = next - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                    else next = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                stopped_reason = StopedReason.Exception;
                Foundation.Chronicle.Log($"DriveTask {name} failed: {ex}");
            }
            finally
            {
                try { e?.Dispose(); }
                catch (Exception ex)
                {
                    exception ??= ex;
                    stopped_reason = StopedReason.Exception;
                    Foundation.Chronicle.Log($"DriveTask {name} failed while stopping: {ex}");
                }
                lock (Running) Running.Remove(this);
                _done.Set();
            }
        }
    }
}
