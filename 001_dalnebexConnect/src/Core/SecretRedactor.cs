using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// Redaction for text headed for the log ring or the wire, so that a connector credential never
/// reaches the operator log or tool results.
///
/// <para>
/// Several layers are applied together:
/// </para>
/// <list type="number">
/// <item><description>
/// Credentials the application itself holds, registered through <see cref="Register"/>.
/// </description></item>
/// <item><description>
/// Credential-shaped URL userinfo (<c>user:pass@host</c>) and credential-shaped key/value pairs.
/// </description></item>
/// </list>
/// </summary>
public static partial class SecretRedactor
{
    public const string Mask = "[REDACTED]";

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// Exact values registered for the life of the process; values are only ever added.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Registered = new(StringComparer.Ordinal);

    private static readonly HashSet<string> SensitiveNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "key", "password", "secret", "token", "apikey", "api_key", "apisecret", "api_secret",
        "credential", "credentials", "authorization", "bearer", "username", "userid", "user_id",
    };

    private static readonly string Keys = string.Join("|", SensitiveNames.Select(Regex.Escape));

    /// <summary>
    /// Each character matches itself or its %XX encoding; letters also match the encoding of their
    /// upper-case form. For example, 'k' becomes (?:k|%6B|%4B). The appended "?" makes each name's
    /// last character optional.
    /// </summary>
    private static readonly string EncodedKeys =
        string.Join("|", SensitiveNames.Select(name => string.Concat(
            name.Select(c => "(?:" + Regex.Escape(c.ToString()) + "|%" + ((int)c).ToString("X2") +
                (char.IsAsciiLetter(c) ? "|%" + ((int)char.ToUpperInvariant(c)).ToString("X2") : string.Empty) + ")").Concat(["?"]))));

    private static readonly Regex UserInfo = new(
        @"(?<name>[a-z][a-z0-9+.\-]*://)[^/\s@]+:[^/\s@]+@", Options);

    private static readonly Regex BareUserInfo = new(
        @"(?<![\w.\-])[\w.\-]+:[^/\s:@=,?]+@(?=[\w.\-]+(?:\:\d+)?(?:/|,|\?name=|\s|$))", Options);

    private static readonly Regex Pairs = new(
        @"(?<name>[\w\-.]{0,48}(?:" + EncodedKeys + @")[\s:=>]{1,4})(?!" + Regex.Escape(Mask) + @")(?<value>[^\s,;&'"")\]]{4,})",
        Options);

    private static readonly Regex JsonPairs = new(
        @"(?<name>[\w\-.]{0,48}(?:" + Keys + @")[\s:=>]{1,4})(?!" + Mask + @"\b)(?<value>""[^""]{4,}""|'[^']{4,}')",
        Options);

    private static readonly Regex Headers = new(
        @"(?<name>[\w\-.]*(?:" + Keys + @")[:=>][\s]*)(?!" + Mask + @"\b)(?<value>[A-Za-z0-9_\-+=./%,\s\[\]\(\)\{\}'""><!@#$^*]{4,}(?:\s+[\w\-.]+='[^']+')?)",
        Options);

    private static readonly Regex CustomerKeys = new(
        @"fnv1a64[:=]\s*[0-9a-fA-F]{16}(?![0-9a-fA-F])",
        Options);

    /// <summary>Register an exact credential value for redaction.</summary>
    public static void Register(string credential)
    {
        if (!string.IsNullOrEmpty(credential))
        {
            Registered.TryAdd(credential, 0);
        }
    }

    /// <summary>
    /// Whether a JSON property <i>name</i> is masked whole by <see cref="Project(object)"/>.
    /// </summary>
    internal static bool IsSensitiveName(string name) => SensitiveNames.Contains(name);

    /// <summary>Redact credential-shaped text. Cheap when there is nothing to redact.</summary>
    public static string Redact(string text)
    {
        // Null or empty text is returned unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Exact registered values go first, before the patterns rewrite the text around them.
        foreach (string credential in Registered.Keys)
        {
            text = text.Replace(credential, Mask, StringComparison.Ordinal);
        }

        text = CustomerKeys.Replace(text, Mask);
        text = UserInfo.Replace(text, m => m.Groups["name"].Value + Mask + "@");
        text = BareUserInfo.Replace(text, Mask + "@");
        text = Pairs.Replace(text, m => m.Groups["name"].Value + Mask);
        text = JsonPairs.Replace(text, m => m.Groups["name"].Value + Mask);
        return Headers.Replace(text, m => m.Groups["name"].Value + Mask);
    }

    /// <summary>Redact a whole log entry in one step — message, category and interface alike.</summary>
    public static LogEntry Redact(LogEntry entry) => entry with
    {
        Message = Redact(entry.Message),
        Category = Redact(entry.Category),
        Iface = Redact(entry.Iface),
    };

    /// <summary>
    /// Serialise a value and redact it structurally.
    /// </summary>
    public static JsonNode Project(object value)
    {
        // Web options produce camelCase names; sensitive names are matched case-insensitively.
        JsonNode node = JsonSerializer.SerializeToNode(value, JsonSerializerOptions.Web)!;
        RedactStrings(node);
        return node;
    }

    internal static void RedactStrings(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // A copy is enumerated because entries are replaced during the loop.
                foreach (KeyValuePair<string, JsonNode?> kv in obj.ToArray())
                {
                    if (kv.Value is JsonValue val && val.TryGetValue<string>(out string? s))
                    {
                        // A non-empty string under a sensitive name is masked whole, whatever its
                        // content. Non-string values under such names are not masked.
                        obj[kv.Key] = SensitiveNames.Contains(kv.Key) && !string.IsNullOrEmpty(s)
                            ? Mask
                            : Redact(s);
                    }
                    else if (kv.Value is not null)
                    {
                        RedactStrings(kv.Value);
                    }
                }
                break;

            case JsonArray arr:
                for (int i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is JsonValue val && val.TryGetValue<string>(out string? s))
                    {
                        // Array elements have no name, so they get pattern redaction only.
                        arr[i] = Redact(s);
                    }
                    else if (arr[i] is not null)
                    {
                        RedactStrings(arr[i]!);
                    }
                }
                break;
        }
    }
}
