/*
 * Runs an external plotting command synchronously under a wall-clock limit and reports the outcome
 * as an EmClosedLoopPlotProcessResult instead of throwing. Run quotes each argument for Windows
 * command-line parsing, redirects and drains both output pipes concurrently, then waits; on
 * timeout it kills the process, waits briefly for it to end and keeps only output already fully
 * read. Start failures and exceptions come back as results with exit code -1 and a message in
 * StandardError.
 */
using System.Diagnostics;
using System.Text;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

/// <summary>
/// Result from a synchronously bounded process invocation.
/// </summary>
internal sealed class EmClosedLoopPlotProcessResult {
    /// <summary>
    /// Null output strings become empty so readers never see null; the runner passes -1 as the exit
    /// code when none could be read.
    /// </summary>
    internal EmClosedLoopPlotProcessResult(bool started, bool timedOut, int exitCode, string standardOutput, string standardError) {
        Started = started;
        TimedOut = timedOut;
        ExitCode = exitCode;
        StandardOutput = standardOutput ?? string.Empty;
        StandardError = standardError ?? string.Empty;
    }

    internal bool Started { get; }

    internal bool TimedOut { get; }

    internal int ExitCode { get; }

    internal string StandardOutput { get; }

    internal string StandardError { get; }
}

/// <summary>
/// Starts a process with argv semantics, drains both pipes and enforces a hard wall-clock limit.
/// </summary>
internal sealed class EmClosedLoopPlotProcessRunner : IEmClosedLoopPlotProcessRunner {
    /// <summary>
    /// How long to wait for a killed process to end before returning anyway.
    /// </summary>
    private const int TimeoutReapMilliseconds = 1000;

    public EmClosedLoopPlotProcessResult Run(string executable, IReadOnlyList<string> arguments, TimeSpan timeout) {
        using(Process process = new Process()) {
            bool started = false;
            try {
                process.StartInfo = new ProcessStartInfo {
                    FileName = executable,
                    Arguments = BuildArguments(arguments),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                started = process.Start();
                if(!started) {
                    return new EmClosedLoopPlotProcessResult(false, false, -1, string.Empty, "进程未能启动。");
                }

                // Both pipes are read asynchronously before waiting, so a child that fills one
                // pipe buffer cannot stall while this thread waits for it to exit.
                Task<string> standardOutput = process.StandardOutput.ReadToEndAsync();
                Task<string> standardError = process.StandardError.ReadToEndAsync();
                // A non-positive timeout throws inside the try and is returned as a failed result.
                if(!process.WaitForExit(ToTimeoutMilliseconds(timeout))) {
                    TryKillAndReap(process);
                    // After a kill, only output reads that already finished are used, so a pipe
                    // still held open cannot block the return.
                    return new EmClosedLoopPlotProcessResult(true, true, TryGetExitCode(process),
                        GetCompletedOutput(standardOutput), GetCompletedOutput(standardError));
                }

                // The parameterless wait also waits for the redirected streams to reach end of
                // file, so the reads below can complete.
                process.WaitForExit();
                return new EmClosedLoopPlotProcessResult(true, false, process.ExitCode,
                    standardOutput.GetAwaiter().GetResult(), standardError.GetAwaiter().GetResult());
            } catch(Exception ex) {
                // Any exception, such as a missing executable or null arguments, becomes a result
                // whose Started flag records whether the process had launched.
                return new EmClosedLoopPlotProcessResult(started, false, -1, string.Empty, ex.Message);
            }
        }
    }

    /// <summary>
    /// Quotes one argument so Windows command-line parsing splits it back into the same string;
    /// arguments without whitespace or quotes pass unchanged, and an empty one becomes a pair of
    /// quotes.
    /// </summary>
    internal static string QuoteWindowsArgument(string argument) {
        if(argument == null) throw new ArgumentNullException(nameof(argument));
        bool needsQuotes = argument.Length == 0;
        for(int i = 0; i < argument.Length && !needsQuotes; i++) {
            needsQuotes = char.IsWhiteSpace(argument[i]) || argument[i] == '"';
        }
        if(!needsQuotes) return argument;

        StringBuilder quoted = new StringBuilder(argument.Length + 2);
        quoted.Append('"');
        int consecutiveBackslashes = 0;
        foreach(char character in argument) {
            // Backslashes are counted rather than copied, because their meaning depends on the
            // character that follows.
            if(character == '\\') {
                consecutiveBackslashes++;
            } else if(character == '"') {
                // Backslashes before a quote are doubled and one more escapes the quote: a\"b
                // becomes a\\\"b inside the outer quotes.
                quoted.Append('\\', consecutiveBackslashes * 2 + 1);
                quoted.Append('"');
                consecutiveBackslashes = 0;
            } else {
                // Backslashes not followed by a quote are literal and copied as they were.
                quoted.Append('\\', consecutiveBackslashes);
                consecutiveBackslashes = 0;
                quoted.Append(character);
            }
        }
        // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir x\ becomes
        // "C:\dir x\\".
        quoted.Append('\\', consecutiveBackslashes * 2);
        quoted.Append('"');
        return quoted.ToString();
    }

    private static string BuildArguments(IReadOnlyList<string> arguments) {
        if(arguments == null) throw new ArgumentNullException(nameof(arguments));
        StringBuilder builder = new StringBuilder();
        for(int i = 0; i < arguments.Count; i++) {
            if(i > 0) builder.Append(' ');
            builder.Append(QuoteWindowsArgument(arguments[i]));
        }
        return builder.ToString();
    }

    private static int ToTimeoutMilliseconds(TimeSpan timeout) {
        if(timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        double milliseconds = Math.Ceiling(timeout.TotalMilliseconds);
        // Rounds up so a fractional timeout still waits its full span, e.g. 1.5 ms gives 2, and
        // clamps very long spans to int.MaxValue milliseconds.
        return milliseconds >= int.MaxValue ? int.MaxValue : (int)milliseconds;
    }

    /// <summary>
    /// Kill and wait errors are ignored, for example when the process exits between the check and
    /// the kill, because a timeout result is returned either way.
    /// </summary>
    private static void TryKillAndReap(Process process) {
        try {
            if(!process.HasExited) process.Kill();
        } catch {
        }
        try {
            process.WaitForExit(TimeoutReapMilliseconds);
        } catch {
        }
    }

    private static int TryGetExitCode(Process process) {
        try {
            // Returns -1 when the process has not exited or its state cannot be read.
            return process.HasExited ? process.ExitCode : -1;
        } catch {
            return -1;
        }
    }

    private static string GetCompletedOutput(Task<string> outputTask) {
        if(!outputTask.IsCompleted) return string.Empty;
        try {
            return outputTask.GetAwaiter().GetResult();
        } catch {
            return string.Empty;
        }
    }
}
