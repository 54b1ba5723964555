using System.Globalization;
using System.Text.Json;

namespace dalnebex.Connect.Core;

/// <summary>
/// Persistent per-model revision counter for on-demand providers.
///
/// The counter is a monotonic integer per model file name (case-insensitive), kept in
/// a JSON file in the data root, so it survives restarts. The file is read once and
/// cached; every issued revision rewrites it.
///
/// Thread-safe: all access goes through one lock.
/// </summary>
public sealed class ModelRevisionStore
{
    public const string FileName = "model-revisions.json";

    private readonly string _path;
    private Dictionary<string, long>? _cache;
    private readonly object _gate = new();

    public ModelRevisionStore(string dataRoot)
    {
        _path = Path.Combine(dataRoot, FileName);
    }

    /// <summary>
    /// Next revision for a model: one greater than what is already stored, so the first
    /// call gets 1. Records the returned value before returning it.
    /// </summary>
    public long Next(string modelFileName)
    {
        lock (_gate)
        {
            Dictionary<string, long> map = Load();
            map.TryGetValue(Key(modelFileName), out long current);
            // A missing key reads as 0, so the first call returns 1; a stored 4 returns 5.
            long next = current + 1;
            map[Key(modelFileName)] = next;
            // Persisted before returning, so a restart continues past every value already handed
            // out.
            Save(map);
            return next;
        }
    }

    /// <summary>
    /// Most recently issued revision for a model, or 0 when none was ever issued.
    /// </summary>
    public long Current(string modelFileName)
    {
        lock (_gate)
        {
            Load().TryGetValue(Key(modelFileName), out long value);
            return value;
        }
    }

    /// <summary>Current revision as the string the provider registration carries.</summary>
    public string CurrentText(string modelFileName) =>
        Current(modelFileName).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Keys are lower-cased with the invariant culture, so "S71200.mpi" and "s71200.MPI" share one
    /// counter and the JSON file holds only lower-case names.
    /// </summary>
    private static string Key(string modelFileName) => modelFileName.ToLowerInvariant();

    private Dictionary<string, long> Load()
    {
        // The file is read once per instance; later changes on disk are not seen.
        if (_cache != null) return _cache;
        try
        {
            if (File.Exists(_path))
            {
                // A file containing JSON null also yields an empty map.
                _cache = JsonSerializer.Deserialize<Dictionary<string, long>>(
                    File.ReadAllText(_path)) ?? new Dictionary<string, long>();
                return _cache;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable file: revisions restart at 1.
        }
        // A missing or unreadable file leaves an empty map cached, and the next Save overwrites
        // the file with it.
        _cache = new Dictionary<string, long>();
        return _cache;
    }

    private void Save(Dictionary<string, long> map)
    {
        try
        {
            string? dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // In-memory value still returned; only the cross-restart stability degrades.
        }
    }
}
