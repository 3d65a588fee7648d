// Stand-in for the host's CommonUsage.Chassis.SteerWheel (steered wheel module; mm and degrees).
// Hooks: the simulator reads GetSendAngle()/GetSendSpeed() and sets FeedbackAngle/FeedbackSpeed, which ReadAngle()/ReadSpeed() return.
using System.Numerics;

namespace CommonUsage.Chassis
{
    public class SteerWheel : Wheel
    {
        public Vector2 Position, PhysicalPosition;
        public float ZeroDirection;
        public float AngleLowerLimit = -180, AngleUpperLimit = 180, AngleLimitMarginDeg;
        public volatile float FeedbackAngle, FeedbackSpeed;
        protected float sendAngle;

        public float ReadAngle() => FeedbackAngle;
        public float ReadSpeed() => FeedbackSpeed;
        public float GetSendAngle() => sendAngle;
        public float GetSendSpeed() => sendSpeed;

        public virtual void WriteAngle(float degrees) => sendAngle = degrees;
    }
}
