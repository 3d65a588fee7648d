/*
 * Runs a named diagnostic session that writes a CSV event log under log/<folder> next to the
 * application. When the session ends, it moves that CSV and its ".communication.csv" companion
 * into a success or fail subfolder, chosen by the logger's Outcome. Before each session,
 * PruneDirectory deletes log pairs older than 72 hours from the root and both subfolders. It also
 * files recent root logs that contain a Test-phase event, using the last such event name as the
 * outcome. Housekeeping errors are written to the console or ignored rather than thrown, so only
 * session errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    internal sealed class CarAccessDiagnosticLogger : MotionDiagnosticLogger
    {
        /// <summary>
        /// Files whose last write time is older than this many hours are deleted by PruneDirectory;
        /// the age check is done in UTC.
        /// </summary>
        internal const int RetainHours = 72;

        // 按结果归类：成功 / 失败，避免长期运行后两类混在 log 根目录。
        internal const string SuccessFolderName = "success";
        internal const string FailFolderName = "fail";

        /// <summary>
        /// Instances are only created inside Run, which also disposes them and files the resulting
        /// CSV.
        /// </summary>
        private CarAccessDiagnosticLogger(string testName, string directory)
            : base(testName, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self, directory, false, true)
        {
        }

        /// <summary>
        /// Same session as RunTest, but it does not report receipt to the pilot UI.
        /// </summary>
        internal static void RunScheduled(string name, string logFolderName, Action<CarAccessDiagnosticLogger> run)
            => Run(name, logFolderName, reportUi: false, run);

        /// <summary>
        /// Reports receipt with the logger's display name to the pilot before the run delegate
        /// starts.
        /// </summary>
        internal static void RunTest(string name, string logFolderName, Action<CarAccessDiagnosticLogger> run)
            => Run(name, logFolderName, reportUi: true, run);

        private static void Run(string name, string logFolderName, bool reportUi, Action<CarAccessDiagnosticLogger> run)
        {
            // The path is built from AppContext.BaseDirectory rather than the working directory,
            // so scheduled and test runs with the same folder name share one log tree.
            string directory = Path.Combine(AppContext.BaseDirectory, "log", logFolderName);
            // 根目录下残留的（上次进程未结束）扫一遍；新文件必须清在创建之前。
            PruneDirectory(directory);
            // Stays null if the constructor throws, and then the outer finally skips relocation
            // entirely.
            string path = null;
            // If the UI report throws after the file exists but before Outcome is read, this
            // default is not "Completed", so the CSV lands in fail.
            string outcome = "NotStarted";
            try
            {
                // Dispose runs before the outer finally, so the file is closed by the time it is
                // moved.
                using (var logger = new CarAccessDiagnosticLogger(name, directory))
                {
                    path = logger.FilePath;
                    if (reportUi)
                        logger._pilot?.ReportTestOperation("已收到：" + logger._displayName);
                    try
                    {
                        run(logger);
                    }
                    catch (Exception ex)
                    {
                        // The exception is recorded in the log before the rethrow; a bare throw
                        // keeps the original stack trace.
                        logger.Fault(ex);
                        throw;
                    }
                    finally
                    {
                        // Outcome is read before Dispose, so it reflects the session including any
                        // recorded fault.
                        outcome = logger.Outcome;
                    }
                }
            }
            finally
            {
                // Runs whether the session succeeded or threw, and any exception from run still
                // propagates afterwards.
                if (!string.IsNullOrEmpty(path))
                    RelocateByOutcome(path, outcome);
            }
        }

        /// <summary>按本次会话的 Outcome 把 CSV（及同名通信诊断文件）挪进 success（Completed）/ fail（其余结果兜底）。</summary>
        private static void RelocateByOutcome(string csvPath, string outcome)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath)) return;
                string dir = Path.GetDirectoryName(csvPath);
                if (string.IsNullOrEmpty(dir)) return;
                // Only the exact ordinal string "Completed" selects success; null, "NotStarted" or
                // any other value selects fail.
                string sub = string.Equals(outcome, "Completed", StringComparison.Ordinal)
                    ? SuccessFolderName
                    : FailFolderName;
                string destDir = Path.Combine(dir, sub);
                Directory.CreateDirectory(destDir);
                string destCsv = Path.Combine(destDir, Path.GetFileName(csvPath));
                MovePair(csvPath, destCsv);
            }
            catch (Exception ex)
            {
                // The nested try keeps even a failing console write from escaping.
                try
                {
                    Console.WriteLine("CarAccess 日志归类失败：" + ex.Message);
                }
                catch
                {
                }
            }
        }

        private static void MovePair(string csvPath, string destCsv)
        {
            // A case-insensitive comparison prevents moving a file onto itself.
            if (string.Equals(csvPath, destCsv, StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(destCsv))
            {
                // The collision suffix is just the current milliseconds, so run.csv becomes, for
                // example, run_437.csv.
                string stamp = DateTime.Now.ToString("fff");
                destCsv = Path.Combine(Path.GetDirectoryName(destCsv) ?? "", Path.GetFileNameWithoutExtension(destCsv) + "_" + stamp + ".csv");
            }
            // The main CSV moves first; the companion file follows only if it exists.
            File.Move(csvPath, destCsv);
            string commSrc = Path.ChangeExtension(csvPath, ".communication.csv");
            if (!File.Exists(commSrc)) return;
            // The companion takes the destination's stem, so a renamed run_437.csv gets
            // run_437.communication.csv.
            string commDest = Path.ChangeExtension(destCsv, ".communication.csv");
            try
            {
                // An existing companion at the destination is replaced rather than suffixed;
                // errors here are ignored.
                if (File.Exists(commDest)) File.Delete(commDest);
                File.Move(commSrc, commDest);
            }
            catch
            {
            }
        }

        /// <summary>扫描目录下全部主 CSV（根目录与 success/fail 子目录各一次）：
        /// 超过 72 小时的连带同名的通信诊断文件删除；根目录中仍在保留期内的，若含有阶段为 Test 的事件行，
        /// 就按最后一个此类事件的名称挪进对应子目录。</summary>
        private static void PruneDirectory(string directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
                // Comparing the UTC cutoff with LastWriteTimeUtc keeps local clock or zone changes
                // from affecting age.
                var cutoff = DateTime.UtcNow - TimeSpan.FromHours(RetainHours);
                // Companion files are excluded here and handled with their main CSV; ToList
                // snapshots the listing because the loop moves and deletes files.
                foreach (var path in Directory.EnumerateFiles(directory, "*.csv")
                    .Where(p => !p.EndsWith(".communication.csv", StringComparison.OrdinalIgnoreCase))
                    .Select(p => new FileInfo(p))
                    .Where(f => f.Exists)
                    .ToList())
                {
                    // Expired root files are deleted, not moved.
                    if (path.LastWriteTimeUtc < cutoff)
                    {
                        TryDeletePair(path.FullName);
                        continue;
                    }
                    string terminal = TryReadTerminalTestEvent(path.FullName);
                    // Files with no Test-phase event stay in the root for a later pass.
                    if (terminal == null) continue;
                    // 保留期内且带有测试事件的日志：按结果挪进 success / fail 子目录。
                    RelocateByOutcome(path.FullName, terminal);
                }

                // Subfolders only get age-based deletion; nothing is moved between them.
                foreach (var subName in new[] { SuccessFolderName, FailFolderName })
                {
                    string sub = Path.Combine(directory, subName);
                    if (!Directory.Exists(sub)) continue;
                    foreach (var path in Directory.EnumerateFiles(sub, "*.csv")
                        .Where(p => !p.EndsWith(".communication.csv", StringComparison.OrdinalIgnoreCase))
                        .Select(p => new FileInfo(p))
                        .Where(f => f.Exists && f.LastWriteTimeUtc < cutoff)
                        .ToList())
                        TryDeletePair(path.FullName);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Console.WriteLine("CarAccess 日志清理失败：" + ex.Message);
                }
                catch
                {
                }
            }
        }

        private static void TryDeletePair(string csvPath)
        {
            try
            {
                // Each delete is attempted separately, so a CSV that fails to delete still lets
                // its companion be removed.
                File.Delete(csvPath);
            }
            catch
            {
            }

            string sidecar = Path.ChangeExtension(csvPath, ".communication.csv");
            try
            {
                if (File.Exists(sidecar)) File.Delete(sidecar);
            }
            catch
            {
            }
        }

        /// <summary>读取事件日志文件末尾（最多 64 KB），返回其中阶段为 Test 的最后一行的事件名；读取失败或没有此类行返回 null。</summary>
        private static string TryReadTerminalTestEvent(string csvPath)
        {
            try
            {
                // FileShare.ReadWrite lets this read a file another writer still holds open.
                using (var fs = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = fs.Length;
                    if (length <= 0) return null;
                    // At most the last 65536 bytes are read; for example, a 100000-byte file
                    // starts at offset 34464.
                    long offset = length > 65536 ? length - 65536 : 0;
                    fs.Position = offset;
                    using (var reader = new StreamReader(fs, Encoding.UTF8, true))
                    {
                        // Starting mid-file usually lands inside a line, so the first partial line
                        // is skipped.
                        if (offset > 0) reader.ReadLine(); // 丢弃可能被截断的首行
                        string terminal = null;
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (!TryParseEventPhase(line, out string eventName, out string phase)) continue;
                            if (!string.Equals(phase, "Test", StringComparison.Ordinal)) continue;
                            // This keeps overwriting, so the last Test-phase line in the window
                            // wins.
                            terminal = eventName;
                        }
                        return terminal;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool TryParseEventPhase(string line, out string eventName, out string phase)
        {
            eventName = null;
            phase = null;
            var columns = SplitCsvLine(line);
            // At least eight columns are required; zero-based column 6 is the event name and
            // column 7 is the phase.
            if (columns.Count <= 7) return false;
            eventName = columns[6];
            phase = columns[7];
            return true;
        }

        /// <summary>
        /// Quote-aware split where commas inside quotes do not separate fields, and a doubled quote
        /// inside quotes becomes one quote; for example, a,"b,""c""",d gives a, b,"c" and d.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var result = new List<string>();
            if (line == null) return result;
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last field is always added, so an empty line yields one empty column and a
            // trailing comma yields a trailing empty column.
            result.Add(current.ToString());
            return result;
        }
    }
}
