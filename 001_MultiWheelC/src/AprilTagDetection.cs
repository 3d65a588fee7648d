/*
 * Runs a timed camera tag-detection check on a stopped follower vehicle. It waits for motor
 * feedback, then waits up to 3 s for the pilot's tag perception instance to appear. After that,
 * about every 0.1 s it reads a relative pose and the latest raw frame, and logs each reading to
 * diagnostics. It ends with a summary record. EnsureReady runs on every frame and before each log,
 * and aborts the run if the perception switch is turned off, the chassis is replaced, or the
 * vehicle moves or joins a fleet session.
 */
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Fleet;
using MultiWheelC.Perception.AprilTag;
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using VehicleMotionControl.Primitives;

namespace MultiWheelC
{
    public sealed class AprilTagDetection : MovementDefinition
    {
        /// <summary>
        /// Minimum spacing between readings. The next reading is scheduled from when the previous
        /// one finished logging, so the logging time adds to the spacing.
        /// </summary>
        private const double SampleIntervalSeconds = 0.1;
        private const double CameraStartupTimeoutSeconds = 3.0;
        private readonly double _durationSeconds;

        internal MotionDiagnosticLogger? Diagnostics { get; set; }

        /// <summary>
        /// Defaults to 10 s. NaN, infinity, zero and negative values are rejected.
        /// </summary>
        public AprilTagDetection(double durationSeconds = 10.0)
        {
            if (!double.IsFinite(durationSeconds) || durationSeconds <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(durationSeconds), "采样时长须为有限正数，单位秒。");

            _durationSeconds = durationSeconds;
        }

        public override IEnumerable<bool> Get()
            => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(RunBeforeReset());

        /// <summary>
        /// Throws unless motor feedback is fresh, no fleet session or layout is active, and body
        /// velocity is valid and near zero.
        /// </summary>
        private static void EnsureStationary(PilotDefinition pilot)
        {
            pilot.RequireFreshMotorFeedback();
            // 感知测试只能由未接入车队会话的车辆执行。避免底盘停止帧
            // 与正在运行的车队编排互相争抢底盘。
            var fleet = pilot.Fleet;
            // A fleet with no setup that is in the Idle or Stopped state passes. Any layout or
            // other state throws.
            if (fleet is not null && (fleet.Setup is not null ||
                fleet.State is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped)))
                throw new InvalidOperationException("请先停止车队会话并解除布局，再进行独立静止检测；通信待命可以保留。");

            // Any invalid or non-finite value fails before the magnitude test. For example,
            // vx=0.015 and vy=0.015 give a speed of about 0.0212, which is above 0.02, so it
            // throws.
            if ((!pilot.ActualBodyVelocityValid ||
                !float.IsFinite(pilot.ActualBodyVx) ||
                !float.IsFinite(pilot.ActualBodyVy) ||
                !float.IsFinite(pilot.ActualBodyOmega) ||
                Math.Sqrt((double)pilot.ActualBodyVx * pilot.ActualBodyVx +
                          (double)pilot.ActualBodyVy * pilot.ActualBodyVy) > 0.02 ||
                Math.Abs(pilot.ActualBodyOmega) > 0.01) ||
                !pilot.MotionChassis.IsStationary)
                throw new InvalidOperationException("从车未停稳或速度反馈无效，请保持两车静止后再采样。");
        }

