using System.Net;

namespace dalnebex.Connect.Core;

/// <summary>
/// The address the gateway's own listeners (UDP servers, WebSocket and Modbus servers) bind to.
/// A configured wildcard (<c>*</c>, 0.0.0.0, ::) stays a wildcard unless a process-wide listen
/// address is set (environment <see cref="EnvironmentVariable"/> or <see cref="Override"/>): then
/// wildcard binds take that address, so a gateway confined to one interface (e.g. loopback) never
/// opens a port on the others. Explicit addresses are always kept.
/// </summary>
public static class ListenerBinding
{
    /// <summary>Environment variable naming the process-wide listen address.</summary>
    public const string EnvironmentVariable = "RV_CONNECT_LISTEN_ADDRESS";

    private static IPAddress? _override = FromEnvironment();

    /// <summary>The process-wide listen address for wildcard binds; null = wildcards stay wildcards.</summary>
    public static IPAddress? Override
    {
        get => Volatile.Read(ref _override);
        set => Volatile.Write(ref _override, value);
    }

    /// <summary>The address a listener configured for <paramref name="address"/> actually binds.</summary>
    public static IPAddress Apply(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var forced = Override;
        if (forced is null || !IsWildcard(address)) return address;
        if (forced.AddressFamily == address.AddressFamily) return forced;
        if (IPAddress.IsLoopback(forced))
        {
            return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? IPAddress.IPv6Loopback
                : IPAddress.Loopback;
        }
        // Another family: the listener takes the forced address (and its family) all the same.
        return forced;
    }

    private static bool IsWildcard(IPAddress address) =>
        address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    private static IPAddress? FromEnvironment()
    {
        var text = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();
        return !string.IsNullOrEmpty(text) && IPAddress.TryParse(text, out var address) ? address : null;
    }
}
