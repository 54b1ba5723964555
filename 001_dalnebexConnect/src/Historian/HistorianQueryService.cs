/*
 * Answers Historian requests by sending Flux queries through the Influx HTTP client and turning
 * the annotated CSV replies into signal lists and time series. GetSignalsAsync merges field keys
 * found in three buckets with the signals the signal store is recording now. CreatePlan checks a
 * request and picks the bucket and aggregation window. QueryAsync checks the planned signals
 * against that bucket, runs the query and parses one sorted series per signal. Field-key discovery
 * is cached per bucket for 60 seconds, and all cache misses share one semaphore, while every
 * successful or failed call to Influx updates the shared status object.
 */
using System.Globalization;
using System.Collections.Concurrent;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Historian;

public sealed class HistorianQueryService : IHistorianQueryService
{
    private readonly LicenseService? _license;
    private readonly IInfluxHttpClient _influx;
    private readonly ConfigStore _configStore;
    private readonly SignalStore _signalStore;
    private readonly IConfiguration _configuration;
    private readonly IClock _clock;
    private readonly HistorianStatus _status;
    private readonly ILogger<HistorianQueryService> _logger;
    /// <summary>
    /// Keyed by bucket name. An entry is only replaced on a later refresh, never removed, and is
    /// ignored once its expiry time has passed.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedSignals> _signalCache = new(StringComparer.Ordinal);
    /// <summary>
    /// This one permit covers all buckets, so only one discovery query runs at a time across the
    /// whole service.
    /// </summary>
    private readonly SemaphoreSlim _discoveryLock = new(1, 1);

    public HistorianQueryService(
        IInfluxHttpClient influx,
        ConfigStore configStore,
        SignalStore signalStore,
        IConfiguration configuration,
        IClock clock,
        HistorianStatus status,
        ILogger<HistorianQueryService> logger,
        LicenseService? license = null)
    {
        _license = license;
        _influx = influx;
        _configStore = configStore;
        _signalStore = signalStore;
        _configuration = configuration;
        _clock = clock;
        _status = status;
        _logger = logger;
    }

    public HistorianStatusSnapshot GetStatus()
    {
        LicenseFeatureGate.Require(_license, LicenseFeatures.Historian);
        return _status.GetSnapshot();
    }

    public async Task<IReadOnlyList<HistorianSignalInfo>> GetSignalsAsync(CancellationToken ct = default)
    {
        var (config, project) = GetEnabledConfiguration();
        var historical = new HashSet<string>(StringComparer.Ordinal);
        // The buckets are queried one after another, and a failure in any of them ends the call
        // with that exception.
        foreach (var bucket in new[] { BucketResolver.Raw(project), BucketResolver.OneMinute(project), BucketResolver.OneHour(project) })
        {
            historical.UnionWith(await DiscoverSignalsAsync(config, bucket, ct));
        }

        // Signals the store records are included even if Influx has no data for them yet, and only
        // these are flagged Active.
        var active = _signalStore.GetRecordedSignalNames().ToHashSet(StringComparer.Ordinal);
        historical.UnionWith(active);
        // The ordinal sort keeps the list stable from call to call, whatever order the sets
        // return.
        return historical
            .Order(StringComparer.Ordinal)
            .Select(name => new HistorianSignalInfo(name, active.Contains(name)))
            .ToArray();
    }

    public HistorianQueryPlan CreatePlan(IReadOnlyList<string> signals, DateTimeOffset from, DateTimeOffset to, TimeSpan? requestedWindow = null)
    {
        if (signals.Count == 0 || signals.Any(string.IsNullOrWhiteSpace)) throw new HistorianValidationException("At least one signal is required.");
        if (from >= to) throw new HistorianValidationException("The start time must be earlier than the end time.");
        if (to - from > BucketResolver.FullRetention) throw new HistorianValidationException("The requested time range exceeds the available Historian retention.");
        // A null window passes this check, because a lifted comparison with null is false.
        if (requestedWindow <= TimeSpan.Zero) throw new HistorianValidationException("The requested window must be positive.");
        var (config, project) = GetEnabledConfiguration();
        var bucket = BucketResolver.Resolve(project, from, _clock.UtcNow);
        var window = BucketResolver.ResolveWindow(from, to, requestedWindow, 5000);
        return new HistorianQueryPlan(
            signals.Distinct(StringComparer.Ordinal).ToArray(), from, to, window, project, bucket, config);
    }

