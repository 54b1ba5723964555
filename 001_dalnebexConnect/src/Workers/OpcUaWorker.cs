/*
 * Bridges one configured OPC UA endpoint to the shared SignalStore. ConnectAsync opens an
 * unsecured, anonymous session, then CompileSignals sorts each configured signal into a write tag,
 * a polled input or a subscribed input. Any subscription group or monitored item the server
 * refuses moves to the polled list. Each ProcessAsync cycle checks session health, reads due
 * polled inputs, then flushes queued writes, coercing each value to the node's built-in type. A
 * session generation counter and the _sessionLost flag stop callbacks from a replaced or faulted
 * session from touching the store. DiscoverAsync uses its own short-lived client to browse the
 * address space into DiscoveredSignal entries.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using LibUA;
using LibUA.Core;
using System.Globalization;
using static caa.fqz;

namespace dalnebex.Connect.Workers;

/// <summary>
/// OPC UA client worker (Pure C#, LibUA). Subscribes inputs with the configured publishing interval,
/// polls inputs that request polling every <see cref="InterfaceConfig.UpdateCycleMs"/>, writes outputs via Write.
/// </summary>
public sealed class OpcUaWorker : WorkerBase, IDiscoveryCapable
	{
		/// <summary>
		/// Numeric id in namespace 0 whose Value attribute PollSessionHealth reads about once a
		/// second to probe the session.
		/// </summary>
		private const int SessionKeepAliveNodeId = 2259;
		/// <summary>
		/// Read operations per request used by ReadMaxOperations when the server's own limit cannot
		/// be read or is not positive.
		/// </summary>
		internal const int DefaultMaxReadOperations = 100;

	/// <summary>
	/// Built once and reused for every session probe, so the keep-alive read allocates no new
	/// request.
	/// </summary>
	private static readonly ReadValueId[] SessionKeepAlive =
	[
		new(new NodeId(0, (uint)SessionKeepAliveNodeId), NodeAttribute.Value, null, null)
	];
	private static ApplicationDescription MakeAppDesc(string name, string uri) =>
		new(uri, uri, new LocalizedText(name), ApplicationType.Client, null, null, null);

	private readonly InterfaceConfig _config;
	private readonly SignalStore _store;
	private readonly ILogger<OpcUaWorker> _logger;
	private IOpcUaClient? _client;
	private readonly OpcUaClientFactory _clientFactory;
	private readonly WriteBindings _writes;

	protected override int ReconnectDelaySec => _config.ReconnectDelaySec;
	protected override int WriteRefreshSec   => _config.WriteRefreshSec;
	/// <summary>
	/// Periodic write resync runs only while the client reports a connection and SessionFault has
	/// not marked the session lost.
	/// </summary>
	protected override bool WriteResyncAllowed => (_client?.IsConnected ?? false) && !_sessionLost;
	/// <summary>
	/// For any reason other than the one aqM() returns, every write tag forgets its cached built-in
	/// type, so the next CoerceForNode re-reads the node's DataType attribute.
	/// </summary>
	protected override void OnWriteResync(string reason)
	{
		if (reason != aqM())
			foreach (var tag in _writeTags.Values)
			{
				tag.TypeResolved = false;
				tag.BuiltInType  = null;
			}
		_logger.LogDebug(bvx(), WorkerName, reason);
	}

	public override string WorkerName => bvY() + _config.Id;
	public string InterfaceId => _config.Id;
	internal bool ShouldWriteToPlc => _config.AllowWebToPlc;

	/// <summary>
	/// Clears the delayed, drained, ordered and failure-tracking write state. It leaves the
	/// bindings in _writes and any published write issues untouched.
	/// </summary>
	protected override void DiscardPendingWrites()
	{
		_delayedWrites.Clear();
		_writeDrain.Clear();
		_writeOrder.Clear();
		_writeFailures.Clear();
	}

	/// <summary>
	/// The public constructor builds LibUaClient instances through the factory. The internal
	/// overload lets another factory be supplied.
	/// </summary>
	public OpcUaWorker(InterfaceConfig config, SignalStore store, ILogger<OpcUaWorker> logger)
		: this(config, store, logger, new OpcUaClientFactory((host, port, timeout) => new LibUaClient(host, port, timeout)))
	{
	}

	// The polled input bindings and the signals that take part in the subscription.
	private readonly List<SignalConfig> _pollSignals = new();
	/// <summary>
	/// Node ids for polled signals, keyed by signal name. A polled signal whose address fails to
	/// parse has no entry here, and ReadOutputs parses its address again on each read.
	/// </summary>
	private readonly Dictionary<string, NodeId> _pollNodeByName = new();
	/// <summary>
	/// Environment.TickCount64 value of each signal's last poll, used by ReadOutputs to enforce
	/// PollCycleMs.
	/// </summary>
	private readonly Dictionary<string, long> _lastPollTick = new();
	private readonly List<SubscribeTag> _subscribeTags = new();
	/// <summary>
	/// Maps monitored-item client handles back to signal names. It is a concurrent dictionary
	/// because the DataChange callback set in ConnectAsync reads it while FallBackToPolling may
	/// remove entries.
	/// </summary>
	private readonly ConcurrentDictionary<uint, string> _handleToName = new();
	/// <summary>
	/// Declared direction or type string per read signal. NormalizeIncoming matches it to pick a
	/// conversion, and it is kept when a signal falls back to polling.
	/// </summary>
	private readonly Dictionary<string, string> _readTypeByName = new(); // to normalize the incoming value
	/// <summary>
	/// Subscription ids created on the current session, used by the publishing-mode health probe
	/// and deleted in DisconnectAsync.
	/// </summary>
	private readonly List<uint> _subscriptionIds = new();

	// Outputs that are bound to a signal, by signal name.
	private readonly Dictionary<string, WriteTag> _writeTags = new();
	/// <summary>
	/// Scratch list that _writes.Drain fills. BuildWriteValues then extends it with delayed writes
	/// that are due.
	/// </summary>
	private readonly List<KeyValuePair<string, object>> _writeDrain = new();
	/// <summary>
	/// Name and value of each WriteValue built in the last BuildWriteValues call, in the same order
	/// as the array. FlushWrites relies on this to match per-element result codes back to signals.
	/// </summary>
	private readonly List<KeyValuePair<string, object>> _writeOrder = new();
	/// <summary>
	/// Latest value per signal held back because writes were not admitted or because retries are
	/// throttled. A newer drained value for the same name replaces it.
	/// </summary>
	private readonly Dictionary<string, object> _delayedWrites = new();
	/// <summary>
	/// Per signal: consecutive retryable failures, capped at 3, and the timestamp of the last
	/// failure. WriteRetryThrottled reads the timestamp.
	/// </summary>
	private readonly Dictionary<string, (int Attempts, long NextRetry)> _writeFailures = new();
	/// <summary>
	/// Last write error per signal, published as a signal issue until a later write of that signal
	/// succeeds.
	/// </summary>
	private readonly Dictionary<string, string> _writeIssues = new();
	private readonly List<SignalIssue> _readIssues = new();

	/// <summary>
	/// Client handles start at 1 and rise per subscribed tag. CompileSignals resets the counter.
	/// </summary>
	private uint _nextClientHandle = 1;
	/// <summary>
	/// Timestamps of the last health probes. Null makes the next PollDue call due at once.
	/// </summary>
	private long? _lastSessionPoll;
	private long? _lastSubscriptionPoll;
	/// <summary>
	/// Consecutive non-session failures per probe. The third one disables that probe until the next
	/// ConnectAsync.
	/// </summary>
	private int _sessionPollFailures;
	private int _subscriptionPollFailures;
	private bool _sessionPollingDisabled;
	private bool _subscriptionPollingDisabled;
	/// <summary>
	/// Volatile because the DataChange callback reads it while SessionFault sets it.
	/// </summary>
	private volatile bool _sessionLost;
	/// <summary>
	/// Incremented on every connect and disconnect. Each callback captures the value from its own
	/// ConnectAsync and ignores events once the counter has moved on.
	/// </summary>
	private int _sessionGeneration;
	/// <summary>
	/// Makes the disabled-write warning log only once. Nothing in this class resets it.
	/// </summary>
	private bool _writeGateWarned;

	internal OpcUaWorker(InterfaceConfig config, SignalStore store, ILogger<OpcUaWorker> logger, OpcUaClientFactory clientFactory)
		: base(logger)
	{
		_config = config;
		_store = store;
		_logger = logger;
		_clientFactory = clientFactory;
		_writes = CreateWriteBindings(store);
	}

	/// <summary>
	/// Invariant: every handler below checks its captured generation first, so a late event from a
	/// disposed client cannot fault or update the newer session.
	/// </summary>
	protected override async Task ConnectAsync(CancellationToken ct)
	{
		var uri = new Uri(_config.Endpoint ?? BWG());
		// Resets per-session health state before the new client exists, so counters from the
		// previous session do not carry over.
		var generation = Interlocked.Increment(ref _sessionGeneration);
		_sessionLost = false;
		_lastSessionPoll = _lastSubscriptionPoll = null;
		_sessionPollFailures = _subscriptionPollFailures = 0;
		_sessionPollingDisabled = _subscriptionPollingDisabled = false;
		_client = _clientFactory(uri.Host, uri.Port, 10);
		// A data change is dropped when the session has been replaced or already faulted.
		_client.DataChange = (handle, value) =>
		{
			// Discard a notification from a session that was already replaced.
			if (generation == Volatile.Read(ref _sessionGeneration) && !_sessionLost)
				OnSubscriptionValueChanged(handle, value);
		};
		_client.CallbackError = (handle, ex) =>
			_logger.LogWarning(ex, CQa(), WorkerName, handle);
		// Loss of the connection and any subscription status that is not Good both go through
		// SessionFault. The next ProcessAsync then surfaces the fault.
		_client.ConnectionLost = () =>
		{
			if (generation == Volatile.Read(ref _sessionGeneration))
				SessionFault(CQB());
		};
		_client.SubscriptionStatus = (id, status) =>
		{
			if (generation == Volatile.Read(ref _sessionGeneration) && !IsGood(status))
				SessionFault(CQb() + id + pj() + status);
		};

		// Connect, secure channel, session creation and anonymous activation must run in this
		// order. The first non-Good status throws with that status in the message.
		var connResult = _client.Connect();
		if (connResult != StatusCode.Good)
			throw new Exception(CQC() + connResult);

		// The channel is opened with security mode None and security policy None.
		var chResult = _client.OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
		if (chResult != StatusCode.Good)
			throw new Exception(CQc() + chResult);

		var sesResult = _client.CreateSession(MakeAppDesc(pd(), CQD()), CQD(), 120);
		if (sesResult != StatusCode.Good)
			throw new Exception(CQd() + sesResult);

		var actResult = _client.ActivateSession(new UserIdentityAnonymousToken(CQE()), Array.Empty<string>());
		if (actResult != StatusCode.Good)
			throw new Exception(CQe() + actResult);

		// Signals are compiled only after activation, because CreateSubscriptions needs a live
		// session.
		CompileSignals();
		CreateSubscriptions();
		_logger.LogInformation(CQF(), WorkerName, _config.Endpoint, _subscribeTags.Count,
			_pollSignals.Count, _writeTags.Count);

		await Task.CompletedTask;
	}

	internal void CompileSignalsForTest() => CompileSignals();
	/// <summary>
	/// Counts values still bound in _writes plus values held in _delayedWrites.
	/// </summary>
	internal int PendingWriteCount => _writes.Count + _delayedWrites.Count;
	/// <summary>
	/// Rebuilds every read and write binding from _config.Signals. Each signal is registered in the
	/// store first. If its direction contains the Vb() token it becomes a write tag. Otherwise it
	/// is polled when PollValue is set, subscribed when SubscribeValue is set, or left unread. A
	/// subscribed signal whose address does not parse is polled instead.
	/// </summary>
	private void CompileSignals()
	{
		_pollSignals.Clear();
		_pollNodeByName.Clear();
		_lastPollTick.Clear();
		_subscribeTags.Clear();
		_handleToName.Clear();
		_readTypeByName.Clear();
		_writeTags.Clear();
		_writes.Clear();
		_delayedWrites.Clear();
		_writeFailures.Clear();
		_writeIssues.Clear();
		_readIssues.Clear();
		_nextClientHandle = 1;
		// Store subscriptions from the previous compile are removed before the loop binds write
		// signals again.
		ClearStoreSubscriptions();

		foreach (var sig in _config.Signals)
		{
			// The direction decides inputs (real value, read) and outputs (command).
			// Resolved generically for all protocol types.
			var direction = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);
				// Registration happens before classification, so even signals that are skipped or
				// unread exist in the store with their default value.
				_store.Register(sig.Name, direction, SignalValues.Default(direction));

		if (direction.Contains(Vb(), StringComparison.OrdinalIgnoreCase))
		{
			// A write signal with an unparsable address logs a warning and gets no tag and no
			// binding, so values written to it in the store are never sent.
			var writeNode = NodeId.TryParse(sig.ProtocolAddress);
			if (writeNode is null)
			{
				_logger.LogWarning(bvy(), WorkerName, sig.Name, sig.ProtocolAddress);
				continue;
			}
			// The write tag starts with TypeResolved false, so the first write to it reads the
			// node's DataType attribute.
			_writeTags[sig.Name] = new WriteTag { Name = sig.Name, Node = writeNode };
			_writes.Bind(sig.Name, StoreUnsubscribes);
			continue;
		}

			// Polling takes priority: a signal with both PollValue and SubscribeValue set is only
			// polled.
			if (UsesPolling(sig))
			{
				_readTypeByName[sig.Name] = direction;
				_pollSignals.Add(sig);
				var pollNode = NodeId.TryParse(sig.ProtocolAddress);
				if (pollNode is not null) _pollNodeByName[sig.Name] = pollNode;
				continue;
			}

			// An input with neither a poll cycle nor a subscription flag is not read.
			if (!sig.SubscribeValue)
			{
				// The type is still recorded even though the signal is not read.
				_readTypeByName[sig.Name] = direction;
				_logger.LogInformation(bvZ(), WorkerName, sig.Name, sig.ProtocolAddress);
				continue;
			}

			_readTypeByName[sig.Name] = direction;
			// Example: address "ns=2;s=Motor.Speed" parses and is subscribed. An address that does
			// not parse lands in _pollSignals without a _pollNodeByName entry.
			var node = NodeId.TryParse(sig.ProtocolAddress);
			if (node is null)
			{
				// No node address or invalid id: fall back to polling with the string token.
				_logger.LogWarning(bvz(), WorkerName, sig.Name, sig.ProtocolAddress);
				_pollSignals.Add(sig);
				continue;
			}

			// Handles are unique within one compile, so each subscription notification maps back
			// to exactly one signal.
			var handle = _nextClientHandle++;
			_subscribeTags.Add(new SubscribeTag { Name = sig.Name, Node = node, ClientHandle = handle });
			_handleToName[handle] = sig.Name;
		}
		// Reports the bound read count and whether progress is periodic before subscriptions
		// exist. CreateSubscriptions publishes again after any fallback to polling.
		PublishReadBinding();
		PublishSignalIssues();
	}

	/// <summary>
	/// Bound read tags counts subscribed plus polled inputs. Progress counts as periodic as soon as
	/// at least one signal is polled.
	/// </summary>
	private void PublishReadBinding()
	{
		SetBoundReadTags(_subscribeTags.Count + _pollSignals.Count);
		SetProgressIsPeriodic(_pollSignals.Count > 0);
	}

	/// <summary>
	/// A signal is read by polling exactly when polling is requested for it. The subscription flag
	/// alone never selects polling: an individual input keeps its subscription.
	/// </summary>
	internal static bool UsesPolling(SignalConfig sig) => sig.PollValue;

	internal IReadOnlyList<SignalConfig> PollSignalsForTest => _pollSignals;

	/// <summary>Number of signals that are delivered through subscription callbacks.</summary>
	internal int SubscribeSignalCount => _subscribeTags.Count;

	/// <summary>
	/// Does nothing without a client or without subscribed tags. The finally block republishes the
	/// read binding even if a fallback throws partway through.
	/// </summary>
	private void CreateSubscriptions()
	{
		if (_client is null || _subscribeTags.Count == 0) return;
		try
		{
			CreateSubscriptionsCore();
		}
		finally
		{
			// Subscriptions succeed independently: signals that fell back to polling still read
			// even if the next subscription then fails.
			PublishReadBinding();
		}
	}

	private void CreateSubscriptionsCore()
	{
		// A non-positive limit puts every tag in one subscription. Example: 250 tags with a limit
		// of 100 give groups at offsets 0, 100 and 200, holding 100, 100 and 50 tags.
		var maxPerSub = _config.MaxNumberOfNodesPerSubscription > 0
			? _config.MaxNumberOfNodesPerSubscription
			: _subscribeTags.Count;

		// Iterates over a snapshot, because FallBackToPolling removes tags from _subscribeTags
		// during the loop.
		var groups = _subscribeTags.ToList();
		// Each group is handled on its own, so one refused group does not stop the groups after it
		// from subscribing.
		for (var offset = 0; offset < groups.Count; offset += maxPerSub)
		{
			var group = groups.Skip(offset).Take(maxPerSub).ToList();
			uint subId;
			StatusCode subResult;
			try
			{
				subResult = _client!.CreateSubscription(
					_config.SubscriptionPublishingIntervall,
					_config.MaxNotificationsPerPublish,
					true,
					0,
					out subId);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, bWA(), WorkerName, group.Count);
				// Fall back to polling for this group.
				FallBackToPolling(group);
				continue;
			}
			if (subResult != StatusCode.Good)
			{
				_logger.LogWarning(bWa(), WorkerName, subResult, group.Count);
				FallBackToPolling(group);
				continue;
			}
			// The id is recorded before monitored items are created, so DisconnectAsync deletes
			// the subscription even if item creation then fails.
			_subscriptionIds.Add(subId);

			// Each item reports the Value attribute, carries the tag's client handle, and uses a
			// sampling interval of 0.0 with a queue size of 1, discarding the oldest value.
			var items = group.Select(t => new MonitoredItemCreateRequest(
				new ReadValueId(t.Node, NodeAttribute.Value, null, null),
				MonitoringMode.Reporting,
				new MonitoringParameters(t.ClientHandle, 0.0, null, 1, true))).ToArray();

			try
			{
				// Result statuses are matched to tags by index. An item is polled instead when its
				// status is missing, its index lies past the end of the array, or its status is
				// not Good.
				var miResult = _client!.CreateMonitoredItems(subId, TimestampsToReturn.Both, items, out var created);
				if (miResult != StatusCode.Good)
				{
					_logger.LogWarning(bWB(), WorkerName, miResult, group.Count);
					FallBackToPolling(group);
				}
				else // an item the server refused (unknown node...) is polled, which reports its issue
					FallBackToPolling(group.Where((t, i) => created is null || i >= created.Length || !IsGood(created[i].StatusCode)).ToList());
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, bWb(), WorkerName, group.Count);
				FallBackToPolling(group);
			}
		}
	}

	/// <summary>On subscription failure, the group is polled via its node id.</summary>
	private void FallBackToPolling(IEnumerable<SubscribeTag> group)
	{
		foreach (var tag in group)
		{
			// The handle is removed first, so any notification still arriving for this tag is
			// ignored by OnSubscriptionValueChanged.
			_handleToName.TryRemove(tag.ClientHandle, out _);
			_subscribeTags.Remove(tag);
			_pollNodeByName[tag.Name] = tag.Node;
			// The substitute poll entry sets no PollCycleMs. Its read type stays in
			// _readTypeByName, so polled values are normalized the same way.
			_pollSignals.Add(new SignalConfig
			{
				Name = tag.Name,
				ProtocolAddress = tag.Node.ToString(),
				Type = VB()
			});
		}
	}

	/// <summary>Subscription notification: store the input value.</summary>
	private void OnSubscriptionValueChanged(uint clientHandle, object? value)
	{
		// Null values and handles that are no longer mapped are dropped without touching the
		// store.
		if (value is null) return;
		if (!_handleToName.TryGetValue(clientHandle, out var name)) return;
		_store.Set(name, NormalizeIncoming(name, value));
		MarkTagValid(name);
		ReportReadProgress();
	}

	internal bool NotifySubscriptionValueForTest(string signalName, object? value)
	{
		var tag = _subscribeTags.FirstOrDefault(t => t.Name == signalName);
		if (tag is null) return false;
		OnSubscriptionValueChanged(tag.ClientHandle, value);
		return true;
	}

	/// <summary>Normalize raw numbers to the declared signal type (e.g. bool/float/int) before storing.</summary>
	private object? NormalizeIncoming(string name, object? value)
	{
		// Signals without a recorded type are stored unchanged. The type tokens are tested in
		// order and the first token contained in the string wins, so a type string holding several
		// tokens converts by the earliest check.
		if (!_readTypeByName.TryGetValue(name, out var type))
			return value;
		try
		{
			// An existing value of the target type is returned as is. Any other value goes through
			// an invariant-culture Convert, so "1.5" becomes 1.5f regardless of the machine's
			// locale.
			if (type.Contains(Vi(), StringComparison.OrdinalIgnoreCase)) return value is bool b ? b : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
			if (type.Contains(fk(), StringComparison.OrdinalIgnoreCase)) return value is float f ? f : Convert.ToSingle(value, CultureInfo.InvariantCulture);
			if (type.Contains(VJ(), StringComparison.OrdinalIgnoreCase)) return value is int i ? i : Convert.ToInt32(value, CultureInfo.InvariantCulture);
			if (type.Contains(vN(), StringComparison.OrdinalIgnoreCase)) return value as string ?? value.ToString() ?? Ex();
		}
		catch (Exception)
		{
			// keep the raw value when conversion fails
		}
		return value;
	}

	/// <summary>
	/// Runs one worker cycle: fault check, session health probe, polled reads, write flush, then a
	/// delay of UpdateCycleMs. ThrowIfFaulted is called between the stages, so a fault raised by
	/// one stage is seen before the next one runs.
	/// </summary>
	protected override async Task ProcessAsync(CancellationToken ct)
	{
		ThrowIfFaulted();
		if (_client is null)
		{
			await Task.Delay(_config.UpdateCycleMs, ct);
			return;
		}

		// A faulting session must cease publishing Good quality and automatic reconnect.
		if (!_client.IsConnected)
			SessionFault(CQJ());
		// A client that reports itself disconnected raises a session fault here, before any read
		// or write is attempted.
		ThrowIfFaulted();

		PollSessionHealth();
		ThrowIfFaulted();

		if (_pollSignals.Count > 0)
			ReadOutputs();

		FlushWrites();
		ThrowIfFaulted();
		// The delay uses WriteTimeProvider, the same clock that PollDue and the write-retry
		// throttle read.
		await Task.Delay(TimeSpan.FromMilliseconds(_config.UpdateCycleMs), WriteTimeProvider, ct);
	}
	/// <summary>
	/// Good only when both OPC UA severity bits are clear. Uncertain (0x40000000) and Bad
	/// (0x80000000) codes both count as not good.
	/// </summary>
	private static bool IsGood(StatusCode status)
	{
		return ((uint)status & 0xC0000000u) == 0;
	}

	/// <summary>
	/// Masking with 0xFFFF0000 drops the low 16 info bits, so, for example, BadTimeout with extra
	/// info bits still matches BadTimeout.
	/// </summary>
	private static bool IsSessionFailure(StatusCode status)
	{
		return (status & (StatusCode)0xFFFF0000u) is
			StatusCode.BadConnectionClosed or StatusCode.BadConnectionRejected or
			StatusCode.BadCommunicationError or StatusCode.BadTimeout or
			StatusCode.BadRequestTimeout or StatusCode.BadRequestInterrupted or
			StatusCode.BadSecureChannelClosed or StatusCode.BadSecureChannelIdInvalid or
			StatusCode.BadTcpSecureChannelUnknown or StatusCode.BadSecureChannelTokenUnknown or
			StatusCode.BadSessionClosed or StatusCode.BadSessionIdInvalid or
			StatusCode.BadSessionNotActivated or StatusCode.BadShutdown or
			StatusCode.BadServerHalted or StatusCode.BadServerNotConnected;
	}

	/// <summary>
	/// Narrower set used for per-element write results: only channel and session codes in a single
	/// element's result mark the whole session as lost.
	/// </summary>
	private static bool IsSessionOrChannelFailure(StatusCode status)
	{
		return (status & (StatusCode)0xFFFF0000u) is
			StatusCode.BadSecureChannelClosed or StatusCode.BadSecureChannelIdInvalid or
			StatusCode.BadSecureChannelTokenUnknown or StatusCode.BadTcpSecureChannelUnknown or
			StatusCode.BadSessionClosed or StatusCode.BadSessionIdInvalid or StatusCode.BadSessionNotActivated;
	}

	/// <summary>
	/// The subscription probe also counts BadSubscriptionIdInvalid as fatal, because a subscription
	/// id the server no longer knows cannot deliver data.
	/// </summary>
	private static bool IsSubscriptionFailure(StatusCode status)
	{
		return IsSessionFailure(status) ||
			(status & (StatusCode)0xFFFF0000u) == StatusCode.BadSubscriptionIdInvalid;
	}

	/// <summary>
	/// Sets _sessionLost before faulting, so data-change callbacks and FlushWrites stop at once,
	/// even before the base class acts on the fault.
	/// </summary>
	private void SessionFault(string reason)
	{
		_sessionLost = true;
		Fault(new IOException(bWC() + reason + bWc()));
	}

	/// <summary>
	/// True at most once per second per probe. A null timestamp is due immediately, and the current
	/// time is stored only when the probe is due.
	/// </summary>
	private bool PollDue(ref long? previous)
	{
		var now = WriteTimeProvider.GetTimestamp();
		if (previous is { } last && WriteTimeProvider.GetElapsedTime(last, now) < TimeSpan.FromSeconds(1))
			return false;
		previous = now;
		return true;
	}

	/// <summary>
	/// A Good status resets the failure counter. A session-class status faults the session and then
	/// calls ThrowIfFaulted. Any other bad status counts toward three consecutive failures, after
	/// which that probe is disabled for the rest of the session.
	/// </summary>
	private void CheckHealthResult(StatusCode status, ref int failures, ref bool disabled,
		string service, bool subscription = false)
	{
		if (IsGood(status))
		{
			failures = 0;
			return;
		}
		if (subscription ? IsSubscriptionFailure(status) : IsSessionFailure(status))
		{
			SessionFault(service + akA() + status);
			ThrowIfFaulted();
		}
		if (++failures >= 3)
		{
			disabled = true;
			_logger.LogInformation(bWD(), WorkerName, service, status);
		}
	}

	/// <summary>
	/// Two probes with their own one-second timers: a Read of the keep-alive node, and
	/// SetPublishingMode(true) on all known subscriptions.
	/// </summary>
	private void PollSessionHealth()
	{
		if (_client is null) return;
		if (!_sessionPollingDisabled && PollDue(ref _lastSessionPoll))
		{
			// A Good service status still needs a Good first result. A missing result counts as
			// BadUnexpectedError.
			var sessionStatus = _client.Read(SessionKeepAlive, out var sessionValues);
			if (IsGood(sessionStatus))
				sessionStatus = sessionValues is { Length: > 0 } && sessionValues[0] is { } first
					? (StatusCode)first.StatusCode.GetValueOrDefault() : StatusCode.BadUnexpectedError;
			CheckHealthResult(sessionStatus, ref _sessionPollFailures,
				ref _sessionPollingDisabled, bWd());
		}

		// The subscription probe runs only when subscriptions exist. It also re-enables publishing
		// on all of them.
		if (_subscriptionIds.Count > 0 && !_subscriptionPollingDisabled && PollDue(ref _lastSubscriptionPoll))
		{
			var subStatus = _client.SetPublishingMode(true, _subscriptionIds.ToArray(), out var results);
			if (IsGood(subStatus))
			{
				// A result count different from the number of subscriptions counts as
				// BadUnexpectedError. A subscription-class element status wins at once. Otherwise
				// the last non-Good element status is used.
				subStatus = results?.Length == _subscriptionIds.Count ? StatusCode.Good : StatusCode.BadUnexpectedError;
				foreach (var result in results ?? [])
				{
					if (IsSubscriptionFailure((StatusCode)result)) { subStatus = (StatusCode)result; break; }
					if (!IsGood((StatusCode)result)) subStatus = (StatusCode)result;
				}
			}
			CheckHealthResult(subStatus, ref _subscriptionPollFailures,
				ref _subscriptionPollingDisabled, bWE(), true);
		}
	}

	/// <summary>
	/// Reads every polled signal that is due in a single Read request and applies the values
	/// through ApplyPolledValues.
	/// </summary>
	private void ReadOutputs()
	{
		if (_client is null || _pollSignals.Count == 0) return;
		// Example: with PollCycleMs 500 and the last poll 300 ms ago, the signal is skipped. A
		// cycle of 0 or less is read every ProcessAsync cycle.
		var now = Environment.TickCount64;
		// Due signals only (interval 0 = every cycle).
		var due = new List<SignalConfig>();
		foreach (var sig in _pollSignals)
		{
			var interval = sig.PollCycleMs > 0 ? sig.PollCycleMs : 0;
			if (interval != 0 && _lastPollTick.TryGetValue(sig.Name, out var last) && now - last < interval)
				continue;
			due.Add(sig);
			_lastPollTick[sig.Name] = now;
		}
		if (due.Count == 0) return;

		// The node comes from the cached parse if there is one, otherwise from parsing the
		// address, and finally NodeId(0, 0). Every due signal therefore still gets a request slot,
		// keeping the indexes aligned with results.
		var nodes = due.Select(s =>
			new ReadValueId(_pollNodeByName.TryGetValue(s.Name, out var n) ? n :
				NodeId.TryParse(s.ProtocolAddress) ?? new NodeId(0, 0), NodeAttribute.Value, null, new QualifiedName(0, null))).ToArray();

		var result = _client.Read(nodes, out var results);
		// A non-Good overall read throws out of ProcessAsync. The last-poll ticks have already
		// been advanced, so those signals wait a full interval before the next try.
		if (result != StatusCode.Good || results is null)
			throw new Exception(bWe() + result + bWc());

		ApplyPolledValues(due, results);
	}

	/// <summary>
	/// Pairs due[i] with results[i], up to the shorter of the two lengths. Non-null values are
	/// normalized and batched into one SetMany call. Null values become signal issues.
	/// </summary>
	internal void ApplyPolledValues(IReadOnlyList<SignalConfig> due, DataValue[] results)
	{
		var updates = new Dictionary<string, object?>();
		var issues = new List<SignalIssue>();
		for (var i = 0; i < due.Count && i < results.Length; i++)
		{
			var v = results[i].Value;
			if (v is not null)
			{
				updates[due[i].Name] = NormalizeIncoming(due[i].Name, v);
				MarkTagValid(due[i].Name);
			}
			else
				issues.Add(new SignalIssue(due[i].Name,
					bWF(),
					bWf() + due[i].ProtocolAddress + bWG()));
		}
		// Read issues are replaced on every call, so they list only problems from the signals read
		// in this call.
		_readIssues.Clear();
		_readIssues.AddRange(issues);
		PublishSignalIssues();
		if (updates.Count > 0)
		{
			ReportReadProgress();
			_store.SetMany(updates);
		}
	}

	/// <summary>
	/// Sends queued writes in one Write call and maps each element status back to its signal, in
	/// _writeOrder order.
	/// </summary>
	private void FlushWrites()
	{
		if (_client is null || (_writes.IsEmpty && _delayedWrites.Count == 0)) return;
		// With writes to the PLC disabled, every queued and delayed value is discarded and a
		// warning is logged only once.
		if (!ShouldWriteToPlc)
		{
			_writes.DropAll();
			_delayedWrites.Clear();
			if (!_writeGateWarned)
			{
				_writeGateWarned = true;
				_logger.LogWarning(bWg(), WorkerName);
			}
			return;
		}
		// BuildWriteValues may itself fault the session while resolving a data type, which is why
		// the session is checked after it runs.
		var values = BuildWriteValues();
		if (values.Length == 0) return;

		StatusCode writeStatus;
		uint[]? results;
		bool sessionLost;
		// Values already built are put back in the queue rather than lost when the session has
		// dropped or admission closed meanwhile.
		if (_sessionLost || !_writes.WritesAdmitted)
		{
			foreach (var (name, value) in _writeOrder)
				_writes.Requeue(name, value);
			return;
		}
		if (!ShouldWriteToPlc)
		{
			_writes.DropAll();
			_delayedWrites.Clear();
			return;
		}
		try
		{
			// An exception requeues every pending value as a retryable failure and treats the
			// session as lost.
			writeStatus = _client.Write(values, out results);
		}
		catch (Exception ex)
		{
			foreach (var (name, value) in _writeOrder)
				FailWrite(name, value, ex.Message, true);
			SessionFault(bWH() + ex.Message);
			return;
		}
		// A session-class overall status faults the session after each element has been recorded.
		sessionLost = IsSessionFailure(writeStatus);
		for (var i = 0; i < _writeOrder.Count; i++)
		{
			var (name, value) = _writeOrder[i];
			// When the overall status is not Good, every element takes it. When it is Good but a
			// result is missing, that element counts as BadUnexpectedError.
			var elementStatus = IsGood(writeStatus)
				? results is not null && i < results.Length
					? (StatusCode)results[i] : StatusCode.BadUnexpectedError
				: writeStatus;
			if (IsGood(elementStatus))
			{
				_writeFailures.Remove(name);
				if (_writeIssues.Remove(name)) PublishSignalIssues();
				continue;
			}

			// Only channel or session codes in an element's result flag the session as lost.
			// Ordinary per-node errors do not.
			sessionLost |= IsSessionOrChannelFailure(elementStatus);
			// A type mismatch clears the cached type, so the next write re-reads the node's
			// DataType attribute.
			if ((elementStatus & (StatusCode)0xFFFF0000u) == StatusCode.BadTypeMismatch && _writeTags.TryGetValue(name, out var tag))
			{
				tag.TypeResolved = false;
				tag.BuiltInType = null;
			}
			// Deterministic codes such as BadNotWritable are not retried. Every other non-Good
			// element status is requeued.
			FailWrite(name, value, bWH() + elementStatus,
				!IsDeterministicWriteFailure(elementStatus));
		}
		if (sessionLost)
			SessionFault(bWH() + writeStatus + bWh());
	}

	/// <summary>
	/// Drains admitted writes, merges delayed writes that are no longer throttled, coerces each
	/// value to its node's type, and records the matching _writeOrder entry. Returns an empty array
	/// when admission is closed.
	/// </summary>
	internal WriteValue[] BuildWriteValues()
	{
		var list = new List<WriteValue>();
		_writeOrder.Clear();
		// Admission is checked again after draining: a value drained while admission closed is
		// kept in _delayedWrites rather than dropped.
		if (!_writes.WritesAdmitted) return [];
		_writes.Drain(_writeDrain);
		if (!_writes.WritesAdmitted)
		{
			foreach (var (name, value) in _writeDrain)
				_delayedWrites[name] = value;
			return [];
		}
		// A freshly drained value supersedes a delayed value of the same name, so only the newest
		// value is written.
		foreach (var (name, _) in _writeDrain)
			_delayedWrites.Remove(name);
		foreach (var pending in _delayedWrites)
			if (!WriteRetryThrottled(pending.Key)) _writeDrain.Add(pending);
		// Names without a write tag are skipped and not kept. A throttled name goes back to
		// _delayedWrites with its value.
		foreach (var (name, value) in _writeDrain)
		{
			if (!_writeTags.TryGetValue(name, out var tag)) continue;
			if (WriteRetryThrottled(name))
			{
				_delayedWrites[name] = value;
				continue;
			}
			_delayedWrites.Remove(name);
			try
			{
				// Coerce to the node's built-in data type.
				var dv = new DataValue(CoerceForNode(tag, value));
				// The WriteValue and its _writeOrder entry are added together, so the array
				// indexes and _writeOrder indexes always match.
				list.Add(new WriteValue(tag.Node, NodeAttribute.Value, null, dv));
				_writeOrder.Add(new KeyValuePair<string, object>(name, value));
			}
			catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
			{
				// A value that cannot be coerced is a permanent failure: it is reported as an
				// issue and not requeued.
				FailWrite(name, value, bWI() + ex.Message, false);
				continue;
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Codes for which resending the same value is not expected to succeed. FlushWrites does not
	/// retry them.
	/// </summary>
	private static bool IsDeterministicWriteFailure(StatusCode status)
	{
		return (status & (StatusCode)0xFFFF0000u) is
			StatusCode.BadOutOfRange or StatusCode.BadNotWritable or StatusCode.BadWriteNotSupported or
			StatusCode.BadUserAccessDenied or StatusCode.BadNodeIdInvalid or StatusCode.BadNodeIdUnknown or
			StatusCode.BadAttributeIdInvalid or StatusCode.BadTypeMismatch or
			StatusCode.BadEncodingError or StatusCode.BadEncodingLimitsExceeded;
	}

	/// <summary>
	/// Throttled once a signal has 3 retryable failures and its last failure is under a second old.
	/// From then on a failing signal is retried about once per second.
	/// </summary>
	private bool WriteRetryThrottled(string name) =>
		_writeFailures.TryGetValue(name, out var failure) && failure.Attempts >= 3 &&
		WriteTimeProvider.GetElapsedTime(failure.NextRetry, WriteTimeProvider.GetTimestamp()) < TimeSpan.FromSeconds(1);

	/// <summary>
	/// Retryable failures requeue the value and raise the attempt count, capped at 3. Non-retryable
	/// failures clear the tracking. Example: the first transient failure logs a warning, the second
	/// is silent, and the third publishes an issue and starts throttling.
	/// </summary>
	private void FailWrite(string name, object? value, string error, bool retry)
	{
		ReportWriteFailure(name);
		_writeFailures.TryGetValue(name, out var previous);
		var attempts = retry ? Math.Min(previous.Attempts + 1, 3) : 0;
		if (retry)
		{
			_writes.Requeue(name, value);
			_writeFailures[name] = (attempts,
				WriteTimeProvider.GetTimestamp());
		}
		else _writeFailures.Remove(name);
		// An issue is published on a permanent failure, or when the third retryable failure is
		// reached.
		if (!retry || attempts == 3)
		{
			_writeIssues[name] = error;
			PublishSignalIssues();
		}
		if (attempts == 1 || !retry)
			_logger.LogWarning(bWi(),
				WorkerName, name, error, retry ? bWj() : bWJ());
	}

	/// <summary>
	/// Publishes read issues together with one issue per signal in _writeIssues.
	/// </summary>
	private void PublishSignalIssues()
	{
		SetSignalIssues([.. _readIssues, .. _writeIssues.Select(pair => new SignalIssue(pair.Key,
			brK(), pair.Value))]);
	}

	/// <summary>
	/// Resolves the node's built-in type once per tag, then converts the value with invariant
	/// culture. Example: type 6 turns "42" into the Int32 42. An unknown or unresolved type sends
	/// the value unchanged.
	/// </summary>
	private object? CoerceForNode(WriteTag tag, object? value)
	{
		// The out argument writes TypeResolved directly on the tag. A failed lookup leaves it
		// false, so the next write retries the lookup.
		if (!tag.TypeResolved)
		{
			tag.BuiltInType = TryReadBuiltInType(tag.Node, out tag.TypeResolved);
		}
		if (tag.BuiltInType is not { } t) return value;
		try
		{
			// OPC UA built-in data type ids: 1 Boolean ... 12 String.
			return t switch
			{
				1 => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
				2 => Convert.ToSByte(value, CultureInfo.InvariantCulture),
				3 => Convert.ToByte(value, CultureInfo.InvariantCulture),
				4 => Convert.ToInt16(value, CultureInfo.InvariantCulture),
				5 => Convert.ToUInt16(value, CultureInfo.InvariantCulture),
				6 => Convert.ToInt32(value, CultureInfo.InvariantCulture),
				7 => Convert.ToUInt32(value, CultureInfo.InvariantCulture),
				8 => Convert.ToInt64(value, CultureInfo.InvariantCulture),
				9 => Convert.ToUInt64(value, CultureInfo.InvariantCulture),
				10 => Convert.ToSingle(value, CultureInfo.InvariantCulture),
				11 => Convert.ToDouble(value, CultureInfo.InvariantCulture),
				12 => Convert.ToString(value, CultureInfo.InvariantCulture) ?? Ex(),
				_ => value
			};
		}
		catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
		{
			_logger.LogWarning(bWK(),
				WorkerName, tag.Name, value, t);
			// Rethrown after logging, so BuildWriteValues reports the failure as a permanent write
			// failure for this value.
			throw;
		}
	}

	/// <summary>
	/// Reads the DataType attribute of the node. Resolved is true whenever the item read is Good,
	/// but a type id is returned only for a namespace-0 numeric id from 1 to 12. Other types stay
	/// resolved and return null, so they are not looked up again.
	/// </summary>
	private uint? TryReadBuiltInType(NodeId node, out bool resolved)
	{
		resolved = false;
		var client = _client;
		if (client is null) return null;
		try
		{
			var requests = new[] { new ReadValueId(node, NodeAttribute.DataType, null, new QualifiedName(0, null)) };
			var status = client.Read(requests, out var results);
			// A session-class status raises a session fault here, from inside BuildWriteValues.
			if (IsSessionFailure(status))
				SessionFault(bWk() + status);
			if (IsGood(status) && results is not null && results.Length > 0 &&
				results[0] is { } value && IsGood((StatusCode)value.StatusCode.GetValueOrDefault()))
			{
				resolved = true;
				if (value.Value is NodeId dataType &&
					dataType.NamespaceIndex == 0 && dataType.IdType == NodeIdNetType.Numeric &&
					dataType.NumericIdentifier is >= 1 and <= 12)
					return dataType.NumericIdentifier;
			}
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, bWL(), WorkerName, node);
			// Only transport-level exceptions, or a client that reports itself disconnected, fault
			// the session. Other exceptions just leave the type unresolved.
			if (ex is IOException or System.Net.Sockets.SocketException or ObjectDisposedException || !client.IsConnected)
				SessionFault(bWk() + ex.Message);
		}
		return null;
	}

	/// <summary>
	/// Applies FlushWrites' write gate before building, without needing a connected client.
	/// </summary>
	internal WriteValue[] BuildWriteValuesForTest()
	{
		if (_writes.IsEmpty && _delayedWrites.Count == 0) return [];
		if (!ShouldWriteToPlc)
		{
			_writes.DropAll();
			_delayedWrites.Clear();
			return [];
		}
		return BuildWriteValues();
	}

	/// <summary>
	/// The generation is incremented first, so callbacks from the old client are ignored during
	/// teardown. Write state is cleared and issues republished, deleting subscriptions is best
	/// effort, and callbacks are detached before the client is disposed. The fault is cleared last.
	/// </summary>
	protected override Task DisconnectAsync()
	{
		Interlocked.Increment(ref _sessionGeneration);
		ClearStoreSubscriptions();
		_writes.Clear();
		_delayedWrites.Clear();
		_writeFailures.Clear();
		_writeIssues.Clear();
		_writeOrder.Clear();
		_writeTags.Clear();
		PublishSignalIssues();
		// Failures while deleting subscriptions are swallowed, so a dead connection cannot stop
		// the rest of the cleanup.
		if (_client is not null && _subscriptionIds.Count > 0)
		{
			try
			{
				_client.DeleteSubscription(_subscriptionIds.ToArray(), out _);
			}
			catch
			{
				// connection might already be gone
			}
		}
		_subscriptionIds.Clear();
		_subscribeTags.Clear();
		_handleToName.Clear();
		_pollSignals.Clear();
		_pollNodeByName.Clear();
		_lastPollTick.Clear();
		if (_client is not null)
		{
			_client.DataChange = null;
			_client.CallbackError = null;
			_client.ConnectionLost = null;
			_client.SubscriptionStatus = null;
			try { _client.Dispose(); } catch {}
			_client = null;
		}
		ClearFault();
		return Task.CompletedTask;
	}

	// ---------- Discovery ----------
	public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
	{
		// Discovery uses its own client and session, independent of the worker's connection, and
		// disposes it when done.
		var uri = new Uri(_config.Endpoint ?? BWG());
		using var client = new Client(uri.Host, uri.Port, 10, 262144);
		if (client.Connect() != StatusCode.Good) throw new Exception(CQf());

		var apiResult = client.OpenSecureChannel(MessageSecurityMode.None, SecurityPolicy.None, null);
		if (apiResult != StatusCode.Good) throw new Exception(CQG());

		var apiSession = client.CreateSession(MakeAppDesc(CQg(), CQH()), CQH(), 30);
		if (apiSession != StatusCode.Good) throw new Exception(CQh());

		var apiActivate = client.ActivateSession(new UserIdentityAnonymousToken(CQE()), Array.Empty<string>());
		if (apiActivate != StatusCode.Good) throw new Exception(CQI());

		var discovered = new List<DiscoveredSignal>();
		// The browse starts at the node parsed from CQi(), with NodeId(0, 85) used if parsing
		// fails.
		var rootNode = NodeId.TryParse(CQi()) ?? new NodeId(0, 85);

		// Empty display and key paths mark the root. Each browse level then appends segments
		// joined with RJ().
		BrowseNode(client, rootNode, Ex(), Ex(), discovered, 0, ct);
		// Cleared keys leave the affected signals in the result, only without a SymbolKey.
		ExcludeSymbolKeyCollisions(discovered);
		client.Dispose();

		return await Task.FromResult(discovered);
	}

	/// <summary>
	/// Name and ProtocolAddress are both the node id string. SymbolKey falls back to the display
	/// browse path when no key is given.
	/// </summary>
	internal static DiscoveredSignal MapVariable(NodeId nodeId, string displayName,
		string browsePath, object? dataTypeAttribute, object? accessLevelAttribute, string? symbolKey = null)
	{
		var id = nodeId.ToString();
		return new DiscoveredSignal
		{
			Name = id,
			DisplayName = displayName,
			DataType = DataTypeName(dataTypeAttribute),
			Direction = DirectionFromAccessLevel(accessLevelAttribute),
			BrowsePath = browsePath,
			SymbolKey = symbolKey ?? browsePath,
			ProtocolAddress = id
		};
	}

	/// <summary>
	/// Namespace-0 numeric ids 1 to 29 index BuiltInTypeNames. Any other NodeId gives its own
	/// string form, and a value that is not a NodeId gives the Ex() name.
	/// </summary>
	internal static string DataTypeName(object? dataTypeAttribute) =>
		dataTypeAttribute is NodeId dataType && dataType.NamespaceIndex == 0 &&
			dataType.IdType == NodeIdNetType.Numeric &&
			dataType.NumericIdentifier > 0 &&
			dataType.NumericIdentifier < BuiltInTypeNames.Length
				? BuiltInTypeNames[dataType.NumericIdentifier]
				: dataTypeAttribute is NodeId custom
					? custom.ToString()
					: Ex();

	/// <summary>
	/// Indexed by OPC UA built-in type id. Its 30 entries cover ids 0 to 29, with entry 0 unused by
	/// DataTypeName.
	/// </summary>
	private static readonly string[] BuiltInTypeNames = [
		Ex(), fb(), fc(), fd(), fe(), ff(), fg(), fh(), fi(), fj(), fk(), fl(), fm(), fn(),
		fo(), fp(), fq(), fr(), fs(), ft(), fu(), fv(), fw(), fx(), Fw(), fy(), Fx(), Fy(), Fz(), fa()];

	/// <summary>
	/// Renders the AccessLevel attribute value into a signal direction.
	/// OPC UA: CurrentRead = bit 0, CurrentWrite = bit 1.
	/// </summary>
	internal static string DirectionFromAccessLevel(object? accessLevelAttribute)
	{
		// A value that is not IConvertible, or that cannot convert to Int32, gives the same
		// direction as read-plus-write.
		if (accessLevelAttribute is not IConvertible convertible)
			return SU();
		int mask;
		try
		{
			mask = convertible.ToInt32(CultureInfo.InvariantCulture);
		}
		catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
		{
			return SU();
		}

		// Example: AccessLevel 1 yields the read-only direction, 2 the write-only one, and 3 or 0
		// the fallback.
		var canRead = (mask & 0x01) != 0;
		var canWrite = (mask & 0x02) != 0;

		if (canRead && !canWrite) return vl();
		if (canWrite && !canRead) return vM();
		return SU(); // read+write or neither: no clean direction
	}

	/// <summary>One namespace-qualified browse-path segment for the symbol key.</summary>
	internal static string SymbolPathSegment(ushort namespaceIndex, string? name)
		=> namespaceIndex.ToString(CultureInfo.InvariantCulture) + QD() +
			(name ?? Ex()).Replace(aYq(), aYR()).Replace(RJ(), bWl());

	/// <summary>Duplicate symbol keys are not specific enough, so they are cleared.</summary>
	internal static int ExcludeSymbolKeyCollisions(List<DiscoveredSignal> signals)
	{
		// Empty or null keys are ignored. Keys are compared ordinally, so "A" and "a" do not
		// collide.
		var duplicates = signals.Where(x => !string.IsNullOrEmpty(x.SymbolKey))
			.GroupBy(x => x.SymbolKey, StringComparer.Ordinal).Where(g => g.Count() > 1)
			.Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
		var cleared = 0;
		foreach (var signal in signals)
		{
			// Example: keys "x", "x" and "y" clear both "x" entries and return 2.
			if (signal.SymbolKey is not null && duplicates.Contains(signal.SymbolKey))
			{
				signal.SymbolKey = null;
				cleared++;
			}
		}
		return cleared;
	}

	/// <summary>The server's advertised Read MaxOperationsPerRequest, bounded.</summary>
	private static int ReadMaxOperations(Client client)
	{
		try
		{
			// Reads the Value of namespace-0 node 11705 as the server's limit. A positive value is
			// capped at 10000, and anything else or any exception falls back to
			// DefaultMaxReadOperations.
			var requests = new[] { new ReadValueId(new NodeId(0, 11705), NodeAttribute.Value, null, new QualifiedName(0, null)) };
			if (client.Read(requests, out var results) == StatusCode.Good
				&& results is { Length: > 0 } && GoodValue(results[0]) is IConvertible max
				&& max.ToInt64(CultureInfo.InvariantCulture) is > 0 and var limit)
			{
				return (int)Math.Min(limit, 10000);
			}
		}
		catch (Exception)
		{
			// Fall back to the conservative default when the limit is unavailable.
		}
		return DefaultMaxReadOperations;
	}

	/// <summary>
	/// DataType and AccessLevel for all nodes in one read per group: the server's advertised
	/// MaxOperationsPerRequest is the upper bound, and when a request fails outright (not per-item
	/// status codes), the group is bisected so a server with a lower effective limit still yields
	/// metadata for the supported part.
	/// </summary>
	private static Dictionary<NodeId, (object? DataType, object? AccessLevel)> ReadVariableAttributes(
		Client client, List<NodeId> nodes)
	{
		// An empty list returns at once, without reading the server limit.
		if (nodes.Count == 0)
			return new Dictionary<NodeId, (object? DataType, object? AccessLevel)>();
		var maxOperations = ReadMaxOperations(client);
		// A non-Good read or an exception becomes null, which the core treats as a failed group
		// and bisects.
		return ReadVariableAttributes(requests =>
		{
			try
			{
				return client.Read(requests, out var res) == StatusCode.Good ? res : null;
			}
			catch (Exception)
			{
				return null;
			}
		}, nodes, maxOperations);
	}

	/// <summary>Transport-independent core of <see cref="ReadVariableAttributes(Client, List{NodeId})"/>.</summary>
	internal static Dictionary<NodeId, (object? DataType, object? AccessLevel)> ReadVariableAttributes(
		Func<ReadValueId[], DataValue[]?> read, List<NodeId> nodes, int maxOperations)
	{
		var result = new Dictionary<NodeId, (object?, object?)>();
		// Two attributes per node; halving the group on failure keeps subsequent reads within the limit.
		var maxNodesPerGroup = Math.Max(1, maxOperations / 2);
		var pending = new Stack<(int Start, int Count)>();
		// Groups are pushed from the last to the first, so they pop in list order. Example: 7
		// nodes at 2 per group push (6,1), (4,2), (2,2), (0,2) and then read from offset 0.
		for (var groupStart = ((nodes.Count - 1) / maxNodesPerGroup) * maxNodesPerGroup;
			groupStart >= 0 && nodes.Count > 0;
			groupStart -= maxNodesPerGroup)
		{
			pending.Push((groupStart, Math.Min(maxNodesPerGroup, nodes.Count - groupStart)));
		}
		while (pending.Count > 0)
		{
			var (start, count) = pending.Pop();
			var requests = new ReadValueId[count * 2];
			for (var i = 0; i < count; i++)
			{
				requests[2 * i] = new ReadValueId(nodes[start + i], NodeAttribute.DataType, null, new QualifiedName(0, null));
				requests[2 * i + 1] = new ReadValueId(nodes[start + i], NodeAttribute.AccessLevel, null, new QualifiedName(0, null));
			}
			DataValue[]? results;
			try
			{
				results = read(requests);
			}
			catch (Exception)
			{
				results = null;
			}
			// A failed group of 5 splits into (start, 2) and (start + 2, 3). The first half is
			// pushed last, so it is retried first.
			if (results is null)
			{
				// A single node that fails here keeps the default data type and direction; a bigger group is halved.
				if (count > 1)
				{
					var half = count / 2;
					pending.Push((start + half, count - half));
					pending.Push((start, half));
				}
				continue;
			}
			// A short result array only fills the nodes it fully covers. Nodes left out have no
			// entry, and BrowseNode then maps them with null attributes.
			for (var i = 0; i < count && 2 * i + 1 < results.Length; i++)
			{
				// Bad per-item statuses leave the default data type and direction.
				result[nodes[start + i]] = (GoodValue(results[2 * i]), GoodValue(results[2 * i + 1]));
			}
		}
		return result;
	}

	/// <summary>
	/// Only the Bad severity bit is tested, so Uncertain values are kept. A value with no status
	/// code is also kept.
	/// </summary>
	private static object? GoodValue(DataValue? value) =>
		value is not null && (value.StatusCode is null || ((uint)value.StatusCode & 0x80000000u) == 0)
			? value.Value
			: null;

	/// <summary>
	/// Depth-first browse of forward references, recursing into Object nodes and mapping Variable
	/// nodes. Other node classes are ignored.
	/// </summary>
	private static void BrowseNode(Client client, NodeId nodeId, string path, string keyPath, List<DiscoveredSignal> results, int depth, CancellationToken ct)
	{
		// Returns quietly when cancelled on entry. A recursion started from depth 0 browses at
		// most six levels.
		if (depth > 5 || ct.IsCancellationRequested) return;
		// The cap is checked only on entry, so the references of a single node can still push the
		// list past 500.
		if (results.Count > 500) return;

		var descriptions = new[]
		{
			new BrowseDescription(nodeId, BrowseDirection.Forward, NodeId.Zero, true, uint.MaxValue, BrowseResultMask.All)
		};

		var status = client.Browse(descriptions, 10000, out var r);
		if (status != StatusCode.Good || r is null || r.Length == 0) return;

		var refs = r[0].Refs;
		if (refs is null) return;

		// Attributes for all variables under this node are read in batches before the loop, rather
		// than one read per variable.
		var variables = refs.Where(r => r.NodeClass == NodeClass.Variable).ToList();
		var attributes = ReadVariableAttributes(client, variables.Select(v => v.TargetId).ToList());

		foreach (var rn in refs)
		{
			ct.ThrowIfCancellationRequested();

			// The display path joins DisplayName texts. The key path joins namespace-qualified
			// BrowseNames, so two nodes with the same display name can still get different keys.
			var childPath = string.IsNullOrEmpty(path) ? rn.DisplayName.Text : path + RJ() + rn.DisplayName.Text;
			var childKey = (string.IsNullOrEmpty(keyPath) ? Ex() : keyPath + RJ()) +
				SymbolPathSegment(rn.BrowseName.NamespaceIndex, rn.BrowseName.Name);

			if (rn.NodeClass == NodeClass.Variable)
			{
				// A node missing from the attribute map gets null data type and access level,
				// which map to the default type name and direction.
				attributes.TryGetValue(rn.TargetId, out var attrs);
				results.Add(MapVariable(rn.TargetId, rn.DisplayName.Text ?? Ex(), childPath,
					attrs.DataType, attrs.AccessLevel, childKey));
			}
			else if (rn.NodeClass == NodeClass.Object)
			{
				BrowseNode(client, rn.TargetId, childPath, childKey, results, depth + 1, ct);
			}
		}
	}

	/// <summary>
	/// Per-output cache of the target node and its resolved built-in type. TypeResolved and
	/// BuiltInType are reset by BadTypeMismatch, by a resync and by failed lookups.
	/// </summary>
	private sealed class WriteTag
	{
		public string Name = Ex();
		public NodeId Node = null!;
		public bool TypeResolved;
		public uint? BuiltInType;
	}
	/// <summary>
	/// ClientHandle is the monitored-item handle that _handleToName maps back to Name.
	/// </summary>
	private sealed class SubscribeTag { public string Name = Ex(); public NodeId Node = null!; public uint ClientHandle; }
}
