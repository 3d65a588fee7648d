/*
 * Builds a 55-byte configuration payload that starts 0x01 0x10 0x02; it differs from
 * ReadConfigPack's 0x01 0x10 0x00 only in the third byte. All numbers are written in host byte
 * order.
 */
namespace MedullaAdapter
{
    /// <summary>
    /// 设置配置包
    /// </summary>
    public class SetConfigPack : BasePack
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="can1BaudRate">CAN1波特率</param>
        /// <param name="can2BaudRate">CAN2波特率</param>
        /// <param name="modbus0BaudRate">Modbus0波特率</param>
        /// <param name="modbus1BaudRate">Modbus1波特率</param>
        /// <param name="modbus2BaudRate">Modbus2波特率</param>
        /// <param name="serialBaudRate">串口波特率</param>
        /// <param name="upperSize">上层缓冲区大小</param>
        /// <param name="lowerSize">下层缓冲区大小</param>
        public SetConfigPack(int can1BaudRate, int can2BaudRate, int modbus0BaudRate, int modbus1BaudRate, int modbus2BaudRate,
            int serialBaudRate, int upperSize = 1024, int lowerSize = 1024)
        {
            // 处理
            byte[] userSize = BitConverter.GetBytes(upperSize);
            byte[] device485Size = BitConverter.GetBytes(lowerSize);

            byte[] can1 = BitConverter.GetBytes(can1BaudRate);
            byte[] can2 = BitConverter.GetBytes(can2BaudRate);
            byte[] modbus0 = BitConverter.GetBytes(modbus0BaudRate);
            byte[] modbus1 = BitConverter.GetBytes(modbus1BaudRate);
            byte[] modbus2 = BitConverter.GetBytes(modbus2BaudRate);
            byte[] serial = BitConverter.GetBytes(serialBaudRate);
            // Per-channel buffer sizes are fixed at 128 for CAN, 512 for Modbus and 1024 for
            // serial, and only their low two bytes are sent.
            byte[] canSize = BitConverter.GetBytes(128);
            byte[] modbusSize = BitConverter.GetBytes(512);
            byte[] serialSize = BitConverter.GetBytes(1024);

            // CAN:6
            // MODBUS:16
            // SERIAL:32
            byte[] data = [ 0x01, 0x10, 0x02, userSize[0], userSize[1], userSize[2], userSize[3], device485Size[0],
                device485Size[1], device485Size[2], device485Size[3], 0x06, 0x00, 0x00,
                can1[0], can1[1], can1[2], can1[3], canSize[0], canSize[1], 0x00,
                can2[0], can2[1], can2[2], can2[3], canSize[0], canSize[1], 0x10,
                modbus0[0], modbus0[1], modbus0[2], modbus0[3],modbusSize[0], modbusSize[1], 0x10,
                modbus1[0], modbus1[1], modbus1[2], modbus1[3],modbusSize[0], modbusSize[1], 0x10,
                modbus2[0], modbus2[1], modbus2[2], modbus2[3],modbusSize[0], modbusSize[1], 0x20,
                serial[0], serial[1], serial[2], serial[3],serialSize[0], serialSize[1]
            ];
            // Layout after the prefix: upperSize and lowerSize as 4 bytes each, then 0x06 0x00
            // 0x00, then six records of a 4-byte baud rate and a 2-byte size in the order CAN1,
            // CAN2, Modbus0–2, serial. One byte separates consecutive records (0x00, 0x10, 0x10,
            // 0x10, 0x20), giving 3+8+3+36+5 = 55 bytes.
            this.SetData(data);
        }
    }
}
