using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>
/// Parses and resolves the remote endpoint of a binding's <c>Hostname</c> field, used to connect to a
/// PLCSIM Advanced installation on ANOTHER PC. Accepted forms: <c>""</c> means the local installation;
/// <c>"host"</c> or <c>"host:port"</c> a remote one (default port 50000).
/// </summary>
public static class PlcSimRemoteEndpoint
{
    /// <summary>Parse <paramref name="text"/>: <paramref name="host"/> "" = local; otherwise a host (IPv4 literal or
    /// hostname) and a port (default 50000). Text with more than one colon is rejected.</summary>
    public static bool TryParse(string text, out string host, out ushort port, out string error)
    {
        host = string.Empty;
        // Defaults apply even for the local result, so "" gives host "" and port 50000.
        port = 50000;
        error = null;
        var remoteString = (text ?? string.Empty).Trim();
        // Null, empty and whitespace-only text all mean local and succeed.
        if (remoteString.Length == 0) return true;

        var colon = remoteString.LastIndexOf(':');
        if (colon >= 0)
        {
            // A second colon anywhere is rejected, so an IPv6 literal never reaches the port
            // parse.
            if (remoteString.IndexOf(':') != colon) // more than one — IPv6 literal
            {
                error = $"Hostname '{remoteString}' contains several colons — write IPv6 addresses bracketed, e.g. [::1]:50000";
                return false;
            }
            // NumberStyles.None rejects signs and spaces. Port 0 is refused, and anything over
            // 65535 fails the ushort parse. "plc:102" gives port 102.
            if (!ushort.TryParse(remoteString[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port == 0)
            {
                error = $"Hostname '{remoteString}' has an invalid port";
                return false;
            }
            // Trimmed so "plc :102" yields host "plc".
            remoteString = remoteString[..colon].Trim();
        }
        // ":102" leaves an empty host here and is rejected.
        if (remoteString.Length == 0 || remoteString.Any(c => char.IsWhiteSpace(c) || c is '/' or '\\'))
        {
            error = $"Hostname '{text}' is not a valid host or 'host:port'";
            return false;
        }
        host = remoteString;
        return true;
    }

    /// <summary>The IPv4 address to connect to: a literal as-is, otherwise the first IPv4
    /// (A) record of the hostname.</summary>
    public static IPAddress ResolveIPv4(string host)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            if (literal.AddressFamily != AddressFamily.InterNetwork)
                throw new Exception($"'{host}' is an IPv6 address — Siemens restricts PLCSIM connections to IPv4");
            return literal;
        }
        // Only the first A record is used. A host with only IPv6 records throws.
        return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new Exception($"Host '{host}' has no IPv4 (A) DNS record to connect to");
    }
}
