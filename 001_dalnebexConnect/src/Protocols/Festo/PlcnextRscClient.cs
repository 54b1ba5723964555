using dalnebex.Connect.Protocols.Festo.Rsc;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Festo;

/// <summary>
/// One logged-in PLCnext RSC session on a Festo controller: the TCP/TLS association
/// (<see cref="RscConnection"/>), the password login whose security token secures every later
/// invocation, and the data-access, subscription and browse services over it.
/// </summary>
internal sealed class PlcnextRscClient : IAsyncDisposable
{
    private readonly ILogger _logger;
    private RscServices? _services;
    private uint? _sessionToken;
    private int _disposed;

    public PlcnextRscClient(ILogger logger) => _logger = logger;

    /// <summary>The association; set as soon as connecting starts, so a failed handshake can be diagnosed.</summary>
    public RscConnection? Connection { get; private set; }

    public bool IsAlive => Volatile.Read(ref _disposed) == 0 && _services is not null && Connection is { IsAlive: true };

    /// <summary>Connects, performs the RSC handshake and logs in with the given account.</summary>
    public async Task ConnectAsync(FestoConnectRequest request, string user, string password, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Connection is not null) throw new InvalidOperationException("The RSC client is already connected.");
        Connection = new RscConnection(request);
        await Connection.ConnectAsync(ct).ConfigureAwait(false);
        var services = new RscServices(Connection, browse: false);
        var token = await services.CreateSessionAsync(user, password, ct).ConfigureAwait(false);
        Connection.SetSecurityToken(token);
        _sessionToken = token;
        _services = services;
    }

    private RscServices Services => _services ?? throw new RscTransportException("The RSC session is not connected.", null);

    public Task<uint> CreateSubscriptionAsync(int kind, CancellationToken ct) => Services.CreateSubscriptionAsync(kind, ct);

    public Task<byte[]> AddVariablesAsync(uint subscriptionId, string[] addresses, CancellationToken ct)
        => Services.AddVariablesAsync(subscriptionId, addresses, ct);

    public Task SubscribeAsync(uint subscriptionId, ulong sampleRateMicroseconds, CancellationToken ct)
        => Services.SubscribeAsync(subscriptionId, sampleRateMicroseconds, ct);

    public Task<IReadOnlyList<RscVariableInfo>> GetVariableInfosAsync(uint subscriptionId, CancellationToken ct)
        => Services.GetVariableInfosAsync(subscriptionId, ct);

    public Task DeleteSubscriptionAsync(uint subscriptionId, CancellationToken ct)
        => Services.DeleteSubscriptionAsync(subscriptionId, ct);

    /// <summary>The current values of a subscription, in <see cref="GetVariableInfosAsync"/> order.</summary>
    public Task<RscReadItem[]> ReadSubscriptionAsync(uint subscriptionId, CancellationToken ct)
        => Services.ReadValuesAsync(subscriptionId, ct);

    /// <summary>Reads the addresses directly; one item per address, in request order.</summary>
    public Task<RscReadItem[]> ReadAsync(string[] addresses, CancellationToken ct)
        => addresses.Length == 0 ? Task.FromResult(Array.Empty<RscReadItem>()) : Services.ReadAsync(addresses, ct);

    /// <summary>Writes the items in one batch; one data-access error code per item (0 = written).</summary>
    public Task<byte[]> WriteAsync(List<RscWriteItem> items, CancellationToken ct)
        => items.Count == 0 ? Task.FromResult(Array.Empty<byte>()) : Services.WriteAsync(items, ct);

    /// <summary>Browses the whole variable tree in one browse transaction.</summary>
    public Task<List<RscBrowseItem>> BrowseAsync(CancellationToken ct)
    {
        var connection = Connection ?? throw new RscTransportException("The RSC session is not connected.", null);
        _ = Services;
        return connection.BrowseTransactionAsync((browse, token) => browse.BrowseAllAsync(token), ct);
    }

    /// <summary>Logs out and sends DISCONNECT when the association is still up, then closes it.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        var connection = Connection;
        if (connection is null) return;
        try
        {
            if (connection.IsAlive && _services is { } services && _sessionToken is { } token)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await services.CloseSessionAsync(token, timeout.Token).ConfigureAwait(false); }
                catch (RscRemoteException ex) { _logger.LogDebug("RSC logout refused: 0x{Code:X8}", ex.Code); }
            }
            if (connection.IsAlive)
                await connection.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is RscTransportException or RscProtocolException or RscRemoteException
                                   or OperationCanceledException or IOException)
        {
            _logger.LogDebug("RSC disconnect: {Message}", ex.Message);
        }
        finally
        {
            connection.Dispose();
            _services = null;
            _sessionToken = null;
        }
    }
}
