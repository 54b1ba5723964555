using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Deadlines and the watchdog budget.
/// </summary>
public sealed record PviSessionOptions
{
    public TimeSpan InvokeDeadline { get; init; } = PviThread.DefaultDeadline;
    public TimeSpan ReleaseDeadline { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ServiceConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan BlockedThreshold { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan WatchdogInterval { get; init; } = TimeSpan.FromSeconds(1);
}

/// <summary>
/// IsConfigurationError is true when the API could not be created. ErrorCode is 0 unless the
/// service returned an error code.
/// </summary>
public sealed class PviSessionException : Exception
{
	public PviSessionException(string message, bool isConfigurationError = false, int errorCode = 0)
		: base(message)
	{
		IsConfigurationError = isConfigurationError;
		ErrorCode = errorCode;
	}

	public bool IsConfigurationError { get; }
	public int ErrorCode { get; }
}

/// <summary>
/// The PVI session, owned by the service process.
///
/// The PVI service exists exactly once, belongs to this process, and is connected on the first
/// acquisition. An <i>acquisition</i> is an interface + generation + purpose: workers and browses
/// get leases in separate generation spaces, and each lease owns the events routed to its CPU name.
/// </summary>
public sealed class PviSessionHost : IHostedService, IAsyncDisposable
{
	public const string ServiceName = "rvconnect";

	private readonly object _gate = new();
	private readonly ILogger _logger;
	private readonly PviApiCreator _creator;
	private readonly PviSessionOptions _options;
	/// <summary>
	/// Keyed by CPU name. Several entries can share one interface, one per worker or browse
	/// generation that is still unreleased.
	/// </summary>
	private readonly Dictionary<string, PviSessionLease> _owners = new(StringComparer.Ordinal);
	private readonly Dictionary<string, int> _generations = new(StringComparer.Ordinal);
	private readonly Dictionary<string, int> _discoveries = new(StringComparer.Ordinal);
	private readonly Dictionary<string, PviSessionLease> _currentWorkerLease = new(StringComparer.Ordinal);
	private readonly HashSet<string> _browsing = new(StringComparer.Ordinal);

	private PviThread? _thread;
	/// <summary>
	/// Volatile because it is read outside the gate, both on the PVI thread and in DropApiAsync.
	/// </summary>
	private volatile IPviApi? _api;
	private Task? _start;
	private TaskCompletionSource<PviServiceConnectedEvent>? _serviceConnected;
	private Timer? _watchdog;
	private bool _stopped;
	private bool _blockedReported;
	private int _startCount;
	private int _serviceAttempt;
	private volatile string? _hostError;
	private volatile bool _serviceUp;
	private PviLicenceState _licence;

	public PviSessionHost(ILogger<PviSessionHost> logger)
		: this(logger, null, null) { }

	internal PviSessionHost(ILogger logger, PviApiCreator? creator, PviSessionOptions? options)
	{
		_logger = logger;
		_creator = creator ?? ((string path, out IPviApi? api, out string? reason) =>
			PviApiFactory.TryCreate(path, logger, out api, out reason));
		_options = options ?? new PviSessionOptions();
	}

	public PviSessionOptions Options => _options;
	public bool IsStarted => _serviceUp;
	public int StartCount => Volatile.Read(ref _startCount);
	public PviThread? Thread { get { lock (_gate) return _thread; } }
	public string? HostError => _hostError;
	public PviLicenceState LicenceState { get { lock (_gate) return _licence; } }
	public int LeaseCount { get { lock (_gate) return _owners.Count; } }

	/// <summary>The host is idle until something brings the service up — it comes up with the first acquisition.</summary>
	public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	/// <summary>
	/// Brings the shared service up on first use. Concurrent callers share one task, so a second
	/// acquisition never tries to start the service a second time. <paramref name="apiPathOverride"/>
	/// is only honoured by the caller that actually performs the start.
	/// </summary>
	public Task<PviSessionLease> AcquireAsync(string interfaceId, string? apiPathOverride, CancellationToken cancellationToken)
		=> AcquireCoreAsync(interfaceId, apiPathOverride, discovery: false, cancellationToken);

	/// <summary>
	/// Browses without joining the interface's current generation, so a browse can never
	/// displace the worker lease of that interface.
	/// </summary>
	public Task<PviSessionLease> AcquireDiscoveryAsync(string interfaceId, string? apiPathOverride, CancellationToken cancellationToken)
		=> AcquireCoreAsync(interfaceId, apiPathOverride, discovery: true, cancellationToken);

	/// <summary>
	/// One browse per interface at a time. Returns <c>false</c> when one is already running.
	/// </summary>
	public bool TryBeginDiscovery(string interfaceId)
	{
		// AcquireDiscoveryAsync does not consult this set, so callers must pair it with
		// EndDiscovery themselves.
		lock (_gate)
			return _browsing.Add(interfaceId);
	}

	public void EndDiscovery(string interfaceId)
	{
		lock (_gate)
			_browsing.Remove(interfaceId);
	}

	/// <summary>
	/// Lets the current worker lease of an interface go without the caller knowing which lease it is.
	/// </summary>
	public Task ReleaseAsync(string interfaceId)
	{
		PviSessionLease? owner;
		lock (_gate)
			_currentWorkerLease.TryGetValue(interfaceId, out owner);
		return owner is null ? Task.CompletedTask : ReleaseAsync(owner);
	}

	/// <summary>
	/// Releases and — on the thread that owns the object tree — disconnects and removes the CPU.
	/// Idempotent, and token-matched: a lease that was already replaced does not remove its successor.
	/// </summary>
	public async Task ReleaseAsync(PviSessionLease lease)
	{
		PviThread? thread;
		IPviApi? api;
		lock (_gate)
		{
			if (lease.IsReleased)
				return;
			// Marking the lease under the gate makes concurrent releases do the native work at
			// most once.
			lease.MarkReleased();
			if (_owners.TryGetValue(lease.CpuName, out var current) && ReferenceEquals(current, lease))
				_owners.Remove(lease.CpuName);
			if (!lease.IsDiscovery
				&& _currentWorkerLease.TryGetValue(lease.InterfaceId, out var owner)
				&& ReferenceEquals(owner, lease))
				_currentWorkerLease.Remove(lease.InterfaceId);
			thread = _thread;
			api = _api;
		}

		// Without a thread or an API, removing the bookkeeping is all that is left to do.
		if (thread is null || api is null)
			return;

		var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		var posted = thread.Post(() =>
		{
			// A lease with no CPU handle has nothing native to undo.
			if (lease.CpuHandleOnThread is not { } handle)
			{
				done.TrySetResult();
				return;
			}
			Try(() => api.DisconnectCpu(handle), $"disconnect {handle.Name}");
			// RemoveCpu is queued as a second message, behind anything already waiting on the
			// thread. If that post is refused, done still completes so the wait does not run to
			// the deadline.
			if (!thread.Post(() =>
			{
				Try(() => api.RemoveCpu(handle), $"remove {handle.Name}");
				done.TrySetResult();
			}))
				done.TrySetResult();
		});
		// If the post is refused, nothing is waited for and no warning is logged.
		if (!posted)
			return;

		// Hitting the deadline only stops the wait. The posted work may still run later.
		var finished = await Task.WhenAny(done.Task, Task.Delay(_options.ReleaseDeadline)).ConfigureAwait(false);
		if (ReferenceEquals(finished, done.Task))
			return;

		_logger.LogWarning(
			"The CPU {CpuName} was not released within {Seconds}s (gen {Generation}, {InterfaceId}). "
			+ "If this repeats while no session is connected, recycle the process — a leaked CPU "
			+ "object keeps its reference into the service.",
			lease.CpuName, _options.ReleaseDeadline.TotalSeconds, lease.Generation, lease.InterfaceId);
	}

	/// <summary>
	/// First use of a lease or browse: brings the process-level PVI session up
	/// (<c>PviApi.Create</c>, <c>Initialize</c>, <c>ConnectService</c>). Nothing per-CPU happens
	/// here. <paramref name="discovery"/> leases live in a parallel generation space — see
	/// <see cref="AcquireDiscoveryAsync"/>.
	/// </summary>
	private async Task<PviSessionLease> AcquireCoreAsync(string interfaceId, string? apiPathOverride, bool discovery, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(interfaceId);

		await EnsureStartedAsync(apiPathOverride, cancellationToken).ConfigureAwait(false);

		lock (_gate)
		{
			if (_stopped)
				throw new PviSessionException("The PVI service session host is stopped — the process is shutting down.");

			int generation;
			string cpuName;
			if (discovery)
			{
				// Browse and worker counters are kept apart, so a browse never advances the worker
				// generation. The third browse of "plc" is named "plc.Browse3", and the next
				// worker lease is still "plc.g1" if there was none before.
				generation = _discoveries.TryGetValue(interfaceId, out var existing) ? existing + 1 : 1;
				_discoveries[interfaceId] = generation;
				cpuName = interfaceId + ".Browse" + generation.ToString(CultureInfo.InvariantCulture);
			}
			else
			{
				// Generations only grow, which keeps every CPU name unique for the life of the
				// process.
				generation = _generations.TryGetValue(interfaceId, out var existing) ? existing + 1 : 1;
				_generations[interfaceId] = generation;
				cpuName = interfaceId + ".g" + generation.ToString(CultureInfo.InvariantCulture);
			}

			// The lease gets _licence as it stands now. A lease acquired before the licence event
			// keeps the earlier value.
			var lease = new PviSessionLease(this, interfaceId, generation, discovery, cpuName, _licence);
			_owners[cpuName] = lease;
			if (!discovery)
				_currentWorkerLease[interfaceId] = lease;
			return lease;
		}
	}

	/// <summary>
	/// Race-safe start: the first caller builds the task, everyone else awaits the same one.
	/// A faulted attempt is replaceable, so the next acquisition retries instead of staying dead.
	/// </summary>
	private Task EnsureStartedAsync(string? apiPathOverride, CancellationToken cancellationToken)
	{
		Task start;
		lock (_gate)
		{
			if (_stopped)
				throw new PviSessionException("The PVI service session host is stopped — the process is shutting down.");

			// A start that completed successfully is reused from then on. Only a faulted or
			// cancelled start is replaced by a new attempt.
			if (_start is null || _start.IsFaulted || _start.IsCanceled)
				_start = StartCoreAsync(apiPathOverride);

			start = _start;
		}
		// The caller's token only abandons this wait. StartCoreAsync gets no token, so a start
		// that one caller cancelled keeps running for the others.
		return start.WaitAsync(cancellationToken);
	}

	private async Task StartCoreAsync(string? apiPathOverride)
	{
		Interlocked.Increment(ref _startCount);

		PviThread thread;
		lock (_gate)
		{
			// The thread and watchdog outlive failed attempts, and retries reuse them.
			_thread ??= PviThread.Start("PVI service session", _logger);
			thread = _thread;
			_watchdog ??= new Timer(_ => Watchdog(), null, _options.WatchdogInterval, _options.WatchdogInterval);
		}

		var connected = new TaskCompletionSource<PviServiceConnectedEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
		// The first attempt uses the fixed name; retries get a numbered one.
		var attempt = Interlocked.Increment(ref _serviceAttempt);
		var serviceName = attempt == 1
			? ServiceName
			: ServiceName + attempt.ToString(CultureInfo.InvariantCulture);

		await thread.InvokeAsync(() =>
		{
			if (!_creator(apiPathOverride, out var api, out var reason) || api is null)
				throw new PviSessionException(reason ?? "PviApi could not be created.", isConfigurationError: true);

			// The waiter is set before Initialize and ConnectService, so a connect event raised
			// while either call runs still finds it.
			_serviceConnected = connected;
			api.Initialize(OnEvent);
			_api = api;
			api.ConnectService(serviceName);
		}, _options.InvokeDeadline, CancellationToken.None).ConfigureAwait(false);

		// The timeout does not cancel the connect. A late connect event is broadcast once
		// DropApiAsync has cleared the waiter.
		var first = await Task.WhenAny(connected.Task, Task.Delay(_options.ServiceConnectTimeout)).ConfigureAwait(false);
		string? failure = null;
		var code = 0;
		if (!ReferenceEquals(first, connected.Task))
		{
			failure = $"The PVI service did not connect within {_options.ServiceConnectTimeout.TotalSeconds:F0}s — "
				+ (thread.IsBlocked(_options.BlockedThreshold) ? "the native call is blocked." : "no response.");
		}
		else
		{
			var result = await connected.Task.ConfigureAwait(false);
			if (result.ErrorCode != 0)
			{
				code = result.ErrorCode;
				failure = DescribeServiceError(result.ErrorCode, result.ErrorText);
			}
		}

		if (failure is not null)
		{
			// Drop the half-initialised session so the next attempt starts clean
			await DropApiAsync(thread).ConfigureAwait(false);
			_logger.LogWarning("{Failure}", failure);
			throw new PviSessionException(failure, isConfigurationError: false, errorCode: code);
		}

		_serviceUp = true;
		_logger.LogInformation("Connected to PVI service '{ServiceName}'.", serviceName);

		// Asking for the licence state is fire-and-forget; its failure is observed and not surfaced.
		_ = thread.InvokeAsync(() => _api?.UpdateLicenceInfo(), _options.InvokeDeadline, CancellationToken.None)
		          .ContinueWith(t => t.Exception, TaskScheduler.Default);
	}

	private async Task DropApiAsync(PviThread thread)
	{
		try
		{
			await thread.InvokeAsync(() =>
			{
				var api = _api;
				_api = null;
				_serviceConnected = null;
				if (api is null)
					return;
				Try(api.DisconnectService, "DisconnectService");
				Try(api.Dispose, "PviApi dispose");
			}, _options.InvokeDeadline, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Could not release a half-initialised PVI service session.");
		}
	}

	private void OnEvent(PviEvent evt)
	{
		switch (evt)
		{
			// The first ServiceConnected completes the pending start. Later ones, or any that
			// arrive after DropApiAsync cleared the waiter, are broadcast to every lease.
			case PviServiceConnectedEvent connected when _serviceConnected is { } waiter && waiter.TrySetResult(connected):
				return;
			case PviServiceConnectedEvent:
				Broadcast(evt);
				return;
			case PviServiceDisconnectedEvent disconnected:
				_logger.LogWarning("The PVI service disconnected (error {Code}).", disconnected.ErrorCode);
				Broadcast(evt);
				return;
			case PviLicenceInfoEvent licence:
				lock (_gate) _licence = licence.State;
				Broadcast(evt);
				return;
		}

		// Only error events get a second lookup by Address, and only when their object name has no
		// owner.
		var owner = FindOwner(evt.ObjectName) ?? (evt is PviErrorEvent { Address: { } address } ? FindOwner(address) : null);
		if (owner is not null)
			owner.Deliver(evt);
		else if (evt is PviErrorEvent error)
			_logger.LogDebug("PVI error {Code} on '{Object}' ({Address}) from {From}", error.ErrorCode, error.ObjectName, error.Address, error.FromService ? "service" : "CPU");
		else
			_logger.LogTrace("Unrouted PVI event {Type} for '{Object}'", evt.GetType().Name, evt.ObjectName);
	}

	/// <summary>
	/// Longest owner wins. A generation name is a prefix of another (<c>"plc.g1"</c> and
	/// <c>"plc.g10"</c>), so taking the first match could hand one generation's traffic to the other.
	/// </summary>
	internal PviSessionLease? FindOwner(string? name)
	{
		if (string.IsNullOrEmpty(name))
			return null;

		lock (_gate)
		{
			PviSessionLease? best = null;
			foreach (var (cpuName, lease) in _owners)
			{
				// A name belongs to an owner when it equals the CPU name or continues it with a
				// dot. For example, "plc.g1.Task" matches "plc.g1", but "plc.g10" does not,
				// because its character after "plc.g1" is '0' and not '.'.
				var matches = name.Length == cpuName.Length
					? string.Equals(name, cpuName, StringComparison.Ordinal)
					: name.Length > cpuName.Length
						&& name[cpuName.Length] == '.'
						&& name.StartsWith(cpuName, StringComparison.Ordinal);
				if (matches && (best is null || cpuName.Length > best.CpuName.Length))
					best = lease;
			}
			return best;
		}
	}

	private void Broadcast(PviEvent evt)
	{
		List<PviSessionLease> snapshot;
		lock (_gate)
			snapshot = [.. _owners.Values];
		foreach (var lease in snapshot)
			lease.Deliver(evt);
	}

	private void Watchdog()
	{
		var thread = _thread;
		if (thread is null || !thread.IsRunning)
			return;

		// _hostError is refreshed on every tick with the growing duration, but the error is logged
		// only once per blocked stretch.
		if (thread.IsBlocked(_options.BlockedThreshold))
		{
			_hostError = $"The PVI thread has not processed a message for {thread.SinceLastPump.TotalSeconds:F0}s — the native layer is stuck.";
			if (_blockedReported)
				return;

			_blockedReported = true;
			_logger.LogError("{Error}", _hostError);
		}
		else if (_blockedReported)
		{
			_blockedReported = false;
			_hostError = null;
			_logger.LogInformation("The PVI thread is responsive again.");
		}
	}

	internal Task<T> InvokeForLeaseAsync<T>(PviSessionLease lease, Func<IPviApi, T> call, TimeSpan? deadline, CancellationToken cancellationToken)
	{
		PviThread? thread;
		lock (_gate) thread = _thread;

		if (lease.IsReleased || thread is null)
			return Task.FromException<T>(StaleLease(lease));

		return thread.InvokeAsync(() =>
		{
			// Checked again on the thread, because the lease may be released while the call is
			// queued.
			if (lease.IsReleased)
				throw StaleLease(lease);

			// _api is null after a failed start or after StopAsync.
			var api = _api ?? throw new PviSessionException("The PVI service is no longer started.");
			return call(api);
		}, deadline ?? _options.InvokeDeadline, cancellationToken);
	}

	private static ObjectDisposedException StaleLease(PviSessionLease lease)
		=> new(nameof(PviSessionLease), $"The PVI session lease (g{lease.Generation}, {lease.InterfaceId}, {lease.CpuName}) has been replaced or released.");

	private void Try(Action action, string what)
	{
		try { action(); }
		catch (Exception ex) { _logger.LogDebug(ex, "{What} failed during shutdown.", what); }
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		PviThread? thread;
		IPviApi? api;
		List<PviSessionLease> abandoned;
		lock (_gate)
		{
			if (_stopped)
				return;
			// Setting _stopped first makes every later EnsureStartedAsync and acquisition throw,
			// and makes a second StopAsync return at once.
			_stopped = true;
			thread = _thread;
			api = _api;
			abandoned = [.. _owners.Values];
			_owners.Clear();
			_currentWorkerLease.Clear();
		}

		// Released without touching the interop — a wedged native call must not stall shutdown.
		foreach (var owner in abandoned)
			owner.MarkReleased();

		_watchdog?.Dispose();
		_serviceUp = false;

		if (thread is null)
			return;

		if (api is not null)
		{
			try
			{
				await thread.InvokeAsync(() =>
				{
					Try(api.DisconnectService, "DisconnectService");
					Try(api.Dispose, "PviApi dispose");
				}, _options.StopTimeout, CancellationToken.None).ConfigureAwait(false);
				_logger.LogInformation("The PVI service session was closed.");
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Could not close the PVI service session cleanly: {Error}", ex.Message);
			}
		}

		// The disconnect and the thread stop each get StopTimeout, so shutdown can take up to
		// twice that.
		var exited = await thread.StopAsync(_options.StopTimeout).ConfigureAwait(false);
		if (!exited)
			_logger.LogWarning("The PVI thread did not stop within {Seconds}s — the native layer is blocked.", _options.StopTimeout.TotalSeconds);
	}

	public async ValueTask DisposeAsync()
		=> await StopAsync(CancellationToken.None).ConfigureAwait(false);

	/// <summary>
	/// Gives PVI's own error code a name.
	/// </summary>
	public static string DescribeServiceError(int errorCode, string? errorText)
	{
		// Blank or missing text is replaced. Any code other than the two named ones falls through
		// to the generic message.
		var detail = string.IsNullOrWhiteSpace(errorText) ? "no text from the service" : $"\"{errorText.Trim()}\"";
		return errorCode switch
		{
			12050 => $"The application could not identify itself to the PVI service — probably no valid licence for this host: {detail}",
			12064 => $"The connection was refused because the CPU still has a connection open: {detail}",
			_ => $"The PVI service refused the connection. PVI error {errorCode.ToString(CultureInfo.InvariantCulture)}, {detail}"
		};
	}
}
