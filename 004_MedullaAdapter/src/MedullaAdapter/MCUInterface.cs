/*
 * Loads programs for marked logic types, downloads them to the MCU, and then services the MCU's
 * lower-IO packets. Start reads each type's binary and JSON field map and checks every mapped
 * field against the cart type. It then registers one LogicInfo per device URL in mcu_logics and
 * sends the programs chunk by chunk. NotifyLowerData looks up that LogicInfo, decodes
 * id/type/value records into the cart's fields by reflection, and records steering, motor, sonar
 * and startup feedback. It answers each packet with a full field snapshot built by
 * EncodeUpperData. Packets for a URL that Start has not registered are only logged as warnings.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CartActivator;
using Foundation;
using Newtonsoft.Json;

namespace MedullaAdapter;

public class MCUInterface<T> : CartActivator.LadderLogic<T> where T : DiverCartDefinition
{
    /// <summary>
    /// Serializes Start, so the emptiness check on mcu_logics and the registration that follows
    /// cannot interleave between two callers.
    /// </summary>
    private static readonly object _startupGate = new();

    /// <summary>
    /// Each chunk carries the total program length, its offset and its own length. A 2500-byte
    /// program goes out as chunks at offsets 0 (1024 bytes), 1024 (1024) and 2048 (452), followed
    /// by ControlPack(1). Messages go through _activeCart, which Start assigns before calling this.
    /// </summary>
    public static void SetMCUProgram(string mcu_device_url, byte[] program)
    {
        const int ProgramChunkSize = 1024;
        // 将程序分块发送
        for (int i = 0; i < program.Length; i += ProgramChunkSize)
        {
            // 计算当前块的实际长度
            int currentChunkLen = Math.Min(ProgramChunkSize, program.Length - i);

            // 创建包含程序头的数据包
            byte[] currentChunk = new byte[currentChunkLen];
            Array.Copy(program, i, currentChunk, 0, currentChunkLen);

            byte[] currentBuffer = new DownloadCodePack(program.Length, i, currentChunkLen, currentChunk).GetPack();

            _activeCart.Embedded.SendMessage(currentBuffer);

            // There is a 50 ms pause after every chunk, so download time grows with size: three
            // chunks add about 150 ms before the start command.
            Thread.Sleep(50);
        }

        // The start command is sent only after the last chunk has gone out.
        byte[] startupBuffer = new ControlPack(1).GetPack();
        _activeCart.Embedded.SendMessage(startupBuffer);
    }

    public static void SendUpperData(string mcu_device_url, byte[] data)
    {
        SendUpperData(_activeCart, data);
    }

    /// <summary>
    /// The payload is wrapped together with its length into an UpperIOPack before it goes to this
    /// cart's embedded link.
    /// </summary>
    private static void SendUpperData(T cart, byte[] data)
    {
        byte[] buffer = new UpperIOPack(data, data.Length).GetPack();

        cart.Embedded.SendMessage(buffer);
    }
    public static void NotifyPrint(string mcu_device_url, string message)
    {
        Chronicle.Log($"{mcu_device_url}: {message}", "DIVER-MCU");
    }


    /// <summary>
    /// Packet layout: an int32 sequence number, then records until the buffer ends. Each record is
    /// an int16 field id, a type id byte, and a value encoded as ReadFieldValue expects for that
    /// type id.
    /// </summary>
    public static void NotifyLowerData(string mcu_device_url, byte[] lowerIOData)
    {
        // Both clocks are read before parsing, so all feedback from this packet is stamped with
        // its arrival time rather than the parse time.
        long observedMonotonic = Stopwatch.GetTimestamp();
        long observedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using MemoryStream stream = new(lowerIOData);
        using BinaryReader reader = new(stream);

        // 获取 cart
        if (mcu_logics.TryGetValue(mcu_device_url, out var logic))
        {
            // Start's rollback clears active under this same lock. A packet that races with a
            // failed Start is therefore dropped instead of writing to a cart being torn down.
            lock (logic.gate)
            {
                if (!logic.active) return;
                var cart = logic.cart;
                bool parsedPacket = false;
                try
                {
                    // A packet too short for any read throws EndOfStreamException, which the catch
                    // below records as a parse error.
                    int packetSequence = reader.ReadInt32();
                    // The masks start at zero for every packet, so a bit is set only for fields
                    // present in this packet.
                    int steeringMask = 0;
                    int feedbackMask = 0;
                    int gaSonarMask = 0;
                    int gaSonar123 = 0;
                    int gaSonar456 = 0;
                    int ultrasonicRxSequence = 0;

                    // The flag is read once, so the whole packet uses one decision even if it
                    // changes while parsing.
                    bool recordStartupDriverFeedback = cart.WatchingStartupDriverFeedback;
                    StartupDriverFeedback startupDriverFeedback = default;

                    while (stream.Position < lowerIOData.Length)
                    {
                        short id = reader.ReadInt16();
                        // An unknown id or a mismatched type id throws, which stops the packet
                        // before any reply is sent.
                        if (id < 0 || id >= logic.fields.Length) throw new Exception($"invalid Cartfield id!");

                        var cartField = logic.fields[id];
                        byte typeid = reader.ReadByte();
                        if (cartField.typeid != typeid) throw new Exception($"??? typeid not match for {cartField.field}({id}), expected {cartField.typeid} got {typeid}");
                        object value = ReadFieldValue(reader, cartField.typeid);
                        // Values of fields marked AsUpperIO are still read, which keeps the stream
                        // aligned, but they are not written into the cart.
                        if (cartField.isUpper)
                        {
                        }
                        else
                        {
                            cartField.fi.SetValue(cart, value);
                            feedbackMask |= DiverCartDefinition.MotorFeedbackFieldMask(cartField.field);
                            if (recordStartupDriverFeedback) startupDriverFeedback.Add(cartField.field, value);
                            switch (cartField.field)
                            {
                                // The four steering sequence fields set bits 1, 2, 4 and 8. A
                                // packet with left front and right rear gives steeringMask 1 | 8 =
                                // 9.
                                case "ActualThLeftFrontSequence":
                                    steeringMask |= 1;
                                    break;
                                case "ActualThLeftRearSequence":
                                    steeringMask |= 2;
                                    break;
                                case "ActualThRightFrontSequence":
                                    steeringMask |= 4;
                                    break;
                                case "ActualThRightRearSequence":
                                    steeringMask |= 8;
                                    break;
                                case "GaReviewSonarRaw123":
                                    // The unboxing cast holds because Start only accepts this
                                    // field if its host type matches its type id.
                                    gaSonar123 = (int)value;
                                    gaSonarMask |= 1;
                                    break;
                                case "GaReviewSonarRaw456":
                                    gaSonar456 = (int)value;
                                    gaSonarMask |= 2;
                                    break;
                                case "UltrasonicRxSequence":
                                    ultrasonicRxSequence = (int)value;
                                    break;
                            }
                        }
                    }
                    // This is set before recording, so an exception thrown after parsing is logged
                    // with a null error instead of as a parse failure.
                    parsedPacket = true;
                    cart.RecordSteeringFeedback(steeringMask, observedMonotonic);
                    double monotonicSeconds = (double)observedMonotonic /
                        Stopwatch.Frequency;
                    cart.RecordMotorFeedback(feedbackMask, monotonicSeconds);
                    // Sonar is recorded only when both raw halves arrived in the same packet, that
                    // is when both bits (1 | 2 = 3) are set.
                    if (gaSonarMask == 3) RecordGaReviewSonar(
                        logic, ultrasonicRxSequence, gaSonar123, gaSonar456,
                        observedUnixMs);
                    if (recordStartupDriverFeedback)
                        cart.RecordStartupDriverFeedback(
                            packetSequence, startupDriverFeedback, monotonicSeconds);

                    byte[] upperData;
                    // ArmCommandGate is held only while the fields are snapshotted; the send
                    // happens outside it.
                    lock (cart.ArmCommandGate)
                    {
                        upperData = EncodeUpperData(logic);
                    }
                    SendUpperData(cart, upperData);
                    cart.RecordDiagnosticPacket(observedMonotonic, lowerIOData, null);
                }
                catch (Exception ex)
                {
                    // Parse failures are stored with their message and later failures with null;
                    // the exception is rethrown either way.
                    cart.RecordDiagnosticPacket(
                        observedMonotonic, lowerIOData,
                        parsedPacket ? null : ex.Message);
                    throw;
                }
            }
        }
        else
        {
            // Nothing is decoded or sent back for an unregistered URL.
            Chronicle.Warn($"{mcu_device_url} received lowerIOData but not registered", "DIVER");
        }
    }

    /// <summary>
    /// One entry of a JSON field map; its position in the array is the id used on the wire. Start
    /// fills fi and isUpper after deserializing.
    /// </summary>
    private class PField
    {
        public int typeid = 0;
        public string field = null!;
        public int offset = 0;

        public FieldInfo fi = null!;
        public bool isUpper = false;
    }

    /// <summary>
    /// Per-device state shared by NotifyLowerData, RecordGaReviewSonar and EncodeUpperData.
    /// iterations numbers replies, sonarSequence is the last accepted sonar sequence, and active is
    /// cleared when Start rolls back.
    /// </summary>
    private class LogicInfo
    {
        public T cart = null!;
        public string name = null!;
        public PField[] fields = null!;
        public int iterations = 0;
        public int sonarSequence;
        public int sonarToken;
        public readonly object gate = new();
        public bool active = true;
    }
    /// <summary>
    /// Keyed by device URL. Entries are removed only on a failed Start, so after a successful Start
    /// the dictionary stays non-empty.
    /// </summary>
    private static ConcurrentDictionary<string, LogicInfo> mcu_logics = new();

    /// <summary>
    /// A sample is accepted only if the top byte of each raw word equals the low byte of sequence.
    /// For sequence 0x105 the tailMark is 0x05000000, so 0x05ABCDEF passes and 0x06ABCDEF fails. A
    /// zero sequence is always rejected.
    /// </summary>
    private static void RecordGaReviewSonar(
        LogicInfo logic, int sequence, int raw123, int raw456,
        long observedUnixMs)
    {
        int tailMark = sequence << 24;
        if (sequence == 0 || ((raw123 ^ tailMark) >> 24) != 0 ||
            ((raw456 ^ tailMark) >> 24) != 0) return;

        int previous = logic.sonarSequence;
        // Unsigned wraparound lets only forward steps through. With previous 10, sequence 9 gives
        // delta 0xFFFFFFFF and is dropped; a repeat gives 0 and is dropped.
        uint delta = (uint)(sequence - previous);
        if (previous != 0 && (delta == 0 || delta >= 0x80000000u)) return;
        logic.sonarSequence = sequence;
        // The first accepted sample only primes the sequence and is not published.
        if (previous == 0) return;

        // The token cycles through 1..0xFFFF and never returns to 0, so published words are never
        // zero. Start sets them to zero to mean no sample.
        if (++logic.sonarToken > 0xffff) logic.sonarToken = 1;
        long packetToken = (long)logic.sonarToken << 48;
        // Bits 0-23 hold raw123's low 24 bits, bits 24-47 hold raw456's, and bits 48-63 hold the
        // token.
        long data = (raw123 & 0x00ffffff) | (((long)raw456 & 0x00ffffff) << 24);
        long time = observedUnixMs & 0x0000ffffffffffff;
        // The two exchanges are separate, so a reader pairs data with time by comparing their top
        // 16 bits.
        Interlocked.Exchange(ref logic.cart.GaReviewSonarData,
            packetToken | data);
        Interlocked.Exchange(ref logic.cart.GaReviewSonarTime,
            packetToken | time);
    }

    /// <summary>
    /// Type ids 0 to 8 follow the same table that Start validates and EncodeUpperData writes; any
    /// other id throws.
    /// </summary>
    private static object ReadFieldValue(BinaryReader reader, int typeId)
    {
        return typeId switch
        {
            0 => reader.ReadBoolean(),
            1 => reader.ReadByte(),
            2 => reader.ReadSByte(),
            3 => reader.ReadChar(),
            4 => reader.ReadInt16(),
            5 => reader.ReadUInt16(),
            6 => reader.ReadInt32(),
            7 => reader.ReadUInt32(),
            8 => reader.ReadSingle(),
            _ => throw new Exception($"Unsupported type ID: {typeId}"),
        };
    }

    /// <summary>
    /// The reply mirrors the lower layout: an int32 counter, then every mapped field, upper and
    /// lower alike, in id order.
    /// </summary>
    private static byte[] EncodeUpperData(LogicInfo logic)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        // Post-increment means the first reply carries 0.
        writer.Write(logic.iterations++);
        for (int i = 0; i < logic.fields.Length; i++)
        {
            PField cartField = logic.fields[i];
            writer.Write((short)i);
            writer.Write((byte)cartField.typeid);
            // The unboxing casts below hold because Start required each host field's type to match
            // its type id.
            var v = cartField.fi.GetValue(logic.cart);
            switch (cartField.typeid)
            {
                case 0: writer.Write((bool)v); break;
                case 1: writer.Write((byte)v); break;
                case 2: writer.Write((sbyte)v); break;
                case 3: writer.Write((char)v); break;
                case 4: writer.Write((short)v); break;
                case 5: writer.Write((ushort)v); break;
                case 6: writer.Write((int)v); break;
                case 7: writer.Write((uint)v); break;
                case 8: writer.Write((float)v); break;
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Does nothing; all work is done by the static methods, driven by incoming packets.
    /// </summary>
    public override void Operation(int iteration)
    {

    }
    public static void Start(T cart)
    {
        lock (_startupGate)
        {
        // Once registration has succeeded, any later Start throws.
        if (!mcu_logics.IsEmpty)
            throw new InvalidOperationException("MCU逻辑已注册，不能重复下载启动。");

        Dictionary<string, (byte[] code, LogicInfo info)> startupPrograms = new();
        // Types are found in T's assembly, but their resources are read from the executing
        // assembly under the exact names "<TypeName>.bin" and "<TypeName>.bin.json".
        foreach (Type t in typeof(T).Assembly.GetTypes().Where(p => p.GetCustomAttribute<LogicRunOnMCUAttribute>() != null))
        {
            LogicRunOnMCUAttribute info = t.GetCustomAttribute<LogicRunOnMCUAttribute>()!;
            byte[] bin = ReadEmbeddedResource($"{t.Name}.bin");
            string json = Encoding.UTF8.GetString(ReadEmbeddedResource($"{t.Name}.bin.json"));
            PField[] fds = JsonConvert.DeserializeObject<PField[]>(json)
                ?? throw new InvalidDataException($"MCU字段映射为空：{t.Name}.bin.json");

            // Every field is validated before any shared state changes. A missing field, an
            // unknown type id or a type mismatch aborts Start with nothing registered.
            foreach (PField f in fds)
            {
                f.fi = typeof(T).GetField(f.field)
                    ?? throw new InvalidDataException($"MCU字段在宿主中不存在：{f.field}");
                Type wireType = f.typeid switch
                {
                    0 => typeof(bool),
                    1 => typeof(byte),
                    2 => typeof(sbyte),
                    3 => typeof(char),
                    4 => typeof(short),
                    5 => typeof(ushort),
                    6 => typeof(int),
                    7 => typeof(uint),
                    8 => typeof(float),
                    _ => throw new InvalidDataException($"MCU字段类型码无效：{f.field}，{f.typeid}"),
                };
                if (f.fi.FieldType != wireType)
                    throw new InvalidDataException(
                        $"MCU字段类型不匹配：{f.field}，映射为{wireType.Name}，宿主为{f.fi.FieldType.Name}");
                f.isUpper = f.fi.IsDefined(typeof(AsUpperIO));
            }
            // A second type naming the same mcu_url makes Add throw, also before any state
            // changes.
            startupPrograms.Add(info.mcu_url, (bin, new LogicInfo
            {
                fields = fds,
                name = t.Name,
                cart = cart
            }));
        }

        // The feedback state and both sonar words are cleared before any packet can reach this
        // cart.
        _activeCart = cart;
        _activeCart.ResetSteeringFeedback();
        _activeCart.ResetMotorFeedback();
        Interlocked.Exchange(ref cart.GaReviewSonarData, 0);
        Interlocked.Exchange(ref cart.GaReviewSonarTime, 0);
        try
        {
            // All devices are registered before any download starts, so packets arriving during
            // download already find their logic.
            foreach (var (mcu_device_url, logic) in startupPrograms)
                mcu_logics[mcu_device_url] = logic.info;
            foreach (var (mcu_device_url, logic) in startupPrograms)
                SetMCUProgram(mcu_device_url, logic.code);
            _activeCart.BeginStartupDriverRecovery(
                (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
        }
        catch
        {
            // Each entry is deactivated under its gate, so a packet being handled either finishes
            // first or sees active false.
            foreach (var mcu_device_url in startupPrograms.Keys)
            {
                if (mcu_logics.TryRemove(mcu_device_url, out var logic))
                    lock (logic.gate) logic.active = false;
            }
            Interlocked.Exchange(ref cart.GaReviewSonarData, 0);
            Interlocked.Exchange(ref cart.GaReviewSonarTime, 0);
            _activeCart = null!;
            throw;
        }
        }
    }

    /// <summary>
    /// Set by Start and cleared by its rollback. SetMCUProgram and the public SendUpperData send
    /// through it.
    /// </summary>
    private static T _activeCart = null!;

    /// <summary>
    /// A resource name that is not in the manifest throws FileNotFoundException, naming the
    /// resource.
    /// </summary>
    private static byte[] ReadEmbeddedResource(string resourceName)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException($"MCU资源缺失：{resourceName}", resourceName);
        using var mem = new MemoryStream();
        s.CopyTo(mem);
        return mem.ToArray();
    }
}
