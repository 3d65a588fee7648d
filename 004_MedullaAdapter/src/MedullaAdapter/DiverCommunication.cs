/*
 * Drives a serial link to an MCU. The constructor opens the port and starts a background thread
 * that polls for bytes, runs them through a three-state frame parser, and passes each complete
 * frame to HandleCompleteFrame. Initialize performs the startup handshake through
 * SendAndWaitForResponse, which sends a command, resends it and times out while it waits for the
 * receive thread to signal a matching reply code. The two threads share the wait flags, expected
 * code, read failure and diagnostics under _responseGate, and Monitor.PulseAll wakes the waiter.
 * Frames of type 160 are split into data and log text and forwarded to MCUInterface notifications.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using Foundation;

namespace MedullaAdapter;

public class DiverCommunication : IDisposable
{
    private readonly SerialPort _port;

    /// <summary>
    /// Holds the latest complete frame of any type, overwritten by the receive thread; it is null
    /// until the first frame arrives.
    /// </summary>
    private byte[] _lastReceivedFrame;

    private const byte FirstHeaderByte = 187;
    private const byte SecondHeaderByte = 170;
    private const byte FrameEndByte = 238;

    private const int PayloadLengthOffset = 2;
    private const int FrameHeaderLength = 4;
    /// <summary>
    /// Seven bytes surround the payload: two header bytes, two length bytes, two CRC bytes and the
    /// tail, so a 20-byte payload makes a 27-byte frame.
    /// </summary>
    private const int FrameOverheadLength = PayloadLengthOffset + 4 + 1;
    /// <summary>
    /// Type byte at frame index 5 that marks MCU feedback; for any other frame, the reply code is
    /// read from index 6.
    /// </summary>
    private const byte McuFeedbackType = 160;
    private const int MessageTypeOffset = 5;
    private const int McuDataLengthOffset = 6;
    /// <summary>
    /// Feedback frames carry a 4-byte data length at index 6 and a 4-byte log length at index 10,
    /// with the data starting at index 14 and the log following it.
    /// </summary>
    private const int McuLogLengthOffset = 10;
    private const int McuDataOffset = 14;
    private const int HandshakeRetryIntervalMilliseconds = 1000;
    /// <summary>
    /// Allows up to five resends, one second apart, inside the overall response timeout.
    /// </summary>
    private const int HandshakeRetryLimit = 5;

    private readonly List<byte> _frameBuffer = [];
    private enum ReceiveState { WaitingForFirstHeader, WaitingForSecondHeader, ReceivingFrame }
    private ReceiveState _receiveState = ReceiveState.WaitingForFirstHeader;
    private int _payloadLength;
    private readonly Thread _receiveThread;
    private readonly object _responseGate = new();
    /// <summary>
    /// Guarded by _responseGate. _waitingForResponse allows only one pending request, and the
    /// receive thread sets _responseReceived when the expected code arrives.
    /// </summary>
    private bool _waitingForResponse, _responseReceived;
    private byte _expectedResponse;
    /// <summary>
    /// _requestGeneration is incremented for each request and sampled before each serial read.
    /// _frameGeneration keeps the sample taken when a frame's first header byte arrived, so a frame
    /// that began before the current request cannot satisfy it.
    /// </summary>
    private long _requestGeneration, _frameGeneration;
    private Exception _receiveFailure;
    private volatile HandshakePhase _activeHandshake;
    private volatile bool _stopping;

    /// <summary>
    /// Per-phase timing and traffic counters. All times are milliseconds on one clock shared by
    /// both phases of Initialize.
    /// </summary>
    internal sealed class HandshakePhase
    {
        private readonly Stopwatch _clock;
        internal long? WriteReturnedAt, MatchedAt, Duration;
        internal int ReceivedBytes, CompleteFrames;
        internal readonly SortedSet<byte> ResponseCodes;
        internal readonly List<long> RetryStartedTimes;

        public HandshakePhase(Stopwatch clock)
        {
            _clock = clock;
            ResponseCodes = [];
            RetryStartedTimes = [];
        }

        internal long Now => _clock.ElapsedMilliseconds;

        public override string ToString()
        {
            // Duration is set in the finally block of SendAndWaitForResponse, so null means the
            // phase was never reached.
            if (Duration is null) return "未开始";
            string codes = ResponseCodes.Count == 0 ? "-" : string.Join(",", ResponseCodes.Select(code => $"0x{code:X2}"));
            string retries = RetryStartedTimes.Count == 0 ? "-" : string.Join(",", RetryStartedTimes.Select(time => $"{time}ms"));
            return $"写完={FormatTime(WriteReturnedAt)} 补发={retries} 匹配={FormatTime(MatchedAt)} 耗时={Duration}ms " +
                $"接收={ReceivedBytes}B 完整帧={CompleteFrames} 应答码={codes}";
        }

        internal static string FormatTime(long? value) => value is null ? "-" : $"{value}ms";
    }

    private readonly MCUInterface<DiverCartDefinition> _interface;

    public DiverCommunication(string name, int baudRate)
    {
        _interface = new MCUInterface<DiverCartDefinition>();
        _port = new SerialPort
        {
            PortName = name,
            BaudRate = baudRate,
            Parity = Parity.None,
            DataBits = 8,
            StopBits = StopBits.One,
            Handshake = Handshake.None,
            WriteTimeout = 2000,
            ReadTimeout = HandshakeRetryIntervalMilliseconds,
        };
        Console.WriteLine($"[DIVER] 正在打开串口：{name}，波特率{baudRate}");
        // If Open fails, the port is disposed and the exception rethrown, so no receive thread is
        // started.
        try { _port.Open(); }
        catch { _port.Dispose(); throw; }
        _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "DIVER receive" };
        _receiveThread.Start();
    }

    public void Initialize()
    {
        Stopwatch clock = Stopwatch.StartNew();
        HandshakePhase reset = new(clock), config = new(clock);
        string summaryPhase = "复位", summaryResult = "成功";
        try
        {
            // Assigning summaryPhase inside the argument list records the phase before the call
            // runs, so the catch block names the step that failed. Reset expects reply code 0x02
            // and config expects 0x04.
            SendAndWaitForResponse(new ControlPack(0x81).GetPack(), 0x02, summaryPhase = "复位", diagnostics: reset);
            byte[] heartbeat = new HeartBeatPack(0x02, 0).GetPack();
            summaryPhase = "心跳";
            // The heartbeat is written once, without waiting for any reply.
            SendMessage(heartbeat);
            SendAndWaitForResponse(new SetConfigPack(
                can1BaudRate: 500000,
                can2BaudRate: 500000,
                modbus0BaudRate: 9600,
                modbus1BaudRate: 9600,
                modbus2BaudRate: 9600,
                serialBaudRate: 9600,
                upperSize: 1024,
                lowerSize: 1024
            ).GetPack(), 0x04, summaryPhase = "配置", diagnostics: config);
        }
        catch (Exception ex)
        {
            summaryResult = summaryPhase + (ex is TimeoutException ? "超时" : "失败");
            throw;
        }
        finally
        {
            // Logged in finally so the summary appears on success, timeout and failure alike.
            Console.WriteLine($"[DIVER] 启动握手摘要 {_port.PortName} {summaryResult}（首发写完、开始补发和匹配为握手开始后的时刻） " +
                $"复位[{reset}] 配置[{config}]");
        }
    }

    internal void SendAndWaitForResponse(byte[] command, byte expected, string phase, int timeoutMilliseconds = 10000, HandshakePhase diagnostics = null)
    {
        // The wait state is armed under the lock before the first write, so a reply arriving
        // during SendMessage is still matched. A second concurrent caller gets
        // InvalidOperationException.
        lock (_responseGate)
        {
            if (_stopping) throw new ObjectDisposedException(nameof(DiverCommunication));
            if (_waitingForResponse) throw new InvalidOperationException("已有初始化命令等待应答。");
            _expectedResponse = expected;
            // From here on, a frame whose first byte came from a read that sampled the older
            // counter value cannot match.
            Interlocked.Increment(ref _requestGeneration);
            _responseReceived = false;
            _receiveFailure = null;
            _activeHandshake = diagnostics;
            _waitingForResponse = true;
        }
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            SendMessage(command);
            if (diagnostics is not null) diagnostics.WriteReturnedAt = diagnostics.Now;
            long nextRetry = HandshakeRetryIntervalMilliseconds;
            int retryCount = 0;
            while (true)
            {
                lock (_responseGate)
                {
                    if (_responseReceived) return;
                    if (_stopping) throw new ObjectDisposedException(nameof(DiverCommunication));
                    if (_receiveFailure is not null)
                        throw new IOException($"MCU{phase}等待期间串口读取失败。", _receiveFailure);
                    long elapsed = clock.ElapsedMilliseconds;
                    if (elapsed >= timeoutMilliseconds)
                        throw new TimeoutException($"MCU{phase}应答超时：{timeoutMilliseconds}ms内未收到0x{expected:X2}，串口{_port.PortName}。");
                    // Worked timing with the 10000 ms default: the first send is at 0, resends
                    // follow near 1000, 2000, 3000, 4000 and 5000 ms, then one wait runs until
                    // 10000 ms and throws TimeoutException. Each nextRetry is counted from the
                    // moment that resend is decided.
                    long nextRequest = retryCount < HandshakeRetryLimit
                        ? Math.Min(nextRetry, timeoutMilliseconds)
                        : timeoutMilliseconds;
                    long waitMilliseconds = nextRequest - elapsed;
                    if (waitMilliseconds > 0)
                    {
                        // Wait releases the lock and returns early when the receive thread or
                        // Dispose pulses; the loop then rechecks every condition.
                        Monitor.Wait(_responseGate, (int)waitMilliseconds);
                        continue;
                    }
                    retryCount++;
                    nextRetry = elapsed + HandshakeRetryIntervalMilliseconds;
                    if (diagnostics is not null) diagnostics.RetryStartedTimes.Add(diagnostics.Now);
                }
                // The resend runs outside the lock because a write can block up to the 2000 ms
                // WriteTimeout, which would otherwise stall matching on the receive thread.
                SendMessage(command);
            }
        }
        finally
        {
            lock (_responseGate)
            {
                // Clearing the flags in finally frees the slot for the next request whether this
                // one returned, timed out or threw.
                if (diagnostics is not null) diagnostics.Duration = clock.ElapsedMilliseconds;
                _activeHandshake = null;
                _waitingForResponse = false;
            }
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // 停止接收线程
        _stopping = true;
        // Pulsing wakes a waiting SendAndWaitForResponse, which then throws
        // ObjectDisposedException.
        lock (_responseGate) { Monitor.PulseAll(_responseGate); }
        // Disposing the port makes a pending read fail, and ReceiveLoop then sees _stopping and
        // returns. The join is bounded at one second and is skipped on the receive thread itself,
        // which cannot wait for itself.
        try { _port.Dispose(); }
        finally { if (!ReferenceEquals(_receiveThread, Thread.CurrentThread)) _receiveThread?.Join(HandshakeRetryIntervalMilliseconds); }
    }

    /// <summary>
    /// 发送消息
    /// </summary>
    /// <param name="data">消息内容</param>
    public void SendMessage(byte[] data)
    {
        _port.Write(data, 0, data.Length);
    }

    /// <summary>
    /// 获取接收到的消息
    /// </summary>
    /// <returns>接收到的消息数组</returns>
    public byte[] GetMessage()
    {
        return _lastReceivedFrame;
    }

    /// <summary>
    /// 接收处理循环
    /// </summary>
    private void ReceiveLoop()
    {
        while (!_stopping)
        {
            Thread.Sleep(McuLogLengthOffset);

            try
            {
                int available = _port.BytesToRead;
                if (available > 0)
                {
                    byte[] buffer = new byte[available];
                    // Sampled before Read, so the bytes are tagged with a generation no newer than
                    // the request they might answer.
                    long generation = Volatile.Read(ref _requestGeneration);
                    int receivedCount = _port.Read(buffer, 0, available);
                    // The lock-free precheck skips locking when no handshake is running. Bytes are
                    // counted only while the sampled generation is still current.
                    if (_activeHandshake is not null)
                    {
                        lock (_responseGate)
                            if (generation == _requestGeneration && _activeHandshake is { } active)
                                active.ReceivedBytes += receivedCount;
                    }
                    ProcessReceivedBytes(buffer, receivedCount, generation);
                }
            }
            catch (Exception ex)
            {
                // Other read errors are stored and pulsed to any waiting request, which rethrows
                // them as IOException; the loop then keeps polling.
                if (_stopping) return;
                lock (_responseGate)
                {
                    _receiveFailure = ex;
                    Monitor.PulseAll(_responseGate);
                }
                Chronicle.Error(ex.ToString(), "DIVER");
            }
        }
    }

    /// <summary>
    /// 处理接收到的字节
    /// </summary>
    /// <param name="buffer">数据缓冲区</param>
    /// <param name="count">有效数据个数</param>
    private void ProcessReceivedBytes(byte[] buffer, int count, long generation)
    {
        for (int i = 0; i < count; i++)
        {
            byte receivedByte = buffer[i];

            // 帧结构解析：0xBB 0xAA [LEN] [type] [message_data]...[CRC] 0xEE
            // 先判断帧头是否匹配
            switch (_receiveState)
            {
                case ReceiveState.WaitingForFirstHeader:
                    _frameBuffer.Clear(); //半包则清除缓冲区，防止冲掉新的包头

                    // 寻找第一帧头
                    if (receivedByte == FirstHeaderByte)
                    {
                        _frameGeneration = generation;
                        _frameBuffer.Add(receivedByte);
                        _receiveState = ReceiveState.WaitingForSecondHeader;
                    }
                    break;

                case ReceiveState.WaitingForSecondHeader:
                    // 寻找第二帧头
                    if (receivedByte == SecondHeaderByte)
                    {
                        _frameBuffer.Add(receivedByte);
                        _receiveState = ReceiveState.ReceivingFrame;
                    }
                    else
                    {
                        _receiveState = ReceiveState.WaitingForFirstHeader;
                    }
                    break;

                case ReceiveState.ReceivingFrame:
                    // Until the fourth byte, the completeness check below compares against the
                    // previous frame's length, which cannot match because every frame is at least
                    // 7 bytes.
                    _frameBuffer.Add(receivedByte);

                    // 如果收够了包头和数据长度
                    if (_frameBuffer.Count == FrameHeaderLength)
                    {
                        // 获取数据长度（2字节小端序）
                        _payloadLength = _frameBuffer[PayloadLengthOffset] | (_frameBuffer[PayloadLengthOffset + 1] << 8);
                    }

                    // 检查是否收到完整帧
                    if (_frameBuffer.Count == _payloadLength + FrameOverheadLength)
                    {
                        // The state resets whether or not the tail is valid, so the next byte
                        // starts a new header search. For example, length bytes 0x03 0x00 complete
                        // the frame at its tenth byte.
                        _receiveState = ReceiveState.WaitingForFirstHeader;

                        // 验证帧尾
                        if (receivedByte == FrameEndByte)
                        {
                            // Errors are logged here so that one bad frame does not stop parsing
                            // of the rest of the buffer.
                            try { HandleCompleteFrame(_frameBuffer.ToArray(), generation); }
                            catch (Exception ex) { Chronicle.Error(ex.ToString(), "DIVER"); }
                        }
                        else
                        {
                            Chronicle.Warn($"MCU帧尾错误：应为0x{FrameEndByte:X2}，实际为0x{receivedByte:X2}", "DIVER");
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Runs on the receive thread. A frame counts as a reply when it is at least 10 bytes long and
    /// is not feedback. It satisfies the wait when its code at index 6 equals the expected code and
    /// its header was read in the current generation.
    /// </summary>
    private void HandleCompleteFrame(byte[] frame, long readGeneration)
    {
        _lastReceivedFrame = frame;
        lock (_responseGate)
        {
            if (_waitingForResponse)
            {
                bool response = frame.Length >= McuLogLengthOffset && frame[MessageTypeOffset] != McuFeedbackType;
                var active = _activeHandshake;
                if (active is not null && readGeneration == _requestGeneration)
                {
                    active.CompleteFrames++;
                    if (response) active.ResponseCodes.Add(frame[McuDataLengthOffset]);
                }
                if (response && _frameGeneration == _requestGeneration
                    && frame[McuDataLengthOffset] == _expectedResponse)
                {
                    // MatchedAt keeps the time of the first match only; a later duplicate still
                    // pulses.
                    if (active is not null && !_responseReceived) active.MatchedAt = active.Now;
                    _responseReceived = true;
                    Monitor.PulseAll(_responseGate);
                }
            }
        }
        if (frame[MessageTypeOffset] == McuFeedbackType) HandleMcuFeedback(frame);
    }

    /// <summary>
    /// 处理MCU反馈消息
    /// </summary>
    /// <param name="frame">完整帧数据</param>
    private void HandleMcuFeedback(byte[] frame)
    {
        if (frame.Length < McuDataOffset)
        {
            Chronicle.Warn($"MCU反馈帧过短：{frame.Length}字节", "DIVER");
            return;
        }

        // 提取数据长度和索引
        uint dataLength = BitConverter.ToUInt32(frame, McuDataLengthOffset);
        // The data length must fit in the bytes after index 14, and the trailing CRC and tail
        // count toward that room: a 30-byte frame allows at most 16.
        if (dataLength > (uint)(frame.Length - McuDataOffset))
        {
            Chronicle.Warn($"MCU反馈数据长度无效：{dataLength}，帧长{frame.Length}", "DIVER");
            return;
        }

        byte[] receivedData = new byte[dataLength];
        Array.Copy(frame, McuDataOffset, receivedData, 0, (int)dataLength);

        // 通知MCU数据接收完成
        MCUInterface<DiverCartDefinition>.NotifyLowerData("default", receivedData);

        // 处理打印数据
        HandleMcuLog(frame);
    }


    /// <summary>
    /// 处理MCU日志
    /// </summary>
    /// <param name="frame">完整帧数据</param>
    private void HandleMcuLog(byte[] frame)
    {
        // 提取日志长度
        int logLength = BitConverter.ToInt32(frame, McuLogLengthOffset);
        // Both lengths are reread as signed values. Widening to long keeps the bounds sum from
        // overflowing for large values.
        int dataLength = BitConverter.ToInt32(frame, McuDataLengthOffset);

        if (logLength == 0) return;

        if (logLength < 0 || dataLength < 0 || (long)McuDataOffset + dataLength + logLength > frame.Length)
        {
            Chronicle.Warn($"MCU日志长度无效：{logLength}，数据长度{dataLength}，帧长{frame.Length}", "DIVER");
            return;
        }

        byte[] logData = new byte[logLength];

        // 提取日志内容
        Array.Copy(frame, McuDataOffset + dataLength, logData, 0, logData.Length);
        string logText = Encoding.ASCII.GetString(logData);

        // 处理多行日志
        string[] lines = logText.Split(["\r\n", "\n"], StringSplitOptions.None);
        foreach (string line in lines)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                MCUInterface<DiverCartDefinition>.NotifyPrint("default", line);
            }
        }
    }
}
