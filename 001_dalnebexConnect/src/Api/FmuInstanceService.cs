/*
 * Turns a request for a stored FMU into an FMI interface in the configuration, and restarts or
 * removes such interfaces later. ProvisionAsync first checks the request and maps each requested
 * signal and start override against the FMU's variables, all outside the lock. Under _lock it then
 * finds any interface with the same instance key and uses Classify to pick no write, an in-place
 * override update or a full replace. It then issues a lease. RestartAsync resolves the interface
 * from that lease and uses the timestamp maps shared with provisioning to skip restarts that are
 * too recent or already done by another lease.
 */
namespace dalnebex.Connect.Api;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Fmi;
using dalnebex.Connect.Workers;

/// <summary>
/// Provisions FMI interfaces for stored FMUs: checks the requested signals and start overrides
/// against the FMU's model description, creates or updates the interface in the configuration
/// and hands back a lease. Restarts are debounced per interface.
/// Provisioning serialises through _lock.
/// </summary>
public sealed class FmuInstanceService
{
    private readonly ConfigStore _configStore;
    private readonly FmuStore _fmuStore;
    private readonly FmuLeaseRegistry _leases;

    /// <summary>
    /// A single permit, so provisioning, restarts and removals run one at a time and can safely
    /// change the three timestamp maps below.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Time of the last accepted replacement or real restart, keyed by interface id; RestartAsync
    /// compares it with RestartDebounce.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastStart = new(StringComparer.Ordinal);
    /// <summary>
    /// The lease that last restarted each interface through a signal request, and when.
    /// </summary>
    private readonly Dictionary<string, (string leaseId, DateTimeOffset at)> _lastSignalRestart = new(StringComparer.Ordinal);
    /// <summary>
    /// When each lease last made a signal-caused restart request, keyed by lease id rather than
    /// interface id.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSignalRequest = new(StringComparer.Ordinal);

    private sealed record OverrideProblem(string Variable, string Value, string Reason);

    /// <summary>
    /// Validation profiles for the three kinds of config write: full provisioning, override-only
    /// updates and removal.
    /// </summary>
    internal static readonly ConfigValidationProfile ProvisionProfile = ConfigValidationProfile.Legacy("fmi.provision", null);

    internal static readonly ConfigValidationProfile LiveOnlyProfile = ConfigValidationProfile.Legacy("fmi.provision.live", null);

    internal static readonly ConfigValidationProfile RemoveProfile = ConfigValidationProfile.Legacy("fmi.remove", null);

    /// <summary>
    /// One shared instance, passed to LegacyAsync and later compared by reference to tell success
    /// apart from an error result.
    /// </summary>
    private static readonly IResult Accepted = Results.Ok();

    public static readonly TimeSpan RestartDebounce = TimeSpan.FromSeconds(1);

    /// <summary>
    /// None writes nothing, LiveOnly changes only the start overrides in place, and Replace swaps
    /// the whole interface.
    /// </summary>
    internal enum OverrideChange
    {
        None,
        LiveOnly,
        Replace,
    }

    public FmuInstanceService(ConfigStore configStore, FmuStore fmuStore, FmuLeaseRegistry leases)
    {
        _configStore = configStore;
        _fmuStore = fmuStore;
        _leases = leases;
    }

