/*
 * Serves update status and update apply over HTTP, plus a WebSocket entry for the viewer service.
 * Status reshapes UpdateService's result into an anonymous JSON object. Apply first checks the
 * browser caller's origin and host, reads a body of at most 8 KiB, deserializes the candidate and
 * passes it to UpdateService.ApplyAsync. Rejection reasons then map to 403, 409 or 502.
 * ViewerServiceChannel claims any request that carries the client query key, admits only loopback
 * peers without a foreign browser origin that hold a known generation, and hands the accepted
 * socket to WebViewerBridge, which reports status to the supervisor under that generation.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Core;
using dalnebex.Connect.Security;
using dalnebex.Connect.Update;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

/// <summary>
/// Update status and apply routes. Rejections map to distinct status codes so a
/// client can show actionable errors without parsing log text.
/// </summary>
public static class UpdateEndpoints
{
    /// <summary>
    /// Used both for the Content-Length pre-check and as the size of the read buffer; ReadBodyAsync
    /// counts decoded characters against it, not raw bytes.
    /// </summary>
    private const int MaxRequestBodyBytes = 8 * 1024;

    /// <summary>
    /// Web defaults match property names case-insensitively, so a "candidate" JSON property binds
    /// to ApplyRequest.Candidate.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapUpdateEndpoints(this WebApplication app)
    {
        // Only the apply route runs the browser-caller check here.
        app.MapGet(ApiRoutes.Updates.Status, GetStatusAsync);
        app.MapPost(ApiRoutes.Updates.Apply, PostApplyAsync);
    }

    private static async Task<IResult> GetStatusAsync(UpdateService updateService, CancellationToken cancellationToken)
    {
        UpdateStatus status = await updateService.GetStatusAsync(cancellationToken);
        return Results.Ok(Serialize(status));
    }

    private static async Task<IResult> PostApplyAsync(
        HttpContext context,
        UpdateService updateService,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        CancellationToken cancellationToken)
    {
        HttpRequest request = context.Request;
        // requireOrigin false means a missing Origin header is not rejected up front. When no
        // OriginPolicy is registered, the configured trusted-origin path decides, and no built-in
        // origins are passed from here.
        if (!IsBrowserCallerAcceptable(
                request, configuration, requireOrigin: false, policy: context.RequestServices.GetService<OriginPolicy>()))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        UpdateCandidate? candidate;
        try
        {
            // Null signals a body over the cap, reported as 413 before any JSON parsing.
            string? body = await ReadBodyAsync(request, cancellationToken);
            if (body is null)
            {
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            }
            // Malformed JSON is caught below; a literal null body or a missing candidate property
            // leaves candidate null, and both cases return the same 400.
            candidate = JsonSerializer.Deserialize<ApplyRequest>(body, JsonOptions)?.Candidate;
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { accepted = false, error = UpdateEndpointText.CandidateRequired });
        }

        if (candidate is null)
        {
            return Results.BadRequest(new { accepted = false, error = UpdateEndpointText.CandidateRequired });
        }

        UpdateApplyResult result = await updateService.ApplyAsync(candidate, cancellationToken);
        return result.Accepted
            ? Results.Ok(new { accepted = true, state = result.State })
            : Rejected(result.Reason, result.State);
    }

    /// <summary>
    /// Known reasons map to fixed codes, for example "not-newer" to 502 and "activity-active" to
    /// 409. A null or unlisted reason also falls back to 409, and state defaults to "idle" only
    /// when a caller omits it.
    /// </summary>
    private static IResult Rejected(string? reason, string state = "idle") => Results.Json(
        new { accepted = false, error = reason, state },
        statusCode: reason switch
        {
            "update-unsupported" or "client-context-required" or "client-context-mismatch" or
            "elevation-refused" or "authenticode-required" => StatusCodes.Status403Forbidden,
            "activity-active" or "invalid-state" => StatusCodes.Status409Conflict,
            "metadata-unavailable" or "not-newer" or "metadata-invalid" => StatusCodes.Status502BadGateway,
            _ => StatusCodes.Status409Conflict
        });

    /// <summary>
    /// Checks the browser origin and request host. With an origin policy the policy classifies
    /// the origin (built-in origins are accepted as well) and decides on the host; otherwise the
    /// configured trusted origins, extended by the built-in ones, are used.
    /// </summary>
    internal static bool IsBrowserCallerAcceptable(
        HttpRequest request,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        bool requireOrigin,
        IReadOnlyList<string>? builtInOrigins = null,
        OriginPolicy? policy = null)
    {
        // Several Origin header values are joined into one string by ToString.
        string? origin = request.Headers.Origin.Count > 0 ? request.Headers.Origin.ToString() : null;
        if (requireOrigin && string.IsNullOrWhiteSpace(origin))
        {
            return false;
        }
        if (policy is not null)
        {
            // Any classification other than Rejected passes. A rejected origin is still admitted
            // if its normalized form appears in builtInOrigins (case-insensitive), and the host
            // must pass the policy in every case.
            OriginReason reason = policy.Classify(origin, request.Host, request.Scheme, true, true, true);
            string? normalized = Program.NormalizeOrigin(origin);
            bool allowed = reason != OriginReason.Rejected
                || normalized is not null && builtInOrigins is { Count: > 0 }
                   && builtInOrigins.Contains(normalized, StringComparer.OrdinalIgnoreCase);
            return allowed && policy.IsHostAllowed(request.Host);
        }
        // Without a policy, configured origins are unioned with any built-ins, with duplicates
        // removed case-insensitively, and both the origin and the host must be allowed.
        IReadOnlyList<string> trusted = Program.ResolveTrustedOrigins(configuration);
        if (builtInOrigins is { Count: > 0 })
        {
            trusted = trusted.Concat(builtInOrigins).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        return Program.IsOriginAllowed(origin, trusted, request.Host, request.Scheme, true)
            && Program.IsRequestHostAllowed(request.Host, trusted);
    }

    private static async Task<string?> ReadBodyAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        // This is a cheap early reject for a declared length; bodies without Content-Length are
        // caught by the bounded read below.
        if (request.ContentLength is > MaxRequestBodyBytes)
        {
            return null;
        }
        using StreamReader reader = new(request.Body);
        // The extra slot detects overflow: ReadBlockAsync fills up to 8193 characters, so a body
        // of exactly 8192 is accepted and 8193 returns null.
        char[] buffer = new char[MaxRequestBodyBytes + 1];
        int length = await reader.ReadBlockAsync(buffer.AsMemory(), cancellationToken);
        return length > MaxRequestBodyBytes ? null : new string(buffer, 0, length);
    }

    private static object Serialize(UpdateStatus status) => new
    {
        updateSupported = status.UpdateSupported,
        reason = status.Reason,
        current = new { status.Current.Semver, status.Current.Channel, status.Current.Build },
        selectedChannel = status.SelectedChannel,
        state = status.State,
        reasonQualifier = status.JobReason,
        progress = status.Progress is { } progress
            ? new { progress.ReceivedBytes, progress.TotalBytes, progress.Fraction }
            : null,
        downloadedPath = status.DownloadedPath,
        pinWillChange = status.PinWillChange,
        pinPath = status.PinPath,
        channels = status.Channels.ToDictionary(
            entry => entry.Key,
            entry => (object)new
            {
                // Each channel entry flattens its candidate into the five fields; the dictionary
                // keeps channel keys with an ordinal comparer.
                candidate = new
                {
                    channel = entry.Value.Candidate.Channel,
                    semver = entry.Value.Candidate.Semver,
                    build = entry.Value.Candidate.Build,
                    sha256 = entry.Value.Candidate.Sha256,
                    url = entry.Value.Candidate.Url
                },
                buildDate = entry.Value.BuildDate,
                sizeBytes = entry.Value.SizeBytes,
                isNewer = entry.Value.IsNewer,
                isDowngrade = entry.Value.IsDowngrade,
                isCurrent = entry.Value.IsCurrent,
                isChannelSwitch = entry.Value.IsChannelSwitch
            },
            StringComparer.Ordinal)
    };

    /// <summary>
    /// The expected body shape is {"candidate": {...}}.
    /// </summary>
    private sealed record ApplyRequest(UpdateCandidate? Candidate);
}

/// <summary>WebSocket entry for the viewer service. Only loopback peers without a foreign
/// browser origin are admitted to an existing service generation.</summary>
public static class ViewerServiceChannel
{
    /// <summary>
    /// generation stays 0 whenever admission fails; otherwise it comes from the supervisor's lookup
    /// of the client query value.
    /// </summary>
    public static bool TryAdmit(
        HttpContext context,
        ViewerServiceSupervisor supervisor,
        out long generation)
    {
        generation = 0;
        if (ApiKeyMiddleware.IsLoopbackPeer(context) && !Program.IsForeignBrowserOrigin(context))
        {
            return supervisor.TryGetServiceGeneration(
                context.Request.Query[ViewerServiceSupervisor.ClientQueryProperty].ToString(), out generation);
        }
        return false;
    }

    /// <summary>
    /// Returns null when the property is missing or not a JSON number, so "simTime":"3" yields null
    /// rather than 3.
    /// </summary>
    private static double? Number(JsonElement status, string name)
        => status.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    private static string? Text(JsonElement status, string name)
        => status.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public static async Task<bool> TryHandleAsync(HttpContext context)
    {
        // False lets the rest of the pipeline handle requests without the client key; true means
        // this method has already produced the response.
        if (!context.Request.Query.ContainsKey(ViewerServiceSupervisor.ClientQueryProperty))
        {
            return false;
        }
        ViewerServiceSupervisor supervisor = context.RequestServices.GetRequiredService<ViewerServiceSupervisor>();
        long generation;
        if (!TryAdmit(context, supervisor, out generation))
        {
            // Admission is checked before the WebSocket check, so a non-admitted plain HTTP
            // request gets 403, not 400.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return true;
        }
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return true;
        }
        WebSocket accepted = await context.WebSockets.AcceptWebSocketAsync();
        // The bridge owns the socket until this await completes. Each status message is reported
        // under the generation admitted above, and ready counts only when the JSON value is
        // literally true; missing or mistyped fields arrive as null.
        await context.RequestServices.GetRequiredService<WebViewerBridge>()
            .HandleServiceClientAsync(accepted, generation, context.RequestAborted, status => supervisor.ReportStatus(generation,
                status.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.True, Number(status, "simTime"),
                Number(status, "executedStepsPerSecond"), Text(status, "renderingMode"), Text(status, "reason"), Number(status, "loopPace")));
        return true;
    }
}