    public async Task<IReadOnlyList<HistorianSeries>> QueryAsync(HistorianQueryPlan plan, CancellationToken ct = default)
    {
        LicenseFeatureGate.Require(_license, LicenseFeatures.Historian);
        // Only the plan's own bucket is checked, so a signal found only in another bucket or only
        // in the signal store is rejected here.
        var available = await DiscoverSignalsAsync(plan.Config, plan.Bucket, ct);
        var missing = plan.Signals.Where(signal => !available.Contains(signal)).ToArray();
        if (missing.Length > 0) throw new HistorianValidationException("Unknown Historian signal(s): " + string.Join(", ", missing));
        // The gate is checked again after the awaited discovery, so a license change during
        // discovery still stops the query.
        LicenseFeatureGate.Require(_license, LicenseFeatures.Historian);
        var flux = BuildQueryFlux(plan);
        try
        {
            var csv = await _influx.QueryFluxAsync(flux, plan.Config, ct);
            _status.SetConnected();
            return ParseSeries(csv, plan.Signals);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _status.RecordError(ex);
            _logger.LogWarning(ex, "Historian query failed for bucket '{Bucket}'", plan.Bucket);
            throw;
        }
    }

    internal static string BuildQueryFlux(HistorianQueryPlan plan)
    {
        // Builds one OR chain over _field, for example r["_field"] == "a" or r["_field"] == "b",
        // with each name escaped.
        var signalFilter = string.Join(" or ", plan.Signals.Select(signal => $"r[\"_field\"] == \"{EscapeFlux(signal)}\""));
        var windowText = FormatFluxDuration(plan.Window);
        // The invariant culture and UtcDateTime give range bounds in a fixed UTC form ending in Z.
        // Equal every and period values make windows that do not overlap, and createEmpty: false
        // yields no row for an empty window.
        return string.Create(CultureInfo.InvariantCulture, $"""
from(bucket: "{EscapeFlux(plan.Bucket)}")
  |> range(start: {plan.From.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}, stop: {plan.To.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ})
  |> filter(fn: (r) => r["_measurement"] == "{EscapeFlux(plan.Project)}" and ({signalFilter}))
  |> aggregateWindow(every: {windowText}, period: {windowText}, fn: mean, createEmpty: false)
  |> keep(columns: ["_time", "_field", "_value"])
""") + "\n  |> group(columns: [\"_field\"])\n  |> sort(columns: [\"_time\"])";
    }

    private async Task<IReadOnlySet<string>> DiscoverSignalsAsync(InfluxDbConfig config, string bucket, CancellationToken ct)
    {
        LicenseFeatureGate.Require(_license, LicenseFeatures.Historian);
        // A fresh cache hit returns without the semaphore.
        if (_signalCache.TryGetValue(bucket, out var cached) && cached.ExpiresAt > _clock.UtcNow)
            return cached.Names;

        await _discoveryLock.WaitAsync(ct);
        try
        {
            LicenseFeatureGate.Require(_license, LicenseFeatures.Historian);
            // This is checked again under the lock so that callers who waited reuse the result the
            // first caller just stored.
            if (_signalCache.TryGetValue(bucket, out cached) && cached.ExpiresAt > _clock.UtcNow)
                return cached.Names;
            // The lookback is the bucket's retention, so any field with data still kept in that
            // bucket is found.
            var retentionWindow = FormatFluxDuration(BucketResolver.RetentionFor(bucket));
            var flux = $"""
import "influxdata/influxdb/schema"
schema.fieldKeys(bucket: "{EscapeFlux(bucket)}", start: -{retentionWindow})
""";
            var csv = await _influx.QueryFluxAsync(flux, config, ct);
            var names = ParseSingleColumn(csv, "_value").ToHashSet(StringComparer.Ordinal);
            _signalCache[bucket] = new CachedSignals(_clock.UtcNow.AddSeconds(60), names);
            _status.SetConnected();
            return names;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _status.RecordError(ex);
            throw;
        }
        finally
        {
            _discoveryLock.Release();
        }
    }

