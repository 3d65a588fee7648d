/*
 * Wraps the native VCI library so that one device and a set of its CAN channels can be opened,
 * used to send standard data or remote frames, polled for pending frames, read in batches, and
 * then closed. Open checks its arguments, opens the device, and then initializes and starts each
 * channel in turn; if any step fails, it closes the device again. Every public member takes one
 * static lock, so calls from all instances run one at a time, and a static flag lets only one
 * instance own a device at once. Send and receive calls need Open to have succeeded and the
 * channel to be one of those opened.
 */
using System;
using System.Runtime.InteropServices;

namespace MedullaAdapter;

/// <summary>对VCI原生动态库提供的CAN收发接口进行封装。</summary>
internal sealed class CanCommunication : IDisposable
{
    /// <summary>
    /// Size of the reusable receive buffer, and the upper bound for maxFrames in Receive.
    /// </summary>
    internal const int ReceiveCapacity = 50;
    /// <summary>
    /// Static, so it is shared by all instances: it is set when any instance opens a device and
    /// cleared only when that device closes successfully, and while it is set, Open on another
    /// instance throws.
    /// </summary>
    private static bool instanceActive;
    private uint deviceType;
    private uint deviceIndex;
    /// <summary>
    /// Channels initialized by Open; EnsureOpen rejects any channel not in this list.
    /// </summary>
    private int[] channels = [];
    /// <summary>
    /// True only between a successful VCI_OpenDevice and the matching close, so CloseDevice never
    /// closes a device this instance did not open.
    /// </summary>
    private bool ownsDevice;
    private bool isOpen;
    private bool disposed;
    /// <summary>
    /// One buffer per instance, reused by every Receive; the static lock keeps concurrent Receives
    /// from overwriting it, and frames are copied out of it before returning.
    /// </summary>
    private readonly NativeCanFrame[] receiveBuffer = CreateReceiveBuffer();
    /// <summary>
    /// Static lock shared by all instances, so it also guards instanceActive.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>本机CAN设备已成功初始化并启动。</summary>
    public bool IsOpen
    {
        get { lock (Sync) { return isOpen; } }
    }

    /// <summary>打开并初始化一个USB-CAN设备；设备已由其他实例占用时会立即失败。</summary>
    /// <param name="type">设备类型</param>
    /// <param name="index">设备索引</param>
    /// <param name="channels">通道号</param>
    public void Open(int type, int index, params int[] channels)
    {
        // Validation, the already-open check and the whole native open sequence run under the
        // lock, so no other instance can open in between.
        lock (Sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (type <= 0) throw new ArgumentOutOfRangeException(nameof(type), "CAN设备类型须为正数。");
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), "CAN设备索引不得为负。");
            ArgumentNullException.ThrowIfNull(channels);
            if (channels.Length == 0) throw new ArgumentException("请指定至少一个CAN通道。", nameof(channels));

            // The copy stops later changes to the caller's array from altering the stored channel
            // list; from here on, `channels` is the copy and `this.channels` is the field.
            channels = (int[])channels.Clone();
            for (var i = 0; i < channels.Length; i++)
            {
                // 实际可用的通道由设备决定，越界通道会在VCI_InitCAN处返回失败。
                if (channels[i] is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(channels), "通道号须在0～255内；实际可用通道由设备决定。");
                // Searching only the first i entries finds an earlier equal value; for [1, 2, 1],
                // the check at i = 2 finds 1 at index 0 and throws.
                if (Array.IndexOf(channels, channels[i], 0, i) >= 0) throw new ArgumentException("CAN通道不得重复。", nameof(channels));
            }
            // A repeat Open with the same setup returns without touching the device, and channel
            // order is ignored: after Open(4, 0, 0, 1), a call to Open(4, 0, 1, 0) returns, while
            // Open(4, 0, 0) throws.
            if (isOpen)
            {
                // Equal lengths plus every requested channel being present amounts to equal sets,
                // because duplicates were rejected above.
                if (deviceType != (uint)type || deviceIndex != (uint)index || this.channels.Length != channels.Length ||
                    Array.Exists(channels, channel => Array.IndexOf(this.channels, channel) < 0)) throw new InvalidOperationException("修改CAN连接配置后须先关闭原连接。");
                return;
            }

