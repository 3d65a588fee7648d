/*
 * Runs a long-lived Python detection process and exchanges one binary request and reply per camera
 * frame over its standard streams. DetectAsync packs the frame, gets a running process from
 * EnsureProcess, writes a length-prefixed payload and reads a status-and-length header plus body.
 * Reset kills and forgets the process; it is tied to each request's cancellation, so a timeout or
 * caller cancel tears the process down and the next request launches a new one. Camera intrinsics
 * reach the script through an environment variable, and its stderr lines go to the log callback.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MultiWheelC.Perception.AprilTag;

/// <summary>管理常驻的Python识别进程，按帧发送RGBD数据并取回Tag位姿。</summary>
internal sealed class ApriltagRgbdWorker : IDisposable
{
    private readonly AprilTagPerceptionOptions _options;
    private readonly Action<string>? _log;
    private Process? _process;
    private readonly object _processLock = new();

    internal ApriltagRgbdWorker(AprilTagPerceptionOptions options, Action<string>? log)
    {
        _options = options;
        _log = log;
    }

    internal async Task<List<QRDetectedPy>> DetectAsync(DownCameraFrame frame, CancellationToken token)
    {
        var payload = ApriltagCommons.PackRgbdWorkerBinary(frame, _options);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Covers both the caller's token and RequestTimeout; the catch below tells them apart by
        // checking the caller's token.
        linked.CancelAfter(_options.RequestTimeout);
        var process = EnsureProcess();
        // Killing the process on cancel makes any pending pipe read or write fail; if the token is
        // already cancelled, Register runs Reset at once.
        using var registration = linked.Token.Register(Reset);
        try
        {
            // Request frame: a 4-byte little-endian payload length, then the payload. No lock
            // covers the exchange, so each call must finish before the next uses the same pipes.
            var length = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)payload.Length);
            var stdin = process.StandardInput.BaseStream;
            await stdin.WriteAsync(length, linked.Token).ConfigureAwait(false);
            await stdin.WriteAsync(payload, linked.Token).ConfigureAwait(false);
            await stdin.FlushAsync(linked.Token).ConfigureAwait(false);

            var stdout = process.StandardOutput.BaseStream;
            // Reply header: byte 0 is a status and bytes 1 to 4 the little-endian body length,
            // capped at 16,777,216 bytes.
            var header = new byte[5];
            await stdout.ReadExactlyAsync(header, linked.Token).ConfigureAwait(false);
            var responseLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(1));
            if (responseLength > 16_777_216) throw new InvalidDataException("Python响应过长。");
            var response = new byte[responseLength];
            // The body is read in full before the status is checked, so the stream stays aligned
            // for the next request.
            await stdout.ReadExactlyAsync(response, linked.Token).ConfigureAwait(false);
            // Status 1 means no tags; 0 means a UTF-8 payload that must parse into at least one
            // tag; any other value is a reported failure.
            if (header[0] == 1) return new List<QRDetectedPy>();
            if (header[0] != 0) throw new InvalidDataException("Python RGB-D识别失败，详见日志回调。");
            if (!ApriltagCommons.TryParseAllQRInfo(Encoding.UTF8.GetString(response), out var tags)
                || tags.Count == 0)
            {
                throw new InvalidDataException("Python成功响应中没有有效Tag位姿。");
            }
            return tags;
        }
        catch (Exception ex) when (linked.IsCancellationRequested)
        {
            // Any failure after cancellation becomes OperationCanceledException if the caller
            // cancelled, and TimeoutException otherwise.
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            throw new TimeoutException("AprilTag Python请求超时。", ex);
        }
    }

    private Process EnsureProcess()
    {
        Process launchedProcess;
        lock (_processLock)
        {
            // A live process is reused; an exited one is disposed and replaced.
            if (_process is { HasExited: false })
                return _process;

            _process?.Dispose();
            if (!File.Exists(_options.ScriptPath))
                throw new FileNotFoundException("未找到AprilTag脚本。", _options.ScriptPath);

            var start = new ProcessStartInfo(_options.PythonExecutable)
            {
                WorkingDirectory = Path.GetDirectoryName(_options.ScriptPath)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // -X utf8 puts Python in UTF-8 mode, matching the UTF-8 stderr decoding set above.
            start.ArgumentList.Add("-X");
            start.ArgumentList.Add("utf8");
            start.ArgumentList.Add(_options.ScriptPath);
            start.ArgumentList.Add("--worker");
            start.Environment["PYTHONIOENCODING"] = "utf-8";
            start.Environment["APRILTAG_CAMERA_CONFIG"] = JsonSerializer.Serialize(new
            {
                width = _options.ImageWidth,
                height = _options.ImageHeight,
                fx = _options.Fx,
                fy = _options.Fy,
                cx = _options.Cx,
                cy = _options.Cy,
                distortion = _options.DistortionCoefficients,
                tag_size_m = _options.TagSizeMeters,
            });
            launchedProcess = Process.Start(start) ?? throw new InvalidOperationException("Python进程启动失败。");
            _process = launchedProcess;
        }
        // Started outside the lock and not awaited; draining stderr keeps the child from blocking
        // on a full pipe.
        _ = PumpStderrAsync(launchedProcess);
        _log?.Invoke($"AprilTag worker启动 pid={launchedProcess.Id}");
        return launchedProcess;
    }

    private async Task PumpStderrAsync(Process process)
    {
        try
        {
            // Ends when stderr closes, or quietly when Reset kills or disposes the process during
            // a read.
            while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
                _log?.Invoke(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    internal void Reset()
    {
        lock (_processLock)
        {
            if (_process is null) return;
            try
            {
                // Kill(true) ends the whole process tree, then the wait is capped at 2 s; errors
                // from a process that already exited are ignored.
                if (!_process.HasExited) _process.Kill(true);
                _process.WaitForExit(2000);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            finally
            {
                // Always disposed and cleared, so the next EnsureProcess launches a fresh process.
                _process.Dispose();
                _process = null;
            }
        }
    }

    public void Dispose() => Reset();
}