    private (InfluxDbConfig Config, string Project) GetEnabledConfiguration()
    {
        LicenseFeatureGate.Require(_license, LicenseFeatures.Historian);
        var config = _configStore.Config.InfluxDb;
        // A missing or disabled InfluxDb section is reported as a validation error, not a null
        // reference.
        if (config is null || !config.Enabled) throw new HistorianValidationException("The Historian is disabled.");
        var project = HistorianProjectResolver.Resolve(config, _configuration, _logger);
        return (config, project);
    }

    private static IReadOnlyList<HistorianSeries> ParseSeries(string csv, IReadOnlyList<string> requested)
    {
        // Rows whose _field is not requested are ignored, and a requested signal with no rows
        // still gets an empty series.
        var values = requested.Distinct(StringComparer.Ordinal)
            .ToDictionary(name => name, _ => new List<(long Time, double Value)>(), StringComparer.Ordinal);
        foreach (var row in ParseRows(csv))
        {
            // A row with a missing or unparsable field, time or value is skipped without error.
            if (!row.TryGetValue("_field", out string? field) || !values.TryGetValue(field, out var list)) continue;
            if (!row.TryGetValue("_time", out string? timeText) ||
                !DateTimeOffset.TryParse(timeText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time)) continue;
            if (!row.TryGetValue("_value", out string? valueText) ||
                !double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;
            list.Add((time.ToUnixTimeMilliseconds(), value));
        }

        return requested.Distinct(StringComparer.Ordinal).Select(signal =>
        {
            // Points are sorted here by time, because rows from different tables can arrive in any
            // order.
            var points = values[signal].OrderBy(point => point.Time).ToArray();
            return new HistorianSeries(signal, points.Select(point => point.Time).ToArray(), points.Select(point => point.Value).ToArray());
        }).ToArray();
    }

    private static IEnumerable<string> ParseSingleColumn(string csv, string column)
    {
        foreach (var row in ParseRows(csv))
        {
            if (row.TryGetValue(column, out string? value) && !string.IsNullOrWhiteSpace(value))
                yield return value;
        }
    }

    private static IEnumerable<Dictionary<string, string>> ParseRows(string csv)
    {
        string[]? header = null;
        // Influx annotated CSV splits tables with blank lines, which reset the header, and marks
        // annotation rows with '#'.
        foreach (var rawLine in csv.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0) { header = null; continue; }
            if (line.StartsWith('#')) continue;
            var cells = InfluxCommentStore.SplitCsvLine(line);
            // && binds tighter than ||, so a line becomes the header if none is set yet, if it
            // contains _time, or if it contains _value when the current header does not. A
            // repeated header line therefore replaces the current one and is not read as data.
            if (header is null || cells.Contains("_time") || cells.Contains("_value") && !header.Contains("_value"))
            {
                header = cells;
                continue;
            }
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            // Cells are paired with header names by position, and extra cells on either side are
            // dropped.
            for (var index = 0; index < header.Length && index < cells.Length; index++) row[header[index]] = cells[index];
            yield return row;
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again.
    /// </summary>
    private static string EscapeFlux(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);

    private static string FormatFluxDuration(TimeSpan value)
    {
        // The value is rounded up to whole milliseconds with a minimum of 1, then given the
        // largest unit that divides it exactly. For example, 90 minutes is 5,400,000 ms, which
        // gives "90m", and 1.5 s gives "1500ms".
        var milliseconds = Math.Max(1, (long)Math.Ceiling(value.TotalMilliseconds));
        if (milliseconds % 86_400_000L == 0) return $"{milliseconds / 86_400_000L}d";
        if (milliseconds % 3_600_000L == 0) return $"{milliseconds / 3_600_000L}h";
        if (milliseconds % 60_000L == 0) return $"{milliseconds / 60_000L}m";
        if (milliseconds % 1_000L == 0) return $"{milliseconds / 1_000L}s";
        return $"{milliseconds}ms";
    }

    private sealed record CachedSignals(DateTimeOffset ExpiresAt, IReadOnlySet<string> Names);
}

public sealed record HistorianSignalInfo(string Name, bool Active);
/// <summary>
/// Ts holds Unix milliseconds in ascending order, one per entry in Values.
/// </summary>
public sealed record HistorianSeries(string Signal, long[] Ts, double[] Values);
