/*
 * Gathers an experiment scenario of circular obstacles and a goal pose from interactive input, and
 * coordinates which point-selection preview is active. The collector reads an obstacle count, asks
 * the picker for each obstacle center in turn and previews it, then picks the goal point, previews
 * it and reads a yaw. Goal picks in millimeters become a Pose2D in meters and radians, while
 * obstacles keep millimeters. The coordinator keeps at most one active preview. Starting a new
 * selection cancels the picker and clears the preview it replaces, and the lease it returns clears
 * its own preview only if that preview is still active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// A picked world position in millimeters. Collect converts it to meters only for the goal.
    /// </summary>
    internal readonly struct EmClosedLoopWorldPointMm
    {
        public EmClosedLoopWorldPointMm(double xMillimeters, double yMillimeters)
        {
            XMillimeters = xMillimeters;
            YMillimeters = yMillimeters;
        }

        public double XMillimeters { get; }
        public double YMillimeters { get; }
    }

    internal sealed class EmClosedLoopScenarioInput
    {
        /// <summary>
        /// Both arguments are required. Collect passes a read-only wrapper as the obstacle list.
        /// </summary>
        public EmClosedLoopScenarioInput(
            Pose2D goal,
            IReadOnlyList<TrajectoryObservationObstacle> obstacles)
        {
            Goal = goal ?? throw new ArgumentNullException(nameof(goal));
            Obstacles = obstacles ?? throw new ArgumentNullException(nameof(obstacles));
        }

        public Pose2D Goal { get; }
        public IReadOnlyList<TrajectoryObservationObstacle> Obstacles { get; }
    }

    /// <summary>
    /// Implementations receive the defaults. Collect validates whatever they return.
    /// </summary>
    internal interface IEmClosedLoopValueInput
    {
        int ReadObstacleCount(int defaultValue);
        double ReadGoalYawDegrees(double defaultValue);
    }

    internal interface IEmClosedLoopPointPicker
    {
        EmClosedLoopWorldPointMm PickPoint(string prompt);
    }

    internal interface IEmClosedLoopSelectionPreview
    {
        void ShowCircle(int index, EmClosedLoopWorldPointMm center, double radiusMillimeters);
        void ShowGoal(EmClosedLoopWorldPointMm goal);
        void Clear();
    }

    internal sealed class EmClosedLoopScenarioInputCollector
    {
        /// <summary>
        /// Counts outside 0 to 20 throw after they are read, before any point is picked.
        /// </summary>
        internal const int MaximumPresetCircleObstacleCount = 20;

        /// <summary>
        /// Collect never calls preview.Clear. Shapes shown before a pick or a validation throws
        /// stay visible until the caller clears them.
        /// </summary>
        public EmClosedLoopScenarioInput Collect(
            int defaultObstacleCount,
            double obstacleRadiusMillimeters,
            double defaultGoalYawDegrees,
            IEmClosedLoopValueInput valueInput,
            IEmClosedLoopPointPicker picker,
            IEmClosedLoopSelectionPreview preview)
        {
            if (valueInput is null) throw new ArgumentNullException(nameof(valueInput));
            if (picker is null) throw new ArgumentNullException(nameof(picker));
            if (preview is null) throw new ArgumentNullException(nameof(preview));
            EnsurePositiveFinite(obstacleRadiusMillimeters, nameof(obstacleRadiusMillimeters));

            // A count of 0 is valid and skips straight to the goal pick.
            int obstacleCount = valueInput.ReadObstacleCount(defaultObstacleCount);
            if (obstacleCount < 0 || obstacleCount > MaximumPresetCircleObstacleCount)
                throw new ArgumentOutOfRangeException(nameof(obstacleCount));

            var obstacles = new List<TrajectoryObservationObstacle>(obstacleCount);
            for (int index = 0; index < obstacleCount; index++)
            {
                // Prompts are 1-based, for example "3/5" for the third of five obstacles.
                EmClosedLoopWorldPointMm center = picker.PickPoint(
                    $"请点击障碍物 {index + 1}/{obstacleCount} 的中心");
                // Validated before Add, so a NaN or infinite center never reaches the obstacle
                // list.
                EnsureFinitePoint(center, "障碍物中心");
                obstacles.Add(TrajectoryObservationObstacle.Circle(
                    center.XMillimeters,
                    center.YMillimeters,
                    obstacleRadiusMillimeters));
                // Uses the same 1-based number as the prompt, so the preview label matches what
                // the user was asked for.
                preview.ShowCircle(index + 1, center, obstacleRadiusMillimeters);
            }

            EmClosedLoopWorldPointMm goalPoint = picker.PickPoint("请在 Clumsy 主视图点击 EM 闭环终点位置");
            EnsureFinitePoint(goalPoint, "终点");
            preview.ShowGoal(goalPoint);

            // The yaw is read only after the goal point is shown.
            double goalYawDegrees = valueInput.ReadGoalYawDegrees(defaultGoalYawDegrees);
            EnsureFinite(goalYawDegrees, nameof(goalYawDegrees));
            // Example: a pick at (1500, -250) mm with a yaw of 90 degrees gives Pose2D(1.5, -0.25,
            // about 1.5708).
            var goal = new Pose2D(
                goalPoint.XMillimeters / 1000.0,
                goalPoint.YMillimeters / 1000.0,
                goalYawDegrees * Math.PI / 180.0);
            // Wraps the local list, so callers cannot add to or remove from the obstacles.
            return new EmClosedLoopScenarioInput(
                goal,
                new ReadOnlyCollection<TrajectoryObservationObstacle>(obstacles));
        }

        private static void EnsureFinitePoint(EmClosedLoopWorldPointMm point, string name)
        {
            EnsureFinite(point.XMillimeters, name + " X");
            EnsureFinite(point.YMillimeters, name + " Y");
        }

        /// <summary>
        /// Rejects zero as well as negatives. NaN and infinities fail earlier with
        /// ArgumentException, not ArgumentOutOfRangeException.
        /// </summary>
        private static void EnsurePositiveFinite(double value, string name)
        {
            EnsureFinite(value, name);
            if (value <= 0d) throw new ArgumentOutOfRangeException(name);
        }

        private static void EnsureFinite(double value, string name)
        {
            if (!IsFinite(value))
                throw new ArgumentException("输入必须是有限数字：" + name, name);
        }

        private static bool IsFinite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }
    }

    internal sealed class EmClosedLoopPointSelectionCoordinator
    {
        private readonly object sync = new object();
        /// <summary>
        /// Invoked whenever an active preview is displaced by Begin or removed by Cancel, never on
        /// normal completion.
        /// </summary>
        private readonly Action cancelPicker;
        /// <summary>
        /// Guarded by sync. A null value means no selection is in progress.
        /// </summary>
        private IEmClosedLoopSelectionPreview activePreview;

        public EmClosedLoopPointSelectionCoordinator(Action cancelPicker)
        {
            this.cancelPicker = cancelPicker ?? throw new ArgumentNullException(nameof(cancelPicker));
        }

        /// <summary>
        /// Swaps the active preview under the lock, then calls cancelPicker and Clear outside it so
        /// those callbacks never run while holding sync.
        /// </summary>
        public IDisposable Begin(IEmClosedLoopSelectionPreview preview)
        {
            if (preview is null) throw new ArgumentNullException(nameof(preview));
            IEmClosedLoopSelectionPreview replaced;
            lock (sync)
            {
                replaced = activePreview;
                activePreview = preview;
            }

            // Only a displaced preview is cleared. The new one stays active until its lease is
            // disposed or Cancel runs.
            if (replaced is not null)
            {
                cancelPicker();
                replaced.Clear();
            }

            return new Lease(this, preview);
        }

        /// <summary>
        /// A second call finds nothing active and returns. The finally clears the preview even if
        /// cancelPicker throws, and that exception still propagates.
        /// </summary>
        public void Cancel()
        {
            IEmClosedLoopSelectionPreview cancelling;
            lock (sync)
            {
                cancelling = activePreview;
                activePreview = null;
            }

            if (cancelling is null) return;
            try
            {
                cancelPicker();
            }
            finally
            {
                cancelling.Clear();
            }
        }

        /// <summary>
        /// The reference check makes a stale lease do nothing. Its preview was already cleared when
        /// Begin or Cancel displaced it, and a newer selection must stay active.
        /// </summary>
        private void Complete(IEmClosedLoopSelectionPreview preview)
        {
            lock (sync)
            {
                if (!ReferenceEquals(activePreview, preview)) return;
                activePreview = null;
            }

            preview.Clear();
        }

        private sealed class Lease : IDisposable
        {
            private EmClosedLoopPointSelectionCoordinator owner;
            private IEmClosedLoopSelectionPreview preview;

            public Lease(
                EmClosedLoopPointSelectionCoordinator owner,
                IEmClosedLoopSelectionPreview preview)
            {
                this.owner = owner;
                this.preview = preview;
            }

            /// <summary>
            /// Nulls its fields before completing, so disposing twice completes at most once.
            /// </summary>
            public void Dispose()
            {
                EmClosedLoopPointSelectionCoordinator ownerToComplete = owner;
                IEmClosedLoopSelectionPreview previewToComplete = preview;
                owner = null;
                preview = null;
                if (ownerToComplete is not null && previewToComplete is not null)
                    ownerToComplete.Complete(previewToComplete);
            }
        }
    }
}
