/*
 * Registers two in-place rotation movement tests that differ only in the angle and label each
 * passes to InPlaceRotateTestBase.
 */
using System.Numerics;
using ClumsyCore.Pilot;

namespace MultiWheelC
{
    [MovementTest(name = "SendXYThSpeed：原地自转90°")]
    public sealed class TestRotate90 : InPlaceRotateTestBase
    {
        /// <summary>
        /// The angle 90 matches the 90° in the attribute name above.
        /// </summary>
        public TestRotate90() : base(90f, "Rotate90") { }
    }

    [MovementTest(name = "SendXYThSpeed：原地自转180°")]
    public sealed class TestRotate180 : InPlaceRotateTestBase
    {
        public TestRotate180() : base(180f, "Rotate180") { }
    }
}
