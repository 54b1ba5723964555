using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace dalnebex.Connect.Core;

/// <summary>
/// The gateway's own HTTP listener: the port Kestrel actually bound (first bound address), else the
/// configured port until the server has started.
/// </summary>
public sealed class ConnectListener
{
    /// <summary>The port used when nothing else is known.</summary>
    public const int DefaultPort = 5100;

    private readonly IServer? _server;
    private readonly int _configuredPort;

    public ConnectListener(int port = DefaultPort)
    {
        _configuredPort = port is > 0 and <= 65535 ? port : DefaultPort;
    }

    public ConnectListener(IServer server, int configuredPort = DefaultPort) : this(configuredPort)
    {
        _server = server;
    }

    public int Port
    {
        get
        {
            var addresses = _server?.Features.Get<IServerAddressesFeature>()?.Addresses;
            if (addresses is not null)
            {
                foreach (var address in addresses)
                {
                    var text = address.Replace("://+", "://localhost").Replace("://*", "://localhost");
                    if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Port > 0)
                        return uri.Port;
                }
            }

            return _configuredPort;
        }
    }
}
