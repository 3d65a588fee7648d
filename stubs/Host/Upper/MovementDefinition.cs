// Stand-in for the upper host's ClumsyCore.Pilot.MovementDefinition (a movement coroutine: true = one tick, false = done).
namespace ClumsyCore.Pilot
{
    public abstract class MovementDefinition
    {
        public virtual IEnumerable<bool> Get()
        {
            yield break;
        }
    }
}
