using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Keba;

/// <summary>
/// KEBA controller REST/WebSocket conventions: login at /rest/v2/auth, variable browse at
/// /rest/v2/variables, and the WebSocket command channel (topics ctp/atp/stp/utp, writes wrv).
/// </summary>
internal static class KebaWireProtocol
{
    /// <summary>No built-in account: the settings name the login.</summary>
    internal const string DefaultUsername = "";
    internal const string DefaultPassword = "";
    /// <summary>Browse root when the settings name none.</summary>
    internal const string DefaultRootPath = "APPL";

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
        return port is > 0 and not 80 ? clean + ":" + port : clean;
    }

    internal static string BuildAuthUrl(string host, int port) => "http://" + Authority(host, port) + "/rest/v2/auth";

    internal static string BuildWebSocketUrl(string host, int port, string token) =>
        "ws://" + Authority(host, port) + "/rest/v2/ws?token=" + Uri.EscapeDataString(token ?? "");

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
        switch ((kebaType ?? "").Trim().ToUpperInvariant())
        {
            case "BOOL":
                return "bool";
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

    /// <summary>"Input" when the name matches an input pattern (the gateway writes it), else "Output".
    /// Without pattern matching every variable is read.</summary>
    internal static string InferDirection(string name, bool usePatterns, IEnumerable<string>? inputPatterns, IEnumerable<string>? outputPatterns)
    {
        if (!usePatterns) return "Output";
        if (inputPatterns?.Any(p => Matches(name, p)) == true) return "Input";
        return "Output";
    }

    private static bool Matches(string name, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        var regex = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}

internal sealed class KebaWsCommand
{
    [JsonProperty("request")] public long Request { get; set; }
    [JsonProperty("cmd")] public string Cmd { get; set; } = "";
    [JsonProperty("args")] public object? Args { get; set; }
}

internal sealed class KebaWsResponse
{
    [JsonProperty("status")] public int Status { get; set; }
    [JsonProperty("request")] public long RequestId { get; set; }
}

internal sealed class KebaCreateTopicArgs
{
    [JsonProperty("name")] public string Name { get; set; } = "";
}

internal sealed class KebaUnsubscribeTopicArgs
{
    [JsonProperty("name")] public string Name { get; set; } = "";
}

internal sealed class KebaTopicVariable
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("onChange")] public bool OnChange { get; set; }
}

internal sealed class KebaAddToTopicArgs
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("vars")] public KebaTopicVariable[] Vars { get; set; } = [];
}

internal sealed class KebaSubscribeTopicArgs
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("cycleTime")] public int CycleTimeMs { get; set; }
}

internal sealed class KebaWriteVariable
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("value")] public object? Value { get; set; }
}

internal sealed class KebaWriteVarsArgs
{
    [JsonProperty("vars")] public KebaWriteVariable[] Vars { get; set; } = [];
}

internal sealed class KebaTopicValue
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("value")] public object? Value { get; set; }
}

internal sealed class KebaTopicData
{
    [JsonProperty("data")] public KebaTopicValue[]? Data { get; set; }
}

internal sealed class KebaLoginRequest
{
    [JsonProperty("username")] public string Username { get; set; } = "";
    [JsonProperty("password")] public string Password { get; set; } = "";
}

internal sealed class KebaLoginResponse
{
    [JsonProperty("effectiveToken")] public string? EffectiveToken { get; set; }
    [JsonProperty("lifetime")] public int LifetimeSeconds { get; set; }
}

internal sealed class KebaVariable
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("type")] public string? Type { get; set; }
    [JsonProperty("value")] public object? Value { get; set; }
}

internal sealed class KebaVariableResponse
{
    [JsonProperty("data")] public KebaVariable[]? Data { get; set; }
}
