/*
 * Stores agent definitions and run records as indented JSON files under a project root and its
 * runs subdirectory, and every public operation throws while agents are disabled. Writes and
 * deletes share one semaphore, and each write goes to a temp file that then replaces the target in
 * one move. Reads retry briefly when a file cannot be opened or parsed. Run ids are hashed from
 * the agent name and idempotency key, so creating a run twice with the same pair finds the
 * existing file and reports false. Reconciliation rewrites runs left in a non-terminal status as
 * interrupted.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace dalnebex.Connect.Agents;

/// <summary>
/// Status is a plain string: reconciliation treats "queued", "running" and "waiting_approval" as
/// unfinished, and updates are made with `with` copies of this record.
/// </summary>
public sealed record AgentRunRecord(
    string RunId,
    string Agent,
    string IdempotencyKey,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinishedAt = null,
    IReadOnlyList<AgentRunTrace>? Trace = null,
    AgentRunResult? Result = null,
    string? Error = null,
    int TotalTokens = 0,
    bool UsageEstimated = false,
    AgentBackendSnapshot? Backend = null);

public sealed class AgentStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly AgentOptions _options;
    private readonly AgentProjectContext _context;
    /// <summary>
    /// Serializes writes and deletes within this instance; reads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AgentStore(AgentOptions options, AgentProjectContext context)
    {
        _options = options;
        _context = context;
        // Directories are created only when enabled, because otherwise every public method throws
        // before it touches the disk.
        if (_options.Enabled)
        {
            Directory.CreateDirectory(_context.RootDir);
            Directory.CreateDirectory(_context.RunsDir);
        }
    }

    public async Task<IReadOnlyList<AgentDefinition>> ListAsync(CancellationToken ct = default)
    {
        EnsureEnabled();
        var definitions = new List<AgentDefinition>();
        // Only top-level .json files are read, and the consent file is excluded; unreadable or
        // invalid definitions are skipped instead of failing the whole list.
        foreach (var path in Directory.EnumerateFiles(_context.RootDir, "*.json", SearchOption.TopDirectoryOnly)
            .Where(path => !string.Equals(Path.GetFileName(path), AgentConfigService.ConsentFileName, StringComparison.OrdinalIgnoreCase)))
        {
            var definition = await ReadAsync<AgentDefinition>(path, ct).ConfigureAwait(false);
            if (definition is not null && AgentDefinitionValidator.Validate(definition).Count == 0)
                definitions.Add(definition);
        }
        // Ordinal sort by Name, so uppercase names come before lowercase names.
        return definitions.OrderBy(definition => definition.Name, StringComparer.Ordinal).ToArray();
    }

    public Task<AgentDefinition?> GetAsync(string name, CancellationToken ct = default)
    {
        EnsureEnabled();
        ValidateName(name);
        // Returns null when the file is missing.
        return ReadAsync<AgentDefinition>(DefinitionPath(name), ct);
    }

    public async Task SaveAsync(AgentDefinition definition, CancellationToken ct = default)
    {
        EnsureEnabled();
        // The definition is validated before its Name becomes a file name through SafePath.
        AgentDefinitionValidator.EnsureValid(definition);
        await WriteAtomicAsync(DefinitionPath(definition.Name), definition, overwrite: true, ct).ConfigureAwait(false);
    }

    public Task<bool> DeleteAsync(string name, CancellationToken ct = default)
    {
        EnsureEnabled();
        ValidateName(name);
        return DeleteCoreAsync(DefinitionPath(name), ct);
    }

    public static string CreateRunId(string agent, string idempotencyKey)
    {
        // The newline separator keeps pairs such as ("ab","c") and ("a","bc") from hashing the
        // same input.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(agent + '\n' + idempotencyKey));
        // The first 16 bytes give 32 lowercase hex characters, which is the exact form
        // ValidateRunId accepts.
        return Convert.ToHexString(bytes[..16]).ToLowerInvariant();
    }

    public Task<bool> TryCreateRunAsync(AgentRunRecord record, CancellationToken ct = default)
    {
        EnsureEnabled();
        // Returns false instead of overwriting when the run file already exists. The existence
        // check and the write run under the same lock, so only one of two concurrent creates in
        // this instance succeeds.
        return WriteAtomicAsync(RunPath(record.RunId), record, overwrite: false, ct);
    }

    public async Task UpdateRunAsync(AgentRunRecord record, CancellationToken ct = default)
    {
        EnsureEnabled();
        await WriteAtomicAsync(RunPath(record.RunId), record, overwrite: true, ct).ConfigureAwait(false);
    }

    public Task<AgentRunRecord?> GetRunAsync(string runId, CancellationToken ct = default)
    {
        EnsureEnabled();
        ValidateRunId(runId);
        return ReadAsync<AgentRunRecord>(RunPath(runId), ct);
    }

    public async Task<IReadOnlyList<AgentRunRecord>> ListRunsAsync(string? agent = null, CancellationToken ct = default)
    {
        EnsureEnabled();
        if (agent is not null) ValidateName(agent);
        var runs = await ReadAllRunsAsync(ct).ConfigureAwait(false);
        // The agent filter is optional. Results are ordered newest first and capped at 50.
        return runs.Where(run => agent is null || string.Equals(run.Agent, agent, StringComparison.Ordinal))
            .OrderByDescending(run => run.CreatedAt)
            .Take(50)
            .ToArray();
    }

    private async Task<IReadOnlyList<AgentRunRecord>> ReadAllRunsAsync(CancellationToken ct)
    {
        var runs = new List<AgentRunRecord>();
        foreach (var path in Directory.EnumerateFiles(_context.RunsDir, "*.json"))
        {
            var record = await ReadAsync<AgentRunRecord>(path, ct).ConfigureAwait(false);
            if (record is not null) runs.Add(record);
        }
        return runs;
    }

    public async Task<int> ReconcileInterruptedRunsAsync(CancellationToken ct = default)
        => (await ReconcileInterruptedRunRecordsAsync(ct).ConfigureAwait(false)).Count;

    public async Task<IReadOnlyList<AgentRunRecord>> ReconcileInterruptedRunRecordsAsync(CancellationToken ct = default,
        DateTimeOffset? onlyCreatedBefore = null)
    {
        EnsureEnabled();
        var interrupted = new List<AgentRunRecord>();
        var runs = await ReadAllRunsAsync(ct).ConfigureAwait(false);
        foreach (var record in runs)
        {
            // Runs already in a terminal status are left alone.
            if (record.Status is not ("queued" or "running" or "waiting_approval")) continue;
            // Runs created at or after the cutoff are skipped, so callers can limit reconciliation
            // to older runs.
            if (onlyCreatedBefore is not null && record.CreatedAt >= onlyCreatedBefore.Value) continue;
            var updated = record with { Status = AgentRunStatus.Interrupted, FinishedAt = DateTimeOffset.UtcNow,
                Error = "The AAS client or Instance disconnected before the run reached a terminal state." };
            // Each record is saved on its own. If a later write fails, the records saved before it
            // stay marked interrupted.
            await UpdateRunAsync(updated, ct).ConfigureAwait(false);
            interrupted.Add(updated);
        }
        return interrupted;
    }

    internal string ConsentPath => Path.Combine(_context.RootDir, AgentConfigService.ConsentFileName);
    internal string ConsentV1BackupPath => Path.Combine(_context.RootDir, AgentConfigService.ConsentV1BackupFileName);

    private string DefinitionPath(string name) => SafePath(_context.RootDir, name + ".json");
    private string RunPath(string runId) => SafePath(_context.RunsDir, runId + ".json");

    /// <summary>
    /// Resolves the combined path and requires it to stay under root. For example, the name "../x"
    /// under "/a/agents" resolves to "/a/x.json", which lacks the prefix "/a/agents/", so the call
    /// throws.
    /// </summary>
    private static string SafePath(string root, string fileName)
    {
        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(rootFull, fileName));
        // The trailing separator stops a sibling such as "/a/agents2" from passing the prefix
        // check for "/a/agents". The comparison ignores case.
        var prefix = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Path escapes the agent store.");
        return full;
    }

    private async Task<bool> WriteAtomicAsync<T>(string path, T value, bool overwrite, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The check sits inside the lock so that create-if-absent is decided together with the
            // write.
            if (!overwrite && File.Exists(path)) return false;
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // A GUID-suffixed temp name in the same directory keeps concurrent temp files apart
            // and keeps the move on one volume.
            var tmp = Path.Combine(dir, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            await using (var stream = File.Create(tmp))
                await JsonSerializer.SerializeAsync(stream, value, JsonOptions, ct).ConfigureAwait(false);
            // Overwrite is true even for creates, because absence was already checked under the
            // lock.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        finally { _writeLock.Release(); }
    }

    private static async Task<T?> ReadAsync<T>(string path, CancellationToken ct)
    {
        // A missing file yields default, which is null for the reference types used here.
        if (!File.Exists(path)) return default;
        // Up to three attempts with a 25 ms pause after each of the first two failures. The filter
        // lets an exception from the third attempt propagate.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                await using var stream = File.OpenRead(path);
                return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, ct).ConfigureAwait(false);
            }
            catch when (attempt < 2)
            {
                await Task.Delay(25, ct).ConfigureAwait(false);
            }
        }
        return default;
    }

    private async Task<bool> DeleteCoreAsync(string path, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Returns false when there is nothing to delete.
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        finally { _writeLock.Release(); }
    }

    private void EnsureEnabled()
    {
        if (!_options.Enabled) throw new InvalidOperationException("Agents are disabled.");
    }

    private static void ValidateName(string name)
    {
        // Builds a throwaway definition in which only the name varies, so the validator's name
        // rules can be reused. Only errors starting with "name " count.
        var probe = new AgentDefinition("1", name, "local", null, "local", new[] { "probe" }, null,
            new AgentTrigger("manual"), null, 1, new AgentBudget(1024), true, null);
        if (AgentDefinitionValidator.Validate(probe).Any(error => error.StartsWith("name ", StringComparison.Ordinal)))
            throw new ArgumentException("Invalid agent name.", nameof(name));
    }

    private static void ValidateRunId(string runId)
    {
        // Requires exactly 32 hex digits in either case, which rules out path characters before
        // the id reaches RunPath.
        if (runId.Length != 32 || runId.Any(character => !char.IsAsciiHexDigit(character)))
            throw new ArgumentException("Invalid run id.", nameof(runId));
    }
}
