/*
 * Turns fleet messages into a binary datagram and back. Encode writes a 16-bit version, a one-byte
 * kind tag and then a body for that kind. Commands and reports are validated before any body bytes
 * are written, and the result may not exceed 16384 bytes. Decode checks the length and the
 * version, picks a reader by the tag and rejects leftover bytes. Optional fields are announced by
 * flag bits written ahead of them, so each Write method and its Read method must keep the same
 * field order and the same flag meanings.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

public static class FleetBinaryCodec
{
    /// <summary>
    /// Written first and compared exactly by Decode, so any change to the layout needs a new value
    /// on both vehicles.
    /// </summary>
    private const ushort BinaryVersion = 12;
    /// <summary>
    /// Applies to both sides: Encode refuses larger output and Decode refuses larger input.
    /// </summary>
    private const int DatagramByteLimit = 16384;
    private const int DiagnosticTextLimit = 1024;
    /// <summary>
    /// Decoding checks the byte count before building the string and the character count after it;
    /// 1024 UTF-16 chars need at most 3072 UTF-8 bytes, so a valid text never reaches this limit.
    /// </summary>
    private const int DiagnosticTextByteLimit = 4096;
    /// <summary>
    /// No byte-order mark, and invalid bytes throw instead of becoming replacement characters; that
    /// exception is an ArgumentException, which Decode turns into InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private enum Kind : byte
    {
        Command = 1, Report = 2, HealthRequest = 3, HealthReply = 4, Ack = 5, Error = 6,
        LeadershipRequest = 7,
        LeadershipReply = 8
    }
    public static byte[] Encode(object message)
    {
        using MemoryStream output = new();
        // leaveOpen keeps the stream usable after the writer is disposed, and disposal flushes the
        // writer, so Length below counts every byte.
        using (BinaryWriter w = new(output, Utf8, true))
        {
            w.Write(BinaryVersion);
            switch (message)
            {
                // Validation runs before the kind byte, so a rejected message throws without
                // producing a partial datagram.
                case FleetCommand c: FleetProtocol.Validate(c); w.Write((byte)Kind.Command); WriteCommand(w,c); break;
                case FleetReport r: FleetProtocol.Validate(r); w.Write((byte)Kind.Report); WriteReport(w,r); break;
                case FleetHealthRequest q:
                    if(q.SenderVehicleId<=0||q.TargetVehicleId<=0||q.SenderVehicleId==q.TargetVehicleId)throw new ArgumentException("建队查询车号无效。");
                    w.Write((byte)Kind.HealthRequest); w.Write(q.SenderVehicleId);w.Write(q.TargetVehicleId); break;
                case FleetHealthReply q:
                    if(q.VehicleId<=0||q.LayoutRecoveryToken==Guid.Empty)throw new ArgumentException("建队查询回复无效。");
                    w.Write((byte)Kind.HealthReply); w.Write(q.VehicleId);w.Write(q.LayoutRecoveryToken.ToByteArray()); break;
                case FleetLeadershipRequest q:
                    WriteLeadership(w,Kind.LeadershipRequest,q.LeaderVehicleId,q.FollowerVehicleId,q.RequestId);break;
                case FleetLeadershipReply q:
                    // BinaryWriter stores the bool as one byte, 0 or 1; ReadLeadershipReply
                    // rejects any other value.
                    WriteLeadership(w,Kind.LeadershipReply,q.LeaderVehicleId,q.FollowerVehicleId,q.RequestId);w.Write(q.Accepted);break;
                // An acknowledgement has no body, so it is exactly 3 bytes: the smallest datagram
                // Decode accepts.
                case FleetAcknowledgement: w.Write((byte)Kind.Ack); break;
                case FleetRejection e: w.Write((byte)Kind.Error); WriteText(w,e.Reason); break;
                default: throw new ArgumentException("不支持的车队消息类型。", nameof(message));
            }
        }

        if (output.Length > DatagramByteLimit)
            throw new InvalidDataException("车队消息超过长度上限。");
        return output.ToArray();
    }

    public static object Decode(ReadOnlySpan<byte> bytes)
    {
        // 3 bytes is the version plus the kind tag.
        if (bytes.Length is < 3 or > DatagramByteLimit)
            throw new InvalidDataException("车队消息长度无效。");
        try
        {
            Reader r = new(bytes);
            if (r.U16() != BinaryVersion)
                throw new InvalidDataException("车队协议版本不一致，请配套更新两车C层。");
            // A tag byte with no matching Kind falls through to the discard arm.
            object result = (Kind)r.U8() switch
            {
                Kind.Command=>ReadCommand(ref r), Kind.Report=>ReadReport(ref r),
                Kind.HealthRequest=>ReadHealthRequest(ref r),Kind.HealthReply=>ReadHealthReply(ref r),
                Kind.LeadershipRequest=>ReadLeadershipRequest(ref r),Kind.LeadershipReply=>ReadLeadershipReply(ref r),
                Kind.Ack=>new FleetAcknowledgement(),Kind.Error=>new FleetRejection(r.Text()),
                _=>throw new InvalidDataException("未知车队消息类型。")
            };
            // A datagram must be used up exactly, so a body that is longer than its kind implies
            // is refused instead of ignored.
            if(!r.AtEnd)throw new InvalidDataException("车队消息包含多余字节。");
            return result;
        }
        catch (ArgumentException e)
        {
            // Only ArgumentException is wrapped, such as from invalid UTF-8. InvalidDataException
            // from the readers passes through with its own message.
            throw new InvalidDataException("无效的车队二进制消息。", e);
        }
    }

    /// <summary>
    /// Body shared by request and reply: kind, leader id, follower id and a 16-byte request Guid.
    /// The reply then adds its accepted byte.
    /// </summary>
    private static void WriteLeadership(BinaryWriter w,Kind kind,int leader,int follower,Guid request)
    {
        if(leader<=0||follower<=0||leader==follower||request==Guid.Empty)
            throw new ArgumentException("建队角色请求必须包含两个不同正车号和非空请求编号。");
        w.Write((byte)kind);w.Write(leader);w.Write(follower);w.Write(request.ToByteArray());
    }
    private static FleetLeadershipRequest ReadLeadershipRequest(ref Reader r)
    {
        // C# evaluates the arguments left to right, so leader, follower and Guid are read in the
        // order WriteLeadership wrote them.
        FleetLeadershipRequest result=new(r.I32(),r.I32(),r.Guid());
        if(result.LeaderVehicleId<=0||result.FollowerVehicleId<=0||
           result.LeaderVehicleId==result.FollowerVehicleId||result.RequestId==Guid.Empty)
            throw new InvalidDataException("建队角色请求无效。");
        return result;
    }
    private static FleetLeadershipReply ReadLeadershipReply(ref Reader r)
    {
        // The reply reuses the request reader because its body starts with the same fields.
        FleetLeadershipRequest request=ReadLeadershipRequest(ref r);byte accepted=r.U8();
        if(accepted>1)throw new InvalidDataException("建队角色接纳标志无效。");
        return new FleetLeadershipReply(request.LeaderVehicleId,request.FollowerVehicleId,
            request.RequestId,accepted==1);
    }

    private static void WriteCommand(BinaryWriter w, FleetCommand c)
    {
        w.Write((byte)c.Kind);
        // Bit 1 allows motion, 2 marks the layout as established, 4 says a leader-motion block
        // follows, and 8 says an avoidance speed follows. For example, allowed motion with an
        // avoidance speed gives 1|8 = 9.
        ushort flags=(ushort)((c.AllowMotion?1:0)|
            (c.LayoutEstablished?2:0)|
            (c.LeaderMotion!=null?4:0)|
            (c.AvoidanceSpeedMetersPerSecond is not null?8:0));
        w.Write(flags);w.Write(c.SessionId.ToByteArray());
        w.Write(c.Sequence);w.Write(c.LeaderVehicleId);w.Write(c.FollowerVehicleId);
        // Configure adds the previous session, the configuration report sequence and four poses.
        // It relies on Setup and its leader target pose being set, which Encode checks through
        // FleetProtocol.Validate before this runs.
        if(c.Kind is FleetCommandKind.Configure)
        {
            w.Write(c.PreviousSessionId.ToByteArray());
            w.Write(c.ConfigurationReportSequence);WritePose(w,c.Setup!.LeaderPoseInFleet);
            WritePose(w,c.Setup.FollowerPoseInFleet);WritePose(w,c.Setup.TargetTwoLegPoseInFollower);
            WritePose(w,c.Setup.TargetTwoLegPoseInLeader!.Value);
        }
        if (c.Kind is FleetCommandKind.Velocity or FleetCommandKind.Pause)
            w.Write(c.MotionRevision);
        // Velocity has no flag bit. ReadCommand expects this twist exactly when Kind is Velocity.
        if (c.VelocityInDesiredFollower is { } v)WriteTwist(w,v);
        // Block layout: two twists, the capture time in ticks, the age, the maximum age, the
        // report sequence, then a byte with held as bit 1 and current as bit 2.
        if(c.LeaderMotion is { } observed){WriteTwist(w,observed.BaseVelocityInCurrentFollower);WriteTwist(w,observed.CorrectedVelocityInCurrentFollower);
            w.Write(observed.TrustedCapturedAtUtc.Ticks);w.Write(observed.ObservationAgeSeconds);
            w.Write(observed.ObservationMaximumAgeSeconds);w.Write(observed.BasedOnReportSequence);
            w.Write((byte)((observed.ObservationHeld?1:0)|(observed.ObservationCurrent?2:0)));}
        if(c.AvoidanceSpeedMetersPerSecond is { } speed)w.Write(speed);
    }
    private static FleetCommand ReadCommand(ref Reader r)
    {
        FleetCommandKind kind=(FleetCommandKind)r.U8();if(!Enum.IsDefined(kind))throw new InvalidDataException("未知车队命令。");
        // The mask 0b1111 rejects any flag above bit 8. Fields missing for the kind keep
        // Guid.Empty, 0 or null.
        ushort flags=r.Flags(0b1111);Guid session=r.Guid();long sequence=r.I64();int leader=r.I32(),follower=r.I32();FleetSetup? setup=null;Guid previousSession=Guid.Empty;long configurationSequence=0;
        if(kind is FleetCommandKind.Configure)
        {
            previousSession=r.Guid();configurationSequence=r.I64();
            setup=new(){LeaderPoseInFleet=r.Pose(),FollowerPoseInFleet=r.Pose(),
            TargetTwoLegPoseInFollower=r.Pose(),TargetTwoLegPoseInLeader=r.Pose()};
        }
        // Pause and Velocity commands carry a motion revision; every other kind decodes it as 0.
        long motionRevision=kind is FleetCommandKind.Velocity or FleetCommandKind.Pause?r.I64():0;
        Twist2D? velocity=kind is FleetCommandKind.Velocity?r.Twist():null;
        FleetLeaderMotion? observed=null;
        if((flags&4)!=0)
        {
            Twist2D leaderBase=r.Twist(),corrected=r.Twist();DateTime capturedAt=r.Utc();
            double age=r.Double(),maximumAge=r.Double();long based=r.I64();byte motionFlags=r.U8();
            // Only the two low bits are defined, so a value such as 4 is refused.
            if((motionFlags&~0b11)!=0)throw new InvalidDataException("未知主车观测标志。");
            observed=new(){BaseVelocityInCurrentFollower=leaderBase,
                CorrectedVelocityInCurrentFollower=corrected,TrustedCapturedAtUtc=capturedAt,
                ObservationAgeSeconds=age,ObservationMaximumAgeSeconds=maximumAge,
                BasedOnReportSequence=based,ObservationHeld=(motionFlags&1)!=0,
                ObservationCurrent=(motionFlags&2)!=0};
        }
        double? avoidanceSpeed=(flags&8)==0?null:r.Double();
        FleetCommand result=new(){SessionId=session,Sequence=sequence,LeaderVehicleId=leader,
            FollowerVehicleId=follower,Kind=kind,PreviousSessionId=previousSession,
            ConfigurationReportSequence=configurationSequence,Setup=setup,
            MotionRevision=motionRevision,
            AllowMotion=(flags&1)!=0,LayoutEstablished=(flags&2)!=0,VelocityInDesiredFollower=velocity,
            LeaderMotion=observed,AvoidanceSpeedMetersPerSecond=avoidanceSpeed};
        // Validated after decoding as well, so a well-formed datagram that breaks protocol rules
        // is still refused.
        FleetProtocol.Validate(result);return result;
    }
    private static void WriteReport(BinaryWriter w, FleetReport r)
    {int flags=(r.Ready?1:0)|(r.AlarmStop?2:0)|(r.ObservationPaused?4:0)|(r.ObservationOpenLoop?8:0)|(r.LeaderObservationHeld?16:0)|(r.ObservationHeld?32:0)|(r.IsStationary?64:0)|(r.ObservedTwoLegPoseInFollower is not null?128:0)|(r.LeaderObservationAgeSeconds is not null?256:0)|(r.ObservationAgeSeconds is not null?512:0)|(r.AvoidanceSpeedMetersPerSecond is not null?1024:0);
        w.Write((ushort)flags);w.Write((byte)r.CorrectionSource);w.Write(r.SessionId.ToByteArray());
        w.Write(r.Sequence);w.Write(r.VehicleId);w.Write(r.LastAppliedCommandSequence);
        w.Write(r.PreparedMotionRevision);
        // Bit 128 covers both the pose and its capture ticks, so ObservationCapturedAtUtc must be
        // set whenever the pose is set.
        if(r.ObservedTwoLegPoseInFollower is { } p){WritePose(w,p);w.Write(r.ObservationCapturedAtUtc!.Value.Ticks);}
        if(r.LeaderObservationAgeSeconds is { } leaderAge)w.Write(leaderAge);
        if(r.ObservationAgeSeconds is { } age)w.Write(age);
        if(r.AvoidanceSpeedMetersPerSecond is { } avoidanceSpeed)w.Write(avoidanceSpeed);
        // Both texts are always present; WriteText throws on null, so a report needs non-null
        // Fault and ObservationPauseReason.
        WriteText(w,r.Fault);WriteText(w,r.ObservationPauseReason);
    }
    private static FleetReport ReadReport(ref Reader r)
    {
        // The mask 0b111_1111_1111 allows exactly bits 1 to 1024 from WriteReport.
        ushort flags=r.Flags(0b111_1111_1111);FleetCorrectionSource source=(FleetCorrectionSource)r.U8();Guid session=r.Guid();long sequence=r.I64();int vehicle=r.I32();long last=r.I64();long revision=r.I64();
        Pose2D? observed=null;DateTime? capturedAt=null;
        if((flags&128)!=0){observed=r.Pose();capturedAt=r.Utc();}
        double? leaderAge=(flags&256)!=0?r.Double():null;
        double? age=(flags&512)!=0?r.Double():null;
        double? avoidanceSpeed=(flags&1024)!=0?r.Double():null;
        // Object initializer assignments run in order, so Fault is read before
        // ObservationPauseReason, matching the writer.
        FleetReport result=new(){SessionId=session,Sequence=sequence,VehicleId=vehicle,LastAppliedCommandSequence=last,
            PreparedMotionRevision=revision,
            CorrectionSource=source,Ready=(flags&1)!=0,AlarmStop=(flags&2)!=0,
            ObservationPaused=(flags&4)!=0,ObservationOpenLoop=(flags&8)!=0,
            LeaderObservationHeld=(flags&16)!=0,
            ObservationHeld=(flags&32)!=0,IsStationary=(flags&64)!=0,
            ObservedTwoLegPoseInFollower=observed,
            ObservationCapturedAtUtc=capturedAt,LeaderObservationAgeSeconds=leaderAge,
            ObservationAgeSeconds=age,AvoidanceSpeedMetersPerSecond=avoidanceSpeed,
            Fault=r.Text(),ObservationPauseReason=r.Text()};
        FleetProtocol.Validate(result);return result;
    }
    private static FleetHealthRequest ReadHealthRequest(ref Reader r)
    {
        FleetHealthRequest result=new(r.I32(),r.I32());
        if(result.SenderVehicleId<=0||result.TargetVehicleId<=0||result.SenderVehicleId==result.TargetVehicleId)
            throw new InvalidDataException("建队查询车号无效。");
        return result;
    }
    private static FleetHealthReply ReadHealthReply(ref Reader r)
    {
        FleetHealthReply result=new(r.I32(),r.Guid());
        if(result.VehicleId<=0||result.LayoutRecoveryToken==Guid.Empty)
            throw new InvalidDataException("建队查询回复无效。");
        return result;
    }
    private static void WritePose(BinaryWriter w, Pose2D p)
    { w.Write(p.XMeters); w.Write(p.YMeters); w.Write(p.YawRadians); }
    private static void WriteTwist(BinaryWriter w, Twist2D t)
    { w.Write(t.VxMetersPerSecond); w.Write(t.VyMetersPerSecond); w.Write(t.OmegaRadiansPerSecond); }
    /// <summary>
    /// Text is a 16-bit little-endian byte count followed by UTF-8 bytes; "ok" becomes 02 00 6F 6B.
    /// Null, or more than 1024 chars, is refused before encoding.
    /// </summary>
    private static void WriteText(BinaryWriter w, string text)
    {
        if (text is null || text.Length > DiagnosticTextLimit)
            throw new ArgumentException("通信说明文本超过1024字符或为空引用。");
        byte[] bytes = Utf8.GetBytes(text);
        w.Write(checked((ushort)bytes.Length));w.Write(bytes);
    }

    /// <summary>
    /// Moves forward over the input by narrowing a span. Readers take it by ref so that every
    /// helper advances the same position.
    /// </summary>
    private ref struct Reader
    {
        private ReadOnlySpan<byte> _remaining;
        public Reader(ReadOnlySpan<byte> bytes) => _remaining = bytes;
        public bool AtEnd => _remaining.IsEmpty;
        private ReadOnlySpan<byte> Take(int count)
        {
            // Any read past the end throws InvalidDataException.
            if (count > _remaining.Length) throw new InvalidDataException("车队消息被截断。");
            ReadOnlySpan<byte> result = _remaining[..count];
            _remaining = _remaining[count..];return result;
        }
        public byte U8()=>Take(1)[0];
        public ushort U16()=>BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int I32()=>BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public long I64()=>BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        /// <summary>
        /// Reads the 16-byte layout produced by Guid.ToByteArray.
        /// </summary>
        public Guid Guid()=>new(Take(16));
        /// <summary>
        /// Reinterprets the 64-bit pattern written by BinaryWriter, so NaN and infinities are
        /// refused at decode time.
        /// </summary>
        public double Double(){double result=BitConverter.Int64BitsToDouble(I64());if(!double.IsFinite(result))throw new InvalidDataException("车队数值必须有限。");return result;}
        /// <summary>
        /// The ticks are read back as UTC whatever kind the sender's DateTime had.
        /// </summary>
        public DateTime Utc()=>new(I64(),DateTimeKind.Utc);
        public Pose2D Pose()=>new(Double(),Double(),Double());
        public Twist2D Twist()=>new(Double(),Double(),Double());
        public ushort Flags(int mask){ushort result=U16();if((result&~mask)!=0)throw new InvalidDataException("未知车队标志位。");return result;}
        /// <summary>
        /// For example, a length of 5000 fails before decoding, and 3000 bytes that decode to over
        /// 1024 chars fail after it.
        /// </summary>
        public string Text(){ushort length=U16();if(length>DiagnosticTextByteLimit)throw new InvalidDataException("通信说明文本字节数超限。");string result=Utf8.GetString(Take(length));if(result.Length>DiagnosticTextLimit)throw new InvalidDataException("通信说明文本字符数超限。");return result;}
    }
}
