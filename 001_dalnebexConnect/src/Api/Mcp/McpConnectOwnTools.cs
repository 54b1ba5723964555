/*
 * The gateway builds the descriptors of three diagnostic tools it answers itself, and the JSON
 * answers they return: a tab listing, a gateway status with offline and AI-disabled variants, and
 * the polling of calls that outlived their foreground request. Every descriptor goes through
 * Create, which parses a JSON schema string into a Tool with a read-only hint. CallPending reads
 * callId and cancel from the raw arguments and queries or cancels the McpPendingCalls entry. A
 * filter asks the bridge about the call's recorded target, and the resulting snapshot state is
 * mapped to a CallToolResult. WithGateway and the status answers share Gateway, which copies the
 * browser flag, write permission and pending-call count.
 */
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api.Mcp;

// Tools the gateway answers itself instead of forwarding them to the browser viewer.
//
// web_call_pending retrieves the answer of a call whose foreground request timed out
// while the browser kept executing it, or stops following such a call.
internal static partial class McpConnectOwnTools
{
    internal const string StatusToolName = "web_status";
    internal const string CallPendingToolName = "web_call_pending";
    internal const string TabListToolName = "web_tab_list";

    /// <summary>
    /// The same description text is written out in TabSchema and inline in CallPendingSchema and
    /// StatusSchema, so a change here has to be repeated in all three strings.
    /// </summary>
    internal const string TabDescription =
        "Public id of the viewer tab to call (see web_tab_list). " +
        "Default: the tab of this session, else the default tab.";

    /// <summary>
    /// A bare property fragment, not a full schema; TabListTool splices it into an object schema by
    /// string concatenation.
    /// </summary>
    private const string TabSchema =
        "{\"type\":\"string\",\"description\":\"Public id of the viewer tab to call (see web_tab_list). Default: the tab of this session, else the default tab.\"}";

    // callId is required; cancel and tab are optional.
    private const string CallPendingSchema =
        "{\"type\":\"object\",\"properties\":{\"callId\":{\"type\":\"integer\",\"description\":\"callId of a running:true answer\"},\"cancel\":{\"type\":\"boolean\",\"description\":\"Stop following the call (the browser may still execute it)\"},\"tab\":{\"type\":\"string\",\"description\":\"Public id of the viewer tab to call (see web_tab_list). Default: the tab of this session, else the default tab.\"}},\"required\":[\"callId\"],\"additionalProperties\":false}";

    // The tab argument may be omitted (default selection).
    private const string StatusSchema =
        "{\"type\":\"object\",\"properties\":{\"tab\":{\"type\":\"string\",\"description\":\"Public id of the viewer tab to call (see web_tab_list). Default: the tab of this session, else the default tab.\"}},\"required\":[]}";

    internal static Tool TabListTool()
    {
        return Create(TabListToolName,
            "DIAGNOSTIC tool, NOT for controlling the project. " +
            "Lists every browser tab with a viewer socket and whether it has a free AI " +
            "dispatcher -- the multi-tab debugging view. Pass a `tab` (the imprint=\"IDE\" " +
            "id shown by web_tab_list) to any other tool to drive THAT tab instead of the " +
            "default one; omit it to keep driving whichever tab is the current default.",
            "{\"type\":\"object\",\"properties\":{\"tab\":" + TabSchema + "},\"required\":[]}",
            readOnly: true);
    }

    internal static object TabList(
        IReadOnlyList<TabListEntry> entries, string boundTab, string defaultTab)
    {
        // Each entry becomes a dictionary, and the tab array is returned next to the defaultTab
        // and boundTab values passed in, so the caller sees both selections at once.
        var tabs = entries.Select(entry => TabEntry(entry, boundTab)).ToArray();
        return new { tabs, defaultTab, boundTab };
    }

