/*
 * Appends one JSON line per diagnosis run when enabled, pairing the primary result with the
 * optional comparison result or the comparison's error. The entry is serialized before the lock is
 * taken. A per-instance one-slot semaphore then serializes directory creation and the append, so
 * lines from concurrent calls on this instance do not interleave.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Append-only JSONL log of the "both" provider runs (cloud answer beside the local CLI
/// answer) for offline comparison. One line per run in
/// <c>&lt;RuntimeDir&gt;/diagnosis-comparison.jsonl</c>; written only when
/// <see cref="DiagnosisOptions.ClaudeCliComparisonLog"/> is on.
/// </summary>
public sealed class ComparisonLog
{
    public const string FileName = "diagnosis-comparison.jsonl";

    /// <summary>
    /// Web defaults give camelCase keys, so request.NodePath is written as "nodePath";
    /// WhenWritingNull omits "comparison" or "comparisonError" when they are null instead of
    /// writing null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Guards only writes made through this instance; separate instances on the same path do not
    /// share it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly bool _enabled;

    /// <summary>
    /// Builds the path as RuntimeDir plus FileName and takes the on/off flag from the options.
    /// </summary>
    public ComparisonLog(DiagnosisOptions options)
        : this(Path.Combine(options.RuntimeDir, FileName), options.ClaudeCliComparisonLog)
    {
    }

    public ComparisonLog(string path, bool enabled = true)
    {
        LogPath = path;
        _enabled = enabled;
    }

    /// <summary>Full path of the log file.</summary>
    public string LogPath { get; }

    public async Task WriteAsync(DiagnoseRequest request, DiagnoseResult result, CancellationToken ct = default)
    {
        // A disabled log returns before anything is built, so neither the file nor its directory
        // is touched.
        if (!_enabled)
        {
            return;
        }

        var entry = new
        {
            timestampUtc = DateTime.UtcNow,
            request = new
            {
                request.NodePath,
                request.ErrorCode,
                request.ErrorActive,
                request.DocFilter,
                request.ErrorId,
                request.Label,
                request.DocHints,
                request.MachineContext,
            },
            primary = Leg(result),
            comparison = result.Comparison is null ? null : Leg(result.Comparison),
            comparisonError = result.ComparisonError,
        };

        // The trailing "\n" makes each run exactly one JSONL record.
        var line = JsonSerializer.Serialize(entry, JsonOptions) + "\n";
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(LogPath);
            // A bare file name has an empty directory part, so directory creation is skipped and
            // the file is appended relative to the current directory.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.AppendAllTextAsync(LogPath, line, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled append does not block later writers.
            _gate.Release();
        }
    }

    /// <summary>
    /// Gives both legs the same shape, with each source reduced to title, URL and page.
    /// </summary>
    private static object Leg(DiagnoseResult result) => new
    {
        provider = result.Provider,
        model = result.Model,
        durationMs = result.DurationMs,
        cause = result.Cause,
        remedy = result.Remedy,
        sources = result.Sources.Select(static source => new { source.Title, source.Url, source.Page }).ToArray(),
    };
}
