namespace MedullaAdapter
{
    /// <summary>
    /// 读取配置包
    /// </summary>
    public class ReadConfigPack : BasePack
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ReadConfigPack()
        {
            // Differs from SetConfigPack's lead bytes only in the third byte, 0x00 instead of
            // 0x02.
            byte[] data = [0x01, 0x10, 0x00];
            this.SetData(data);
        }
    }
}
