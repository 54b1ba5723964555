/*
 * Exposes a REST front end over tool calls. POST /command reads a JSON body of at most 1 MiB,
 * checks its top-level fields and forwards it as a tool call under a fresh session name; GET
 * /command/{id} looks up a stored job entry and polls the matching status or activity tool in that
 * entry's session. Both handlers hand the tool result to Map, which turns it into an error status,
 * a 202 with a poll path (recording or updating the entry in the shared WebCommandJobs store), or
 * a 200 carrying the result.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

public static class WebCommandEndpoints
{
    /// <summary>
    /// 1,048,576 bytes, enforced twice: against the declared Content-Length and against the bytes
    /// actually read, since the header may be absent.
    /// </summary>
    private const int MaxBody = 1024 * 1024;

    /// <summary>
    /// The handlers receive config, proxy, jobs and listener through minimal-API parameter binding,
    /// so those types must be resolvable when the endpoints are called.
    /// </summary>
    public static void MapWebCommandEndpoints(this WebApplication app)
    {
        app.MapPost("/command", PostAsync);
        app.MapGet("/command/{id}", GetAsync);
    }

    /// <summary>
    /// Both handlers check this before doing any other work, so a denied client never has its body
    /// read or a tool called.
    /// </summary>
    private static bool RemoteAllowed(HttpContext context, ConfigStore config)
        => Program.IsMcpClientRemoteAllowed(context.Connection.RemoteIpAddress, config.Config.McpClientRemoteAllowed);

    private static IResult RemoteDenied() => Results.Json(new { error = "remote_access_denied" }, statusCode: StatusCodes.Status403Forbidden);

    private static IResult Invalid(string message) => Results.BadRequest(new { error = "invalid_request", message });

    private static async Task<IResult> PostAsync(HttpContext context, ConfigStore config, McpToolProxy proxy, WebCommandJobs jobs, ConnectListener listener)
    {
        if (!RemoteAllowed(context, config)) return RemoteDenied();
        try
        {
            // When the header is missing, the lifted comparison with null is false and only the
            // read loop below enforces the limit.
            long? contentLength = context.Request.ContentLength;
            if (contentLength > MaxBody) return Invalid("Request body is too large (max 1 MiB).");
            using MemoryStream body = new();
            byte[] buffer = new byte[8192];
            while (true)
            {
                int read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted);
                if (read == 0) break;
                // Example: with 1,048,000 bytes buffered and a further 8,192 read, the total of
                // 1,056,192 exceeds 1,048,576, so the request is rejected before the chunk is
                // written.
                if (body.Length + read > MaxBody) return Invalid("Request body is too large (max 1 MiB).");
                body.Write(buffer, 0, read);
            }
            using JsonDocument document = JsonDocument.Parse(body.ToArray());
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Invalid("Request body must be a JSON object.");
            // JsonDocument accepts repeated property names, so the set is what catches a second
            // "command" or "job_id" that TryGetProperty would otherwise resolve silently.
            HashSet<string> keys = new(StringComparer.Ordinal);
            foreach (JsonProperty property in root.EnumerateObject())
                if (property.Name is not ("command" or "params" or "job_id" or "tab") || !keys.Add(property.Name)) return Invalid("Unknown or duplicate top-level field: " + property.Name);
            if (!root.TryGetProperty("command", out JsonElement command) || command.ValueKind != JsonValueKind.String || command.GetString() is not ("execute" or "get_job")) return Invalid("Field 'command' must be one of: execute, get_job.");
            // Both commands require job_id; whitespace-only strings and strings longer than 200
            // characters are rejected.
            if (!root.TryGetProperty("job_id", out JsonElement inner) || inner.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(inner.GetString()) || (inner.GetString()?.Length ?? 0) > 200) return Invalid("Field 'job_id' must be a non-empty string of at most 200 characters.");
            string? tab = null;
            if (root.TryGetProperty("tab", out JsonElement tabElement))
            {
                if (tabElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(tabElement.GetString())) return Invalid("Field 'tab' must be a non-empty string when set.");
                tab = tabElement.GetString();
            }
            // Clone detaches the value from the JsonDocument, which is disposed when the method
            // returns.
            Dictionary<string, JsonElement> arguments = new() { ["job_id"] = inner.Clone() };
            if (root.TryGetProperty("params", out JsonElement parameters) && parameters.ValueKind != JsonValueKind.Null)
            {
                if (parameters.ValueKind != JsonValueKind.Object) return Invalid("Field 'params' must be an object when set.");
                // The params object is passed on as a JSON string holding its raw text, not as a
                // nested object; a null params is treated as absent.
                arguments["params"] = JsonSerializer.SerializeToElement(parameters.GetRawText());
            }
            if (tab != null) arguments["tab"] = JsonSerializer.SerializeToElement(tab);
            // Each POST gets its own session name, which Map stores in any job entry so that later
            // polls reuse the same session.
            string session = "rest-call-" + WebCommandJobs.RandomId();
            CallToolResult result = await proxy.CallToolForRestAsync(session, new CallToolRequestParams
            {
                Name = command.GetString() == "execute" ? McpConnectOwnTools.StartJob : McpConnectOwnTools.Status,
                Arguments = arguments
            }, context.RequestAborted);
            // No entry exists yet for a POST, so Map either creates one or answers directly.
            return Map(result, jobs, session, tab, WebCommandJobs.Caller(context), null, listener.Port);
        }
        catch (JsonException) { return Invalid("Request body is not valid JSON."); }
        catch (BadHttpRequestException) { return Invalid("Malformed request body."); }
    }

    private static async Task<IResult> GetAsync(string id, HttpContext context, ConfigStore config, McpToolProxy proxy, WebCommandJobs jobs, ConnectListener listener)
    {
        if (!RemoteAllowed(context, config)) return RemoteDenied();
        string caller = WebCommandJobs.Caller(context);
        // The caller is passed along with the id; a null entry gives 404 job_not_found.
        WebCommandJobs.Entry? entry = jobs.Find(id, caller);
        if (entry == null) return Results.NotFound(new { error = "job_not_found" });
        Dictionary<string, JsonElement> arguments = new();
        // Activity entries are polled by their numeric CallId through the activity tool; every
        // other kind is polled through the status tool with InnerJobId, which is asserted non-null
        // for those kinds.
        if (entry.Kind == "activity") arguments["activity_id"] = JsonSerializer.SerializeToElement(entry.CallId);
        else arguments["job_id"] = JsonSerializer.SerializeToElement(entry.InnerJobId!);
        if (entry.Tab != null) arguments["tab"] = JsonSerializer.SerializeToElement(entry.Tab);
        CallToolResult result = await proxy.CallToolForRestAsync(entry.Session, new CallToolRequestParams
        {
            Name = entry.Kind == "activity" ? McpConnectOwnTools.Activity : McpConnectOwnTools.Status,
            Arguments = arguments
        }, context.RequestAborted);
        return Map(result, jobs, entry.Session, entry.Tab, caller, entry, listener.Port);
    }

    /// <summary>
    /// Map reduces a tool result to an HTTP result. It joins the text blocks and tries to parse
    /// them as JSON; when that fails, content stays the raw text and root stays default
    /// (Undefined), so every object check below is false. The checks then run in order: failed or
    /// missing activity, unwrapped finished activity, job result with a results object, generic
    /// error mapping, still-running work (202), and finally a plain 200. A tab in the structured
    /// content takes precedence over the one passed in.
    /// </summary>
    internal static IResult Map(CallToolResult result, WebCommandJobs jobs, string session, string? tab, string caller, WebCommandJobs.Entry? entry = null, int port = 5100)
    {
        tab = StructuredString(result, "tab") ?? tab;
        string text = string.Join("\n", result.Content.OfType<TextContentBlock>().Select(c => c.Text));
        object content = text;
        JsonElement root = default;
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(text);
            root = parsed.RootElement.Clone();
            content = root;
        }
        catch (JsonException) { }
        // An activity reply needs an integral activity_id and one of the listed states; any other
        // shape falls through to the later checks.
        bool activity = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("activity_id", out JsonElement activityElement)
            && activityElement.ValueKind == JsonValueKind.Number
            && activityElement.TryGetInt64(out long _)
            && String(root, "state") is "running" or "finished" or "error" or "failed" or "not_found";
        // not_found maps to 410 Gone and failed to 422.
        if (activity && String(root, "state") is "failed" or "not_found")
        {
            string state = String(root, "state")!;
            return Results.Json(new
            {
                ok = false,
                error = state == "not_found" ? UIStudioAccess.GoneError : UIStudioAccess.FailedError,
                job_id = entry?.Id
            }, statusCode: state == "not_found" ? StatusCodes.Status410Gone : StatusCodes.Status422UnprocessableEntity);
        }
        // A finished activity is replaced by its status element, so the job and error checks below
        // inspect the inner result instead of the wrapper.
        if (activity && String(root, "state") == "finished" && root.TryGetProperty("status", out JsonElement statusElement))
        {
            root = statusElement;
            content = statusElement;
        }
        if (root.ValueKind == JsonValueKind.Object && String(root, "job_id") != null
            && String(root, "state") != null && root.TryGetProperty("results", out JsonElement tiaResults)
            && tiaResults.ValueKind == JsonValueKind.Object)
        {
            string? tiaState = String(root, "state");
            // Example: state "finished" with results {"license_required": 2} sets the flag and
            // yields completed_with_errors with 422; a count of 0 or a non-number does not.
            bool tiaFailures = tiaResults.EnumerateObject().Any(p => p.Name is "license_required" or "license_expired"
                && p.Value.ValueKind == JsonValueKind.Number
                && p.Value.TryGetInt32(out int count)
                && count > 0);
            string? tiaError = tiaState switch
            {
                "failed" => UIStudioAccess.FailedError,
                "cancelled" => "job_cancelled",
                "not_found" => UIStudioAccess.GoneError,
                "finished" when tiaFailures => "completed_with_errors",
                _ => null
            };
            if (tiaError != null)
            {
                // Every property of the reply is copied, then ok, error and job_id are
                // overwritten; job_id prefers the stored entry's id over the inner one.
                Dictionary<string, object?> gone = root.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone());
                gone["ok"] = false;
                gone["error"] = tiaError;
                gone["job_id"] = entry?.Id ?? String(root, "job_id");
                return Results.Json(gone, statusCode: tiaState == "not_found" ? StatusCodes.Status410Gone : StatusCodes.Status422UnprocessableEntity);
            }
        }
        // The message is the reply's string error field when present, otherwise the whole joined
        // text.
        string message = root.ValueKind != JsonValueKind.Object ? text : String(root, "error") ?? text;
        // An error is recognised from the result flag, a non-null error field, ok set to false, or
        // a license error string; status defaults to 422 with the generic tool-failed code.
        if (result.IsError == true || (root.ValueKind == JsonValueKind.Object
            && ((root.TryGetProperty("error", out JsonElement errorElement) && errorElement.ValueKind != JsonValueKind.Null)
                || (root.TryGetProperty("ok", out JsonElement okElement) && okElement.ValueKind == JsonValueKind.False)
                || String(root, "error") is "license_required" or "license_expired")))
        {
            // Map gateway errors to HTTP status codes.
            int status = StatusCodes.Status422UnprocessableEntity;
            string error = UIStudioAccess.ToolFailedError;
            // Cancellation is read from the structured content, not the text, and is tested first;
            // after it, the first matching message test decides status and code.
            bool cli = StructuredString(result, "error") == UIStudioAccess.CancelledError;
            if (cli) { status = StatusCodes.Status403Forbidden; error = UIStudioAccess.CancelledError; }
            else if (message.StartsWith(McpConnectOwnTools.ExpiredPrefix, StringComparison.Ordinal)) { status = StatusCodes.Status403Forbidden; error = UIObjectAccessTools.Name + "_read_only"; }
            else if (message.StartsWith(UIObjectAccessTools.LicensePrefix, StringComparison.Ordinal) || message == GatewayTools.LicenseRequiredMessage(port)) { status = StatusCodes.Status403Forbidden; error = UIStudioAccess.LicenseRequiredError; }
            else if (message == McpConnectOwnTools.Quickstart) { status = StatusCodes.Status403Forbidden; error = McpConnectOwnTools.ReadOnlyError; }
            else if (message.StartsWith(UIObjectAccessTools.AddressPrefix, StringComparison.Ordinal)) { status = StatusCodes.Status404NotFound; error = UIObjectAccessTools.NotFoundError; }
            else if (message.StartsWith(UIObjectAccessTools.TapPrefix, StringComparison.Ordinal)) { status = StatusCodes.Status404NotFound; error = UIObjectAccessTools.TapNotFoundError; }
            else if (new[] { UIStudioAccess.SelectionPrefix, UIObjectAccessTools.InvokePrefix, UIObjectAccessTools.PopulatePrefix }.Any(prefix => message.StartsWith(prefix + UIObjectAccessTools.ObjectNotFoundPrefix, StringComparison.Ordinal))) { status = StatusCodes.Status409Conflict; error = UIObjectAccessTools.TapNotFoundError; }
            else if (new[] { McpConnectOwnTools.Status, McpConnectOwnTools.StartJob, McpConnectOwnTools.Cancel }.Any(tool => message == McpConnectOwnTools.OfflineMessage(tool, port))) { status = StatusCodes.Status503ServiceUnavailable; error = McpConnectOwnTools.Offline; }
            // requiredAssembly is filled only for the license-required case and is null otherwise.
            return Results.Json(new { ok = false, error, requiredAssembly = error == UIStudioAccess.LicenseRequiredError ? error : null, message, job_id = entry?.Id }, statusCode: status);
        }
        if (root.ValueKind == JsonValueKind.Object)
        {
            string? innerJob = String(root, "job_id");
            // A reply counts as a started job when it has a job_id and names the status tool.
            bool invoked = innerJob != null && String(root, "tool") == McpConnectOwnTools.Status;
            bool activityRunning = root.TryGetProperty("running", out JsonElement runningElement)
                && runningElement.ValueKind == JsonValueKind.True
                && root.TryGetProperty("activity_id", out JsonElement idElement)
                && idElement.ValueKind == JsonValueKind.Number
                && idElement.TryGetInt64(out long _);
            bool unfinished = String(root, "state") is not ("finished" or "failed" or "cancelled");
            bool invokedFromActivity = invoked && unfinished && entry?.Kind == "activity";
            // For a new POST only a running activity or an unfinished started job yields 202; for
            // a polled entry a plain "running" state also does.
            if (entry == null
                ? activityRunning || (invoked && unfinished)
                : activityRunning || invokedFromActivity || String(root, "state") == "running")
            {
                // Example: a fresh POST whose reply is an unfinished started job gets kind Invoke;
                // a polled entry that is neither an activity nor a started job keeps its stored
                // kind.
                string innerKind = activityRunning
                    ? "activity"
                    : (invoked && entry == null) || invokedFromActivity
                        ? UIObjectAccessTools.Invoke
                        : entry!.Kind;
                long? callId = activityRunning
                    ? root.GetProperty("activity_id").GetInt64()
                    : entry?.CallId;
                // Only Invoke entries keep an inner job id, preferring the stored one over the one
                // in the reply.
                string? innerJobId = innerKind == UIObjectAccessTools.Invoke ? entry?.InnerJobId ?? innerJob : null;
                string? jobTab = String(root, "tab") ?? tab;
                WebCommandJobs.Entry record;
                // Existing entries are copied with the new values through the record's
                // with-expression, while new ones come from Add; Replace then writes the result
                // into the store in either case.
                if (entry != null) { record = entry with { Kind = innerKind, CallId = callId, InnerJobId = innerJobId, Tab = jobTab }; }
                else record = jobs.Add(innerKind, session, callId, innerJobId, jobTab, caller);
                entry = record;
                jobs.Replace(entry);
                // Clients poll the returned path, which routes back to GetAsync with this entry's
                // id.
                return Results.Json(new { ok = true, job_id = entry.Id, state = "running", poll = "/command/" + entry.Id }, statusCode: StatusCodes.Status202Accepted);
            }
        }
        // The result is the parsed JSON when the text parsed, otherwise the raw text; job_id is
        // null for POSTs that finished immediately.
        return Results.Json(new { ok = true, result = content, job_id = entry?.Id });
    }

    private static string? StructuredString(CallToolResult result, string name)
        => result.StructuredContent is { ValueKind: JsonValueKind.Object } value ? String(value, name) : null;

    /// <summary>
    /// Returns null for a missing property or a non-string value, which the checks above treat as
    /// "absent".
    /// </summary>
    private static string? String(JsonElement value, string name) => value.TryGetProperty(name, out JsonElement property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
}
