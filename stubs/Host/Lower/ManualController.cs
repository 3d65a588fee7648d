// Stand-in for the lower "cart" host's CartActivator.ManualController<T> (see README.md, "Stand-ins"): the on-screen
// manual controller the cart registers with [UseManualController]; the host calls Operation every scan while it is open.
namespace CartActivator;

public abstract class ManualController<T> where T : CartDefinition
{
    public T cart;
    public string statusText = "";

    public virtual void Operation() { }
}