    private static Dictionary<string, object?> TabEntry(
        TabListEntry entry, string boundTab)
    {
        // A dictionary rather than an anonymous type lets the optional keys further down be left
        // out entirely instead of appearing as null. The bound flag is an ordinal string
        // comparison: boundTab "A" marks only the entry whose TabId is exactly "A".
        var items = new Dictionary<string, object?>
        {
            ["tabId"] = entry.TabId,
            ["kind"] = entry.Kind,
            ["visible"] = entry.Visible,
            ["ai"] = entry.Ai,
            ["default"] = entry.IsDefault,
            ["multiTab"] = entry.MultiTab,
            ["callable"] = entry.Callable,
            ["paused"] = entry.Paused,
            ["connectedAt"] = entry.ConnectedAt,
            ["bound"] = entry.TabId == boundTab
        };
        // State and every report field are added only when present; a null report adds none of the
        // five report keys.
        if (entry.State is not null) items["state"] = entry.State;
        var report = entry.Report;
        if (report is not null)
        {
            if (report.Project is not null) items["project"] = report.Project;
            if (report.Document is not null) items["document"] = report.Document;
            if (report.Mode is not null) items["mode"] = report.Mode;
            if (report.Follower is not null) items["follower"] = report.Follower;
            if (report.Seat is not null) items["seat"] = report.Seat;
        }

        return items;
    }

    internal static Tool CallPendingTool()
    {
        return Create(CallPendingToolName,
            "DIAGNOSTIC tool, NOT for controlling the project. " +
            "Retrieves the answer of an own tool (web_status) whose foreground request died " +
            "on the viewer bridge (~2 min) while the wasm call finished. Poll with the own " +
            "`callId` from a `running:true` answer until the call is done. Pass `cancel:true` " +
            "to stop following a stuck call. Pass `tab` (the imprint=\"IDE\" id from " +
            "web_tab_list) to target a specific viewer tab -- omit it for the session's tab.",
            CallPendingSchema, readOnly: true);
    }

    internal static Tool StatusTool()
    {
        return Create(StatusToolName,
            "DIAGNOSTIC tool, NOT for controlling the project. " +
            "States of the gateway: whether a browser viewer is connected, whether writing is " +
            "allowed, how many calls are pending (pending_calls is NOT the AI queue -- that one " +
            "lives in the browser), plus per offline tab its project, document, mode, " +
            "follower seat (the multi-tab debugging view).",
            StatusSchema, readOnly: true);
    }

    // Offline answer of web_status. Unlike every other tool this one is answered by Connect
    // itself, so without this answer the model sees a silent timeout instead of knowing
    // it should ask the user to open the Web-Viewer.
    internal static object OfflineStatus(McpGatewayState state, int port)
    {
        // A connected browser that still ends up here gets the no-browser-offline text; without a
        // browser the hint names the local URL for the given port.
        return new
        {
            available = false,
            message = state.BrowserConnected ? ToolMessages.NoBrowserOffline : Hint(port),
            gateway = Gateway(state)
        };
    }

    // Answer for a tab whose AI is switched off.
    internal static object AiDisabledStatus(McpGatewayState state, string? tab = null)
    {
        return new
        {
            aiDisabled = true,
            available = false,
            tab,
            message = ToolMessages.AiDisabled,
            gateway = Gateway(state)
        };
    }

    internal static string OfflineMessage(string tool, int port)
    {
        return $"Tool '{tool}' is offered in lightweight mode, but no Web-Viewer browser is " +
               "connected. " + Hint(port);
    }

    /// <summary>
    /// Answer for a call whose bridge request timed out. The callId it carries is the key
    /// web_call_pending later expects.
    /// </summary>
    internal static object Running(
        string tool, long callId, TimeSpan timeout, string? tab = null)
    {
        return new
        {
            running = true,
            callId,
            tool,
            tab,
            message =
                $"The wasm call is running; the {timeout.TotalSeconds:0}s bridge connection " +
                $"has timed out. Ask web_call_pending with callId {callId} for the answer."
        };
    }

