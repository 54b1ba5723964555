using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace dalnebex.Connect.Core;

/// <summary>
/// Remote-HMI invitation support: provisioning the bearer API key into appsettings, selecting the
/// HTTP port the listener bound, resolving a reachable LAN address and building the invitation URL.
/// </summary>
public static partial class RemoteHmiLink
{
    /// <summary>HttpOnly cookie that marks a browser session as MCP-issued.</summary>
    public const string OriginMarkerCookieName = "rv_connect_origin";

    /// <summary>Fixed cookie value: this is an origin marker, not a secret.</summary>
    public const string OriginMarkerCookieValue = "1";

    public readonly record struct ApiKeyOutcome(string? Key, bool Created, string? Error)
    {
        /// <summary>
        /// A key counts as present only when it is non-empty and no error was recorded.
        /// </summary>
        public bool Succeeded => !string.IsNullOrEmpty(Key) && Error is null;
    }

    /// <summary>
    /// Writes a new API key into the appsettings.json at <paramref name="appSettingsPath"/> and
    /// verifies it by reading the file back. If a key is already in effect it is returned unchanged.
    /// Failure is surfaced via <see cref="ApiKeyOutcome.Error"/>.
    /// </summary>
    public static ApiKeyOutcome EnsureApiKey(string appSettingsPath, string? effectiveApiKey) =>
        EnsureKey(appSettingsPath, effectiveApiKey,
            (root, key) => root[Keys.ApiKey] = key,
            root => root[Keys.ApiKey]?.GetValue<string>());

    /// <summary>
    /// Writes a new dev key into the <c>Dev</c> section of the appsettings.json, kept separate from
    /// <see cref="EnsureApiKey"/>. Same keep-an-effective-key and write-then-verify semantics.
    /// </summary>
    public static ApiKeyOutcome EnsureDevApiKey(string appSettingsPath, string? effectiveDevKey) =>
        EnsureKey(appSettingsPath, effectiveDevKey,
            (root, key) =>
            {
                // A missing Dev section, or one that is not a JSON object, is replaced by a new
                // empty object.
                if (root[Keys.Dev] is not JsonObject dev) root[Keys.Dev] = dev = new JsonObject();
                dev[Keys.ApiKey] = key;
            },
            root => root[Keys.Dev] is JsonObject dev ? dev[Keys.ApiKey]?.GetValue<string>() : null);

