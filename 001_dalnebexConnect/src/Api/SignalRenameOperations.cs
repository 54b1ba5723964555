/*
 * Renames a signal once per client operation ID, updating both the configuration and the signal
 * store, and also maps a stateless signal-validation endpoint. HandleAsync validates the request,
 * answers previews directly, and records each new operation ID in a bounded table before applying
 * it. ApplyAsync runs under a single-slot gate and checks the client's rename revision, plan
 * conflicts and store preconditions before it replaces the configuration. The outcome is stored on
 * the table entry, so repeated posts with the same ID await and return the same result.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

/// <summary>
/// Applies signal renames exactly once per client-supplied operation ID — the client's answer
/// to a lost response on a committed non-idempotent POST. Entries are kept bounded in insertion
/// order (<see cref="Capacity"/>), and a retry gets the recorded outcome rather than re-executing.
/// Apply calls are serialized so two renames read config + signal store atomically. A second POST
/// with a LIVE operation ID attaches to the in-flight future and returns its exact outcome.
/// </summary>
public sealed class SignalRenameOperations
{
    /// <summary>
    /// Holding 100 IDs, adding a 101st drops the oldest, whatever its status; a dropped ID counts
    /// as new on its next POST.
    /// </summary>
    public const int Capacity = 100;
    public const string StatusPending = "pending";
    public const string StatusCommitted = "committed";
    public const string StatusRejected = "rejected";
    public const string StatusFailedAfterPersist = "failed-after-persist";
    public const string StatusUnknown = "unknown";

    private readonly ILogger<SignalRenameOperations> _logger;
    /// <summary>
    /// Test hook called with the operation ID inside the replace callback, just before the signal
    /// store rename.
    /// </summary>
    internal Action<string> BeforePublishHook;
    /// <summary>
    /// Test hook awaited after the entry is registered as pending and before the apply starts; an
    /// exception from it is recorded as a 500 rejected result.
    /// </summary>
    internal Func<Task> AfterPendingHook;
    /// <summary>
    /// Holds the whole apply across awaits, while _lock only guards the table for short synchronous
    /// sections.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Tracks insertion order of the keys in _entries so eviction can remove the oldest in constant
    /// time.
    /// </summary>
    private readonly LinkedList<string> _order = new();

    public SignalRenameOperations(ILogger<SignalRenameOperations> logger) => _logger = logger;

    /// <summary>
    /// IDs never seen, or already evicted, report as unknown.
    /// </summary>
    public string StatusOf(string operationId)
    {
        lock (_lock)
        {
            return _entries.TryGetValue(operationId, out var entry) ? entry.Status : StatusUnknown;
        }
    }

    /// <summary>
    /// Previews are answered before operationId and renameRevision are required, so a preview needs
    /// neither and records nothing.
    /// </summary>
    public async Task<IResult> HandleAsync(SignalRenameRequest body, ConfigStore configStore, SignalStore signalStore,
        WorkerManager workers, CancellationToken ct, ConfigPrecondition precondition = null)
    {
        if (body == null) return Validation("Request body is required.");

        var error = SignalRenamePlanner.Validate(body.OldName, body.NewName);
        if (error != null) return Validation(error);

        var oldName = body.OldName;
        var newName = body.NewName;
        if (body.Preview) return Preview(configStore, signalStore, oldName, newName);

        if (string.IsNullOrWhiteSpace(body.OperationId)) return Validation("operationId is required.");
        if (string.IsNullOrWhiteSpace(body.RenameRevision)) return Validation("renameRevision is required.");

        Entry entry;
        bool isNew;
        lock (_lock)
        {
            isNew = !_entries.TryGetValue(body.OperationId, out entry);
            if (isNew)
            {
                entry = new Entry();
                _entries[body.OperationId] = entry;
                _order.AddLast(body.OperationId);
                while (_order.Count > Capacity)
                {
                    var oldest = _order.First!.Value;
                    _order.RemoveFirst();
                    _entries.Remove(oldest);
                }
            }
        }

        // The caller's token only bounds this caller's wait; cancelling it leaves the shared
        // result untouched.
        if (!isNew) return await entry.Result.Task.WaitAsync(ct);

        IResult result;
        string status;
        try
        {
            // CancellationToken.None is passed below so that a started rename finishes even if the
            // originating request is cancelled.
            if (AfterPendingHook != null) await AfterPendingHook();
            (result, status) = await ApplyAsync(body.OperationId, oldName, newName, body.RenameRevision,
                configStore, signalStore, workers, CancellationToken.None, precondition);
        }
        catch (TimeoutException ex)
        {
            result = ConfigStoreGuard.Busy(ex);
            status = StatusRejected;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Signal rename {OldName} -> {NewName} failed", oldName, newName);
            result = Results.Json(new { error = "rename-failed", operationId = body.OperationId, detail = ex.Message },
                statusCode: 500);
            status = StatusRejected;
        }

        lock (_lock)
        {
            // Status is set before the result is published, so once waiters resume, StatusOf
            // already reports the final status.
            entry.Status = status;
        }
        entry.Result.TrySetResult(result);
        return result;
    }

    /// <summary>
    /// Uses the same planning and conflict checks as the apply path, but takes no gate, writes
    /// nothing and carries no operation ID.
    /// </summary>
    private static IResult Preview(ConfigStore configStore, SignalStore signalStore, string oldName, string newName)
    {
        ConnectConfig config = configStore.Config;
        var revision = WriteGateStats.RenameRevision(config);
        var plan = SignalRenamePlanner.Plan(config, oldName, newName);
        var conflict = Conflict(plan, signalStore, oldName, newName, revision);
        if (conflict != null) return conflict;
        return Results.Ok(Body(null, "preview", revision, plan, false, signalStore.IsRegistered(oldName)));
    }

    private async Task<(IResult Result, string Status)> ApplyAsync(string operationId, string oldName, string newName,
        string expected, ConfigStore configStore, SignalStore signalStore, WorkerManager workers, CancellationToken ct,
        ConfigPrecondition precondition = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ConnectConfig config = configStore.Config;
            var revision = WriteGateStats.RenameRevision(config);
            // A client planning against an older configuration revision is rejected before any
            // planning work; the comparison ignores case.
            if (!string.Equals(revision, expected, StringComparison.OrdinalIgnoreCase))
                return (RevisionMismatch(revision), StatusRejected);

            var plan = SignalRenamePlanner.Plan(config, oldName, newName);
            var conflict = Conflict(plan, signalStore, oldName, newName, revision);
            if (conflict != null) return (conflict, StatusRejected);

            if (!plan.HasConfigReference)
            {
                // The projection's value is discarded; only the live store revision and instance
                // are needed here.
                var (_, liveRevision, liveInstance) = await configStore.ReadAsync<int>(_ => 0, ct);
                // When the configuration never references the old name there is nothing to write,
                // so the rename commits as a no-op once the optional instance and revision
                // preconditions match the live store.
                if (precondition != null &&
                    ((precondition.Instance != null && !string.Equals(precondition.Instance, liveInstance, StringComparison.Ordinal)) ||
                     (precondition.Revision.HasValue && precondition.Revision.Value != liveRevision)))
                    return (StoreMismatch(revision, liveRevision, liveInstance), StatusRejected);

                return (ConfigIfMatch.Stamped(
                    Results.Ok(CommittedBody(operationId, revision, plan, false, signalStore.IsRegistered(oldName), liveRevision, liveInstance)),
                    liveRevision, liveInstance), StatusCommitted);
            }

            var errors = MirrorResolver.Validate(plan.Candidate);
            // Rejects only when the candidate has more errors than the current configuration, so
            // existing problems don't block a rename: with 2 errors now, 2 proceeds but 3 returns
            // all three as a 400.
            if (errors.Count > MirrorResolver.Validate(config).Count)
                return (Validation(string.Join("; ", errors)), StatusRejected);

            // The affected IDs are copied to an array, so the quiesce and restart callbacks both
            // work on the same fixed set.
            var affected = plan.AffectedInterfaceIds.ToArray();
            var storeRenamed = false;
            // Initial values, used in the mismatch response if the revision callback never updates
            // them.
            var storeRevision = configStore.Revision;
            var instance = configStore.Instance;

            ConfigReplaceOutcome outcome;
            try
            {
                // The first callback runs the test hook and then renames the signal in the store,
                // keeping whether the store reported a change. Worker quiesce and restart are
                // passed only when workers exist, and the last callback records the resulting
                // store revision and instance.
                outcome = await configStore.ReplaceAsync(plan.Candidate, expected,
                    () =>
                    {
                        BeforePublishHook?.Invoke(operationId);
                        storeRenamed = signalStore.Rename(oldName, newName);
                    },
                    workers == null ? null : () => workers.QuiesceInterfacesAsync(affected),
                    workers == null ? null : () => workers.RestartInterfacesAsync(affected),
                    ct,
                    (r, i) =>
                    {
                        storeRevision = r;
                        instance = i;
                    },
                    precondition);
            }
            catch (InterfaceTeardownTimeoutException ex)
            {
                // A teardown timeout becomes a 409 naming the interface that did not stop.
                return (Results.Json(new { error = "interface-teardown-timeout", interfaceId = ex.InterfaceId }, statusCode: 409),
                    StatusRejected);
            }

            switch (outcome)
            {
                case ConfigReplaceOutcome.StoreRevisionMismatch:
                    // Each mismatch response recomputes the rename revision from the current
                    // configuration, so the client can plan again against it.
                    return (StoreMismatch(WriteGateStats.RenameRevision(configStore.Config), storeRevision, instance), StatusRejected);
                case ConfigReplaceOutcome.RevisionMismatch:
                    return (RevisionMismatch(WriteGateStats.RenameRevision(configStore.Config)), StatusRejected);
                case ConfigReplaceOutcome.FailedAfterPersist:
                    return (Results.Json(new { error = StatusFailedAfterPersist, operationId }, statusCode: 500),
                        StatusFailedAfterPersist);
                // Any outcome not listed above counts as committed. The body reports whether the
                // new name is registered and uses the revision after the replace.
                default:
                    _logger.LogInformation(
                        "Renamed signal {OldName} to {NewName}: {Interfaces} interface(s), {Mappings} mapping(s)",
                        oldName, newName, plan.ChangedInterfaces.Count, plan.ChangedMappings);
                    return (ConfigIfMatch.Stamped(
                        Results.Ok(CommittedBody(operationId, WriteGateStats.RenameRevision(configStore.Config), plan,
                            storeRenamed, signalStore.IsRegistered(newName), storeRevision, instance)),
                        storeRevision, instance), StatusCommitted);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Planner collisions are checked first; the signal store is consulted only when the
    /// configuration actually references the old name.
    /// </summary>
    private static IResult Conflict(SignalRenamePlan plan, SignalStore signalStore, string oldName, string newName, string revision)
    {
        if (plan.Collisions.Count > 0)
        {
            return Results.Json(new
            {
                error = "signal-rename-conflict",
                renameRevision = revision,
                collisions = plan.Collisions.Select(c => new { interfaceId = c.Item1, topic = c.Item2 })
            }, statusCode: 409);
        }

        if (plan.HasConfigReference)
        {
            var storeConflict = signalStore.CheckRename(oldName, newName);
            if (storeConflict != null)
                return Results.Json(new { error = "signal-rename-conflict", renameRevision = revision, detail = storeConflict },
                    statusCode: 409);
        }

        return null;
    }

    /// <summary>
    /// Returns the live store revision and instance in the body and also passes them to
    /// ConfigIfMatch.Stamped.
    /// </summary>
    private static IResult StoreMismatch(string renameRevision, long liveRevision, string liveInstance)
    {
        return ConfigIfMatch.Stamped(Results.Json(new
        {
            error = "revision-mismatch",
            code = "store-revision-mismatch",
            detail = "The configuration store changed since it was read.",
            revision = liveRevision,
            instance = liveInstance,
            renameRevision
        }, statusCode: 409), liveRevision, liveInstance);
    }

    private static IResult RevisionMismatch(string revision)
    {
        return Results.Json(new { error = "revision-mismatch", renameRevision = revision }, statusCode: 409);
    }

    private static IResult Validation(string detail)
    {
        return Results.BadRequest(new { error = "validation", detail });
    }

    /// <summary>
    /// Same shape as Body with the committed status, plus the store revision and instance that the
    /// response is stamped with.
    /// </summary>
    private static object CommittedBody(string operationId, string revision, SignalRenamePlan plan, bool storeRenamed,
        bool liveInGateway, long storeRevision, string instance)
    {
        return new
        {
            operationId,
            status = StatusCommitted,
            renameRevision = revision,
            interfaces = plan.ChangedInterfaces.Select(c => new { id = c.Id, topics = c.Topics }),
            changedMappings = plan.ChangedMappings,
            wireChanges = plan.WireChanges.Select(w => new { interfaceId = w.InterfaceId, topic = w.Topic, kind = w.Kind, detail = w.Detail }),
            inactiveProfiles = plan.InactiveProfiles,
            storeRenamed,
            liveInGateway,
            storeRevision,
            instance
        };
    }

    private static object Body(string operationId, string status, string revision, SignalRenamePlan plan, bool storeRenamed,
        bool liveInGateway)
    {
        return new
        {
            operationId,
            status,
            renameRevision = revision,
            interfaces = plan.ChangedInterfaces.Select(c => new { id = c.Id, topics = c.Topics }),
            changedMappings = plan.ChangedMappings,
            wireChanges = plan.WireChanges.Select(w => new { interfaceId = w.InterfaceId, topic = w.Topic, kind = w.Kind, detail = w.Detail }),
            inactiveProfiles = plan.InactiveProfiles,
            storeRenamed,
            liveInGateway
        };
    }

    /// <summary>
    /// Status is read and written under _lock. Result completes asynchronously, so waiting retries
    /// don't resume inline on the applying thread.
    /// </summary>
    private sealed class Entry
    {
        public string Status = StatusPending;
        public TaskCompletionSource<IResult> Result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}

public static class SignalValidationEndpoints
{
    public static void MapSignalValidationEndpoints(this WebApplication app)
    {
        // The four request fields go straight to AddressValidation.Validate, and its result is
        // always returned as a 200.
        app.MapPost("/api/v1/validate-signal",
            (ValidateRequest req) => Results.Ok(
                AddressValidation.Validate(req.InterfaceType, req.ProtocolAddress, req.DataType, req.SignalType)));
    }

    public sealed record ValidateRequest(string InterfaceType, string ProtocolAddress, string DataType, string SignalType);
}
