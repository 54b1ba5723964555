/*
 * Supports importing SimReady USD assets. SimReadyIds checks dataset, commit and asset names.
 * SimReadyPackageFetcher builds hub URLs, lists a dataset tree, downloads files with their SHA-256
 * and caches thumbnails on disk. SimReadyIndexService builds the asset index once, in the
 * background, from the configured datasets. UsdConversionService downloads an asset into a per-job
 * work folder, runs the external converter and stores the GLB in UsdConversionCache, reporting
 * failures as an HTTP status with a stable code.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>Texts of the REST endpoints (SimReady/USD; status of interfaces that are not admitted).</summary>
internal static class Resources
{
    internal static class Rest
    {
        /// <summary>Ends "{type} ist auf dieser Plattform ausgeschlossen".</summary>
        public const string ExcludedSuffix = "; die Schnittstelle wird hier nicht gestartet.";
        /// <summary>Ends "{type} ist in dieser Build nicht freigegeben".</summary>
        public const string StatsNotAllowedSuffix = "; die Schnittstelle wird nicht gestartet.";
        /// <summary>
        /// Refusal texts for conversion requests and for SimReady ids that fail validation.
        /// </summary>
        public const string SimReadyConvertRate = "Too many conversion requests. Try again in a minute.";
        public const string JobQueueFull = "Too many conversions are queued. Try again when one has finished.";
        public const string SimReadySufIds = "Invalid dataset, commit or asset name.";
    }
}

/// <summary>Texts of converter lookups.</summary>
internal static class ConverterLocator
{
    internal static class Text
    {
        public const string NoConverter = "No USD converter is installed on this machine.";
    }
}

/// <summary>A refused SimReady request: the HTTP status, a stable code and the text.</summary>
public sealed class SimReadyException(int httpCode, string code, string message) : Exception(message)
{
    /// <summary>
    /// The status the refusal maps to, for example 404 for a missing asset or thumbnail and 502
    /// when the hub answers with another error; Code is the stable machine-readable key beside it.
    /// </summary>
    public int HttpCode { get; } = httpCode;
    public string Code { get; } = code;
}

/// <summary>Checks the ids that name a SimReady asset: <c>owner/name</c>, a commit hash, a relative USD path.</summary>
public static class SimReadyIds
{
    /// <summary>
    /// Two segments of 1 to 96 characters, each starting with a letter or digit: "owner/name"
    /// passes, while "owner/name/x" and "-owner/name" do not.
    /// </summary>
    private static readonly Regex DatasetPattern =
        new("^[A-Za-z0-9][A-Za-z0-9._-]{0,95}/[A-Za-z0-9][A-Za-z0-9._-]{0,95}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Lowercase hex of 7 to 40 digits, so both short and full hashes pass but uppercase ones do
    /// not.
    /// </summary>
    private static readonly Regex CommitPattern = new("^[0-9a-f]{7,40}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// All three must pass. The asset must be a relative forward-slash path of 1 to 512 characters
    /// with no empty, "." or ".." segment and no control character: "props/chair.usd" passes, while
    /// "/chair.usd", "a//b.usd" and "../b.usd" fail.
    /// </summary>
    public static bool AreValid(string? dataset, string? commit, string? asset) =>
        dataset is not null && DatasetPattern.IsMatch(dataset)
        && commit is not null && CommitPattern.IsMatch(commit)
        && asset is { Length: > 0 and <= 512 } && !asset.StartsWith('/') && !asset.Contains('\\')
        && asset.Split('/').All(part => part.Length > 0 && part != "." && part != "..")
        && asset.All(c => !char.IsControl(c));
}

/// <summary>Finds the USD→glTF converter: <c>UsdImport:ConverterPath</c>, else the bundled <c>UsdConverter</c> tool.</summary>
public sealed class UsdConverterLocator(IConfiguration configuration)
{
    /// <summary>
    /// A non-empty UsdImport:ConverterPath wins, and an empty or missing value falls back to the
    /// bundled tool; the path is resolved once, at construction.
    /// </summary>
    public string ExePath { get; } = configuration["UsdImport:ConverterPath"] is { Length: > 0 } exe
        ? exe : ConverterTools.ResolveBundledExe(configuration, "UsdConverter", "UsdConverter.exe");

    /// <summary>
    /// Checked on every read, so a converter that appears or disappears later is noticed.
    /// </summary>
    public bool IsAvailable => File.Exists(ExePath);
}

/// <summary>Downloads SimReady files (packages and thumbnails) from the Hugging Face dataset repository at a fixed commit.</summary>
public sealed class SimReadyPackageFetcher
{
    public const string PngContentType = "image/png";
    private const string DefaultHub = "https://huggingface.co";
    /// <summary>
    /// One client shared by every fetcher instance; each request may take up to ten minutes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _thumbDir;
    private readonly string _hub;

    /// <param name="hub">The dataset hub (<c>UsdImport:HubUrl</c>); Hugging Face when not set.</param>
    public SimReadyPackageFetcher(UsdImportOptions options, string? hub = null)
    {
        // A blank value selects DefaultHub. Trailing slashes are removed so the URLs built below
        // have exactly one slash after the hub.
        _hub = string.IsNullOrWhiteSpace(hub) ? DefaultHub : hub.TrimEnd('/');
        _thumbDir = Path.Combine(options.DataRoot, "usd-import", "thumbnails");
        // Created up front so that writes to the thumbnail cache never meet a missing folder.
        Directory.CreateDirectory(_thumbDir);
    }

    /// <summary>
    /// Each path segment is escaped on its own, so the slashes stay separators: dataset "o/n",
    /// commit "abc1234" and path "my dir/a b.usd" give
    /// {hub}/datasets/o/n/resolve/abc1234/my%20dir/a%20b.usd. The dataset and the commit are
    /// inserted as they are.
    /// </summary>
    public string FileUrl(string dataset, string commit, string path) =>
        $"{_hub}/datasets/{dataset}/resolve/{commit}/{string.Join('/', path.Split('/').Select(Uri.EscapeDataString))}";

    /// <summary>The asset's thumbnail (<c>.thumbs/256x256/{file}.png</c> beside it), cached on disk.</summary>
    public async Task<byte[]> GetThumbnailAsync(string dataset, string commit, string asset, CancellationToken ct)
    {
        // The cache file name is the SHA-256 hex of "dataset|commit|asset", so any id yields a
        // valid file name and each commit caches its own image.
        var cached = Path.Combine(_thumbDir, Hash($"{dataset}|{commit}|{asset}") + ".png");
        if (File.Exists(cached)) return await File.ReadAllBytesAsync(cached, ct).ConfigureAwait(false);
        // For "props/chair.usd" the folder is "props/" and the thumbnail path becomes
        // "props/.thumbs/256x256/chair.usd.png"; an asset at the root has an empty folder.
        var folder = asset.Contains('/') ? asset[..(asset.LastIndexOf('/') + 1)] : "";
        var thumb = folder + ".thumbs/256x256/" + Path.GetFileName(asset) + ".png";
        using var response = await Http.GetAsync(FileUrl(dataset, commit, thumb), ct).ConfigureAwait(false);
        // A missing thumbnail is reported as 404; any other non-success answer becomes 502, with
        // the upstream status in the text.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new SimReadyException(404, "not_found", "The asset has no thumbnail.");
        if (!response.IsSuccessStatusCode)
            throw new SimReadyException(502, "fetch_failed", $"The dataset server answered {(int)response.StatusCode}.");
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // The image is written to a temporary file and then moved over the cache name, so a reader
        // never sees a half-written PNG under the final name.
        await File.WriteAllBytesAsync(cached + ".tmp", bytes, ct).ConfigureAwait(false);
        File.Move(cached + ".tmp", cached, overwrite: true);
        return bytes;
    }

    /// <summary>Downloads one file of the dataset to <paramref name="target"/>; returns its SHA-256 (hex).</summary>
    public async Task<string> DownloadAsync(string dataset, string commit, string path, string target, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body stream straight into the file instead of first being
        // buffered in memory.
        using var response = await Http.GetAsync(FileUrl(dataset, commit, path), HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new SimReadyException(404, "not_found", "The asset does not exist at this commit.");
        if (!response.IsSuccessStatusCode)
            throw new SimReadyException(502, "fetch_failed", $"The dataset server answered {(int)response.StatusCode}.");
        // The stacked usings close both streams before the file is reopened below for hashing.
        await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var file = File.Create(target))
            await source.CopyToAsync(file, ct).ConfigureAwait(false);
        await using var read = File.OpenRead(target);
        // The hash covers the bytes as they were written to disk and is returned as 64 lowercase
        // hex characters.
        return Convert.ToHexString(await SHA256.HashDataAsync(read, ct).ConfigureAwait(false)).ToLowerInvariant();
    }

    /// <summary>The files of the dataset at the commit (recursive listing of the hub API).</summary>
    public async Task<(List<string> Files, bool RateLimited)> ListAsync(string dataset, string commit, CancellationToken ct)
    {
        // Asks the hub's tree API for the whole dataset at the commit in a single recursive
        // listing.
        using var response = await Http.GetAsync($"{_hub}/api/datasets/{dataset}/tree/{commit}?recursive=true", ct).ConfigureAwait(false);
        // A 429 answer is not thrown: it returns an empty list with the flag set, and the index
        // build counts that dataset as rate limited.
        if (response.StatusCode == HttpStatusCode.TooManyRequests) return ([], true);
        if (!response.IsSuccessStatusCode)
            throw new SimReadyException(502, "fetch_failed", $"Listing {dataset} failed with {(int)response.StatusCode}.");
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Keeps only entries whose type is "file", which drops folders. A root that is not an
        // array, or an entry without "path", throws an exception that the index build catches.
        return (doc.RootElement.EnumerateArray()
            .Where(e => e.TryGetProperty("type", out var t) && t.GetString() == "file")
            .Select(e => e.GetProperty("path").GetString()!)
            .ToList(), false);
    }

    /// <summary>
    /// Lowercase SHA-256 hex of the UTF-8 string. It names the thumbnail cache files and, cut to 16
    /// characters, becomes the index entry id.
    /// </summary>
    internal static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}

/// <summary>Progress of the index build.</summary>
public sealed record SimReadyBuildState(bool Building, string? LastError, int Processed, int Total);

/// <summary>
/// The SimReady asset index of the datasets named in <c>UsdImport:SimReadyDatasets</c> (<c>owner/name@commit</c>,
/// separated by ';'): every USD file becomes an entry. Built in the background on first use.
/// </summary>
public sealed class SimReadyIndexService
{
    /// <summary>
    /// Compared against the lowercased extension, so ".USDZ" counts as well.
    /// </summary>
    private static readonly string[] UsdExtensions = [".usd", ".usda", ".usdc", ".usdz"];
    private readonly SimReadyPackageFetcher _fetcher;
    private readonly string[] _datasets;
    private readonly object _lock = new();
    private SimReadyIndex? _index;
    private SimReadyBuildState _state = new(false, null, 0, 0);

    public SimReadyIndexService(IConfiguration configuration, SimReadyPackageFetcher fetcher)
    {
        _fetcher = fetcher;
        // Items look like "owner/name@abc1234;owner/other@def5678"; blanks are trimmed and empty
        // items dropped, and a missing setting leaves no datasets.
        _datasets = (configuration["UsdImport:SimReadyDatasets"] ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Returns the immutable record read under the lock, so callers get a consistent snapshot of
    /// the progress.
    /// </summary>
    public SimReadyBuildState BuildState { get { lock (_lock) return _state; } }

    /// <summary>The built index (null before the first build finished); starts a build when none ran.</summary>
    public SimReadyIndex? GetIndex(out bool ready)
    {
        lock (_lock)
        {
            // A build starts only if no index exists, none is running and no earlier build
            // recorded an error; once LastError is set, no later call starts a build. Total is the
            // dataset count and Processed starts at zero.
            if (_index is null && !_state.Building && _state.LastError is null)
            {
                _state = new SimReadyBuildState(true, null, 0, _datasets.Length);
                // Fire-and-forget: this call returns at once with ready false, and BuildAsync
                // takes the same lock only to publish its progress and its result.
                _ = Task.Run(BuildAsync);
            }
            // Ready needs a finished index, so during the first build it is false and the method
            // returns null.
            ready = _index is not null && !_state.Building;
            return _index;
        }
    }

    private async Task BuildAsync()
    {
        var entries = new List<SimReadyIndexEntry>();
        int skipped = 0, rateLimited = 0, processed = 0;
        string? error = null;
        var commits = new List<string>();
        foreach (var item in _datasets)
        {
            // The last '@' splits the item: "owner/name@abc1234" gives dataset "owner/name" and
            // commit "abc1234". Without an '@' the commit is empty, fails the check below and the
            // item is skipped.
            var at = item.LastIndexOf('@');
            var dataset = at > 0 ? item[..at] : item;
            var commit = at > 0 ? item[(at + 1)..] : "";
            try
            {
                // The asset "x" passes every asset rule, so this check rejects only a bad dataset
                // or commit and counts the item as skipped.
                if (!SimReadyIds.AreValid(dataset, commit, "x")) { skipped++; continue; }
                var (files, limited) = await _fetcher.ListAsync(dataset, commit, CancellationToken.None).ConfigureAwait(false);
                // A rate-limited dataset adds no entries and no commit, and it is counted apart
                // from the skipped ones.
                if (limited) { rateLimited++; continue; }
                commits.Add(commit);
                foreach (var file in files)
                {
                    // Only USD files count, and paths containing "/.thumbs/" are left out.
                    if (!UsdExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()) || file.Contains("/.thumbs/")) continue;
                    // A file whose path breaks the asset rules, for example one longer than 512
                    // characters, is counted as skipped and does not fail the dataset.
                    if (!SimReadyIds.AreValid(dataset, commit, file)) { skipped++; continue; }
                    // The id is the first 16 hex characters of the hash of "dataset|commit|file";
                    // the name is the file name without its extension, and the owner is the part
                    // of the dataset before '/'.
                    entries.Add(new SimReadyIndexEntry(SimReadyPackageFetcher.Hash($"{dataset}|{commit}|{file}")[..16],
                        Path.GetFileNameWithoutExtension(file), dataset.Split('/')[0], dataset, commit, file, "CC-BY-4.0", file));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or SimReadyException or JsonException or TaskCanceledException
                                           or InvalidOperationException or KeyNotFoundException)
            {
                // Only the message of the last failing dataset is kept, and the loop goes on with
                // the next dataset.
                error = ex.Message;
            }
            finally
            {
                // Runs whether the dataset succeeded, was skipped or failed, because continue
                // inside try still passes through finally, so Processed reaches the dataset count.
                processed++;
                lock (_lock) _state = _state with { Processed = processed };
            }
        }
        lock (_lock)
        {
            // An index is published when no dataset failed or at least one entry was found, so
            // partial results survive errors; with no datasets configured the index is empty. The
            // commits of the listed datasets are joined with commas.
            if (error is null || entries.Count > 0)
                _index = new SimReadyIndex(entries, skipped, 0, DateTime.UtcNow, string.Join(",", commits), rateLimited);
            // LastError is set only when no index exists, and that error also keeps GetIndex from
            // starting another build.
            _state = new SimReadyBuildState(false, _index is null ? error ?? "no dataset configured" : null, processed, _datasets.Length);
        }
    }
}

/// <summary>
/// Converts SimReady USD assets to GLB: downloads the asset at its commit, runs the USD converter
/// (<c>--input --output</c>) and keeps the result with its attribution in the <see cref="UsdConversionCache"/>.
/// </summary>
public sealed class UsdConversionService
{
    /// <summary>
    /// At most four jobs can be unfinished at once; a fifth Submit while four are running gets
    /// QueueFull.
    /// </summary>
    private const int MaxQueued = 4;
    /// <summary>
    /// Both tags go into the provenance key.
    /// </summary>
    private const string ConverterTag = "usdconverter-1";
    private const string OptionsTag = "glb";
    private readonly ConcurrentDictionary<string, UsdJob> _jobs = new(StringComparer.Ordinal);
    private readonly UsdConversionCache _cache;
    private readonly SimReadyPackageFetcher _fetcher;
    private readonly UsdConverterLocator _converter;
    private readonly ILogger<UsdConversionService> _logger;

    public UsdConversionService(UsdConversionCache cache, SimReadyPackageFetcher fetcher, UsdConverterLocator converter,
        ILogger<UsdConversionService> logger)
    {
        _cache = cache;
        _fetcher = fetcher;
        _converter = converter;
        _logger = logger;
    }

    public UsdSubmitResult Submit(string dataset, string commit, string asset)
    {
        var key = UsdConversionCache.ProvenanceKey(dataset, commit, asset, ConverterTag, OptionsTag);
        // A cached result is answered at once, without creating a job.
        if (_cache.TryGet(key, out var url, out _, out var attribution))
            return new UsdSubmitResult(UsdSubmitStatus.CacheHit, Url: url, Attribution: attribution);
        // Before counting, jobs that completed more than 30 minutes ago are dropped; unfinished
        // jobs stay regardless of their age.
        foreach (var (id, old) in _jobs)
            if (old.CompletedUtc is { } done && DateTime.UtcNow - done > TimeSpan.FromMinutes(30)) _jobs.TryRemove(id, out _);
        if (_jobs.Values.Count(j => !j.IsTerminal) >= MaxQueued) return new UsdSubmitResult(UsdSubmitStatus.QueueFull);
        // The id is a GUID written as 32 hex digits without hyphens.
        var job = new UsdJob(Guid.NewGuid().ToString("N"), dataset, commit, asset);
        _jobs[job.JobId] = job;
        // The job runs detached, and callers follow it through TryGetJob with the returned id.
        _ = Task.Run(() => RunAsync(job, key));
        return new UsdSubmitResult(UsdSubmitStatus.Accepted, JobId: job.JobId);
    }

    /// <summary>
    /// A finished job stays findable until a later Submit prunes it.
    /// </summary>
    public bool TryGetJob(string jobId, out UsdJob job) => _jobs.TryGetValue(jobId, out job!);

    public void CancelJob(string jobId)
    {
        // Only signals the job's cancel token; RunAsync stops at its next awaited step and records
        // the cancellation. Unknown ids are ignored.
        if (_jobs.TryGetValue(jobId, out var job)) job.Cancel();
    }

    private async Task RunAsync(UsdJob job, string key)
    {
        // Each job works in its own folder under the cache directory, and the finally block
        // removes that folder whatever the outcome.
        var work = Path.Combine(_cache.CacheDir, ".work-" + job.JobId);
        Directory.CreateDirectory(work);
        try
        {
            // The phase fractions are fixed: 0.1 while downloading and 0.5 while converting.
            job.SetPhase("Downloading", 0.1);
            var input = Path.Combine(work, Path.GetFileName(job.Asset));
            var packageHash = await _fetcher.DownloadAsync(job.Dataset, job.Commit, job.Asset, input, job.CancelToken)
                .ConfigureAwait(false);
            job.SetPhase("Converting", 0.5);
            var output = Path.Combine(work, "out.glb");
            var start = new ProcessStartInfo(_converter.ExePath)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true,
            };
            // ArgumentList passes each path as a separate argument, so blanks in paths need no
            // quoting.
            start.ArgumentList.Add("--input"); start.ArgumentList.Add(input);
            start.ArgumentList.Add("--output"); start.ArgumentList.Add(output);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The USD converter did not start.");
            // Both output streams are read while the process runs so that neither pipe fills up
            // and stalls the converter; stderr is kept for the failure text.
            var stderr = process.StandardError.ReadToEndAsync(job.CancelToken);
            _ = process.StandardOutput.ReadToEndAsync(job.CancelToken);
            try { await process.WaitForExitAsync(job.CancelToken).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // On cancellation the whole process tree is killed; the InvalidOperationException
                // of a process that has already exited is ignored, and the cancellation is
                // rethrown.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            // A zero exit code without an output file also counts as a failure.
            if (process.ExitCode != 0 || !File.Exists(output))
            {
                var text = (await stderr.ConfigureAwait(false)).Trim();
                // The trimmed stderr becomes the message; if it is empty, the message names the
                // exit code.
                job.Fail(500, "conversion_failed", text.Length > 0 ? text : $"The USD converter ended with code {process.ExitCode}.");
                return;
            }
            var attribution = SimReadyAttribution.For(job.Dataset, job.Commit, job.Asset, job.Asset, packageHash);
            // The entry name is built from the key and the downloaded package's hash.
            var url = _cache.Store(UsdConversionCache.EntryName(key, packageHash), output, attribution, out var glbPath);
            job.Complete(url, glbPath, attribution);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either the download or the wait lands here and is recorded as
            // status 499 with code "cancelled".
            job.Fail(499, "cancelled", "The conversion was cancelled.");
        }
        catch (SimReadyException ex)
        {
            // Hub refusals keep their own status and code, such as 404 with not_found.
            job.Fail(ex.HttpCode, ex.Code, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _logger.LogWarning(ex, "USD conversion {Job} failed", job.JobId);
            // The listed network, file, process-start and process errors are logged and recorded
            // as 502; other exception types are not caught here.
            job.Fail(502, "conversion_failed", ex.Message);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the job's recorded outcome.
            try { Directory.Delete(work, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
