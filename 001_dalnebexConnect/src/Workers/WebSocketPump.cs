using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Workers;

/// <summary>
/// The WebSocket lifecycle shared by the clients: one connection,
/// one background receive loop dispatching every complete message to the caller, a serialized send,
/// and a clean stop.
/// </summary>
internal sealed class WebSocketPump
{
    private const int ReceiveBufferSize = 8192;

    /// <summary>
    /// One permit, because ClientWebSocket allows only one send in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _loopCts;
    private Task? _receiveLoopTask;

    public ClientWebSocket? Socket => _ws;

    public bool IsOpen => _ws is { State: WebSocketState.Open };

    /// <summary>
    /// Takes ownership of a connected socket before StartReceiveLoop. Dispose still routes through
    /// CloseAsync, so the loop and socket share one shutdown path.
    /// </summary>
    public void Attach(ClientWebSocket ws) => _ws = ws;

    /// <summary>
    /// Starts the receive loop: each text/binary message is handed to dispatch; a closed socket
    /// and any other error go to onFault. Cancellation ends the loop quietly.
    /// </summary>
    public void StartReceiveLoop(Action<string> dispatch, Action<Exception> onFault, ILogger logger, string workerName, string closedMessage)
    {
        _loopCts = new CancellationTokenSource();
        var ct = _loopCts.Token;
        _receiveLoopTask = Task.Run(async () =>
        {
            try
            {
                // The socket is read once here, so a later Attach or CloseAsync does not change
                // the socket this loop reads. Without an attached socket the loop ends without
                // calling onFault.
                if (_ws is not { } ws)
                {
                    return;
                }
                while (!ct.IsCancellationRequested)
                {
                    var message = await ReceiveTextMessageAsync(ws, ct);
                    if (message == null)
                    {
                        // A remote close and a WebSocketException both arrive here as null, so
                        // onFault gets closedMessage rather than the original exception.
                        onFault(new Exception(closedMessage));
                        return;
                    }
                    try
                    {
                        dispatch(message);
                    }
                    catch (Exception ex)
                    {
                        // A failing handler is only logged, so one bad message does not stop the
                        // receive loop.
                        logger.LogWarning(ex, "Dispatching a message in {Worker} failed", workerName);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Regular shutdown.
            }
            catch (Exception ex)
            {
                onFault(ex);
            }
        });
    }

    /// <summary>
    /// Serialized text send on the current socket; sends only while the socket is open.
    /// </summary>
    public async Task SendTextAsync(string text, CancellationToken ct)
    {
        if (_ws is not { } ws)
        {
            return;
        }
        await _sendLock.WaitAsync(ct);
        try
        {
            // The state is checked after the lock is taken, so a socket that closed during the
            // wait is skipped without error.
            if (ws.State == WebSocketState.Open)
            {
                await SendRawAsync(ws, text, ct);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Send without holding the lock.
    /// </summary>
    public static Task SendRawAsync(ClientWebSocket ws, string text, CancellationToken ct) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, endOfMessage: true, ct);

    /// <summary>
    /// Assembles one complete text message, or returns null at a closed socket / a protocol-level
    /// termination. Other errors propagate.
    /// </summary>
    public static async Task<string?> ReceiveTextMessageAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[ReceiveBufferSize];
        using var ms = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await ws.ReceiveAsync(buffer, ct);
            }
            catch (WebSocketException)
            {
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            // Fragments are buffered and decoded only at the end, so a UTF-8 character split
            // across frames still decodes correctly. Binary messages are decoded as UTF-8 too.
            ms.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    /// <summary>Closes the socket and ends the receive loop; shared by Dispose and reconnects.</summary>
    public async Task CloseAsync()
    {
        try
        {
            // Cancelling first means the loop ends through OperationCanceledException instead of
            // reporting a fault.
            _loopCts?.Cancel();
        }
        catch
        {
            // Already disposed - nothing to cancel.
        }
        if (_ws != null)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                }
            }
            catch
            {
                // Best effort; already dead connections throw here.
            }
            _ws.Dispose();
            _ws = null;
        }
        if (_receiveLoopTask != null)
        {
            try
            {
                // The wait is capped at 2 seconds so a stuck loop cannot block shutdown.
                await _receiveLoopTask.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // Timed out or faulted; ignored.
            }
            _receiveLoopTask = null;
        }
        // The token source is disposed only after the loop has finished or the wait has timed out.
        _loopCts?.Dispose();
        _loopCts = null;
    }
}
