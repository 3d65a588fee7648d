/*
 * Runs an external Python script on a recorded CSV to render a summary PNG in the CSV's folder,
 * then opens that image. GenerateAndOpen wraps the core path so no exception escapes it. The core
 * checks its inputs in order (blank path, missing CSV, missing script, unresolvable folder),
 * launches "python", and retries with "py -3" only when the first process never started. It then
 * sorts the result into start failure, timeout, non-zero exit, missing PNG or open failure. Every
 * outcome except a successful open goes through Report. Process failures carry a length-capped
 * stderr/stdout excerpt, plus an install hint when stderr shows pandas, numpy or matplotlib
 * missing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    internal sealed class EmClosedLoopPlotLauncher : IEmClosedLoopPlotGenerator
    {
        /// <summary>
        /// Each Run call gets this limit. The timeout message states "60 秒" as literal text, so the
        /// two must change together.
        /// </summary>
        private static readonly TimeSpan PlotTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Caps the combined output excerpt. Longer text is cut here and gets one ellipsis
        /// character, so at most 1601 characters are embedded.
        /// </summary>
        private const int MaximumOutputSummaryCharacters = 1600;
        private const string ManualPackageInstallCommand = "python -m pip install pandas numpy matplotlib";
        private readonly string packagedScriptPath;
        private readonly IEmClosedLoopPlotProcessRunner processRunner;
        /// <summary>
        /// Checks the CSV, the script and the expected PNG. The convenience constructor binds it to
        /// File.Exists.
        /// </summary>
        private readonly Func<string, bool> fileExists;
        private readonly IEmClosedLoopPlotImageOpener imageOpener;
        private readonly Action<string> reportStatus;

        /// <summary>
        /// Resolves the script under the application's base directory in a "tools" folder and wires
        /// the real process runner and image opener.
        /// </summary>
        internal EmClosedLoopPlotLauncher(Action<string> reportStatus)
            : this(
                Path.Combine(AppContext.BaseDirectory, "tools", "plot_new_controller_experiment.py"),
                new EmClosedLoopPlotProcessRunner(),
                File.Exists,
                new EmClosedLoopPlotImageOpener(),
                reportStatus)
        {
        }

        /// <summary>
        /// All five dependencies are required, so a null fails here with ArgumentNullException
        /// rather than later when a plot is requested.
        /// </summary>
        internal EmClosedLoopPlotLauncher(
            string packagedScriptPath,
            IEmClosedLoopPlotProcessRunner processRunner,
            Func<string, bool> fileExists,
            IEmClosedLoopPlotImageOpener imageOpener,
            Action<string> reportStatus)
        {
            this.packagedScriptPath = packagedScriptPath ?? throw new ArgumentNullException(nameof(packagedScriptPath));
            this.processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
            this.fileExists = fileExists ?? throw new ArgumentNullException(nameof(fileExists));
            this.imageOpener = imageOpener ?? throw new ArgumentNullException(nameof(imageOpener));
            this.reportStatus = reportStatus ?? throw new ArgumentNullException(nameof(reportStatus));
        }

        /// <summary>
        /// Never throws. Any exception from the core, such as Path.GetFullPath rejecting a
        /// malformed path or a runner failure, becomes one status line naming the CSV, the script
        /// and the error message.
        /// </summary>
        public void GenerateAndOpen(string csvPath)
        {
            try
            {
                GenerateAndOpenCore(csvPath);
            }
            catch (Exception exception)
            {
                Report("闭环跟踪绘图失败。CSV：" + (csvPath ?? string.Empty) + "；脚本：" + packagedScriptPath + "；错误：" + exception.Message);
            }
        }

        private void GenerateAndOpenCore(string csvPath)
        {
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                Report("闭环跟踪绘图已跳过：CSV 路径为空。");
                return;
            }

            // Passes an absolute path to the child process so the script does not resolve it
            // against its own working directory.
            string csvAbsolutePath = Path.GetFullPath(csvPath);
            if (!fileExists(csvAbsolutePath))
            {
                Report("闭环跟踪绘图已跳过：CSV 不存在：" + csvAbsolutePath);
                return;
            }

            if (!fileExists(packagedScriptPath))
            {
                Report("闭环跟踪绘图已跳过：打包脚本不存在：" + packagedScriptPath + "；CSV：" + csvAbsolutePath);
                return;
            }

            // GetDirectoryName yields null for a root path, which the next check turns into a skip
            // message.
            string outputDirectory = Path.GetDirectoryName(csvAbsolutePath);
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                Report("闭环跟踪绘图已跳过：无法解析 CSV 输出目录：" + csvAbsolutePath);
                return;
            }

            // Example: C:\runs\EmClosedLoop_7.csv leads to
            // C:\runs\EmClosedLoop_7_summary_6plots.png. Success after exit code 0 is judged only
            // by this file existing.
            string expectedPng = Path.Combine(
                outputDirectory,
                Path.GetFileNameWithoutExtension(csvAbsolutePath) + "_summary_6plots.png");
            IReadOnlyList<string> arguments = new[]
            {
                packagedScriptPath,
                csvAbsolutePath,
                "--output-dir",
                outputDirectory
            };

            EmClosedLoopPlotProcessResult result = processRunner.Run("python", arguments, PlotTimeout);
            // Falls back only when the process could not be started at all. A run that started and
            // then failed or timed out is not retried with py.
            if (!result.Started)
            {
                // "-3" comes before the script path so the py launcher selects a Python 3
                // interpreter.
                IReadOnlyList<string> pythonLauncherArguments = new[]
                {
                    "-3",
                    packagedScriptPath,
                    csvAbsolutePath,
                    "--output-dir",
                    outputDirectory
                };
                result = processRunner.Run("py", pythonLauncherArguments, PlotTimeout);
            }
            // result now belongs to whichever attempt ran last.
            if (!result.Started)
            {
                ReportProcessFailure("无法启动 Python 绘图进程", result, csvAbsolutePath);
                return;
            }

            // Checked before the exit code, so a timed-out run is reported as a timeout whatever
            // ExitCode holds.
            if (result.TimedOut)
            {
                ReportProcessFailure("Python 绘图进程已超时（60 秒）", result, csvAbsolutePath);
                return;
            }

            if (result.ExitCode != 0)
            {
                ReportProcessFailure(
                    "Python 绘图进程退出码为 " + result.ExitCode,
                    result,
                    csvAbsolutePath);
                return;
            }

            // Exit code 0 alone is not treated as success, because the image must also exist.
            if (!fileExists(expectedPng))
            {
                Report("Python 绘图完成但未找到预期 PNG：" + expectedPng + "；CSV：" + csvAbsolutePath);
                return;
            }

            // Gets its own catch so that an opener failure reports the PNG path, not a generic
            // plot failure.
            try
            {
                imageOpener.Open(expectedPng);
            }
            catch (Exception exception)
            {
                Report("跟踪 PNG 已生成但打开失败：" + expectedPng + "；错误：" + exception.Message);
            }
        }

        private void ReportProcessFailure(
            string reason,
            EmClosedLoopPlotProcessResult result,
            string csvAbsolutePath)
        {
            Report(
                reason +
                "。CSV：" + csvAbsolutePath +
                "；脚本：" + packagedScriptPath +
                "；输出：" + BuildBoundedOutputSummary(result) +
                BuildMissingPackageGuidance(result.StandardError));
        }

        /// <summary>
        /// Returns an empty string when no package is missing, so the message ends right after the
        /// output excerpt.
        /// </summary>
        private static string BuildMissingPackageGuidance(string standardError)
        {
            return IndicatesMissingRequiredPackage(standardError)
                ? "；缺少 Python 绘图库，请手动运行：" + ManualPackageInstallCommand
                : string.Empty;
        }

        /// <summary>
        /// Needs both the ModuleNotFoundError marker and a quoted name of one of the three modules,
        /// ignoring case. "No module named 'pandas'" gives the hint, and "No module named 'scipy'"
        /// does not.
        /// </summary>
        private static bool IndicatesMissingRequiredPackage(string standardError)
        {
            if (string.IsNullOrWhiteSpace(standardError) ||
                standardError.IndexOf("ModuleNotFoundError", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            return ContainsMissingModule(standardError, "pandas") ||
                ContainsMissingModule(standardError, "numpy") ||
                ContainsMissingModule(standardError, "matplotlib");
        }

        private static bool ContainsMissingModule(string standardError, string moduleName)
        {
            return standardError.IndexOf(
                "No module named '" + moduleName + "'",
                StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Trims both streams and labels them stderr and stdout. Example: a combined text of 2000
        /// characters becomes its first 1600 characters plus "…".
        /// </summary>
        private static string BuildBoundedOutputSummary(EmClosedLoopPlotProcessResult result)
        {
            string combined = "stderr=" + result.StandardError.Trim() + "; stdout=" + result.StandardOutput.Trim();
            return combined.Length <= MaximumOutputSummaryCharacters
                ? combined
                : combined.Substring(0, MaximumOutputSummaryCharacters) + "…";
        }

        /// <summary>
        /// Swallows exceptions from the status callback so that a failing callback cannot interrupt
        /// the plot path or escape GenerateAndOpen's catch.
        /// </summary>
        private void Report(string status)
        {
            try
            {
                reportStatus(status);
            }
            catch
            {
            }
        }
    }
}
