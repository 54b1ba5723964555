using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Keba;

/// <summary>
/// KEBA controller REST/WebSocket conventions: login at /rest/v2/auth, variable browse at
/// /rest/v2/variables, and the WebSocket command channel (topics ctp/atp/stp/utp, writes wrv).
/// Wire member names are PascalCase (the worker recognises topic data by its "Data" array and command
/// answers by their "Status"); a command answer echoes the command's "Request" number.
/// </summary>
internal static class KebaWireProtocol
{
    /// <summary>No built-in account: the settings name the login.</summary>
    internal const string DefaultUsername = "";
    internal const string DefaultPassword = "";
    /// <summary>Browse root when the settings name none: the whole variable tree.</summary>
    internal const string DefaultRootPath = "/";

    /// <summary>Host without scheme, path or trailing slash.</summary>
    internal static string CleanHost(string host)
    {
        var text = (host ?? "").Trim();
        int scheme = text.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) text = text[(scheme + 3)..];
        int slash = text.IndexOf('/');
        if (slash >= 0) text = text[..slash];
        return text;
    }

    private static string Authority(string host, int port)
    {
        var clean = CleanHost(host);
        if (clean.Contains(':') && !clean.StartsWith('[')) clean = "[" + clean + "]";   // IPv6 literal
        // The port is added only when it is positive and not 80. Port 80 gives "host", port 8080
        // gives "host:8080", and 0 or negative gives "host".
        return port is > 0 and not 80 ? clean + ":" + port : clean;
    }

    internal static string BuildAuthUrl(string host, int port) => "http://" + Authority(host, port) + "/rest/v2/auth";

    internal static string BuildWebSocketUrl(string host, int port, string token) =>
        "ws://" + Authority(host, port) + "/rest/v2/ws?token=" + Uri.EscapeDataString(token ?? "");

    /// <summary>
    /// Each path segment is escaped on its own so the slashes stay separators. "/App/a b/" becomes
    /// "variables/App/a%20b". A null or empty path ends the URL in "variables/".
    /// </summary>
    internal static string BuildVariablesUrl(string host, int port, string path, bool recursive) =>
        "http://" + Authority(host, port) + "/rest/v2/variables/" +
        string.Join('/', (path ?? "").Trim('/').Split('/').Select(Uri.EscapeDataString)) +
        (recursive ? "?recursive=true" : "");

    internal static object? DefaultValue(string type) => SignalValues.Default(type);

    /// <summary>Converts a value from a topic message (JSON token or plain value) to the signal type.</summary>
    internal static object? ConvertIncoming(object? value, string type) =>
        SignalValues.Coerce(value is JValue jv ? jv.Value : value is JToken token ? token.ToString(Formatting.None) : value, type);

    /// <summary>Signal kind of a KEBA variable type; null for types that are not exchanged (structures, arrays).</summary>
    internal static string? MapKebaTypeToKind(string? kebaType)
    {
        // The match ignores case and surrounding spaces, and null maps to null.
        switch ((kebaType ?? "").Trim().ToUpperInvariant())
        {
            case "BOOL":
                return "bool";
            // The bit-string types (BYTE to LWORD) are exchanged as integers as well.
            case "SINT": case "INT": case "DINT": case "LINT":
            case "USINT": case "UINT": case "UDINT": case "ULINT":
            case "BYTE": case "WORD": case "DWORD": case "LWORD":
                return "int";
            case "REAL": case "LREAL":
                return "real";
            case "STRING": case "WSTRING":
                return "string";
            default:
                return null;
        }
    }

    /// <summary>Discovery direction of a variable: <see cref="SignalDirection.Write"/> when the name matches an input
    /// pattern (the PLC consumes it, the gateway writes it), <see cref="SignalDirection.Read"/> when it matches an
    /// output pattern (the PLC emits it), else <see cref="SignalDirection.ToBeDecided"/>; without pattern matching
    /// every variable is to be decided.</summary>
    internal static string InferDirection(string name, bool usePatterns, IEnumerable<string>? inputPatterns, IEnumerable<string>? outputPatterns)
    {
        if (!usePatterns) return SignalDirection.ToBeDecided;
        // Input patterns are checked first, so a name that matches both lists becomes Write.
        if (inputPatterns?.Any(p => Matches(name, p)) == true) return SignalDirection.Write;
        if (outputPatterns?.Any(p => Matches(name, p)) == true) return SignalDirection.Read;
        return SignalDirection.ToBeDecided;
    }

    private static bool Matches(string name, string pattern)
    {
        // A blank pattern matches nothing, so an empty list entry never claims a variable.
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        // Glob to regex: "*" matches any run, "?" matches one character, and everything else is
        // literal. The match is anchored to the whole name and ignores case. "gIn*" matches
        // "GINSTART" but not "xgIn".
        var regex = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}

/// <summary>
/// The Request number comes back in the answer's "Request" member, which is read as
/// KebaWsResponse.RequestId.
/// </summary>
internal sealed class KebaWsCommand
{
    [JsonProperty("Request")] public long Request { get; set; }
    [JsonProperty("Cmd")] public string Cmd { get; set; } = "";
    [JsonProperty("Args")] public object? Args { get; set; }
}

internal sealed class KebaWsResponse
{
    [JsonProperty("Status")] public int Status { get; set; }
    [JsonProperty("Request")] public long RequestId { get; set; }
}

internal sealed class KebaCreateTopicArgs
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
}

internal sealed class KebaUnsubscribeTopicArgs
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
}

internal sealed class KebaTopicVariable
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("OnChange")] public bool OnChange { get; set; }
}

internal sealed class KebaAddToTopicArgs
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("Vars")] public KebaTopicVariable[] Vars { get; set; } = [];
}

internal sealed class KebaSubscribeTopicArgs
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("CycleTime")] public int CycleTimeMs { get; set; }
}

internal sealed class KebaWriteVariable
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("Value")] public object? Value { get; set; }
}

internal sealed class KebaWriteVarsArgs
{
    [JsonProperty("Vars")] public KebaWriteVariable[] Vars { get; set; } = [];
}

internal sealed class KebaTopicValue
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("Value")] public object? Value { get; set; }
}

internal sealed class KebaTopicData
{
    /// <summary>
    /// This is null for messages without a "Data" array, such as command answers.
    /// </summary>
    [JsonProperty("Data")] public KebaTopicValue[]? Data { get; set; }
}

internal sealed class KebaLoginRequest
{
    [JsonProperty("Username")] public string Username { get; set; } = "";
    [JsonProperty("Password")] public string Password { get; set; } = "";
}

internal sealed class KebaLoginResponse
{
    [JsonProperty("EffectiveToken")] public string? EffectiveToken { get; set; }
    [JsonProperty("Lifetime")] public int LifetimeSeconds { get; set; }
}

internal sealed class KebaVariable
{
    [JsonProperty("Name")] public string Name { get; set; } = "";
    [JsonProperty("Type")] public string? Type { get; set; }
    [JsonProperty("Value")] public object? Value { get; set; }
}

internal sealed class KebaVariableResponse
{
    [JsonProperty("Data")] public KebaVariable[]? Data { get; set; }
}
