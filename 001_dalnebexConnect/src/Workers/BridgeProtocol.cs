using System.Text.Json;
using System.Text.Json.Serialization;
using dalnebex.Connect.Api;
using dalnebex.Connect.Mcp;

namespace dalnebex.Connect.Workers;

/// <summary>
/// One tool invocation sent to the services bridge: <c>{ type:"call", id, tool, arguments }</c>.
/// </summary>
public sealed class CallMessage
{
    /// <summary>
    /// This is a get-only constant. It is written on serialization as the message discriminator and
    /// is never read back from JSON.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "call";

    [JsonPropertyName("id")] public long Id { get; init; }

    [JsonPropertyName("tool")] public string Tool { get; init; } = string.Empty;

    [JsonPropertyName("arguments")]
    public IDictionary<string, JsonElement> Arguments { get; init; } =
        new Dictionary<string, JsonElement>();
}

/// <summary>
/// One line of the bridge's own log. <c>category</c> is optional and omitted when null.
/// </summary>
public sealed record BridgeLogLine(
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("ts")] long Timestamp,
    [property: JsonPropertyName("msg")] string Message,
    [property: JsonPropertyName("category"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Category = null);

public sealed class ConfigMessage
{
    [JsonPropertyName("type")] public string Type => "config";

    [JsonPropertyName("revision")] public long Revision { get; init; }

    [JsonPropertyName("instance")] public string Instance { get; init; } = string.Empty;
}

public sealed class LogMessage
{
    [JsonPropertyName("type")] public string Type => "log";

    /// <summary>
    /// The empty default makes the message serialize as "lines": [] rather than null.
    /// </summary>
    [JsonPropertyName("lines")] public IReadOnlyList<BridgeLogLine> Lines { get; init; } =
        Array.Empty<BridgeLogLine>();
}

public sealed class BridgeStatus
{
    /// <summary>
    /// These fields have no WhenWritingNull condition, so null client fields and a null
    /// LastRequestAgoMs are written as explicit JSON nulls.
    /// </summary>
    [JsonPropertyName("pid")] public int Pid { get; init; }

    [JsonPropertyName("port")] public int Port { get; init; }

    [JsonPropertyName("uptimeMs")] public long UptimeMs { get; init; }

    [JsonPropertyName("clientName")] public string? ClientName { get; init; }

    [JsonPropertyName("clientVersion")] public string? ClientVersion { get; init; }

    [JsonPropertyName("clientConnected")] public bool ClientConnected { get; init; }

    [JsonPropertyName("lastRequestAgoMs")] public long? LastRequestAgoMs { get; init; }
}

/// <summary>
/// A bridge status message: claim state, tab identity, capabilities and the bridge's runtime status.
/// Optional fields are omitted when null.
/// </summary>
public sealed class StatusMessage
{
    [JsonPropertyName("type")] public string Type => "status";

    /// <summary>The bridge's role.</summary>
    [JsonPropertyName("role")] public string Role { get; init; } = ClientRoles.Server;

    /// <summary>Whether the bridge is currently claimed.</summary>
    [JsonPropertyName("claimed")] public bool Claimed { get; init; }

    /// <summary>Which tab occupies the service seat.</summary>
    [JsonPropertyName("seatHolder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SeatHolderTab? SeatHolder { get; init; }

    /// <summary>
    /// Both nested objects default to new instances, so "capabilities" and "status" are always
    /// present in the output.
    /// </summary>
    [JsonPropertyName("capabilities")] public BridgeCapabilities Capabilities { get; init; } = new();

    [JsonPropertyName("status")] public BridgeStatus Status { get; init; } = new();

    [JsonPropertyName("tabKey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TabKey { get; init; }

    /// <summary>The tab this message describes.</summary>
    [JsonPropertyName("tabId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TabId { get; init; }

    /// <summary>The seat occupant's incarnation.</summary>
    [JsonPropertyName("incarnation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Incarnation { get; init; }

    /// <summary>The bridge's resume proof.</summary>
    [JsonPropertyName("resumeSecret")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResumeSecret { get; init; }

    /// <summary>The acknowledgment of the last config set.</summary>
    [JsonPropertyName("ack")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Ack { get; init; }
}

public sealed class BridgeCapabilities
{
    /// <summary>
    /// This is always 1, whatever the instance.
    /// </summary>
    [JsonPropertyName("multiTab")] public int MultiTab => 1;

    [JsonPropertyName("commandClasses")] public string CommandClasses { get; init; } =
        CommandRegistry.DefaultCommandClasses;
}

public sealed class ClaimMessage
{
    [JsonPropertyName("type")] public string Type => "claim";

    [JsonPropertyName("claimId")] public string ClaimId { get; init; } = string.Empty;

    [JsonPropertyName("secret")] public string Secret { get; init; } = string.Empty;
}

/// <summary>
/// A control command for the bridge, tagged with the owner generation and origin of the caller.
/// </summary>
public sealed record BridgeControlRequest(
    string Action,
    JsonElement Message,
    long OwnerGeneration,
    BridgeOwnerOrigin OwnerOrigin = BridgeOwnerOrigin.Unknown)
{
    public long ConnectionId { get; init; }

    public string? TabId { get; init; }

    public long Incarnation { get; init; }
}

/// <summary>
/// Classifies a request as coming from the local machine or from elsewhere.
/// </summary>
public static class BridgeOwnerOriginResolver
{
    // Forwarding headers — any one means the caller reached the server through a proxy, tunnel
    // or port-forward: the request is remote.
    private static readonly string[] ForwardingHeaders =
    {
        "forwarded",
        "x-forwarded-for",
        "x-forwarded-host",
        "x-forwarded-port",
        "x-forwarded-proto",
        "cf-connecting-ip",
        "x-original-forwarded-for",
        "x-original-host",
        "x-original-url"
    };

    /// <summary>
    /// Request context → owner origin. ANY failure yields <see cref="BridgeOwnerOrigin.Unknown"/>.
    /// <list type="number">
    /// <item><description>Remote peer IP is not loopback → Remote.</description></item>
    /// <item><description>Any forwarding header present (see
    /// <see cref="ForwardingHeaders"/>) or any <c>x-ms-*</c> header → Remote.</description></item>
    /// <item><description>Dev proof present → Remote.</description></item>
    /// <item><description><c>Origin</c> header present and not a loopback origin → Remote.</description></item>
    /// <item><description>Otherwise → Local.</description></item>
    /// </list></summary>
    public static BridgeOwnerOrigin Resolve(HttpContext context)
    {
        // The order of checks matters: each one can only move a request to Remote, so Local is
        // returned only after every check passes. Any exception thrown along the way gives
        // Unknown, which is neither Local nor Remote.
        try
        {
            if (!ApiKeyMiddleware.IsLoopbackAddress(context.Connection.RemoteIpAddress))
                return BridgeOwnerOrigin.Remote;

            var headers = context.Request.Headers;

            foreach (var name in ForwardingHeaders)
            {
                // ASP.NET Core header lookups ignore case, so these lowercase names also match
                // headers such as "X-Forwarded-For".
                if (headers.ContainsKey(name))
                    return BridgeOwnerOrigin.Remote;
            }

            // Any x-ms-* header marks a hosted, proxied request.
            foreach (var key in headers.Keys)
            {
                if (key.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase))
                    return BridgeOwnerOrigin.Remote;
            }

            // A dev proof marks the request Remote even when the peer address and all headers look
            // local.
            if (ConnectAccess.HasDevProof(context))
                return BridgeOwnerOrigin.Remote;

            // When there is no Origin header this is an empty string and the check is skipped, so
            // callers that send no Origin can still resolve to Local.
            var origin = headers.Origin.ToString();
            if (!string.IsNullOrEmpty(origin) && !IsLoopbackOrigin(origin))
                return BridgeOwnerOrigin.Remote;

            return BridgeOwnerOrigin.Local;
        }
        catch (Exception)
        {
            return BridgeOwnerOrigin.Unknown;
        }
    }

    // A loopback Origin parses to an http/https URI whose host is "localhost" or a loopback IP
    // (brackets stripped first). Anything else is non-loopback.
    internal static bool IsLoopbackOrigin(string origin)
    {
        // Input that is not an absolute URI, such as the literal origin "null", is treated as
        // non-loopback.
        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        var host = uri.Host.Trim('[', ']');
        // Only the exact host "localhost" matches here, in any letter case; a host such as
        // "localhost.example" falls through to the IP parse and fails.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return System.Net.IPAddress.TryParse(host, out var ip) && ApiKeyMiddleware.IsLoopbackAddress(ip);
    }
}

/// <summary>
/// It derives from InvalidOperationException, so existing handlers for that type also catch it.
/// Every instance carries the same message, so tell it apart by its type.
/// </summary>
public sealed class ServiceRestartedException : InvalidOperationException
{
    public ServiceRestartedException()
        : base("AI Tool") { }
}

public sealed class ServiceToolRefusedException : InvalidOperationException
{
    public ServiceToolRefusedException(string message) : base(message) { }
}

/// <summary>
/// One late services-bridge result that arrived after its call had already been resolved.
/// </summary>
public sealed record LateToolResult(
    long CallId,
    long Generation,
    string? Tool,
    string? Session,
    DateTimeOffset TimedOutAt,
    DateTimeOffset ArrivedAt,
    string Outcome,
    bool DeliveredToPending = false);
