/*
 * Drives the multi-wheel chassis straight along its X axis by a set odometry distance, as a
 * per-tick iterator that yields true while running and false once done. Position is the mean of
 * two wheel encoder readings. A PID controller, built on each Get call, steers that position
 * toward start plus TargetDistance and its output is sent as the X speed each tick. With
 * EnableHandover, the final stretch becomes one constant-speed command that is left running;
 * otherwise a finally block zeroes the speed on exit, including on early disposal.
 */
using System;
using System.Collections.Generic;
using FundamentalLib;

namespace MultiWheelC {

    public class LineTracking : ClumsyCore.Pilot.MovementDefinition {

        /// <summary>
        /// Signed distance in the same units as the wheel positions (logged as mm); a negative
        /// value drives backwards.
        /// </summary>
        public float TargetDistance;
        /// <summary>
        /// Tuning defaults are read from the shared config when the object is constructed, so later
        /// config changes don't reach an existing instance.
        /// </summary>
        public float MaxSpeed= MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackMaxSpeed;
        public float Kp=MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackKp;
        public float Ki=MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackKi;
        public float Kd=MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackKd;
        public float DeadZone=MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackDeadZone;
        /// <summary>
        /// When SrcId is not -1 and LeaveSrcFunction is set, SrcId is passed to that callback after
        /// the move ends normally.
        /// </summary>
        public int SrcId=-1, DstId=-1;
        public Action<int> LeaveSrcFunction;
        public bool EnableHandover=false;
        /// <summary>
        /// Handover starts once the remaining distance is within max(1, HandoverDistance), so
        /// values below 1 still trigger within 1 unit.
        /// </summary>
        public float HandoverDistance=80;
        public float HandoverSpeedRatio=0.5f;
        /// <summary>
        /// A value of 0 or more overrides HandoverSpeedRatio as the handover speed magnitude; a
        /// negative value means MaxSpeed times HandoverSpeedRatio is used.
        /// </summary>
        public float HandoverSpeed=-1;
        public float MinHandoverSpeed=0.05f;

        // 直线控制器
        MDCSToolBox.Commons.Controllers.PIDController _pid;

        //读取位置
        static float ReadPosition() {
            // Average of the two wheel actual positions, used for the start point and as the PID
            // feedback source.
            return (
                   MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFLActualPos +
                   MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFRActualPos
                 ) / 2.0f;
        }

        public override IEnumerable<bool> Get() {

            // Because Get is an iterator, these checks run on the first MoveNext, not when Get is
            // called.
            if (float.IsNaN(TargetDistance) || float.IsInfinity(TargetDistance)) {
                throw new ArgumentOutOfRangeException(nameof(TargetDistance), "目标行驶距离必须是有限值。");
            }

            if (float.IsNaN(MaxSpeed) || float.IsInfinity(MaxSpeed) || MaxSpeed <= 0.0f) {
                throw new ArgumentOutOfRangeException(nameof(MaxSpeed), "最大速度必须是大于零的有限值。");
            }

            var chassis= (CommonUsage.Chassis.MultiWheelChassis)MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis;
            float startPosition=ReadPosition();
            // The target is absolute in odometry terms, so each tick measures the remaining
            // distance against the recorded start.
            float targetPosition=startPosition+TargetDistance;
            _pid=new MDCSToolBox.Commons.Controllers.PIDController(
                // 获取当前距离
                ReadPosition,

                // 设置PID参数
                Kp,Ki,Kd,0.0f,
                DeadZone,
                MaxSpeed,
                -1.0f
             ){
                SpeedAccPerSec=Math.Abs(MaxSpeed)/2
            };

            // keepHandoverSpeed is only set after the loop and the source release finish, so an
            // exception or early disposal still stops the chassis.
            bool handoverRequested=false;
            bool keepHandoverSpeed=false;
            DLog.Log(
                $"直线里程动作："+
                $"起点={startPosition:F1}mm，"+
                $"距离={TargetDistance:F1}mm，"+
                $"目标={targetPosition:F1}mm",
                "straight_line"
            );
            try {
                while (true) {
                    float currentPosition=ReadPosition();
                    float remainingDistance=targetPosition-currentPosition;

                    if (EnableHandover && Math.Abs(remainingDistance)<=Math.Max(1.0f, HandoverDistance)) {
                        // Direction comes from the remaining distance, so an overshoot drives
                        // back; exactly on target, it falls back to the sign of TargetDistance.
                        int direction=Math.Sign(remainingDistance);
                        if (direction==0) {
                            direction=Math.Sign(TargetDistance);
                        }

                        // Example: MaxSpeed 1.0, HandoverSpeed -1, ratio 0.5 gives 0.5, which
                        // stays 0.5 inside the clamp [0.05, 1]; with remaining -30 the command is
                        // -0.5.
                        float requestedSpeed = HandoverSpeed>=0 ? Math.Abs(HandoverSpeed) : Math.Abs(MaxSpeed)*HandoverSpeedRatio;
                        float maximumSpeed=Math.Abs(MaxSpeed);
                        // The minimum is capped at the maximum so the clamp range can't invert.
                        float minimumSpeed=Math.Min(Math.Abs(MinHandoverSpeed),maximumSpeed);
                        float limitedSpeed=Math.Max(
                            minimumSpeed,
                            Math.Min(
                                requestedSpeed,
                                maximumSpeed
                            )
                        );

                        float handoverSpeed=limitedSpeed*direction;
                        chassis.SendXYThSpeed(handoverSpeed,0,0);
                        handoverRequested=true;
                        // Yields once so the command holds for a tick; the break runs only when
                        // the caller resumes the iterator.
                        yield return true;
                        break;
                    }

                    // 给出控制速度
                    float speed=_pid.GetResponse(
                        targetPosition,
                        false,
                        false,
                        false
                    );

                    // 发送控制速度
                    chassis.SendXYThSpeed(speed,0,0);

                    // Arrival is checked after this tick's speed is sent; the finally block then
                    // zeroes it.
                    if (_pid.IsArrived()) {
                        break;
                    }

                    yield return true;
                }

                // Runs after both PID arrival and handover, but not when an exception leaves the
                // loop.
                if (SrcId!=-1 && LeaveSrcFunction!=null) { LeaveSrcFunction(SrcId); DLog.Log($"释放放车点{SrcId}", "straight_line"); }

                keepHandoverSpeed=handoverRequested;
            }finally {
                // Skipped only after a handover, so the chassis keeps moving at the handover
                // speed.
                if (!keepHandoverSpeed) {
                    chassis.SendXYThSpeed(0,0,0);
                }
            }

            // False tells the caller the movement is finished.
            yield return false;
        }
    }
}
