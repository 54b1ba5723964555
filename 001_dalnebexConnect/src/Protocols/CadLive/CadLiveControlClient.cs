/*
 * Opens a TCP connection to a CADLive host and exchanges newline-terminated JSON messages, each
 * carrying a token. ConnectAsync must run first. It resolves the token, connects under a timeout,
 * and resets the receive buffer and the request counter. RequestAsync then writes one request line
 * and reads lines through ReadLineAsync, skipping events and mismatched ids, until the matching
 * response gives a result or an error. The receive window (_rx, _start, _end) persists across
 * calls, so bytes read past one line stay buffered for the next.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.CadLive;

/// <summary>
/// TCP client for the official CADLive plugin JSON-lines API.
/// </summary>
internal sealed class CadLiveControlClient : IDisposable
{
	/// <summary>
	/// Default cap on one response line, 64 MiB.
	/// </summary>
	internal const int MaxLineBytes = 64 * 1024 * 1024;

	private readonly string _host;
	private readonly string? _suppliedToken;
	private readonly Func<int, string?> _tokenReader;
	private readonly int _maxLineBytes;
	private readonly Func<TcpClient, string, int, CancellationToken, ValueTask> _connect;
	/// <summary>
	/// Bytes from _start up to _end have been read from the socket but not yet copied into a line.
	/// </summary>
	private readonly byte[] _rx = new byte[65536];
	private int _start, _end;
	private TcpClient? _tcp;
	private NetworkStream? _stream;
	private string? _token;
	/// <summary>
	/// Incremented before each send, so ids run r1, r2 and so on after every connect.
	/// </summary>
	private long _id;
	private int _timeoutMs;

	public CadLiveControlClient(string host, string? token = null,
		Func<int, string?>? tokenReader = null,
		int maxLineBytes = MaxLineBytes,
		Func<TcpClient, string, int, CancellationToken, ValueTask>? connect = null)
	{
		_host = host;
		_suppliedToken = token;
		// Without a reader, the token comes from the per-port token file.
		_tokenReader = tokenReader ?? ReadTokenFile;
		if (maxLineBytes <= 0)
			throw new ArgumentOutOfRangeException(nameof(maxLineBytes));
		_maxLineBytes = maxLineBytes;
		// The connect step can be replaced; the default calls TcpClient.ConnectAsync.
		_connect = connect ?? ((tcp, address, port, ct) => tcp.ConnectAsync(address, port, ct));
	}

	public bool IsConnected => _tcp?.Connected == true && _stream is not null;
	internal int LargestLineBufferCapacity { get; private set; }
	internal int LastResponseLineBytes { get; private set; }
	internal static bool IsLocalHost(string host) =>
		string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
		(System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip));

	public static string TokenPath(int port) => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"CADLive", ".dalnebex", $"{port}.tok");

	public static string? ReadTokenFile(int port)
	{
		// A missing or unreadable file gives null, which ConnectAsync turns into a not-authorized
		// error.
		try { return File.Exists(TokenPath(port)) ? File.ReadAllText(TokenPath(port)).Trim() : null; }
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}

	public async Task ConnectAsync(int port, int connectTimeoutMs, int responseTimeoutMs, CancellationToken ct)
	{
		Close();
		// A remote host with no supplied token gets none, so it fails the next check.
		_token = _suppliedToken ?? (IsLocalHost(_host) ? _tokenReader(port) : null);
		if (string.IsNullOrWhiteSpace(_token))
			throw new CadLiveException(CadLiveMap.ErrorNotAuthorized,
				"The control.json token sidecar is missing or unreadable in the same logged-in Windows session.");
		// Response timeouts below 50 ms are raised to 50.
		_timeoutMs = Math.Max(50, responseTimeoutMs);
		var tcp = new TcpClient { NoDelay = true };
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		try
		{
			timeout.CancelAfter(Math.Max(50, connectTimeoutMs));
			await _connect(tcp, _host, port, timeout.Token).ConfigureAwait(false);
		}
		catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
		{
			tcp.Dispose(); _token = null;
			// Cancellation by the caller propagates as is; a connect timeout or socket failure
			// becomes an unavailable error.
			ct.ThrowIfCancellationRequested();
			throw new CadLiveException(CadLiveMap.ErrorUnavailable,
				"CADLive's documented default control port (7331) is not listening.");
		}
		_tcp = tcp; _stream = tcp.GetStream(); _start = _end = 0; _id = 0;
	}

	public async Task<JsonElement> RequestAsync(string method, JsonObject parameters, CancellationToken ct)
	{
		if (_stream is null) throw new InvalidOperationException("not connected");
		_id++;
		var req = new JsonObject { ["id"] = $"r{_id}", ["method"] = method, ["token"] = _token,
			["params"] = parameters };
		var bytes = System.Text.Encoding.UTF8.GetBytes(req.ToJsonString() + "\n");
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(_timeoutMs);
		try
		{
			await _stream.WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
			while (true)
			{
				// Every correlated command receives its response before the
				// next request is sent, so any non-matching complete line is
				// an unsolicited event.
				var line = await ReadLineAsync(timeout.Token).ConfigureAwait(false);
				JsonDocument doc;
				try { doc = JsonDocument.Parse(line); }
				catch (JsonException e) { throw new CadLiveException(CadLiveMap.ErrorParse, "malformed response JSON: " + e.Message); }
				using (doc)
				{
					if (doc.RootElement.ValueKind != JsonValueKind.Object ||
						!doc.RootElement.TryGetProperty("id", out var resId))
						continue; // an event.
					// Numeric ids are compared with the counter, and string ids with "r" plus the
					// counter. Ids of other kinds, or numbers that don't fit a long, are taken as
					// a match.
					if (resId.ValueKind == JsonValueKind.Number && resId.TryGetInt64(out var n) && n != _id)
						continue;
					if (resId.ValueKind == JsonValueKind.String && resId.GetString() != $"r{_id}")
						continue; // a stale response from a timed-out command.
					if (doc.RootElement.TryGetProperty("error", out var err))
					{
						var code = err.TryGetProperty("code", out var c) ? c.GetString() : null;
						var det = err.TryGetProperty("message", out var m) ? m.GetString() : null;
						// An error with no code is reported as invalid-argument.
						throw new CadLiveException(string.IsNullOrEmpty(code) ? CadLiveMap.ErrorInvalidArgument : code,
							det ?? "CADLive rejected the command.");
					}
					// Clone keeps the result usable after the document is disposed.
					return doc.RootElement.TryGetProperty("result", out var res) ? res.Clone()
						: throw new CadLiveException(CadLiveMap.ErrorParse, "CADLive response has no result.");
				}
			}
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{ throw new CadLiveException(CadLiveMap.ErrorTimeout, "Timed out waiting for CADLive's control response."); }
		catch (IOException) { throw new CadLiveException(CadLiveMap.ErrorRuntime, "CADLive closed the control connection."); }
	}

	// Reads one newline-terminated frame. The line buffer grows by doubling
	// from 256 bytes and is capped at the frame limit.
	private async Task<byte[]> ReadLineAsync(CancellationToken ct)
	{
		using var line = new MemoryStream();
		while (true)
		{
			if (_start == _end)
			{
				_start = 0;
				_end = await _stream!.ReadAsync(_rx, ct).ConfigureAwait(false);
				// Zero bytes means the peer closed; RequestAsync maps this IOException to a
				// runtime error.
				if (_end == 0) throw new IOException();
			}
			int eol = Array.IndexOf(_rx, (byte)'\n', _start, _end - _start);
			// Chunk counts the bytes before the newline, or every remaining byte when there is
			// none.
			int chunk = (eol < 0 ? _end : eol) - _start;
			// The check runs before growth, so a line of exactly _maxLineBytes passes and one byte
			// more fails.
			if (line.Length + chunk > _maxLineBytes)
				throw new CadLiveException(CadLiveMap.ErrorTooLarge,
					"CADLive control response exceeded its bounded line buffer.");
			int projected = checked((int)line.Length + chunk);
			if (projected > line.Capacity)
			{
				// Example: capacity 0 and projected 10 give 256; capacity 256 and projected 300
				// give 512; never above _maxLineBytes.
				line.Capacity = (int)Math.Min(_maxLineBytes,
					Math.Max((long)projected, Math.Max(256L, (long)line.Capacity * 2)));
			}
			LargestLineBufferCapacity = Math.Max(LargestLineBufferCapacity, line.Capacity);
			line.Write(_rx, _start, chunk);
			_start += chunk;
			// Steps past the newline, which is left out of the returned bytes.
			if (eol >= 0) { _start++; LastResponseLineBytes = (int)line.Length; return line.ToArray(); }
		}
	}

	/// <summary>
	/// After this, RequestAsync throws until ConnectAsync runs again.
	/// </summary>
	public void Close() { _stream?.Dispose(); _tcp?.Dispose(); _stream = null; _tcp = null; _token = null; _start = _end = 0; }
	public void Dispose() => Close();
}
