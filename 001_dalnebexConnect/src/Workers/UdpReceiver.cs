/*
 * Validates the port, bind address and optional multicast group in the constructor, then Start
 * opens a socket and runs ReceiveLoopAsync on the thread pool. One 64 KiB buffer and one
 * SocketAddress are reused for every datagram, so the span and sender given to the handler are
 * valid only during that call. Received and LastSender can be read from other threads through
 * Interlocked and a volatile field. DisposeAsync cancels the loop, closes the socket and waits
 * briefly for the loop to finish. A second Start while a socket is held throws.
 */
using System.Net;
using System.Net.Sockets;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Binds one UDP endpoint, optionally joins an IPv4/IPv6 multicast group, and delivers datagrams to
/// a callback. The socket is bound exactly as configured, including the configured port.
/// </summary>
internal sealed class UdpReceiver : IAsyncDisposable {
	/// <summary>
	/// Large enough for any payload a 16-bit UDP length field allows, so one buffer serves every
	/// receive.
	/// </summary>
	private const int MaxDatagram = 65536;
	private readonly IPAddress _bind;
	private readonly int _port;
	private readonly byte[] _buffer = new byte[MaxDatagram];
	private readonly IPAddress? _group;
	private readonly IPAddress? _multicastInterface;
	private Socket? _socket;
	private CancellationTokenSource? _cts;
	private Task? _task;
	private long _received;
	private SocketAddress? _lastSenderAddress;
	/// <summary>
	/// Written by the receive loop and read through LastSender from other threads, hence volatile.
	/// </summary>
	private volatile string? _lastSender;

	/// <summary>Called once per datagram, on the receive loop.</summary>
	public delegate void DatagramHandler(ReadOnlySpan<byte> datagram, SocketAddress sender);

	public UdpReceiver(string bindAddress, int port, string? multicastGroup = null, string? multicastInterface = null) {
		if (port is < 1 or > 65535) {
			throw new ArgumentOutOfRangeException(nameof(port), $"UDP port must be 1..65535, not {port}.");
		}
		_port = port;
		_bind = ListenerBinding.Apply(ParseBindAddress(bindAddress));
		if (!string.IsNullOrWhiteSpace(multicastGroup)) {
			if (!IPAddress.TryParse(multicastGroup.Trim(), out IPAddress? group)) {
				throw new ArgumentException($"UDP multicast group is not an IP address: '{multicastGroup}'.", nameof(multicastGroup));
			}
			_group = group;
			// Membership is joined with IPv6MulticastOption(group) and no interface index, so a
			// configured interface could not be honoured; rejecting it stops the setting from
			// being silently ignored.
			if (group.AddressFamily == AddressFamily.InterNetworkV6 && !string.IsNullOrWhiteSpace(multicastInterface)) {
				throw new ArgumentException(
					$"IPv6 multicast group '{group}' does not accept MulticastInterface '{multicastInterface}'. " +
					"IPv6 membership is joined on the default interface (InterfaceIndex 0); use the group's link-local scope instead.",
					nameof(multicastInterface));
			}
			// Parsed with ParseBindAddress, so "any" or "any6" are accepted here too.
			_multicastInterface = string.IsNullOrWhiteSpace(multicastInterface) ? null : ParseBindAddress(multicastInterface);
		}
	}

	public long Received => Interlocked.Read(ref _received);
	public string? LastSender => _lastSender;
	/// <summary>
	/// Turns false once the loop exits after a fault, even though the socket stays bound.
	/// </summary>
	public bool IsListening => _socket?.IsBound == true && _task is { IsCompleted: false };
	public string Endpoint => _group is null
		? $"{_bind}:{_port}"
		: $"{_group}:{_port}";

	internal bool ReuseAddress => _group is not null;

	internal IPEndPoint BindEndpoint => new(_group is null
		? _bind
		: ListenerBinding.Apply(_group.AddressFamily == AddressFamily.InterNetworkV6
			? IPAddress.IPv6Any
			: IPAddress.Any), _port);

	internal MulticastOption? IPv4Membership => _group?.AddressFamily == AddressFamily.InterNetwork
		? _multicastInterface is null
			? new MulticastOption(_group)
			: new MulticastOption(_group, _multicastInterface)
		: null;

	public static IPAddress ParseBindAddress(string? text) {
		string value = (text ?? "0.0.0.0").Trim();
		if (value.Length == 0 || value == "any") {
			return IPAddress.Any;
		}
		if (value == "any6") {
			return IPAddress.IPv6Any;
		}
		if (IPAddress.TryParse(value, out IPAddress? address)) {
			return address;
		}
		throw new ArgumentException($"Invalid UDP BindAddress '{text}' (expected an IP address, 'any' or 'any6').");
	}

