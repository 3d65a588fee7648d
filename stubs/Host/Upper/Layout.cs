// Stand-in for the upper host's layout (the value of Configuration.conf.layout): components and chassis outline.
namespace ClumsyCore.LayoutDefinition
{
    public class Layout
    {
        public List<Component> components = new();
        public LayoutChassis chassis = new();

        public T FindByName<T>(string name) where T : class
        {
            lock (components) return components.FirstOrDefault(c => c?.name == name) as T;
        }
    }
}
