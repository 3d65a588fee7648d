namespace MedullaAdapter
{
    /// <summary>
    /// 控制包
    /// </summary>
    public class ControlPack : BasePack
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="controlCode">控制码</param>
        public ControlPack(byte controlCode)
        {
            // The control code is the third payload byte. Initialize sends 0x81 and waits for
            // response 0x02.
            byte[] data = [0x01, 0x00, controlCode];
            this.SetData(data);
        }
    }
}
