/*
 * Speaks Modbus TCP over one TcpClient: ConnectAsync opens the connection, ReadInputBitsAsync
 * reads 16 bits from address 0, and WriteMultipleCoilsAsync writes 16 bits starting at address
 * 0x40. Both go through ExchangeAsync, which frames the request with an MBAP header, sends it, and
 * then reads and checks the reply's header and body. ConnectAsync must succeed before any
 * exchange, and exchanges must not overlap, because each one reads the next reply on the stream.
 * Disconnect drops the client so that a later ConnectAsync can open a new one.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MedullaAdapter;

/// <summary>按Modbus TCP读写IO控制板的16路输入与16路输出。</summary>
internal sealed class NetworkIoModbusProtocol : IDisposable
{
    private TcpClient _client;
    /// <summary>
    /// Incremented before each request; the reply must carry the same value.
    /// </summary>
    private ushort _transactionId;

    internal bool HasClient => _client != null;

    internal async Task ConnectAsync(string address, int port, CancellationToken token)
    {
        // Does nothing while a client exists.
        if (_client != null) return;

        TcpClient client = new();
        try
        {
            // Disables Nagle's algorithm, so short requests are sent without delay.
            client.NoDelay = true;
            // IPAddress.Parse accepts only a literal address, not a host name.
            await client.ConnectAsync(IPAddress.Parse(address), port, token)
                        .ConfigureAwait(false);
            // Stored only after connecting, so a failed attempt leaves HasClient false.
            _client = client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    internal async Task<ushort> ReadInputBitsAsync(byte unitId, CancellationToken token)
    {
        // PDU: function 0x01, start address 0, quantity 16; a valid reply is the function, a byte
        // count of 2 and two data bytes.
        var inputs = await ExchangeAsync(unitId, [0x01, 0x00, 0x00, 0x00, 0x10], token)
            .ConfigureAwait(false);
        if (inputs.Length != 4 || inputs[1] != 0x02)
            throw new InvalidDataException("读取16路输入的应答长度不正确。");
        // Modbus packs the first point into the low bit of the first byte, so a little-endian read
        // makes bit n of the result equal point n.
        return BinaryPrimitives.ReadUInt16LittleEndian(inputs.AsSpan(2, 2));
    }

    internal async Task WriteMultipleCoilsAsync(byte unitId, ushort bits, CancellationToken token)
    {
        // Function 0x0F, start 0x0040, quantity 16, byte count 2, then the low byte first: bits
        // 0x0105 are sent as 0x05, 0x01, setting addresses 0x40, 0x42 and 0x48.
        var outputs = await ExchangeAsync(
            unitId,
            [0x0F, 0x00, 0x40, 0x00, 0x10, 0x02, (byte)bits, (byte)(bits >> 8)],
            token).ConfigureAwait(false);
        // The reply echoes the function, start address and quantity, and each is checked.
        if (outputs.Length != 5 || outputs[1] != 0x00 || outputs[2] != 0x40 || outputs[3] != 0x00 || outputs[4] != 0x10)
            throw new InvalidDataException("写入输出的应答地址或数量不正确。");
    }

    internal void Disconnect()
    {
        var client = _client;
        // Cleared before disposing, so repeated calls do nothing further.
        _client = null;
        client?.Dispose();
    }

    public void Dispose() => Disconnect();

    private async Task<byte[]> ExchangeAsync(byte unitId, byte[] pdu, CancellationToken token)
    {
        var id = ++_transactionId;
        // The header is 7 bytes: transaction id, protocol id left at 0, length, and unit id. A
        // 5-byte PDU gives a 12-byte request whose length field is 6, counting the unit id plus
        // the PDU.
        var request = new byte[7 + pdu.Length];
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(0, 2), id);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4, 2), (ushort)(pdu.Length + 1));
        request[6] = unitId;
        pdu.CopyTo(request, 7);

        var stream = _client.GetStream();
        await stream.WriteAsync(request.AsMemory(), token).ConfigureAwait(false);

        var header = new byte[7];
        await stream.ReadExactlyAsync(header.AsMemory(), token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4, 2));
        if (BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(0, 2)) != id || header[2] != 0 ||
            header[3] != 0 || header[6] != unitId || length < 3 || length > 254)
            throw new InvalidDataException("Modbus应答事务号、协议号、站号或长度不正确。");

        // The length includes the unit id already read, so the body is length - 1 bytes; the
        // allowed range of 3 to 254 makes that 2 to 253.
        var response = new byte[length - 1];
        await stream.ReadExactlyAsync(response.AsMemory(), token).ConfigureAwait(false);
        // An exception reply sets the high bit of the function code (0x81 for 0x01) and is
        // followed by one exception code.
        if (response[0] == (pdu[0] | 0x80))
        {
            if (response.Length != 2) throw new InvalidDataException("Modbus异常应答长度不正确。");
            throw new IOException($"Modbus功能码0x{pdu[0]:X2}异常，应答码0x{response[1]:X2}。");
        }
        if (response[0] != pdu[0]) throw new InvalidDataException("Modbus应答功能码不正确。");
        return response;
    }
}
