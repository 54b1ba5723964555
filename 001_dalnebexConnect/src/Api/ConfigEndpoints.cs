/*
 * Registers the HTTP endpoints that read and change the gateway's stored configuration, and the
 * endpoints that ask workers to restart or resync interfaces. Reads go through
 * RevisionedReadAsync, which serializes the response inside a store read and returns revision and
 * instance headers. Writes go one of two ways: UpdateIfAsync or TryUpdateIfAsync with an If-Match
 * precondition, or LegacyAsync, which runs a plan against a ConfigDraft under a named validation
 * profile. Incoming interfaces are normalized first, then checked for signal-name collisions, the
 * interface type allow-list and the enabled-signal limit, in that order. Writes that succeed stamp
 * the new revision and instance onto the response.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

public static class ConfigEndpoints
{
    private const string LegacyRejected = "legacy-route-rejected";
    /// <summary>
    /// Header that RevisionedReadAsync sets to the store revision of the snapshot it serialized,
    /// formatted with the invariant culture.
    /// </summary>
    public const string RevisionHeader = "X-Config-Revision";
    /// <summary>
    /// Header that RevisionedReadAsync sets to the store instance read with the same snapshot as
    /// the revision.
    /// </summary>
    public const string InstanceHeader = "X-Config-Instance";

    /// <summary>
    /// Validation profiles that LegacyAsync hands to ConfigStore.ApplyAsync, one per legacy write
    /// route, so each route's apply carries its own profile.
    /// </summary>
    internal static readonly ConfigValidationProfile PostInterfaceProfile = ConfigValidationProfile.Legacy("config-validation");
    internal static readonly ConfigValidationProfile PutInterfaceProfile = ConfigValidationProfile.Legacy("legacy-interface-update");
    internal static readonly ConfigValidationProfile DeleteInterfaceProfile = ConfigValidationProfile.Legacy("legacy-interface-remove");
    internal static readonly ConfigValidationProfile PutMirrorsProfile = ConfigValidationProfile.Legacy("legacy-mirrors");
    internal static readonly ConfigValidationProfile PutMappingsProfile = ConfigValidationProfile.Legacy("legacy-mappings");

    // Writable string properties of a signal; null values are replaced by "" on intake.
    private static readonly System.Reflection.PropertyInfo[] SignalStringProperties =
        typeof(SignalConfig).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.CanWrite)
            .ToArray();

    // Replaces literal nulls in an interface's signals and MQTT topics. Idempotent; only touches null.
    internal static void NormalizeNullSignalStrings(InterfaceConfig? iface)
    {
        // A null interface is a no-op, so callers can pass an unchecked body.
        if (iface == null) return;
        // NormalizeSignalList never returns null (a null input becomes a new empty list), so the
        // null-forgiving operator only quiets the nullable annotation.
        iface.Signals = NormalizeSignalList(iface.Signals)!;
        // Drop null MQTT topic entries too.
        iface.Topics = (iface.Topics ?? new List<MqttTopicConfig>()).Where(t => t != null).ToList();
        // Runs over the filtered topic list, so no topic here is null.
        foreach (var topic in iface.Topics)
            topic.Signals = NormalizeSignalList(topic.Signals)!;
    }

    /// <summary>
    /// Mutates and returns the same list instance, or a new empty list for null input. For example,
    /// [null, {Name = null}] becomes [{Name = ""}], assuming Name is one of the writable string
    /// properties.
    /// </summary>
    private static List<SignalConfig>? NormalizeSignalList(List<SignalConfig>? signals)
    {
        if (signals == null) return new List<SignalConfig>();
        // Nulls are removed before the property loop so that GetValue is never called on a null
        // target.
        signals.RemoveAll(s => s == null);  // literal `null` entry in a signal array
        foreach (var sig in signals)
            foreach (var prop in SignalStringProperties)
                if (prop.GetValue(sig) == null)
                    prop.SetValue(sig, "");
        return signals;
    }

    // Shared 400 shape for an exceeded enabled-signal total.
    private static IResult SignalLimitError(SignalLimitPreflightResult result) => Results.BadRequest(new
    {
        error = "signal-limit-exceeded",
        message = "signal-limit-exceeded",
        limit = result.Limit,
        requestedSignals = result.RequestedSignals,
        rejectedNames = result.RejectedNames,
    });

    /// <summary>
    /// Body of the allow-web-to-plc route. Revision must equal the interface's current config
    /// revision, or the update is refused with 409.
    /// </summary>
    public sealed record AllowWebToPlcRequest(bool Allow, string? Revision);

    // Shared 400 body for interface types outside the allow-list.
    internal static IResult InterfaceTypeNotAllowedError(InterfaceAllowListPreflightResult result)
        => Results.BadRequest(new
        {
            Error = "InterfaceTypeNotAllowed",
            Message = "InterfaceTypeNotAllowed",
            RejectedType = result.RejectedTypes.FirstOrDefault(),
            RejectedTypes = result.RejectedTypes,
            AllowedTypes = result.AllowedTypes,
        });

    /// <summary>
    /// Extension on WebApplication that registers every route below. Each handler gets ConfigStore,
    /// WorkerManager and similar services from dependency injection.
    /// </summary>
    public static void MapConfigEndpoints(this WebApplication app)
    {

        // ==================== Restart ====================

        app.MapPost(BackendContract.InterfaceRestartPath, async (string id, ConfigStore store, WorkerManager workers, LicenseService license, CancellationToken ct) =>
        {
            // A restart is refused for disabled, blocked, unlicensed or lease-less interfaces.
            var (denied, _, _) = await store.ReadAsync<IResult?>(config =>
            {
                // Interfaces are matched by exact, case-sensitive Id.
                var iface = config.Interfaces.FirstOrDefault(i => i.Id == id);
                if (iface == null) return Results.NotFound(new { error = "not-found", message = "Interface " + id + " not found" });
                // The checks run in order and the first failing one gives the message: disabled,
                // type not admitted, gateway not licensed, then document lease. MCP interfaces
                // skip the lease check.
                var blocked = !iface.Enabled ? "interface-disabled"
                    : !workers.IsInterfaceTypeAdmitted(iface.Type) ? "interface-type-blocked"
                    : !license.GatewayAllowed ? "license-invalid"
                    : !iface.Type.Equals(InterfaceTypes.Mcp, StringComparison.OrdinalIgnoreCase) && !store.DocumentLease.AllowsWorkers(config.WebDocument) ? "document-lease-lost"
                    : null;
                // A null result means the restart may go ahead; otherwise the 409 names the
                // blocking reason.
                return blocked == null ? null : Results.Conflict(new { error = "restart-not-allowed", message = blocked });
            }, ct);
            // The decision is made against one read snapshot. The restart itself runs after the
            // read has returned.
            if (denied != null) return denied;
            var restart = await workers.TryRestartInterfacesAsync([id], true);
            // Any quiesced entry for this id means the worker could not be restarted now, so the
            // request gets 409 and not a success.
            if (restart.Quiesced.Count > 0) return Results.Conflict(new
            {
                error = "instance-restarting",
                message = "Interface " + id + " is quiesced/restarting; restart refused",
            });
            // The status is a tuple: Item1 is the worker state and Item2 the last error. A missing
            // status reports "Unknown".
            var status = workers.GetInterfaceStatus(id);
            return Results.Ok(new
            {
                status = "restarted",
                id,
                workerStatus = status?.Item1.ToString() ?? "Unknown",
                lastError = status?.Item2,
            });
        });

        app.MapPost(BackendContract.InterfaceResyncPath, async Task<IResult> (string id, ConfigStore store, WorkerManager workers, CancellationToken ct) =>
        {
            // Only existence is checked here. Unlike restart, resync does not look at enabled,
            // license or lease state.
            var (exists, _, _) = await store.ReadAsync(c => c.Interfaces.Any(i => i.Id == id), ct);
            if (!exists) return Results.NotFound(new { error = "not-found" });
            var pushed = workers.RequestWriteResync([id], "api-request");
            // An empty pushed list becomes 409. The reason depends on the worker:
            // "no-pending-writes" when it is connected, otherwise "not-connected" (this also
            // covers a missing worker).
            if (pushed.Length == 0)
                return Results.Conflict(new { error = workers.GetWorker(id)?.Status == WorkerStatus.Connected ? "no-pending-writes" : "not-connected" });
            var status = workers.GetInterfaceStatus(id);
            return Results.Ok(new
            {
                status = "resync-requested",
                pushed,
                workerStatus = status?.Item1.ToString(),
            });
        });

        app.MapPost(BackendContract.ConfigResyncPath, (WorkerManager workers) =>
        {
            // Passes null in place of an id list. Unlike the per-interface route, an empty result
            // is still 200, with status "nothing-to-resync".
            var pushed = workers.RequestWriteResync(null, "api-request");
            return Results.Ok(new
            {
                status = pushed.Length != 0 ? "resync-requested" : "nothing-to-resync",
                pushed,
            });
        });

        app.MapPut(BackendContract.PerformancePath, async (
            JsonElement body, ConfigStore store, CancellationToken ct) =>
        {
            // The body must be a JSON object whose schema property is a string equal to one of the
            // three slim schema constants. Anything else, including a non-string schema, gets 400.
            if (body.ValueKind != JsonValueKind.Object
                || !body.TryGetProperty(BackendContract.Schema, out var sch)
                || sch.ValueKind != JsonValueKind.String
                || (sch.GetString() != BackendContract.SchemaSlim
                    && sch.GetString() != BackendContract.SchemaSlimV2
                    && sch.GetString() != BackendContract.SchemaSlimV3))
                return Results.BadRequest(new { error = "invalid-performance-level" });

            // The accepted schema string is parsed as a PerformanceLevel member name with
            // case-sensitive Enum.Parse.
            var level = Enum.Parse<PerformanceLevel>(sch.GetString()!);
            return await ConfigStoreGuard.GuardAsync(async () =>
            {
                // Only the Performance setting is changed. The response echoes the parsed level's
                // name.
                await store.UpdateSettingsAsync(c => c.Performance = level, ct);
                return Results.Ok(new { performance = level.ToString() });
            });
        });

        app.MapGet(BackendContract.ConfigPath, async (ConfigStore store, HttpContext http, IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> json, CancellationToken ct) =>
            await RevisionedReadAsync(store, http, json.Value, c => ConfigReadView.Create(c, store.SecretShadow), ct));

        app.MapPut(BackendContract.ConfigPath, async (ConnectConfig config, ConfigStore store, HttpContext http, CancellationToken ct) =>
            await ConfigStoreGuard.GuardAsync(async () =>
            {
                // The If-Match precondition is read before any work. A denied result from
                // ConfigIfMatch.Read is returned unchanged.
                var precondition = ConfigIfMatch.Read(http.Request, out var denied);
                if (denied != null) return denied;
                // A null interface list in the body is tolerated here and treated as empty for
                // normalization.
                foreach (var iface in config.Interfaces ?? new List<InterfaceConfig>())
                    NormalizeNullSignalStrings(iface);
                // Mirror validation issues and per-interface settings errors are gathered into one
                // list, so the 400 reports all of them together.
                var issues = MirrorResolver.Validate(config)
                    .Concat(ConfigValidationProfile.InterfaceSettingsErrors(config.Interfaces))
                    .ToList();
                if (issues.Count > 0)
                    return Results.BadRequest(new { error = "validation-failed", issues });
                // The allow-list and then the signal limit are checked against the whole incoming
                // config before the conditional update runs.
                var allowList = store.EnforceInterfaceAllowList(config);
                if (!allowList.IsAllowed) return InterfaceTypeNotAllowedError(allowList);
                var signalLimit = store.EnforceSignalLimit(config);
                if (!signalLimit.IsAllowed) return SignalLimitError(signalLimit);
                // Only Interfaces, WebSocket, Mirrors, Mappings and InfluxDb are copied into the
                // stored config. Other stored settings are left as they are, apart from what
                // MigratePerformance does to the incoming config.
                var result = await store.UpdateIfAsync(_ =>
                {
                    // An omitted InfluxDB section or empty token keeps the stored credentials.
                    var storedInflux = store.Config.InfluxDb;
                    var incomingInflux = config.InfluxDb;
                    // With no InfluxDb section in the body, the stored section is kept whole.
                    if (incomingInflux == null)
                    {
                        incomingInflux = storedInflux;
                    }
                    else if (string.IsNullOrWhiteSpace(incomingInflux.Token) && storedInflux != null)
                    {
                        // A blank incoming token is replaced by the stored one. For example, body
                        // token "" with stored token "abc" gives stored token "abc"; body token
                        // "xyz" replaces it.
                        incomingInflux.Token = storedInflux.Token;
                    }
                    // Masked URL credentials are only resolved when both an incoming and a stored
                    // section exist.
                    if (incomingInflux != null && storedInflux != null)
                        ConfigUrlCredentials.PreserveMasked(incomingInflux, storedInflux);
                    // Rule ids are filled in before the mirrors are stored.
                    MirrorResolver.EnsureRuleIds(config.Mirrors);
                    store.MigratePerformance(config);
                    store.Config.Interfaces = config.Interfaces;
                    store.Config.WebSocket = config.WebSocket;
                    store.Config.Mirrors = config.Mirrors;
                    store.Config.Mappings = config.Mappings;
                    store.Config.InfluxDb = incomingInflux;
                }, precondition, ct);
                // A precondition mismatch returns through ConfigIfMatch.Mismatch with the current
                // revision and instance, and nothing is stamped.
                if (!result.Matched) return ConfigIfMatch.Mismatch(http, result.Revision, result.Instance);
                ConfigIfMatch.Stamp(http, result.Revision, result.Instance);
                return Results.Ok(new { updated = true, revision = result.Revision, instance = result.Instance });
            }));

        app.MapGet(BackendContract.MirrorsPath, async (ConfigStore store, HttpContext http, IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> json, CancellationToken ct) =>
            await RevisionedReadAsync(store, http, json.Value, c => c.Mirrors, ct));

        app.MapPut(BackendContract.MirrorsPath, async (List<MirrorRule> mirrors, ConfigStore store, HttpContext http, CancellationToken ct) =>
        {
            // Ids are assigned before LegacyAsync, so the validation inside the plan already sees
            // rules that carry ids.
            MirrorResolver.EnsureRuleIds(mirrors);
            return await LegacyAsync(store, PutMirrorsProfile, draft =>
            {
                // The candidate joins the draft's current interfaces and mappings with the new
                // mirrors, so cross-references are validated against the result the store would
                // hold.
                var candidate = new ConnectConfig { Interfaces = draft.Interfaces.ToList(), Mirrors = mirrors, Mappings = draft.Mappings.ToList() };
                var issues = MirrorResolver.Validate(candidate);
                if (issues.Count > 0) return Results.BadRequest(new { error = "validation-failed", issues });
                // The draft's live mirror list is cleared and refilled in place instead of being
                // replaced, after validation has passed.
                var live = draft.MirrorsForWrite();
                live.Clear();
                live.AddRange(mirrors);
                return null;
            }, Results.Ok(new { updated = true }), ct, http);
        });

        app.MapGet(BackendContract.MappingsPath, async (ConfigStore store, HttpContext http, IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> json, CancellationToken ct) =>
            await RevisionedReadAsync(store, http, json.Value, c => c.Mappings, ct));

        app.MapPut(BackendContract.MappingsPath, async (List<SignalMapping> mappings, ConfigStore store, HttpContext http, CancellationToken ct) =>
            await LegacyAsync(store, PutMappingsProfile, draft =>
            {
                // Mirror of the mirrors route: the draft's interfaces and mirrors are combined
                // with the incoming mappings to validate the result.
                var candidate = new ConnectConfig { Interfaces = draft.Interfaces.ToList(), Mirrors = draft.Mirrors.ToList(), Mappings = mappings };
                var issues = MirrorResolver.Validate(candidate);
                if (issues.Count > 0) return Results.BadRequest(new { error = "validation-failed", issues });
                // The live mapping list is replaced in place, and only after validation has
                // passed.
                var live = draft.MappingsForWrite();
                live.Clear();
                live.AddRange(mappings);
                return null;
            }, Results.Ok(new { updated = true }), ct, http));

        // ==================== GET /api/interfaces ====================

        app.MapGet(BackendContract.InterfacesPath, async (ConfigStore store, HttpContext http, IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> json, CancellationToken ct) =>
            await RevisionedReadAsync(store, http, json.Value, c => ((JsonNode)ConfigReadView.Create(c, store.SecretShadow))["interfaces"], ct));

        // ==================== POST /api/interfaces — Add a new interface ====================

        app.MapPost(BackendContract.InterfacesPath, async (InterfaceConfig iface, ConfigStore store, HttpContext http, CancellationToken ct) =>
        {
            // Normalization runs before the id check, so a body with null signals or topics still
            // passes through.
            NormalizeNullSignalStrings(iface);

            // A missing id becomes the first eight characters of a lowercase GUID, for example
            // "3f2a9c1e".
            if (string.IsNullOrEmpty(iface.Id))
                iface.Id = Guid.NewGuid().ToString().ToLowerInvariant()[..8];

            // The Location path is built before the store write, so it uses the final id, whether
            // the body supplied it or it was generated.
            var createdLocation = "/api/interfaces/" + iface.Id;

            // The success result is passed through LegacyAsync unchanged; anything else is a rejection.
            var success = Results.StatusCode(201);
            var rejection = await LegacyAsync(store, PostInterfaceProfile, draft =>
            {
                // Collisions are looked for between the new interface's reserved signal names and
                // the other interfaces in the draft. Its own id is passed so that it is excluded.
                var colliders = SignalNameCollision.FindCollisions(
                    draft.Interfaces,
                    iface.Id,
                    SignalNameCollision.ReservedSignalNames(iface));
                if (colliders.Count > 0)
                    return Results.Conflict(SignalNameCollision.BuildErrorResponse(colliders));

                // Allow-list first, then the combined enabled-signal limit.
                var allowList = store.EnforceInterfaceAllowList(new ConnectConfig { Interfaces = new List<InterfaceConfig> { iface } });
                if (!allowList.IsAllowed) return InterfaceTypeNotAllowedError(allowList);
                // The limit is checked on the draft's interfaces plus the new one, because the
                // total counts enabled signals across all interfaces.
                var signalLimit = store.EnforceSignalLimit(new ConnectConfig { Interfaces = draft.Interfaces.Append(iface).ToList() });
                if (!signalLimit.IsAllowed) return SignalLimitError(signalLimit);
                // AddInterface returning false means the id still belongs to a generation that has
                // not been retired. That gets 409, not success.
                return draft.AddInterface(iface) ? null : Results.Conflict(new
                {
                    error = "pending-mirror-target-retirement",
                    message = "Interface " + iface.Id + " still owns a generation whose virtual signal tree is published or whose retirement is unproven; retire that generation or wait for successor IssuerProof before reusing this Id.",
                });
            }, success, ct, http);
            // Any other result, whether a plan rejection, an If-Match denial or a mismatch, is
            // sent as it is.
            if (!ReferenceEquals(rejection, success)) return rejection;

            // The created body is produced inside a store read. Item1 is the projected interface
            // view.
            var created = await store.ReadAsync(_ => ConfigReadView.Interface(iface), ct);
            return Results.Created(createdLocation, created.Item1);
        });

        // ==================== PUT /api/interfaces/{id} — update a single interface ====================

        app.MapPut(BackendContract.InterfacePath, async (string id, InterfaceConfig iface, ConfigStore store, HttpContext http, CancellationToken ct) =>
            await ConfigStoreGuard.GuardAsync(async () =>
            {
                // The route id wins over any id in the body, so the collision check, the limit
                // check and the replacement all use the path id.
                iface.Id = id;
                NormalizeNullSignalStrings(iface);
                return await LegacyAsync(store, PutInterfaceProfile, draft =>
                {
                    var colliders = SignalNameCollision.FindCollisions(
                        draft.Interfaces,
                        id,
                        SignalNameCollision.ReservedSignalNames(iface));
                    if (colliders.Count > 0)
                        return Results.Conflict(SignalNameCollision.BuildErrorResponse(colliders));
                    var allowList = store.EnforceInterfaceAllowList(new ConnectConfig { Interfaces = new List<InterfaceConfig> { iface } });
                    if (!allowList.IsAllowed) return InterfaceTypeNotAllowedError(allowList);
                    // The limit set replaces the matching interface with the incoming one. If no
                    // id matches, the set equals the draft, and ReplaceInterface then returns
                    // false, which gives 404.
                    var signalLimit = store.EnforceSignalLimit(new ConnectConfig { Interfaces = draft.Interfaces.Select(item => item.Id == id ? iface : item).ToList() });
                    if (!signalLimit.IsAllowed) return SignalLimitError(signalLimit);
                    return draft.ReplaceInterface(iface) ? null
                        : Results.NotFound(new { error = "not-found", message = "Interface " + id + " not found" });
                }, Results.Ok(new { updated = true }), ct, http);
            }));

        // ==================== PUT /api/interfaces/{id}/allow-web-to-plc ====================

        app.MapPut(BackendContract.InterfaceAllowWebToPlcPath, async (string id, AllowWebToPlcRequest body, ConfigStore store, HttpContext http, CancellationToken ct) =>
            await ConfigStoreGuard.GuardAsync(async () =>
            {
                var precondition = ConfigIfMatch.Read(http.Request, out var denied);
                if (denied != null) return denied;
                // The request must name the revision that was just audited. A missing body or a
                // blank revision gets 400 before the store is touched.
                if (body == null || string.IsNullOrWhiteSpace(body.Revision))
                    return Results.BadRequest(new { error = "missing-revision", message = "allow-web-to-plc requires {allow: bool, revision} as the just-audited revision" });
                // The outcome is set from inside the update callback and read after it returns.
                // NotFound is only the starting value.
                var outcome = GateOutcome.NotFound;
                // The callback returns true only when it actually changed AllowWebToPlc. Not
                // found, revision mismatch and no-op calls all return false.
                var (stamp, _) = await store.TryUpdateIfAsync(config =>
                {
                    var iface = config.Interfaces.FirstOrDefault(i => i.Id == id);
                    if (iface == null) { outcome = GateOutcome.NotFound; return false; }
                    // Revisions are compared case-insensitively against
                    // WriteGateStats.ConfigRevision of the stored interface.
                    if (!string.Equals(WriteGateStats.ConfigRevision(iface), body.Revision, StringComparison.OrdinalIgnoreCase))
                    { outcome = GateOutcome.RevisionMismatch; return false; }
                    outcome = GateOutcome.Ok;
                    // Re-asserting the current value is not a change.
                    if (iface.AllowWebToPlc == body.Allow) return false;
                    iface.AllowWebToPlc = body.Allow;
                    return true;
                }, precondition, ct);
                // A failed If-Match precondition is reported before the gate outcome. In every
                // other case the current revision is stamped, even for 404 and 409.
                if (!stamp.Matched) return ConfigIfMatch.Mismatch(http, stamp.Revision, stamp.Instance);
                ConfigIfMatch.Stamp(http, stamp.Revision, stamp.Instance);
                // RevisionMismatch uses Results.Json with status 409. Ok covers both a changed
                // flag and a re-asserted one.
                return outcome switch
                {
                    GateOutcome.NotFound => Results.NotFound(new { error = "not-found", message = "Interface " + id + " not found" }),
                    GateOutcome.RevisionMismatch => Results.Json(new { error = "config-revision-mismatch", message = "interface revision changed; re-audit and retry" }, statusCode: 409),
                    _ => Results.Ok(new { updated = true, allowWebToPlc = body.Allow }),
                };
            }));

        // ==================== DELETE /api/interfaces/{id} — remove an interface ====================

        app.MapDelete(BackendContract.InterfacePath, async (string id, ConfigStore store, HttpContext http, CancellationToken ct) =>
            await ConfigStoreGuard.GuardAsync(() => LegacyAsync(store, DeleteInterfaceProfile, draft =>
            {
                // The plan never rejects. Whether an unknown id changes anything depends on
                // RemoveInterface, and the response is 200 in either case.
                draft.RemoveInterface(id);
                return null;
            }, Results.Ok(new { updated = true }), ct, http)));
    }

    // Applies `plan` to one draft. With an HttpContext the If-Match precondition is read first;
    // a revision mismatch returns the mismatch result, other outcomes stamp the new revision.
    // `plan` returns null to proceed, else the rejection to send.
    internal static async Task<IResult> LegacyAsync(
        ConfigStore store,
        ConfigValidationProfile profile,
        Func<ConfigDraft, IResult?> plan,
        IResult success,
        CancellationToken ct,
        HttpContext? http = null)
    {
        // Without an HttpContext, ApplyAsync gets a null revision and a null instance.
        ConfigPrecondition? precondition = null;
        if (http != null)
        {
            precondition = ConfigIfMatch.Read(http.Request, out var denied);
            if (denied != null) return denied;
        }

        // Captured by the apply callback, so the route's own rejection result can be sent instead
        // of a generic error.
        IResult? rejection = null;

        var result = await store.ApplyAsync(precondition?.Revision, draft =>
        {
            rejection = plan(draft);
            // A rejection becomes one error entry so the apply reports a rejected outcome. An
            // empty array lets the draft proceed to profile validation.
            return rejection == null ? Array.Empty<string>() : new[] { "legacy-mutation-rejected" };
        }, profile, precondition?.Instance, ct);

        if (http != null)
        {
            // A mismatch returns before stamping, so the response carries the store's current
            // revision only through Mismatch.
            if (result.Outcome == ConfigApplyOutcome.RevisionMismatch)
                return ConfigIfMatch.Mismatch(http, result.Revision, result.Instance);
            ConfigIfMatch.Stamp(http, result.Revision, result.Instance);
        }
        // A rejected outcome with no captured plan rejection means the profile's validation
        // failed, and result.Errors is sent as a 400. Every other outcome returns the caller's
        // success instance.
        return result.Outcome == ConfigApplyOutcome.Rejected
            ? rejection ?? Results.BadRequest(new { error = "validation-failed", issues = result.Errors })
            : success;
    }

    /// <summary>
    /// Shared GET path: projects the config with the caller's function, serializes with the app's
    /// JSON options and adds the revision and instance headers.
    /// </summary>
    private static async Task<IResult> RevisionedReadAsync<T>(ConfigStore store, HttpContext http, Microsoft.AspNetCore.Http.Json.JsonOptions json, Func<ConnectConfig, T> project, CancellationToken ct)
    {
        // Serialize inside the read so the body and the revision headers describe the same snapshot.
        var (body, revision, instance) = await store.ReadAsync(c =>
        {
            var value = project(c);
            // The runtime type is used so that members of derived or node types are serialized. A
            // null projection falls back to typeof(T).
            return JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(T), json.SerializerOptions);
        }, ct);
        // The revision is formatted with the invariant culture so clients parse the same digits
        // whatever the server locale.
        http.Response.Headers[ConfigEndpoints.RevisionHeader] = revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        http.Response.Headers[ConfigEndpoints.InstanceHeader] = instance;
        return Results.Bytes(body, "application/json");
    }

    /// <summary>
    /// Outcome of the allow-web-to-plc callback, mapped to 200, 404 or 409 after the update
    /// returns.
    /// </summary>
    private enum GateOutcome
    {
        Ok,
        NotFound,
        RevisionMismatch,
    }
}
