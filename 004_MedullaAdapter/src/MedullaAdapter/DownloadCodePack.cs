/*
 * Builds a code download packet. Its payload is 0x01 0x11, the 4-byte total length, the 4-byte
 * offset, the low two bytes of currentLength, then all of codeBytes, with each number in host byte
 * order.
 */
namespace MedullaAdapter
{
    /// <summary>
    /// 下载代码包
    /// </summary>
    public class DownloadCodePack : BasePack
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="totalLength">总长度</param>
        /// <param name="offset">偏移量</param>
        /// <param name="currentLength">当前长度</param>
        /// <param name="codeBytes">代码字节数组</param>
        public DownloadCodePack(int totalLength, int offset, int currentLength, byte[] codeBytes)
        {
            // A 12-byte prefix precedes the code, so 256 code bytes give a 268-byte payload and,
            // after BasePack adds its 7 bytes, a 275-byte packet.
            byte[] data = new byte[12 + codeBytes.Length];
            data[0] = 0x01;
            data[1] = 0x11;

            // 处理
            byte[] lenArray = BitConverter.GetBytes(totalLength);
            for (int i = 0; i < 4; i++)
            {
                data[2 + i] = lenArray[i];
            }

            byte[] offsetArray = BitConverter.GetBytes(offset);
            for (int i = 0; i < 4; i++)
            {
                data[6 + i] = offsetArray[i];
            }

            byte[] currentLengthArray = BitConverter.GetBytes(currentLength);
            for (int i = 0; i < 2; i++)
            {
                data[10 + i] = currentLengthArray[i];
            }

            for (int i = 0; i < codeBytes.Length; i++)
            {
                data[12 + i] = codeBytes[i];
            }

            this.SetData(data);
        }
    }
}
