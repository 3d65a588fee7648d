/*
 * Runs a list of motion segments one after another on a MultiWheelChassis, each segment being
 * either a closed-loop trajectory track or a turn in place to a target heading. Get checks and
 * copies the segment list, then builds the child movement for each segment and applies its
 * settings. It forwards each child's running steps until the child finishes. All segments share
 * one vehicle state provider, and callbacks receive the segment index so callers can tell which
 * segment produced each tracking cycle or rotation command.
 */
using System;
using System.Collections.Generic;
using CommonUsage;
using CommonUsage.Chassis;
using CommonUsage.Locator;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Speedometer;
using MultiWheelC.Trajectory;
using MultiWheelC.Control.Execution;
using GallaZa.Shared;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Pilot;

namespace MultiWheelC
{
    /// <summary>
    /// 组合运动动作段。
    /// </summary>
    public abstract class MotionPlanSegment { }

    /// <summary>
    /// 使用车辆反馈闭环完整跟踪一条轨道，仅在终点达到目标收敛条件后结束。
    /// </summary>
    public sealed class TrackMotionPlanSegment : MotionPlanSegment
    {
        public Trajectory2D Trajectory { get; }
        /// <summary>
        /// When set, each finish value overrides the same property on the tracking movement after
        /// ConfigureTrackingMovement has run; null keeps what that movement already has.
        /// </summary>
        public double? FinishDistanceMeters { get; set; }
        public double? FinishSpeedMetersPerSecond { get; set; }
        public double? FinishHeadingToleranceRadians { get; set; }

        public TrackMotionPlanSegment(Trajectory2D trajectory)
        {
            Trajectory = trajectory ?? throw new ArgumentNullException(nameof(trajectory));
        }
    }

    /// <summary>
    /// 原地改变车辆航向。
    /// 航向目标使用弧度表达，执行时再转换为角度。
    /// </summary>
    public sealed class RotateInPlaceMotionPlanSegment : MotionPlanSegment
    {
        public double TargetYawRadians { get; }

        public RotateInPlaceMotionPlanSegment(double targetYawRadians)
        {
            // Non-finite targets are rejected before normalization, so TargetYawRadians always
            // holds the NormalizeRadians result of a finite input.
            if (double.IsNaN(targetYawRadians) || double.IsInfinity(targetYawRadians))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(targetYawRadians),
                    "原地自转目标航向必须是有限值。");
            }

