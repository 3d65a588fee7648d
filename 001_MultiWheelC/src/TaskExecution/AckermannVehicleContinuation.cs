/*
 * Picks a handoff arc H ahead of the vehicle on the session's active reference trajectory and
 * wraps it, with a stop reserve, in a handoff token; otherwise it rejects with a reason. Capture
 * first checks its inputs and the freshness and identity of the latest control cycle. It then
 * tries a full-budget search (TryFindH), which pushes H forward by the distance covered during
 * planning latency plus a curvature preview. When a preparation time is supplied, a time-based
 * adaptive search (TryAdaptiveArc) serves as the fallback. The current point, every stored point
 * before H, and H itself must agree with the sampler callback and share one nonzero travel
 * direction, and session identity is re-checked before the token is built.
 */
using System;
using System.Globalization;
using System.Linq;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.TaskExecution
{
    /// <summary>
    /// Captures one future handoff H from a single consistent control cycle on the
    /// currently active Ackermann reference.  H must remain in the currently known reference
    /// and far enough from the reserved terminal region.
    /// </summary>
    public static class AckermannVehicleContinuation
    {
        /// <summary>
        /// Shared epsilon: the zero-speed threshold, the x/y position tolerance in Agrees, and the
        /// bisection width in ArcAtRouteS.
        /// </summary>
        private const double SpeedTolerance = 1e-6;

        /// <summary>
        /// Returns true when a full-budget H could not be found once the vehicle, released at
        /// normalReleaseRouteS, has waited for authorization; it runs the same TryFindH check from
        /// that predicted point with zero cycle age.
        /// </summary>
        public static bool WouldMissAfterRelease(
            Trajectory2D source,
            Func<double, double> toRouteS,
            double normalReleaseRouteS,
            double authorizationWaitSeconds,
            double planningBudgetSeconds,
            AckermannContinuationOptions options)
        {
            double release = ArcAtRouteS(source, toRouteS, normalReleaseRouteS);
            double speed = source.SampleAtArcLength(release).ReferenceSpeedMetersPerSecond;
            // Assumes the release speed stays constant during the wait; for example, a release at
            // 40 m, 2 m/s and a 3 s wait give future = 46 m, and anything at or past the
            // trajectory end counts as a miss.
            double future = release + speed * authorizationWaitSeconds;
            if (future >= source.TotalLengthMeters)
            {
                return true;
            }

            // Binary search over points ordered by arc length, keeping source[lo] <= future <
            // source[hi]; the end of that bracketing segment stands in for the match-segment end
            // used in a real capture.
            int lo = 0;
            int hi = source.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (source[mid].ArcLengthMeters <= future) lo = mid;
                else hi = mid;
            }

            double futureSpeed = source.SampleAtArcLength(future).ReferenceSpeedMetersPerSecond;
            return !TryFindH(
                source,
                future,
                source[hi].ArcLengthMeters,
                futureSpeed,
                planningBudgetSeconds,
                0.0,
                options,
                out _,
                out _,
                out _,
                null);
        }

        /// <summary>Full-budget capture.</summary>
        public static bool TryCapture(
            VehicleControlSession session,
            double planningBudgetSeconds,
            double cycleAgeSeconds,
            Func<double, AckermannVehicleTrajectorySample> sampleAtCumulativeArc,
            AckermannContinuationOptions options,
            out AckermannHandoffToken token,
            out string reason)
            => Capture(session, planningBudgetSeconds, null, cycleAgeSeconds, sampleAtCumulativeArc, options, null, null, out token, out reason);

        /// <summary>Adaptive capture: the measured preparation time and the cycle age are added before the stop reserve is derived.</summary>
        public static bool TryCaptureAdaptive(
            VehicleControlSession session,
            double measuredPreparationSeconds,
            double cycleAgeSeconds,
            Func<double, AckermannVehicleTrajectorySample> sampleAtCumulativeArc,
            AckermannContinuationOptions options,
            double? previousCandidateArc,
            out AckermannHandoffToken token,
            out string reason)
            => Capture(session, null, measuredPreparationSeconds, cycleAgeSeconds, sampleAtCumulativeArc, options, previousCandidateArc, null, out token, out reason);

        /// <summary>Internal bridge that samples through a route progress map.</summary>
        internal static bool TryCaptureExtension(
            VehicleControlSession session,
            double budgetSeconds,
            double? preparationSeconds,
            double cycleAgeSeconds,
            AckermannRouteProgressMap progress,
            AckermannContinuationOptions options,
            double? previousArc,
            out AckermannHandoffToken token,
            out string reason)
            => Capture(session, budgetSeconds, preparationSeconds, cycleAgeSeconds, progress.SampleVehicle, options, previousArc, preparationSeconds == null ? null : progress, out token, out reason);

        /// <summary>
        /// Shared implementation: a null fullBudget skips the full-budget search, and a null
        /// preparationSeconds removes the adaptive fallback. Null session, sampler or options
        /// throw; every other failure returns false with token null and a reason.
        /// </summary>
        private static bool Capture(
            VehicleControlSession session,
            double? fullBudget,
            double? preparationSeconds,
            double cycleAgeSeconds,
            Func<double, AckermannVehicleTrajectorySample> sampleAtCumulativeArc,
            AckermannContinuationOptions options,
            double? previousArc,
            AckermannRouteProgressMap progress,
            out AckermannHandoffToken token,
            out string reason)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (sampleAtCumulativeArc == null) throw new ArgumentNullException(nameof(sampleAtCumulativeArc));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // The outs are set before any check so every rejection path leaves token null.
            token = null;
            reason = string.Empty;
            // Budget must be finite and positive; preparation must be finite and non-negative, and
            // zero only when a previous arc is given; cycle age must be finite and non-negative.
            if ((fullBudget != null && (!Finite(fullBudget.Value) || fullBudget.Value <= 0.0))
                || (preparationSeconds != null && (!Finite(preparationSeconds.Value) || preparationSeconds.Value < 0.0
                    || (preparationSeconds.Value == 0.0 && previousArc == null)))
                || !Finite(cycleAgeSeconds) || cycleAgeSeconds < 0.0)
            {
                return Reject("规划预算或控制周期年龄无效。", out reason);
            }
            // An age exactly equal to the limit is still accepted.
            if (cycleAgeSeconds > options.MaximumStateAgeSeconds)
            {
                return Reject(string.Create(CultureInfo.InvariantCulture,
                    $"最近控制周期已过期；age={cycleAgeSeconds:G17} s，limit={options.MaximumStateAgeSeconds:G17} s"), out reason);
            }

            // Cycle and trajectory are read once here and compared again at the end, because the
            // sampler callbacks run in between.
            VehicleControlCycle cycle = session.LatestCycle;
            Trajectory2D source = session.ReferenceTrajectory;
            // Capture needs a running session whose latest cycle has valid feedback and a
            // projection, has not reached the goal or terminal region, did not just apply a
            // reference switch, and refers to the active reference id and revision.
            if (session.State != VehicleControlSessionState.Running || cycle == null || !cycle.Feedback.IsValid
                || cycle.Projection == null || cycle.GoalReached || cycle.IsInTerminalApproach || cycle.AppliedRequestId != null
                || cycle.ReferenceId != session.ReferenceId || cycle.ReferenceRevision != session.ReferenceRevision)
            {
                // The message names the first failing condition, tested in the same order as the
                // check above; the tail below dumps every field for diagnosis.
                string message = session.State != VehicleControlSessionState.Running ? "控制会话不在运行"
                    : cycle == null ? "尚无控制周期"
                    : !cycle.Feedback.IsValid ? "控制反馈无效"
                    : cycle.Projection == null ? "缺少控制投影"
                    : cycle.GoalReached ? "控制参考已到终点"
                    : cycle.IsInTerminalApproach ? "已进入终端控制区域，不能再捕获H"
                    : cycle.AppliedRequestId != null ? "本周期刚完成参考切换，等待新参考周期"
                    : "周期参考身份与活动参考不一致";
                return Reject(
                    $"{message}；state={session.State}, valid={cycle?.Feedback.IsValid}, projection={cycle?.Projection.HasValue}, goal={cycle?.GoalReached}, terminal={cycle?.IsInTerminalApproach}, appliedRequest={cycle?.AppliedRequestId}, cycleReference={cycle?.ReferenceId}/{cycle?.ReferenceRevision}, activeReference={session.ReferenceId}/{session.ReferenceRevision}",
                    out reason);
            }

            VehicleMotionControl.Trajectory.TrajectoryProjection projection = cycle.Projection.Value;
            // The projection's segment needs an end point, because that point's arc becomes
            // matchArc.
            if (projection.SegmentStartIndex + 1 >= source.Count)
            {
                return Reject("控制投影线段无效。", out reason);
            }
            try
            {
                double handoffArc = 0.0;
                double reserve = 0.0;
                bool found = false;
                // H is never placed before the end of the segment the vehicle is currently
                // projected on.
                double matchArc = source[projection.SegmentStartIndex + 1].ArcLengthMeters;
                // The full-budget search runs only when a budget is given and there is no previous
                // candidate arc; adaptive captures go straight to the fallback.
                if (fullBudget != null && previousArc == null)
                {
                    // Full-budget search first; the adaptive search below is the fallback.
                    double speedForReserve = Math.Max(Norm(cycle.Feedback.Velocity), Math.Max(Norm(cycle.Command), Math.Max(Math.Abs(projection.ReferencePoint.ReferenceSpeedMetersPerSecond),
                        Math.Abs(cycle.ReferenceSpeedMetersPerSecond ?? 0.0))));
                    // The speed is the largest of feedback speed, command speed, projected
                    // reference speed and cycle reference speed, so the latency extrapolation uses
                    // the most pessimistic one. On failure TryFindH leaves its reason, which is
                    // cleared at the end if the fallback succeeds.
                    found = TryFindH(source, projection.ArcLengthMeters, matchArc, speedForReserve, fullBudget.Value, cycleAgeSeconds, options,
                        out handoffArc, out reserve, out reason, progress);
                }
                if (!found)
                {
                    // Without a preparation time there is no fallback, so capture fails here with
                    // whatever reason the full-budget search left.
                    if (preparationSeconds == null)
                    {
                        return false;
                    }
                    // Ready time is the reference time at the current point plus preparation plus
                    // cycle age; for example, 12.0 s + 0.8 s + 0.05 s gives 12.85 s.
                    double readyTime = sampleAtCumulativeArc(projection.ArcLengthMeters).TimeFromStartSeconds + preparationSeconds.Value + cycleAgeSeconds;
                    if (!TryAdaptiveArc(source, sampleAtCumulativeArc, readyTime, matchArc, options, previousArc, out handoffArc, progress))
                    {
                        return Reject("当前匹配段与原停车点之间没有来得及交接的 H。", out reason);
                    }
                    double futureSpeed = source.SampleAtArcLength(handoffArc).ReferenceSpeedMetersPerSecond;
                    // In the fallback, the reserve comes from the reference speed at H rather than
                    // an extrapolated speed.
                    reserve = StopReserve(futureSpeed, options);
                }
                // The current reference sample must match the active geometry and be moving; the
                // sign of its speed fixes the travel direction every later point must keep.
                AckermannVehicleTrajectorySample currentSample = sampleAtCumulativeArc(projection.ArcLengthMeters);
                if (!Agrees(currentSample, source.SampleAtArcLength(projection.ArcLengthMeters))
                    || Math.Abs(currentSample.SignedSpeedMetersPerSecond) <= SpeedTolerance)
                {
                    return Reject("当前有符号参考为零速或与活动几何不一致。", out reason);
                }
                int direction = Math.Sign(currentSample.SignedSpeedMetersPerSecond);
                // Points are ordered by arc length, so the loop checks each stored point strictly
                // between the vehicle and H, then stops.
                foreach (TrajectoryPoint candidate in source.Points)
                {
                    if (candidate.ArcLengthMeters <= projection.ArcLengthMeters)
                        continue;
                    if (candidate.ArcLengthMeters >= handoffArc)
                        break;
                    AckermannVehicleTrajectorySample sample = sampleAtCumulativeArc(candidate.ArcLengthMeters);
                    if (!Agrees(sample, candidate) || !SameDirection(sample.SignedSpeedMetersPerSecond, direction))
                        return Reject("当前点到 H 之间存在零速、换向或失配参考。", out reason);
                }

                // H is usually interpolated between stored points, so it is checked separately
                // from the loop.
                TrajectoryPoint handoff = source.SampleAtArcLength(handoffArc);
                AckermannVehicleTrajectorySample handoffSample = sampleAtCumulativeArc(handoffArc);
                if (!Agrees(handoffSample, handoff) || !SameDirection(handoffSample.SignedSpeedMetersPerSecond, direction))
                {
                    return Reject("H 为零速、换向或失配参考。", out reason);
                }
                // The sampler calls above may run while the session moves on; a changed cycle,
                // trajectory object, reference identity or state would make the token describe
                // stale data.
                if (cycle != session.LatestCycle || source != session.ReferenceTrajectory
                    || cycle.ReferenceId != session.ReferenceId || cycle.ReferenceRevision != session.ReferenceRevision
                    || session.State != VehicleControlSessionState.Running)
                {
                    return Reject("捕获期间控制周期或参考身份已变化。", out reason);
                }
                // The flag records whether the full-budget search produced H, and the last value
                // is the budget or the preparation time to match.
                token = new AckermannHandoffToken(
                    session,
                    source,
                    cycle,
                    handoff,
                    handoffSample.SignedSpeedMetersPerSecond,
                    reserve,
                    found,
                    found ? fullBudget!.Value : preparationSeconds!.Value);
                reason = string.Empty;
                return true;
            }
            catch (ArgumentException)
            {
                // Argument and arithmetic exceptions raised while sampling or mapping become
                // rejections; other exception types still propagate.
                return Reject("H 的累计进度无法映射到已提交的规划轨迹。", out reason);
            }
            catch (ArithmeticException)
            {
                return Reject("H 的业务轨迹映射计算无效。", out reason);
            }
        }

        /// <summary>
        /// H = projection + distance covered during latency under the acceleration upper bound + a
        /// capped curvature preview + extra margin, never before matchArc. It is rejected past the
        /// end, inside the terminal ramp with its braking preview, or within the stop reserve of
        /// the end.
        /// </summary>
        private static bool TryFindH(
            Trajectory2D source,
            double projection,
            double matchArc,
            double speed,
            double planningBudgetSeconds,
            double cycleAgeSeconds,
            AckermannContinuationOptions options,
            out double arc,
            out double reserve,
            out string reason,
            AckermannRouteProgressMap progress = null)
        {
            double latency = planningBudgetSeconds + cycleAgeSeconds;
            double costAcceleration = options.AccelerationUpperBoundMetersPerSecondSquared;
            double futureSpeed = speed + costAcceleration * latency;
            double previewDistance = Math.Min(options.MaximumCurvaturePreviewMeters, futureSpeed * options.CurvaturePreviewSeconds);
            // Example: speed 2, budget 1.0 s, age 0.2 s, so latency is 1.2 s; with acceleration
            // 0.5 the future speed is 2.6; a preview of 1.5 s gives 3.9 m, capped at 3 m; extra is
            // 0.5 m. Then ahead = 2.4 + 0.36 + 3 + 0.5 = 6.26 m, so a projection at 30 m gives H =
            // 36.26 m.
            double ahead = speed * latency + 0.5 * costAcceleration * latency * latency + previewDistance + options.ExtraDistanceMeters;
            arc = Math.Max(projection + ahead, matchArc);
            reserve = StopReserve(futureSpeed, options);
            // H must be more than the tolerance ahead of the projection and strictly before the
            // end; non-finite option values also fail here.
            if (!Finite(arc) || !Finite(reserve) || arc <= projection + SpeedTolerance
                || arc >= source.TotalLengthMeters)
            {
                return Reject(string.Create(CultureInfo.InvariantCulture,
                    $"剩余轨迹不足以保留预算与匹配段，不能将 H 截到终点；projection={projection:G17} m, H={arc:G17} m, end={source.TotalLengthMeters:G17} m, budget={planningBudgetSeconds:G17} s, age={cycleAgeSeconds:G17} s, speed={speed:G17} m/s, ahead={ahead:G17} m"), out reason);
            }
            // The progress map may move arc to a curvature junction, and the terminal checks below
            // use the moved value.
            if (progress != null && !progress.TryAlignFixedCurvature(source, source.TotalLengthMeters, ref arc))
            {
                return Reject("远 H 所在固定路段没有曲率衔接点。", out reason);
            }
            // H plus the braking preview must stay before the terminal slowdown, and more than the
            // reserve must remain after H.
            double rampStart = TerminalRampStart(source);
            if (arc + options.TerminalBrakingPreviewMeters >= rampStart
                || source.TotalLengthMeters - arc <= reserve)
            {
                return Reject(string.Create(CultureInfo.InvariantCulture,
                    $"H 已进入末端降速或停车保护区；H={arc:G17} m, rampStart={rampStart:G17} m, brakingPreview={options.TerminalBrakingPreviewMeters:G17} m, remainingAfterH={source.TotalLengthMeters - arc:G17} m, requiredReserve={reserve:G17} m, futureSpeed={futureSpeed:G17} m/s, budget={planningBudgetSeconds:G17} s, age={cycleAgeSeconds:G17} s"), out reason);
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Reaction distance plus braking distance v²/(2a) plus braking preview, and never less
        /// than the terminal approach distance. Example: v = 2, delay 0.3, deceleration 1.0,
        /// preview 0.5 gives 0.6 + 2 + 0.5 = 3.1 m, which a 5 m approach distance raises to 5 m.
        /// </summary>
        private static double StopReserve(double speed, AckermannContinuationOptions options)
            => Math.Max(
                options.TerminalApproachDistanceMeters,
                speed * options.StopEquivalentDelaySeconds
                + speed * speed / (2.0 * options.BrakeDecelerationMetersPerSecondSquared)
                + options.TerminalBrakingPreviewMeters);

        /// <summary>
        /// Time-based counterpart of WouldMissAfterRelease: the arc reached at release time plus
        /// authorization becomes the match end. It reports a miss if that arc leaves no more than
        /// the terminal approach distance, or if the adaptive search fails at the later ready time.
        /// </summary>
        internal static bool WouldMissAdaptiveAfterRelease(
            Trajectory2D source,
            Func<double, double> toRouteS,
            Func<double, AckermannVehicleTrajectorySample> sample,
            double releaseRouteS,
            double authorizationSeconds,
            double preparationSeconds,
            AckermannContinuationOptions options)
        {
            double release = ArcAtRouteS(source, toRouteS, releaseRouteS);
            double readyTime = sample(release).TimeFromStartSeconds + authorizationSeconds;
            double matchEnd = ArcAtTime(source, sample, readyTime);
            return source.TotalLengthMeters - matchEnd <= options.TerminalApproachDistanceMeters
                || !TryAdaptiveArc(source, sample, readyTime + preparationSeconds, matchEnd, options, null, out _);
        }

        /// <summary>
        /// Bisection on [0, total length], assuming toRouteS does not decrease; it returns the
        /// upper bracket, about the smallest arc whose route s reaches routeS, or the total length
        /// when routeS lies beyond the end.
        /// </summary>
        private static double ArcAtRouteS(Trajectory2D source, Func<double, double> toRouteS, double routeS)
        {
            double lo = 0.0, hi = source.TotalLengthMeters;
            while (hi - lo > SpeedTolerance)
            {
                double mid = (lo + hi) * 0.5;
                if (toRouteS(mid) < routeS) lo = mid; else hi = mid;
            }
            return hi;
        }

        /// <summary>
        /// Arc = max(position at ready time, matchEnd, preview). The preview is the closer of a
        /// fixed distance cap and the position after CurvaturePreviewSeconds. With a previous arc,
        /// or when arc reaches the end, H snaps down to a stored point below the upper limit. It
        /// succeeds only before the end, after curvature alignment, and where reference speed is
        /// positive.
        /// </summary>
        private static bool TryAdaptiveArc(
            Trajectory2D source,
            Func<double, AckermannVehicleTrajectorySample> sample,
            double readyTime,
            double matchEnd,
            AckermannContinuationOptions options,
            double? previous,
            out double arc,
            AckermannRouteProgressMap progress = null)
        {
            double projection = ArcAtTime(source, sample, readyTime);
            double minimumProtectedArc = Math.Max(projection, matchEnd);
            double preview = Math.Min(
                projection + options.MaximumCurvaturePreviewMeters,
                ArcAtTime(source, sample, readyTime + options.CurvaturePreviewSeconds));
            arc = Math.Max(minimumProtectedArc, preview);
            if (previous != null || arc >= source.TotalLengthMeters)
            {
                // Example: previous 50 m with points at 48 m and 52 m gives lo at 48 m; with
                // protected arc 45 m and arc 51 m, the clamp yields 48 m, which is below 50 m and
                // accepted.
                double upper = Math.Min(previous ?? source.TotalLengthMeters, source.TotalLengthMeters);
                int lo = 0;
                int hi = source.Count - 1;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (source[mid].ArcLengthMeters < upper) lo = mid;
                    else hi = mid;
                }
                // Arc is at least minimumProtectedArc by construction, so the clamp bounds are
                // always ordered.
                arc = Math.Clamp(source[lo].ArcLengthMeters, minimumProtectedArc, arc);
                if (arc >= upper) return false;
            }
            return arc < source.TotalLengthMeters && (progress == null
                || progress.TryAlignFixedCurvature(source, previous ?? source.TotalLengthMeters, ref arc))
                && source.SampleAtArcLength(arc).ReferenceSpeedMetersPerSecond > SpeedTolerance;
        }

        /// <summary>
        /// Binary search on sampler time, assuming time does not decrease with arc, then linear
        /// interpolation; for example, 10 m at 5 s and 14 m at 7 s give 12 m for 6 s. Times past
        /// the bracket return its right end, and earlier times clamp to its left.
        /// </summary>
        private static double ArcAtTime(Trajectory2D source, Func<double, AckermannVehicleTrajectorySample> sample, double time)
        {
            int lo = 0;
            int hi = source.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (sample(source[mid].ArcLengthMeters).TimeFromStartSeconds < time) lo = mid;
                else hi = mid;
            }
            double left = source[lo].ArcLengthMeters;
            double right = source[hi].ArcLengthMeters;
            double leftTime = sample(left).TimeFromStartSeconds;
            double rightTime = sample(right).TimeFromStartSeconds;
            return time >= rightTime ? right : left + (right - left) * Math.Clamp((time - leftTime) / (rightTime - leftTime), 0.0, 1.0);
        }

        /// <summary>
        /// A sample matches a reference point when x and y are within 1e-6, the wrapped yaw
        /// difference and the curvature are within 1e-9, and the absolute signed speed equals the
        /// reference speed within 1e-9; a null or non-finite sample never matches.
        /// </summary>
        private static bool Agrees(AckermannVehicleTrajectorySample sample, TrajectoryPoint reference)
        {
            if (sample == null || !Finite(sample.SignedSpeedMetersPerSecond))
                return false;
            Pose2D p = sample.ControlPoint.PoseInWorld;
            return Math.Abs(p.XMeters - reference.PoseInWorld.XMeters) <= SpeedTolerance
                && Math.Abs(p.YMeters - reference.PoseInWorld.YMeters) <= SpeedTolerance
                && Math.Abs(Math.Atan2(Math.Sin(p.YawRadians - reference.PoseInWorld.YawRadians), Math.Cos(p.YawRadians - reference.PoseInWorld.YawRadians))) <= 1e-9
                && Math.Abs(sample.ControlPoint.CurvaturePerMeter - reference.CurvaturePerMeter) <= 1e-9
                && Math.Abs(Math.Abs(sample.SignedSpeedMetersPerSecond) - reference.ReferenceSpeedMetersPerSecond) <= 1e-9;
        }

        /// <summary>
        /// A nonzero end speed means no terminal slowdown, so the end is returned. Otherwise it
        /// walks back over the zero-speed tail, then over strictly decreasing speeds. Example:
        /// speeds 2, 2, 1.5, 1, 0, 0 at arcs 0 to 5 give index 1, arc 1 m.
        /// </summary>
        private static double TerminalRampStart(Trajectory2D source)
        {
            if (Math.Abs(source.EndPoint.ReferenceSpeedMetersPerSecond) > SpeedTolerance)
                return source.TotalLengthMeters;
            int start = source.Count - 1;
            while (start > 0 && Math.Abs(source[start - 1].ReferenceSpeedMetersPerSecond) <= SpeedTolerance) start--;
            while (start > 0 && Math.Abs(source[start - 1].ReferenceSpeedMetersPerSecond)
                > Math.Abs(source[start].ReferenceSpeedMetersPerSecond) + SpeedTolerance) start--;
            return source[start].ArcLengthMeters;
        }

        /// <summary>
        /// Near-zero speed never counts as moving in either direction.
        /// </summary>
        private static bool SameDirection(double speed, int direction) => Math.Abs(speed) > SpeedTolerance && Math.Sign(speed) == direction;
        /// <summary>
        /// Planar speed from the x and y components only.
        /// </summary>
        private static double Norm(Twist2D velocity) => Math.Sqrt(velocity.VxMetersPerSecond * velocity.VxMetersPerSecond + velocity.VyMetersPerSecond * velocity.VyMetersPerSecond);
        private static bool Finite(double value) => AckermannContinuationOptions.Finite(value);
        /// <summary>
        /// Sets the reason and always returns false, so callers can return it directly.
        /// </summary>
        private static bool Reject(string message, out string reason) { reason = message; return false; }
    }

    /// <summary>
    /// Immutable sample returned by the sampler callbacks; capture compares its control point and
    /// absolute signed speed with the trajectory, uses the speed's sign for direction and its time
    /// for time searches.
    /// </summary>
    public sealed class AckermannVehicleTrajectorySample
    {
        internal AckermannVehicleTrajectorySample(
            TrajectoryPoint controlPoint,
            double pathS,
            double segmentLocalS,
            double timeFromStartSeconds,
            double accelerationMetersPerSecondSquared,
            double signedSpeedMetersPerSecond)
        {
            ControlPoint = controlPoint;
            PathS = pathS;
            SegmentLocalS = segmentLocalS;
            TimeFromStartSeconds = timeFromStartSeconds;
            AccelerationMetersPerSecondSquared = accelerationMetersPerSecondSquared;
            SignedSpeedMetersPerSecond = signedSpeedMetersPerSecond;
        }

        public TrajectoryPoint ControlPoint { get; }
        public double PathS { get; }
        public double SegmentLocalS { get; }
        public double TimeFromStartSeconds { get; }
        public double AccelerationMetersPerSecondSquared { get; }
        public double SignedSpeedMetersPerSecond { get; }
    }
}