	public void Start(DatagramHandler onDatagram, Action<Exception> onFault) {
		if (_socket is not null) {
			throw new InvalidOperationException("UDP receiver already started");
		}
		// The family follows the group when one is set, so an IPv6 group gets an IPv6 socket
		// whatever the bind address is.
		AddressFamily family = _group?.AddressFamily ?? _bind.AddressFamily;
		Socket socket = new(family, SocketType.Dgram, ProtocolType.Udp);
		_socket = socket;
		try {
			if (_group is not null) {
				// Set before Bind, since the option only affects a later bind.
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, ReuseAddress);
				socket.Bind(BindEndpoint);
				if (family == AddressFamily.InterNetworkV6) {
					socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(_group));
				}
				else {
					socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, IPv4Membership!);
				}
			}
			else {
				if (OperatingSystem.IsWindows()) {
					try {
						// Must also precede Bind; if the platform refuses it, binding proceeds
						// without it.
						socket.ExclusiveAddressUse = true;
					}
					catch (SocketException) {
					}
				}
				socket.Bind(BindEndpoint);
			}
		}
		catch (SocketException ex) {
			// Both error codes are reported as a port conflict; any other error gives the generic
			// message.
			bool inUse = ex.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse;
			throw new Exception(
				inUse
					? $"[ERROR] UDP port {_port} is already in use on {_bind} (a single-socket UDP listener owns an exclusive port: only one UDP listener per port is possible, even in a different scene). " +
						"Use a free port or stop the conflicting instance."
					: $"[ERROR] Failed to bind UDP {Endpoint}: {ex.SocketErrorCode}",
				ex);
		}

		CancellationTokenSource cts = new();
		_cts = cts;
		// CancellationToken.None lets the loop always start; stopping relies on the loop's own
		// token.
		_task = Task.Run(() => ReceiveLoopAsync(socket, onDatagram, onFault, cts.Token), CancellationToken.None);
	}

	private async Task ReceiveLoopAsync(Socket socket, DatagramHandler onDatagram, Action<Exception> onFault, CancellationToken ct) {
		// Overwritten in place by every receive.
		SocketAddress sender = new(socket.AddressFamily);
		while (!ct.IsCancellationRequested) {
			int count;
			try {
				count = await socket.ReceiveFromAsync(_buffer.AsMemory(), SocketFlags.None, sender, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) {
				break;
			}
			catch (ObjectDisposedException) {
				break;
			}
			catch (SocketException) when (ct.IsCancellationRequested) {
				break;
			}
			catch (SocketException se) when (se.SocketErrorCode is SocketError.ConnectionReset or SocketError.MessageSize) {
				// An ICMP port-unreachable or an oversized datagram: drop it, keep listening.
				continue;
			}
			catch (Exception ex) {
				if (!ct.IsCancellationRequested) {
					onFault(ex);
				}
				break;
			}
			// Counted before the handler runs, so a datagram the handler fails on still counts.
			Interlocked.Increment(ref _received);
			TrackSender(sender);
			try {
				onDatagram(_buffer.AsSpan(0, count), sender);
			}
			catch (Exception ex) {
				if (!ct.IsCancellationRequested) {
					onFault(ex);
				}
				// A handler exception stops the loop; later datagrams are not read.
				break;
			}
		}
	}

	private void TrackSender(SocketAddress sender) {
		// A repeated sender skips the copy and string allocation.
		if (_lastSenderAddress is not null && _lastSenderAddress.Equals(sender)) {
			return;
		}
		// A copy is kept because the next receive overwrites sender.
		SocketAddress copy = new(sender.Family, sender.Size);
		sender.Buffer.Span.CopyTo(copy.Buffer.Span);
		_lastSenderAddress = copy;
		try {
			// The template endpoint only selects the family for Create, which decodes the copied
			// address.
			IPEndPoint any = sender.Family == AddressFamily.InterNetworkV6 ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
			_lastSender = any.Create(copy).ToString();
		}
		catch {
			_lastSender = "?";
		}
	}

	public async ValueTask DisposeAsync() {
		// Each field is cleared before disposing it, so a second DisposeAsync finds nulls and does
		// nothing.
		CancellationTokenSource? cts = _cts;
		_cts = null;
		try {
			cts?.Cancel();
		}
		catch {
		}
		Socket? socket = _socket;
		_socket = null;
		try {
			// Closing the socket ends a pending receive, which the loop treats as a normal exit.
			socket?.Dispose();
		}
		catch {
		}
		Task? task = _task;
		_task = null;
		if (task is not null) {
			try {
				// Waits at most two seconds; a timeout is swallowed and the loop may still be
				// running.
				await task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
			}
			catch {
			}
		}
		cts?.Dispose();
	}
}
