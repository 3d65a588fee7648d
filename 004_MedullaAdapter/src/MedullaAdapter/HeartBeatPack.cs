/*
 * Builds a heartbeat payload of 0x01 0xF0, the low byte of state and the low two bytes of error,
 * which becomes a 12-byte packet.
 */
namespace MedullaAdapter
{
    /// <summary>
    /// 心跳包
    /// </summary>
    public class HeartBeatPack : BasePack
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="error">错误码</param>
        public HeartBeatPack(int state, int error)
        {
            // 处理
            byte[] errorBytes = BitConverter.GetBytes(error);

            byte[] data = [0x01, 0xF0, (byte)state, errorBytes[0], errorBytes[1]];
            this.SetData(data);
        }
    }
}