    internal static CallToolResult CallPending(
        McpPendingCalls pending, string? sessionId, IDictionary<string, JsonElement>? arguments,
        WebViewerBridge bridge, string? tab = null, string? boundTab = null)
    {
        // A missing, non-numeric or non-integral callId (for example 1.5, which TryGetInt64
        // rejects) ends here. The target is resolved first so that a tab with its AI off reports
        // that instead of the generic missing-id error.
        if (arguments is null ||
            !arguments.TryGetValue("callId", out var idElement) ||
            idElement.ValueKind != JsonValueKind.Number ||
            !idElement.TryGetInt64(out var callId))
        {
            // A target tab with its AI switched off answers with the disabled message.
            var badTarget = bridge.ResolveTarget(tab, boundTab);
            if (badTarget.ErrorCode is null && badTarget.Tab?.Ai == false)
            {
                return GatewayTools.Error(
                    AiDisabledException.MessageFor(CallPendingToolName));
            }

            return GatewayTools.Error(ToolMessages.PendingCallIdRequired);
        }

        // Only the JSON literal true cancels; the string "true" or the number 1 do not.
        var cancel = arguments.TryGetValue("cancel", out var cancelElement) &&
                     cancelElement.ValueKind == JsonValueKind.True;

        // The query runs against the tab the call was started on, before any target
        // is resolved.
        var targetState = BridgeTargetState.Ok;
        // Without a session the snapshot is Expired with no target. It then passes the retarget
        // check below and ends in the not_found branch. The filter lambda records the bridge's
        // verdict in targetState as a side effect, which later decides the Gone override.
        var snapshot = sessionId is null
            ? new McpPendingSnapshot(callId, null, McpPendingState.Expired, null)
            : pending.Query(
                sessionId, callId, target =>
                {
                    // Only the call's own tab counts.
                    if (tab is not null && target.TabId != tab) return false;
                    targetState = bridge.TargetAiState(target);
                    return targetState == BridgeTargetState.Ok;
                });

        // Without a recorded target the current target must be reachable and have its AI on.
        if (snapshot.Target is null)
        {
            // Only when the snapshot names no target is the current tab resolved. A resolve error
            // or a disabled AI then wins over the snapshot state.
            var retarget = bridge.ResolveTarget(tab, boundTab);
            if (retarget.ErrorCode is not null)
                return GatewayTools.Error(retarget.ErrorMessage ?? retarget.ErrorCode);
            if (retarget.Tab?.Ai == false)
                return GatewayTools.Error(AiDisabledException.MessageFor(CallPendingToolName));
        }

        // A blocked pending is never cancelled.
        if (cancel && sessionId is not null &&
            snapshot.State != McpPendingState.Blocked)
        {
            // The cancel result replaces the queried snapshot, and targetState is overwritten by
            // the same filter logic.
            snapshot = pending.Cancel(sessionId, callId, target =>
            {
                if (tab is not null && target.TabId != tab) return false;
                targetState = bridge.TargetAiState(target);
                return targetState == BridgeTargetState.Ok;
            });
        }

        // When the caller named a tab but the snapshot's target lies on another, the error tells
        // which tab id to poll with instead of answering for the wrong tab.
        if (tab is not null && snapshot.Target is { } pinned && pinned.TabId != tab)
        {
            return GatewayTools.Error(
                $"The pending call {callId} belongs to viewer tab '{pinned.TabId}', not " +
                $"'{tab}'. Poll it with tab '{pinned.TabId}'.");
        }

        // Gone overrides whatever state the query reported and drops the text, so the call falls
        // through to the not_found branch.
        if (targetState == BridgeTargetState.Gone)
        {
            // The pending's tab is gone, so the query reports expired.
            snapshot = snapshot with
            {
                State = McpPendingState.Expired,
                Text = null
            };
        }

        // Expired and any state not listed here share the not_found answer.
        return snapshot.State switch
        {
            McpPendingState.Blocked =>
                GatewayTools.Error(AiDisabledException.MessageFor(CallPendingToolName)),
            McpPendingState.Running => GatewayTools.Json(new
            {
                callId,
                status = "running",
                tool = snapshot.Tool,
                tab = snapshot.Target?.TabId,
                message = ToolMessages.WasmCallStillRunning
            }),
            McpPendingState.Done => Done(callId, snapshot),
            McpPendingState.DoneError => new CallToolResult
            {
                Content = new List<ContentBlock>
                {
                    new TextContentBlock
                    {
                        Text = JsonSerializer.Serialize(new
                        {
                            callId,
                            status = "error",
                            tool = snapshot.Tool,
                            error = snapshot.Text
                        })
                    }
                },
                IsError = true
            },
            McpPendingState.Cancelled => GatewayTools.Json(new
            {
                callId,
                status = "cancelled",
                tool = snapshot.Tool,
                message = ToolMessages.CallWasCancelled
            }),
            _ => GatewayTools.Json(new
            {
                callId,
                status = "not_found",
                message = ToolMessages.NoRunningCallFound
            })
        };
    }

