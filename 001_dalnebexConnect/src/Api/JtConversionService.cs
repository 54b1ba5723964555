/*
 * Accepts uploaded JT files and converts them to .glb results through a CadConversionRunner.
 * SubmitAsync receives the upload under a byte limit. It then checks the runner's cache, keyed by
 * the content hash plus the level-of-detail and up-axis options, and either returns the cached
 * result URL or starts a job. Callers follow that job by id through TryGetJob and can stop it with
 * CancelJob.
 */
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>
/// LimitBytes and LimitSource are set only for TooLarge; ObservedBytes is set for TooLarge,
/// CacheHit and Accepted and stays 0 for Empty.
/// </summary>
public sealed record JtSubmitResult(JtSubmitStatus Status, string? Url = null, string? JobId = null,
    long LimitBytes = 0, CadLimitSource LimitSource = CadLimitSource.Configuration, long ObservedBytes = 0);

/// <summary>State of a JT job; <c>Status</c> is one of <see cref="CadJobStatus"/>.</summary>
public sealed record JtJobSnapshot(string Status, double Percent, string? ResultUrl, string? Message, string? ErrorCode);

public sealed class JtJob : CadConversionJob
{
    public JtJob(string jobId) : base(jobId) { }

    /// <summary>
    /// Flattens the state read from the base job into the public snapshot record.
    /// </summary>
    public JtJobSnapshot Snapshot()
    {
        var s = Read();
        return new JtJobSnapshot(s.Status, s.Percent, s.ResultUrl, s.Message, s.ErrorCode);
    }
}

/// <summary>
/// Converts uploaded JT files (level of detail, up axis) with the converter set in <c>JtImport:ConverterPath</c>
/// (else the bundled <c>JtConverter</c> tool); results are cached by content and options below <c>/files/</c>.
/// </summary>
public sealed class JtConversionService
{
    public const string ResultPrefix = "jt-import/";
    private readonly CadConversionRunner _runner;

    /// <summary>
    /// A non-empty JtImport:ConverterPath wins; otherwise the bundled JtConverter tool is resolved,
    /// and the cache folder is jt-import under the converter tool root.
    /// </summary>
    public JtConversionService(IConfiguration configuration, CadConversionThrottle throttle, ILogger<JtConversionService> logger)
        : this(Path.Combine(ConverterTools.ResolveRoot(configuration), "jt-import"),
            configuration["JtImport:ConverterPath"] is { Length: > 0 } exe
                ? exe : ConverterTools.ResolveBundledExe(configuration, "JtConverter", "JtConverter.exe"),
            throttle, logger)
    {
    }

    internal JtConversionService(string cacheDir, string? converterExe, CadConversionThrottle throttle, ILogger logger)
        => _runner = new CadConversionRunner("JT", cacheDir, converterExe, ".glb", throttle, logger);

    public string CacheDir => _runner.CacheDir;

    public async Task<JtSubmitResult> SubmitAsync(Stream upload, string lod, string up, CadLimit limit, CancellationToken ct)
    {
        var (work, observed, hash) = await _runner.ReceiveAsync(upload, ".jt", limit.Bytes, ct).ConfigureAwait(false);
        // A null work file means nothing usable was kept: zero observed bytes is reported as an
        // empty upload, any other count as over the limit.
        if (work is null)
            return observed == 0
                ? new JtSubmitResult(JtSubmitStatus.Empty)
                : new JtSubmitResult(JtSubmitStatus.TooLarge, LimitBytes: limit.Bytes, LimitSource: limit.Source, ObservedBytes: observed);

        // The options join the hash in the key, so lod "high" with up "z" gives "high|z" and the
        // same file with other options is converted again instead of served from cache.
        var key = CadConversionRunner.CacheKey(hash!, lod + "|" + up);
        if (_runner.Cached(key) is { } name)
        {
            // On a hit the received copy is not needed, so it is deleted before returning.
            File.Delete(work);
            return new JtSubmitResult(JtSubmitStatus.CacheHit, Url: ResultPrefix + name, ObservedBytes: observed);
        }

        // Format "N" gives 32 hex digits without hyphens.
        var job = new JtJob(Guid.NewGuid().ToString("N"));
        // Results are published under /files/jt-import/, the same prefix the cache-hit URL uses.
        _runner.Start(job, work, key, ["--lod", lod, "--up", up], "/files/" + ResultPrefix);
        return new JtSubmitResult(JtSubmitStatus.Accepted, JobId: job.JobId, ObservedBytes: observed);
    }

    public bool TryGetJob(string jobId, out JtJob? job)
    {
        // An id the runner holds for a job of another type gives false here, because the cast
        // yields null.
        job = _runner.TryGet(jobId, out var found) ? found as JtJob : null;
        return job is not null;
    }

    public void CancelJob(string jobId) => _runner.Cancel(jobId);
}
