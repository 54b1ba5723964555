/*
 * Receives NatNet motion-capture frames over UDP and publishes each configured rigid body's pose
 * into the SignalStore on a fixed cycle. ConnectAsync validates the settings and registers
 * signals. It can open a command socket to send Connect and discover the bitstream version, then
 * starts the data receiver and waits for the first frame or a fault. The receive callback parses
 * into _rx and converts axes, then copies the frame under _sync into _shared and bumps a sequence
 * number. ProcessAsync publishes only frames it has not seen yet, and marks poses invalid once no
 * frame arrives within TimeoutMs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Tracking;

/// <summary>NatNet tracking worker. Data port and command port are independent clients.</summary>
public sealed class NatNetWorker : WorkerBase
{
	private readonly InterfaceConfig _config;
	private readonly SignalStore _store;
	/// <summary>
	/// Guards _shared, _sequence, _processed and _lastTicks, which the receive callback writes and
	/// PublishCycle reads.
	/// </summary>
	private readonly object _sync = new();
	private readonly Dictionary<string, object> _batch = new(StringComparer.Ordinal);
	/// <summary>
	/// Counts frames copied into _shared; when it differs from _processed, a frame is waiting to be
	/// published.
	/// </summary>
	private long _sequence;
	private long _processed;
	private long _lastTicks;
	private long _packets;
	private long _rejected;
	private long _foreignPackets;
	/// <summary>
	/// Maps a NatNet body ID to its position in BodyIds, which is also its index in _bodies and in
	/// each frame's Bodies.
	/// </summary>
	private Dictionary<int, int> _bodySlots = new();
	/// <summary>
	/// Holds the IPv4 bytes of the configured server; when set, datagrams from any other sender are
	/// counted as foreign and dropped.
	/// </summary>
	private byte[]? _serverAddressBytes;
	/// <summary>
	/// Stays at default (Major 0) until a version is known; StatusDetails shows "discovering" in
	/// that state.
	/// </summary>
	private NatNetVersion _version;
	private QuatPoseSignals[] _bodies = Array.Empty<QuatPoseSignals>();
	private volatile string? _parseIssue;
	private bool _stale;
	/// <summary>
	/// Uses three frames so parsing and publishing never share a buffer: only the callback writes
	/// _rx, only PublishCycle writes _proc, and _shared is touched only under _sync.
	/// </summary>
	private TrackingFrame _rx = new(0, 0), _shared = new(0, 0), _proc = new(0, 0);
	private UdpReceiver? _receiver;
	private UdpClient? _command;
	private CancellationTokenSource? _commandCts;
	private Task? _keepAliveTask;
	private TaskCompletionSource? _firstFrame;
	private string _frameName = Connect.Config.InterfaceDefinitions.TrackingFrame;
	private IReadOnlyList<SignalIssue> _configIssues = Array.Empty<SignalIssue>();

	internal bool IsListening => _receiver?.IsListening ?? false;
	/// <summary>
	/// ConnectAsync waits for the first frame with no own deadline; only cancellation or a fault
	/// ends that wait.
	/// </summary>
	protected override TimeSpan ConnectTimeout => Timeout.InfiniteTimeSpan;
	/// <summary>
	/// Zero or negative configured delays still wait at least one second.
	/// </summary>
	protected override int ReconnectDelaySec => Math.Max(1, _config.ReconnectDelaySec);

	/// <summary>2 s is NatNet's documented server disconnect timeout.</summary>
	internal const int KeepAliveIntervalMs = 2_000;

	public NatNetWorker(InterfaceConfig config, SignalStore store, ILogger<NatNetWorker> logger) : base(logger)
	{
		_config = config;
		_store = store;
	}

	public override string WorkerName => "tracking:" + _config.Id;

	/// <summary>Returns the actual missing-config failure, so no socket bind is attempted.</summary>
	public override string? PreflightConfigurationError()
	{
		string? error = _config.NatNet?.ValidationError();
		// When NatNet is null the ?. yields null, so the fallback reports the missing section.
		return error ?? (_config.NatNet is null ? "NatNet configuration is missing" : null);
	}

	public override object? StatusDetails => new
	{
		Bitstream = _version.Major == 0 ? "discovering" : _version.ToString(),
		Request = _config.NatNet?.BitstreamVersion,
		BodyIds = _config.NatNet?.BodyIds,
		Packets = Interlocked.Read(ref _packets),
		Rejected = Interlocked.Read(ref _rejected),
		ForeignPackets = Interlocked.Read(ref _foreignPackets),
		ParseIssue = _parseIssue,
		Stale = Volatile.Read(ref _stale),
		Exporter = _receiver?.LastSender
	};

	/// <summary>
	/// Yields the frame signal first, then the names for bodies numbered from 1. For example, two
	/// body IDs give the frame name plus the Names of id+prefix+1 and id+prefix+2, matching
	/// CompileSignals.
	/// </summary>
	internal static IEnumerable<string> AutoSignalNames(Connect.Config.InterfaceConfig config)
	{
		yield return config.Id + Connect.Config.InterfaceDefinitions.TrackingFrameSuffix;
		int n = (config.NatNet ?? new Connect.Config.NatNetSettings()).BodyIds?.Count ?? 0;
		for (int i = 1; i <= n; i++)
			foreach (string name in QuatPoseSignals.Names(config.Id + Connect.Config.InterfaceDefinitions.AutoBodyPrefix + i))
				yield return name;
	}

	protected override async Task ConnectAsync(CancellationToken ct)
	{
		string? configError = PreflightConfigurationError();
		if (configError is not null)
			throw new WorkerConfigurationException(configError);
		var s = _config.NatNet!;
		CompileSignals(s);
		IPAddress? server = string.IsNullOrWhiteSpace(s.ServerAddress) ? null : IPAddress.Parse(s.ServerAddress);
		_serverAddressBytes = server?.GetAddressBytes();

		bool discover = string.Equals(s.BitstreamVersion, NatNetProtocol.AutoBitstreamVersion, StringComparison.OrdinalIgnoreCase);
		bool unicast = string.IsNullOrWhiteSpace(s.MulticastGroup);
		_version = default;
		// A command socket is opened only when a server address is set and the version must be
		// discovered or the data is unicast.
		if (server is not null && (discover || unicast))
		{
			// Binds to the configured interface, else to loopback for a loopback server, else to
			// any address; port 0 takes an ephemeral port.
			IPAddress local = !string.IsNullOrWhiteSpace(s.LocalInterface) ? IPAddress.Parse(s.LocalInterface)
				: IPAddress.IsLoopback(server) ? IPAddress.Loopback : IPAddress.Any;
			_command = new UdpClient(new IPEndPoint(local, 0));
			_command.Connect(new IPEndPoint(server, s.CommandPort));
			_ = await _command.SendAsync(NatNetPacketBuilder.Connect(), ct);
		}
		_version = discover ? await DiscoverVersionAsync(_command, s, ct)
			: new NatNetVersion(int.Parse(s.BitstreamVersion.Substring(0, 1)), int.Parse(s.BitstreamVersion.Substring(2)));
		if (!_version.Supported)
			throw new WorkerConfigurationException($"unsupported NatNet version {_version}");
		// With multicast, the command socket served only discovery, so it is closed and no
		// keep-alive runs.
		if (!unicast)
		{
			_command?.Dispose();
			_command = null;
		}

		// RunContinuationsAsynchronously keeps ConnectAsync's continuation off the receive thread
		// that completes it.
		var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_firstFrame = first;
		_receiver = new UdpReceiver(s.LocalInterface, s.DataPort, s.MulticastGroup, s.LocalInterface);
		// The receiver's error handler records the fault and releases the first-frame wait, so
		// ConnectAsync rethrows through ThrowIfFaulted instead of waiting on.
		_receiver.Start(OnDatagram, ex =>
		{
			Fault(ex);
			first.TrySetResult();
		});
		if (_command is not null)
		{
			_commandCts = new CancellationTokenSource();
			_keepAliveTask = KeepAliveAsync(_command, first, _commandCts.Token);
		}
		await first.Task.WaitAsync(ct);
		ThrowIfFaulted();
	}

	private static async Task<NatNetVersion> DiscoverVersionAsync(UdpClient? udp, NatNetSettings s, CancellationToken ct)
	{
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// The discovery deadline is TimeoutMs clamped to 50–5000 ms; for example, 10000 becomes
		// 5000.
		deadline.CancelAfter(Math.Clamp(s.TimeoutMs, 50, 5000));
		try
		{
			while (true)
			{
				UdpReceiveResult r = await udp!.ReceiveAsync(deadline.Token);
				// Datagrams that are not ServerInfo are skipped, and reading continues until the
				// deadline.
				if (NatNetParser.TryServerInfo(r.Buffer, out NatNetVersion v)) return v;
			}
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			// Only the deadline expiring becomes an IOException; caller cancellation propagates
			// unchanged.
			throw new IOException("no NatNet ServerInfo received; configure Bitstream explicitly or check the firewall");
		}
		catch (SocketException ex) { throw new IOException("NatNet discovery UDP error: " + ex.Message, ex); }
	}

	/// <summary>The keep alive task is the only liveness check on an idle command socket.</summary>
	private async Task KeepAliveAsync(UdpClient command, TaskCompletionSource first, CancellationToken ct)
	{
		byte[] packet = NatNetPacketBuilder.KeepAlive();
		try
		{
			while (true)
			{
				// Connection-reset errors (10054) are swallowed so an unreachable server does not
				// end the loop; any other exception faults the worker and releases ConnectAsync.
				try { _ = await command.SendAsync(packet, ct); }
				catch (SocketException ex) when ((int)ex.SocketErrorCode == 10054 /*WSAECONNRESET from ICMP unreachable*/) { }
				await Task.Delay(KeepAliveIntervalMs, ct);
			}
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
		catch (Exception ex) { Fault(ex); first.TrySetResult(); }
	}

	private void CompileSignals(NatNetSettings s)
	{
		_frameName = _config.Id + Connect.Config.InterfaceDefinitions.TrackingFrameSuffix;
		_store.Register(_frameName, DataType.Int, 0, false);
		// A body's slot is its position in BodyIds; ToDictionary throws on duplicate IDs.
		_bodySlots = s.BodyIds.Select((id, slot) => (id, slot)).ToDictionary(p => p.id, p => p.slot);
		_bodies = Enumerable.Range(1, s.BodyIds.Count)
			.Select(n => new QuatPoseSignals(_config.Id + Connect.Config.InterfaceDefinitions.AutoBodyPrefix + n)).ToArray();
		foreach (QuatPoseSignals body in _bodies)
			body.Register(_store);
		_rx = new TrackingFrame(_bodies.Length, 0);
		_proc = new TrackingFrame(_bodies.Length, 0);
		lock (_sync)
		{
			_shared = new TrackingFrame(_bodies.Length, 0);
			_sequence = _processed = 0;
			_lastTicks = Stopwatch.GetTimestamp();
		}
		_parseIssue = null;
		_stale = false;
		// Every named signal the user declares is reported as a conflict, because these signals
		// are generated; the list is kept so parse errors can be appended later.
		_configIssues = _config.Signals.Where(sig => !string.IsNullOrWhiteSpace(sig.Name))
			.Select(sig => new SignalIssue(sig.Name, SignalIssueKind.ConfigConflict,
				"signals of a NatNet interface are generated automatically", null)).ToArray();
		SetSignalIssues(_configIssues);
		// Tag count is one frame counter plus every component of every body.
		SetBoundReadTags(1 + _bodies.Length * QuatPoseSignals.Components.Count);
		Invalidate();
	}

	private void OnDatagram(ReadOnlySpan<byte> packet, SocketAddress sender)
	{
		Interlocked.Increment(ref _packets);
		// Hard data membership on unicast: a latent multicast group on the adapter must not let other sources in.
		if (_serverAddressBytes is { } expected &&
			(sender.Family != System.Net.Sockets.AddressFamily.InterNetwork || sender.Size < 8 ||
				!sender.Buffer.Span.Slice(4, 4).SequenceEqual(expected)))
		{
			Interlocked.Increment(ref _foreignPackets);
			return;
		}
		if (!NatNetParser.Parse(packet, _version, _bodySlots, _rx, out string? parseIssue))
		{
			Interlocked.Increment(ref _rejected);
			// Signal issues are rebuilt only when the parse message changes, not on every rejected
			// packet.
			if (parseIssue is { } pi && pi != _parseIssue)
			{
				_parseIssue = pi;
				SetSignalIssues(_configIssues.Concat(new[] { new SignalIssue(_frameName, SignalIssueKind.ParseError, pi, null) }).ToArray());
			}
			return;
		}
		for (int i = 0; i < _rx.Bodies.Length; i++)
			if (_rx.Bodies[i].Valid) AxisConvention.ToYUpMm(ref _rx.Bodies[i], _config.NatNet!.SourceUpAxis);
		lock (_sync)
		{
			_rx.CopyTo(_shared);
			_sequence++;
			_lastTicks = Stopwatch.GetTimestamp();
		}
		// The first successfully parsed frame releases ConnectAsync.
		_firstFrame?.TrySetResult();
	}

	protected override async Task ProcessAsync(CancellationToken ct)
	{
		// A fault from the callback or keep-alive closes the sockets before it is rethrown to the
		// base worker.
		try { ThrowIfFaulted(); }
		catch { await StopReceivingAsync(); throw; }
		PublishCycle();
		await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
	}

	private void PublishCycle()
	{
		bool fresh;
		long ticks;
		lock (_sync)
		{
			fresh = _sequence != _processed;
			if (fresh) { _shared.CopyTo(_proc); _processed = _sequence; }
			ticks = _lastTicks;
		}
		// For example, with TimeoutMs 500 and a last frame 600 ms ago, the data is stale.
		bool stale = Stopwatch.GetElapsedTime(ticks).TotalMilliseconds >= _config.NatNet!.TimeoutMs;
		_batch.Clear();
		if (fresh)
		{
			_batch[_frameName] = (int)_proc.FrameCounter;
			MarkTagValid(_frameName);
			for (int i = 0; i < _bodies.Length; i++)
			{
				TrackedPose p = _proc.Bodies[i];
				// Invalid and stale bodies are published as invalid, not left at their old values.
				if (p.Valid && !stale)
				{
					_bodies[i].Publish(_batch, p.X, p.Y, p.Z, p.Qx, p.Qy, p.Qz, p.Qw);
					foreach (string sig in _bodies[i].SignalNames)
						MarkTagValid(sig);
				}
				else
					_bodies[i].PublishInvalid(_batch);
			}
			ReportReadProgress();
		}
		// On entering the stale state, all bodies are invalidated once, even without a fresh
		// frame.
		if (stale && !_stale)
			foreach (QuatPoseSignals body in _bodies)
				body.PublishInvalid(_batch);
		if (_batch.Count > 0) _store.SetMany(_batch);
		// The stale status is reported only when it changes.
		if (stale != _stale)
		{
			Volatile.Write(ref _stale, stale);
			SetDataStale(stale ? $"no complete frame for {_config.NatNet!.TimeoutMs} ms" : null);
		}
	}

	private void Invalidate()
	{
		_batch.Clear();
		foreach (QuatPoseSignals body in _bodies) body.PublishInvalid(_batch);
		if (_batch.Count > 0) _store.SetMany(_batch);
	}

	private async Task StopReceivingAsync()
	{
		// The keep-alive loop is cancelled and awaited before its socket is disposed. The receiver
		// is then closed, and a pending first-frame wait is cancelled so ConnectAsync returns.
		// Finally poses are invalidated and the stale flag is reset for the next connect.
		_commandCts?.Cancel();
		if (_keepAliveTask is not null) await _keepAliveTask;
		_keepAliveTask = null;
		_command?.Dispose();
		_command = null;
		_commandCts?.Dispose();
		_commandCts = null;
		UdpReceiver? receiver = _receiver;
		_receiver = null;
		if (receiver is not null) await receiver.DisposeAsync();
		_firstFrame?.TrySetCanceled();
		_firstFrame = null;
		Invalidate();
		Volatile.Write(ref _stale, false);
	}

	protected override async Task DisconnectAsync()
	{
		await StopReceivingAsync();
		// Clears the fault after stopping, so the next ConnectAsync does not rethrow it.
		ClearFault();
	}
	internal void FaultForTest(Exception ex) => Fault(ex);
}
