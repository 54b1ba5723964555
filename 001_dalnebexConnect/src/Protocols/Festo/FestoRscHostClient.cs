using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using dalnebex.Connect.Core;
using dalnebex.Connect.FestoRscHost;

namespace dalnebex.Connect.Protocols.Festo;

/// <summary>
/// Owns one FestoRscHost process over stdio: long-lived, serialized request/response,
/// detection of crash/timeout, Windows Job Object lifetime handling, stderr draining.
/// </summary>
internal sealed class FestoRscHostClient : IDisposable
{
    // Per-request processing timeout (process + response). Held in a mutable property,
    // not a const, so callers can raise it for longer operations.
    internal TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    // Default bound on waiting for the request queue; lifted to the processing timeout
    // whenever that is longer.
    internal static TimeSpan BusyWaitTimeout { get; set; } = TimeSpan.FromSeconds(150);

    private readonly ILogger _logger;
    private readonly Func<ProcessStartInfo> _launcher;
    private Process? _process;
    // Single mutex: all pipe I/O on the host's stdio is serialized. Held across writing a
    // request AND reading its response.
    private readonly SemaphoreSlim _requests = new(1, 1);
    private readonly object _stderrGate = new();
    private readonly Queue<(string Text, int Bytes)> _stderrTail = new();
    private const int MaxStderrLines = 20;
    private const int MaxStderrBytes = 4096;
    private int _stderrBytes;
    private Task? _stderr;
    private DevServerProcessHandle.SafeJobHandle? _job;
    private int _exitLogged;
    private int _nextId;
    private bool _dead;
    private bool _disposed;
    // Redacted from every surfaced log/stderr message: a connect request carries the
    // password in its own parameters.
    private volatile string? _password;

    internal FestoRscHostClient(
        ILogger logger, Func<ProcessStartInfo>? launcher = null, IConfiguration? configuration = null)
    {
        _logger = logger;
        _launcher = launcher ?? (() => DefaultStartInfo(configuration));
    }

    internal static ProcessStartInfo DefaultStartInfo(IConfiguration? configuration = null)
    {
        var exe = ConverterTools.ResolveBundledExe(
            configuration, Names.EnvFestoRscHostPath, Names.FestoRscHostExe);
        if (!File.Exists(exe))
        {
            throw new FestoHostException(Names.FestoRscHostDiagExe1 + exe + Names.FestoRscHostDiagExe2);
        }

        return new(exe)
        {
            Arguments = string.Empty,
            WorkingDirectory = Path.GetDirectoryName(exe)
        };
    }

    internal int ProcessId => _process?.Id ?? 0;

    internal bool IsAlive => !_dead && !_disposed && _process is { HasExited: false };

    internal void EnsureAlive(string op)
    {
        if (IsAlive) return;
        var exited = Exited(op);
        MarkDead();
        throw exited;
    }

    internal void Start()
    {
        // Each instance is single use: a second Start, or a Start after Dispose, throws instead of
        // replacing the process.
        if (_disposed || _process is not null) throw new InvalidOperationException(Names.FestoRscHostClientDisposedOrStarted);
        var info = _launcher();
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        // Fixed UTF-8 without BOM on all pipes.
        info.StandardInputEncoding = info.StandardOutputEncoding = info.StandardErrorEncoding = new UTF8Encoding(false);
        _process = new() { StartInfo = info };
        try
        {
            _process.Start();
            // The job is created only after the process starts. A null job is accepted off
            // Windows, but on Windows it is fatal because nothing else would tie the host's
            // lifetime to this process.
            _job = DevServerProcessHandle.SafeJobHandle.CreateKillOnClose();
            if (_job is null && OperatingSystem.IsWindows()) throw new FestoHostException(Names.FestoRscHostDiagJob);
            if (_job is not null && !_job.TryAssign(_process)) throw new FestoHostException(Names.FestoRscHostDiagAssign);

            _stderr = DrainStderrAsync(_process);
        }
        catch
        {
            // A failed launch or job assignment leaves the client dead, so any started process is
            // killed and later calls fail fast.
            MarkDead();
            throw;
        }
    }

    // Replace the connection password wherever it may surface (rejected-request
    // diagnostics, host stderr).
    private string Redact(string value)
    {
        var pw = _password;
        return string.IsNullOrEmpty(pw)
            ? value
            : value.Replace(pw, Names.SixRedacted, StringComparison.Ordinal);
    }

    // Bound the stderr-tail bytes independently of the line count.
    private static string TruncateStderrLine(string line)
    {
        // The line is cut so that its UTF-8 bytes plus the 3-byte per-line charge fit in
        // MaxStderrBytes. The encoder with flush stops on a whole character, so a multi-byte
        // character is never split.
        if (Encoding.UTF8.GetByteCount(line) > MaxStderrBytes - 3)
        {
            var scratch = new byte[MaxStderrBytes - 3];
            Encoding.UTF8.GetEncoder().Convert(
                line.AsSpan(), scratch, flush: true, out var charsUsed, out _, out _);
            line = line[..charsUsed];
        }

        return line;
    }