    /// <summary>
    /// Keys the id on the SHA-256 of the UTF-8 instance key, keeps 12 hex characters (the first 6
    /// bytes of the digest) and lowercases them, so the same key always gives the same id.
    /// </summary>
    public static string InterfaceIdFor(string instanceKey)
        => "dalnebex.Connect.fmi-"
           + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instanceKey))).Substring(0, 12).ToLowerInvariant();

    /// <summary>
    /// Reads the current configuration without taking _lock and matches both the type and the
    /// digest ignoring case.
    /// </summary>
    public IReadOnlyList<InterfaceConfig> InterfacesUsing(string sha) =>
        _configStore.Config.Interfaces.Where(i =>
            string.Equals(i.Type, InterfaceTypes.Fmi, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.Fmi?.FmuSha256, sha, StringComparison.OrdinalIgnoreCase)).ToList();

    public async Task<IResult> ProvisionAsync(FmuInstanceRequest request, CancellationToken ct)
    {
        // Steps that return early here happen before the lock is taken, so a bad request never
        // waits on other provisioning.
        if (request == null || string.IsNullOrWhiteSpace(request.InstanceKey) || request.InstanceKey.Length > 1024)
            return Results.BadRequest(new { error = "instanceKey is required and at most 1024 characters" });
        // A null result means the digest is rejected; any other value is the form used for lookups
        // and stored in the settings.
        var sha = FmuStore.NormalizeSha(request.Sha256);
        if (sha == null)
            return Results.BadRequest(new { error = "sha256 must be omitted or a 64 character hex digest" });
        // A missing step size passes this check and is filled in later from the existing interface
        // or the 0.01 default.
        if (request.StepSize is { } requestedStep && (!double.IsFinite(requestedStep) || requestedStep <= 0))
            return Results.BadRequest(new { error = "stepSize must be a finite number greater than 0" });
        var meta = _fmuStore.GetMeta(sha);
        if (meta == null)
            return Results.NotFound(new { code = "fmu_not_found", error = "no FMU with that sha256" });

        var signals = new List<SignalConfig>();
        var problems = new List<object>();
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var requested in request.Signals ?? new List<FmuSignalRequest>())
        {
            // A duplicate name fails the whole request at once with 400, unlike mapping failures,
            // which are collected for a single 422.
            if (string.IsNullOrWhiteSpace(requested.Name) || !seenNames.Add(requested.Name))
                return Results.BadRequest(new { error = $"signal name \"{requested.Name}\" is empty or duplicated" });
            // A null wanted type means any mapped type is accepted for the first carrier that
            // maps.
            var wantedType = FmiVariableMap.CanonicalDataType(requested.DataType);

            // every variable carrying the reference, in model order, until one maps and matches
            // the requested data type
            var carriers = meta.Variables.Where(v => v.ValueReference == requested.ValueReference).ToList();
            // The failure stays null only when some carrier is chosen; with no carriers it starts
            // as the missing-reference message.
            FmuVariable chosen = null;
            var chosenWritable = false;
            string protocolType = null, dataType = null, failure = carriers.Count == 0
                ? "value_reference does not exist in this FMU"
                : null;
            foreach (var variable in carriers)
            {
                if (!FmiVariableMap.TryMap(variable, out var attempted, out var attemptedType, out var attemptedWritable, out var typeProblem))
                {
                    failure ??= typeProblem; // the first carrier's reason still wins as THE reason
                    continue;
                }
                if (wantedType != null && wantedType != attemptedType)
                {
                    failure = $"value reference maps to {attemptedType}, not {requested.DataType}";
                    continue;
                }
                (chosen, protocolType, dataType, chosenWritable) = (variable, attempted, attemptedType, attemptedWritable);
                break;
            }

            // the writability is derived from the variable; a requested direction must agree with it
            if (chosen != null && requested.Direction is { Length: > 0 } wantedDirection)
            {
                // Any direction containing "write", such as "write" or "readwrite", asks for a
                // writable signal; anything else asks for read-only. A mismatch discards the
                // chosen variable.
                var wantsWritable = wantedDirection.Contains("write", StringComparison.OrdinalIgnoreCase);
                if (wantsWritable != chosenWritable)
                {
                    failure = $"direction is {(chosenWritable ? "write" : "read")} (causality {chosen.Causality})";
                    chosen = null;
                }
            }

            if (chosen == null)
            {
                problems.Add(new { requested = requested.Name, valueReference = requested.ValueReference, problem = failure });
                continue;
            }
            // The value reference becomes the protocol address in invariant culture, and the FMU
            // variable name is kept as the comment.
            signals.Add(new SignalConfig
            {
                Name = requested.Name,
                ProtocolAddress = requested.ValueReference.ToString(CultureInfo.InvariantCulture),
                Type = protocolType,
                DataType = dataType,
                Comment = chosen.Name
            });
        }
        if (problems.Count > 0)
            return Results.Json(new { code = "signal_not_exposable", error = "signals cannot be exposed from this FMU", reasons = problems }, statusCode: 422);
        // Ordinal sorted order keeps the stored override map the same for the same input, whatever
        // order the request used.
        var overrides = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var overrideProblems = new List<OverrideProblem>();
        foreach (var (name, value) in request.StartOverrides ?? new Dictionary<string, string>())
        {
            // Override names are matched case-sensitively against variable names.
            var variable = meta.Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            string problem;
            if (variable == null)
            {
                problem = "not a variable of this instance";
            }
            else if (FmiStartOverrideRules.IsAllowed(variable, out problem)
                     && FmiStartOverrideRules.TryNormalize(variable, value, out var normalized, out problem))
            {
                overrides[name] = normalized;
            }
            if (problem != null)
                overrideProblems.Add(new OverrideProblem(name, value, problem));
        }
        if (overrideProblems.Count > 0)
            return Results.Json(
                new { code = "invalid_start_overrides",
                      error = "startOverrides contains rejected entries: "
                              + string.Join("; ", overrideProblems.Select(i => $"{i.Variable}: {i.Reason}")),
                      reasons = overrideProblems.Select(i => new { variable = i.Variable, value = i.Value, reason = i.Reason }).ToList() },
                statusCode: 422);

        // Everything from finding the existing interface to acquiring the lease runs under the
        // lock, so two requests with the same instance key cannot both create an interface.
        await _lock.WaitAsync(ct);
        try
        {
            var existing = _configStore.Config.Interfaces.FirstOrDefault(i =>
                string.Equals(i.Type, InterfaceTypes.Fmi, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.Fmi?.InstanceKey, request.InstanceKey, StringComparison.Ordinal));
            // Reusing an existing id keeps leases and timestamps tied to the interface when the
            // FMU digest changes for the same instance key.
            var id = existing?.Id ?? InterfaceIdFor(request.InstanceKey);
            // Update cycle and reconnect delay come from the existing interface so that SameShape,
            // which does not compare them, is not misled. Step size and tolerance use the request,
            // then the existing value, then a default.
            var desired = new InterfaceConfig
            {
                Id = id,
                Type = InterfaceTypes.Fmi,
                Name = $"FMI - {meta.ModelName}",
                Enabled = true,
                AllowWebToPlc = request.AllowWebToPlc,
                UpdateCycleMs = existing?.UpdateCycleMs ?? 10,
                ReconnectDelaySec = existing?.ReconnectDelaySec ?? 10,
                Fmi = new FmiSettings
                {
                    FmuSha256 = sha,
                    InstanceKey = request.InstanceKey,
                    StepSize = request.StepSize ?? existing?.Fmi?.StepSize ?? 0.01,
                    Tolerance = request.Tolerance ?? existing?.Fmi?.Tolerance ?? 1e-6,
                    StartOverrides = overrides.Count == 0 ? null : new Dictionary<string, string>(overrides, StringComparer.Ordinal)
                },
                Signals = signals
            };
            // A new interface is always a replace. With None, no configuration is written, but a
            // new lease is still handed out.
            var change = existing == null ? OverrideChange.Replace : Classify(existing, desired, meta);
            if (change == OverrideChange.LiveOnly)
            {
                // only the start overrides change, in place - no interface restart
                try
                {
                    await _configStore.ApplyAsync(null, draft =>
                    {
                        // The interface may have gone since it was read outside this callback, so
                        // the write only goes ahead if it still exists with FMI settings.
                        if (draft.Find(id)?.Fmi != null)
                        {
                            draft.InterfaceInPlace(id).Fmi.StartOverrides = desired.Fmi.StartOverrides;
                        }
                        return Array.Empty<string>();
                    }, LiveOnlyProfile, null, ct);
                }
                catch (TimeoutException ex)
                {
                    return ConfigStoreGuard.Busy(ex);
                }
            }
            if (change == OverrideChange.Replace)
            {
            IResult applied;
            try
            {
                // The callback returns null to let the change go through, or an error result that
                // the caller gets back unchanged.
                applied = await ConfigEndpoints.LegacyAsync(_configStore, ProvisionProfile, draft =>
                {
                    // Names are checked against the other interfaces, excluding this id, so
                    // re-provisioning the same signals does not clash with itself.
                    var clashes = SignalNameCollision.FindCollisions(draft.Interfaces, id, SignalNameCollision.AllSignalNames(desired));
                    if (clashes.Count > 0)
                        return Results.Conflict(SignalNameCollision.BuildErrorResponse(clashes));
                    var preflight = _configStore.EnforceInterfaceAllowList(new ConnectConfig { Interfaces = new List<InterfaceConfig> { desired } });
                    if (!preflight.IsAllowed)
                        return ConfigEndpoints.InterfaceTypeNotAllowedError(preflight);
                    // The limit is checked on the config as it would look after the change, with
                    // the old version of this interface removed.
                    var projected = draft.Interfaces.Where(i => i.Id != id).Append(desired).ToList();
                    var limit = _configStore.EnforceSignalLimit(new ConnectConfig { Interfaces = projected });
                    if (!limit.IsAllowed)
                        return Results.BadRequest(new
                        {
                            error = "signal_limit_exceeded", code = "signal_limit_exceeded", limit = limit.Limit,
                            requestedSignals = limit.RequestedSignals, rejectedInterfaces = limit.RejectedNames
                        });
                    if (draft.Find(id) != null) draft.ReplaceInterface(desired);
                    else draft.AddInterface(desired);
                    return null;
                }, Accepted, ct, null);
            }
            catch (TimeoutException ex)
            {
                return ConfigStoreGuard.Busy(ex);
            }
            // Any result other than the shared Accepted instance is an error from the checks or
            // the store and is returned without acquiring a lease.
            if (applied != Accepted) return applied;
            }

            // only an accepted replacement restarts the restart debounce
            if (change == OverrideChange.Replace)
            {
                // An override-only update does not reset the debounce because it does not restart
                // the interface.
                _lastStart[id] = _leases.Now;
            }
            var lease = _leases.Acquire(id, request.InstanceKey);
            var payload = new
            {
                interfaceId = id, leaseId = lease.LeaseId, created = existing == null,
                expiresInSeconds = (int)_leases.Ttl.TotalSeconds, leaseExpiresAt = lease.ExpiresAt,
                fmuTrusted = _fmuStore.IsTrusted(sha)
            };
            // 201 only when no interface existed for the instance key; re-provisioning returns 200
            // with the same payload.
            return existing == null ? Results.Json(payload, statusCode: 201) : Results.Ok(payload);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Restarts the interface held by the lease. The interface id is derived from the lease,
    /// never accepted from the caller. Runs under _lock, so concurrent restarts serialise.
    /// </summary>
    public async Task<IResult> RestartAsync(string leaseId, WorkerManager workers, CancellationToken ct, string cause = null)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var lease = _leases.Find(leaseId);
            if (lease == null)
                return Results.NotFound(new { code = "not_found", error = "unknown or expired leaseId" });
            var id = lease.InterfaceId;
            // A lease can outlive its interface, so the interface must still be in the current
            // status snapshot.
            if (!StatusEndpoints.Snapshot(_configStore.Config.Interfaces).Any(i => i.Id == id))
                return Results.NotFound(new { code = "not_found", error = "no such FMI interface in the configuration" });

            var generation = FmiWorker.StartGenerationOf(id);
            var now = _leases.Now;

            // a restart caused by a dead worker bypasses the signal tie-break
            var bySignal = !string.Equals(cause, "worker_died", StringComparison.OrdinalIgnoreCase);
            string skipReason = null;
            if (bySignal)
            {
                PruneSignalRequests();
                var hasRequest = _lastSignalRequest.TryGetValue(leaseId, out var requestedAt);
                // Example: lease A asked at t=5 and a live lease B restarted the interface at t=7,
                // so A asking at t=8 is skipped as superseded_by. If B's lease has expired, A is
                // not skipped.
                if (_lastSignalRestart.TryGetValue(id, out var signal) && signal.leaseId != leaseId
                                                                       && _leases.Find(signal.leaseId) != null)
                {
                    // a different live lease restarted this interface after this lease last asked
                    if (!hasRequest || signal.at > requestedAt)
                    {
                        skipReason = "superseded_by";
                    }
                }
            }
            // The debounce also applies to worker_died restarts: a start within one second of the
            // last one is skipped as recent_restart.
            if (skipReason == null && _lastStart.TryGetValue(id, out var last) && now - last < RestartDebounce)
                skipReason = "recent_restart";
            // The flag is true only when no skip reason was found.
            var result = await workers.TryRestartInterfacesAsync(new[] { id }, skipReason == null);
            // In this case neither the request time nor the restart time is recorded, so a retry
            // is judged as if this call had not happened.
            if (result.Quiesced.Count > 0)
            {
                return Results.Conflict(new
                {
                    code = "still_draining",
                    message = $"FMI interface {id} withdrew mid-session and the worker is still draining - retry the restart"
                });
            }
            if (bySignal)
            {
                // The request time is recorded even when the restart is skipped, so later restarts
                // by other leases are measured against this request.
                _lastSignalRequest[leaseId] = now;
            }
            if (skipReason != null)
            {
                return Results.Ok(new { interfaceId = id, restarted = false, skipped = skipReason, generation });
            }
            // Set whenever no skip reason applied, even if the worker reported nothing restarted.
            _lastStart[id] = now;
            if (bySignal)
            {
                _lastSignalRestart[id] = (leaseId, now);
            }
            return Results.Ok(new { interfaceId = id, restarted = result.Restarted.Count > 0, generation });
        }
        finally
        {
            _lock.Release();
        }
    }

    // evicts request entries whose lease is gone (runs under _lock)
    private void PruneSignalRequests()
    {
        // ToList takes a copy of the keys first, so removing entries does not change the
        // dictionary while it is being enumerated.
        foreach (var leaseId in _lastSignalRequest.Keys.Where(l => _leases.Find(l) == null).ToList())
            _lastSignalRequest.Remove(leaseId);
    }

    public async Task RemoveInterfaceAsync(string interfaceId, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await _configStore.ApplyAsync(null, draft =>
            {
                draft.RemoveInterface(interfaceId);
                return Array.Empty<string>();
            }, RemoveProfile, null, ct);
            // _lastSignalRequest is keyed by lease and is cleared by PruneSignalRequests once a
            // lease can no longer be found.
            _leases.Forget(interfaceId);
            _lastStart.Remove(interfaceId);
            _lastSignalRestart.Remove(interfaceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Compares an existing interface with the desired one. If only start overrides changed and
    /// every changed variable is live-writable, the change is LIVE-ONLY and needs no restart;
    /// any other difference is a REPLACE.
    /// </summary>
    internal static OverrideChange Classify(InterfaceConfig existing, InterfaceConfig desired, FmuMeta meta)
    {
        // Any change outside the overrides, such as a new digest or model name in the interface
        // name, forces a replace.
        if (!SameShape(existing, desired))
            return OverrideChange.Replace;
        var before = Canonical(existing.Fmi?.StartOverrides, meta);
        var after = Canonical(desired.Fmi?.StartOverrides, meta);
        // A key counts as changed if it is missing on either side or its value differs. Example:
        // before {a:"1"}, after {} gives [a], which is LiveOnly if a is live-writable.
        var changed = before.Keys.Union(after.Keys, StringComparer.Ordinal)
            .Where(k => !before.TryGetValue(k, out var a) || !after.TryGetValue(k, out var b) || a != b).ToList();
        if (changed.Count == 0)
            return OverrideChange.None;
        foreach (var name in changed)
        {
            var variable = meta.Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            // A changed name that is not in the model description cannot be applied live, so it
            // forces a replace.
            if (variable == null || !FmiStartOverrideRules.IsLiveWritable(variable))
                return OverrideChange.Replace;
        }
        return OverrideChange.LiveOnly;
    }

    private static Dictionary<string, string> Canonical(Dictionary<string, string> map, FmuMeta meta)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in map ?? new Dictionary<string, string>())
        {
            var variable = meta.Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            // Values are normalized so that different spellings of the same value are not seen as
            // a change; unknown names or values that fail to normalize are compared as written.
            result[name] = variable != null && FmiStartOverrideRules.TryNormalize(variable, value, out var normalized, out _)
                ? normalized : value;
        }
        return result;
    }

    // every property EXCEPT the start overrides themselves
    private static bool SameShape(InterfaceConfig existing, InterfaceConfig desired)
    {
        if (!string.Equals(existing.Name, desired.Name, StringComparison.Ordinal)) return false;
        if (existing.Enabled != desired.Enabled) return false;
        if (existing.AllowWebToPlc != desired.AllowWebToPlc) return false;
        if (SettingsWithoutOverrides(existing.Fmi) != SettingsWithoutOverrides(desired.Fmi)) return false;
        return JsonSerializer.Serialize(existing.Signals) == JsonSerializer.Serialize(desired.Signals);
    }

    private static string SettingsWithoutOverrides(FmiSettings settings)
    {
        // Null settings give an empty string, so two interfaces without FMI settings compare equal
        // here.
        if (JsonSerializer.SerializeToNode(settings) is not JsonObject node) return "";
        // Both sides are serialized the same way, so removing the property named StartOverrides
        // leaves only the settings that force a replace.
        node.Remove(nameof(FmiSettings.StartOverrides));
        return node.ToJsonString();
    }
}
