/*
 * Turns a STEP upload into either an immediate answer or a background conversion, which callers
 * can then poll or cancel. SubmitAsync hands the stream to the CadConversionRunner, which bounds
 * its size and hashes it. The hash and the tessellation options form the cache key. A cached
 * result comes back as a URL; otherwise a StepJob is started and its id returned. TryGetJob and
 * CancelJob look jobs up in the same runner by that id.
 */
using System.Globalization;

namespace dalnebex.Connect.Core;

public sealed record StepSubmitResult(StepSubmitStatus Status, string? Url = null, string? JobId = null,
    long LimitBytes = 0, CadLimitSource LimitSource = CadLimitSource.Configuration, long ObservedBytes = 0);

/// <summary>State of a STEP job; <c>Status</c> is running, done or failed, <c>Percent</c> 0..100.</summary>
public sealed record StepJobSnapshot(string Status, int Percent, string? ResultUrl, string? Message, string? ErrorCode);

public sealed class StepJob : CadConversionJob
{
    public StepJob(string jobId) : base(jobId) { }

    public StepJobSnapshot Snapshot()
    {
        var s = Read();
        // Only Done and Error map to final words; every other runner status reports as "running".
        var status = s.Status switch { CadJobStatus.Done => "done", CadJobStatus.Error => "failed", _ => "running" };
        // Math.Round rounds halves to even, so 48.5 percent shows as 48 and 49.5 shows as 50.
        return new StepJobSnapshot(status, (int)Math.Round(s.Percent), s.ResultUrl, s.Message, s.ErrorCode);
    }
}

/// <summary>
/// Converts uploaded STEP files into the viewer's RVC model with the converter set in
/// <c>StepImport:ConverterPath</c> (else the bundled <c>StepConverter</c> tool); results are cached by content and
/// tessellation and served below <c>/files/</c>.
/// </summary>
public sealed class StepConversionService
{
    public const string ResultPrefix = "step-import/";
    private readonly CadConversionRunner _runner;

    /// <summary>
    /// A non-empty StepImport:ConverterPath wins; otherwise the bundled StepConverter tool is
    /// resolved. The cache folder is step-import under the resolved root.
    /// </summary>
    public StepConversionService(IConfiguration configuration, CadConversionThrottle throttle, ILogger<StepConversionService> logger)
        : this(Path.Combine(ConverterTools.ResolveRoot(configuration), "step-import"),
            configuration["StepImport:ConverterPath"] is { Length: > 0 } exe
                ? exe : ConverterTools.ResolveBundledExe(configuration, "StepConverter", "StepConverter.exe"),
            throttle, logger)
    {
    }

    internal StepConversionService(string cacheDir, string? converterExe, CadConversionThrottle throttle, ILogger logger)
        => _runner = new CadConversionRunner("STEP", cacheDir, converterExe, ".rvc", throttle, logger);

    public string CacheDir => _runner.CacheDir;

    /// <summary>A conversion job started (the tray counts and announces running conversions).</summary>
    public event Action? ConversionStarted;

    /// <summary>A conversion job ended; true when it produced a result.</summary>
    public event Action<bool>? ConversionFinished;

    public async Task<StepSubmitResult> SubmitAsync(Stream upload, string quality, double lin, double ang, string ext,
        CadLimit limit, CancellationToken ct)
    {
        var (work, observed, hash) = await _runner.ReceiveAsync(upload, ext, limit.Bytes, ct).ConfigureAwait(false);
        // A rejected upload has no work file. Zero observed bytes means Empty, and any other count
        // means TooLarge, reported with the limit.
        if (work is null)
            return observed == 0
                ? new StepSubmitResult(StepSubmitStatus.Empty)
                : new StepSubmitResult(StepSubmitStatus.TooLarge, LimitBytes: limit.Bytes, LimitSource: limit.Source, ObservedBytes: observed);

        // Invariant culture and the round-trip "R" format keep the key the same in every locale,
        // e.g. quality fine, lin 0.5, ang 20 gives "fine|0.5|20".
        var options = string.Create(CultureInfo.InvariantCulture, $"{quality}|{lin:R}|{ang:R}");
        var key = CadConversionRunner.CacheKey(hash!, options);
        if (_runner.Cached(key) is { } name)
        {
            // A cache hit needs no conversion, so the received work file is deleted here.
            File.Delete(work);
            return new StepSubmitResult(StepSubmitStatus.CacheHit, Url: ResultPrefix + name, ObservedBytes: observed);
        }

        var job = new StepJob(Guid.NewGuid().ToString("N"));
        ConversionStarted?.Invoke();
        // The task is not awaited, so SubmitAsync returns at once. The continuation reports
        // success only when the snapshot reads "done". The URL prefix matches ResultPrefix.
        _ = _runner.Start(job, work, key,
            ["--lin", lin.ToString("R", CultureInfo.InvariantCulture), "--ang", ang.ToString("R", CultureInfo.InvariantCulture)],
            "/files/" + ResultPrefix).ContinueWith(_ => ConversionFinished?.Invoke(job.Snapshot().Status == "done"), TaskScheduler.Default);
        return new StepSubmitResult(StepSubmitStatus.Accepted, JobId: job.JobId, ObservedBytes: observed);
    }

    public bool TryGetJob(string jobId, out StepJob? job)
    {
        // A job of another type stored under that id yields null and false.
        job = _runner.TryGet(jobId, out var found) ? found as StepJob : null;
        return job is not null;
    }

    public void CancelJob(string jobId) => _runner.Cancel(jobId);
}