        /// <summary>
        /// Lets NaN or infinite tag coordinates be written as named literals instead of failing
        /// serialization. Only the per-reading record uses these options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        private IEnumerable<bool> RunBeforeReset()
        {
            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                        ?? throw new InvalidOperationException("C层尚未初始化。");
            var config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
                         ?? throw new InvalidOperationException("C层配置尚未加载。");
            // Ids from the active fleet take precedence. The configured vehicle ids are used only
            // when no fleet object exists.
            var followerId = pilot.Fleet?.FollowerVehicleId ?? config.FleetVehicleBId;
            var leaderId = pilot.Fleet?.LeaderVehicleId ?? config.FleetVehicleAId;
            // The check must run on the follower: a follower id that is non-positive, equals the
            // leader's id, or differs from this car's number is rejected.
            if (followerId <= 0 || followerId == leaderId ||
                (pilot.CarNum != followerId))
                throw new InvalidOperationException("请在本次编队的从车上执行相机检测，并核对M层同步的车号。");

            var chassis = pilot.MotionChassis
                          ?? throw new InvalidOperationException("底盘尚未初始化。");
            // Passes each waiting frame through so the caller keeps ticking until feedback
            // arrives.
            foreach (var motorFeedbackFrame in pilot.WaitForMotorFeedback())
                yield return motorFeedbackFrame;

            EnsureReady();

            var requiredLeftTag = config.AprilTagLeftTagId;
            var requiredRightTag = config.AprilTagRightTagId;
            var maximumAge = config.AprilTagMaximumFrameAgeSeconds;
            // 只使用主感知线程的独立发布副本。真实相机/视频源与推理均
            // 不在C/S帧循环中运行，避免阻塞停止、车队或传输反馈。
            var totalSeconds = Stopwatch.StartNew();
            var perception = pilot.TagPerception;
            // Polls once per frame. EnsureReady also runs here, so disabling perception or moving
            // the vehicle during startup aborts the run.
            while (perception is null)
            {
                if (totalSeconds.Elapsed.TotalSeconds >= CameraStartupTimeoutSeconds)
                    throw new TimeoutException("相机感知实例在3秒内未启动，请检查相机配置和控制台错误，修正后关闭使能再开启。");

                yield return true;
                EnsureReady();
                perception = pilot.TagPerception;
            }

            // The getter returns the instance captured here. The ReferenceEquals check in the
            // sampling loop aborts the run if the pilot swaps or drops it.
            var pose = new AprilTagRelativePoseProvider(
                () => perception,
                TimeSpan.FromSeconds(maximumAge));
            Diagnostics?.Record(
                nameof(AprilTagDetection),
                0.0,
                null,
                null,
                null,
                "",
                JsonSerializer.Serialize(new
                {
                    DurationSeconds = _durationSeconds,
                    SampleIntervalSeconds,
                    LeftTagId = requiredLeftTag,
                    RightTagId = requiredRightTag,
                    MaximumFrameAgeSeconds = maximumAge
                }),
                "Body",
                null,
                "DetectionConfiguration");
            // This stopwatch is separate from the startup timer, so the startup wait does not
            // count against the duration.
            var sampleWatch = Stopwatch.StartNew();
            // A value of zero makes the first reading happen on the first loop frame.
            var nextDetectionSeconds = 0.0;
            var lastSampleSeconds = 0.0;
            var readingCount = 0;
            var validCount = 0;
            var changedCount = 0;
            // Holds the last UTC capture time seen, so repeated frames are not counted in
            // changedCount.
            DateTime? previousDetectionAt = null;
            while (true)
            {
                // Yielding first makes each pass through the loop exactly one frame, with the
                // safety checks run after every yield.
                yield return true;
                EnsureReady();
                if (!ReferenceEquals(pilot.TagPerception, perception))
                    throw new InvalidOperationException("采样期间相机感知已停止或更换，请重新开始测试。");

                var elapsedSeconds = sampleWatch.Elapsed.TotalSeconds;
                // The duration check comes before the schedule check, so a reading that is due
                // after the duration has passed is skipped.
                if (elapsedSeconds >= _durationSeconds) break;
                // Frames before the scheduled time only run the safety checks.
                if (elapsedSeconds < nextDetectionSeconds) continue;

                var hasDetection = pose.TryGetPose(out var relativePose, out var detectionAt);
                var observation = perception.LatestFrame;
                // With no pose, raw tags are still logged. With a pose, they are logged only if
                // the latest frame's capture time equals the pose's time, because the frame may be
                // replaced between the two reads.
                var frameMatchesPose = !hasDetection ||
                                       observation?.CapturedAtUtc == detectionAt;
                // Measures how long the pose and frame reads took in this pass.
                var observationGapSeconds = sampleWatch.Elapsed.TotalSeconds - elapsedSeconds;
                // The pose's own time is preferred, and the raw frame's capture time is used only
                // when there is no pose.
                DateTime? observationTime = hasDetection
                    ? detectionAt
                    : observation?.CapturedAtUtc;
                double? detectionAgeSeconds = null;
                bool? detectionTimeChanged = null;
                // Only UTC-kind timestamps are used. Other kinds leave the age and change fields
                // null and keep previousDetectionAt unchanged. The first UTC reading counts as
                // changed, because the previous value is null.
                if (observationTime is { Kind: DateTimeKind.Utc } observedAt)
                {
                    detectionAgeSeconds = (DateTime.UtcNow - observedAt).TotalSeconds;
                    detectionTimeChanged = previousDetectionAt != observedAt;
                    if (detectionTimeChanged.Value) changedCount++;
                    previousDetectionAt = observedAt;
                }

                // Checked again after reading, so a reading taken while conditions changed is
                // never logged.
                EnsureReady();
                // The first value is the time since the stopwatch started, and later values are
                // the gap since the previous logged reading.
                Diagnostics?.Record(
                    nameof(AprilTagDetection),
                    elapsedSeconds - lastSampleSeconds,
                    hasDetection ? relativePose : null,
                    null,
                    null,
                    "",
                    JsonSerializer.Serialize(new
                    {
                        LeftTagId = requiredLeftTag,
                        RightTagId = requiredRightTag,
                        FailureReason = hasDetection ? "" : pose.LastFailureReason,
                        PerceptionError = perception.LastError,
                        PoseSource = pose.Source?.ToString(),
                        RawFrameCapturedAtUtc = observation?.CapturedAtUtc,
                        RawFrameMatchesPose = frameMatchesPose,
                        Tags = frameMatchesPose
                            ? observation?.Tags.Select(tag => new
                            {
                                tag.Id,
                                PositionMeters = new[]
                                {
                                    tag.PositionMeters.X,
                                    tag.PositionMeters.Y,
                                    tag.PositionMeters.Z
                                },
                                Quaternion = new[]
                                {
                                    tag.OrientationInBody.X,
                                    tag.OrientationInBody.Y,
                                    tag.OrientationInBody.Z,
                                    tag.OrientationInBody.W
                                }
                            }).ToArray()
                            : null
                    }, JsonOptions),
                    "Body",
                    null,
                    hasDetection ? "DetectionValid" : "DetectionInvalid",
                    diagnosticsTimeSeconds: observationGapSeconds,
                    capturedAtUtc: observationTime,
                    captureAgeSeconds: detectionAgeSeconds,
                    diagnosticsTimeChanged: detectionTimeChanged,
                    disposeRelativePose: false);
                // These counters increase only after the record call returns.
                readingCount++;
                if (hasDetection) validCount++;
                lastSampleSeconds = elapsedSeconds;
                // Scheduled from the current time, not from elapsedSeconds. For example, a reading
                // at 1.00 s whose logging ends at 1.03 s is next due at 1.13 s.
                nextDetectionSeconds = sampleWatch.Elapsed.TotalSeconds + SampleIntervalSeconds;
            }

            // Written only when the duration runs out. Any exception thrown earlier skips the
            // summary.
            Diagnostics?.Record(
                nameof(AprilTagDetection),
                0.0,
                null,
                null,
                null,
                "",
                $"Readings={readingCount}; ValidReadings={validCount}; " +
                $"InvalidReadings={readingCount - validCount}; TimestampChanges={changedCount}",
                "Body",
                null,
                "DetectionSummary");

            // Shared by the startup wait, the sampling loop and the pre-log check. Volatile.Read
            // makes each call see the current switch value.
            void EnsureReady()
            {
                if (!Volatile.Read(in config.EnableAprilTagPerception))
                    throw new InvalidOperationException("相机识别开关已关闭，请在C界面开启EnableAprilTagPerception后重新测试。");

                // Compared with the chassis captured at the start of the run.
                if (!ReferenceEquals(pilot.MotionChassis, chassis))
                    throw new InvalidOperationException("检测期间底盘已重新初始化。");

                EnsureStationary(pilot);
            }
        }
    }
}
