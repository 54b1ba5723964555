namespace dalnebex.Connect.Core;

/// <summary>One entry of the in-memory log ring.</summary>
public sealed record LogEntry(long Sequence, string Timestamp, string Level, string Category, string Message, string? Iface)
{
    /// <summary>The entry's time stamp (round-trip format).</summary>
    public string Time => Timestamp;
}

/// <summary>
/// Bounded in-memory ring of the most recent log entries, fed by <see cref="RingBufferLoggerProvider"/>
/// and read by <c>GET /logs</c>. Each entry gets a rising sequence number so clients can poll with <c>since</c>.
/// </summary>
public sealed class LogBuffer
{
    private readonly object _gate = new();
    private readonly Queue<LogEntry> _entries = new();
    private readonly int _capacity;
    private long _sequence;

    public LogBuffer(int capacity = 5000)
    {
        _capacity = Math.Max(1, capacity);
    }

    /// <summary>Sequence number of the newest entry, 0 while empty.</summary>
    public long LatestSeq
    {
        get { lock (_gate) return _sequence; }
    }

    public void Add(string level, string category, string message, string? iface = null)
    {
        lock (_gate)
        {
            _entries.Enqueue(new LogEntry(++_sequence, DateTime.Now.ToString("O"), level, category, message, iface));
            while (_entries.Count > _capacity)
                _entries.Dequeue();
        }
    }

    /// <summary>All entries still held, oldest first.</summary>
    public IReadOnlyList<LogEntry> Snapshot()
    {
        lock (_gate) return _entries.ToArray();
    }

    /// <summary>
    /// The newest <paramref name="count"/> entries after <paramref name="since"/>, at or above
    /// <paramref name="level"/> and of interface <paramref name="iface"/> when those are given; oldest first.
    /// </summary>
    public IReadOnlyList<LogEntry> Snapshot(long since, int count, string? level, string? iface)
    {
        var minimum = string.IsNullOrWhiteSpace(level) ? int.MinValue : LevelRank(level);
        LogEntry[] matches;
        lock (_gate)
        {
            matches = _entries
                .Where(e => e.Sequence > since
                            && LevelRank(e.Level) >= minimum
                            && (string.IsNullOrEmpty(iface) || string.Equals(e.Iface, iface, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }
        return count >= matches.Length ? matches : matches[^Math.Max(0, count)..];
    }

    /// <summary>Distinct interface tags of the entries held, sorted.</summary>
    public IReadOnlyList<string> Interfaces()
    {
        lock (_gate)
        {
            return _entries.Select(e => e.Iface).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(i => i, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>Orders level names (Trace lowest, Critical highest); unknown names rank as Information.</summary>
    public static int LevelRank(string? level) => level?.Trim().ToLowerInvariant() switch
    {
        "trace" => 0,
        "debug" => 1,
        "information" or "info" => 2,
        "warning" or "warn" => 3,
        "error" => 4,
        "critical" => 5,
        "none" => 6,
        _ => 2,
    };
}
