/*
 * Wraps one SerialPort opened with the given line settings and no handshake, offering open, timed
 * reads and writes, and discarding of input. Open must be called before Receive or Send. Each
 * Receive or Send sets the port's timeout just before the call, so the value lasts until the next
 * call of the same kind.
 */
using System;
using System.IO.Ports;

namespace MedullaAdapter;

/// <summary>封装串行端口的收发。</summary>
internal sealed class SerialCommunication : IDisposable
{
    private readonly SerialPort port;

    /// <param name="portName">串口设备名</param>
    /// <param name="baudRate">波特率</param>
    /// <param name="parity">校验位</param>
    /// <param name="dataBits">数据位</param>
    /// <param name="stopBits">停止位</param>
    public SerialCommunication(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
    {
        // Constructing does not open the port.
        port = new SerialPort(portName, baudRate, parity, dataBits, stopBits) { Handshake = Handshake.None };
    }

    public string PortName => port.PortName;
    public bool IsOpen => port.IsOpen;
    public int BytesToRead => port.BytesToRead;

    public void Open() => port.Open();

    /// <summary>接收</summary>
    /// <param name="buffer">接收缓冲区</param>
    /// <param name="offset">接收缓冲区偏移位置</param>
    /// <param name="count">最多接收的字节数</param>
    /// <param name="timeoutMilliseconds">接收超时时间</param>
    /// <returns>实际读取的字节数</returns>
    public int Receive(byte[] buffer, int offset, int count, int timeoutMilliseconds)
    {
        port.ReadTimeout = timeoutMilliseconds;
        // Returns as soon as some bytes are available, possibly fewer than count; SerialPort
        // throws TimeoutException if none arrive in time.
        return port.Read(buffer, offset, count);
    }

    /// <summary>发送</summary>
    /// <param name="buffer">发送缓冲区</param>
    /// <param name="offset">发送缓冲区偏移位置</param>
    /// <param name="count">发送的字节数</param>
    /// <param name="timeoutMilliseconds">发送超时时间</param>
    public void Send(byte[] buffer, int offset, int count, int timeoutMilliseconds)
    {
        port.WriteTimeout = timeoutMilliseconds;
        // SerialPort throws TimeoutException if writing takes longer than the timeout.
        port.Write(buffer, offset, count);
    }

    /// <summary>
    /// Drops bytes that were received but not yet read.
    /// </summary>
    public void DiscardInBuffer() => port.DiscardInBuffer();
    public void Dispose() => port.Dispose();
}