    private void RememberStderr(string line)
    {
        line = TruncateStderrLine(line);
        // Every entry is charged its UTF-8 bytes plus 3. Because a single entry is at most 4096,
        // the newest line always survives eviction.
        var bytes = Encoding.UTF8.GetByteCount(line) + 3;
        lock (_stderrGate)
        {
            _stderrTail.Enqueue((line, bytes));
            _stderrBytes += bytes;
            // The oldest lines are dropped until both bounds hold. For example, 21 short lines
            // drop one, and two 3000-byte lines drop the older.
            while (_stderrTail.Count > MaxStderrLines || _stderrBytes > MaxStderrBytes)
            {
                _stderrBytes -= _stderrTail.Dequeue().Bytes;
            }
        }
    }

    private async Task DrainStderrAsync(Process process)
    {
        try
        {
            // ReadLineAsync returns null at end of stream, which ends the drain when the host
            // closes stderr.
            while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                var message = Redact(line);
                RememberStderr(message);
                _logger.LogDebug(Names.FestoRscHostDiagStderr, message);
            }
        }
        catch (ObjectDisposedException)
        {
            // The process was disposed while the stream was being read.
        }
        catch (IOException)
        {
            // Expected when the host exits, is killed, or is disposed while the stream is being read.
        }
    }

    internal async Task<JObject> RequestAsync(
        string op,
        JObject? arguments = null,
        CancellationToken ct = default,
        TimeSpan? timeout = null,
        bool abandonOnCancel = false,
        TimeSpan? queueTimeout = null)
    {
        ct.ThrowIfCancellationRequested();
        // queueTimeout bounds only the wait for _requests. By default it is the longer of
        // the processing timeout and BusyWaitTimeout.
        var processingTimeout = timeout ?? RequestTimeout;
        // For example, a 200 s timeout waits up to 200 s for the queue, and a 30 s timeout waits
        // 150 s.
        var effectiveQueueTimeout = queueTimeout ?? (processingTimeout > BusyWaitTimeout ? processingTimeout : BusyWaitTimeout);

        // When the caller wants to abandon a request it has stopped waiting for, the
        // request runs detached from the caller's cancellation: it completes on its own
        // under its own processing timeout, and the mutex is released by the `finally`
        // path of the request itself.
        var work = RequestCoreAsync(op, arguments, abandonOnCancel ? CancellationToken.None : ct, processingTimeout, effectiveQueueTimeout);
        if (!abandonOnCancel)
        {
            return await work.ConfigureAwait(false);
        }

        // A detached call's late fault must never leave its task's exception unobserved.
        work.ContinueWith(
            static t => _ = t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // Only the caller's wait is cancelled here. The detached request keeps the mutex until its
        // own timeout or response, and a caller cancel never kills the host.
        return await work.WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task<JObject> RequestCoreAsync(
        string op,
        JObject? arguments,
        CancellationToken ct,
        TimeSpan timeout,
        TimeSpan queueTimeout)
    {
        // The queue-wait bound is its own cancellation source and, unlike the processing
        // deadline, performs no host kill.
        using var waitDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            waitDeadline.CancelAfter(queueTimeout);
            await _requests.WaitAsync(waitDeadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A queue-wait timeout is distinguished from caller cancellation. The mutex was not
            // acquired, so nothing is released and the host is left running.
            if (ct.IsCancellationRequested) throw;
            throw new FestoHostException(op + Names.FestoRscHostClientDiagQueueWait);
        }

        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(timeout);

            // This is checked after taking the mutex, so a request queued behind a failing one
            // sees the dead state.
            EnsureAlive(op);
            // The clone keeps the id and op fields out of the caller's object.
            var request = arguments is null ? new JObject() : (JObject)arguments.DeepClone();
            var id = ++_nextId;
            request[Names.SixId] = id;
            request[Names.SixOp] = op;
            if (op == Names.OpConnect)
            {
                // The password is captured before the write, so stderr the host emits during
                // connect is already redacted.
                _password = (string?)request[Names.SixPassword];
            }

            try
            {
                await _process!.StandardInput.WriteLineAsync(
                    request.ToString(Newtonsoft.Json.Formatting.None).AsMemory(),
                    deadline.Token).ConfigureAwait(false);
                await _process.StandardInput.FlushAsync(deadline.Token).ConfigureAwait(false);

                var line = await _process.StandardOutput.ReadLineAsync(deadline.Token).ConfigureAwait(false);
                // A null line means stdout hit end of stream, so the host is gone.
                if (line is null) throw Exited(op);

                JObject response;
                try
                {
                    response = HostProtocol.Parse(line);
                }
                catch
                {
                    throw new FestoHostException(op + Names.FestoRscHostDiagMalformedResponse);
                }

                // A wrong id means responses are out of step with requests. The resulting
                // FestoHostException marks the host dead, because no later response could be
                // paired.
                if ((int?)response[Names.SixId] != id)
                {
                    throw new FestoHostException(op + Names.FestoRscHostDiagProtocol);
                }

                if ((bool?)response[Names.SixOk] != true)
                {
                    var error = response[Names.SixError] as JObject
                        ?? throw new FestoHostException(op + Names.FestoRscHostDiagNoError);
                    // Every string in the error payload is redacted before it leaves this class.
                    foreach (var value in error.Descendants().OfType<JValue>())
                    {
                        if (value.Type == JTokenType.String) value.Value = Redact((string)value!);
                    }

                    // A failure the host reports leaves the pipe in step, so the process stays
                    // usable.
                    throw new FestoRscException(op, error);
                }

                return response[Names.SixResult] as JObject
                    ?? throw new FestoHostException(op + Names.FestoRscHostDiagNoResult);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation first asks the host to shut down. A processing timeout goes
                // straight to the kill. In both cases a half-written request or unread response
                // would desync the pipe, so the host is marked dead.
                if (ct.IsCancellationRequested)
                {
                    await TryGracefulShutdownAsync().ConfigureAwait(false);
                }

                MarkDead();
                if (ct.IsCancellationRequested) throw;
                throw new FestoHostException(op + Names.FestoRscHostClientDiagProcessTimeout);
            }
            catch (FestoRscException)
            {
                throw;
            }
            catch (FestoHostException)
            {
                MarkDead();
                throw;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                var exited = Exited(op);
                MarkDead();
                throw exited;
            }
        }
        finally
        {
            _requests.Release();
        }
    }

    private async Task TryGracefulShutdownAsync()
    {
        // IsAlive turns false before the shutdown exchange, so no other path treats the host as
        // usable.
        _dead = true;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            if (_process is null || _process.HasExited) return;

            JObject request = new()
            {
                [Names.SixId] = ++_nextId,
                [Names.SixOp] = Names.OpShutdown
            };
            await _process.StandardInput.WriteLineAsync(
                request.ToString(Newtonsoft.Json.Formatting.None).AsMemory(),
                timeout.Token).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync(timeout.Token).ConfigureAwait(false);
            await _process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // The caller already timed out; timeout/pipe failure falls through to MarkDead's job-handle kill.
        }
    }

    private FestoHostException Exited(string op)
    {
        var code = Names.SixUnknown;
        var exited = false;
        try
        {
            // The 100 ms wait lets a host that is just dying report its exit code instead of
            // "unknown".
            if (_process is not null && (_process.HasExited || _process.WaitForExit(100)))
            {
                code = _process.ExitCode.ToString();
                exited = true;
            }
        }
        catch (InvalidOperationException)
        {
            // The process was never started or its handle detached; keep the unknown state.
        }

        if (exited)
        {
            // The drain gets a bounded moment to record the host's last stderr lines.
            try { _stderr?.Wait(500); }
            catch (AggregateException) { /* the tail recorded so far is used */ }
        }

        string stderr;
        lock (_stderrGate)
        {
            // Lines are redacted again because the password may have been learned after they were
            // stored. They are also truncated and trimmed again because the replacement can change
            // their length.
            var sanitized = _stderrTail.Select(entry => TruncateStderrLine(Redact(entry.Text))).ToArray();
            var total = sanitized.Sum(line => Encoding.UTF8.GetByteCount(line) + 3);
            var skip = 0;
            while (total > MaxStderrBytes)
            {
                total -= Encoding.UTF8.GetByteCount(sanitized[skip++]) + 3;
            }

            stderr = string.Join(Names.SixLf, sanitized.Skip(skip));
        }

        var message = op + Names.SixnExitedExitcodeTextcode + code + Names.Tq;
        if (stderr.Length > 0) message += Names.SixColonNbeginstderrColonResponsestderr + stderr;
        // Only the first observed exit is logged. Later failures still get the message but no
        // second warning.
        if (exited && Interlocked.Exchange(ref _exitLogged, 1) == 0)
        {
            _logger.LogWarning(Names.FestoRscHostDiagExited, message);
        }

        return new(message);
    }

    private void MarkDead()
    {
        _dead = true;
        try
        {
            if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process already exited/disposed before the kill — nothing left to kill.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Kill denied (e.g. already-exited race on Windows) — best-effort teardown.
        }
        finally
        {
            // The job was created kill-on-close, so closing its handle also ends any host process
            // still assigned to it.
            _job?.Dispose();
            _job = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        var timer = Stopwatch.StartNew();
        try
        {
            // Synchronous IDisposable path: block on the shutdown exchange, bounded to 2 s.
            if (IsAlive) RequestAsync(Names.OpShutdown, timeout: TimeSpan.FromSeconds(2), queueTimeout: TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            // The remaining part of the same 2 s budget is used, and it is clamped to 0 once
            // spent.
            if (_process is { HasExited: false }) _process.WaitForExit(Math.Max(0, 2_000 - (int)timer.ElapsedMilliseconds));
        }
        catch
        {
            // Failures are ignored in the disposal path; MarkDead below kills the process.
        }
        finally
        {
            MarkDead();
            _disposed = true;
            // Waiting here lets the stderr drain finish before the Process object is disposed.
            try { _process?.WaitForExit(2_000); _stderr?.Wait(2_000); }
            catch { /* Process disposed exits and bounded drains are expected during teardown. */ }
            _process?.Dispose();
            _password = null;
        }
    }
}
