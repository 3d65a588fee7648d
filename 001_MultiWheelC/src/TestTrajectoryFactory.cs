/*
 * Builds test trajectories as lists of TrajectoryPoint samples wrapped in a Trajectory2D; each
 * sample holds an arc length, a world pose, a curvature and a signed reference speed. The straight
 * builders sample a line at even spacing and keep the start yaw. They take each speed from a
 * closed-form acceleration and braking cap. The turn builder samples five sections separately and
 * evaluates a smoothstep-shaped curvature profile; it then shapes speeds with a forward
 * acceleration pass and a backward braking pass, and integrates heading and position step by step.
 * The sign of the maximum speed picks forward or reverse travel, and every builder makes the first
 * and last speed zero.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;
using MultiWheelC.Trajectory;

namespace MultiWheelC
{
    /// <summary>
    /// 白盒测试使用的轨迹工厂，提供4米直线、带曲率过渡的左转半圆平滑轨迹
    /// 和带曲率过渡的任意角度左转平滑轨迹。
    /// 正速度表示沿运动方向前进，负速度表示倒车；首尾速度均为0。
    /// </summary>
    public static class TestTrajectoryFactory
    {
        /// <summary>
        /// Only CreateStraight4Meters reads this length.
        /// </summary>
        private const double StraightLengthMeters = 4.0;

        /// <summary>
        /// 创建一条定长4米的直线测试轨迹。
        /// </summary>
        /// <param name="startPoseInWorld">轨迹第一个采样点的世界位姿。</param>
        /// <param name="cruiseSpeedMetersPerSecond">直线段最大速度；正值前进，负值倒车。</param>
        /// <param name="accelerationMetersPerSecondSquared">起步加速度限幅，用于生成加速约束后的参考速度。</param>
        /// <param name="decelerationMetersPerSecondSquared">终点减速度限幅，保证4米后速度回到0。</param>
        /// <param name="pointSpacingMeters">轨迹采样间距。</param>
        /// <param name="motionDirectionInBodyRadians">轨迹进行方向相对起始姿态航向的角度，单位为弧度。</param>
        /// <returns>弧长参数化的白盒测试轨迹。</returns>
        public static Trajectory2D CreateStraight4Meters(
            Pose2D startPoseInWorld,
            double cruiseSpeedMetersPerSecond = 0.3,
            double accelerationMetersPerSecondSquared = 0.2,
            double decelerationMetersPerSecondSquared = 0.2,
            double pointSpacingMeters = 0.02,
            double motionDirectionInBodyRadians = 0.0)
        {
            return CreateStraight(
                startPoseInWorld,
                StraightLengthMeters,
                cruiseSpeedMetersPerSecond,
                accelerationMetersPerSecondSquared,
                decelerationMetersPerSecondSquared,
                pointSpacingMeters,
                motionDirectionInBodyRadians);
        }

        /// <summary>
        /// 创建一条用户指定长度的直线测试轨迹。
        /// </summary>
        /// <param name="startPoseInWorld">轨迹第一个采样点对应的世界位姿，航向角在整条轨迹中保持不变。</param>
        /// <param name="lengthMeters">直线轨迹总长度，白盒测试传入4米即可生成4米直线。</param>
        /// <param name="cruiseSpeedMetersPerSecond">轨迹中段纯平动速度参考值；正值前进，负值倒车，不能为零。</param>
        /// <param name="accelerationMetersPerSecondSquared">起步加速度限幅。</param>
        /// <param name="decelerationMetersPerSecondSquared">终点减速度限幅，仍保证终点速度为0。</param>
        /// <param name="pointSpacingMeters">弧长采样间距，最后一个点位于<paramref name="lengthMeters"/>处。</param>
        /// <param name="motionDirectionInBodyRadians">轨迹进行方向相对起始姿态航向的角度，单位为弧度。</param>
        /// <returns>速度参考值已经考虑起步、匀速和终点停止约束的轨迹。</returns>
        public static Trajectory2D CreateStraight(
            Pose2D startPoseInWorld,
            double lengthMeters,
            double cruiseSpeedMetersPerSecond = 0.3,
            double accelerationMetersPerSecondSquared = 0.2,
            double decelerationMetersPerSecondSquared = 0.2,
            double pointSpacingMeters = 0.02,
            double motionDirectionInBodyRadians = 0.0)
        {
            NumericGuard.EnsureFinite(startPoseInWorld, nameof(startPoseInWorld));
            NumericGuard.EnsureFinitePositive(lengthMeters, nameof(lengthMeters));
            // Runs before the acceleration, spacing and direction checks, so a zero speed is
            // reported ahead of those; the returned ±1 later flips the travel vector while the yaw
            // stays unchanged.
            double travelDirection = GetTravelDirection(cruiseSpeedMetersPerSecond, nameof(cruiseSpeedMetersPerSecond));
            NumericGuard.EnsureFinitePositive(
                accelerationMetersPerSecondSquared,
                nameof(accelerationMetersPerSecondSquared));
            NumericGuard.EnsureFinitePositive(decelerationMetersPerSecondSquared, nameof(decelerationMetersPerSecondSquared));
            NumericGuard.EnsureFinitePositive(pointSpacingMeters, nameof(pointSpacingMeters));
            NumericGuard.EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));

            // Spacing may equal the length, which gives one segment and two points, but it may not
            // exceed it.
            if (pointSpacingMeters > lengthMeters)
            {
                throw new ArgumentOutOfRangeException(nameof(pointSpacingMeters), "直线轨迹点间距不能大于轨迹总长度。");
            }

            // Rounding up keeps the actual step at or below the requested spacing: length 4 with
            // spacing 0.03 gives 134 segments of about 0.02985 m, while spacing 0.02 gives 200
            // segments and 201 points.
            int segmentCount = (int)Math.Ceiling(lengthMeters / pointSpacingMeters);
            List<TrajectoryPoint> points = new List<TrajectoryPoint>(segmentCount + 1);
            // The world travel bearing is the start yaw plus the body-relative direction; every
            // sampled pose keeps the start yaw, so a nonzero direction gives sideways or diagonal
            // motion without rotation.
            double motionBearingInWorldRadians = startPoseInWorld.YawRadians + motionDirectionInBodyRadians;
            // Multiplying by the ±1 travel direction lays a negative-speed trajectory out behind
            // the bearing, so reversing moves the poses backwards along the same line.
            double worldDirectionX = travelDirection * Math.Cos(motionBearingInWorldRadians);
            double worldDirectionY = travelDirection * Math.Sin(motionBearingInWorldRadians);
            for (int sampleIndex = 0; sampleIndex <= segmentCount; sampleIndex++)
            {
                // Each arc length is computed from the index instead of adding the spacing
                // repeatedly, so the last sample lands exactly on lengthMeters, its remaining
                // distance is zero and its speed is zero.
                double arcLengthMeters = lengthMeters * sampleIndex / segmentCount;
                double remainingDistanceMeters = lengthMeters - arcLengthMeters;
                // At s = 0 the acceleration cap is zero, so the first sample's speed is zero.
                double referenceSpeedMetersPerSecond = CalculateReferenceSpeed(
                    arcLengthMeters,
                    remainingDistanceMeters,
                    cruiseSpeedMetersPerSecond,
                    accelerationMetersPerSecondSquared,
                    decelerationMetersPerSecondSquared);
                // Curvature is zero along the whole straight.
                points.Add(new TrajectoryPoint(
                    arcLengthMeters,
                    new Pose2D(
                        startPoseInWorld.XMeters + worldDirectionX * arcLengthMeters,
                        startPoseInWorld.YMeters + worldDirectionY * arcLengthMeters,
                        startPoseInWorld.YawRadians),
                    0.0,
                    referenceSpeedMetersPerSecond));
            }
            return new Trajectory2D(points);
        }

        /// <summary>
        /// 创建直线、左转半圆、直线组成的单段平滑白盒测试轨迹。
        /// </summary>
        /// <param name="startPoseInWorld">轨迹第一个采样点对应的世界位姿，起点速度为零。</param>
        /// <param name="straightLengthMeters">进入和离开左转的直线段长度。</param>
        /// <param name="turnRadiusMeters">理想左转中心线半径。</param>
        /// <param name="curvatureTransitionLengthMeters">
        /// 曲率在0与最大值之间平滑过渡的过渡段弧长。
        /// 半圆弧长<c>turnRadiusMeters * pi</c>必须严格大于该过渡段长度。
        /// </param>
        /// <param name="straightMaximumSpeedMetersPerSecond">直线段最大速度。</param>
        /// <param name="semicircleMaximumSpeedMetersPerSecond">左转半圆段最大速度。</param>
        /// <param name="accelerationMetersPerSecondSquared">起步加速度限幅。</param>
        /// <param name="decelerationMetersPerSecondSquared">终点减速度限幅。</param>
        /// <param name="pointSpacingMeters">弧长采样间距，最后一点位于总终点。</param>
        /// <param name="motionDirectionInBodyRadians">轨迹起始进行方向相对起始姿态航向的角度，单位为弧度。</param>
        /// <returns>带参考曲率和参考速度、并在终点速度回到0的轨迹。</returns>
        public static Trajectory2D CreateStraightLeftSemicircleStraight(
            Pose2D startPoseInWorld,
            double straightLengthMeters = 3.0,
            double turnRadiusMeters = 2.0,
            double curvatureTransitionLengthMeters = 0.6,
            double straightMaximumSpeedMetersPerSecond = 0.3,
            double semicircleMaximumSpeedMetersPerSecond = 0.25,
            double accelerationMetersPerSecondSquared = 0.2,
            double decelerationMetersPerSecondSquared = 0.12,
            double pointSpacingMeters = 0.02,
            double motionDirectionInBodyRadians = 0.0)
        {
            // Fixes the turn angle at π; with the defaults the arc is 2π m, the constant-curvature
            // part is 2π − 0.6 ≈ 5.683 m, and the whole turn section is about 6.883 m between two
            // 3 m straights.
            return CreateStraightSmoothLeftTurnStraight(
                startPoseInWorld,
                straightLengthMeters,
                turnRadiusMeters,
                Math.PI,
                curvatureTransitionLengthMeters,
                straightMaximumSpeedMetersPerSecond,
                semicircleMaximumSpeedMetersPerSecond,
                accelerationMetersPerSecondSquared,
                decelerationMetersPerSecondSquared,
                pointSpacingMeters,
                motionDirectionInBodyRadians);
        }

        /// <summary>
        /// 创建直线、任意角度左转、直线组成的单段平滑白盒测试轨迹。
        /// </summary>
        /// <param name="startPoseInWorld">轨迹第一个采样点对应的世界位姿，起点速度为零。</param>
        /// <param name="straightLengthMeters">进入和离开左转的直线段长度。</param>
        /// <param name="turnRadiusMeters">理想左转中心线半径。</param>
        /// <param name="turnAngleRadians">左转转角绝对值；允许180度以下和以上的角度，不能大于2π。</param>
        /// <param name="curvatureTransitionLengthMeters">
        /// 每个曲率过渡段的弧长，必须小于指定转角对应的圆弧长度。
        /// </param>
        /// <param name="straightMaximumSpeedMetersPerSecond">直线段最大速度，非零且首尾轨迹速度仍为零。</param>
        /// <param name="turnMaximumSpeedMetersPerSecond">转弯段最大速度，必须与直线段速度同号。</param>
        /// <param name="accelerationMetersPerSecondSquared">起步加速度限幅。</param>
        /// <param name="decelerationMetersPerSecondSquared">终点减速度限幅。</param>
        /// <param name="pointSpacingMeters">弧长采样间距，最后一点位于总终点。</param>
        /// <param name="motionDirectionInBodyRadians">轨迹起始进行方向相对起始姿态航向的角度，单位为弧度。</param>
        /// <returns>参考速度分段同号，并在共同终点处回到速度为0的轨迹。</returns>
        public static Trajectory2D CreateStraightSmoothLeftTurnStraight(
            Pose2D startPoseInWorld,
            double straightLengthMeters,
            double turnRadiusMeters,
            double turnAngleRadians,
            double curvatureTransitionLengthMeters,
            double straightMaximumSpeedMetersPerSecond,
            double turnMaximumSpeedMetersPerSecond,
            double accelerationMetersPerSecondSquared,
            double decelerationMetersPerSecondSquared,
            double pointSpacingMeters,
            double motionDirectionInBodyRadians = 0.0)
        {
            NumericGuard.EnsureFinite(startPoseInWorld, nameof(startPoseInWorld));
            NumericGuard.EnsureFinitePositive(straightLengthMeters, nameof(straightLengthMeters));
            NumericGuard.EnsureFinitePositive(turnRadiusMeters, nameof(turnRadiusMeters));
            NumericGuard.EnsureFinitePositive(turnAngleRadians, nameof(turnAngleRadians));
            NumericGuard.EnsureFinitePositive(
                curvatureTransitionLengthMeters,
                nameof(curvatureTransitionLengthMeters));
            // Both speeds must be nonzero and share a sign; the common ±1 is applied only after
            // the speed passes, which work on magnitudes.
            double travelDirection = GetCommonTravelDirection(
                straightMaximumSpeedMetersPerSecond,
                nameof(straightMaximumSpeedMetersPerSecond),
                turnMaximumSpeedMetersPerSecond,
                nameof(turnMaximumSpeedMetersPerSecond));
            NumericGuard.EnsureFinitePositive(
                accelerationMetersPerSecondSquared,
                nameof(accelerationMetersPerSecondSquared));
            NumericGuard.EnsureFinitePositive(
                decelerationMetersPerSecondSquared,
                nameof(decelerationMetersPerSecondSquared));
            NumericGuard.EnsureFinitePositive(pointSpacingMeters, nameof(pointSpacingMeters));
            NumericGuard.EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));

            // Angles up to and including 2π pass; larger ones throw.
            if (turnAngleRadians > 2.0 * Math.PI)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(turnAngleRadians),
                    "单段平滑左转角度不能大于2π。");
            }

            // Each smoothstep transition integrates to half the maximum curvature times its
            // length. Taking one transition length off the circular arc and adding two transitions
            // therefore keeps the total heading change at turnAngleRadians: T·k/2 + (R·θ − T)·k +
            // T·k/2 = θ with k = 1/R.
            double turnArcLengthMeters = turnAngleRadians * turnRadiusMeters;
            double constantCurvatureLengthMeters =
                turnArcLengthMeters - curvatureTransitionLengthMeters;
            // The constant section must be strictly positive, so the transition must be shorter
            // than R·θ; for example, R = 0.5 with θ = π/2 gives an arc of about 0.785 m, and a 0.8
            // m transition throws.
            if (constantCurvatureLengthMeters <= 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(curvatureTransitionLengthMeters),
                    "曲率过渡段长度必须小于指定转角对应的圆弧长度。");
            }

            // The turn section is therefore the arc plus one transition long, and it starts right
            // where the first straight ends; both straights share the same length.
            double turnSectionLengthMeters =
                2.0 * curvatureTransitionLengthMeters + constantCurvatureLengthMeters;
            double firstStraightEndArcLengthMeters = straightLengthMeters;
            double secondStraightStartArcLengthMeters =
                straightLengthMeters + turnSectionLengthMeters;
            double maximumCurvaturePerMeter = 1.0 / turnRadiusMeters;

            // Every section boundary is an exact sample, so curvature changes and speed-limit
            // switches line up with samples.
            List<double> arcLengthsMeters = BuildCompositeArcLengthSamples(
                straightLengthMeters,
                curvatureTransitionLengthMeters,
                constantCurvatureLengthMeters,
                pointSpacingMeters);
            double[] speedLimitsMetersPerSecond = new double[arcLengthsMeters.Count];
            double[] referenceSpeedsMetersPerSecond = new double[arcLengthsMeters.Count];
            for (int index = 0; index < arcLengthsMeters.Count; index++)
            {
                double arcLengthMeters = arcLengthsMeters[index];
                // Both boundary samples fall inside the closed turn interval and take the turn
                // limit; the limits are magnitudes so the passes below can work with positive
                // speeds.
                speedLimitsMetersPerSecond[index] =
                    arcLengthMeters >= firstStraightEndArcLengthMeters &&
                    arcLengthMeters <= secondStraightStartArcLengthMeters
                        ? Math.Abs(turnMaximumSpeedMetersPerSecond)
                        : Math.Abs(straightMaximumSpeedMetersPerSecond);
            }
            // Afterwards each speed is the smallest of three values: its limit, what the start at
            // rest could reach with the acceleration, and what can still brake to zero at the end.
            // With the defaults, slowing from 0.3 m/s to the 0.25 m/s turn needs (0.09 −
            // 0.0625)/(2·0.12) ≈ 0.115 m of braking before the first straight ends.
            ApplyAccelerationAndBrakingLimits(
                arcLengthsMeters,
                speedLimitsMetersPerSecond,
                referenceSpeedsMetersPerSecond,
                accelerationMetersPerSecondSquared,
                decelerationMetersPerSecondSquared);
            for (int index = 0; index < referenceSpeedsMetersPerSecond.Length; index++)
            {
                // Restores the sign, so a reverse trajectory carries negative speeds throughout.
                referenceSpeedsMetersPerSecond[index] *= travelDirection;
            }

            List<TrajectoryPoint> points = new List<TrajectoryPoint>(arcLengthsMeters.Count);
            double motionBearingInWorldRadians = startPoseInWorld.YawRadians + motionDirectionInBodyRadians;
            // Left unsigned because the travel sign is applied to each displacement step instead.
            double worldDirectionX = Math.Cos(motionBearingInWorldRadians);
            double worldDirectionY = Math.Sin(motionBearingInWorldRadians);
            // Integration state in the frame of the start bearing: the forward offset, the
            // leftward offset and the accumulated heading change.
            double displacementForwardMeters = 0.0;
            double displacementLeftMeters = 0.0;
            double headingCurveRadians = 0.0;
            double previousArcLengthMeters = 0.0;
            for (int index = 0; index < arcLengthsMeters.Count; index++)
            {
                double arcLengthMeters = arcLengthsMeters[index];
                // The first sample adds no step, so it sits exactly on the start pose with zero
                // heading change.
                if (index > 0)
                {
                    double segmentLengthMeters = arcLengthMeters - previousArcLengthMeters;
                    // Uses the curvature profile at the middle of the step rather than at either
                    // end, which matters for steps that straddle a section boundary.
                    double curveStepCoordinateMeters =
                        (arcLengthMeters + previousArcLengthMeters) / 2.0;
                    // Subtracting the first straight's end turns arc length into distance into the
                    // turn. That distance is zero or negative on the first straight and beyond the
                    // turn length on the second, and both cases give zero curvature.
                    double curveStepCurvaturePerMeter = CalculateSmoothTurnCurvature(
                        curveStepCoordinateMeters - firstStraightEndArcLengthMeters,
                        curvatureTransitionLengthMeters,
                        constantCurvatureLengthMeters,
                        maximumCurvaturePerMeter);
                    double headingStepRadians = curveStepCurvaturePerMeter * segmentLengthMeters;
                    // Near-zero curvature would divide by almost nothing in the arc formula, so
                    // such steps advance straight along the current heading.
                    if (Math.Abs(curveStepCurvaturePerMeter) <= 1e-12)
                    {
                        displacementForwardMeters +=
                            travelDirection * Math.Cos(headingCurveRadians) * segmentLengthMeters;
                        displacementLeftMeters +=
                            travelDirection * Math.Sin(headingCurveRadians) * segmentLengthMeters;
                    }
                    else
                    {
                        // Integrates a constant-curvature arc exactly: the forward change is (sin
                        // h1 − sin h0)/k and the leftward change is (cos h0 − cos h1)/k. For
                        // example, k = 0.5, h0 = 0 and a 0.02 m step give h1 = 0.01, about 0.02 m
                        // forward and 0.0001 m left.
                        double headingAfterStepRadians = headingCurveRadians + headingStepRadians;
                        displacementForwardMeters +=
                            travelDirection *
                            (Math.Sin(headingAfterStepRadians) - Math.Sin(headingCurveRadians)) /
                            curveStepCurvaturePerMeter;
                        displacementLeftMeters +=
                            travelDirection *
                            (Math.Cos(headingCurveRadians) - Math.Cos(headingAfterStepRadians)) /
                            curveStepCurvaturePerMeter;
                    }
                    // The heading grows by k·ds whatever the travel sign, so the yaw turns left in
                    // both directions while the displacement is flipped for reverse travel.
                    headingCurveRadians += headingStepRadians;
                }
                // The stored curvature is evaluated at the sample itself, not at the step midpoint
                // used for integration, and it stays positive for reverse travel too.
                double curvaturePerMeter = CalculateSmoothTurnCurvature(
                    arcLengthMeters - firstStraightEndArcLengthMeters,
                    curvatureTransitionLengthMeters,
                    constantCurvatureLengthMeters,
                    maximumCurvaturePerMeter);
                // Rotates the start-bearing frame into the world: forward runs along (cos, sin) of
                // the bearing and left runs along (−sin, cos).
                double worldX =
                    startPoseInWorld.XMeters +
                    worldDirectionX * displacementForwardMeters -
                    worldDirectionY * displacementLeftMeters;
                double worldY =
                    startPoseInWorld.YMeters +
                    worldDirectionY * displacementForwardMeters +
                    worldDirectionX * displacementLeftMeters;
                // Yaw is the start yaw plus the accumulated heading change, not the travel
                // bearing, so a body-relative travel direction stays a fixed offset along the
                // whole path.
                double yawRadians = AngleMath.NormalizeRadians(
                    startPoseInWorld.YawRadians + headingCurveRadians);
                points.Add(new TrajectoryPoint(
                    arcLengthMeters,
                    new Pose2D(worldX, worldY, yawRadians),
                    curvaturePerMeter,
                    referenceSpeedsMetersPerSecond[index]));
                previousArcLengthMeters = arcLengthMeters;
            }

            return new Trajectory2D(points);
        }

        /// <summary>
        /// 按直线、曲率上升过渡、匀曲率左转、曲率下降过渡、直线五段依次生成累计弧长采样。
        /// 每段分别按采样间距计算点数，保证各段分界点都被采样。
        /// </summary>
        private static List<double> BuildCompositeArcLengthSamples(
            double straightLengthMeters,
            double curvatureTransitionLengthMeters,
            double constantCurvatureLengthMeters,
            double pointSpacingMeters)
        {
            // The leading 0 is the only sample no section produces, so the list holds 1 plus the
            // sum of all section segment counts.
            List<double> samples = new List<double> { 0.0 };
            double accumulatedArcLengthMeters = 0.0;

            // Sections are appended in path order. For example, a 3 m straight with 0.5 m spacing
            // adds 0.5 through 3.0, and a 0.6 m transition then adds 3.3 and 3.6.
            AppendSectionArcLengthSamples(
                samples,
                ref accumulatedArcLengthMeters,
                straightLengthMeters,
                pointSpacingMeters);
            AppendSectionArcLengthSamples(
                samples,
                ref accumulatedArcLengthMeters,
                curvatureTransitionLengthMeters,
                pointSpacingMeters);
            AppendSectionArcLengthSamples(
                samples,
                ref accumulatedArcLengthMeters,
                constantCurvatureLengthMeters,
                pointSpacingMeters);
            AppendSectionArcLengthSamples(
                samples,
                ref accumulatedArcLengthMeters,
                curvatureTransitionLengthMeters,
                pointSpacingMeters);
            AppendSectionArcLengthSamples(
                samples,
                ref accumulatedArcLengthMeters,
                straightLengthMeters,
                pointSpacingMeters);
            return samples;
        }

        /// <summary>
        /// 平滑左转的曲率：第一个过渡段内曲率平滑地从0升至最大值，
        /// 匀曲率段保持最大值，第二个过渡段内平滑地降回0，转弯段以外为0。
        /// </summary>
        /// <param name="distanceInTurnMeters">从本次左转起点度量的弧长坐标。</param>
        /// <param name="transitionLengthMeters">每个过渡段的弧长。</param>
        /// <param name="constantCurvatureLengthMeters">两个过渡段之间的匀曲率左转弧长。</param>
        /// <param name="maximumCurvaturePerMeter">最大左转曲率，大于0。</param>
        /// <returns>当前弧长处的参考曲率，单位为1/米。</returns>
        private static double CalculateSmoothTurnCurvature(
            double distanceInTurnMeters,
            double transitionLengthMeters,
            double constantCurvatureLengthMeters,
            double maximumCurvaturePerMeter)
        {
            double totalTurnLengthMeters =
                2.0 * transitionLengthMeters + constantCurvatureLengthMeters;
            // Both outer checks include their boundaries, so the exact turn start and end return
            // zero curvature.
            if (distanceInTurnMeters <= 0.0 ||
                distanceInTurnMeters >= totalTurnLengthMeters)
            {
                return 0.0;
            }

            // Rising transition; for example, T = 0.6 m and R = 2 m at 0.3 m into the turn give
            // smoothstep(0.5) = 0.5 and a curvature of 0.25 1/m.
            if (distanceInTurnMeters < transitionLengthMeters)
            {
                return maximumCurvaturePerMeter *
                       SmoothStep01(distanceInTurnMeters / transitionLengthMeters);
            }

            double firstTransitionEndMeters =
                transitionLengthMeters + constantCurvatureLengthMeters;
            // The constant section includes its own end; the descending ratio would be 0 there
            // anyway, so the curvature is continuous at that point.
            if (distanceInTurnMeters <= firstTransitionEndMeters)
            {
                return maximumCurvaturePerMeter;
            }

            // Mirrors the rising transition, running from ratio 0 at the constant section's end to
            // 1 at the turn end.
            double descendingRatio =
                (distanceInTurnMeters - firstTransitionEndMeters) /
                transitionLengthMeters;
            return maximumCurvaturePerMeter * (1.0 - SmoothStep01(descendingRatio));
        }

        /// <summary>
        /// 三次平滑阶跃多项式，输入截断到[0,1]，满足f(0)=0、f(1)=1、f(0.5)=0.5，
        /// 且两端一阶导数为零。
        /// </summary>
        private static double SmoothStep01(double ratio)
        {
            // Clamping keeps the result in [0, 1] for out-of-range ratios; for example, 0.25 gives
            // 0.0625·2.5 = 0.15625.
            double clamped = Math.Max(0.0, Math.Min(1.0, ratio));
            return clamped * clamped * (3.0 - 2.0 * clamped);
        }

        /// <summary>
        /// 把一段弧长按不超过采样间距的步长均分，把各分点的累计弧长追加到样本集合，
        /// 并把累计弧长推进到该段终点。
        /// </summary>
        private static void AppendSectionArcLengthSamples(
            ICollection<double> samples,
            ref double accumulatedArcLengthMeters,
            double sectionLengthMeters,
            double pointSpacingMeters)
        {
            double sectionStart = accumulatedArcLengthMeters;
            // Rounding up keeps every step at or below the spacing, and the even division makes
            // the last appended value equal the section end.
            int sectionSegmentCount = (int)Math.Ceiling(
                sectionLengthMeters / pointSpacingMeters);
            // Starts at 1 because index 0 would repeat the previous section's end, which is
            // already in the list.
            for (int sampleIndex = 1;
                 sampleIndex <= sectionSegmentCount;
                 sampleIndex++)
            {
                samples.Add(
                    sectionStart +
                    sectionLengthMeters * sampleIndex / sectionSegmentCount);
            }

            // Set from the section length rather than read back from the last sample, so the next
            // section starts at the summed length.
            accumulatedArcLengthMeters = sectionStart + sectionLengthMeters;
        }

        /// <summary>
        /// Shapes the speeds in two passes. A forward pass caps each speed by its limit and by v² =
        /// v_prev² + 2·a·ds, starting from rest. A backward pass then caps it by v² = v_next² +
        /// 2·d·ds, counting back from rest at the end. All three lists must have the same sample
        /// count.
        /// </summary>
        private static void ApplyAccelerationAndBrakingLimits(
            IReadOnlyList<double> arcLengthsMeters,
            IReadOnlyList<double> speedLimitsMetersPerSecond,
            double[] referenceSpeedsMetersPerSecond,
            double accelerationMetersPerSecondSquared,
            double decelerationMetersPerSecondSquared)
        {
            // Starting from rest, a = 0.2 with 0.02 m steps gives about 0.089 m/s at the second
            // sample and reaches 0.3 m/s after 0.225 m.
            referenceSpeedsMetersPerSecond[0] = 0.0;
            for (int index = 1; index < arcLengthsMeters.Count; index++)
            {
                double deltaArcLengthMeters = arcLengthsMeters[index] - arcLengthsMeters[index - 1];
                double accelerationCapacity = Math.Sqrt(
                    referenceSpeedsMetersPerSecond[index - 1] * referenceSpeedsMetersPerSecond[index - 1] +
                    2.0 * accelerationMetersPerSecondSquared * deltaArcLengthMeters);
                referenceSpeedsMetersPerSecond[index] = Math.Min(
                    speedLimitsMetersPerSecond[index],
                    accelerationCapacity);
            }

            // Forcing the last speed to zero before the backward pass lets the braking cap spread
            // that stop backwards; with d = 0.12, braking from 0.3 m/s covers 0.09/0.24 = 0.375 m.
            int lastIndex = referenceSpeedsMetersPerSecond.Length - 1;
            referenceSpeedsMetersPerSecond[lastIndex] = 0.0;
            for (int index = lastIndex - 1; index >= 0; index--)
            {
                double deltaArcLengthMeters = arcLengthsMeters[index + 1] - arcLengthsMeters[index];
                double brakingCapacity = Math.Sqrt(
                    referenceSpeedsMetersPerSecond[index + 1] * referenceSpeedsMetersPerSecond[index + 1] +
                    2.0 * decelerationMetersPerSecondSquared * deltaArcLengthMeters);
                // Taking the minimum with the forward result keeps both caps, so the backward pass
                // can only lower speeds.
                referenceSpeedsMetersPerSecond[index] = Math.Min(
                    referenceSpeedsMetersPerSecond[index],
                    brakingCapacity);
            }
        }

        /// <summary>
        /// Computes the closed-form speed for a straight of known length: the smallest of the
        /// cruise magnitude, √(2·a·s) and √(2·d·remaining), with the cruise sign restored; negative
        /// distances count as zero.
        /// </summary>
        private static double CalculateReferenceSpeed(
            double arcLengthMeters,
            double remainingDistanceMeters,
            double cruiseSpeedMetersPerSecond,
            double accelerationMetersPerSecondSquared,
            double decelerationMetersPerSecondSquared)
        {
            // For example, a = 0.2 at s = 0.1 m gives √0.04 = 0.2 m/s.
            double accelerationLimited = Math.Sqrt(
                2.0 * accelerationMetersPerSecondSquared * Math.Max(0.0, arcLengthMeters));
            double decelerationLimited = Math.Sqrt(
                2.0 * decelerationMetersPerSecondSquared * Math.Max(0.0, remainingDistanceMeters));
            // Re-checks the cruise speed on every call, so a zero speed throws here as well.
            double travelDirection = GetTravelDirection(
                cruiseSpeedMetersPerSecond,
                nameof(cruiseSpeedMetersPerSecond));
            double speedMagnitude = Math.Min(
                Math.Abs(cruiseSpeedMetersPerSecond),
                Math.Min(accelerationLimited, decelerationLimited));
            return travelDirection * speedMagnitude;
        }

        /// <summary>
        /// Returns +1 for forward and −1 for reverse; a zero speed throws
        /// ArgumentOutOfRangeException after the NumericGuard finiteness check.
        /// </summary>
        private static double GetTravelDirection(double signedSpeedMetersPerSecond, string parameterName)
        {
            NumericGuard.EnsureFinite(signedSpeedMetersPerSecond, parameterName);
            if (signedSpeedMetersPerSecond == 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "测试轨迹的最大速度不能为零；正值表示前进，负值表示倒车。");
            }

            // Math.Sign yields an int, which is widened here to ±1.0.
            return Math.Sign(signedSpeedMetersPerSecond);
        }

        /// <summary>
        /// Requires two nonzero speeds of the same sign and returns that sign; differing signs
        /// throw ArgumentException naming the first parameter.
        /// </summary>
        private static double GetCommonTravelDirection(
            double firstSpeedMetersPerSecond,
            string firstParameterName,
            double secondSpeedMetersPerSecond,
            string secondParameterName)
        {
            double firstDirection = GetTravelDirection(firstSpeedMetersPerSecond, firstParameterName);
            double secondDirection = GetTravelDirection(secondSpeedMetersPerSecond, secondParameterName);
            if (firstDirection != secondDirection)
            {
                throw new ArgumentException(
                    "同一条测试轨迹的直线段和转弯段速度必须同号，不能在运动中直接切换前进与倒车方向。",
                    firstParameterName);
            }

            return firstDirection;
        }
    }
}
