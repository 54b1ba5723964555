/*
 * Admits agent runs and executes them in the background, one queued run at a time.
 * StartManualAsync runs a fixed order of checks (license, enabled flags, idempotency, backend
 * admission and consent, rate limit, one active run per agent), persists a queued record and
 * writes its id to a bounded channel. ExecuteAsync first reconciles interrupted records and then
 * drains that channel. The per-run dictionaries are shared state: StartManualAsync fills them, and
 * CancelAsync, OnLicenseChanged and the failure paths remove entries or cancel through them. Every
 * lifecycle change is both stored and appended to the audit log.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using caa;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Agents;

public sealed partial class AgentRunService : BackgroundService
{
    private readonly LicenseService? _license;
    private readonly AgentOptions _options;
    private readonly AgentStore _store;
    private readonly AgentEgressConsentService _consent;
    private readonly AgentToolProvider _tools;
    private readonly AgentBackendRegistry _backends;
    private readonly AgentAuditLog _audit;
    private readonly ILogger<AgentRunService> _logger;
    private readonly Channel<string> _queue;
    private readonly AgentRunRateLimiter _rateLimiter;
    /// <summary>
    /// Maps agent name to its current run id, so each agent has at most one admitted run at a time;
    /// TryAdd failing is the overlap signal.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _activeAgents = new(StringComparer.Ordinal);
    /// <summary>
    /// Run id to the token source of an executing run; CancelAsync and OnLicenseChanged cancel
    /// through it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _runCancellation = new(StringComparer.Ordinal);
    /// <summary>
    /// Backend resolved at admission, keyed by run id, so execution can reuse it; entries are added
    /// only after the run record is created and dropped on cancel or queue failure.
    /// </summary>
    private readonly ConcurrentDictionary<string, ResolvedAgentBackend> _admittedBackends = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference time handed to interrupted-run reconciliation at startup.
    /// </summary>
    private readonly DateTimeOffset _constructedAt = DateTimeOffset.UtcNow;

    public AgentRunService(
        AgentOptions options,
        AgentStore store,
        AgentEgressConsentService consent,
        AgentToolProvider tools,
        AgentBackendRegistry backends,
        AgentAuditLog audit,
        ILogger<AgentRunService> logger,
        LicenseService? license = null)
    {
        _license = license;
        // The license service is optional; without it no revocation handler is attached.
        if (_license != null)
        {
            _license.StateChanged += OnLicenseChanged;
        }

        _options = options;
        _store = store;
        _consent = consent;
        _tools = tools;
        _backends = backends;
        _audit = audit;
        _logger = logger;
        _rateLimiter = new AgentRunRateLimiter(options.MaxRunsPerMinute);
        // Many callers may write, but only the ExecuteAsync loop reads. Wait mode affects only
        // awaited writes; StartManualAsync uses TryWrite, which returns false when the channel is
        // full.
        _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(options.QueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
    }

    public async Task<AgentRunStartResult> StartManualAsync(
        string agentName,
        string? clientIdempotencyKey,
        CancellationToken ct = default)
    {
        // The license check comes first, so an unlicensed call is refused before the store or
        // backends are touched.
        if (!LicenseFeatureGate.A(_license, caa.fqz.aMH()))
        {
            return new AgentRunStartResult(AgentRunStartStatus.ConsentDenied, null, caa.fqz.aUL());
        }

        if (!_options.Enabled)
        {
            return new AgentRunStartResult(AgentRunStartStatus.Disabled, null);
        }

        var definition = await _store.GetAsync(agentName, ct).ConfigureAwait(false);
        if (definition is null)
        {
            return new AgentRunStartResult(AgentRunStartStatus.NotFound, null);
        }

        if (!definition.Enabled)
        {
            return new AgentRunStartResult(AgentRunStartStatus.Disabled, null);
        }

        // A blank key gets a fresh GUID and so never matches an earlier run; a supplied key is
        // trimmed, so " abc" and "abc" map to the same run.
        var key = string.IsNullOrWhiteSpace(clientIdempotencyKey)
            ? Guid.NewGuid().ToString(caa.fqz.UE())
            : clientIdempotencyKey.Trim();
        if (key.Length > 200)
        {
            return new AgentRunStartResult(AgentRunStartStatus.NotReady, null, caa.fqz.CkU());
        }

        // The run id is derived from agent name and prefixed key, so repeating a request with the
        // same key for the same agent finds the stored run and returns it as Existing instead of
        // starting another.
        var runId = AgentStore.CreateRunId(definition.Name, caa.fqz.Cku() + key);
        var existing = await _store.GetRunAsync(runId, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            return new AgentRunStartResult(AgentRunStartStatus.Existing, existing);
        }

        ResolvedAgentBackend backend;
        string readiness;
        try
        {
            // Any step here may throw AgentAdmissionException; backends without tool calling,
            // failed readiness and denied consent all take the same catch path.
            backend = _backends.ResolveForClass(definition.AgentClass);
            if (!backend.Definition.ToolCalling)
            {
                throw new AgentAdmissionException(caa.fqz.CkC(), backend.Snapshot.BackendId, backend.Snapshot);
            }

            readiness = await _backends.EnsureReadinessAsync(backend, ct).ConfigureAwait(false);
            if (readiness != caa.fqz.Rl())
            {
                throw new AgentAdmissionException(AgentBackendRegistry.ReadinessError(readiness), backend.Snapshot.BackendId, backend.Snapshot);
            }

            await _consent.EnsureAdmittedAsync(definition, backend.Snapshot, skipPerRun: false, ct).ConfigureAwait(false);
        }
        catch (AgentAdmissionException admission)
        {
            await AuditLifecycleAsync(caa.fqz.bHC(), runId, definition.Name, admission.AttemptedBackendId, admission.Backend, null, admission.Code, ct).ConfigureAwait(false);
            // The error code prefix decides the reported status: codes with that prefix become
            // ConsentRequired, all others NotReady.
            var status = admission.Code.StartsWith(caa.fqz.CkV(), StringComparison.Ordinal)
                ? AgentRunStartStatus.ConsentRequired
                : AgentRunStartStatus.NotReady;
            return new AgentRunStartResult(status, null, admission.Code);
        }

        // Only runs that passed admission reach the limiter, but a slot taken here is kept even
        // when the overlap check below rejects the run.
        if (!_rateLimiter.TryAcquire())
        {
            await AuditLifecycleAsync(caa.fqz.bHC(), runId, definition.Name, backend.Snapshot.BackendId, backend.Snapshot, null, caa.fqz.Ckv(), ct).ConfigureAwait(false);
            return new AgentRunStartResult(AgentRunStartStatus.RateLimited, null);
        }

        // If another run of this agent is still registered, this start is refused; the existing
        // entry is left in place.
        if (!_activeAgents.TryAdd(definition.Name, runId))
        {
            await AuditLifecycleAsync(caa.fqz.bHC(), runId, definition.Name, backend.Snapshot.BackendId, backend.Snapshot, null, caa.fqz.CkW(), ct).ConfigureAwait(false);
            return new AgentRunStartResult(AgentRunStartStatus.Overlap, null);
        }

        var record = new AgentRunRecord(
            RunId: runId,
            Agent: definition.Name,
            IdempotencyKey: caa.fqz.Cku() + key,
            Status: caa.fqz.BMF(),
            CreatedAt: DateTimeOffset.UtcNow,
            Trace: Array.Empty<AgentRunTrace>(),
            Backend: backend.Snapshot);
        try
        {
            // A false result means another caller created the same run id first; the agent slot
            // taken above is released and that stored run is returned.
            var created = await _store.TryCreateRunAsync(record, ct).ConfigureAwait(false);

            if (!created)
            {
                _activeAgents.TryRemove(definition.Name, out _);
                var duplicate = await _store.GetRunAsync(runId, ct).ConfigureAwait(false);
                return new AgentRunStartResult(AgentRunStartStatus.Existing, duplicate);
            }

            _admittedBackends[runId] = backend;
            await AuditLifecycleAsync(caa.fqz.bHB(), runId, definition.Name, backend.Snapshot.BackendId, backend.Snapshot, caa.fqz.BMF(), null, ct).ConfigureAwait(false);
            // When the queue is at capacity the record already exists, so it is rewritten as
            // failed and audited, and both per-run entries are released before returning
            // QueueFull.
            if (!_queue.Writer.TryWrite(runId))
            {
                _admittedBackends.TryRemove(runId, out _);
                var failed = record with
                {
                    Status = caa.fqz.Rn(),
                    FinishedAt = DateTimeOffset.UtcNow,
                    Error = caa.fqz.Ckw()
                };
                await _store.UpdateRunAsync(failed, ct).ConfigureAwait(false);
                await AuditLifecycleAsync(caa.fqz.bHC(), runId, definition.Name, backend.Snapshot.BackendId, backend.Snapshot, caa.fqz.Rn(), failed.Error, ct).ConfigureAwait(false);
                _activeAgents.TryRemove(definition.Name, out _);
                return new AgentRunStartResult(AgentRunStartStatus.QueueFull, failed);
            }
        }
        catch
        {
            _admittedBackends.TryRemove(runId, out _);
            // Removes the agent entry only if it still points at this run id, so a newer run
            // registered under the same agent name is not evicted.
            _activeAgents.TryRemove(new KeyValuePair<string, string>(definition.Name, runId));
            throw;
        }

        return new AgentRunStartResult(AgentRunStartStatus.Started, record);
    }

    public async Task<AgentRunRecord?> CancelAsync(string runId, CancellationToken ct = default)
    {
        var run = await _store.GetRunAsync(runId, ct).ConfigureAwait(false);
        // Missing or already-final runs are returned as they are, making repeated cancels
        // harmless.
        if (run is null || AgentRunStatus.IsTerminal(run.Status))
        {
            return run;
        }

        if (_runCancellation.TryGetValue(runId, out var cancellation))
        {
            // Only a run that is executing has a token source; a run still waiting in the queue is
            // just marked cancelled here.
            cancellation.Cancel();
        }
        _admittedBackends.TryRemove(runId, out _);

        var cancelled = run with
        {
            Status = caa.fqz.asC(),
            FinishedAt = DateTimeOffset.UtcNow
        };
        await _store.UpdateRunAsync(cancelled, ct).ConfigureAwait(false);
        await AuditLifecycleAsync(caa.fqz.asC(), runId, run.Agent, run.Backend?.BackendId, run.Backend, caa.fqz.asC(), null, ct).ConfigureAwait(false);
        _activeAgents.TryRemove(run.Agent, out _);
        return cancelled;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            return;
        }

        // Before reading the queue, records left unfinished by a previous process are reconciled
        // and each one is audited.
        var interrupted = await _store.ReconcileInterruptedRunRecordsAsync(stoppingToken, _constructedAt).ConfigureAwait(false);
        foreach (var run in interrupted)
        {
            await AuditLifecycleAsync(caa.fqz.bHc(), run.RunId, run.Agent, run.Backend?.BackendId, run.Backend, caa.fqz.bHc(), run.Error, stoppingToken).ConfigureAwait(false);
        }
        if (interrupted.Count > 0)
        {
            _logger.LogWarning(caa.fqz.Ckp(), interrupted.Count);
        }

        // Run ids are processed strictly one after another; the loop ends when stoppingToken is
        // cancelled.
        await foreach (var runId in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            await ExecuteRunAsync(runId, stoppingToken).ConfigureAwait(false);
        }
    }

    private void OnLicenseChanged()
    {
        // Runs nothing while the feature is still licensed; cancellation only follows a state
        // change that removes it.
        if (LicenseFeatureGate.A(_license, caa.fqz.aMH()))
        {
            return;
        }
        // Immediate revocation: cancel every in-flight agent run
        // the moment the entitlement disappears.
        foreach (var cancellation in _runCancellation.Values)
        {
            // A token source may be disposed between enumeration and Cancel; that race is ignored
            // so the remaining runs still get cancelled.
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    public override void Dispose()
    {
        if (_license != null)
        {
            // Unsubscribing keeps the license service from calling into a disposed service.
            _license.StateChanged -= OnLicenseChanged;
        }
        base.Dispose();
    }

    private async Task FinishFailureAsync(AgentRunRecord run, string error, CancellationToken ct, string status = "failed")
    {
        // The stored record is re-read so a status set meanwhile, such as a cancel, wins; an
        // already-final run is left unchanged and not audited again.
        var current = await _store.GetRunAsync(run.RunId, ct).ConfigureAwait(false);
        if (current is not null && AgentRunStatus.IsTerminal(current.Status))
        {
            return;
        }

        // Falls back to the caller's copy when the store has no record.
        run = current ?? run;
        var failed = run with
        {
            Status = status,
            FinishedAt = DateTimeOffset.UtcNow,
            Error = error
        };
        await _store.UpdateRunAsync(failed, ct).ConfigureAwait(false);
        // Status values without their own audit event share the fallback event; the status string
        // itself is still recorded.
        var auditEvent = status switch
        {
            var value when value == caa.fqz.asC() => caa.fqz.asC(),
            var value when value == caa.fqz.bHc() => caa.fqz.bHc(),
            var value when value == caa.fqz.bHD() => caa.fqz.bHD(),
            _ => caa.fqz.Bjw()
        };
        await AuditLifecycleAsync(auditEvent, run.RunId, run.Agent, run.Backend?.BackendId, run.Backend, status, error, ct).ConfigureAwait(false);
    }

    private Task AuditLifecycleAsync(string eventName, string runId, string agent, string? attemptedBackendId, AgentBackendSnapshot? backend, string? status, string? error, CancellationToken ct)
    {
        return _audit.AppendLifecycleAsync(new AgentRunAuditEvent(
            caa.fqz.bJp(),
            eventName,
            DateTimeOffset.UtcNow,
            runId,
            agent,
            attemptedBackendId,
            backend,
            status,
            error), ct);
    }

    /// <summary>
    /// Built by concatenating fixed text with the agent's display name and description.
    /// </summary>
    private static string BuildSystemPrompt(AgentDefinition definition)
    {
        return caa.fqz.bJQ()
               + definition.DisplayName
               + caa.fqz.bJq()
               + definition.Description;
    }

    private static string BuildFinalizePrompt(AgentDefinition definition)
    {
        // Output formats outside the two recognised values get the default finalize prompt.
        return definition.OutputFormat switch
        {
            var value when value == caa.fqz.BTv() => caa.fqz.bJR(),
            var value when value == caa.fqz.bIe() => caa.fqz.bJr(),
            _ => caa.fqz.bJS()
        };
    }
}

/// <summary>
/// Sliding one-minute window limiter shared by all agents; timestamps live in a queue guarded by a
/// lock.
/// </summary>
internal sealed class AgentRunRateLimiter
{
    private readonly int _maxCalls;
    private readonly Queue<DateTimeOffset> _calls = new();

    private readonly object _sync = new();

    public AgentRunRateLimiter(int maxCalls) => _maxCalls = maxCalls;

    public bool TryAcquire()
    {
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            // Drops calls older than one minute. With a limit of 3 and calls at 0s, 10s and 20s, a
            // call at 30s is refused; at 61s the first entry is dropped and the call is allowed.
            // An entry exactly one minute old still counts.
            while (_calls.Count > 0 && now - _calls.Peek() > TimeSpan.FromMinutes(1))
            {
                _calls.Dequeue();
            }

            // A limit of zero or less refuses every call.
            if (_calls.Count >= _maxCalls)
            {
                return false;
            }

            // Only granted calls are recorded, so refusals do not extend the window.
            _calls.Enqueue(now);
            return true;
        }
    }
}

public static class AgentRunStatus
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string WaitingApproval = "waiting_approval";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string LimitReached = "limit_reached";
    public const string Interrupted = "interrupted";

    /// <summary>
    /// Five status values count as final; CancelAsync and FinishFailureAsync use this to leave
    /// finished runs untouched.
    /// </summary>
    public static bool IsTerminal(string status) =>
        status == caa.fqz.asb() || status == caa.fqz.Rn() || status == caa.fqz.asC() || status == caa.fqz.bHD() || status == caa.fqz.bHc();
}

/// <summary>Structured findings of a run: markdown report, charts and sources.</summary>
public sealed record AgentRunResult(
    string? Markdown,
    IReadOnlyList<object>? Charts,
    IReadOnlyList<string>? Sources);

/// <summary>One executed tool call; persisted on the run record.</summary>
public sealed record AgentRunTrace(
    int Turn,
    string Tool,
    JsonElement Args,
    int ResultChars);
