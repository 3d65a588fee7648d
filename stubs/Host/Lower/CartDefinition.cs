// Stand-in for the lower "cart" host's CartActivator.CartDefinition (see README.md, "Stand-ins"): the cart base the host
// builds, with its init hooks and the control-priority arbitration shared by every control source.
namespace CartActivator;

public abstract class CartDefinition
{
    private static readonly object PrioritySync = new();
    private static long _priorityHeldAt;

    /// <summary>Priority of the source that holds the cart; 0 is the C layer (automatic), higher wins.</summary>
    public static int currentPriority;
    public static string currentPriorityDesc = "";

    /// <summary>How long a holder keeps its priority without testing it again.</summary>
    public static int PriorityLeaseMilliseconds = 500;

    /// <summary>
    /// A source asks for the cart with its priority. It gets it (and keeps it while it asks again within the lease)
    /// when its priority is at least the holder's, or the holder has let its lease run out.
    /// </summary>
    public static bool testPriority(int priority, string desc)
    {
        lock (PrioritySync)
        {
            long now = Environment.TickCount64;
            bool expired = now - _priorityHeldAt > PriorityLeaseMilliseconds;
            if (priority < currentPriority && !expired && currentPriorityDesc != desc) return false;
            currentPriority = priority;
            currentPriorityDesc = desc;
            _priorityHeldAt = now;
            return true;
        }
    }

    /// <summary>Drops a holder whose lease ran out back to the C layer (priority 0); the host calls it every scan.</summary>
    public static void ExpirePriority()
    {
        lock (PrioritySync)
        {
            if (currentPriority != 0 && Environment.TickCount64 - _priorityHeldAt > PriorityLeaseMilliseconds)
            {
                currentPriority = 0;
                currentPriorityDesc = "";
            }
        }
    }

    public virtual void CustomInit() { }
    public virtual void CommunicationInit() { }
    public virtual void ChassisInit() { }
}
