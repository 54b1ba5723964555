using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using FluentModbus;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Modbus;

/// <summary>
/// Relays Modbus/TCP client connections from the public endpoint to an inner
/// loopback connection that is handed to a Modbus server through this class as its
/// ITcpClientProvider.
///
/// Each request's unit id is recorded by transaction id and replaced by 0 before it
/// is forwarded; the matching response gets the original unit id back. Only one
/// request per connection is in flight at a time; if no response arrives within
/// the response timeout, the connection is closed.
/// </summary>
internal sealed class ModbusUnitRelay(IPEndPoint publicEndpoint, ILogger logger) : ITcpClientProvider, IDisposable
{
    /// <summary>
    /// The MBAP header is transaction id (2), protocol id (2), length (2) and unit id (1). Length
    /// counts the unit id plus the PDU, so a frame is 6 + length bytes, at most 260.
    /// </summary>
    private const int MBAP_HEADER = 7;
    private const int MAX_FRAME = 260;
    private const int RESPONSE_TIMEOUT_MS = 10_000;

    private readonly IPEndPoint _publicEndpoint = publicEndpoint;
    private readonly ILogger _logger = logger;
    private TcpListener? _publicListener;
    private TcpListener? _innerListener;
    private readonly CancellationTokenSource _cts = new();
    private readonly Channel<TcpClient> _handover = Channel.CreateUnbounded<TcpClient>();
    private readonly ConcurrentDictionary<TcpClient, TcpClient> _connections = new();

    public void Start()
    {
        // Port 0 lets the OS choose a free loopback port; the chosen port is read back from
        // LocalEndpoint below.
        _innerListener = new TcpListener(IPAddress.Loopback, 0);
        _innerListener.Start();
        _publicListener = new TcpListener(_publicEndpoint);
        _publicListener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public int ConnectionCount => _connections.Count;

    /// <summary>
    /// Called by the Modbus server to obtain the next relayed connection; returns the
    /// server side of an inner loopback connection handed over by the accept loop.
    /// </summary>
    public async Task<TcpClient> AcceptTcpClientAsync()
    {
        var client = await _handover.Reader.ReadAsync(_cts.Token);
        return client;
    }

    /// <summary>
    /// Per-connection state: the unit id of each pending request by transaction id,
    /// and the gate that allows one request in flight.
    /// </summary>
    private sealed class Session
    {
        public readonly ConcurrentDictionary<ushort, byte> Units = new();
        public readonly SemaphoreSlim InFlight = new(1, 1);
    }

    private async Task AcceptLoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            TcpClient? pub = null;
            TcpClient? inner = null;
            try
            {
                pub = await _publicListener!.AcceptTcpClientAsync(ct);
                pub.NoDelay = true;
                inner = new TcpClient { NoDelay = true };
                var ep = (IPEndPoint)_innerListener!.LocalEndpoint;

                // The inner accept is started before connecting so the loopback connect is picked
                // up by this accept.
                var acceptTask = _innerListener.AcceptTcpClientAsync(ct).AsTask();
                await inner.ConnectAsync(IPAddress.Loopback, ep.Port, ct);
                var cli = await acceptTask;
                cli.NoDelay = true;
                await _handover.Writer.WriteAsync(cli, ct);

                // Keyed by the public client; both pumps remove this same key in their finally.
                _connections[pub] = inner;

                var session = new Session();
                var publicClient = pub;
                var innerClient = inner;
                _ = Task.Run(() => PumpAsync(publicClient, innerClient, session, toServer: true, ct));
                _ = Task.Run(() => PumpAsync(innerClient, publicClient, session, toServer: false, ct));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                pub?.Dispose();
                inner?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pub?.Dispose();
                inner?.Dispose();
                if (ct.IsCancellationRequested) break;
                _logger.LogWarning(ex, "ModbusUnitRelay accept loop error");
            }
        }
    }

    private async Task PumpAsync(TcpClient from, TcpClient to, Session session, bool toServer, CancellationToken ct)
    {
        var buffer = new byte[MAX_FRAME];
        try
        {
            var source = from.GetStream();
            var target = to.GetStream();
            while (!ct.IsCancellationRequested)
            {
                if (!await ReadExactlyOrEofAsync(source, buffer, 0, MBAP_HEADER, ct)) break;

                // Big-endian length field.
                var length = (buffer[4] << 8) | buffer[5];
                // A zero length or an oversize frame ends the connection, because the stream can
                // no longer be framed.
                if (length < 1 || MBAP_HEADER - 1 + length > MAX_FRAME) break;

                // The unit id is already in the header, so only length - 1 bytes remain.
                if (!await ReadExactlyOrEofAsync(source, buffer, MBAP_HEADER, length - 1, ct)) break;

                var transactionId = (ushort)((buffer[0] << 8) | buffer[1]);
                if (toServer)
                {
                    // Frames with a non-zero protocol id are dropped without a reply.
                    if (buffer[2] != 0 || buffer[3] != 0) continue;

                    // Waits for the previous response; if it does not arrive within the timeout,
                    // both sockets are closed.
                    if (!await session.InFlight.WaitAsync(RESPONSE_TIMEOUT_MS, ct)) break;

                    session.Units[transactionId] = buffer[6];
                    buffer[6] = 0;
                    await target.WriteAsync(buffer.AsMemory(0, MBAP_HEADER - 1 + length), ct);
                }
                else
                {
                    // A response with an unknown transaction id is forwarded with the unit id the
                    // server sent.
                    if (session.Units.TryRemove(transactionId, out var unitId))
                        buffer[6] = unitId;

                    await target.WriteAsync(buffer.AsMemory(0, MBAP_HEADER - 1 + length), ct);
                    // Release only when held, so an unsolicited response cannot push a semaphore
                    // with a maximum of 1 past its limit.
                    if (session.InFlight.CurrentCount == 0)
                        session.InFlight.Release();
                }
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        catch (System.IO.IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            // Disposing both ends makes the opposite pump fail its read and exit as well.
            _connections.TryRemove(toServer ? from : to, out _);
            try { from.Dispose(); } catch { }
            try { to.Dispose(); } catch { }
        }
    }

    private static async Task<bool> ReadExactlyOrEofAsync(NetworkStream stream, byte[] buffer, int offset, int count, CancellationToken ct)
    {
        int read = 0;
        while (read < count)
        {
            int r = await stream.ReadAsync(buffer.AsMemory(offset + read, count - read), ct);
            // End of stream, even mid-frame, discards the partial frame.
            if (r == 0) return false;
            read += r;
        }
        return true;
    }

    public void Dispose()
    {
        // Cancel first so the accept loop and pumps stop before the listeners and sockets are torn
        // down.
        _cts.Cancel();
        try { _publicListener?.Stop(); } catch { }
        try { _innerListener?.Stop(); } catch { }
        foreach (var (a, b) in _connections) { try { a.Dispose(); } catch { } try { b.Dispose(); } catch { } }
        _connections.Clear();
        // Later AcceptTcpClientAsync calls fail instead of waiting forever.
        _handover.Writer.TryComplete();
    }
}
