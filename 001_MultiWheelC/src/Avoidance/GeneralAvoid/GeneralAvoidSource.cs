/*
 * Layout component whose only data is a point source name string.
 */
using ClumsyCore.LayoutDefinition;

namespace MultiWheelC.Avoidance.GeneralAvoid;

public class GeneralAvoidSource : Component
{
    public string pointSourceName = "";
}