            TargetYawRadians = AngleMath.NormalizeRadians(targetYawRadians);
        }
    }

    /// <summary>
    /// 按顺序执行多个动作段，确保下一段只在当前段真实完成后开始。
    /// </summary>
    public sealed class MotionPlanExecutor : MovementDefinition
    {
        /// <summary>
        /// Read only when enumeration starts and copied into an array then, so changing the list
        /// mid-run does not alter the running plan.
        /// </summary>
        public IReadOnlyList<MotionPlanSegment> Segments;
        /// <summary>
        /// Optional; when null, one provider is built from the chassis per run and shared by every
        /// segment.
        /// </summary>
        public MultiWheelC.StateEstimation.IVehicleStateProvider StateProvider;
        public Action<TrajectoryTrackingMovement> ConfigureTrackingMovement;
        public Action<MultiWheelRotateInPlace> ConfigureRotationMovement;
        /// <summary>
        /// Raised with the zero-based index before that segment's movement is built or configured.
        /// </summary>
        public Action<int, MotionPlanSegment> SegmentStarted;
        public Action<int, ParkingGeometricController> TrackingCycleObserver;
        public Action<int, double> RotationCommandObserver;


        /// <summary>
        /// As an iterator, none of this runs until the first MoveNext, so validation and chassis
        /// errors surface then rather than when Get is called; it yields true while a segment is
        /// active and one false after the last.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<bool> Get()
        {
            var segments = ValidateAndSnapshotSegments();
            var chassis = BasicPilotBase.Chassis as MultiWheelChassis;
            if (chassis == null)
            {
                throw new InvalidOperationException(
                    "当前底盘不是MultiWheelChassis，无法执行组合运动计划。");
            }

            var stateProvider = StateProvider ?? MultiWheelC.StateEstimation.ParkingVehicleStateProviderFactory.Create(chassis);
            for (int index = 0; index < segments.Count; index++)
            {
                // The for-loop variable is shared across iterations, so the callbacks close over
                // this per-iteration copy to report their own segment's index.
                int capturedIndex = index;
                var segment = segments[index];
                SegmentStarted?.Invoke(capturedIndex, segment);
                if (segment is TrackMotionPlanSegment track)
                {
                    var tracking = new TrajectoryTrackingMovement
                    {
                        Trajectory = track.Trajectory,
                        StateProvider = stateProvider,
                        CycleObserver = controller =>
                            TrackingCycleObserver?.Invoke(capturedIndex, controller)
                    };

                    // Configuration runs first, so the per-segment finish values below take
                    // precedence over anything it sets.
                    ConfigureTrackingMovement?.Invoke(tracking);
                    if (track.FinishDistanceMeters.HasValue)
                        tracking.FinishDistanceMeters = track.FinishDistanceMeters.Value;
                    if (track.FinishSpeedMetersPerSecond.HasValue)
                        tracking.FinishSpeedMetersPerSecond = track.FinishSpeedMetersPerSecond.Value;
                    if (track.FinishHeadingToleranceRadians.HasValue)
                        tracking.FinishHeadingToleranceRadians = track.FinishHeadingToleranceRadians.Value;

                    // Disposing the child enumerator at the end of this block runs its finally
                    // blocks before the next segment starts, including when the consumer abandons
                    // the plan mid-segment.
                    using var trackingEnumerator = tracking.Get().GetEnumerator();
                    while (trackingEnumerator.MoveNext())
                    {
                        bool running = trackingEnumerator.Current;
                        // A child's false ends the segment without being passed up; a child that
                        // ends without yielding false also moves on.
                        if (!running)
                        {
                            break; // 子动作完成时必须先停止执行，再进入下一段
                        }

                        yield return true;
                    }
                    continue;
                }

                if (segment is RotateInPlaceMotionPlanSegment rotation)
                {
                    // Converts the target to degrees, e.g. π/2 radians becomes 90f, and converts
                    // the commanded degrees per second back to radians so callers see one unit.
                    var movement = new MultiWheelRotateInPlace
                    {
                        // MultiWheelRotateInPlace 的目标角数字表达度。
                        // 这里集中执行弧度表达与该内部单位的转换。
                        AngleTarget = (float)AngleMath.RadiansToDegrees(
                            rotation.TargetYawRadians),
                        StateProvider = stateProvider,
                        CommandAngularSpeedObserver = commandDegreesPerSecond =>
                            RotationCommandObserver?.Invoke(
                                capturedIndex,
                                AngleMath.DegreesToRadians(commandDegreesPerSecond))
                    };

                    ConfigureRotationMovement?.Invoke(movement);
                    using var rotationEnumerator = movement.Get().GetEnumerator();
                    while (rotationEnumerator.MoveNext())
                    {
                        bool running = rotationEnumerator.Current;
                        if (!running)
                        {
                            break; // 子动作完成时必须先停止执行，再进入下一段
                        }

                        yield return true;
                    }
                    continue;
                }

                throw new NotSupportedException(
                    "组合运动计划不支持动作段类型：" +
                    segment.GetType().FullName + "。");
            }

            // Reached only after every segment has finished; this single false tells the caller
            // the plan is complete.
            yield return false;
        }


        /// <summary>
        /// Fails on a null or empty list, a null entry or a type Get cannot run, e.g. [track, null]
        /// throws for index 1 before any motion, and otherwise returns an array copy of the
        /// references.
        /// </summary>
        private IReadOnlyList<MotionPlanSegment> ValidateAndSnapshotSegments()
        {
            if (Segments == null || Segments.Count == 0)
            {
                throw new InvalidOperationException(
                    "组合运动计划至少需要包含一个动作段。");
            }

            var snapshot = new MotionPlanSegment[Segments.Count];
            for (int index = 0; index < Segments.Count; index++)
            {
                var segment = Segments[index] ??
                              throw new InvalidOperationException(
                                  $"组合运动计划第{index}段为空。");

                if (segment is not TrackMotionPlanSegment &&
                    segment is not RotateInPlaceMotionPlanSegment)
                {
                    throw new NotSupportedException(
                        "组合运动计划不支持动作段类型：" +
                        segment.GetType().FullName + "。");
                }

                snapshot[index] = segment;
            }

            return snapshot;
        }
    }
}
