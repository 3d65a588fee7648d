/*
 * Defines the message contract between fleet vehicles: enums for command kinds and correction
 * sources, the report record a vehicle sends back, protocol constants, and helpers that serialize,
 * deserialize and validate messages. Serialization goes through a binary codec, and
 * deserialization casts the decoded object to the expected type, throwing InvalidDataException
 * when the frame holds the other message type. The two Validate overloads check cross-field
 * consistency and throw ArgumentException at the first broken rule. Both share ValidateHeader;
 * only reports may carry an empty session.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

public enum FleetCommandKind { Configure, Velocity, Stop, Pause, Release, PrepareLayout }
public enum FleetCorrectionSource { None, LeaderCamera, FollowerSelfCapture, CachedLast }
public sealed record FleetReport
{
    /// <summary>
    /// Defaults to the current protocol version, so any report built from a different version fails
    /// ValidateHeader.
    /// </summary>
    public int Version { get; init; } = FleetProtocol.Version;
    public required Guid SessionId { get; init; }
    public required long Sequence { get; init; }
    public required int VehicleId { get; init; }
    public required long LastAppliedCommandSequence { get; init; }
    public required bool Ready { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, because Validate rejects a null fault and treats any
    /// non-empty text as a reported fault.
    /// </summary>
    public string Fault { get; init; } = "";
    public bool AlarmStop { get; init; }
    public bool ObservationPaused { get; init; }
    public bool ObservationOpenLoop { get; init; }
    public FleetCorrectionSource CorrectionSource { get; init; }
    public double? LeaderObservationAgeSeconds { get; init; }
    public bool LeaderObservationHeld { get; init; }
    public string ObservationPauseReason { get; init; } = "";
    public Pose2D? ObservedTwoLegPoseInFollower { get; init; }
    public DateTime? ObservationCapturedAtUtc { get; init; }
    public bool ObservationHeld { get; init; }
    public double? ObservationAgeSeconds { get; init; }
    public long PreparedMotionRevision { get; init; }
    public bool IsStationary { get; init; }
    public double? AvoidanceSpeedMetersPerSecond { get; init; }
}
public static class FleetProtocol
{
    public const int Version = 12;
    public const string DefaultVehicleAAddress = "http://192.168.100.191:18080/";
    public const string DefaultVehicleBAddress = "http://192.168.100.192:18080/";
    public const string FramePath = "fleet/frame";
    /// <summary>
    /// 16 * 1024 gives 16384 bytes.
    /// </summary>
    public const int MaximumMessageBytes = 16 * 1024;

    public static byte[] SerializeCommand(FleetCommand command) => FleetBinaryCodec.Encode(command);
    public static byte[] SerializeReport(FleetReport report) => FleetBinaryCodec.Encode(report);
    /// <summary>
    /// The as-cast yields null for a decoded object of any other type, which becomes an
    /// InvalidDataException instead of a null return.
    /// </summary>
    public static FleetCommand DeserializeCommand(byte[] bytes) => FleetBinaryCodec.Decode(bytes) as FleetCommand ?? throw new InvalidDataException("消息不是车队命令。");
    public static FleetReport DeserializeReport(byte[] bytes) => FleetBinaryCodec.Decode(bytes) as FleetReport ?? throw new InvalidDataException("消息不是车队报告。");

    public static void Validate(FleetCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        ValidateHeader(command.Version, command.SessionId, command.Sequence);
        if (command.LeaderVehicleId <= 0 || command.FollowerVehicleId <= 0 || command.LeaderVehicleId == command.FollowerVehicleId) throw new ArgumentException("主从车号必须为不同的正整数。");
        // Each kind allows exactly one payload shape: Configure needs a target pose and no
        // velocity, Velocity needs a velocity and no setup, and the remaining kinds carry neither.
        bool hasOnlyOnePayload = command.Kind switch
        {
            FleetCommandKind.Configure => command.Setup?.TargetTwoLegPoseInLeader != null && command.VelocityInDesiredFollower == null,
            FleetCommandKind.Velocity => command.Setup == null && command.VelocityInDesiredFollower != null,
            FleetCommandKind.Stop or FleetCommandKind.Pause or FleetCommandKind.Release or FleetCommandKind.PrepareLayout => command.Setup == null && command.VelocityInDesiredFollower == null,
            _ => false
        };
        // Configure needs a positive configuration report sequence, while other kinds need an
        // empty previous session and a zero sequence. Only Velocity and Pause carry a positive
        // motion revision, and Pause may not allow motion; e.g. Pause with revision 3 and
        // AllowMotion true is rejected.
        if ((command.Kind == FleetCommandKind.Configure
                ? command.ConfigurationReportSequence <= 0
                : command.PreviousSessionId != Guid.Empty || command.ConfigurationReportSequence != 0)
            || !hasOnlyOnePayload
            || (command.Kind is FleetCommandKind.Velocity or FleetCommandKind.Pause
                ? command.MotionRevision <= 0 || command.Kind == FleetCommandKind.Pause && command.AllowMotion
                : command.MotionRevision != 0 || command.AllowMotion)) throw new ArgumentException("消息类型与布局/速度载荷或准备批次不匹配。");
        // Leader motion is optional, but when present it is only accepted on Velocity or Pause,
        // must echo a positive report sequence, use a UTC capture time, have a finite non-negative
        // age and a finite positive maximum age, and on Pause both twists must equal zero.
        if (command.LeaderMotion is { } leaderMotion
            && (command.Kind is not (FleetCommandKind.Velocity or FleetCommandKind.Pause)
                || leaderMotion.BasedOnReportSequence <= 0
                || leaderMotion.TrustedCapturedAtUtc.Kind != DateTimeKind.Utc || !double.IsFinite(leaderMotion.ObservationAgeSeconds)
                || leaderMotion.ObservationAgeSeconds < 0 || !double.IsFinite(leaderMotion.ObservationMaximumAgeSeconds)
                || leaderMotion.ObservationMaximumAgeSeconds <= 0
                || command.Kind == FleetCommandKind.Pause && (!leaderMotion.BaseVelocityInCurrentFollower.Equals(Twist2D.Zero)
                    || !leaderMotion.CorrectedVelocityInCurrentFollower.Equals(Twist2D.Zero)))) throw new ArgumentException("主车备用命令须携带本次观测时效及报告回显；暂停只能携带零速度。");
        // A null limit skips the check; zero is accepted.
        if (command.AvoidanceSpeedMetersPerSecond is { } avoidanceSpeed && (!double.IsFinite(avoidanceSpeed) || avoidanceSpeed < 0))
            throw new ArgumentException("避障限速须为有限非负数。");
    }

    public static void Validate(FleetReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        ValidateHeader(report.Version, report.SessionId, report.Sequence, true);
        // A Ready report needs a nonzero prepared revision, and an empty session may be neither
        // Ready nor report an applied command sequence.
        if (report.VehicleId <= 0 || report.LastAppliedCommandSequence < 0 || report.Fault == null || report.Fault.Length > 1024 || report.PreparedMotionRevision < 0 || report.Ready && report.PreparedMotionRevision == 0 || report.SessionId == Guid.Empty && (report.Ready || report.LastAppliedCommandSequence != 0)) throw new ArgumentException("从车报告的车号、应用序号或故障说明无效。");
        // A paused report must give a reason and cannot be Ready or carry a fault; an unpaused
        // report must leave the reason empty.
        if (report.ObservationPauseReason == null || report.ObservationPauseReason.Length > 1024 || (report.ObservationPaused ? report.Ready || report.Fault.Length != 0 || report.ObservationPauseReason.Length == 0 : report.ObservationPauseReason.Length != 0)) throw new ArgumentException("相机暂停报告不能同时到位或报终止故障，须携带暂停原因。");
        // Enum.IsDefined rejects integers cast to the enum outside its members. A leader
        // observation age or held flag is only allowed with LeaderCamera, which in turn needs an
        // age and a non-empty session.
        if (!Enum.IsDefined(report.CorrectionSource)
            || report.CorrectionSource != FleetCorrectionSource.LeaderCamera && (report.LeaderObservationAgeSeconds != null || report.LeaderObservationHeld)
            || report.CorrectionSource == FleetCorrectionSource.LeaderCamera && (report.LeaderObservationAgeSeconds == null || report.SessionId == Guid.Empty)
            || report.LeaderObservationAgeSeconds is { } leaderAge && (!double.IsFinite(leaderAge) || leaderAge < 0))
            throw new ArgumentException("备用纠偏来源与观测年龄不匹配。");
        // Pose and capture time must both be present or both absent, and a present time must be
        // UTC.
        if (report.ObservedTwoLegPoseInFollower.HasValue != report.ObservationCapturedAtUtc.HasValue
            || report.ObservationCapturedAtUtc is { } captured && captured.Kind != DateTimeKind.Utc)
            throw new ArgumentException("有效相机观测须同时携带同帧采集UTC；无效观测的位姿和时间均应为空。");
        // Open loop excludes pause, fault, empty session, zero revision, an observed pose and the
        // held flag, and needs an observation age unless the leader camera supplies the
        // correction.
        if (report.ObservationOpenLoop && (report.ObservationPaused || report.Fault.Length != 0 || report.SessionId == Guid.Empty || report.PreparedMotionRevision == 0 || report.ObservedTwoLegPoseInFollower != null || report.ObservationHeld || report.ObservationAgeSeconds == null && report.CorrectionSource != FleetCorrectionSource.LeaderCamera))
            throw new ArgumentException("开环报告须携带可信观测年龄，不能冒充有效观测、暂停或终止故障。");
        // Held needs a pose, any age must be finite and non-negative, and an age without a pose is
        // only allowed in open loop.
        if (report.ObservationHeld && report.ObservedTwoLegPoseInFollower == null || report.ObservationAgeSeconds is { } age && (!double.IsFinite(age) || age < 0)
            || report.ObservedTwoLegPoseInFollower == null && !report.ObservationOpenLoop && report.ObservationAgeSeconds != null)
            throw new ArgumentException("缓存标记和帧龄必须对应可用观测，帧龄须为有限非负数。");
        if (report.AvoidanceSpeedMetersPerSecond is { } avoidanceSpeed && (!double.IsFinite(avoidanceSpeed) || avoidanceSpeed < 0))
            throw new ArgumentException("避障限速须为有限非负数。");
    }

    private static void ValidateHeader(int version, Guid sessionId, long sequence, bool allowEmptySession = false)
    {
        // && binds tighter than ||, so an empty session only fails when allowEmptySession is
        // false; e.g. a report with empty session and sequence 1 passes, a command with the same
        // values throws.
        if (version != Version || sessionId == Guid.Empty && !allowEmptySession || sequence <= 0) throw new ArgumentException("协议版本、会话标识或消息序号无效。");
    }
}
