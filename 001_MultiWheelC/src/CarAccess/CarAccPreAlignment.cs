/*
 * Runs a tick-stepped sideways pre-alignment of the vehicle body against a tire seen by one
 * camera, and on success leaves a tire-pair pose in InitialPose. Run is an iterator: the caller
 * advances it once per control tick and each yield returns true, while camera reads run in
 * background tasks that are polled for completion. It first waits, stationary, for either a pair
 * or three consistent single-tire frames, then drives sideways under a braking speed profile until
 * a pair appears or a limit is hit, then stops and waits for confirming pair frames. Reset,
 * chassis-identity and motion-permission checks run between ticks, and odometry is integrated each
 * tick so travel is measured from the pose at motion start.
 */
using System.Diagnostics;
using MultiWheelC.ControllerIntegration;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.CarAccess;

/// <summary>
/// cameraName and searchX are passed unchanged to every camera read, and phase labels every
/// diagnostic record this instance writes.
/// </summary>
internal sealed class CarAccPreAlignment(
    PilotConfig config,
    TempWorldOdom worldOdom,
    string cameraName,
    float searchX,
    CarAccessDiagnosticLogger? diagnostics,
    string phase)
{
    /// <summary>
    /// Extra sideways travel, in millimetres, added after a pair is first detected, driven at the
    /// deadband speed.
    /// </summary>
    private const double PairClearanceMm = 20;
    /// <summary>
    /// How long single-tire detections may be absent during the sideways move before it stops.
    /// </summary>
    private const double MissingSingleGraceSeconds = .3;
    /// <summary>
    /// Number of frames needed both for the initial single-tire streak and for the pair frames
    /// collected before completion.
    /// </summary>
    private const int RequiredFrames = 3;
    /// <summary>
    /// Largest allowed difference along the axle between a new observation and the anchor tire
    /// before it is treated as another axle.
    /// </summary>
    private const double AxleLongitudinalToleranceMm = 250;
    /// <summary>
    /// Deceleration in metres per second squared, used to shape speed so the body can stop by the
    /// lateral limit.
    /// </summary>
    private const double LinearBrakingMps2 = .25;
    private const double RadPerDeg = Math.PI / 180;
    /// <summary>
    /// Smallest sideways speed command in metres per second; it is both the minimum command and the
    /// fixed speed of the clearance move.
    /// </summary>
    private const float LateralCommandDeadbandMps = .05f;

    /// <summary>
    /// Set only when a pair is seen while the body is stationary; it stays null if Run ends early
    /// or the settle phase gives up.
    /// </summary>
    internal (float X, float Y, float ThetaDegrees, long FrameCounter, long FrameTimeMs)? InitialPose { get; private set; }

    /// <summary>
    /// Exceptions from the read are packed into the sample, so the task completes normally and
    /// ReadCompleted can rethrow them on the stepping thread as a logged failure.
    /// </summary>
    private Task<CameraSample> StartCameraRead(CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            var pair = TireCameraPose.Read(cameraName, searchX, 0, out var single, cancellationToken);
            return new CameraSample(pair, single, null);
        }
        catch (Exception error)
        {
            return new CameraSample(null, null, error);
        }
    }, cancellationToken);

    /// <summary>
    /// Run only calls this after the task has completed, so GetResult returns at once instead of
    /// blocking a tick.
    /// </summary>
    private CameraSample ReadCompleted(Task<CameraSample> pending)
    {
        var sample = pending.GetAwaiter().GetResult();
        if (sample.Error != null)
            throw Failure("轮胎相机读取失败：" + sample.Error.Message, sample.Error);
        return sample;
    }

    /// <summary>
    /// Two observations count as one frame when both the counter and the timestamp agree, so a
    /// repeated read of the same frame does not add to the streak.
    /// </summary>
    private static bool SameFrame(SingleTireObservation a, SingleTireObservation b) =>
        a.FrameCounter == b.FrameCounter && a.FrameTimeMs == b.FrameTimeMs;

    /// <summary>
    /// Same side, with X within 150, Y within 80 and heading within 4 degrees of the other
    /// observation.
    /// </summary>
    private static bool Matches(SingleTireObservation a, SingleTireObservation b) =>
        a.IsLeft == b.IsLeft && Math.Abs(a.X - b.X) <= 150 &&
        Math.Abs(a.Y - b.Y) <= 80 && Math.Abs(a.ThetaDegrees - b.ThetaDegrees) <= 4;

    private static bool Positive(float value) => float.IsFinite(value) && value > 0;
    private static bool IsUsable(SingleTireObservation single) =>
        float.IsFinite(single.X) && float.IsFinite(single.Y) && float.IsFinite(single.ThetaDegrees);

    /// <summary>
    /// Chassis mode must be 0, alarm level must not be 2, velocity feedback must be fresh, valid
    /// and finite, and all three speed values must be at least 1; the negated comparison also
    /// rejects NaN.
    /// </summary>
    private void EnsureMotionAllowed(PilotDefinition pilot)
    {
        if (pilot.ChassisMode != 0) throw Failure("底盘未处于自动模式");
        if (pilot.AlarmLevel == 2) throw Failure("底盘存在严重报警");
        if (!pilot.IsMotorFeedbackFresh || !pilot.ActualBodyVelocityValid ||
            !float.IsFinite(pilot.ActualBodyVx) || !float.IsFinite(pilot.ActualBodyVy) ||
            !float.IsFinite(pilot.ActualBodyOmega))
            throw Failure("底盘速度反馈无效");
        if (!(pilot.ThresSpeed >= 1 && pilot.GaSpeed >= 1 && pilot.SonicSpeed >= 1))
            throw Failure("避障已介入");
    }

    /// <summary>
    /// Records the failure before returning the exception, so every thrown failure leaves a
    /// PreAlignFailed diagnostic; callers still have to throw the result themselves.
    /// </summary>
    private InvalidOperationException Failure(string reason, Exception? innerException = null)
    {
        diagnostics?.Record(phase, 0, null, null, null, "", reason,
            "Body", null, "PreAlignFailed");
        return new InvalidOperationException("轮胎预对齐失败：" + reason, innerException);
    }

    private readonly record struct CameraSample((float X, float Y, float Theta, long FrameCounter, long FrameTimeMs)? Pair,
        SingleTireObservation? Single, Exception? Error);

    /// <summary>
    /// Each yield hands control back for one tick; the run ends with yield break, by throwing a
    /// failure, or by throwing OperationCanceledException when a chassis reset starts.
    /// </summary>
    internal IEnumerable<bool> Run(PilotDefinition pilot)
    {
        // The configured limit is capped at 150 even when the configuration allows more.
        var maxLateral = Math.Min(config.CarAccPreAlignMaxLateralMm, 150);
        var lateralSpeed = config.CarAccPreAlignMaxLateralSpeedMps;
        if (!Positive(maxLateral) || !Positive(lateralSpeed))
            throw Failure("横移和横移速度上限须为正有限值");
        // The reset sequence and version are captured once, so any later reset makes ThrowIfReset
        // cancel the run.
        var resetSequence = pilot.MotionResetSequence;
        var resetVersion = pilot.MotionResetVersion;
        var frames = 0;
        SingleTireObservation previousSingle = default;
        SingleTireObservation candidateSingle = default;
        Stopwatch? stationaryWatch = null;
        using var cancellation = new CancellationTokenSource();
        ThrowIfReset();
        // The deadline restarts with each new camera read, while stationaryWatch starts only at
        // the first usable single and is never restarted; both go to the confirmation timeout.
        var deadline = Stopwatch.StartNew();
        Task<CameraSample>? pending = StartCameraRead(cancellation.Token);
        try
        {
            while (true)
            {
                ThrowIfReset();
                worldOdom.Integrate(pilot);
                var timeout = CarAccMonitor.ConfirmationTimeout(deadline, stationaryWatch);
                if (timeout != null) throw Failure(timeout);
                // While a read is still running the tick only integrates odometry and checks the
                // timeouts.
                if (!pending.IsCompleted)
                {
                    yield return true;
                    continue;
                }
                var initialObservation = ReadCompleted(pending);
                // A pair seen while stationary means no sideways motion is needed, so the run ends
                // at once with that pose.
                if (initialObservation.Pair is (var px, var py, var pth, var pfc, var pft) &&
                    RelativeLineGeometry.IsBodyStationary(pilot))
                {
                    InitialPose = (px, py, pth, pfc, pft);
                    yield break;
                }
                if (initialObservation.Single is not SingleTireObservation initial ||
                    !IsUsable(initial))
                {
                    frames = 0;
                }
                else
                {
                    stationaryWatch ??= Stopwatch.StartNew();
                    // previousSingle holds the first frame of the current streak, and each new
                    // frame is compared with it rather than with the last one, so slow drift
                    // cannot build a streak; a mismatch, an older timestamp or motion restarts the
                    // count at this frame.
                    if (!RelativeLineGeometry.IsBodyStationary(pilot)) frames = 0;
                    else if (frames == 0 || !SameFrame(initial, candidateSingle))
                    {
                        if (frames == 0 || !Matches(initial, previousSingle)
                            || initial.FrameTimeMs < candidateSingle.FrameTimeMs)
                        {
                            previousSingle = initial;
                            frames = 0;
                        }
                        candidateSingle = initial;
                        if (++frames == RequiredFrames) break;
                    }
                }
                yield return true;
                ThrowIfReset();
                deadline.Restart();
                pending = StartCameraRead(cancellation.Token);
            }
        }
        finally
        {
            // A read still running when this phase ends is cancelled so it does not outlive the
            // iterator.
            if (!pending.IsCompleted) cancellation.Cancel();
        }

        var chassis = pilot.MotionChassis ?? throw Failure("底盘未初始化");
        ThrowIfUnsafe();
        using var motionLease = MotionOwnershipCoordinator.AcquireSingleOutput(pilot);
        worldOdom.Integrate(pilot);
        (float X, float Y, float ThetaDegrees) start = worldOdom.SnapshotMm();
        var startYaw = start.ThetaDegrees * RadPerDeg;
        // The axle direction is the body heading at start plus the tire heading seen by the
        // camera; axleX and axleY form its unit vector in odometry coordinates.
        var axleYaw = (start.ThetaDegrees + candidateSingle.ThetaDegrees) * RadPerDeg;
        var axleX = Math.Cos(axleYaw);
        var axleY = Math.Sin(axleYaw);
        var anchorLongitudinal = AxleLongitudinal(candidateSingle.X, candidateSingle.Y, start);
        // target Left? -y : +y
        var targetY = candidateSingle.IsLeft ? -maxLateral : maxLateral;
        diagnostics?.Record(phase, 0, null, null, null, "",
            $"camera={cameraName};side={(candidateSingle.IsLeft ? "left" : "right")};frame={candidateSingle.FrameCounter};targetY={targetY:F1}",
            "Body", null, "PreAlignStarted");
        // Despite its name, this set holds the frame counters of pair detections, and the settle
        // phase needs RequiredFrames distinct ones before it succeeds.
        var missingSingleWatch = new HashSet<long>();
        var lastFault = "剩余修正指令进入死区，仍未识别到完整轮对";
        var cycleWatch = Stopwatch.StartNew();
        double? missingSingleSeconds = null;
        var lastMissingSingleFrame = candidateSingle.FrameCounter;
        var lastChassisUpdateSeconds = 0.0;
        try
        {
            // Stop is sent before the first read so the move starts from a commanded zero;
            // timerSeconds marks when each read started, for the camera timeouts.
            chassis.Stop();
            var timerSeconds = cycleWatch.Elapsed.TotalSeconds;
            pending = StartCameraRead(cancellation.Token);
            while (true)
            {
                yield return true;
                ThrowIfUnsafe();
                // Completion is sampled before odometry is integrated, so the checks below use one
                // consistent view of the read.
                var completed = pending.IsCompleted;
                worldOdom.Integrate(pilot);
                var odom = worldOdom.SnapshotMm();
                var movedY = RelativeAxlePoint(odom).Lateral;
                var elapsedSeconds = cycleWatch.Elapsed.TotalSeconds;
                var timeout = CarAccMonitor.AlignmentTimeout(elapsedSeconds, timerSeconds);
                if (timeout != null)
                {
                    lastFault = timeout;
                    break;
                }
                // Going past the limit always stops the move; reaching it exactly stops only while
                // no new frame is waiting to be processed.
                if (Math.Abs(movedY) > maxLateral || !completed && Math.Abs(movedY) >= maxLateral) break;
                if (missingSingleSeconds.HasValue && elapsedSeconds - missingSingleSeconds.Value >= MissingSingleGraceSeconds)
                {
                    lastFault = $"reason=SingleMissingTimeout;lastFrame={lastMissingSingleFrame}" +
                                $";missingMs={(elapsedSeconds - missingSingleSeconds.Value) * 1000:F0};movedY={movedY:F1}";
                    diagnostics?.Record(phase, 0, null, null, null, "",
                        lastFault, "Body", null, "PreAlignSingleLost");
                    break;
                }
                if (!completed)
                {
                    // While a read is slow, zero velocity may be sent, so the body does not keep
                    // moving on an old command without camera feedback.
                    if (CarAccMonitor.ShouldBrakeForCamera(elapsedSeconds, timerSeconds))
                    {
                        chassis.Update(Twist2D.Zero, elapsedSeconds - lastChassisUpdateSeconds);
                        lastChassisUpdateSeconds = elapsedSeconds;
                    }
                    continue;
                }
                var observation = ReadCompleted(pending);
                if (observation.Pair is (var nx, var ny, _, var nFrame, _))
                {
                    // pending is cleared so the settle phase starts a fresh read of its own, and
                    // the first pair frame already counts toward the RequiredFrames confirmations.
                    if (!AxleLongitudinalMatches(nx, ny, odom)) { lastFault = "检测到的完整轮对不属于本次预对齐轮轴"; break; }
                    missingSingleWatch.Add(nFrame);
                    pending = null;
                    var adjustDirection = Math.Sign(targetY);
                    var clearanceTargetY = movedY + adjustDirection * PairClearanceMm;
                    diagnostics?.Record(phase, 0, null, null, null, "",
                        $"frame={nFrame};movedY={movedY:F1};targetY={clearanceTargetY:F1}",
                        "Body", null, "PreAlignClearanceStarted");
                    var releaseStarted = Stopwatch.StartNew();
                    // The clearance move runs at the deadband speed until the extra 20 mm is
                    // covered, and fails after 2 seconds or if the speed limit is below the
                    // deadband.
                    while (adjustDirection * (clearanceTargetY - movedY) > 0)
                    {
                        ThrowIfUnsafe();
                        if (releaseStarted.Elapsed.TotalSeconds >= 2 || lateralSpeed < LateralCommandDeadbandMps)
                            throw Failure($"双轮检出后横移未到位;movedY={movedY:F1};targetY={clearanceTargetY:F1}");
                        elapsedSeconds = cycleWatch.Elapsed.TotalSeconds;
                        chassis.Update(new Twist2D(0, adjustDirection * LateralCommandDeadbandMps, 0), elapsedSeconds - lastChassisUpdateSeconds);
                        lastChassisUpdateSeconds = elapsedSeconds;
                        yield return true;
                        ThrowIfUnsafe();
                        worldOdom.Integrate(pilot);
                        movedY = RelativeAxlePoint(worldOdom.SnapshotMm()).Lateral;
                    }
                    diagnostics?.Record(phase, 0, null, null, null, "",
                        $"movedY={movedY:F1};targetY={clearanceTargetY:F1}",
                        "Body", null, "PreAlignClearanceReached");
                    break;
                }
                if (observation.Single is not SingleTireObservation single)
                {
                    // Only the first missing frame sets the start time, so the 0.3-second grace is
                    // measured from when the tire was first lost.
                    if (missingSingleSeconds == null)
                    {
                        missingSingleSeconds = elapsedSeconds;
                        diagnostics?.Record(phase, 0, null, null, null, "",
                            $"lastFrame={lastMissingSingleFrame};movedY={movedY:F1};targetY={targetY:F1}",
                            "Body", null, "PreAlignSingleMissing");
                    }
                }
                else
                {
                    // The anchor is the first tire's position along the axle, so a delta near zero
                    // means the same axle even after the body has moved.
                    var singleAxleDelta = AxleLongitudinal(single.X, single.Y, odom) - anchorLongitudinal;
                    string? rejection = null;
                    if (!IsUsable(single)) rejection = "InvalidSingle";
                    else if (single.IsLeft != candidateSingle.IsLeft) rejection = "SideChanged";
                    else if (!(Math.Abs(singleAxleDelta) <= AxleLongitudinalToleranceMm)) rejection = "AxleMismatch";
                    if (rejection != null)
                    {
                        lastFault = $"reason={rejection};frame={single.FrameCounter};side={(single.IsLeft ? "left" : "right")}" +
                                    $";x={single.X:F1};y={single.Y:F1};th={single.ThetaDegrees:F2}" +
                                    $";axleDeltaMm={singleAxleDelta:F1};movedY={movedY:F1}";
                        diagnostics?.Record(phase, 0, null, null, null, "",
                            lastFault, "Body", null, "PreAlignSingleRejected");
                        // A rejected single ends the move through the normal stop and settle path
                        // instead of throwing.
                        break;
                    }
                    if (missingSingleSeconds != null)
                        diagnostics?.Record(phase, 0, null, null, null, "",
                            $"frame={single.FrameCounter};x={single.X:F1};y={single.Y:F1};" +
                            $"missingMs={(elapsedSeconds - missingSingleSeconds.Value) * 1000:F0};movedY={movedY:F1}",
                            "Body", null, "PreAlignSingleRecovered");
                    missingSingleSeconds = null;
                    lastMissingSingleFrame = single.FrameCounter;
                }
                if (Math.Abs(movedY) >= maxLateral) break;

                // Speed uses metres. For example, targetY 150, movedY 50 and lateralSpeed 0.1:
                // remaining 0.1, braking limit sqrt(2·0.25·0.1)≈0.224, min(0.15, 0.224)=0.15,
                // raised to at least 0.05, then capped at 0.1.
                var measuredRemaining = (targetY - movedY) / 1000;
                var deceleration = Math.Min(lateralSpeed,
                    Math.Sqrt(2 * LinearBrakingMps2 * (maxLateral - Math.Abs(movedY)) / 1000));
                var commanded = Math.Sign(measuredRemaining) *
                    Math.Min(lateralSpeed, Math.Max(LateralCommandDeadbandMps, Math.Min(1.5 * Math.Abs(measuredRemaining), deceleration)));
                // Because of the 0.05 minimum, the command is zero only when movedY equals targetY
                // or when the speed limit itself is below the deadband.
                if (Math.Abs((float)commanded) < LateralCommandDeadbandMps) commanded = 0;
                if (commanded == 0) break;
                ThrowIfUnsafe();
                // The time since the last command is passed as the update interval, and the read
                // timer restarts just after the command is sent.
                chassis.Update(new Twist2D(0, commanded, 0), elapsedSeconds - lastChassisUpdateSeconds);
                lastChassisUpdateSeconds = elapsedSeconds;
                timerSeconds = cycleWatch.Elapsed.TotalSeconds;
                pending = StartCameraRead(cancellation.Token);
            }

            chassis.Stop();
            // The settle phase has its own clock, starting from zero after the stop.
            cycleWatch.Restart();
            timerSeconds = 0;
            double? spuriousStartedSeconds = null;
            double lastLiveSeenSeconds = 0;
            while (true)
            {
                yield return true;
                ThrowIfUnsafe();
                worldOdom.Integrate(pilot);
                var settledOdom = worldOdom.SnapshotMm();
                // The result is discarded; the call only throws when odometry is not finite.
                RelativeAxlePoint(settledOdom);
                var elapsedSeconds = cycleWatch.Elapsed.TotalSeconds;
                var settleFault = CarAccMonitor.AlignmentSettleTimeout(elapsedSeconds, timerSeconds, pending != null);
                if (settleFault != null)
                {
                    // A timeout while still moving is a failure; a timeout while stationary ends
                    // quietly with InitialPose still null.
                    if (!RelativeLineGeometry.IsBodyStationary(pilot)) throw Failure(settleFault);
                    diagnostics?.Record(phase, 0, null, null, null, "",
                        settleFault, "Body", null, "PreAlignFailed");
                    yield break;
                }
                var moving = !RelativeLineGeometry.IsBodyStationary(pilot);
                if (moving) spuriousStartedSeconds = null;
                else
                {
                    if (spuriousStartedSeconds == null)
                    {
                        // This holds the camera pipeline clock at the moment stillness began, and
                        // only pair frames stamped later than it are accepted.
                        spuriousStartedSeconds = TireCameraPipelineTiming.NowMs;
                        lastLiveSeenSeconds = elapsedSeconds;
                    }
                    // The reacquire check depends on whether any pair frame has been collected,
                    // and a timeout ends the run with the last fault logged and no pose.
                    var settleReacquireLost = CarAccMonitor.ReacquireTimedOut(elapsedSeconds, lastLiveSeenSeconds, missingSingleWatch.Count > 0);
                    if (settleReacquireLost)
                    {
                        diagnostics?.Record(phase, 0, null, null, null, "",
                            lastFault, "Body", null, "PreAlignFailed");
                        yield break;
                    }
                    if (pending is { IsCompleted: true })
                    {
                        var observation = ReadCompleted(pending);
                        pending = null;
                        // A pair counts only if it was captured after the body settled and lies on
                        // the anchored axle.
                        if (observation.Pair is (var sx, var sy, var sTheta, var sFrame, var sFrameTimeMs) &&
                            sFrameTimeMs > spuriousStartedSeconds.Value &&
                            AxleLongitudinalMatches(sx, sy, settledOdom))
                        {
                            ThrowIfUnsafe();
                            worldOdom.Integrate(pilot);
                            RelativeAxlePoint(worldOdom.SnapshotMm());
                            // Stillness is checked again after integrating, because the body may
                            // have moved while the read was running.
                            if (RelativeLineGeometry.IsBodyStationary(pilot))
                            {
                                missingSingleWatch.Add(sFrame);
                                // Because the set ignores repeated frame counters, the same frame
                                // read twice cannot finish the confirmation.
                                if (missingSingleWatch.Count < RequiredFrames) continue;
                                InitialPose = (sx, sy, sTheta, sFrame, sFrameTimeMs);
                                diagnostics?.Record(phase, 0, null, null, null, "",
                                    $"frame={sFrame}", "Body", null, "PreAlignCompleted");
                                yield break;
                            }
                            // Motion during a matching frame restarts the stillness timestamp, so
                            // only frames after the next stop are accepted.
                            spuriousStartedSeconds = null;
                            continue;
                        }
                    }
                    // A new read starts only after the last one is consumed, so at most one read
                    // is running at a time.
                    if (pending == null)
                    {
                        timerSeconds = elapsedSeconds;
                        pending = StartCameraRead(cancellation.Token);
                    }
                }
            }
        }
        finally
        {
            // The nested finally still cancels the camera read when Stop throws.
            try { chassis.Stop(); }
            finally { cancellation.Cancel(); }
        }

        void ThrowIfReset()
        {
            // A reset in progress or a changed sequence cancels the run rather than failing it, so
            // no PreAlignFailed record is written.
            pilot.ValidateMotionReset(resetVersion);
            if (pilot.MotionResetPending || pilot.MotionResetSequence != resetSequence)
                throw new OperationCanceledException("底盘正在复位，已取消轮胎预对齐");
        }

        void ThrowIfUnsafe()
        {
            ThrowIfReset();
            // A replaced chassis object means commands would go to a different instance, so the
            // run fails.
            if (!ReferenceEquals(pilot.MotionChassis, chassis)) throw Failure("底盘已重新初始化");
            EnsureMotionAllowed(pilot);
        }

        (double Lateral, double Rotation) RelativeAxlePoint((float X, float Y, float ThetaDegrees) odom)
        {
            // Projects odometry travel onto the left axis of the start heading; with a start
            // heading of 90 degrees, moving +10 in X gives lateral −10.
            var lateral = -(odom.X - start.X) * Math.Sin(startYaw) + (odom.Y - start.Y) * Math.Cos(startYaw);
            // The heading change is wrapped into −180 to 180 degrees.
            var rotation = Math.IEEERemainder(odom.ThetaDegrees - start.ThetaDegrees, 360);
            return double.IsFinite(lateral) && double.IsFinite(rotation)
                ? (lateral, rotation)
                : throw Failure("里程计无效");
        }

        double AxleLongitudinal(float x, float y, (float X, float Y, float ThetaDegrees) odom)
        {
            // The angle of the axle as seen from the current body heading, used to project the
            // camera's body-frame tire point onto the axle line.
            var bodyToAxle = axleYaw - odom.ThetaDegrees * RadPerDeg;
            // Body travel along the axle plus the tire's projection; at the start pose the travel
            // term is zero and the result is x·cos θ + y·sin θ with θ the tire heading.
            return (odom.X - start.X) * axleX + (odom.Y - start.Y) * axleY +
                x * Math.Cos(bodyToAxle) + y * Math.Sin(bodyToAxle);
        }

        bool AxleLongitudinalMatches(float x, float y, (float X, float Y, float ThetaDegrees) odom) =>
            Math.Abs(AxleLongitudinal(x, y, odom) - anchorLongitudinal) <= AxleLongitudinalToleranceMm;
    }
}
