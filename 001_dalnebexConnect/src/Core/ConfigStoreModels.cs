using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// Thrown when a config save exceeds its wait timeout.
/// </summary>
public sealed class ConfigStoreBusyException : TimeoutException
{
    public ConfigStoreBusyException(string message) : base(message) { }
}

/// <summary>
/// Precondition for an optimistic config save: the (instance, revision) the caller's edit was
/// based on.
/// </summary>
public sealed record ConfigPrecondition(string Instance, long? Revision);

/// <summary>
/// The id/revision the committed config carries after a save.
/// </summary>
public readonly record struct ConfigStamp(bool Matched, long Revision, string Instance);

/// <summary>
/// Thrown when writing a profile file fails.
/// </summary>
public sealed class ProfileWriteException : IOException
{
    public ProfileWriteException(string message) : base(message) { }
}

public sealed record SignalLimitPreflightResult(
    bool IsAllowed,
    int Limit,
    int RequestedSignals,
    IReadOnlyList<string> RejectedNames)
{
    public static SignalLimitPreflightResult Allowed(int limit, int requested) =>
        new(true, limit, requested, Array.Empty<string>());

    public static SignalLimitPreflightResult Rejected(int limit, int requested, IReadOnlyList<string> rejected) =>
        new(false, limit, requested, rejected);
}

public sealed record InterfaceAllowListPreflightResult(
    bool IsAllowed,
    IReadOnlyList<string> RejectedTypes,
    IReadOnlyList<string> AllowedTypes)
{
    public static InterfaceAllowListPreflightResult Allowed() =>
        new(true, Array.Empty<string>(), Array.Empty<string>());

    public static InterfaceAllowListPreflightResult Rejected(
        IReadOnlyList<string> rejectedTypes,
        IReadOnlyList<string> allowedTypes) =>
        new(false, rejectedTypes, allowedTypes);
}

/// <summary>Masks URL userinfo and URL query/fragment secrets in config strings.</summary>
internal static class ConfigUrlCredentials
{
    internal static void Redact(object config)
    {
        foreach ((object owner, PropertyInfo property, _) in Strings(config))
            property.SetValue(owner, RedactValue((string?)property.GetValue(owner)));
    }

    // Saves may carry the masked forms back.
    // A URL is only restored when masking is a no-op on the posted value — i.e. the UI left it
    // alone. Anything else (a different or corrected URL, even one that also contains a secret)
    // was edited and is taken as the new value; restoring masked-original URLs recursively would
    // instead ignore corrections forever.
    internal static void PreserveMasked(object incoming, object existing)
    {
        var existingByPath = Strings(existing)
            .ToDictionary(static f => f.Path, static f => (string?)f.Property.GetValue(f.Owner));
        foreach ((object owner, PropertyInfo property, string path) in Strings(incoming))
        {
            // A path with no existing value, such as a list item past the old count, keeps the
            // posted value.
            if (!existingByPath.TryGetValue(path, out string? original) || original is null)
                continue;
            string? masked = RedactValue(original);
            // masked != original limits restoring to originals that had something masked. A posted
            // value is put back only when it equals that masked form exactly.
            if (masked != original && (string?)property.GetValue(owner) == masked)
                property.SetValue(owner, original);
        }
    }

    internal static string? RedactValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        // The fragment is cut off before the query is looked for, so a '?' inside the fragment is
        // not taken as a query.
        int fragment = value.IndexOf('#');
        string body = fragment < 0 ? value : value[..fragment];
        int query = body.IndexOf('?');
        string url = query < 0 ? body : body[..query];
        int scheme = url.IndexOf("://", StringComparison.Ordinal);
        // Scheme-relative values ("//user:pass@host/db") carry userinfo too — treat the
        // leading component as the authority for those.
        int credentialsStart = scheme >= 0 ? scheme + 3 : url.StartsWith("//", StringComparison.Ordinal) ? 2 : -1;
        if (credentialsStart >= 0)
        {
            int authority = url.IndexOf('/', credentialsStart);
            if (authority < 0) authority = url.Length;
            int userInfo = url.LastIndexOf('@', authority - 1, authority - credentialsStart);
            if (userInfo >= credentialsStart)
                url = url[..credentialsStart] + SecretRedactor.Redacted + url[userInfo..];
        }
        // Only the part before the query goes through Redact here; query and fragment are handled
        // parameter by parameter below.
        string redacted = SecretRedactor.Redact(url);
        if (query >= 0)
            redacted += '?' + RedactParameters(body[(query + 1)..]);
        if (fragment >= 0)
            redacted += '#' + RedactParameters(value[(fragment + 1)..]);
        return redacted;
    }

    // Some providers keep secrets in the query string.
    private static string RedactParameters(string parameters) =>
        string.Join('&', parameters.Split('&').Select(part =>
        {
            int equals = part.IndexOf('=');
            // The key is unescaped, with '+' read as a space, before the name check, so an encoded
            // key is matched like the plain one. The "key=" prefix is kept as posted.
            return equals >= 0 && SecretRedactor.IsSensitiveName(System.Uri.UnescapeDataString(part[..equals].Replace('+', ' ')))
                ? part[..(equals + 1)] + SecretRedactor.Redacted
                : SecretRedactor.Redact(part);
        }));

    private static IEnumerable<(object Owner, PropertyInfo Property, string Path)> Strings(
        object owner, string path = "", int depth = 0)
    {
        // The depth cap stops the walk on self-referencing or very deep graphs.
        if (depth > 8)
            yield break;
        foreach (PropertyInfo property in owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetIndexParameters().Length != 0)
                continue;
            string next = path + "." + property.Name;
            if (property.PropertyType == typeof(string))
            {
                // Only settable strings are yielded, because both callers write back through them.
                if (property.CanWrite)
                    yield return (owner, property, next);
                continue;
            }
            var value = property.GetValue(owner);
            // Only records from the config namespace are walked.
            if (value is System.Collections.IEnumerable sequence)
            {
                // The index counts every item, including skipped ones, so list paths from the
                // incoming and existing configs line up by position.
                int index = 0;
                foreach (object? item in sequence)
                {
                    if (item is not null && IsConfig(item))
                        foreach (var nested in Strings(item, next + "[" + index + "]", depth + 1))
                            yield return nested;
                    index++;
                }
            }
            else if (value is not null && IsConfig(value))
            {
                foreach (var nested in Strings(value, next, depth + 1))
                    yield return nested;
            }
        }
    }

    /// <summary>
    /// Only the exact config namespace counts, and these four types are never walked.
    /// </summary>
    private static bool IsConfig(object value) =>
        value.GetType().Namespace == "dalnebex.Connect.Config"
        && value is not SignalConfig and not MirrorRule and not SignalMapping and not WebSocketConfig;
}

/// <summary>A GUI converter tool: display name, auto-detection key and executable.</summary>
public sealed record ConverterToolSpec(
    string Name,
    string Key,
    string Exe);
