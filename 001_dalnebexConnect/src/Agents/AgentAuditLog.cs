/*
 * Appends audit records as single JSON lines to a per-run file, named from the run id, under the
 * context's runs directory. Both public append methods go through one generic writer. That writer
 * serializes with web defaults (camelCase names) and holds a per-instance semaphore around each
 * write, so appends through the same instance do not interleave.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Agents;

public sealed class AgentAuditLog
{
    public const string SchemaV2 = "rv-agent-audit/v2";
    private readonly AgentProjectContext _context;
    private readonly SemaphoreSlim _appendLock = new(1, 1);

    public AgentAuditLog(AgentProjectContext context) => _context = context;

    public async Task AppendAsync(AgentAuditEntry entry, CancellationToken ct = default) => await AppendLineAsync(entry.RunId, entry, ct).ConfigureAwait(false);
    public async Task AppendLifecycleAsync(AgentRunAuditEvent entry, CancellationToken ct = default)
    {
        // The write is refused before anything touches disk unless the schema string matches
        // exactly and the event name is in the known lifecycle set; both checks are ordinal and
        // case-sensitive.
        if (entry.Schema != SchemaV2 || !AgentRunAuditEvents.All.Contains(entry.Event))
            throw new ArgumentException("Audit v2 event requires the v7.3 lifecycle", nameof(entry));
        await AppendLineAsync(entry.RunId, entry, ct).ConfigureAwait(false);
    }

    private async Task AppendLineAsync<T>(string runId, T entry, CancellationToken ct)
    {
        var path = Path.Combine(_context.RunsDir, $"{runId}.jsonl");
        // If the token cancels while waiting, the lock is never taken and the try/finally is never
        // entered, so no unbalanced release happens.
        await _appendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var json = JsonSerializer.Serialize(entry, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            await File.AppendAllTextAsync(path, json + Environment.NewLine, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
        }
        finally { _appendLock.Release(); }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters: the SHA-256 digest of the UTF-8 bytes of the input.
    /// </summary>
    public static string HashResult(string result) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(result))).ToLowerInvariant();
}