    // Attaches the gateway status to a browser answer of another tool. A non-JSON or
    // non-object answer stays untouched (error texts take the proxy's IsError path).
    internal static CallToolResult WithGateway(string browserResult, McpGatewayState state)
    {
        try
        {
            using var document = JsonDocument.Parse(browserResult);
            // A valid JSON root that is not an object, such as an array or a plain string, is
            // passed on unchanged.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return McpToolProxy.AdaptBrowserResult(browserResult);

            using var output = new MemoryStream();
            // The writer is disposed in its own block so that it flushes into the stream before
            // output.ToArray reads the bytes.
            using (var writer = new Utf8JsonWriter(output))
            {
                writer.WriteStartObject();
                // Every property except an existing gateway key is copied, and a fresh gateway
                // object is appended, so the key appears exactly once, at the end. For example,
                // {"a":1,"gateway":{old}} becomes {"a":1,"gateway":{new}}.
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (!property.NameEquals(McpGatewayState.PropertyName)) property.WriteTo(writer);
                }

                writer.WritePropertyName(McpGatewayState.PropertyName);
                JsonSerializer.Serialize(writer, Gateway(state));
                writer.WriteEndObject();
            }

            return new CallToolResult
            {
                Content = new List<ContentBlock>
                {
                    new TextContentBlock { Text = Encoding.UTF8.GetString(output.ToArray()) }
                },
                IsError = false
            };
        }
        catch (JsonException)
        {
            // Text that does not parse as JSON reaches the same pass-through as a non-object root.
            return McpToolProxy.AdaptBrowserResult(browserResult);
        }
    }

    // An initial answer is passed on as the browser's own result; any other answer is
    // wrapped with its call id, as JSON where it parses and as plain text otherwise.
    private static CallToolResult Done(long callId, McpPendingSnapshot snapshot)
    {
        // A null text becomes an empty string. Its parse then throws, so the result is sent as the
        // empty text. The initial check is an ordinal substring match, so a spaced form like
        // "initial": true does not match.
        var text = snapshot.Text ?? "";
        if (text.Contains("\"initial\":true", StringComparison.Ordinal))
            return McpToolProxy.AdaptBrowserResult(text);
        JsonElement? resultElement = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            // The element is cloned because the document is disposed at the end of this using,
            // which would leave the original element unusable.
            resultElement = document.RootElement.Clone();
        }
        catch (JsonException)
        {
        }

        return GatewayTools.Json(new
        {
            callId,
            status = "done",
            tool = snapshot.Tool,
            result = (object?)resultElement ?? text
        });
    }

    private static object Gateway(McpGatewayState state)
    {
        // Shared by the offline, AI-disabled and WithGateway answers, so all of them report the
        // same three gateway fields.
        return new
        {
            browserConnected = state.BrowserConnected,
            writesAllowed = state.WritesAllowed,
            pendingCalls = state.PendingCalls
        };
    }

    private static string Hint(int port)
    {
        return $"Open {BrowserUrl.For(port, "/")} in a browser and keep it running, then call the " +
               "tool again.";
    }

    private static Tool Create(string name, string description, string schema, bool readOnly)
    {
        // The schema string is parsed when the tool is created, so an invalid schema throws here.
        // Clone keeps InputSchema valid after the document is disposed.
        using var schemaDocument = JsonDocument.Parse(schema);
        var tool = new Tool
        {
            Name = name,
            Description = description,
            InputSchema = schemaDocument.RootElement.Clone(),
            Annotations = new ToolAnnotations { ReadOnlyHint = readOnly }
        };
        return tool;
    }
}
