using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.Festo
{
    /// <summary>
    /// Maps the RSC server's read-back names onto the subscribed signals. The answers are
    /// resolved by name against the subscribed addresses instead of by index, and whatever
    /// the server answers with that matches no subscribed address maps to no signal.
    /// </summary>
    internal static class FestoReadOrder
    {
        /// <summary>
        /// Returns, for each server read-back name, the signal name of the subscribed address
        /// it matches — first by the trimmed address (case-insensitive), then by its normalized
        /// variable path — or null when nothing matches. Empty addresses are skipped.
        /// </summary>
        internal static string[] Remap(
            IReadOnlyList<string> serverNames,
            IReadOnlyList<string> subscribedAddresses,
            IReadOnlyList<string> signalNames)
        {
            // Both lookups ignore case. A later address with the same key overwrites an earlier
            // one, so the last duplicate wins.
            var exactNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pathNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < subscribedAddresses.Count; i++)
            {
                var address = subscribedAddresses[i];
                if (string.IsNullOrEmpty(address)) continue;
                // signalNames is read at the same index, so it must be at least as long as
                // subscribedAddresses.
                exactNames[address.Trim()] = signalNames[i];

                var normalized = NormalizeVariablePath(address);
                // The path key is stored only when normalizing leaves some text.
                if (normalized.Length > 0) pathNames[normalized] = signalNames[i];
            }

            var names = new string[serverNames.Count];
            for (var i = 0; i < serverNames.Count; i++)
            {
                // A null server name is matched as empty text rather than throwing.
                var serverName = serverNames[i] ?? string.Empty;
                // The exact trimmed address takes precedence, and the normalized path is only the
                // fallback.
                if (exactNames.TryGetValue(serverName.Trim(), out var signal)
                    || pathNames.TryGetValue(NormalizeVariablePath(serverName), out signal))
                    names[i] = signal;
                else
                    names[i] = null;
            }
            return names;
        }

        /// <summary>
        /// Reduces a read-back or authored address to its variable path: the trimmed text after
        /// the first <c>/</c>, without a leading all-digit segment, lower-cased.
        /// </summary>
        internal static string NormalizeVariablePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var normalized = path.Trim();

            var resourceSeparator = normalized.IndexOf('/');
            // A trailing '/' leaves the text unchanged, because nothing follows it.
            if (resourceSeparator >= 0 && resourceSeparator + 1 < normalized.Length)
                normalized = normalized[(resourceSeparator + 1)..];

            var firstSeparator = normalized.IndexOf('.');
            // Only a purely numeric first segment is dropped. For example, "Res/12.Axis.Pos"
            // becomes "axis.pos", but "Res/A1.Pos" becomes "a1.pos".
            if (firstSeparator > 0 && IsAllDigits(normalized, 0, firstSeparator))
                normalized = normalized[(firstSeparator + 1)..];

            return normalized.ToLowerInvariant();
        }

        private static bool IsAllDigits(string s, int start, int end)
        {
            if (end <= start) return false;
            for (var i = start; i < end; i++)
            {
                if (s[i] < '0' || s[i] > '9') return false;
            }
            return true;
        }
    }
}
