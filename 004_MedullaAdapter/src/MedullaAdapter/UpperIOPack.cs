/*
 * Builds an IO payload of 0x01 0x20, size as 4 bytes in host order, then the first size bytes of
 * data. Array.Copy throws if data holds fewer than size bytes.
 */
namespace MedullaAdapter
{
    /// <summary>
    /// 上层IO数据包
    /// </summary>
    public class UpperIOPack : BasePack
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="size">数据大小</param>
        public UpperIOPack(byte[] data, int size)
        {
            byte[] payload = new byte[6 + size];
            payload[0] = 0x01;
            payload[1] = 0x20;
            byte[] len = BitConverter.GetBytes(size);
            for (int i = 0; i < 4; i++)
            {
                payload[2 + i] = len[i];
            }

            Array.Copy(data, 0, payload, 6, size);
            this.SetData(payload);
        }
    }
}
