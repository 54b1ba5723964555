/*
 * Parses the AllowedInterfaceTypes configuration list into a case-insensitive allow-list of
 * interface type names. Blank entries and case-insensitive duplicates are dropped. If nothing
 * remains, the shared unrestricted instance comes back and every type is allowed. Otherwise, only
 * listed types pass, and entries missing from an optional set of known types are kept in
 * UnknownTokens for reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Config;

public sealed class InterfaceAllowList
{
    public const string Key = "AllowedInterfaceTypes";
    /// <summary>
    /// This name is never reported as unknown; a list that holds only NONE is restricted and admits
    /// only a type named NONE.
    /// </summary>
    public const string SentinelNone = "NONE";

    private readonly HashSet<string> lookup;

    private InterfaceAllowList(IReadOnlyList<string> types, IReadOnlyList<string> unknownTokens)
    {
        Types = types;
        UnknownTokens = unknownTokens;
        lookup = new HashSet<string>(types, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One shared empty instance, so callers can compare it by reference.
    /// </summary>
    public static InterfaceAllowList Unrestricted { get; } =
        new InterfaceAllowList(Array.Empty<string>(), Array.Empty<string>());

    public IReadOnlyList<string> Types { get; }

    public IReadOnlyList<string> UnknownTokens { get; }

    public bool IsUnrestricted => Types.Count == 0;

    /// <summary>
    /// The queried name is trimmed and compared ignoring case, so " modbus " matches a configured
    /// "Modbus"; null or blank never matches a restricted list.
    /// </summary>
    public bool IsAllowed(string type)
        => IsUnrestricted || (!string.IsNullOrWhiteSpace(type) && lookup.Contains(type.Trim()));

    public string Describe()
    {
        if (IsUnrestricted)
            return "every built-in interface type is served";

        return $"{Types.Count} type{(Types.Count == 1 ? "" : "s")}: {string.Join(", ", Types)}.";
    }

    /// <summary>
    /// Example: ["S7", "s7", " ", null] gives Types ["S7"], keeping the first spelling seen.
    /// Unknown tokens are computed only when knownTypes is non-empty; with no known types, nothing
    /// is flagged.
    /// </summary>
    public static InterfaceAllowList FromConfiguration(IConfiguration configuration, IEnumerable<string> knownTypes = null)
    {
        string[] raw = configuration.GetSection(Key).Get<string[]>() ?? Array.Empty<string>();
        var types = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string entry in raw)
        {
            string token = entry?.Trim();
            if (!string.IsNullOrEmpty(token) && seen.Add(token))
                types.Add(token);
        }

        if (types.Count == 0)
            return Unrestricted;

        var known = new HashSet<string>(knownTypes ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        string[] unknown = types
            .Where(type => !string.Equals(type, SentinelNone, StringComparison.OrdinalIgnoreCase))
            .Where(type => known.Count > 0 && !known.Contains(type))
            .ToArray();

        return new InterfaceAllowList(types, unknown);
    }
}
