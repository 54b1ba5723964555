/*
 * Exposes an MCP tool catalog and call dispatch for each client session, combining the gateway's
 * own tools, a few locally answered tools and tools that browser tabs publish through the viewer
 * bridge. Sessions live in a concurrent map. Their policy, pending-call and tab-binding state is
 * keyed by the transport session id or by a generated fallback id, and unregistering a session
 * clears all of it. Listing builds the tool list from licence state, write permission and the
 * session's bound tab. A call passes licence gates, argument unwrapping, target resolution and
 * policy evaluation before it reaches a gateway tool, a local answer or the browser. Registry,
 * catalog and licence changes push list-changed notifications to every session, and long browser
 * calls emit periodic progress notifications.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api.Mcp;

/// <summary>
/// Dynamic, session-scoped view of the MCP catalog.
///
/// <para>Static tools are the gateway's own; web-provided tools are per-owner
/// projections. Read-only web tools are always visible. Mutating web tools are listed
/// only while writes are allowed; dispatch rejects them otherwise.</para>
///
/// <para>The "target" argument is schema-neutral appended metadata for routing.</para>
/// </summary>
public sealed class McpToolProxy
{
    /// <summary>
    /// Live sessions keyed by a Guid created at registration; the key is used only to remove the
    /// entry again, never as a policy id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, McpServer> _sessions = new();
    /// <summary>
    /// Fallback session id (the registration Guid as a string) for servers whose transport gives no
    /// SessionId. The weak table does not keep a disposed server alive.
    /// </summary>
    private readonly ConditionalWeakTable<McpServer, string> _sessionIds = new();
    /// <summary>
    /// Tab binding per policy session id, compared ordinally; a new bind for the same id replaces
    /// the old tab.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _boundTabs = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches the projected Tool for each definition object, so a definition's schema is parsed and
    /// extended once rather than on every listing. Entries disappear with their definitions.
    /// </summary>
    private readonly ConditionalWeakTable<WebToolDefinition, Tool> _tabTools = new();
    private readonly GatewayTools _gatewayTools;
    private readonly WebToolRegistry _webTools;
    private readonly WebViewerBridge _bridge;
    private readonly ConfigStore _config;
    private readonly LicenseService _license;
    private readonly ConnectListener _listener;
    private readonly ILogger<McpToolProxy> _logger;
    private readonly McpCallPolicies _policies;
    /// <summary>
    /// Unix milliseconds of the latest request, written and read with Interlocked; zero means no
    /// request has been seen yet.
    /// </summary>
    private long _lastRequestUnixMs;
    /// <summary>
    /// Monotonic tick count at construction, so the reported uptime is unaffected by wall-clock
    /// changes.
    /// </summary>
    private readonly long _startedAt = Environment.TickCount64;

    public McpToolProxy(GatewayTools gatewayTools, WebToolRegistry webTools, WebViewerBridge bridge,
        ConfigStore config, LicenseService license, ConnectListener listener, ILogger<McpToolProxy> logger,
        McpCallPolicies? policies = null)
    {
        _policies = policies ?? new McpCallPolicies();
        _gatewayTools = gatewayTools;
        _webTools = webTools;
        _bridge = bridge;
        _config = config;
        _license = license;
        _listener = listener;
        _logger = logger;
        // Registry changes, bridge catalog changes and licence state changes all alter what
        // ComposeTools returns, so each one triggers a list-changed broadcast.
        _webTools.Changed += OnToolListChanged;
        _bridge.CatalogChanged += OnToolListChanged;
        _license.StateChanged += OnToolListChanged;
        // Catalogs published through the bridge are stored in the web tool registry, which is
        // where unbound sessions and default-tab dispatch look definitions up.
        _bridge.CatalogPublished += publication => _webTools.Publish(publication);
        // The bridge pulls its status from BuildStatus whenever it sends one, so the values are
        // computed at send time.
        _bridge.SetStatusProvider(BuildStatus);
    }

    public int SessionCount => _sessions.Count;
    /// <summary>
    /// Upper bound for the progress heartbeat, so clients hear from a long call at least every five
    /// seconds.
    /// </summary>
    private static readonly TimeSpan MaxProgressInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Lower bound for the heartbeat, so very short budgets do not cause a flood of notifications.
    /// </summary>
    private static readonly TimeSpan MinProgressInterval = TimeSpan.FromMilliseconds(25);

    /// <summary>Register a live session; the returned handle removes it on dispose.</summary>
    public IDisposable RegisterSession(McpServer server)
    {
        // A freshly generated key is used, so the TryAdd refusal below is a guard rather than an
        // expected path.
        var key = Guid.NewGuid();
        if (!_sessions.TryAdd(key, server))
        {
            throw new InvalidOperationException("registration refused");
        }

        // Records the fallback id before the handle is returned, so PolicySessionId already works
        // for the session's first call.
        _sessionIds.AddOrUpdate(server, key.ToString());
        // Fire-and-forget status push, so the bridge sees the new client count without delaying
        // registration.
        _ = _bridge.SendStatusAsync();
        return new SessionRegistration(this, key);
    }

    /// <summary>
    /// Disposable handle returned by RegisterSession; disposing it removes the session and its
    /// per-session state through Unregister.
    /// </summary>
    private sealed class SessionRegistration : IDisposable
    {
        private readonly McpToolProxy _owner;
        private readonly Guid _key;
        private int _disposed;

        public SessionRegistration(McpToolProxy owner, Guid key)
        {
            _owner = owner;
            _key = key;
        }

        public void Dispose()
        {
            // Idempotent: a session's registration is released exactly once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.Unregister(_key);
            }
        }
    }

    /// <summary>
    /// Counts as activity, then returns the tools this session may see, as decided by its binding,
    /// licence and write state.
    /// </summary>
    public ListToolsResult ListTools(McpServer session)
    {
        MarkActivity(session);
        return new ListToolsResult { Tools = ComposeTools(session) };
    }

    /// <summary>
    /// Summary for the tray. The client is the first session with a non-blank client name, and the
    /// tool count uses the unbound view (null session), that is the default catalog.
    /// </summary>
    public McpTrayState TrayState()
    {
        var sessions = _sessions.Values.ToArray();
        var client = sessions.Select(static session => session.ClientInfo?.Name)
            .FirstOrDefault(static name => !string.IsNullOrWhiteSpace(name));
        return new McpTrayState(sessions.Length, client, ComposeTools(null).Count, _gatewayTools.WritesAllowed);
    }

    /// <summary>Bind a session to a tab.</summary>
    internal void BindSession(string sessionId, string tabId) => _boundTabs[sessionId] = tabId;

    /// <summary>
    /// Returns null when there is no session, no usable session id or no binding. REST calls pass a
    /// null session and so never have a bound tab.
    /// </summary>
    internal string? BoundTab(McpServer? session)
    {
        return session is not null && PolicySessionId(session) is { } sessionId
               && _boundTabs.TryGetValue(sessionId, out var tabId)
            ? tabId
            : null;
    }

    /// <summary>
    /// An explicit tab argument and the session's bound tab are both handed to the bridge, which
    /// decides which of them wins.
    /// </summary>
    private TabResolution ResolveCallTarget(McpServer? session, string? tabArgument)
        => _bridge.ResolveTarget(tabArgument, BoundTab(session));

    /// <summary>
    /// The tools a session sees: the gateway's own, the listed web tools of its bound tab
    /// (or of the default catalog when unbound), and a local status tool where no catalog
    /// publishes one and there is no owner or the resolved tab has AI turned off.
    /// </summary>
    private IList<Tool> ComposeTools(McpServer? session = null)
    {
        // Without the MCP feature nothing is listed, not even gateway tools.
        if (!_license.Features.Mcp)
        {
            return new List<Tool>();
        }

        // The snapshot is a fresh list, so adding to it below does not change the gateway's own
        // set.
        var tools = _gatewayTools.Snapshot();
        // When the gateway is not allowed, only the gateway's own tools are listed; the own tools
        // and web tools below are withheld.
        if (!_license.GatewayAllowed)
        {
            return tools;
        }

        // Connect's own calls are not web catalog rows, so the gateway lists them itself.
        tools.Add(McpConnectOwnTools.CallPendingTool());
        tools.Add(McpConnectOwnTools.TabListTool());

        // A session counts as bound only while a binding exists. A bound session whose tab no
        // longer resolves gets an empty catalog, not the default one.
        var sessionBound = session is not null && BoundTab(session) is not null;
        var bound = sessionBound ? ResolveCallTarget(session, null).Tab : null;
        var catalog = !sessionBound ? _webTools.DefinitionSnapshot()
            : (bound?.Catalog ?? Array.Empty<WebToolDefinition>());
        var statusListed = false;
        // Unlisted definitions are skipped entirely. A definition is shown when writes are allowed
        // or when it is explicitly marked read-only; a missing hint counts as mutating.
        foreach (var definition in catalog.Where(static definition => definition.Listed))
        {
            if (_gatewayTools.WritesAllowed || definition.ReadOnlyHint == true)
            {
                tools.Add(_tabTools.GetValue(definition, WithTab));
            }

            // Records whether any listed definition is the status tool, so the local status tool
            // below is not added as a duplicate name.
            statusListed |= definition.Name == ToolClassification.Status;
        }

        if (!statusListed)
        {
            // Example: a bound session whose tab has Ai false gets the local status tool. An
            // unbound session gets it when the bridge has no owner or the default target's tab has
            // Ai false.
            var statusLocal = sessionBound
                ? bound is null || bound.Ai == false
                : !_bridge.HasOwner || _bridge.ResolveTarget(null, null).Tab?.Ai == false;
            if (statusLocal)
            {
                tools.Add(McpConnectOwnTools.StatusTool());
            }
        }

        return tools;
    }

    /// <summary>
    /// Projects a web definition as an MCP tool whose schema also offers the routing target
    /// argument. The schema is reparsed from raw text, so the definition's own element is never
    /// modified.
    /// </summary>
    private Tool WithTab(WebToolDefinition definition)
    {
        var schema = JsonNode.Parse(definition.InputSchema.GetRawText())!.AsObject();
        // Relies on the published schema having a properties object.
        var properties = schema[PropSchemaKeys.Properties]!.AsObject();
        if (!properties.ContainsKey(McpRoutingConfiguration.TargetArgument))
        {
            properties[McpRoutingConfiguration.TargetArgument] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = McpTargetMetadata.Description,
            };
        }
        else
        {
            // A web schema that already uses the routing name keeps its own meaning. Dispatch
            // still strips that argument as the routing target.
            _logger.LogWarning("facing tool {Tool} already declares the wrapper-reserved routing argument; keeping the web-owned schema",
                definition.Name);
        }

        return new Tool
        {
            Name = definition.Name,
            Description = definition.Description,
            InputSchema = JsonSerializer.SerializeToElement(schema),
            Annotations = definition.ReadOnlyHint is null
                ? null
                : new ToolAnnotations { ReadOnlyHint = definition.ReadOnlyHint },
        };
    }

    /// <summary>
    /// MCP entry point; the policy key is the transport session id or the registration fallback.
    /// </summary>
    public ValueTask<CallToolResult> CallToolAsync(
        McpServer session, CallToolRequestParams request, CancellationToken cancellationToken)
        => CallToolCoreAsync(session, PolicySessionId(session), request, cancellationToken);

    /// <summary>REST facade entry: the gateway client's app sessions are wrapper sessions.</summary>
    internal ValueTask<CallToolResult> CallToolForRestAsync(
        string restSessionId, CallToolRequestParams request, CancellationToken ct)
        => CallToolCoreAsync(null, restSessionId, request, ct);

    private async ValueTask<CallToolResult> CallToolCoreAsync(
        McpServer? session, string? policySessionId, CallToolRequestParams request, CancellationToken cancellationToken)
    {
        // Activity is recorded before the licence checks, so refused calls still update the
        // last-request time.
        MarkActivity(session);
        if (!_license.Features.Mcp)
        {
            return GatewayTools.Error("MCP gateway: " + LicenseFeatureGate.Message(LicenseFeature.McpGateway));
        }

        if (!_license.GatewayAllowed)
        {
            return GatewayTools.Error(GatewayTools.LicenseRequiredMessage(_listener.Port));
        }

        var args = request.Arguments;

        // For every tool except the tab list, a target argument equal to the bind tool name is
        // refused at once. Only the bridge's resolution text for that target is returned, whether
        // or not the tool exists.
        if (request.Name != ToolClassification.TabList)
        {
            var shape = UnwrapArguments(args);
            if (shape.Error is null && shape.Arguments is { } shaped
                && shaped.TryGetValue(McpRoutingConfiguration.TargetArgument, out var earlyTarget)
                && earlyTarget.ValueKind == JsonValueKind.String
                && earlyTarget.GetString() == McpRoutingConfiguration.BindTool)
            {
                var bind = _bridge.ResolveTarget(McpRoutingConfiguration.BindTool, null);
                return GatewayTools.Error(bind.ErrorMessage ?? bind.ErrorCode);
            }
        }

        // Stays null for gateway tools, the tab list, call-pending and names without the tool
        // prefix; those are never tab-routed.
        ResolvedTab? target = null;

        string? explicitTarget = null;
        // Only prefixed names that are neither gateway tools nor the tab list are web calls. Only
        // these have their arguments unwrapped and the routing target removed.
        if (request.Name.StartsWith(McpToolPrefix.Prefix, StringComparison.Ordinal)
            && request.Name != ToolClassification.TabList
            && !GatewayTools.IsKnown(request.Name))
        {
            var shape = UnwrapArguments(args);
            if (shape.Error is not null)
            {
                return GatewayTools.Error(shape.Error);
            }

            args = shape.Arguments;

            // Removing the target means the browser receives only its own arguments. Example:
            // {"target":"t2","q":"x"} leaves args {"q":"x"} and explicitTarget "t2". A non-string
            // or blank target is refused.
            if (args!.Remove(McpRoutingConfiguration.TargetArgument, out var explicitTargetArg))
            {
                if (explicitTargetArg.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(explicitTargetArg.GetString()))
                {
                    return GatewayTools.Error(McpTargetMetadata.InvalidTargetErrorMessage);
                }

                explicitTarget = explicitTargetArg.GetString();
            }

            // Call-pending resolves nothing here; it receives the explicit target and the binding
            // as data further down.
            if (request.Name != ToolClassification.CallPending)
            {
                var resolution = ResolveCallTarget(session, explicitTarget);
                if (resolution.ErrorCode is not null)
                {
                    return GatewayTools.Error(resolution.ErrorMessage ?? resolution.ErrorCode);
                }

                target = resolution.Tab;
                // A tab with AI turned off refuses every call except status, which gets a local
                // answer naming that tab.
                if (target is { Ai: false })
                {
                    return request.Name == ToolClassification.Status
                        ? GatewayTools.Json(McpConnectOwnTools.AiDisabledStatus(GatewayState(), target.TabId))
                        : GatewayTools.Error(AiDisabledException.MessageFor(request.Name));
                }
            }
        }

        // Policy sees the final tool name, the stripped arguments and their command class. Every
        // tool path below runs only after it has agreed, including gateway tools and the tab list.
        var denial = await _policies.EvaluateAsync(
            new McpCallContext(policySessionId, request.Name,
                McpCommandClassPolicy.ClassOf(request.Name, args), args),
            cancellationToken).ConfigureAwait(false);
        if (denial is not null)
        {
            var refused = GatewayTools.Error(denial);
            if (session is null)
            {
                // REST callers have no MCP session, so they get a machine-readable denial code
                // next to the text.
                refused.StructuredContent = JsonSerializer.SerializeToElement(new { code = "policy_denied" });
            }

            return refused;
        }

        // Gateway tools are handled by GatewayTools itself, using the unchanged request and the
        // policy session id.
        if (GatewayTools.IsKnown(request.Name))
        {
            return await _gatewayTools.CallAsync(request, policySessionId, cancellationToken).ConfigureAwait(false);
        }

        if (request.Name == ToolClassification.TabList)
        {
            var tabs = _bridge.GetTabList();
            // The tab list marks the session's bound tab and the first tab flagged as default.
            return GatewayTools.Json(McpConnectOwnTools.TabList(
                tabs,
                BoundTab(session),
                tabs.FirstOrDefault(static tab => tab.IsDefault)?.TabId));
        }

        if (request.Name == ToolClassification.CallPending)
        {
            return McpConnectOwnTools.CallPending(
                _bridge.PendingCalls, policySessionId, args, _bridge, explicitTarget, BoundTab(session));
        }

        // Only the owner-owned connected-runtime seam may receive `dalnebex_*` names.
        if (!request.Name.StartsWith(McpToolPrefix.Prefix, StringComparison.Ordinal))
        {
            return GatewayTools.Error("unknown Connect tool: " + request.Name);
        }

        WebToolDefinition definition;
        long generation = 0;
        // For a non-default tab the generation stays 0; only the registry lookup below provides
        // one for the generation-checked call.
        if (target is not null && !target.IsDefault)
        {
            // The tabs route each carry their OWN catalog: dispatch validates against the
            // resolved tab's registered catalog, never the union — two tabs may legally
            // register the same name with different schemas.
            var routed = target.Catalog.FirstOrDefault(candidate => candidate.Name == request.Name);
            if (routed is null)
            {
                return GatewayTools.Error(
                    $"unknown Connect tool: {request.Name} (not published by tab {target.TabId})");
            }

            definition = routed;
        }
        else if (!_webTools.TryGetDefinition(request.Name, out definition!, out generation))
        {
            if (request.Name == ToolClassification.Status)
            {
                // No catalog publishes status, so it is answered locally.
                return GatewayTools.Json(McpConnectOwnTools.OfflineStatus(GatewayState(), _listener.Port));
            }

            // Names on the allowlist but missing from any catalog get an offline message with the
            // listener port instead of "unknown".
            if (McpToolClassAllowlist.IsKnown(request.Name))
            {
                return GatewayTools.Error(McpConnectOwnTools.OfflineMessage(request.Name, _listener.Port));
            }

            return GatewayTools.Error("unknown Connect tool: " + request.Name);
        }

        // Advertised mutators are rejected uniformly while writes are not allowed.
        if (definition.ReadOnlyHint != true && !_gatewayTools.WritesAllowed)
        {
            return GatewayTools.Error(WebToolHostState.NotReadOnlyMessage);
        }

        // The connected-runtime budget from the Connect spec, overridable per tool.
        var timeout = ResolveTimeout(definition);
        // Created before the call and stopped in finally. It only sends anything when there is a
        // session and the client supplied a progress token.
        using var progress = new ProgressPump(session, request, timeout, _logger);

        try
        {
            // Tab-routed calls go to that tab's target and are marked as AI calls. The default
            // catalog call passes the generation taken from the registry.
            var text = target is { IsDefault: false }
                ? await _bridge.CallBrowserAsync(
                    request.Name, args, timeout, policySessionId, target.Target,
                    BrowserCallPurpose.Ai, cancellationToken).ConfigureAwait(false)
                : await _bridge.CallBrowserAsync(
                    request.Name, args, timeout, policySessionId, generation, cancellationToken).ConfigureAwait(false);
            // The licence may change while the browser call is awaited, so it is checked again
            // before any result is returned. The same recheck appears in both catch blocks.
            if (!_license.Features.Mcp)
            {
                return GatewayTools.Error("MCP gateway: " + LicenseFeatureGate.Message(LicenseFeature.McpGateway));
            }

            if (request.Name == ToolClassification.Status)
            {
                // The browser's status reply is merged with the gateway's own state.
                return McpConnectOwnTools.WithGateway(text, GatewayState());
            }

            var mapped = AdaptBrowserResult(text);
            if (session is null && target is not null)
            {
                // REST callers learn which tab answered a routed call.
                mapped.StructuredContent = JsonSerializer.SerializeToElement(new { tabId = target.TabId });
            }

            return mapped;
        }
        catch (WebViewerCallTimeoutException timeoutException) when (policySessionId is not null)
        {
            if (!_license.Features.Mcp)
            {
                return GatewayTools.Error("MCP gateway: " + LicenseFeatureGate.Message(LicenseFeature.McpGateway));
            }

            return GatewayTools.Json(McpConnectOwnTools.Running(
                timeoutException.Tool, timeoutException.CallId, timeout, target?.TabId));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (!_license.Features.Mcp)
            {
                return GatewayTools.Error("MCP gateway: " + LicenseFeatureGate.Message(LicenseFeature.McpGateway));
            }

            return GatewayTools.Error(exception.Message);
        }
        finally
        {
            // Stop reports only after the in-flight emitter has returned.
            await progress.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The per-call budget from the Connect spec, overridable per tool.</summary>
    internal static TimeSpan ResolveTimeout(WebToolDefinition definition)
        => definition.TimeoutMs is { } milliseconds
            ? TimeSpan.FromMilliseconds(milliseconds)
            : WebViewerBridge.DefaultCallTimeout;

    /// <summary>
    /// Pre-dispatch write gate against the cached catalog: true when the tool is not
    /// listed as read-only.
    /// </summary>
    public bool IsWebWrite(string name)
        => !_webTools.TryGetDefinition(name, out var definition) || definition.ReadOnlyHint != true;

    /// <summary>
    /// Fallback id from registration; null for a server that was never registered.
    /// </summary>
    private string? SessionId(McpServer session) =>
        _sessionIds.TryGetValue(session, out var sessionId) ? sessionId : null;

    /// <summary>The key a call is charged to; see <see cref="McpCallPolicies"/>.</summary>
    private string? PolicySessionId(McpServer session)
        => session.SessionId ?? SessionId(session);

    /// <summary>
    /// Push <c>notifications/tools/list_changed</c> to every active session. Dead sessions
    /// found here are removed from the map.
    /// </summary>
    internal async Task<BroadcastResult> BroadcastToolListChangedAsync(
        CancellationToken cancellationToken = default)
    {
        // Enumerates a copy, so sessions registering or leaving during the broadcast do not affect
        // the loop.
        var snapshot = _sessions.ToArray();
        var sent = 0;
        foreach (var entry in snapshot)
        {
            try
            {
                // Notifications are sent one session at a time; a slow session delays the ones
                // after it.
                await entry.Value.SendNotificationAsync(
                    NotificationMethods.ToolListChangedNotification,
                    cancellationToken).ConfigureAwait(false);
                sent++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failed send is taken as a dead session. Unregister releases all of its
                // per-session state, not only the map entry.
                Unregister(entry.Key);
                _logger.LogDebug(exception,
                    "tool-list notification failed; session removed");
            }
        }

        // Example: three sessions with one failing gives ActiveSessions 3 and NotificationsSent 2,
        // even though only two sessions remain.
        return new BroadcastResult(snapshot.Length, sent);
    }

    /// <summary>
    /// Maps a browser reply to MCP content: a reply carrying an image becomes image blocks
    /// (plus any further images and a metadata text block); anything else is passed on as text.
    /// </summary>
    internal static CallToolResult AdaptBrowserResult(string result)
    {
        // A cheap ordinal substring check avoids parsing replies that cannot contain an image
        // property.
        if (result.Contains("image", StringComparison.Ordinal))
        {
            try
            {
                using var document = JsonDocument.Parse(result);
                // The primary image must have a non-empty string payload. Otherwise the whole
                // reply is passed on as text.
                if (document.RootElement.TryGetProperty("image", out var image)
                    && image.TryGetProperty("data", out var data)
                    && data.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(data.GetString()))
                {
                    var content = new List<ContentBlock>
                    {
                        new ImageContentBlock
                        {
                            // The payload string's UTF-8 bytes are stored as they are; the string
                            // is not base64-decoded here.
                            Data = Encoding.UTF8.GetBytes(data.GetString()!),
                            MimeType = MimeTypeOf(image),
                        },
                    };

                    // Further images are read only when a primary image exists. Entries that are
                    // not objects or that lack non-empty string data are skipped.
                    if (document.RootElement.TryGetProperty("images", out var images)
                        && images.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var extra in images.EnumerateArray())
                        {
                            if (extra.ValueKind == JsonValueKind.Object
                                && extra.TryGetProperty("data", out var extraData)
                                && extraData.ValueKind == JsonValueKind.String)
                            {
                                var encoded = extraData.GetString();
                                if (!string.IsNullOrEmpty(encoded))
                                {
                                    content.Add(new ImageContentBlock
                                    {
                                        Data = Encoding.UTF8.GetBytes(encoded),
                                        MimeType = MimeTypeOf(extra),
                                    });
                                }
                            }
                        }
                    }

                    // Metadata comes from the primary image alone and is appended after all image
                    // blocks.
                    var metadata = ExtractImageMetadata(image);
                    if (metadata is not null)
                    {
                        content.Add(new TextContentBlock { Text = metadata });
                    }

                    return new CallToolResult { Content = content, IsError = false };
                }
            }
            catch (JsonException)
            {
                // Not JSON after all: passed on as text below.
            }
        }

        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = result }],
            IsError = false,
        };
    }

    /// <summary>
    /// Falls back to image/png when the type is missing or not a string.
    /// </summary>
    private static string MimeTypeOf(JsonElement image)
        => image.TryGetProperty("mimeType", out var mimeType) && mimeType.ValueKind == JsonValueKind.String
            ? mimeType.GetString() ?? "image/png"
            : "image/png";

    /// <summary>
    /// The image's properties other than its payload, as a JSON object with the size
    /// first; null when there are none beyond payload, type and size.
    /// </summary>
    internal static string? ExtractImageMetadata(JsonElement image)
    {
        // Collects every property except payload, type, width and height. Width and height alone
        // do not produce metadata.
        var extra = new List<JsonProperty>();
        foreach (var property in image.EnumerateObject())
        {
            if (!property.NameEquals("data") && !property.NameEquals("mimeType")
                && !property.NameEquals("width") && !property.NameEquals("height"))
            {
                extra.Add(property);
            }
        }

        if (extra.Count == 0)
        {
            return null;
        }

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // Width and height are written first when present, then the other properties in their
            // original order. Example: {data, mimeType, width:800, height:600, scale:2} gives
            // {"width":800,"height":600,"scale":2}.
            foreach (var name in new[] { "width", "height" })
            {
                if (image.TryGetProperty(name, out var value))
                {
                    writer.WritePropertyName(name);
                    value.WriteTo(writer);
                }
            }

            foreach (var property in extra)
            {
                property.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        // The writer is disposed, and so flushed, before the buffer is read.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Copies the call arguments; a single string argument holding a JSON object is
    /// unwrapped into that object's properties.
    /// </summary>
    internal static ArgumentsResult UnwrapArguments(IDictionary<string, JsonElement>? arguments)
    {
        // Values are cloned into a new ordinal dictionary, so the caller's dictionary is untouched
        // by the later Remove. The values also outlive any parsed document. Null arguments give an
        // empty dictionary.
        var copy = arguments?.ToDictionary(
                       static entry => entry.Key,
                       static entry => entry.Value.Clone(),
                       StringComparer.Ordinal)
                   ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Unwrapping happens only for exactly one key named "arguments" holding a string. Example:
        // {"arguments":"{\"q\":1}"} becomes {"q":1}, while {"arguments":"x","y":1} is copied as it
        // is.
        if (copy.Count != 1 || !copy.TryGetValue("arguments", out var wrapped)
            || wrapped.ValueKind != JsonValueKind.String)
        {
            return new ArgumentsResult(copy, null);
        }

        try
        {
            // An empty or null string fails to parse and is reported as invalid JSON.
            using var document = JsonDocument.Parse(wrapped.GetString() ?? string.Empty);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // A valid JSON array or scalar is refused rather than passed through.
                return new ArgumentsResult(null, "wrapped arguments must be a JSON object");
            }

            return new ArgumentsResult(document.RootElement.EnumerateObject().ToDictionary(
                static property => property.Name,
                static property => property.Value.Clone(),
                StringComparer.Ordinal), null);
        }
        catch (JsonException exception)
        {
            return new ArgumentsResult(null, "wrapped arguments are not valid JSON: " + exception.Message);
        }
    }

    /// <summary>
    /// Both overloads record the time only; no per-session state is kept.
    /// </summary>
    private void MarkActivity(McpServer? session) => MarkActivity();

    private void MarkActivity()
    {
        // Interlocked pairs with the Interlocked.Read in BuildStatus, so the 64-bit value is never
        // read half-written.
        Interlocked.Exchange(ref _lastRequestUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _ = _bridge.SendStatusAsync();
    }

    private BridgeStatus BuildStatus()
    {
        // Sessions are copied once, so the count, names and version below come from one consistent
        // set.
        var sessions = _sessions.Values.ToArray();
        var lastRequest = Interlocked.Read(ref _lastRequestUnixMs);
        var clients = sessions.Select(static session => session.ClientInfo?.Name)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Example: no sessions give a null name, one gives its name or "MCP client", and three
        // give "3 MCP clients". The version is reported only for a single session.
        return new BridgeStatus
        {
            Pid = Environment.ProcessId,
            Port = _listener.Port,
            UptimeMs = Environment.TickCount64 - _startedAt,
            ClientName = sessions.Length switch
            {
                0 => null,
                1 => clients.FirstOrDefault() ?? "MCP client",
                _ => $"{sessions.Length} MCP clients",
            },
            ClientVersion = sessions.Length == 1 ? sessions[0].ClientInfo?.Version : null,
            ClientConnected = sessions.Length != 0,
            LastRequestAgoMs = lastRequest != 0
                ? Math.Max(0L, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastRequest)
                : null,
        };
    }

    /// <summary>
    /// Event handlers are synchronous, so the broadcast is started without being awaited.
    /// </summary>
    private void OnToolListChanged() => _ = BroadcastAndReportAsync();

    private async Task BroadcastAndReportAsync()
    {
        var result = await BroadcastToolListChangedAsync().ConfigureAwait(false);
        _logger.LogDebug("tool-list change sent to {Sent} of {Active} sessions",
            result.NotificationsSent, result.ActiveSessions);
        // A status push follows the broadcast, because failed sends may have removed sessions.
        await _bridge.SendStatusAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Owner presence, write permission and running pending calls, attached to locally answered
    /// status replies.
    /// </summary>
    private McpGatewayState GatewayState()
        => new(_bridge.HasOwner, _gatewayTools.WritesAllowed, _bridge.PendingCalls.RunningCount);

    private void Unregister(Guid key)
    {
        // Only the caller that actually removes the entry cleans up, so a duplicate removal does
        // nothing more.
        if (_sessions.TryRemove(key, out var server))
        {
            var sessionId = PolicySessionId(server);
            if (sessionId is not null)
            {
                // Releases everything keyed by this session's policy id: gateway tool state,
                // pending calls, policy state and the tab binding.
                _gatewayTools.ReleaseSession(sessionId);
                _bridge.PendingCalls.ExpireSession(sessionId);
                _policies.Remove(sessionId);
                _boundTabs.TryRemove(sessionId, out _);
            }
        }

        // Status is pushed even when the key was already gone.
        _ = _bridge.SendStatusAsync();
    }

    /// <summary>
    /// Sends `notifications/progress` for an in-flight call at a fixed interval derived
    /// from the call's budget.
    /// </summary>
    private sealed class ProgressPump : IDisposable
    {
        /// <summary>
        /// Both stay null when no progress was requested, which turns StopAsync and Dispose into
        /// no-ops.
        /// </summary>
        private readonly CancellationTokenSource? _cancellation;
        private readonly Task? _pump;

        public ProgressPump(McpServer? session, CallToolRequestParams request,
            TimeSpan timeout, ILogger logger)
        {
            // REST calls (null session) and clients that sent no progress token get no heartbeats.
            if (session is null || request.ProgressToken is not { } token)
            {
                return;
            }

            var interval = Interval(timeout);
            _cancellation = new CancellationTokenSource();
            _pump = RunAsync(session, token, request.Name, interval, logger, _cancellation.Token);
        }

        public async Task StopAsync()
        {
            if (_cancellation is null || _pump is null)
            {
                return;
            }

            // Cancelling first and then awaiting the loop ensures the last notification has
            // finished before the call returns.
            await _cancellation.CancelAsync().ConfigureAwait(false);
            try
            {
                await _pump.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The call completed and won the cancellation race.
            }
        }

        /// <summary>
        /// Disposes only the token source; StopAsync must run first, as it does in the finally
        /// block.
        /// </summary>
        public void Dispose() => _cancellation?.Dispose();

        internal static TimeSpan Interval(TimeSpan timeout)
        {
            // At least three heartbeats inside the declared budget, bounded for every
            // client and fast enough for cancelled sub-second verification calls.
            var interval = TimeSpan.FromTicks(timeout.Ticks / 3);
            return interval > MaxProgressInterval ? MaxProgressInterval
                : interval < MinProgressInterval ? MinProgressInterval
                : interval;
        }

        private static async Task RunAsync(
            McpServer session,
            ProgressToken token,
            string tool,
            TimeSpan interval,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            var count = 0;
            try
            {
                // The loop waits first, so a call that ends within one interval sends no
                // notification.
                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                    count++;
                    await session.NotifyProgressAsync(new ProgressNotificationParams
                    {
                        ProgressToken = token,
                        Progress = new ProgressNotificationValue
                        {
                            Progress = count,
                            Message = $"{tool} still running, {count * interval.TotalSeconds:0}s",
                        },
                    }, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // The call completed or the session closed.
            }
            catch (Exception exception)
            {
                // A failed notification stops the heartbeats but never fails the tool call itself.
                logger.LogDebug(exception, "progress notification stopped for {Tool}", tool);
            }
        }
    }
}
