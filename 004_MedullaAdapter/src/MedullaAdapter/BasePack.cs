/*
 * Builds outgoing frames. A subclass stores its payload with SetData, and GetPack wraps that
 * payload as 0xBB 0xAA, a two-byte length, the payload, a CRC16 and 0xEE. SetData must run first
 * because GetPack reads _data.
 */
namespace MedullaAdapter;

public class BasePack
{
    private byte[] _data;

    /// <summary>
    /// 计算CRC16校验码
    /// </summary>
    /// <param name="data">待校验的数据</param>
    /// <returns>CRC16校验码</returns>
    private static ushort CalculateCRC16(byte[] data)
    {
        // Starts at 0xFFFF and uses the reflected polynomial 0xA001 with no final XOR, which are
        // the CRC-16/MODBUS parameters.
        ushort crc = 0xFFFF; // 初始校验值

        // 遍历数据字节
        foreach (var t in data)
        {
            // 异或操作
            crc ^= t;

            // 8次循环
            for (int j = 0; j < 8; j++)
            {
                if ((crc & 0x0001) != 0)
                {
                    // 右移一位
                    crc >>= 1;
                    // 异或固定值0xA001
                    crc ^= 0xA001;
                }
                else
                {
                    // 右移一位
                    crc >>= 1;
                }
            }
        }

        return crc;
    }

    /// <summary>
    /// 设置数据
    /// </summary>
    /// <param name="data">数据</param>
    public void SetData(byte[] data)
    {
        _data = data;
    }

    /// <summary>
    /// 获取数据包
    /// </summary>
    /// <returns>数据包</returns>
    public byte[] GetPack()
    {
        // Adds seven bytes of overhead. For example, a 3-byte payload gives a 10-byte pack: the
        // CRC covers indices 2–6, the CRC sits at 7–8 and the tail at 9.
        byte[] pack = new byte[_data.Length + 7];
        pack[0] = 0xBB; // 包头1
        pack[1] = 0xAA; // 包头2
        // Only the low two bytes of the length are kept, in host byte order.
        byte[] lengthBytes = BitConverter.GetBytes(_data.Length); // 数据长度
        pack[2] = lengthBytes[0]; // 数据长度低字节
        pack[3] = lengthBytes[1]; // 数据长度高字节
        for (int i = 0; i < _data.Length; i++)
        {
            pack[4 + i] = _data[i]; // 数据内容
        }

        byte[] crcInput = new byte[pack.Length - 5];
        // 取出所有数据
        Array.Copy(pack, 2, crcInput, 0, crcInput.Length);
        // 计算CRC
        byte[] crc = BitConverter.GetBytes(CalculateCRC16(crcInput));
        pack[pack.Length - 1] = 0xEE; // 包尾
        pack[pack.Length - 2] = crc[1]; // CRC
        pack[pack.Length - 3] = crc[0]; // CRC
        return pack;
    }
}