    // One code path so both keys share the same overwrite/verify semantics.
    private static ApiKeyOutcome EnsureKey(string appSettingsPath, string? effectiveKey,
        Action<JsonObject, string> write, Func<JsonObject, string?> readBack)
    {
        // A key already in effect is kept, so the invitation carries the credential the host runs with.
        if (!string.IsNullOrWhiteSpace(effectiveKey))
            return new ApiKeyOutcome(effectiveKey, false, null);

        var key = CreateApiKey();
        try
        {
            if (!File.Exists(appSettingsPath))
                return new ApiKeyOutcome(null, false, $"appsettings.json not found at {appSettingsPath}");

            // Default parsing rejects comments and trailing commas. Such a file throws here and
            // ends in the error outcome below.
            if (JsonNode.Parse(File.ReadAllText(appSettingsPath)) is not JsonObject root)
                return new ApiKeyOutcome(null, false, $"appsettings.json at {appSettingsPath} is not a JSON object");

            write(root, key);
            // The whole file is rewritten with indentation, so the original formatting is not
            // kept.
            File.WriteAllText(appSettingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

            // Reading the file back confirms that the key a later reader will see is exactly the
            // one generated.
            if (JsonNode.Parse(File.ReadAllText(appSettingsPath)) is not JsonObject check ||
                readBack(check) != key)
                return new ApiKeyOutcome(null, false, $"Could not verify written key in {appSettingsPath}");

            return new ApiKeyOutcome(key, true, null);
        }
        catch (Exception ex)
        {
            // Any I/O or parse exception becomes an error outcome instead of propagating.
            return new ApiKeyOutcome(null, false, $"Failed to write {appSettingsPath}: {ex.Message}");
        }
    }

    /// <summary>32 random bytes, base64url (no padding).</summary>
    public static string CreateApiKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The TCP port of the first absolute <c>http</c> address the HTTP listener bound, or null.
    /// </summary>
    public static int? SelectHttpPort(IEnumerable<string>? serverAddresses)
    {
        if (serverAddresses is null) return null;
        foreach (var raw in serverAddresses)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)) continue;
            // Only plain http addresses qualify, because the invitation link is always built with
            // http.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) continue;
            // This is the explicit port, or the scheme default of 80 when the address gives none.
            return uri.Port;
        }
        return null;
    }

    /// <summary>
    /// Builds the invitation URL: IPv4 literal, explicit port, api_key query parameter.
    /// </summary>
    public static string BuildRemoteLink(IPAddress lanAddress, int port, string apiKey) =>
        QueryHelpers.AddQueryString($"http://{lanAddress}:{port}/", "api_key", apiKey);

    /// <summary>
    /// Builds the dev invitation URL: IPv4 literal, explicit port, dev key query parameter.
    /// </summary>
    public static string BuildRemoteDevLink(IPAddress lanAddress, int port, string devKey) =>
        QueryHelpers.AddQueryString($"http://{lanAddress}:{port}/", Keys.DevKey, devKey);

    /// <summary>
    /// The best LAN IPv4 address of this machine. An outbound UDP connect is only a route lookup
    /// (nothing is sent): the local endpoint is the source address the route would use. If that
    /// yields nothing usable, the active network interfaces are enumerated.
    /// </summary>
    public static IPAddress? ResolveLanAddress() => ResolveLanAddress(ProbeRoutableAddress, EnumerateInterfaceAddresses);

    /// <summary>Test seam: both acquisition paths injected.</summary>
    public static IPAddress? ResolveLanAddress(Func<IPAddress?> probe, Func<IEnumerable<IPAddress>> enumerate)
    {
        IPAddress? candidate = null;
        try
        {
            candidate = probe();
        }
        catch
        {
            // A failed probe falls back to the interface enumeration below.
        }

        var normalized = Normalize(candidate);
        if (IsUsableLanAddress(normalized))
            return normalized;

        try
        {
            // The first usable address in enumeration order is returned. There is no further
            // ranking.
            foreach (var raw in enumerate())
            {
                var address = Normalize(raw);
                if (IsUsableLanAddress(address))
                    return address;
            }
        }
        catch
        {
            // No interface data, no link.
        }

        return null;
    }

    public static bool IsUsableLanAddress(IPAddress? address)
    {
        // IPv6 is never accepted, because the link embeds an IPv4 literal.
        if (address is null || address.AddressFamily != AddressFamily.InterNetwork) return false;
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast)) return false;
        var bytes = address.GetAddressBytes();
        // Link-local is no LAN coordinate.
        if (bytes[0] == 169 && bytes[1] == 254) return false;
        // Multicast and reserved space (224.0.0.0 and above) cannot host the invitation URL.
        return bytes[0] < 224;
    }

    /// <summary>
    /// Unwraps IPv4-mapped IPv6 to the plain IPv4 address.
    /// </summary>
    public static IPAddress? Normalize(IPAddress? address)
    {
        if (address is null || !address.IsIPv4MappedToIPv6) return address;
        return address.MapToIPv4();
    }

    private static IPAddress? ProbeRoutableAddress()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Connecting a UDP socket sends no packet; it only makes the system choose a route and a
        // source address. With no route, Connect throws and the caller falls back to enumeration.
        socket.Connect(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 65530));
        return (socket.LocalEndPoint as IPEndPoint)?.Address;
    }

    private static IEnumerable<IPAddress> EnumerateInterfaceAddresses()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down, loopback or tunnel are skipped. Addresses from the
            // remaining interfaces must still pass IsUsableLanAddress.
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            foreach (var info in nic.GetIPProperties().UnicastAddresses)
                if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                    yield return info.Address;
        }
    }
}
