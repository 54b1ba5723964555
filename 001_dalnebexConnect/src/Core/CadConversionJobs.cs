/*
 * Runs CAD conversions through an external converter process, with a job object per conversion
 * that callers poll. ReceiveAsync streams the upload into a work file while hashing it, and
 * CacheKey combines that hash with the options. Cached answers when a result file already exists;
 * otherwise Start registers a job and runs it in the background under the shared throttle. Each
 * job moves from queued to running to done or error under its own lock and ignores changes once
 * terminal. Finished jobs stay findable for 30 minutes and are pruned when a later job starts.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;

namespace dalnebex.Connect.Core;

/// <summary>One CAD conversion job: its phase, progress and result.</summary>
public abstract class CadConversionJob
{
    /// <summary>
    /// Guards the status and result fields so Read returns a consistent snapshot while the runner
    /// thread updates them.
    /// </summary>
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cancel = new();
    private string _status = CadJobStatus.Queued;
    private double _percent;
    private string? _resultUrl;
    private string? _message;
    private string? _errorCode;

    protected CadConversionJob(string jobId) => JobId = jobId;

    public string JobId { get; }
    public CancellationToken CancelToken => _cancel.Token;
    public DateTime? CompletedUtc { get; private set; }

    /// <summary>
    /// Done and Error are the only terminal states; cancellation also ends in Error.
    /// </summary>
    public bool IsTerminal { get { lock (_lock) return _status is CadJobStatus.Done or CadJobStatus.Error; } }

    public void Cancel()
    {
        // A disposed token source is tolerated; the job is failed as cancelled either way, and a
        // job already done or failed keeps its outcome.
        try { _cancel.Cancel(); }
        catch (ObjectDisposedException) { }
        Fail("cancelled", "The conversion was cancelled.");
    }

    /// <summary>
    /// Only a queued job starts; Progress only moves a running job and clamps the value to 0..100,
    /// so 130 becomes 100.
    /// </summary>
    internal void Start() { lock (_lock) if (_status == CadJobStatus.Queued) _status = CadJobStatus.Running; }

    internal void Progress(double percent) { lock (_lock) if (_status == CadJobStatus.Running) _percent = Math.Clamp(percent, 0, 100); }

    internal void Complete(string resultUrl)
    {
        lock (_lock)
        {
            // The first terminal outcome wins: a late Complete after a cancel, or a Fail after
            // completion, is ignored.
            if (_status is CadJobStatus.Done or CadJobStatus.Error) return;
            _status = CadJobStatus.Done;
            _percent = 100;
            _resultUrl = resultUrl;
            // CompletedUtc starts the retention clock that Prune measures.
            CompletedUtc = DateTime.UtcNow;
        }
    }

    internal void Fail(string code, string message)
    {
        lock (_lock)
        {
            if (_status is CadJobStatus.Done or CadJobStatus.Error) return;
            _status = CadJobStatus.Error;
            _errorCode = code;
            _message = message;
            CompletedUtc = DateTime.UtcNow;
        }
    }

    protected (string Status, double Percent, string? ResultUrl, string? Message, string? ErrorCode) Read()
    {
        lock (_lock) return (_status, _percent, _resultUrl, _message, _errorCode);
    }
}

/// <summary>
/// The common path of the CAD converters: the upload is copied to a work file under the byte limit, the
/// content hash plus the conversion options make the cache key, a cached result answers at once, else a
/// job runs the configured converter executable (<c>--input --output</c> plus the options; progress lines
/// <c>progress N</c> on standard output) with at most <see cref="CadConversionThrottle.MaxConcurrent"/> at once.
/// </summary>
public sealed class CadConversionRunner
{
    /// <summary>
    /// Terminal jobs older than this are dropped on the next Start; unfinished jobs are kept.
    /// </summary>
    private static readonly TimeSpan JobRetention = TimeSpan.FromMinutes(30);
    private readonly ConcurrentDictionary<string, CadConversionJob> _jobs = new(StringComparer.Ordinal);
    private readonly CadConversionThrottle _throttle;
    private readonly ILogger _logger;

    public CadConversionRunner(string kind, string cacheDir, string? converterExe, string resultExtension,
        CadConversionThrottle throttle, ILogger logger)
    {
        Kind = kind;
        CacheDir = cacheDir;
        ConverterExe = converterExe;
        ResultExtension = resultExtension;
        _throttle = throttle;
        _logger = logger;
        // Work files and temporary outputs live in a work subfolder, while results sit in the
        // cache directory itself.
        Directory.CreateDirectory(Path.Combine(CacheDir, "work"));
    }

    public string Kind { get; }
    public string CacheDir { get; }
    public string? ConverterExe { get; }
    public string ResultExtension { get; }

    /// <summary>Copies the upload to a work file; null bytes when it exceeds the limit.</summary>
    public async Task<(string? WorkFile, long Observed, string? Hash)> ReceiveAsync(Stream upload, string extension,
        long limitBytes, CancellationToken ct)
    {
        // A random name opened with CreateNew keeps concurrent uploads apart; a clash throws
        // instead of overwriting.
        var work = Path.Combine(CacheDir, "work", Guid.NewGuid().ToString("N") + extension);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long observed = 0;
        var buffer = new byte[81920];
        await using (var file = new FileStream(work, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
        {
            int read;
            while ((read = await upload.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // Bytes are counted before the limit check, so the chunk that crosses the limit is
                // neither hashed nor written.
                observed += read;
                if (observed > limitBytes)
                {
                    // Read on only to count what the client sent; nothing more is stored.
                    while ((read = await upload.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) observed += read;
                    break;
                }
                sha.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
        }
        // Oversized and empty uploads both return a null file and hash, with Observed telling them
        // apart; the partial file is deleted.
        if (observed > limitBytes || observed == 0)
        {
            TryDelete(work);
            return (null, observed, null);
        }
        // The hash is the lower-case hex SHA-256 of exactly the bytes written.
        return (work, observed, Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>
    /// The key is the first 32 hex characters of SHA-256 over the hash, a bar and the options, so
    /// the same file with other options is cached separately.
    /// </summary>
    public static string CacheKey(string hash, string options) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hash + "|" + options))).ToLowerInvariant()[..32];

    /// <summary>The relative result name of a finished conversion, when cached.</summary>
    public string? Cached(string key)
    {
        // This is the same name that RunAsync moves a finished output to.
        var name = key + ResultExtension;
        return File.Exists(Path.Combine(CacheDir, name)) ? name : null;
    }

    /// <summary>Starts a job converting the work file; the work file belongs to the job from here on.</summary>
    public Task Start(CadConversionJob job, string workFile, string key, IReadOnlyList<string> options, string resultPrefix)
    {
        // The job is registered before the task runs, so TryGet and Cancel find it at once; the
        // returned task ends when the conversion ends.
        _jobs[job.JobId] = job;
        Prune();
        return Task.Run(() => RunAsync(job, workFile, key, options, resultPrefix));
    }

    public bool TryGet(string jobId, out CadConversionJob? job) => _jobs.TryGetValue(jobId, out job);

    public void Cancel(string jobId)
    {
        if (_jobs.TryGetValue(jobId, out var job)) job.Cancel();
    }

    private async Task RunAsync(CadConversionJob job, string workFile, string key, IReadOnlyList<string> options,
        string resultPrefix)
    {
        // The job id in the temporary name keeps two jobs with the same key from writing one file;
        // the later final move overwrites the result.
        var output = Path.Combine(CacheDir, "work", key + "-" + job.JobId + ResultExtension);
        try
        {
            // The job stays queued until a slot is free; the wait honours cancellation, and the
            // slot is released when the method leaves.
            using var slot = await _throttle.AcquireAsync(job.CancelToken).ConfigureAwait(false);
            job.Start();
            // A missing converter fails the job as converter_unavailable, but only after a slot
            // has been taken.
            if (string.IsNullOrWhiteSpace(ConverterExe) || !File.Exists(ConverterExe))
            {
                job.Fail("converter_unavailable", $"No {Kind} converter is installed on this machine.");
                return;
            }
            var start = new ProcessStartInfo(ConverterExe)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            start.ArgumentList.Add("--input"); start.ArgumentList.Add(workFile);
            start.ArgumentList.Add("--output"); start.ArgumentList.Add(output);
            foreach (var option in options) start.ArgumentList.Add(option);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The converter did not start.");
            // Standard error is drained concurrently while standard output is read line by line,
            // so neither pipe can fill and stall the converter.
            var errors = process.StandardError.ReadToEndAsync(job.CancelToken);
            try
            {
                while (await process.StandardOutput.ReadLineAsync(job.CancelToken).ConfigureAwait(false) is { } line)
                {
                    // A line such as "progress 42.5" is parsed after its 9-character prefix with
                    // invariant culture; other lines are ignored.
                    if (line.StartsWith("progress ", StringComparison.Ordinal) &&
                        double.TryParse(line.AsSpan(9), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                        job.Progress(percent);
                }
                await process.WaitForExitAsync(job.CancelToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the converter and its children are killed, an already exited
                // process is ignored, and the rethrow marks the job cancelled.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            var stderr = (await errors.ConfigureAwait(false)).Trim();
            // Success needs exit code 0 and an existing output file; the failure text prefers
            // trimmed stderr over the exit code.
            if (process.ExitCode != 0 || !File.Exists(output))
            {
                job.Fail("conversion_failed", stderr.Length > 0 ? stderr : $"The {Kind} converter ended with code {process.ExitCode}.");
                return;
            }
            var name = key + ResultExtension;
            File.Move(output, Path.Combine(CacheDir, name), overwrite: true);
            // The published result is the prefix plus the cached name.
            job.Complete(resultPrefix + name);
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any point, including the slot wait, fails the job as cancelled.
            job.Fail("cancelled", "The conversion was cancelled.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        {
            _logger.LogWarning(ex, "{Kind} conversion {Job} failed", Kind, job.JobId);
            job.Fail("conversion_failed", ex.Message);
        }
        finally
        {
            // Both files are deleted on every path; after a successful move the output is gone,
            // and deleting it does nothing.
            TryDelete(workFile);
            TryDelete(output);
        }
    }

    private void Prune()
    {
        var now = DateTime.UtcNow;
        // Removing entries while enumerating a ConcurrentDictionary is allowed; running jobs have
        // no CompletedUtc and are kept.
        foreach (var (id, job) in _jobs)
            if (job.CompletedUtc is { } done && now - done > JobRetention) _jobs.TryRemove(id, out _);
    }

    private static void TryDelete(string path)
    {
        // Delete failures are swallowed; File.Delete does not throw for a missing file.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
