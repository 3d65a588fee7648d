// Stand-in for the upper host's ClumsyCore.Types.ClumsyWindowType (which view a painter draws in).
namespace ClumsyCore.Types
{
    public enum ClumsyWindowType
    {
        Car2D
    }
}
