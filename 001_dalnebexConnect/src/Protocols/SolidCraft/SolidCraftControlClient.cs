/*
 * Drives a local SolidCraft instance through its control port on loopback, exchanging
 * newline-terminated JSON. The login token comes from a token reader, by default the port's
 * discovery file in the control folder. ConnectAsync opens the socket, resets the per-connection
 * counters and proves the token with an inspect request. ExecuteAsync stamps each request with the
 * next id, writes it and reads lines through a shared receive buffer until the answer with that id
 * arrives, turning error answers into auth or command exceptions. Timeouts and I/O failures close
 * the connection, so ConnectAsync has to run again before further commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Protocols.SolidCraft
{
    /// <summary>SolidCraft refused the login token of the control channel.</summary>
    internal sealed class SolidCraftAuthException : Exception
    {
        public SolidCraftAuthException(string message) : base(message) { }
    }

    /// <summary>A control command failed: SolidCraft answered with an error, an unreadable answer, or not at all.</summary>
    internal sealed class SolidCraftCommandException : Exception
    {
        public string Method { get; }
        /// <summary>
        /// Null when the error answer carried no string code, and for failures that are not error
        /// answers.
        /// </summary>
        public string? Code { get; }

        public SolidCraftCommandException(string method, string? code, string message, Exception? inner = null)
            : base(message, inner)
        {
            Method = method;
            Code = code;
        }
    }

    /// <summary>
    /// Client of SolidCraft's local control channel: newline-delimited JSON over TCP on the control port.
    /// A request is <c>{"id","method","token","params"}</c>; the answer carries the same id and either
    /// <c>result</c> or <c>error {code, message}</c>. Lines without a matching id are events and are skipped.
    /// </summary>
    internal sealed class SolidCraftControlClient : IDisposable
    {
        /// <summary>
        /// Caps one answer line at 256 MiB, so a peer that never sends a newline cannot make
        /// ReadLineAsync grow its line buffer without bound.
        /// </summary>
        internal const int MaxLineBytes = 256 * 1024 * 1024;
        internal const string MethodInspect = "inspect";
        internal const string MethodExport = "export.3mf";
        internal const string ErrorUnauthorized = "unauthorized";

        /// <summary>Outcome of a plain port probe.</summary>
        internal enum PortProbe { Reachable, Closed, Timeout }

        /// <summary>
        /// Maps a port to its token; a null delegate passed to the constructor falls back to
        /// ReadTokenFile.
        /// </summary>
        private readonly Func<int, string?> _tokenReader;
        /// <summary>
        /// Request counts per method name, touched only under _gate; RequestsByMethod hands out a
        /// copy.
        /// </summary>
        private readonly Dictionary<string, int> _byMethod = new(StringComparer.Ordinal);
        private readonly object _gate = new();
        /// <summary>
        /// 64 KiB receive buffer. The bytes from _start to _end have been read from the socket but
        /// not yet consumed, and they can hold the beginning of the next line after an answer.
        /// </summary>
        private readonly byte[] _rx = new byte[65536];
        private int _start, _end;
        private TcpClient? _tcp;
        private NetworkStream? _stream;
        private string? _token;
        /// <summary>
        /// Last request id; ConnectAsync resets it to 0, so the first request of each connection
        /// gets id 1.
        /// </summary>
        private long _id;
        private long _requests;
        private int _timeoutMs = 5000;

        public SolidCraftControlClient(Func<int, string?>? tokenReader)
        {
            _tokenReader = tokenReader ?? ReadTokenFile;
        }

        public bool IsConnected => _tcp?.Connected == true && _stream is not null;

        /// <summary>The token the open connection logged in with; null while disconnected.</summary>
        public string? ConnectedToken => IsConnected ? _token : null;

        public long RequestCount => Interlocked.Read(ref _requests);

        public IReadOnlyDictionary<string, int> RequestsByMethod
        {
            get { lock (_gate) return new Dictionary<string, int>(_byMethod, StringComparer.Ordinal); }
        }

        /// <summary>The control folder where a listening SolidCraft writes <c>{port}.json</c> with its token.</summary>
        public static string ControlFolder() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SolidCraftProtocol.ApplicationFolder, SolidCraftProtocol.ControlFolderName);

        /// <summary>The login token of the instance on <paramref name="port"/>, or null when none is announced.</summary>
        public static string? ReadTokenFile(int port)
        {
            try
            {
                // The invariant culture keeps the port as plain digits: port 4711 gives "4711"
                // followed by DiscoveryFileSuffix.
                var file = Path.Combine(ControlFolder(),
                    port.ToString(System.Globalization.CultureInfo.InvariantCulture) + SolidCraftProtocol.DiscoveryFileSuffix);
                if (!File.Exists(file)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                // Only a string token counts; a root that is not an object, a missing token or a
                // non-string token yields null.
                return doc.RootElement.ValueKind == JsonValueKind.Object
                       && doc.RootElement.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String
                    ? token.GetString()
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Read, access and parse failures all mean that no token is announced; other
                // exceptions propagate.
                return null;
            }
        }

        /// <summary>Whether something accepts TCP connections on the loopback port.</summary>
        public static async Task<PortProbe> ProbePortAsync(int port, int timeoutMs, CancellationToken ct)
        {
            using var tcp = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Timeouts shorter than 50 ms are raised to 50 ms.
            timeout.CancelAfter(Math.Max(50, timeoutMs));
            try
            {
                await tcp.ConnectAsync(System.Net.IPAddress.Loopback, port, timeout.Token).ConfigureAwait(false);
                return PortProbe.Reachable;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the probe's own timeout ends up here; cancellation by the caller
                // propagates.
                return PortProbe.Timeout;
            }
            catch (SocketException)
            {
                // A refused connection reports Closed; the probe socket is disposed on every path
                // by its using declaration.
                return PortProbe.Closed;
            }
        }

        /// <summary>Opens the control connection and logs in; a refused token raises <see cref="SolidCraftAuthException"/>.</summary>
        public async Task ConnectAsync(int port, int connectTimeoutMs, int responseTimeoutMs, CancellationToken ct)
        {
            // Any earlier connection is dropped first, so a failed connect leaves the client
            // disconnected.
            Close();
            var token = _tokenReader(port);
            // A missing or blank token fails as an auth error before any network traffic.
            if (string.IsNullOrWhiteSpace(token))
                throw new SolidCraftAuthException($"SolidCraft announces no login token for port {port}.");
            _timeoutMs = Math.Max(50, responseTimeoutMs);
            var tcp = new TcpClient { NoDelay = true };
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(Math.Max(50, connectTimeoutMs));
                try
                {
                    await tcp.ConnectAsync(System.Net.IPAddress.Loopback, port, timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    tcp.Dispose();
                    throw new TimeoutException($"SolidCraft port {port} did not accept the connection in time.");
                }
                catch
                {
                    tcp.Dispose();
                    throw;
                }
            }
            _tcp = tcp;
            _stream = tcp.GetStream();
            // Per-connection state starts over: buffered bytes, request ids and both counters, so
            // the counts cover only this connection, including its login request.
            _start = _end = 0;
            _id = 0;
            _token = token;
            lock (_gate) _byMethod.Clear();
            Interlocked.Exchange(ref _requests, 0);
            try
            {
                // The first request proves the token; SolidCraft answers "unauthorized" to a wrong one.
                await InspectAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Any failure of the login request, including a refused token, closes the socket
                // before the exception is rethrown.
                Close();
                throw;
            }
        }

        /// <summary>The open document: name, path, revision, redo counter and its bodies.</summary>
        public Task<JsonElement> InspectAsync(CancellationToken ct) => ExecuteAsync(MethodInspect, new JsonObject(), ct);

        /// <summary>One body as 3MF bytes.</summary>
        public async Task<byte[]> ExportBodyAsync(string uuid, CancellationToken ct)
        {
            var result = await ExecuteAsync(MethodExport, new JsonObject { ["uuid"] = uuid }, ct).ConfigureAwait(false);
            try
            {
                // A missing property throws KeyNotFoundException, a non-string value
                // InvalidOperationException and bad base64 FormatException; all three become a
                // command exception for the export.
                return result.GetProperty("data").GetBytesFromBase64();
            }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new SolidCraftCommandException(MethodExport, null, "SolidCraft answered the export without 3MF data.", ex);
            }
        }

        /// <summary>Sends one command and waits for its answer.</summary>
        public async Task<JsonElement> ExecuteAsync(string method, JsonObject parameters, CancellationToken ct)
        {
            var stream = _stream ?? throw new SolidCraftCommandException(method, null, "SolidCraft is not connected.");
            // The id and both counters advance before the write, so a request that later fails or
            // times out is still counted.
            var id = ++_id;
            Interlocked.Increment(ref _requests);
            lock (_gate) _byMethod[method] = _byMethod.TryGetValue(method, out var n) ? n + 1 : 1;
            // The parameters are deep-cloned because a JsonNode can have only one parent;
            // attaching the caller's object directly would tie it to this request.
            var request = new JsonObject
            {
                ["id"] = id, ["method"] = method, ["token"] = _token, ["params"] = parameters.DeepClone()
            };
            // The trailing newline ends the request line, matching the line framing of the
            // answers.
            var bytes = Encoding.UTF8.GetBytes(request.ToJsonString() + "\n");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One timeout covers the write and every line read up to the matching answer,
            // including skipped event lines.
            timeout.CancelAfter(_timeoutMs);
            try
            {
                await stream.WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
                while (true)
                {
                    var line = await ReadLineAsync(stream, timeout.Token).ConfigureAwait(false);
                    JsonDocument doc;
                    try { doc = JsonDocument.Parse(line); }
                    catch (JsonException e)
                    {
                        // An unreadable line fails only this command; the connection stays open.
                        throw new SolidCraftCommandException(method, null, "SolidCraft sent unreadable JSON: " + e.Message);
                    }
                    using (doc)
                    {
                        var root = doc.RootElement;
                        // A line counts as the answer only when it is a JSON object whose integer
                        // id equals this request's id.
                        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out var answerId)
                            || !answerId.TryGetInt64(out var number) || number != id)
                            continue; // an event or a late answer of an abandoned command
                        if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
                        {
                            var code = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out var c)
                                       && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                            // The message falls back to the error's raw JSON: an error given as
                            // the string "boom" yields the text "boom" including its quotes.
                            var message = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var m)
                                          && m.ValueKind == JsonValueKind.String ? m.GetString() : error.GetRawText();
                            // The unauthorized code is matched ignoring case and raised as an auth
                            // error instead of a command error.
                            if (string.Equals(code, ErrorUnauthorized, StringComparison.OrdinalIgnoreCase))
                                throw new SolidCraftAuthException(message ?? "SolidCraft refused the login token.");
                            throw new SolidCraftCommandException(method, code, message ?? $"SolidCraft refused '{method}'.");
                        }
                        // Clone is needed because doc is disposed when the using block ends; the
                        // cloned element stays valid after that. A missing result is a command
                        // error.
                        return root.TryGetProperty("result", out var result)
                            ? result.Clone()
                            : throw new SolidCraftCommandException(method, null, $"SolidCraft answered '{method}' without a result.");
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // After a timeout the connection is closed, so later commands fail with "not
                // connected" until ConnectAsync runs again; cancellation by the caller's own token
                // passes through unchanged.
                Close();
                throw new TimeoutException($"SolidCraft did not answer '{method}' within {_timeoutMs} ms.");
            }
            catch (IOException)
            {
                // I/O failures, including the peer closing or the line limit, also drop the
                // connection.
                Close();
                throw;
            }
        }

        private async Task<byte[]> ReadLineAsync(NetworkStream stream, CancellationToken ct)
        {
            using var line = new MemoryStream();
            while (true)
            {
                // Refills only when every buffered byte has been consumed, always reading into the
                // buffer from offset 0.
                if (_start == _end)
                {
                    _start = 0;
                    _end = await stream.ReadAsync(_rx, ct).ConfigureAwait(false);
                    if (_end == 0) throw new IOException("SolidCraft closed the control connection.");
                }
                var eol = Array.IndexOf(_rx, (byte)'\n', _start, _end - _start);
                // Copies up to the newline, or all buffered bytes when none is present; a 100 KiB
                // line therefore spans at least two refills.
                var chunk = (eol < 0 ? _end : eol) - _start;
                // The limit is checked before each copy, so the accumulated line never exceeds
                // MaxLineBytes.
                if (line.Length + chunk > MaxLineBytes)
                    throw new IOException("SolidCraft control answer exceeds the line limit.");
                line.Write(_rx, _start, chunk);
                _start += chunk;
                if (eol >= 0)
                {
                    // Skips the newline. The returned bytes exclude it, and any bytes after it
                    // stay buffered for the next call.
                    _start++;
                    return line.ToArray();
                }
            }
        }

        public void Close()
        {
            _stream?.Dispose();
            _tcp?.Dispose();
            _stream = null;
            _tcp = null;
            // Clearing the token also makes ConnectedToken null; _id is left as is until the next
            // ConnectAsync resets it.
            _token = null;
            _start = _end = 0;
        }

        public void Dispose() => Close();
    }
}
