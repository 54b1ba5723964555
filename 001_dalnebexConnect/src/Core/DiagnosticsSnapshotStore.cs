/*
 * Builds diagnostics zip snapshots from a merged log input and keeps at most four in memory, each
 * for fifteen minutes. Alongside them it keeps one-minute consent nonces keyed by snapshot id.
 * Create validates the request, picks the log window, keeps only the newest heartbeat per tab,
 * filters the entries, and drops the oldest lines until the zip fits the size cap. Find, Consent
 * and ConsumeConsent work on the stored snapshots. Each of these methods takes the shared lock and
 * prunes expired snapshots first, so a lookup never sees an expired snapshot or its consent.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Core;

public sealed partial class DiagnosticsSnapshotStore
{
    /// <summary>
    /// Hard cap of 5,242,880 bytes. ZipByteLimit can lower it but never raise it, because Create
    /// uses the smaller of the two.
    /// </summary>
    public const int MaxZipBytes = 5 * 1024 * 1024;

    private readonly TimeProvider _time;
    // Guards the snapshots and the consents.
    private readonly object _lock = new();
    private readonly List<DiagnosticsSnapshot> _snapshots = new();
    /// <summary>
    /// Holds at most one pending consent per snapshot id; issuing a new consent overwrites the
    /// previous nonce.
    /// </summary>
    private readonly Dictionary<string, DiagnosticsConsent> _consents = new();

    internal int ZipByteLimit { get; init; } = MaxZipBytes;

    /// <summary>The licence identity sent with the upload: null, the 20 hex serial of a hardware
    /// key, or a hyphenated licence code.</summary>
    internal static bool ValidLicenseId(string? licenseId)
        => licenseId is null
           || Regex.IsMatch(licenseId,
                @"\A(?:[0-9a-f]{20}|[A-Za-z0-9]{2,8}(?:-[A-Za-z0-9]{2,8}){1,3})\z");

    public DiagnosticsSnapshot Create(
        MergedDiagnosticsInput input, string note, string email, string? licenseId = null,
        string kind = "problem", bool includeLog = true)
    {
        if (input.WindowMinutes is not (5 or 15 or 30 or 60) || note.Length > 2000)
            throw new ArgumentException("Ungültige Diagnoseanfrage.");
        email = NormalizeEmail(email)
                ?? throw new ArgumentException("E-Mail-Adresse ungültig.", nameof(email));
        if (!ValidLicenseId(licenseId))
            throw new ArgumentException("Ungültige Lizenz-ID.", nameof(licenseId));
        if (kind is not (DiagnosticsUpload.KindProblem or DiagnosticsUpload.KindFeedback))
            throw new ArgumentException("Ungültige Upload-Art.", nameof(kind));
        // A log-free verification carries no licence identity: what the user verifies is the
        // local environment, not a customer.
        if (!includeLog) licenseId = null;

        var now = _time.GetUtcNow();
        // The window counts back from the base's creation time, not from now. For example,
        // WindowMinutes 15 with CreatedAt 10:00 covers 09:45 to 10:00 inclusive. Entries whose
        // time does not parse are dropped.
        var since = input.Base.CreatedAt.AddMinutes(-input.WindowMinutes);
        bool InWindow(DiagLogEntry e)
            => DiagnosticsLogWriter.TryTime(e.T, out var t) && t >= since
               && t <= input.Base.CreatedAt;
        var window = input.Window.Where(InWindow).ToList();
        // On writer failure the canonical file may hold nothing for the window; the session
        // trace is in memory and merges in regardless.
        if (input.WriterFaulted)
            window.AddRange(input.Base.Logs
                .Where(e => DiagnosticsLogWriter.TryTime(e.Time, out var t) && t >= since
                            && t <= input.Base.CreatedAt)
                .Select(e => new DiagLogEntry
                {
                    T = e.Time,
                    Src = DiagnosticsLogWriter.SourceConnect,
                    Lvl = e.Level.ToLowerInvariant() switch
                    {
                        "warn" or "warning" => "warn",
                        "error" or "critical" => "error",
                        var l => l
                    },
                    Msg = e.Message, Cat = e.Category, Component = e.Iface
                }));
        // State ring entries bypass the window's lower bound: the heartbeat must still be there
        // when Connect is the component that went quiet.
        var heartbeats = input.StateHistory
            .Concat(window.Where(e => e.Kind == DiagnosticsLogWriter.Heartbeat))
            .Where(e => e.Kind == DiagnosticsLogWriter.Heartbeat
                        && DiagnosticsLogWriter.TryTime(e.T, out var t) && t <= input.Base.CreatedAt)
            .GroupBy(e => TabId(e) ?? "-", StringComparer.Ordinal)
            .Select(g => g.OrderBy(e => DateTimeOffset.Parse(e.T, CultureInfo.InvariantCulture)).Last());
        // Heartbeats in the window are swapped for the deduplicated newest-per-tab set. The merged
        // list is then sorted oldest first, so trimming from the front sheds the oldest lines.
        window = window.Where(e => e.Kind != DiagnosticsLogWriter.Heartbeat)
            .Concat(heartbeats)
            .OrderBy(e => DateTimeOffset.Parse(e.T, System.Globalization.CultureInfo.InvariantCulture))
            .ToList();
        // Filter can return null for an entry, and OfType discards those. As a result, lines can
        // be shorter than window, and the difference later counts toward PrecedingEntries.
        var lines = window.Select(DiagnosticsUploadFilter.Filter).OfType<DiagLogEntry>().ToList();
        // A log-free export still writes an empty log entry, so the zip has the same layout either
        // way.
        string[] bundleLines = includeLog
            ? lines.Select(e => JsonSerializer.Serialize(e, DiagLogEntry.JsonOptions)).ToArray()
            : [];
        var note_ = DiagnosticsUploadFilter.Text(note);
        var connect = DiagnosticsUploadFilter.Text(input.Base.ConnectVersion);
        // The log-free variant carries only the Connect version: no OS description, uptime,
        // machine name or writer state.
        var bundleJson = includeLog
            ? JsonSerializer.Serialize(new
            {
                createdAt = input.Base.CreatedAt,
                includedMinutes = input.WindowMinutes,
                kind,
                logIncluded = true,
                environment = new
                {
                    connectVersion = connect,
                    osDescription = DiagnosticsUploadFilter.Text(input.Base.OsDescription),
                    processUptime = input.Base.ProcessUptime,
                    machineName = DiagnosticsUploadFilter.Text(input.Base.MachineName),
                    writerFaulted = input.WriterFaulted
                }
            })
            : JsonSerializer.Serialize(new
            {
                createdAt = input.Base.CreatedAt, includedMinutes = input.WindowMinutes,
                kind, logIncluded = false,
                environment = new { connectVersion = connect }
            });
        // Index of the first bundle line written to the log entry; zero keeps every line.
        int start = 0;
        var zip = BuildZip(bundleLines, start, bundleJson, note_, includeLog);
        var zipLimit = Math.Min(ZipByteLimit, MaxZipBytes);
        // Too large for the five-megabyte cap: shed the oldest lines until the zip fits.
        if (zip.Length > zipLimit)
        {
            // Binary search rather than a linear shrink: every probe builds the whole zip.
            int lo = 1, hi = bundleLines.Length;
            // Finds the smallest start in 1..Length whose zip fits. For example, 1000 lines where
            // dropping 300 is enough converge on start 300 in about ten builds. If no start fits,
            // lo ends at Length and the log entry is empty.
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (BuildZip(bundleLines, mid, bundleJson, note_, includeLog).Length <= zipLimit) hi = mid;
                else lo = mid + 1;
            }
            start = lo;
            // Probe results are not kept, so the winning start is built once more.
            zip = BuildZip(bundleLines, start, bundleJson, note_, includeLog);
        }

        var shipped = includeLog
            ? lines.Skip(start).ToArray()
            : System.Array.Empty<DiagLogEntry>();
        // PrecedingEntries counts both the lines trimmed for size and the entries Filter
        // discarded.
        var scope = new DiagnosticsScope(
            // Distinct tabs over the shipped lines.
            Tabs: shipped.Select(TabId).Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.Ordinal).Count(),
            WindowMinutes: input.WindowMinutes,
            ExportedEntries: shipped.Length,
            PrecedingEntries: includeLog ? window.Count - shipped.Length : 0);
        // Versions reported by the web heartbeats in the exported part of the window.
        var previewLines = lines.Skip(includeLog ? start : 0)
            .Where(e => e.Src == DiagnosticsLogWriter.SourceWeb && e.Kind == DiagnosticsLogWriter.Heartbeat)
            .Select(e => e.State?["iface"]?.ToString() ?? e.State?["i"]?.ToString())
            .Where(v => v is not null && Regex.IsMatch(v, @"^[A-Za-z][A-Za-z._-]{0,79}$"))
            .OfType<string>()
            .Distinct(StringComparer.Ordinal).Take(16).ToArray();
        // The snapshot expires fifteen minutes after creation, and its preview holds at most the
        // first 200 shipped lines.
        var snapshot = new DiagnosticsSnapshot(zip, now.AddMinutes(15), scope,
            bundleLines.Skip(start).Take(200).ToArray(),
            note_, email, licenseId, connect, previewLines,
            kind, includeLog);

        lock (_lock)
        {
            // Pruning first keeps expired snapshots from taking one of the four slots.
            Prune();
            // At most four snapshots are held: the oldest one goes.
            if (_snapshots.Count == 4) Remove(_snapshots[0]);
            _snapshots.Add(snapshot);
        }
        return snapshot;
    }

    public DiagnosticsSnapshot? Find(string id)
    {
        lock (_lock)
        {
            Prune();
            // Returns null for an unknown id and also for one that has just expired.
            return _snapshots.Find(s => s.Id == id);
        }
    }

    /// <summary>
    /// Prefers the entry's Tab field, then a string "tab" inside a JSON-object state; any other
    /// shape yields null.
    /// </summary>
    private static string? TabId(DiagLogEntry entry)
        => entry.Tab ?? ((entry.State as JsonObject)?["tab"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null);

    /// <summary>
    /// Issues a one-minute consent nonce for a snapshot whose id and hash match.
    /// </summary>
    public DiagnosticsConsent? Consent(string id, string hash)
    {
        lock (_lock)
        {
            Prune();
            // Id and hash must both match one live snapshot, so consent can only be issued for the
            // bytes the caller previewed.
            if (!_snapshots.Any(s => s.Id == id && s.Hash == hash)) return null;
            var consent = new DiagnosticsConsent(
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                _time.GetUtcNow().AddSeconds(60));
            _consents[id] = consent;
            return consent;
        }
    }

    public bool ConsumeConsent(string id, string nonce)
    {
        lock (_lock)
        {
            Prune();
            // A nonce works once, before its expiry, and only for its own id. A wrong or expired
            // nonce returns false and leaves the stored consent untouched.
            if (nonce is null || !_consents.TryGetValue(id, out var consent)
                || consent.ExpiresAt <= _time.GetUtcNow() || consent.Nonce != nonce) return false;
            _consents.Remove(id);
            return true;
        }
    }

    private void Prune()
    {
        // ToArray collects the matches first, because Remove changes the list during the loop.
        foreach (var s in _snapshots.Where(s => s.ExpiresAt <= _time.GetUtcNow()).ToArray())
            Remove(s);
    }

    private void Remove(DiagnosticsSnapshot snapshot)
    {
        _snapshots.Remove(snapshot);
        // Dropping the consent along with its snapshot leaves no nonce for a snapshot that no
        // longer exists.
        _consents.Remove(snapshot.Id);
    }

    // Entries stream straight into the archive.
    private static byte[] BuildZip(
        string[] lines, int start, string environment, string note, bool includeLog)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal writes
        // the central directory, which ToArray then captures.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var logEntry = zip.CreateEntry(DiagnosticsUpload.LogPath,
                CompressionLevel.Fastest);
            // A fixed timestamp keeps entry dates the same from one build to the next.
            logEntry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // One JSON object per line with LF endings on every platform.
            using (var w = new StreamWriter(logEntry.Open(), new UTF8Encoding(false)) { NewLine = "\n" })
            {
                foreach (var line in lines.Skip(start)) w.WriteLine(line);
            }
            void Put(string name, string text)
            {
                var e = zip.CreateEntry(name, CompressionLevel.Fastest);
                e.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var w = new StreamWriter(e.Open(), new UTF8Encoding(false));
                w.Write(text);
            }
            Put(DiagnosticsUpload.EnvironmentPath, environment);
            Put(DiagnosticsUpload.NotePath, note);
            // The manifest records whether the log was included, along with the schema.
            Put(DiagnosticsUpload.ManifestPath, (includeLog ? "with-log" : "log-free") + " export, " + DiagnosticsUpload.Schema + "\n");
        }
        return ms.ToArray();
    }
}
