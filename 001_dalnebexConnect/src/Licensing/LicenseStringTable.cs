/*
 * Holds a fixed, read-only set of string pairs for licensing code to look up by key.
 */
using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Licensing;

public static class LicenseStringTable
{
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive and independent of culture.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["unreadable-key-1"] = "unreadable-value-1",
        ["unreadable-key-2"] = "unreadable-value-2",
        ["unreadable-key-3"] = "unreadable-value-3"
    };

    public static IReadOnlyDictionary<string, string> Entries => entries;
}
