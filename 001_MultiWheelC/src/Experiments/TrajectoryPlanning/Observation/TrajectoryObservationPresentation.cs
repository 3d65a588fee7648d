/*
 * Draws a planning scene onto one named painter layer: the grid map with occupied cells, start and
 * goal poses as oriented vehicle rectangles, the coarse path, the smoothed path, the observed
 * vehicle pose, an optional runtime notice, the published EM trajectory and segment end markers.
 * DrawWorld is the single entry point. It clears the layer and then calls the private helpers in a
 * fixed order, so each call replaces the previous frame. Map bounds and resolution are used
 * unchanged as millimeters, while pose and path coordinates are meters and go through
 * ToMillimeters before drawing. Missing pieces are skipped silently, except a missing bootstrap or
 * an empty published trajectory, which each produce a text message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ClumsyCore;
using MultiWheelC.Experiments.TrajectoryPlanning;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.Preparation;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// Owns planar map/path painters. It does not draw charts and does not issue motion commands.
    /// </summary>
    public sealed class TrajectoryObservationPresentation
    {
        /// <summary>
        /// Scale from planning meters to painter millimeters; for example, a pose at X = 1.25 m is
        /// drawn at 1250.
        /// </summary>
        private const float MillimetersPerMeter = 1000f;
        /// <summary>
        /// Upper bound on grid lines per axis; DrawMap thins the grid to stay near this count.
        /// </summary>
        private const int MaximumVisibleGridLines = 80;

        /// <summary>
        /// The only layer any draw call targets; both ClearAll and DrawWorld wipe just this layer.
        /// </summary>
        private readonly DTools.Painter worldPainter;

        public TrajectoryObservationPresentation(string layerName = "TrajectoryObserver.World")
        {
            // A blank name is rejected before any painter is fetched, so the field is always
            // assigned from a non-blank name.
            if (string.IsNullOrWhiteSpace(layerName)) throw new ArgumentException("Painter layer name is required.", nameof(layerName));
            worldPainter = UI.GetPainter(layerName);
        }

        public void DrawWorld(PlanningBootstrapResult bootstrap, TrajectoryObservationObservation observation,
            TrajectoryObservationRuntimeState runtimeState, string diagnosticText)
        {
            // Clearing first makes every call a full redraw; without it, the drawings from earlier
            // calls would pile up on the layer.
            worldPainter.Clear();
            if (bootstrap == null)
            {
                worldPainter.DrawText(Color.LightYellow, "Trajectory bootstrap unavailable.", 0f, 0f);
                return;
            }
            // Vehicle may be null; DrawPose then falls back to default dimensions.
            VehicleParameters vehicle = bootstrap.Vehicle;
            DrawMap(bootstrap.Map);
            // Start and goal both come from the job, so a null job leaves both poses undrawn.
            DrawPose(bootstrap.Job == null ? null : bootstrap.Job.Start, vehicle, Color.LimeGreen, "计划起点");
            DrawPose(bootstrap.Job == null ? null : bootstrap.Job.Goal, vehicle, Color.Orange, "终点");
            DrawCoarsePath(bootstrap.CoarseResult == null ? null : bootstrap.CoarseResult.PlanningResult.Path);
            DrawLocalG2Path(bootstrap.SmoothedPath == null ? null : bootstrap.SmoothedPath.Path);
            // The observed pose uses the same vehicle footprint as the planned poses, so the
            // outlines can be compared directly.
            DrawPose(observation == null || observation.VehicleState == null ? null : observation.VehicleState.Pose, vehicle,
                Color.DeepSkyBlue, "车辆");
            if (runtimeState != null && runtimeState.WorldNotice.Length > 0)
            {
                // The notice sits 100 mm inside the map's left edge and 200 mm below its top, or
                // at the origin when there is no map.
                float noticeXMm = bootstrap.Map == null ? 0f : bootstrap.Map.Bounds.XMin + 100f;
                float noticeYMm = bootstrap.Map == null ? 0f : bootstrap.Map.Bounds.YMax - 200f;
                worldPainter.DrawText(Color.OrangeRed, runtimeState.WorldNotice, noticeXMm, noticeYMm);
            }
            EmTrajectory published = observation == null ? null : observation.PublishedTrajectory;
            // Without published points, the EM path is skipped and a message goes 300 mm above the
            // map's bottom edge before an early return. This guard is what keeps null or empty
            // lists out of DrawEmPath, which does no check of its own.
            if (published == null || published.Points == null || published.Points.Count == 0)
            {
                float messageXMm = bootstrap.Map == null ? 0f : bootstrap.Map.Bounds.XMin + 100f;
                float messageYMm = bootstrap.Map == null ? 0f : bootstrap.Map.Bounds.YMin + 300f;
                // Segment end markers are still drawn here, so gear-switch and goal boundaries
                // stay visible without a trajectory.
                DrawBoundaryMarkers(bootstrap.Segments);
                worldPainter.DrawText(Color.LightYellow, EmptyChartMessage("No published trajectory available.\n", diagnosticText), messageXMm, messageYMm);
                return;
            }
            DrawEmPath(published.Points);
            // Markers come after the EM path, the same order as in the early-return branch.
            DrawBoundaryMarkers(bootstrap.Segments);
        }

        public void ClearAll()
        {
            // Leaves the layer empty until the next DrawWorld call.
            worldPainter.Clear();
        }

        private static string EmptyChartMessage(string label, string diagnosticText)
        {
            // The label ends with a newline, so diagnostics start on their own line; null or
            // whitespace diagnostics yield the label alone.
            return string.IsNullOrWhiteSpace(diagnosticText) ? label : label + diagnosticText;
        }

        private void DrawMap(PlanningGridMap map)
        {
            if (map == null) return;
            float xMin = map.Bounds.XMin, xMax = map.Bounds.XMax, yMin = map.Bounds.YMin, yMax = map.Bounds.YMax;
            // Step between drawn grid lines is ceil(max(rows, cols) / 80), never below 1. A map
            // with 400 rows and 200 columns gives step 5, which draws 81 row lines and 41 column
            // lines. The floor of 1 keeps the loops advancing when the map is small or empty.
            int gridStep = Math.Max(1, (int)Math.Ceiling(Math.Max(map.Rows, map.Cols) / (double)MaximumVisibleGridLines));
            for (int col = 0; col <= map.Cols; col += gridStep)
            {
                // Clamped so the last line does not overshoot the bounds when Cols times the
                // resolution exceeds the bound width.
                float xMm = Math.Min(xMax, xMin + col * map.ResolutionMm);
                worldPainter.DrawLine(Color.FromArgb(MaximumVisibleGridLines, Color.SlateGray), xMm, yMin, xMm, yMax, false, false);
            }
            for (int row = 0; row <= map.Rows; row += gridStep)
            {
                float yMm = Math.Min(yMax, yMin + row * map.ResolutionMm);
                worldPainter.DrawLine(Color.FromArgb(MaximumVisibleGridLines, Color.SlateGray), xMin, yMm, xMax, yMm, false, false);
            }
            // Outer border around the full bounds, with stroke width 3.
            DrawRectangle(Color.Gainsboro, xMin, yMin, xMax, yMax, 3);
            // Every cell is tested here, so the cost grows with Rows times Cols regardless of
            // gridStep.
            for (int row = 0; row < map.Rows; row++)
            {
                for (int col = 0; col < map.Cols; col++)
                {
                    if (!map.IsOccupied(row, col)) continue;
                    // Each occupied cell becomes one vertical stroke at the cell's center x,
                    // spanning the cell's height, with width set to the rounded resolution and at
                    // least 1. For resolution 50 at row 2, column 3, the stroke runs at x = xMin +
                    // 175, from yMin + 100 to yMin + 150.
                    float xMm = xMin + col * map.ResolutionMm + map.ResolutionMm / 2f;
                    float yMm = yMin + row * map.ResolutionMm;
                    worldPainter.DrawLine(Color.FromArgb(150, Color.Firebrick), xMm, yMm, xMm, yMm + map.ResolutionMm, false, false,
                        Math.Max(1, (int)Math.Round(map.ResolutionMm)));
                }
            }
        }

        private void DrawPose(Pose2D pose, VehicleParameters vehicle, Color color, string label)
        {
            if (pose == null) return;
            // A null vehicle or a non-positive dimension falls back to a 0.8 m by 0.6 m footprint.
            double lengthM = vehicle == null || vehicle.LengthMeters <= 0d ? 0.8d : vehicle.LengthMeters;
            double widthM = vehicle == null || vehicle.WidthMeters <= 0d ? 0.6d : vehicle.WidthMeters;
            // Heading goes straight into Math.Cos and Math.Sin, so it is in radians, with 0
            // pointing along +X.
            double heading = pose.Heading, cos = Math.Cos(heading), sin = Math.Sin(heading);
            float centerX = ToMillimeters(pose.X), centerY = ToMillimeters(pose.Y);
            float halfLengthMm = (float)(lengthM * MillimetersPerMeter / 2d);
            float halfWidthMm = (float)(widthM * MillimetersPerMeter / 2d);
            // Each corner is its local offset (plus or minus half length, plus or minus half
            // width), rotated by the heading and added to the center. With heading 0 and the
            // default size, front-left is (cx + 400, cy + 300) and rear-right is (cx - 400, cy -
            // 300).
            float frontLeftX = centerX + (float)(cos * halfLengthMm - sin * halfWidthMm), frontLeftY = centerY + (float)(sin * halfLengthMm + cos * halfWidthMm);
            float frontRightX = centerX + (float)(cos * halfLengthMm + sin * halfWidthMm), frontRightY = centerY + (float)(sin * halfLengthMm - cos * halfWidthMm);
            float rearLeftX = centerX + (float)(-cos * halfLengthMm - sin * halfWidthMm), rearLeftY = centerY + (float)(-sin * halfLengthMm + cos * halfWidthMm);
            float rearRightX = centerX + (float)(-cos * halfLengthMm + sin * halfWidthMm), rearRightY = centerY + (float)(-sin * halfLengthMm - cos * halfWidthMm);
            // Corners are passed in perimeter order, so the four edges form a closed rectangle
            // rather than crossing diagonals.
            DrawVehicleOutline(frontLeftX, frontLeftY, frontRightX, frontRightY, rearRightX, rearRightY, rearLeftX, rearLeftY, color);
            // The heading tick runs a quarter of the vehicle length from the center, which is 200
            // mm for the default 0.8 m, so it stays inside the outline.
            float headingLengthMm = (float)(lengthM * MillimetersPerMeter * 0.25d);
            worldPainter.DrawLine(color, centerX, centerY, centerX + (float)cos * headingLengthMm, centerY + (float)sin * headingLengthMm, false, false);
            worldPainter.DrawText(color, label, centerX + 100f, centerY + 100f);
        }

        private void DrawVehicleOutline(float frontLeftX, float frontLeftY, float frontRightX, float frontRightY,
            float rearRightX, float rearRightY, float rearLeftX, float rearLeftY, Color color)
        {
            worldPainter.DrawLine(color, frontLeftX, frontLeftY, frontRightX, frontRightY, false, false);
            worldPainter.DrawLine(color, frontRightX, frontRightY, rearRightX, rearRightY, false, false);
            worldPainter.DrawLine(color, rearRightX, rearRightY, rearLeftX, rearLeftY, false, false);
            worldPainter.DrawLine(color, rearLeftX, rearLeftY, frontLeftX, frontLeftY, false, false);
        }

        private void DrawBoundaryMarkers(IReadOnlyList<DirectionSegmentView> segments)
        {
            // A null list draws nothing, and segments without points are skipped because each
            // marker needs a last point.
            if (segments == null) return;
            for (int index = 0; index < segments.Count; index++)
            {
                DirectionSegmentView segment = segments[index];
                if (segment.Points.Count == 0) continue;
                // The marker goes at the segment's final smoothed point, where its end boundary
                // lies.
                SmoothedPathPoint point = segment.Points[segment.Points.Count - 1];
                // Only gear-switch-approach and goal boundaries get markers; any other boundary
                // type draws nothing.
                if (segment.EndBoundary.BoundaryType == EmBoundaryType.GearSwitchApproach)
                {
                    // SegmentIndex is shown one-based, so index 0 is labelled 1, using
                    // invariant-culture formatting.
                    DrawDiamondMarker(point, Color.Orange, "换向点 " + (segment.SegmentIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " / s_end");
                }
                else if (segment.EndBoundary.BoundaryType == EmBoundaryType.Goal)
                {
                    DrawCrossMarker(point, Color.OrangeRed, "终点 / s_end");
                }
            }
        }

        private void DrawDiamondMarker(SmoothedPathPoint point, Color color, string label)
        {
            float xMm = ToMillimeters(point.X);
            float yMm = ToMillimeters(point.Y);
            // Diamond vertices sit 50 mm from the point, and the label is offset 100 mm up and
            // right.
            worldPainter.DrawLine(color, xMm, yMm + 50f, xMm + 50f, yMm, false, false);
            worldPainter.DrawLine(color, xMm + 50f, yMm, xMm, yMm - 50f, false, false);
            worldPainter.DrawLine(color, xMm, yMm - 50f, xMm - 50f, yMm, false, false);
            worldPainter.DrawLine(color, xMm - 50f, yMm, xMm, yMm + 50f, false, false);
            worldPainter.DrawText(color, label, xMm + 100f, yMm + 100f);
        }

        private void DrawCrossMarker(SmoothedPathPoint point, Color color, string label)
        {
            float xMm = ToMillimeters(point.X);
            float yMm = ToMillimeters(point.Y);
            // Two diagonals spanning 100 mm on each axis, centred on the point.
            worldPainter.DrawLine(color, xMm - 50f, yMm - 50f, xMm + 50f, yMm + 50f, false, false);
            worldPainter.DrawLine(color, xMm - 50f, yMm + 50f, xMm + 50f, yMm - 50f, false, false);
            worldPainter.DrawText(color, label, xMm + 100f, yMm + 100f);
        }

        private void DrawCoarsePath(IReadOnlyList<CoarsePathPoint> path)
        {
            if (path == null || path.Count == 0) return;
            // Each line joins consecutive points with stroke width 2; a single point draws
            // nothing.
            for (int i = 1; i < path.Count; i++)
                worldPainter.DrawLine(Color.LimeGreen, ToMillimeters(path[i - 1].X), ToMillimeters(path[i - 1].Y), ToMillimeters(path[i].X), ToMillimeters(path[i].Y), false, false, 2);
        }

        private void DrawLocalG2Path(IReadOnlyList<SmoothedPathPoint> path)
        {
            if (path == null || path.Count == 0) return;
            for (int i = 1; i < path.Count; i++)
                worldPainter.DrawLine(Color.Gold, ToMillimeters(path[i - 1].X), ToMillimeters(path[i - 1].Y), ToMillimeters(path[i].X), ToMillimeters(path[i].Y), false, false);
        }

        private void DrawEmPath(IReadOnlyList<EmTrajectoryPoint> path)
        {
            // Expects a non-null list, which DrawWorld guarantees by checking for null and empty
            // before calling.
            for (int i = 1; i < path.Count; i++)
                worldPainter.DrawLine(Color.DeepPink, ToMillimeters(path[i - 1].X), ToMillimeters(path[i - 1].Y),
                    ToMillimeters(path[i].X), ToMillimeters(path[i].Y), false, false, 2);
        }

        private void DrawRectangle(Color color, float xMin, float yMin, float xMax, float yMax, int width)
        {
            // Closed border from the min corner to the max corner, using the given stroke width on
            // all four edges.
            worldPainter.DrawLine(color, xMin, yMin, xMax, yMin, false, false, width);
            worldPainter.DrawLine(color, xMax, yMin, xMax, yMax, false, false, width);
            worldPainter.DrawLine(color, xMax, yMax, xMin, yMax, false, false, width);
            worldPainter.DrawLine(color, xMin, yMax, xMin, yMin, false, false, width);
        }

        private static float ToMillimeters(double meters) { return (float)(meters * MillimetersPerMeter); }
    }
}
