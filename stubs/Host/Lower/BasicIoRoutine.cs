// Stand-in for the lower "cart" host's MDCSToolBox.Medulla.Chassis.BasicIoRoutine<T> (see README.md, "Stand-ins"):
// the base of a cart's IO ladder logic.
using CartActivator;

namespace MDCSToolBox.Medulla.Chassis;

public abstract class BasicIoRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
{
}
