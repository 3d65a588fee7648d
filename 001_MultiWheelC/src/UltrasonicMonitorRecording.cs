/*
 * Get is an iterator, so nothing runs until its first MoveNext. That step creates the log/sonic
 * folder under the application base directory and opens a new CSV named with the local start time
 * and car number. It also writes the header and sets the pilot status. Each later step checks the
 * pilot's sequence and writes one row when it has moved. Recording ends only when the caller
 * disposes the enumerator; that runs the finally block and then closes the writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ClumsyCore.Pilot;

namespace MultiWheelC
{
    /// <summary>
    /// 逐条写入 B 回传的最新超声波读数（保留重复）。
    /// 列 MRxUnixMs 是 M 看到新 RxSequence 推进时的 UTC unix ms；C 的
    /// CObservedUnixMs 是成功观察到该推进的录制采样时间。设备距离与 RxSequence
    /// 是异步读取的 protocol 物理字段，不能当作同一 M 采样包的精确时间。
    /// 字段序列号推进即记录一行。
    /// 长时间运行时约每 8 行主动 flush 一次，其余由停止时落盘。
    /// </summary>
    public sealed class UltrasonicMonitorRecording : MovementDefinition
    {
        /// <summary> 本次会话写入的 CSV 完整路径。 </summary>
        internal string? FilePath { get; private set; }

        public override IEnumerable<bool> Get()
        {
            PilotDefinition pilot = PilotDefinition.Self
                ?? throw new InvalidOperationException("Pilot 未就绪，无法记录超声波。");

            DateTime startLocal = DateTime.Now;
            string directory = Path.Combine(AppContext.BaseDirectory, "log", "sonic");
            Directory.CreateDirectory(directory);
            // Millisecond precision in the name keeps two sessions started in the same second from
            // sharing a file. This matters because append is false, so an existing file would be
            // overwritten.
            FilePath = Path.Combine(
                directory,
                $"sonic_{startLocal:yyyyMMdd_HHmmss_fff}_Car{pilot.CarNum}.csv");

            using StreamWriter writer = new StreamWriter(FilePath, append: false, encoding: new UTF8Encoding(false));
            writer.WriteLine(
                "# UltrasonicMonitor start=" + startLocal.ToString("yyyy-MM-dd HH:mm:ss.fff")
                + " Car=" + pilot.CarNum
                + " MRxUnixMs=M见到新RxSequence时的UTC unix ms; CObservedUnixMs=C录制采样UTC unix ms; RxSequence、Dist 与 MRxUnixMs 为异步字段，无同包保证");
            writer.WriteLine("MRxUnixMs,Dist1,Dist2,Dist3,Dist4,Dist5,Dist6,RxSequence,CObservedUnixMs");
            writer.Flush();
            pilot.UltrasonicMonitorStatus = "正在记录：" + FilePath;

            // Zero is treated as no reading yet. Example: sequences 0, 5, 5, 6 write rows only for
            // 5 and 6.
            int lastSeq = 0;
            int rows = 0;
            try
            {
                while (true)
                {
                    // The yield comes before the read, so the first sequence check happens on the
                    // second MoveNext.
                    yield return true;
                    int seq = pilot.UltrasonicRxSequence;
                    if (seq == 0 || seq == lastSeq) continue;
                    lastSeq = seq;
                    writer.WriteLine(string.Join(",",
                        pilot.UltrasonicMRxUnixMs.ToString(CultureInfo.InvariantCulture),
                        pilot.UltrasonicDist1.ToString(CultureInfo.InvariantCulture),
                        pilot.UltrasonicDist2.ToString(CultureInfo.InvariantCulture),
                        pilot.UltrasonicDist3.ToString(CultureInfo.InvariantCulture),
                        pilot.UltrasonicDist4.ToString(CultureInfo.InvariantCulture),
                        pilot.UltrasonicDist5.ToString(CultureInfo.InvariantCulture),
                        pilot.UltrasonicDist6.ToString(CultureInfo.InvariantCulture),
                        seq.ToString(CultureInfo.InvariantCulture),
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)));
                    rows++;
                    // Flushes after rows 8, 16, 24 and so on. Rows in between stay buffered until
                    // the next such flush or the finally block.
                    if ((rows & 7) == 0) writer.Flush();
                }
            }
            finally
            {
                writer.Flush();
                pilot.UltrasonicMonitorStatus = "已停止（" + rows + "行）：" + FilePath;
            }
        }
    }
}
