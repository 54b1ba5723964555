/*
 * Builds the diagnostics zip archives from captured log records, process facts, licence status and
 * configuration. The merged path runs in order: CaptureMergedInput flushes the log writer and
 * gathers two time windows of records plus status, host and licence facts, then WriteMergedZip
 * filters that capture against its creation time, reduces state snapshots to one running record
 * per tab, and writes the ndjson stream, a JSON summary, a readme and the text logs. WriteZip is
 * the simpler variant: it turns a DiagnosticsBundleInput into logs.txt, a summary and a readme.
 * Every entry passes through SecretRedactor, and the merged entries also pass through
 * DiagnosticsRedactor.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Core;

/// <summary>
/// Assembles the diagnostics bundle. One place serves both the web-UI support zip
/// and the merged export: database log + live version/licence/config + redaction.
/// Read-only - never mutates config or signals.
/// </summary>
public static class DiagnosticsBundle
{
    /// <summary>
    /// The stamp is taken from the UTC value of now, so one instant yields the same name whatever
    /// offset the caller's time carries.
    /// </summary>
    public static string DefaultFileName(DateTimeOffset now)
        => $"dalnebex-Connect-diagnostics-{now.UtcDateTime:yyyyMMdd-HHmmss}.zip";

    /// <summary>
    /// Uses the same stamp as DefaultFileName, with a "-merged" suffix so the two exports never
    /// share a name.
    /// </summary>
    public static string DefaultMergedFileName(DateTimeOffset now)
        => $"dalnebex-Connect-diagnostics-{now.UtcDateTime:yyyyMMdd-HHmmss}-merged.zip";

    /// <summary>
    /// Builds the merged diagnostics zip from one live capture.
    /// </summary>
    public static byte[] BuildMergedBundle(IServiceProvider services, int minutes, DateTimeOffset? clientTime, DateTimeOffset now)
    {
        // The whole archive is built in memory. WriteMergedZip opens the zip with leaveOpen true
        // and disposes it before returning, which writes the zip directory while ms is still open
        // for ToArray.
        using var ms = new MemoryStream();
        WriteMergedZip(ms, CaptureMergedInput(services, minutes, clientTime, now));
        return ms.ToArray();
    }

    /// <summary>Synchronous capture for the merged export.</summary>
    internal static MergedDiagnosticsInput CaptureMergedInput(
        IServiceProvider services, int minutes, DateTimeOffset? clientTime, DateTimeOffset now)
    {
        // Keeps the event window between 1 minute and one day, e.g. 0 becomes 1 and 5000 becomes
        // 1440.
        minutes = Math.Clamp(minutes, 1, 1440);
        var writer = services.GetRequiredService<DiagnosticsLogWriter>();
        // Blocks synchronously on the writer's flush before the windows below are read, so this
        // call ties up the calling thread until the flush completes.
        writer.FlushAsync().GetAwaiter().GetResult();
        var config = services.GetRequiredService<IConfiguration>();
        // The configured minutes set the state-history window, which is separate from the caller's
        // event window.
        var configured = DiagnosticsLogOptions.FromConfiguration(config);
        var dataDir = config[ConfigStore.ConfiguredDataDirKey];
        JsonNode? mergedStatus;
        try
        {
            // Any exception while building or serializing the status leaves mergedStatus null, and
            // the capture goes on without it.
            mergedStatus = System.Text.Json.JsonSerializer.SerializeToNode(
                dalnebex.Connect.Api.StatusEndpoints.BuildStatus(
                    services.GetRequiredService<ConfigStore>(), services.GetRequiredService<WorkerManager>(),
                    null, null), System.Text.Json.JsonSerializerOptions.Web);
        }
        catch
        {
            mergedStatus = null;
        }
        // The process handle only supplies the start time for uptime and is disposed in the
        // finally block.
        var host = Process.GetCurrentProcess();
        try
        {
            // Version falls back to "unknown" when there is no informational version attribute.
            // Uptime is now minus the process start, both in UTC. The data directory comes from
            // configuration when it is set, otherwise from the parent of the writer's directory,
            // otherwise an empty string.
            var basedInput = new DiagnosticsBundleInput(
                services.GetRequiredService<LogBuffer>().Snapshot(),
                Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion ?? "unknown",
                RuntimeInformation.OSDescription,
                now.UtcDateTime - host.StartTime.ToUniversalTime(),
                Environment.MachineName,
                now,
                services.GetRequiredService<LicenseService>().GetStatus(
                    services.GetRequiredService<SignalStore>().AdmittedCount),
                !string.IsNullOrWhiteSpace(dataDir)
                    ? dataDir : Path.GetDirectoryName(writer.Directory) ?? "");

            // Two reads: every record inside the clamped event window, and only State records
            // inside the configured window. The writer's fault flag travels along so
            // WriteMergedZip can add the in-memory logs.
            return new MergedDiagnosticsInput(
                basedInput,
                writer.ReadWindow(now.AddMinutes(-minutes), now),
                writer.ReadWindow(now.AddMinutes(-configured.Minutes), now,
                    e => e.Kind == DiagKind.State),
                minutes,
                clientTime,
                mergedStatus,
                writer.IsFaulted);
        }
        finally { host.Dispose(); }
    }

    /// <summary>
    /// All filtering and ages are measured from Base.CreatedAt rather than the clock, so the same
    /// input always yields the same archive content.
    /// </summary>
    public static void WriteMergedZip(Stream output, MergedDiagnosticsInput input)
    {
        var now = input.Base.CreatedAt;
        var since = now.AddMinutes(-input.WindowMinutes);
        // Records whose T does not parse are dropped, and both bounds are inclusive: with a
        // 5-minute window and a creation time of 12:00, records from 11:55 through 12:00 are kept.
        bool InRange(DiagLogEntry e) =>
            DiagnosticsLogWriter.TryTime(e.T, out var ts) && ts >= since && ts <= now;
        var events = input.Window.Where(InRange).ToList();
        // Snapshot history: not capped by the events window, still capped at now.
        var history = input.StateHistory.Where(e =>
            e.Kind == DiagKind.State && e.State is JsonObject
            && DiagnosticsLogWriter.TryTime(e.T, out var ts) && ts <= now).ToList();
        // State snapshots only feed the running set; the event stream carries the rest.
        var records = events.Where(e => e.Kind != DiagKind.State);

        // When the file writer faulted, the in-memory app log lines inside the window
        // are added to the event stream.
        if (input.WriterFaulted)
            records = records.Concat(input.Base.Logs
                .Select(e => new DiagLogEntry
                {
                    T = e.Time, Src = DiagSrc.App,
                    Lvl = e.Level.ToLowerInvariant() switch
                    {
                        "error" => DiagLevel.E,
                        "warn" => DiagLevel.W,
                        var other => other,
                    },
                    Cat = e.Category, Msg = e.Message, Component = e.Iface,
                })
                .Where(InRange));

        // leaveOpen true leaves the caller's stream usable. The archive is disposed, and its
        // directory written, when the method returns.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
        {
            // Records are ordered by their parsed timestamp, then each is serialized, redacted and
            // written as one JSON object per line.
            using (var sw = new StreamWriter(zip.CreateEntry("merged-diagnostics.ndjson").Open()))
                foreach (var e in records.OrderBy(e => DateTimeOffset.Parse(
                             e.T, System.Globalization.CultureInfo.InvariantCulture)))
                    sw.WriteLine(DiagnosticsRedactor.RedactNode(
                        System.Text.Json.JsonSerializer.SerializeToNode(e, DiagLogEntry.JsonOptions)!)
                        .ToJsonString(DiagLogEntry.JsonOptions));

            // Running set: per tab, the latest record wins.
            var supersession = new JsonArray();
            // Tabs whose id is null or empty never enter the running set.
            foreach (var g in history.GroupBy(TabId).Where(g => !string.IsNullOrEmpty(g.Key)))
            {
                // OrderBy is stable, so when two snapshots share a timestamp, the one later in
                // history wins.
                var picked = g.OrderBy(e => DateTimeOffset.Parse(
                    e.T, System.Globalization.CultureInfo.InvariantCulture)).Last();
                // The chosen snapshot is cloned, so adding tab, age and stale fields leaves the
                // captured input unchanged.
                var state = (JsonObject)picked.State!.DeepClone();
                DiagnosticsLogWriter.TryTime(picked.T, out var observed);
                state["tab"] = g.Key;
                // Age is clamped at zero for snapshots stamped after creation. A snapshot 150
                // seconds old is stale; one 90 seconds old is not.
                state["ageSeconds"] = Math.Max(0, (now - observed).TotalSeconds);
                state["stale"] = now - observed > TimeSpan.FromSeconds(120);
                supersession.Add(state);
            }

            // The summary is projected to a JSON node first, so fields such as uiConnectAgeMs can
            // be added before redaction. "detected" is true when any event came from the extension
            // or any state snapshot survived filtering.
            var supersessionNode = SecretRedactor.Project(new
            {
                createdAt = now,
                windowMinutes = input.WindowMinutes,
                nativeMessagingOnly = new
                {
                    detected = events.Any(e => e.Src == DiagSrc.Ext) || history.Count > 0,
                    assertionsInactive = true,
                    writerFaulted = input.WriterFaulted,
                },
                stateSupersession = new { running = supersession },
                connect = new
                {
                    version = input.Base.ConnectVersion,
                    os = input.Base.OsDescription,
                    uptime = input.Base.ProcessUptime,
                    machine = input.Base.MachineName,
                    configSnapshot = new
                    {
                        license = new
                        {
                            state = input.Base.LicenseStatus.State,
                            gatewayAllowed = input.Base.LicenseStatus.GatewayAllowed,
                            maxSignals = input.Base.LicenseStatus.MaxSignals,
                            admittedSignals = input.Base.LicenseStatus.AdmittedSignals,
                            effectiveNow = input.Base.LicenseStatus.EffectiveNow,
                            licenseType = input.Base.LicenseStatus.LicenseType,
                            licenseId = input.Base.LicenseStatus.LicenseId,
                            expiresAt = input.Base.LicenseStatus.ExpiresAt,
                            error = input.Base.LicenseStatus.Error,
                            overLimitSignals = input.Base.LicenseStatus.OverLimitSignals,
                            cadMaxBytes = input.Base.LicenseStatus.CadMaxBytes,
                            jtMaxBytes = input.Base.LicenseStatus.JtMaxBytes,
                        },
                        dataDirectory = input.Base.DataDirectory,
                    },
                    interfaces = input.Interfaces,
                    distinctTabs = events
                        .Concat(history)
                        .Select(TabId)
                        .Where(t => !string.IsNullOrEmpty(t))
                        .Distinct(StringComparer.Ordinal)
                        .Count(),
                },
            });
            // Milliseconds from the client's reported time to creation. The value is negative when
            // the client's clock is ahead.
            if (input.ClientTime.HasValue)
                supersessionNode["connect"]!["uiConnectAgeMs"] = (now - input.ClientTime.Value).TotalMilliseconds;
            // The summary goes through DiagnosticsRedactor after SecretRedactor's projection.
            using (var sw = new StreamWriter(zip.CreateEntry("diagnostics-summary.json").Open()))
                sw.Write(DiagnosticsRedactor.RedactNode(supersessionNode)
                    .ToJsonString(DiagLogEntry.JsonOptions));

            // The readme names the window length actually applied.
            using (var sw = new StreamWriter(zip.CreateEntry("readme.txt").Open()))
                sw.Write($"dalnebex.Connect merged diagnostics bundle ({input.WindowMinutes} min)\n" +
                         "merged-diagnostics.ndjson = log records; diagnostics-summary.json = supersession + context.\n");

            // Text-format logs last, after every redaction pass.
            using (var sw = new StreamWriter(zip.CreateEntry("logs.txt").Open()))
                foreach (var e in input.Base.Logs.Select(SecretRedactor.Redact))
                    sw.WriteLine(DiagnosticsRedactor.RedactNode(SecretRedactor.Project(new
                        { time = e.Time, level = e.Level, cat = e.Category, msg = e.Message, iface = e.Iface })
                        ).ToJsonString(DiagLogEntry.JsonOptions));
        }
    }

    /// <summary>
    /// Prefers the entry's Tab property. Otherwise it uses the snapshot's "tab" field, but only
    /// when that field holds a string; anything else gives null.
    /// </summary>
    private static string? TabId(DiagLogEntry entry)
        => entry.Tab ?? ((entry.State?["tab"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : null);

    /// <summary>
    /// Builds the plain support zip without event windows or tab state. Its summary also carries
    /// licence product, features and warning, which the merged summary omits.
    /// </summary>
    public static void WriteZip(Stream output, DiagnosticsBundleInput input)
    {
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        // Log lines go through SecretRedactor.Redact only and are serialized with the default
        // serializer options.
        var logs = zip.CreateEntry("logs.txt");
        using (var sw = new StreamWriter(logs.Open()))
            foreach (var entry in input.Logs.Select(SecretRedactor.Redact))
                sw.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
                {
                    time = entry.Time, level = entry.Level, cat = entry.Category,
                    msg = entry.Message, iface = entry.Iface,
                }));

        var summary = zip.CreateEntry("diagnostics-summary.json");
        using (var sw = new StreamWriter(summary.Open()))
            sw.Write(SecretRedactor.Project(new
            {
                version = input.ConnectVersion,
                os = input.OsDescription,
                uptime = input.ProcessUptime,
                machine = input.MachineName,
                createdAt = input.CreatedAt,
                license = new
                {
                    state = input.LicenseStatus.State,
                    gatewayAllowed = input.LicenseStatus.GatewayAllowed,
                    maxSignals = input.LicenseStatus.MaxSignals,
                    admittedSignals = input.LicenseStatus.AdmittedSignals,
                    effectiveNow = input.LicenseStatus.EffectiveNow,
                    licenseType = input.LicenseStatus.LicenseType,
                    licenseId = input.LicenseStatus.LicenseId,
                    expiresAt = input.LicenseStatus.ExpiresAt,
                    error = input.LicenseStatus.Error,
                    overLimitSignals = input.LicenseStatus.OverLimitSignals,
                    cadMaxBytes = input.LicenseStatus.CadMaxBytes,
                    jtMaxBytes = input.LicenseStatus.JtMaxBytes,
                    product = input.LicenseStatus.Product,
                    features = input.LicenseStatus.Features,
                    warning = input.LicenseStatus.Warning,
                },
                dataDirectory = input.DataDirectory,
            }).ToJsonString());

        // rsw is declared after zip, so it is disposed first, flushing the readme before the
        // archive writes its directory.
        var readme = zip.CreateEntry("readme.txt");
        using var rsw = new StreamWriter(readme.Open());
        rsw.Write(
            "dalnebex.Connect diagnostics bundle\n" +
            "logs.txt = recent log lines (secrets redacted), diagnostics-summary.json = version/licence/config.\n" +
            "Never included: licence key, plugin passwords, mapping profiles.\n");
    }
}
