// Stand-in for the lower "cart" host's CartActivator.LadderLogic<T> (see README.md, "Stand-ins"): a routine the host
// runs at the scan interval its cart registers with [UseLadderLogic].
using System.Runtime.CompilerServices;

namespace CartActivator;

public abstract class LadderLogic<T> where T : CartDefinition
{
    private readonly Dictionary<(string, int), (long Since, bool Fired)> _triggers = new();

    public T cart;

    public virtual void Operation(int iteration) { }

    /// <summary>
    /// Runs action once when cond has held for ms milliseconds without a break; cond must go false before it can
    /// fire again. Each call site keeps its own timer.
    /// </summary>
    public void TriggerOnce(bool cond, int ms, Action action,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        var key = (file, line);
        if (!cond) { _triggers.Remove(key); return; }
        long now = Environment.TickCount64;
        if (!_triggers.TryGetValue(key, out var state)) state = (now, false);
        if (!state.Fired && now - state.Since >= ms)
        {
            state.Fired = true;
            _triggers[key] = state;
            action();
            return;
        }
        _triggers[key] = state;
    }
}
