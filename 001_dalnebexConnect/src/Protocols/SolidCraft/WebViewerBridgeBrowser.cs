using System.Collections.Concurrent;
using System.Text.Json;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// <see cref="ISolidCraftBrowser"/> over the services bridge: a call goes to the one tab (connection and
/// incarnation) that started the session. A newer call of the same key cancels the older one.
/// </summary>
internal sealed class WebViewerBridgeBrowser : ISolidCraftBrowser
{
    private readonly WebViewerBridge _bridge;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _byKey = new(StringComparer.Ordinal);

    public WebViewerBridgeBrowser(WebViewerBridge bridge) => _bridge = bridge;

    /// <summary>Only a tab with its own bridge socket (connection id) carries the cadLive transport.</summary>
    public bool SupportsCadLive(long incarnation, long connectionId) =>
        connectionId != 0 && _bridge.IsConnectionCurrent(connectionId, incarnation);

    public async Task<BrowserCallResult> CallAsync(string method, Dictionary<string, JsonElement> args, TimeSpan timeout,
        string key, long incarnation, CancellationToken ct, long connectionId)
    {
        if (connectionId == 0 || !_bridge.IsConnectionCurrent(connectionId, incarnation))
            return BrowserCallResult.Failure(BrowserCallOutcome.OwnerLost, "The browser tab of this session is gone.");

        using var call = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (_byKey.TryGetValue(key, out var older)) TryCancel(older);
        _byKey[key] = call;
        try
        {
            var text = await _bridge.CallBrowserAsync(method, args, timeout, null,
                new BridgeTarget(connectionId, incarnation, 0L), BrowserCallPurpose.Internal, call.Token).ConfigureAwait(false);
            return BrowserCallResult.Answered(text);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return BrowserCallResult.Failure(BrowserCallOutcome.Failed, $"'{method}' was superseded by a newer call.");
        }
        catch (TimeoutException ex)
        {
            return BrowserCallResult.Failure(BrowserCallOutcome.Timeout, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // The tab went away during the call, or it answered with an error.
            return !_bridge.IsConnectionCurrent(connectionId, incarnation)
                ? BrowserCallResult.Failure(BrowserCallOutcome.OwnerLost, ex.Message)
                : BrowserCallResult.Failure(BrowserCallOutcome.Failed, ex.Message);
        }
        finally
        {
            _byKey.TryRemove(new KeyValuePair<string, CancellationTokenSource>(key, call));
        }
    }

    private static void TryCancel(CancellationTokenSource cts)
    {
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
