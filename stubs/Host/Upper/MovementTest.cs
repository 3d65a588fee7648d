// Stand-in for the upper host's ClumsyCore.Pilot.MovementTest (operator test: Test() blocks, TestStop() may come from another thread).
namespace ClumsyCore.Pilot
{
    public abstract class MovementTest
    {
        public abstract void Test();
        public abstract void TestStop();
    }
}
