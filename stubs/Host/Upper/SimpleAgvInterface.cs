// Stand-in for the upper host's ClumsyDance.SimpleAgvInterface (scheduler script base). Queue queues a call's phases
// and returns: one host thread runs the prepare phases in call order, another the execute phases and the single-phase
// calls in call order, each execute after its own prepare (skipped when that prepare threw), so prepares may run while
// an earlier execute still runs. A phase that throws is printed with its message. Stations are locks held in this
// process. Hooks: Stations (held station ids), Track (the phases one call queued), WaitIdle, FailedPhases.
using System.Collections.Concurrent;

namespace ClumsyDance
{
    public abstract class SimpleAgvInterface
    {
        public static readonly HashSet<int> Stations = new();
        public int token = Environment.TickCount & int.MaxValue;

        /// <summary>Phases that threw since the process started.</summary>
        public static int FailedPhases => failedPhases;

        sealed class Call(string name, Func<Task> prepare, Func<Task> execute)
        {
            public readonly string Name = name;
            public readonly Func<Task> Prepare = prepare, Execute = execute;
            public readonly TaskCompletionSource Prepared = new(), Done = new();
        }

        static readonly BlockingCollection<Call> Prepares = new(), Executes = new();
        static readonly ManualResetEventSlim Idle = new(true);
        static int pending, failedPhases;
        [ThreadStatic] static string trackedName;
        [ThreadStatic] static List<Task> tracked;

        static SimpleAgvInterface()
        {
            Lane("prepare", Prepares, c =>
            {
                if (Run(c, c.Prepare, "prepare") is Exception e) c.Prepared.SetException(e);
                else c.Prepared.SetResult();
            });
            Lane("execute", Executes, c =>
            {
                Exception e;
                try { c.Prepared.Task.GetAwaiter().GetResult(); e = Run(c, c.Execute, c.Prepare == null ? "phase" : "execute"); }
                catch (Exception prepareFailure)
                {
                    e = prepareFailure;
                    Console.WriteLine($"[queue] {c.Name} execute skipped: its prepare failed");
                }
                if (e != null) c.Done.SetException(e);
                else c.Done.SetResult();
                lock (Idle) if (--pending == 0) Idle.Set();
            });
        }

        static void Lane(string name, BlockingCollection<Call> calls, Action<Call> run) =>
            new Thread(() => { foreach (var c in calls.GetConsumingEnumerable()) run(c); }) { IsBackground = true, Name = "host queue " + name }.Start();

        static Exception Run(Call c, Func<Task> phase, string what)
        {
            try
            {
                phase()?.GetAwaiter().GetResult();
                return null;
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref failedPhases);
                Console.WriteLine($"[queue] {c.Name} {what} failed: {e.Message}");
                return e;
            }
        }

        static Func<Task> Phase(Action action) => () =>
        {
            action?.Invoke();
            return Task.CompletedTask;
        };

        void Add(Func<Task> prepare, Func<Task> execute)
        {
            var call = new Call(trackedName ?? GetType().Name, prepare, execute);
            // One lock for both lanes, so calls from several threads keep one order in both.
            lock (Idle)
            {
                if (pending++ == 0) Idle.Reset();
                if (prepare == null) call.Prepared.SetResult();
                else Prepares.Add(call);
                Executes.Add(call);
            }
            tracked?.Add(call.Done.Task);
        }

        protected void Queue(Action phase) => Add(null, Phase(phase));

        protected void Queue(Action prepare, Action execute) => Add(Phase(prepare), Phase(execute));

        protected void Queue(Func<Task> prepare, Func<Task> execute) =>
            Add(prepare ?? (() => Task.CompletedTask), execute ?? (() => Task.CompletedTask));

        /// <summary>
        /// Host hook: makes a script call on this thread, its phases named <paramref name="name"/>; the task ends when
        /// the phases it queued have ended, faulted with the first that threw.
        /// </summary>
        public static Task Track(string name, Action call)
        {
            trackedName = name;
            tracked = new List<Task>();
            try
            {
                call();
                return Task.WhenAll(tracked);
            }
            finally
            {
                trackedName = null;
                tracked = null;
            }
        }

        /// <summary>Host hook: waits until every queued phase has ended; false when the timeout passed first.</summary>
        public static bool WaitIdle(int timeoutMs = Timeout.Infinite) => Idle.Wait(timeoutMs);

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