            // Checked only after the same-instance case, since an open instance itself holds the
            // flag.
            if (instanceActive) throw new InvalidOperationException("CAN设备已由其他实例占用；若上次释放失败，请重启进程。");
            deviceType = (uint)type;
            deviceIndex = (uint)index;
            this.channels = channels;
            // The fields are stored before the native call because CloseDevice reads them.
            RequireSuccess(Native.VCI_OpenDevice(deviceType, deviceIndex, 0), "打开设备");
            // Ownership is recorded right after the device opens, so a failure in any channel step
            // below lets CloseDevice close it.
            ownsDevice = instanceActive = true;
            try
            {
                foreach (var channelIndex in this.channels)
                {
                    var config = new NativeInitConfig
                    {
                        AcceptanceMask = uint.MaxValue, // 0xffffffff：不过滤，接收全部CAN ID
                        Filter = 1,
                        Timing0 = 0x00,
                        Timing1 = 0x1C,
                        Mode = 0                        // 0:正常模式；1:只听模式(只接收，不参与总线应答); 2:自发自收模式(内部自回环，脱机测试用)
                    };
                    // Channels are initialized and started one after another; if a later channel
                    // fails, the earlier ones stay started until CloseDevice closes the whole
                    // device.
                    RequireSuccess(Native.VCI_InitCAN(deviceType, deviceIndex, (uint)channelIndex, ref config), $"初始化通道{channelIndex}");
                    RequireSuccess(Native.VCI_StartCAN(deviceType, deviceIndex, (uint)channelIndex), $"启动通道{channelIndex}");
                }
                // Set only after every channel has started, so a partial setup never reports open.
                isOpen = true;
            }
            catch (Exception exception)
            {
                // If closing also fails, both errors are reported together and instanceActive
                // stays set, so no instance can open again in this process; otherwise the original
                // exception is rethrown unchanged.
                try { CloseDevice(); } catch (Exception closeException) { throw new AggregateException("CAN初始化与释放均失败，请重启进程。", exception, closeException); }
                throw;
            }
        }
    }

    /// <summary>发送一个数据帧。返回false表示VCI未接收该帧，调用方不得将其视作已送达。</summary>
    /// <param name="channel">通道号</param>
    /// <param name="canId">CAN ID，标准帧范围：0..0x7FF</param>
    /// <param name="payload">数据帧载荷，0..8字节</param>
    /// <param name="nativeResult">VCI返回结果，1表示成功</param>
    /// <returns>true：发送成功，false：发送失败</returns>
    public bool TrySend(byte channel, uint canId, byte[] payload, out int nativeResult) =>
        TrySendFrame(channel, canId, payload, false, payload?.Length ?? 0, out nativeResult);

    /// <summary>发送单个标准远程帧。</summary>
    /// <param name="channel">通道号</param>
    /// <param name="canId">CAN ID，标准帧范围：0..0x7FF</param>
    /// <param name="responseLength">期望应答长度，0..8</param>
    /// <param name="nativeResult">VCI返回结果，1表示远程帧已被VCI库接收。</param>
    /// <returns>true：发送成功，false：发送失败</returns>
    public bool TrySendRemote(byte channel, uint canId, byte responseLength, out int nativeResult) =>
        TrySendFrame(channel, canId, [], true, responseLength, out nativeResult);

    /// <summary>查询一个已启用通道中待接收帧的数量。</summary>
    /// <param name="channel">需查询的通道号</param>
    /// <returns>通道号的待接收帧数量</returns>
    public int GetReceiveCount(byte channel)
    {
        lock (Sync)
        {
            EnsureOpen(channel);
            // An all-ones result is -1 as a signed value and marks failure.
            var count = Native.VCI_GetReceiveNum(deviceType, deviceIndex, channel);
            if (count == uint.MaxValue) throw new System.IO.IOException($"CAN通道{channel}查询接收数量失败：返回码=-1");
            // A count above int.MaxValue cannot be returned as an int, so it is rejected instead
            // of wrapping to a negative number.
            if (count > int.MaxValue) throw new System.IO.InvalidDataException($"VCI待收帧数无效：{count}。");
            return (int)count;
        }
    }

    /// <summary>从指定通道中接收最多maxFrames帧。非标准数据帧会被丢弃，故Frames的数量可能少于RawFrameCount。</summary>
    /// <param name="channel">需接收的通道号</param>
    /// <param name="maxFrames">最多接收帧数</param>
    /// <returns>接收到的标准数据帧及VCI返回结果</returns>
    public ReceiveBatch Receive(byte channel, int maxFrames = ReceiveCapacity)
    {
        lock (Sync)
        {
            EnsureOpen(channel);
            // maxFrames must fit the buffer, so it ranges from 1 to ReceiveCapacity.
            if (maxFrames is <= 0 or > ReceiveCapacity) throw new ArgumentOutOfRangeException(nameof(maxFrames));

            // A wait time of 0 is passed, so the call does not ask the library to wait for frames.
            var received = Native.VCI_Receive(deviceType, deviceIndex, channel, receiveBuffer, (uint)maxFrames, 0);
            // Keeps the raw value; all-ones becomes -1, which RawFrameCount turns into 0.
            var nativeResult = unchecked((int)received);
            // A failed read gives an empty batch with NativeResult -1 rather than an exception,
            // unlike GetReceiveCount.
            if (received == uint.MaxValue) return new ReceiveBatch([], nativeResult);
            // A count above the request would reach past the frames the library was asked to fill.
            if (received > (uint)maxFrames) throw new System.IO.InvalidDataException($"VCI接收帧数{received}超过请求数量{maxFrames}。");

            var frames = new System.Collections.Generic.List<ReceivedFrame>((int)received);
            for (var index = 0; index < (int)received; index++)
            {
                var raw = receiveBuffer[index];
                // 只接受标准数据帧(11位ID，无扩展帧、远程帧)；
                // 扩展帧、远程帧或 ID 非法的帧不得被当作合法响应处理。
                if (raw.RemoteFlag != 0 || raw.ExtendedFlag != 0 || raw.Id > 0x7FF)
                {
                    // Skipped frames still count in RawFrameCount: 5 raw frames with one extended
                    // frame give 4 Frames and a RawFrameCount of 5.
                    continue;
                }
                // This throws for the whole batch, so frames already read in this call are lost to
                // the caller.
                if (raw.Length > 8) throw new System.IO.InvalidDataException($"VCI标准帧长度无效：{raw.Length}。");
                // Exactly Length bytes go into a fresh array, because the next Receive overwrites
                // receiveBuffer.
                var frame = new byte[raw.Length];
                Array.Copy(raw.Data, frame, frame.Length);
                frames.Add(new ReceivedFrame(raw.Id, channel, frame));
            }
            return new ReceiveBatch(frames.ToArray(), nativeResult);
        }
    }

    public void Dispose()
    {
        lock (Sync)
        {
            // Second and later calls return at once.
            if (disposed) return;
            // Set before closing, so if CloseDevice throws, the instance still counts as disposed
            // and the close is not retried here.
            disposed = true;
            CloseDevice();
        }
    }

    /// <summary>
    /// length becomes the frame's length field: the payload length for data frames, or the expected
    /// response length for remote frames, whose payload is empty.
    /// </summary>
    private bool TrySendFrame(byte channel, uint canId, byte[] payload, bool remote, int length, out int nativeResult)
    {
        lock (Sync)
        {
            // The checks run in this order: disposed, open, channel enabled, ID range, null
            // payload, length; a null payload from TrySend arrives with length 0 and fails at
            // ThrowIfNull.
            EnsureOpen(channel);
            if (canId > 0x7FF) throw new ArgumentOutOfRangeException(nameof(canId));
            ArgumentNullException.ThrowIfNull(payload);
            // A negative length cannot arrive, since payload lengths are non-negative and
            // responseLength is a byte; a responseLength of 9, for example, fails here.
            if (length > 8) throw new ArgumentException("经典CAN数据不得超过8字节。", nameof(payload));

            // Data and Reserved are allocated at the sizes declared by MarshalAs, because the
            // frame is marshalled by value; unused Data bytes stay zero.
            var frame = new NativeCanFrame
            {
                Id = canId,
                RemoteFlag = remote ? (byte)1 : (byte)0,
                Length = (byte)length,
                Data = new byte[8],
                Reserved = new byte[3]
            };
            // A payload of n bytes fills Data[0..n-1]; the length check above keeps n at most 8.
            payload.CopyTo(frame.Data, 0);
            var sent = Native.VCI_Transmit(deviceType, deviceIndex, channel, ref frame, 1);
            nativeResult = unchecked((int)sent);
            // Only one frame is requested, so a return of 1 means the library accepted it; any
            // other value, including 0 or all-ones, gives false.
            return sent == 1;
        }
    }

    /// <summary>
    /// Callers hold Sync.
    /// </summary>
    private void CloseDevice()
    {
        // Cleared first, so the instance reports closed even if the native close fails.
        isOpen = false;
        if (!ownsDevice) return;
        // Cleared before the native call, so a failed close is not attempted again and
        // instanceActive stays set.
        ownsDevice = false;
        RequireSuccess(Native.VCI_CloseDevice(deviceType, deviceIndex), "关闭设备");
        // Reached only after a successful close, which frees the device for another Open.
        instanceActive = false;
    }

    /// <summary>
    /// The caller must hold Sync; every send and receive path calls this first.
    /// </summary>
    private void EnsureOpen(byte channel)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!isOpen) throw new InvalidOperationException("请先初始化CAN设备及所需通道。");
        if (Array.IndexOf(channels, channel) < 0) throw new ArgumentOutOfRangeException(nameof(channel), "该CAN通道未启用。");
    }

    private static void RequireSuccess(uint result, string action)
    {
        // Any value other than 1 throws, with the raw value shown as eight hex digits, so 0
        // appears as 0x00000000.
        if (result != 1) throw new System.IO.IOException($"VCI{action}失败，返回码=0x{result:X8}。");
    }

    private static NativeCanFrame[] CreateReceiveBuffer()
    {
        // Arrays are sized to match MarshalAs, so each element can be marshalled into and out of
        // VCI_Receive.
        var frames = new NativeCanFrame[ReceiveCapacity];
        for (var index = 0; index < frames.Length; index++)
        {
            frames[index].Data = new byte[8];
            frames[index].Reserved = new byte[3];
        }
        return frames;
    }

    public readonly struct ReceivedFrame
    {
        public uint Id { get; }
        public byte Channel { get; }
        /// <summary>
        /// Holds exactly the received length, 0 to 8 bytes; Channel is the channel passed to
        /// Receive.
        /// </summary>
        public byte[] Data { get; }
        public ReceivedFrame(uint id, byte channel, byte[] data) { Id = id; Channel = channel; Data = data; }
    }

    /// <summary>一次接收的结果；NativeResult为VCI的原始返回值。</summary>
    public readonly struct ReceiveBatch
    {
        /// <summary>
        /// Holds only standard data frames, so it may be empty while RawFrameCount is positive.
        /// </summary>
        public ReceivedFrame[] Frames { get; }
        public int NativeResult { get; }
        /// <summary>VCI返回的原始帧数，且仅在NativeResult非负时生效</summary>
        public int RawFrameCount => Math.Max(0, NativeResult);
        internal ReceiveBatch(ReceivedFrame[] frames, int nativeResult) { Frames = frames; NativeResult = nativeResult; }
    }

    private static class Native
    {
        /// <summary>
        /// Name of the shared library loaded by every import below.
        /// </summary>
        private const string Library = "libcontrolcan.so";

        /// <summary>
        /// ExactSpelling means the exported names must match exactly, with no search for suffixed
        /// variants.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern uint VCI_OpenDevice(uint type, uint index, uint reserved);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern uint VCI_CloseDevice(uint type, uint index);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern uint VCI_InitCAN(uint type, uint index, uint channel, ref NativeInitConfig config);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern uint VCI_StartCAN(uint type, uint index, uint channel);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern uint VCI_Transmit(uint type, uint index, uint channel, ref NativeCanFrame frame, uint count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern uint VCI_GetReceiveNum(uint type, uint index, uint channel);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern uint VCI_Receive(uint type, uint index, uint channel, [In, Out] NativeCanFrame[] frames, uint capacity, int waitMilliseconds);
    }

    /// <summary>
    /// Sequential layout with Pack = 4; field order and sizes must stay as declared, because these
    /// structs are copied to and from native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct NativeCanFrame
    {
        public uint Id;
        public uint Timestamp;
        public byte TimeFlag;
        public byte SendType;
        public byte RemoteFlag;
        public byte ExtendedFlag;
        public byte Length;
        /// <summary>
        /// Only the first Length bytes are meaningful.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Data;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] Reserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct NativeInitConfig
    {
        /// <summary>
        /// Left at 0 by Open.
        /// </summary>
        public uint AcceptanceCode;
        public uint AcceptanceMask;
        public uint Reserved;
        public byte Filter;
        public byte Timing0;
        public byte Timing1;
        public byte Mode; //0：正常模式 1：只听模式 2：自发自收模式
    }
}
