/*
 * Talks to a RoboDK API server over one TCP connection: each public call becomes a request written
 * by RoboDkCodec, a typed reply and, for most calls, a trailing status word. Every call goes
 * through ExchangeAsync, which holds a one-slot semaphore so requests never interleave, applies
 * the response timeout and tracks InSync. Replies are decoded from a receive buffer that keeps
 * unread bytes between calls, through FillAsync and the big-endian integer, double, item and
 * newline-terminated text readers. ConnectAsync must succeed before any call, and HandshakeAsync
 * is the exchange the station expects first.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace dalnebex.Connect.Protocols.RoboDk;

// RoboDK API command names as the station's API server expects them.
internal static class CommandNames {
    public const string GetItem = "G_Item2";
    public const string GetItemName = "G_Name";
    public const string GetJoints = "G_Thetas";
    public const string GetParam = "G_Param";
    public const string SetParam = "S_Param";
    public const string RunProgram = "RunProg";
    public const string Stop = "Stop";
    public const string IsBusy = "IsBusy";
    public const string SetSimulationSpeed = "SimulateSpeed";
    public const string SetRunMode = "S_RunMode";
}

// Texts of the status errors RoboDkCodec.StatusError builds.
internal static class StatusMessages {
    public const string LostConnection = "RoboDK refused the request: no valid license for the API, or the station closed the connection (status 9)";
    public const string CloseRobodk = "Invalid item provided: the item does not exist or was deleted in RoboDK (status 1)";
    public const string StatusPrefix = "RoboDK status ";
    public const string LicenseMarker = "license";
    public const string MinorStatusPrefix = "RoboDK reported status ";
    public const string UnknownStatusPrefix = "RoboDK returned the unknown status ";
    public const string StatusSuffix = ".";
}

// A non-success status returned by the RoboDK API.
internal class RoboDkStatusException : Exception {
    public RoboDkStatusException(int status, string message) : base(message) => Status = status;
    public int Status { get; }
}

// The station refused the API for licensing reasons: reconnecting does not help.
internal sealed class RoboDkLicenseException : RoboDkStatusException {
    /// <summary>
    /// Derives from RoboDkStatusException, so the status catch in ExchangeAsync also treats a
    /// license refusal as a reply read in full and leaves InSync true.
    /// </summary>
    public RoboDkLicenseException(int status, string message) : base(status, message) { }
}

// An item handle as RoboDK hands it out; 0 means "no such item".
internal readonly record struct RoboDkItem(ulong Pointer, int Type = -1) {
    /// <summary>
    /// Only the pointer decides validity; the type plays no part, and a default value (pointer 0,
    /// type -1) is invalid.
    /// </summary>
    public bool IsValid => Pointer != 0;
}

// One TCP connection to the RoboDK API server. Each call writes one request
// (RoboDkCodec), reads its reply and the trailing status. Calls are serialized;
// a call that times out or is canceled mid-reply leaves the stream out of step
// (InSync = false) and the connection must be dropped.
internal sealed class RoboDkClient : IDisposable {
    public const int RunModeSimulate = RoboDkCodec.RunModeSimulate;
    public const int ItemTypeRobot = RoboDkCodec.ItemTypeRobot;
    public const int ItemTypeProgram = RoboDkCodec.ItemTypeProgram;

    /// <summary>
    /// Admits one exchange at a time; ExchangeAsync releases it in its finally block, also when the
    /// request fails or times out.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Reused for every request: ExchangeAsync clears it, lets the codec write the whole request
    /// into it and sends WrittenMemory in a single write.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _request = new(256);
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private int _responseTimeoutMs = 3000;
    private long _requests;
    /// <summary>
    /// Receive buffer: the bytes from _rxStart up to _rxEnd have been received but not yet read.
    /// They survive between exchanges because one stream read can fetch more than the current
    /// reader needs; FillAsync compacts and grows the buffer.
    /// </summary>
    private byte[] _rx = new byte[4096];
    private int _rxStart, _rxEnd;

    /// <summary>
    /// True only between completed exchanges; Dispose and CloseGracefullyAsync clear it, and any
    /// exchange that fails other than with a status error leaves it false.
    /// </summary>
    public bool InSync { get; private set; }
    public long RequestCount => Interlocked.Read(ref _requests);
    /// <summary>
    /// Set by CheckStatusAsync whenever the status is 2, possibly to null when that status carries
    /// no text; other statuses leave it unchanged.
    /// </summary>
    public string? LastWarning { get; private set; }

    public async Task ConnectAsync(string host, int port, int connectTimeoutMs, int responseTimeoutMs, CancellationToken ct) {
        // Clamped to at least 1 ms, because CancelAfter in ExchangeAsync throws on most negative
        // values and treats -1 as no timeout.
        _responseTimeoutMs = Math.Max(1, responseTimeoutMs);
        var tcp = new TcpClient { NoDelay = true };
        try {
            // The linked source lets both the connect timeout and the caller's token cancel the
            // attempt; the catches below tell them apart by checking whether the caller's token
            // was canceled.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Math.Max(1, connectTimeoutMs));
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            tcp.Dispose();
            // Only a timeout lands here; a caller cancellation goes to the general catch, which
            // disposes the socket and rethrows it unchanged.
            throw new TimeoutException($"RoboDK {host}:{port} did not accept the connection within {connectTimeoutMs} ms.");
        } catch {
            tcp.Dispose();
            throw;
        }
        _tcp = tcp;
        _stream = tcp.GetStream();
        // The fields are assigned only after the connect succeeds, so a failed attempt leaves the
        // client's earlier fields as they were.
        InSync = true;
    }

    // CMD_START + modes; the station answers READY.
    public Task HandshakeAsync(CancellationToken ct) => ExchangeAsync(RoboDkCodec.Handshake, async c => {
        // The handshake reply is one text line, compared ordinally with HandshakeReady; no status
        // word follows it (checkStatus false).
        var reply = await ReadLineAsync(c).ConfigureAwait(false);
        if (!string.Equals(reply, RoboDkCodec.HandshakeReady, StringComparison.Ordinal))
            throw new IOException($"RoboDK handshake failed: expected {RoboDkCodec.HandshakeReady}, got '{reply}'.");
        return true;
    }, checkStatus: false, ct);

    public Task SetRunModeAsync(int runMode, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.SetRunMode(b, runMode), _ => Task.FromResult(true), true, ct);

    public Task<RoboDkItem> GetItemAsync(string name, int itemType, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.GetItem(b, name, itemType), ReadItemAsync, true, ct);

    public Task<string> GetNameAsync(ulong item, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.GetName(b, item), ReadLineAsync, true, ct);

    // Reads the joint values into target; returns how many the robot reported.
    public Task<int> GetJointsAsync(ulong robot, double[] target, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.GetJoints(b, robot), async c => {
            int count = await ReadIntAsync(c).ConfigureAwait(false);
            // Rejects a negative or implausibly large count before the loop, since the count
            // decides how many doubles are consumed from the stream.
            if (count < 0 || count > 4096) throw new IOException($"RoboDK sent an invalid joint count {count}.");
            for (int i = 0; i < count; i++) {
                double value = await ReadDoubleAsync(c).ConfigureAwait(false);
                // Every reported value is read even when target is shorter, so the stream stays in
                // step. For example, a count of 7 with a 6-slot target stores six values, drops
                // the seventh and returns 7.
                if (i < target.Length) target[i] = value;
            }
            return count;
        }, true, ct);

    // The station parameter's text, or null when RoboDK does not know it.
    public Task<string?> GetParamAsync(string name, CancellationToken ct) =>
        ExchangeAsync<string?>(b => RoboDkCodec.GetParam(b, name), async c => {
            var value = await ReadLineAsync(c).ConfigureAwait(false);
            // An unknown parameter is recognised by its reply prefix and mapped to null; this
            // exchange reads no status word afterwards.
            return value.StartsWith(RoboDkCodec.UnknownParamPrefix, StringComparison.Ordinal) ? null : value;
        }, false, ct);

    public Task SetParamAsync(string name, string value, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.SetParam(b, name, value), _ => Task.FromResult(true), true, ct);

    public Task SetSimulationSpeedAsync(double speed, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.SetSimulationSpeed(b, speed), _ => Task.FromResult(true), true, ct);

    // Starts the program; returns RoboDK's program status (negative on failure).
    public Task<int> RunProgramAsync(ulong program, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.RunProgram(b, program), ReadIntAsync, true, ct);

    public Task StopAsync(ulong item, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.Stop(b, item), _ => Task.FromResult(true), true, ct);

    public Task<bool> IsBusyAsync(ulong item, CancellationToken ct) =>
        ExchangeAsync(b => RoboDkCodec.IsBusy(b, item), async c => await ReadIntAsync(c).ConfigureAwait(false) > 0, true, ct);

    // Half-closes the connection and waits (bounded) for the station to close its side.
    public async Task CloseGracefullyAsync(int timeoutMs) {
        var tcp = _tcp;
        var stream = _stream;
        if (tcp is null || stream is null) return;
        try {
            // Half-close: the station sees end of input while this side can still read what it
            // sends before closing.
            tcp.Client.Shutdown(SocketShutdown.Send);
            using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
            var sink = new byte[256];
            // Drains and discards whatever arrives, bypassing _rx, until the station closes (a
            // read returns 0) or the timeout cancels the read.
            while (await stream.ReadAsync(sink, cts.Token).ConfigureAwait(false) > 0) { }
        } catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException) {
            // The station did not close in time; Dispose drops the connection.
        }
        // Reached after a clean close and after a swallowed error; the socket stays open until
        // Dispose.
        InSync = false;
    }

    public void Dispose() {
        InSync = false;
        _stream?.Dispose();
        _tcp?.Dispose();
        // Nulling the fields makes later exchanges fail with "not connected" instead of touching a
        // disposed stream.
        _stream = null;
        _tcp = null;
    }

    private async Task<T> ExchangeAsync<T>(Action<IBufferWriter<byte>> write, Func<CancellationToken, Task<T>> read,
        bool checkStatus, CancellationToken ct) {
        // Waiting for the gate honours only the caller's token; the response timeout starts once
        // the gate is taken, so time spent queued does not count against it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try {
            var stream = _stream ?? throw new InvalidOperationException("RoboDK client is not connected.");
            if (!InSync) throw new IOException("RoboDK connection is out of step after an interrupted request.");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_responseTimeoutMs);
            // Cleared before anything is written. If the write, the reply read or the status read
            // throws, the flag stays false and every later exchange fails until the connection is
            // replaced.
            InSync = false;
            try {
                _request.Clear();
                write(_request);
                await stream.WriteAsync(_request.WrittenMemory, cts.Token).ConfigureAwait(false);
                // Counted once the request is on the wire, so requests that later time out are
                // included.
                Interlocked.Increment(ref _requests);
                T result = await read(cts.Token).ConfigureAwait(false);
                // The status word follows the typed reply on the stream, so it can only be read
                // after the reply.
                if (checkStatus) await CheckStatusAsync(cts.Token).ConfigureAwait(false);
                InSync = true;
                return result;
            } catch (RoboDkStatusException) {
                // The status (and its message) was read whole: the stream is still in step.
                InSync = true;
                throw;
            } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                // Only the response timeout reaches this catch; a caller cancellation propagates
                // as OperationCanceledException. In both cases InSync stays false, because part of
                // the reply may still be in flight.
                throw new TimeoutException($"RoboDK did not answer within {_responseTimeoutMs} ms.");
            }
        } finally {
            _gate.Release();
        }
    }

    private async Task CheckStatusAsync(CancellationToken ct) {
        int status = await ReadIntAsync(ct).ConfigureAwait(false);
        // Whether a text line follows the status integer is decided by
        // RoboDkCodec.StatusHasMessage. That line is consumed even when no error follows, so the
        // stream stays aligned.
        string? message = RoboDkCodec.StatusHasMessage(status) ? await ReadLineAsync(ct).ConfigureAwait(false) : null;
        if (status == 2) LastWarning = message;
        // A null result means the status is no error and the exchange completes; otherwise the
        // exception is thrown only after the whole status has been read.
        var error = RoboDkCodec.StatusError(status, message);
        if (error is not null) throw error;
    }

    private async Task<RoboDkItem> ReadItemAsync(CancellationToken ct) {
        // Item reply layout: an 8-byte big-endian pointer followed by a 4-byte big-endian type, 12
        // bytes in all.
        await FillAsync(12, ct).ConfigureAwait(false);
        ulong pointer = BinaryPrimitives.ReadUInt64BigEndian(_rx.AsSpan(_rxStart, 8));
        int type = BinaryPrimitives.ReadInt32BigEndian(_rx.AsSpan(_rxStart + 8, 4));
        _rxStart += 12;
        return new RoboDkItem(pointer, type);
    }

    private async Task<int> ReadIntAsync(CancellationToken ct) {
        await FillAsync(4, ct).ConfigureAwait(false);
        int value = BinaryPrimitives.ReadInt32BigEndian(_rx.AsSpan(_rxStart, 4));
        _rxStart += 4;
        return value;
    }

    private async Task<double> ReadDoubleAsync(CancellationToken ct) {
        await FillAsync(8, ct).ConfigureAwait(false);
        double value = BinaryPrimitives.ReadDoubleBigEndian(_rx.AsSpan(_rxStart, 8));
        _rxStart += 8;
        return value;
    }

    private async Task<string> ReadLineAsync(CancellationToken ct) {
        while (true) {
            // Scans only the unread window for a newline byte.
            int nl = Array.IndexOf(_rx, (byte)0x0a, _rxStart, _rxEnd - _rxStart);
            if (nl >= 0) {
                // Decodes the line as UTF-8 without its newline; _rxStart then moves past the
                // newline.
                var line = Encoding.UTF8.GetString(_rx, _rxStart, nl - _rxStart);
                _rxStart = nl + 1;
                return line;
            }
            // Asks for one byte more than is buffered, so each pass waits for at least one new
            // byte. The scan restarts from _rxStart, which FillAsync may have moved to 0.
            await FillAsync(_rxEnd - _rxStart + 1, ct).ConfigureAwait(false);
        }
    }

    // Ensures at least count unread bytes are buffered.
    private async Task FillAsync(int count, CancellationToken ct) {
        if (_rxEnd - _rxStart >= count) return;
        if (_rxStart > 0) {
            // Moves the unread bytes to the front. For example, _rxStart 4090 and _rxEnd 4094
            // become 0 and 4, which frees the tail for new reads.
            Buffer.BlockCopy(_rx, _rxStart, _rx, 0, _rxEnd - _rxStart);
            _rxEnd -= _rxStart;
            _rxStart = 0;
        }
        // Grows the buffer so count bytes fit, at least doubling it: a 4096-byte buffer asked for
        // 5000 grows to 8192.
        if (count > _rx.Length) Array.Resize(ref _rx, Math.Max(count, _rx.Length * 2));
        var stream = _stream ?? throw new InvalidOperationException("RoboDK client is not connected.");
        while (_rxEnd < count) {
            if (_rxEnd == _rx.Length) Array.Resize(ref _rx, _rx.Length * 2);
            // A read may return more than count needs; the surplus stays between _rxStart and
            // _rxEnd for the next reader.
            int n = await stream.ReadAsync(_rx.AsMemory(_rxEnd), ct).ConfigureAwait(false);
            // A read of 0 bytes means the station closed its side, so the missing bytes can never
            // arrive.
            if (n == 0) throw new IOException("RoboDK closed the connection.");
            _rxEnd += n;
        }
    }
}
