/*
 * Connects to a rosbridge WebSocket server, binds configured signals to fields of ROS topic
 * messages and ROS service requests and responses, and moves values both ways between the signal
 * store and the server. ConnectAsync first runs CompileSignals, which rebuilds Topic and
 * UserService entries with their Bindings and records configuration issues, then attaches a
 * WebSocketPump whose receive loop feeds DispatchIncoming and subscribes or advertises each topic.
 * ProcessAsync runs each cycle, flushing user service calls and drained write values into each
 * topic's cached message and publishing it when due. Discovery reuses the live pump or opens a
 * temporary one and matches rosapi replies to callers by id. Issues live under _issueGate and are
 * republished as one combined list on every change.
 */
#nullable enable

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Ros;

namespace dalnebex.Connect.Workers;

/// <summary>One <c>rosbridge_server</c> WebSocket JSON-protocol client for a
/// <see cref="BridgeKind.Ros"/> interface. Subscribes to configured ROS topics
/// and publishes received messages into the signal store as Read signals, and
/// publishes dirty Write signals on their configured topic.</summary>
public sealed class RosWorker : WorkerBase, dalnebex.Connect.Api.IDiscoveryCapable
{
	private readonly InterfaceConfig _config;
	private readonly SignalStore _store;
	private readonly ILogger<RosWorker> _logger;
	private readonly WriteBindings _writes;
	/// <summary>
	/// Live rosbridge connection; its receive loop calls DispatchIncoming, and SendAsync writes
	/// through it.
	/// </summary>
	private readonly WebSocketPump _pump = new();
	/// <summary>
	/// Reassembles fragmented frames for the live connection only; discovery on a temporary pump
	/// uses its own assembler, so the two streams never mix partial fragments.
	/// </summary>
	private readonly RosFragmentAssembler _fragments = new();
	/// <summary>
	/// Reused buffer that _writes.Drain fills on each flush, holding write signal names with their
	/// pending values.
	/// </summary>
	private readonly List<KeyValuePair<string, object>> _drain = [];
	/// <summary>
	/// One Topic per exact topic name, shared by every read and write binding on that name, so all
	/// fields of one message are encoded into one cached object.
	/// </summary>
	private readonly Dictionary<string, Topic> _topics = new(StringComparer.Ordinal);
	/// <summary>
	/// Maps a write signal name to its topic and binding, so a drained value can be located in the
	/// right message field; signals not found here are skipped during a flush.
	/// </summary>
	private readonly Dictionary<string, (Topic Topic, Binding Binding)> _writeSignals =
		new(StringComparer.Ordinal);

	/// <summary>
	/// Set once the seat warning is logged and reset after a successful send, so the warning
	/// repeats only after writes were admitted again in between.
	/// </summary>
	private bool _writeGateWarned;

	/// <summary>
	/// Guards both issue collections: RuntimeIssue is reached from DispatchIncoming in the pump's
	/// receive loop as well as from compile and flush code.
	/// </summary>
	private readonly object _issueGate = new();
	private readonly List<SignalIssue> _configurationIssues = [];
	/// <summary>
	/// Keyed by signal name and issue kind, so one signal can carry several kinds at once and a
	/// repeat with an unchanged message causes no republish.
	/// </summary>
	private readonly Dictionary<(string Name, string Kind), SignalIssue> _runtimeIssues = new();

	/// <summary>
	/// Bound signal counts are written with Volatile.Write in CompileSignals and read with
	/// Volatile.Read by StatusDetails.
	/// </summary>
	private int _readSignalCount;
	private int _writeSignalCount;
	private DateTimeOffset? _connectedSince;
	/// <summary>
	/// Volatile because it is written from the receive loop and read by the UI status poll.
	/// </summary>
	private volatile string? _statusDetail;

	/// <summary>
	/// Configured services by exact service name; filled by CompileUserServices before signals are
	/// compiled, so CompileServiceBinding can find them.
	/// </summary>
	private readonly Dictionary<string, UserService> _userServices = new(StringComparer.Ordinal);
	/// <summary>
	/// In-flight user service calls by request id; concurrent because DispatchIncoming completes
	/// them from the receive loop while the flush path adds and removes entries.
	/// </summary>
	private readonly ConcurrentDictionary<string, UserServiceCall> _userServiceCalls = new(StringComparer.Ordinal);
	/// <summary>
	/// A rising edge that finds this many calls already pending for the same service is refused
	/// with a queue-full error instead of being sent.
	/// </summary>
	private const int MaxServiceCallsPerTag = 16;

	public RosWorker(InterfaceConfig config, SignalStore store, ILogger<RosWorker> logger)
		: base(logger)
	{
		_config = config;
		_store = store;
		_logger = logger;
		// Write bindings are created once here; CompileSignals clears and refills them on every
		// connect.
		_writes = CreateWriteBindings(store);
	}

	public override string WorkerName => "RosWorker/" + _config.Id;
	public string InterfaceId => _config.Id;
	/// <summary>
	/// Both the interface opt-in and a held write seat are needed; either one missing turns every
	/// topic publish and service call into a refused write.
	/// </summary>
	internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

	/// <summary>
	/// Drops every queued write value and the Dirty/Retry flags so nothing from before a reconnect
	/// is published; the cached message objects keep their last encoded field values.
	/// </summary>
	protected override void DiscardPendingWrites()
	{
		_drain.Clear();
		foreach (var topic in _topics.Values)
		{
			topic.Values.Clear();
			topic.Dirty = false;
			topic.Retry = false;
		}
		foreach (var service in _userServices.Values)
		{
			// A command already true at connect must not fire once connected; a
			// fresh rising edge after the connection is up still will.
			service.Trigger!.Disarm();
			service.Trigger.Arm(_store);
		}
	}

	protected override int ReconnectDelaySec => _config.ReconnectDelaySec;
	/// <summary>
	/// Keeps the refresh interval in 0..3600 seconds; for example 7200 becomes 3600 and -5 becomes
	/// 0.
	/// </summary>
	protected override int WriteRefreshSec => Math.Clamp(_config.WriteRefreshSec, 0, 3600);
	protected override bool WriteResyncAllowed => ShouldWriteToPlc;
	/// <summary>ROS publishes only on change, so after (re)connect a still downstream consumer
	/// would never see the current value until the next change — seed every bridged write signal.</summary>
	protected override bool SeedOnConnect => true;

	/// <summary>Connection detail for the Test Dialog: connect time, bound read and write signal
	/// counts and the last server status. Cheap reads only — polled on the UI tick while connected.</summary>
	public override object? StatusDetails =>
		new ConnectionDetails(_connectedSince, Volatile.Read(ref _readSignalCount),
			Volatile.Read(ref _writeSignalCount), Volatile.Read(ref _statusDetail));

	/// <summary>Synchronous connect contract violations: the rosbridge URL must be an absolute
	/// WebSocket URL. The error is safe to show and log.</summary>
	public override string? PreflightConfigurationError()
	{
		// Valid only with a ROS section and an absolute URL using the WebSocket scheme or its
		// secure form; for example an http address or a relative path yields the error text.
		bool valid = _config.Ros is not null
			&& Uri.TryCreate(_config.Ros.Url, UriKind.Absolute, out var uri)
			&& (uri.Scheme is RosAutoSignals.WebSocketScheme or RosAutoSignals.WebSocketSecureScheme);
		return valid ? null : "The ROS URL must be an absolute ws:// or wss:// address.";
	}

	protected override async Task ConnectAsync(CancellationToken ct)
	{
		// Rejects a bad URL before any socket is created, as a configuration error rather than a
		// connection failure.
		if (PreflightConfigurationError() is { } preflight) throw new WorkerConfigurationException(preflight);
		// Signals are recompiled on every connect, so configuration issues and bindings reflect
		// the current configuration each time.
		CompileSignals();
		var socket = new ClientWebSocket();
		// A failed connect disposes the socket before rethrowing, so a retry never leaks the
		// unattached socket; the original exception propagates unchanged.
		try
		{
			await socket.ConnectAsync(new Uri(_config.Ros!.Url), ct);
		}
		catch
		{
			socket.Dispose();
			throw;
		}
		// Attach first, then drop any half-assembled fragments from an earlier connection and
		// clear fault and status, before the receive loop can deliver new frames.
		_pump.Attach(socket);
		_fragments.Clear();
		ClearFault();
		_statusDetail = null;
		_connectedSince = WriteTimeProvider.GetUtcNow();
		// On a receive error, pending discovery calls bound to this pump fail first, then the
		// worker is faulted so the next ProcessAsync throws from ThrowIfFaulted.
		_pump.StartReceiveLoop(DispatchIncoming, ex =>
		{
			FailServiceCalls(_pump, ex);
			Fault(ex);
		}, _logger, WorkerName, "rosbridge");

		foreach (var topic in _topics.Values)
		{
			var settings = topic.Settings;
			// Subscribe only topics that have read bindings; a blank message type is sent as null.
			if (topic.Reads.Count > 0)
			{
				await SendAsync(RosWireProtocol.Subscribe(settings.Topic, string.IsNullOrWhiteSpace(settings.MessageType) ? null : settings.MessageType,
					settings.ThrottleRateMs, settings.QueueLength), ct);
				topic.Subscribed = true;
			}
			// Advertise only topics with write bindings and a known message type; topics with an
			// unknown type are neither advertised nor published, because their Cache is null.
			if (topic.Writes.Count > 0 && topic.Type is not null)
			{
				await SendAsync(RosWireProtocol.Advertise(settings.Topic, settings.MessageType), ct);
				topic.Advertised = true;
			}
		}
		// Seeds every bound write signal so the current values are published after connect even if
		// they never change, matching SeedOnConnect.
		_writes.SeedAll(null);
		// Triggers are armed last, after subscriptions and seeding, so a call edge is only taken
		// once the connection is fully set up.
		foreach (var service in _userServices.Values)
			service.Trigger!.Arm(_store);
	}

	internal void CompileSignalsForTest() => CompileSignals();
	internal Task ConnectForTestAsync(CancellationToken ct = default) => ConnectAsync(ct);
	internal Task DisconnectForTestAsync() => DisconnectAsync();
	internal Task FlushWritesForTestAsync(CancellationToken ct = default) => FlushWritesToAsync(SendAsync, ct);
	/// <summary>
	/// Order matters: user services compile before signals so service addresses are recognised,
	/// robot topics compile before signals so their mode, InvalidShape and PoseWrite are set, and
	/// robot defaults run after all explicit signals so only unbound slots get default tags.
	/// </summary>
	private void CompileSignals()
	{
		DisarmUserServices();
		_writes.Clear();
		ClearStoreSubscriptions();
		_topics.Clear();
		_writeSignals.Clear();
		lock (_issueGate)
		{
			_configurationIssues.Clear();
			_runtimeIssues.Clear();
		}
		CompileUserServices();
		CompileRobotTopics();
		foreach (var signal in _config.Signals)
		{
			// A Type without a direction gets one: types containing the write direction become
			// write plus the data kind, others get the default read prefix, and an unknown data
			// type falls back to Double.
			var wireType = SignalDirection.HasDirection(signal.Type)
				? signal.Type : (signal.Type.Contains(RosWireProtocol.WriteDirection, StringComparison.OrdinalIgnoreCase) ? RosWireProtocol.WriteDirection + " " : RosWireProtocol.DefaultTypePrefix) + (SignalDataType.KindOf(signal.DataType) ?? SignalDataType.Double);
			var kind = ValueKind(wireType);
			// Registration happens before address checks, so even a rejected signal exists in the
			// store with its default value; string kinds start as the empty string.
			_store.Register(signal.Name, wireType, kind == SignalDataType.String ? string.Empty : SignalValues.Default(wireType));
			// Direction is a case-insensitive substring test on the wire type, the same test used
			// when building it above.
			var isWrite = wireType.Contains(RosWireProtocol.WriteDirection, StringComparison.OrdinalIgnoreCase);
			if (!RosAddressParser.TryParse(signal.ProtocolAddress, out var address, out var addressError))
			{
				ConfigurationIssue(signal.Name, "rosAddress", addressError!);
				continue;
			}
			// An address naming a configured service is parsed as a service address, before any
			// topic logic – it never subscribes that service topic.
			if (CompileServiceBinding(signal, address, kind, isWrite)) continue;
			// The first signal naming a topic creates it, using the matching topic configuration
			// or an all-default one when none is configured.
			if (!_topics.TryGetValue(address.Topic, out var topic))
			{
				var configured = _config.Ros?.Topics.FirstOrDefault(t => t.Topic == address.Topic) ?? new RosTopicConfig();
				topic = AddTopic(address.Topic, configured);
			}
			// The topic stays in _topics even when its type is rejected; only this signal's
			// binding is skipped.
			if (RosTypeRegistry.IsRejected(topic.Settings.MessageType, out var rejected))
			{
				ConfigurationIssue(signal.Name, "rosType", rejected!, address.Topic);
				continue;
			}
			// JointState and Pose topics map fixed slots, not arbitrary field paths, so they use
			// the shape binding path.
			if (RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModeJointState) || RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModePose))
			{
				CompileShapeBinding(topic, signal, address, kind, isWrite);
				continue;
			}
			if (!RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModeGeneric) && !RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModePoseStamped))
			{
				ConfigurationIssue(signal.Name, "rosMode", "unsupported ROS topic mode " + topic.Settings.Mode, address.Topic);
				continue;
			}
			var poseStampedTopic = RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModePoseStamped);
			// PoseStamped mode accepts only the two normalized PoseStamped type names; any other
			// message type rejects every signal on the topic.
			if (poseStampedTopic && RosWireProtocol.NormalizeTypeName(topic.Settings.MessageType) is not
				(RosConventions.GeometryMsgsPoseStamped or RosConventions.GeometryPoseStamped))
			{
				ConfigurationIssue(signal.Name, "rosType", "ROS topic mode PoseStamped requires geometry_msgs/PoseStamped", address.Topic);
				continue;
			}
			// Reported per signal, so each signal on a clamped topic shows the clamping warning.
			if (topic.ConfigClamped)
				ConfigurationIssue(signal.Name, "rosConfiguration", "topic opt-ins are finite and clamped", address.Topic);
			RosPrimitive? runtimePrimitive = null;
			// With a known type the field must resolve to a primitive of a compatible kind; with
			// an unknown type the binding keeps a null primitive and values are read or written
			// without coercion checks.
			if (topic.Type is not null)
			{
				if (!topic.Type.TryGetPrimitive(address, out runtimePrimitive))
				{
					ConfigurationIssue(signal.Name, "rosAddress", "ROS address cannot be coerced at " + address.FieldPath, address.Topic);
					continue;
				}
				if (!runtimePrimitive!.IsCompatible(kind))
				{
					ConfigurationIssue(signal.Name, "rosIncompatibleType",
						$"{kind} signal requires {runtimePrimitive.TypeName} at {address.FieldPath}; use {runtimePrimitive.DefaultSignalKind}" +
						(runtimePrimitive.Kind == RosPrimitiveKind.Integer
							? " or a UInt64 signal for integers above int.MaxValue"
							: "."),
						address.Topic);
					continue;
				}
				// Prepares the field path inside the shared Cache, so later SetField calls in the
				// flush can write into an existing structure.
				if (isWrite && !topic.Type.PrepareWritePath(topic.Cache, address, out var writePathError))
				{
					ConfigurationIssue(signal.Name, "rosWriteCodec", writePathError!, address.Topic);
					continue;
				}
			}
			// The binding is still created, but the flush skips its values because the topic has
			// no cached message to encode into.
			if (isWrite && topic.Type is null)
				ConfigurationIssue(signal.Name, "rosType", "unknown publish type; trusted decoding is disabled", address.Topic);
			var binding = new Binding(signal.Name, address, kind, runtimePrimitive);
			if (isWrite)
			{
				// Binding before adding to the topic lets the base write machinery drain this
				// signal's changes into _drain.
				_writes.Bind(signal.Name, StoreUnsubscribes, true);
				topic.Writes.Add(binding);
				_writeSignals[signal.Name] = (topic, binding);
			}
			else topic.Reads.Add(binding);
		}
		RegisterRobotDefaults();
		// Every binding on a topic used for both directions is flagged, but the bindings are kept.
		foreach (var topic in _topics.Values.Where(t => t.Reads.Count > 0 && t.Writes.Count > 0))
			foreach (var binding in topic.Reads.Concat(topic.Writes))
				ConfigurationIssue(binding.Name, "rosTopicRole", "ROS topics cannot be both read and written by one interface", topic.Settings.Topic);
		lock (_issueGate) PublishIssues();
		// Read count adds service response bindings; write count adds service request bindings
		// plus one call-trigger signal per service.
		Volatile.Write(ref _readSignalCount,
			_topics.Values.Sum(t => t.Reads.Count) + _userServices.Values.Sum(s => s.Responses.Count));
		Volatile.Write(ref _writeSignalCount,
			_writeSignals.Count + _userServices.Values.Sum(s => s.Requests.Count + 1));
		// Progress is reported per received message, not on a fixed cycle.
		SetBoundReadTags(_readSignalCount);
		SetProgressIsPeriodic(false);
	}

	/// <summary>
	/// The first matching name wins in the order Bool, Float, text or String, then Double, so a
	/// wire type containing more than one of these names resolves to the earliest.
	/// </summary>
	private static string ValueKind(string wireType)
	{
		if (wireType.Contains(SignalDataType.Bool, StringComparison.OrdinalIgnoreCase))
			return SignalDataType.Bool;
		if (wireType.Contains(SignalDataType.Float, StringComparison.OrdinalIgnoreCase))
			return SignalDataType.Float;
		if (wireType.Contains(SignalDataType.Text, StringComparison.OrdinalIgnoreCase)
			|| wireType.Contains(SignalDataType.String, StringComparison.OrdinalIgnoreCase))
			return SignalDataType.String;
		return SignalDataType.Double;
	}

	private void DispatchIncoming(string json) => DispatchIncoming(json, _fragments, false);

	private void DispatchIncoming(string json, RosFragmentAssembler fragments, bool discoveryOnly)
	{
		// Add returns null until all fragments of a message have arrived; only complete frames go
		// further.
		var frame = fragments.Add(RosWireProtocol.Parse(json));
		if (frame is null) return;
		// Service responses go first to a pending discovery call with the same id, then to a user
		// call whose id and service name both match; unmatched responses are dropped.
		if (frame.Kind == RosFrameKind.ServiceResponse)
		{
			if (frame.Id is not null && _serviceCalls.TryGetValue(frame.Id, out var call))
				call.Completion.TrySetResult(frame);
			else if (frame.Id is not null && _userServiceCalls.TryGetValue(frame.Id, out var userCall)
				&& userCall.Service.Settings.Service == frame.Service)
				userCall.Completion.TrySetResult(frame);
			return;
		}
		// A discovery-only connection handles nothing but service responses, so status and publish
		// frames on it never touch the store.
		if (discoveryOnly) return;
		if (frame.Kind == RosFrameKind.Status && frame.Level is RosWireProtocol.LevelWarning or RosWireProtocol.LevelError or RosWireProtocol.LevelFatal)
		{
			// Only warning, error and fatal statuses are kept; the message is redacted, falls back
			// to the level text when null, and then has the configured token masked as ***.
			var detail = SecretRedactor.Redact(frame.StatusMessage) ?? "ROS server status " + frame.Level;
			var token = _config.Ros?.Token;
			if (token is { Length: > 0 }) detail = detail.Replace(token, "***", StringComparison.Ordinal);
			_statusDetail = detail;
			if (frame.Level == RosWireProtocol.LevelError)
				_logger.LogError("{Worker} server status: {Message}", WorkerName, detail);
			else _logger.LogWarning("{Worker} server status: {Message}", WorkerName, detail);
			return;
		}
		// Publishes on unknown topics or without a message body are ignored.
		if (frame.Kind != RosFrameKind.Publish || frame.Topic is null || frame.Msg is null
			|| !_topics.TryGetValue(frame.Topic, out var topic)) return;
		var values = new Dictionary<string, object>(StringComparer.Ordinal);
		if (RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModeJointState)) ReadJointState(topic, frame.Msg, values);
		else if (RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModePose)) ReadPose(topic, frame.Msg, values);
		else foreach (var binding in topic.Reads)
		{
			// Each binding reports either a missing field or a range/coercion error, and clears
			// the issue kind that no longer applies on success.
			if (!RosAddressParser.TryGetField(frame.Msg, binding.Address.Segments, out var node)) RuntimeIssue(binding, "rosMissingField", "ROS message does not contain field " + binding.Address.FieldPath);
			else
			{
				ClearRuntimeIssue(binding, "rosMissingField");
				if (!RosPrimitiveMapping.TryRead(binding.Primitive!, binding.Kind, node, topic.Settings.UnitMode, out var value, out var error)) RuntimeIssue(binding, "rosRange", error!);
				else { ClearRuntimeIssue(binding, "rosRange"); values[binding.Name] = value; }
			}
		}
		// A message that yielded no values causes no store write and no progress report.
		if (values.Count == 0) return;
		// Values are written in one batch and only then marked valid, so a signal is never valid
		// before its new value is stored.
		_store.SetMany(values);
		foreach (var name in values.Keys) MarkTagValid(name);
		ReportReadProgress();
	}

	protected override async Task ProcessAsync(CancellationToken ct)
	{
		// Surfaces a fault raised by the receive loop, so the cycle stops on a dead connection.
		ThrowIfFaulted();
		if (!_pump.IsOpen) throw new IOException("ROS WebSocket closed");
		await FlushWritesToAsync(SendAsync, ct);
		// Waits at least 1 ms per cycle; an UpdateCycleMs of 0 or less becomes 1.
		await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
	}
	internal Task FlushWritesToForTest(Func<string, CancellationToken, Task> send, CancellationToken ct = default) => FlushWritesToAsync(send, ct);
	/// <summary>
	/// Service calls are flushed before topic writes; drained values are then encoded field by
	/// field into each topic's cached message, and each topic is published whole when due.
	/// </summary>
	private async Task FlushWritesToAsync(Func<string, CancellationToken, Task> send, CancellationToken ct)
	{
		await FlushUserServicesAsync(send, ct);
		_writes.Drain(_drain);
		foreach (var pair in _drain)
		{
			if (!_writeSignals.TryGetValue(pair.Key, out var entry)) continue;
			var (topic, binding) = entry;
			// Pose values are stored raw and converted together by EncodePose at publish time,
			// because orientation needs all three angles at once.
			if (RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModePose)) { topic.Values[pair.Key] = pair.Value; topic.Dirty = true; continue; }
			// Writes on a topic without a cached message or a binding without a primitive are
			// dropped here.
			if (topic.Cache is null || binding.Primitive is null) continue;
			// A failed conversion blocks the whole topic through InvalidWrites until a later valid
			// value for the same signal removes it.
			if (!RosPrimitiveMapping.TryWrite(binding.Primitive, pair.Value, topic.Settings.UnitMode, out var node, out var error))
			{
				topic.InvalidWrites.Add(pair.Key);
				RuntimeIssue(binding, "rosWriteCodec", error!);
				continue;
			}
			topic.InvalidWrites.Remove(pair.Key);
			ClearRuntimeIssue(binding, "rosWriteCodec");
			RosAddressParser.SetField(topic.Cache, binding.Address.Segments, node);
			topic.Values[pair.Key] = pair.Value;
			topic.Dirty = true;
		}
		foreach (var topic in _topics.Values)
		{
			// Topics without a cache, without any written value yet, or with an invalid write are
			// not published.
			if (topic.Cache is null || topic.Values.Count == 0 || topic.InvalidWrites.Count > 0) continue;
			var now = WriteTimeProvider.GetTimestamp();
			// Due when never published or when the interval has elapsed; for example with 1000 ms
			// and 400 ms elapsed it publishes only on Retry, or when Dirty and PublishOnChange is
			// set. A due topic republishes even without changes.
			var due = topic.LastPublish is not { } last
				|| WriteTimeProvider.GetElapsedTime(last, now).TotalMilliseconds >= topic.Settings.PublishIntervalMs;
			if (!due && !topic.Retry && !(topic.Dirty && topic.Settings.PublishOnChange)) continue;
			if (topic.PoseWrite && !EncodePose(topic)) continue;
			// The whole cached message is validated before sending; a failure is shown on every
			// write binding of the topic.
			if (topic.Type is not null && !topic.Type.TryValidateMessage(topic.Cache, out var validationError))
			{
				foreach (var binding in topic.Writes) RuntimeIssue(binding, "rosWriteCodec", validationError!);
				continue;
			}
			foreach (var binding in topic.Writes) ClearRuntimeIssue(binding, "rosWriteCodec");
			// Without a seat or while writes are held, the values stay pending with Dirty and
			// Retry set, so they are sent as soon as writes are admitted.
			if (!ShouldWriteToPlc || _writes.IsHeld)
			{
				ReportWriteRefused(topic.Values.Count);
				topic.Dirty = true;
				topic.Retry = true;
				WarnGateOnce();
				continue;
			}
			_writeGateWarned = false;
			try
			{
				// Publishes the full cached message, including fields set by earlier flushes.
				await send(RosWireProtocol.Publish(topic.Settings.Topic, topic.Cache), ct);
				topic.LastPublish = now;
				topic.Dirty = false;
				topic.Retry = false;
				foreach (var binding in topic.Writes)
					ClearRuntimeIssue(binding, "rosPublish");
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
			catch (Exception ex)
			{
				// On failure each binding's last conditioned value is requeued to the write
				// bindings and the topic retries on the next cycle.
				topic.Dirty = true;
				topic.Retry = true;
				foreach (var binding in topic.Writes)
				{
					ReportWriteFailure(binding.Name);
					if (topic.Values.TryGetValue(binding.Name, out var conditioned)) _writes.Requeue(binding.Name, conditioned);
					RuntimeIssue(binding, "rosPublish", "ROS publish failed");
				}
				_logger.LogWarning(ex, "{Worker} publish to {Topic} failed", WorkerName, topic.Settings.Topic);
			}
		}
	}

	/// <summary>
	/// Checks the pump before and after sending, so a socket that closes during the send still
	/// surfaces as an IOException.
	/// </summary>
	private async Task SendAsync(string frame, CancellationToken ct)
	{
		if (!_pump.IsOpen) throw new IOException("No active ROS WebSocket.");
		await _pump.SendTextAsync(frame, ct);
		if (!_pump.IsOpen) throw new IOException("ROS WebSocket closed during send.");
	}

	private void WarnGateOnce()
	{
		if (_writeGateWarned) return;
		_writeGateWarned = true;
		_logger.LogWarning(
			"{Worker} has write signals configured but no stored OPC DA non-read-only or OPC UA WriteOperate/WriteTuneAuthority seat — writes are NOT forwarded to ROS until a seat is stored.",
			WorkerName);
	}

	private void ConfigurationIssue(string signal, string kind, string message, string? topic = null)
	{
		lock (_issueGate) _configurationIssues.Add(new(signal, kind, message, topic));
	}
	/// <summary>
	/// A repeat with the same message is ignored; a new message replaces the old one for that kind
	/// and republishes the list.
	/// </summary>
	private void RuntimeIssue(Binding binding, string kind, string message)
	{
		lock (_issueGate)
		{
			if (_runtimeIssues.TryGetValue((binding.Name, kind), out var current) && current.Message == message) return;
			_runtimeIssues[(binding.Name, kind)] = new(binding.Name, kind, message, binding.Address.Topic);
			PublishIssues();
		}
	}
	private void ClearRuntimeIssue(Binding binding, string kind)
	{
		lock (_issueGate) if (_runtimeIssues.Remove((binding.Name, kind))) PublishIssues();
	}
	/// <summary>
	/// Configuration issues come first, then runtime issues, as one snapshot.
	/// </summary>
	private void PublishIssues() => SetSignalIssues([.._configurationIssues, .._runtimeIssues.Values]);
	/// <summary>
	/// Service triggers are disarmed and pending calls failed before anything closes; unsubscribe
	/// and unadvertise are best effort with a 2-second limit per topic, shared by both sends.
	/// </summary>
	protected override async Task DisconnectAsync()
	{
		DisarmUserServices();
		FailServiceCalls(_pump, new IOException("ROS WorkerOperation interrupted"));
		_writes.Clear();
		ClearStoreSubscriptions();
		foreach (var topic in _topics.Values)
		{
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
			try { if (_pump.IsOpen && topic.Subscribed) await SendAsync(RosWireProtocol.Unsubscribe(topic.Settings.Topic), timeout.Token); } catch (Exception) { }
			try { if (_pump.IsOpen && topic.Advertised) await SendAsync(RosWireProtocol.Unadvertise(topic.Settings.Topic), timeout.Token); } catch (Exception) { }
		}
		await _pump.CloseAsync();
		// Fails again after the close, for discovery calls on this pump that started while it was
		// closing.
		FailServiceCalls(_pump, new IOException("ROS WorkerOperation interrupted"));
		_fragments.Clear();
		_connectedSince = null;
		ClearFault();
	}

	/// <summary>
	/// Discovery runs one at a time; it reuses the live connection when open, otherwise it opens a
	/// temporary one whose dispatcher handles service responses only.
	/// </summary>
	public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
	{
		await _discoveryLock.WaitAsync(ct);
		WebSocketPump? temporary = null;
		try
		{
			var pump = _pump;
			if (!pump.IsOpen)
			{
				if (PreflightConfigurationError() is { } preflight) throw new WorkerConfigurationException(preflight);
				var socket = new ClientWebSocket();
				try { await socket.ConnectAsync(new Uri(_config.Ros!.Url), ct); }
				catch { socket.Dispose(); throw; }
				pump = temporary = new WebSocketPump();
				pump.Attach(socket);
				var assembler = new RosFragmentAssembler();
				pump.StartReceiveLoop(json => DispatchIncoming(json, assembler, true), ex => FailServiceCalls(pump, ex),
					_logger, WorkerName, "ros-discovery");
			}
			return await DiscoverTopicsAsync(pump, ct);
		}
		finally
		{
			// The temporary connection's pending calls fail before the socket is aborted and
			// closed, so no discovery caller waits on a dead socket.
			if (temporary is not null)
			{
				FailServiceCalls(temporary, new IOException("Discovery WorkerOperation closed"));
				if (temporary.Socket is not null) temporary.Socket.Abort();
				await temporary.CloseAsync();
			}
			_discoveryLock.Release();
		}
	}

	private async Task<RosFrame> CallDiscoveryServiceAsync(WebSocketPump pump, string service, JsonObject args, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		// Ids come from a shared counter, so concurrent discovery calls on the live pump never
		// collide.
		var id = RosConventions.FragmentIdPrefix + Interlocked.Increment(ref _discoveryCallId);
		var completion = new TaskCompletionSource<RosFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
		_serviceCalls[id] = new(pump, completion);
		// Cancelling the token cancels the waiting completion, so a missing reply does not block
		// once cancellation is requested.
		using var registration = ct.Register(() => completion.TrySetCanceled(ct));
		try
		{
			if (!pump.IsOpen) throw new IOException("ROS WebSocket closed");
			await pump.SendTextAsync(RosWireProtocol.CallService(service, args, id), ct);
			if (!pump.IsOpen) throw new IOException("ROS WebSocket closed");
			return await completion.Task;
		}
		finally { _serviceCalls.TryRemove(id, out _); }
	}
	/// <summary>
	/// Only calls bound to the given pump fail, so a failing temporary discovery pump leaves calls
	/// on the live pump untouched, and the reverse.
	/// </summary>
	private void FailServiceCalls(WebSocketPump pump, Exception error)
	{
		foreach (var call in _serviceCalls.Values) if (call.Pump == pump) call.Completion.TrySetException(error);
	}

	private async Task<List<DiscoveredSignal>> DiscoverTopicsAsync(WebSocketPump pump, CancellationToken ct)
	{
		var result = new List<DiscoveredSignal>();
		var topics = await CallDiscoveryServiceAsync(pump, RosServiceConstants.GetTopics, new(), ct);
		var listed = RosWireProtocol.ParseTopics(topics.Values);
		// A failed or unparsable topic list yields an empty result rather than an error.
		if (!topics.Result.GetValueOrDefault() || !listed.Success)
		{
			_logger.LogWarning("{Worker} rosapi.topics unavailable", WorkerName);
			return result;
		}
		var resolved = new Dictionary<string, RosMessageType?>(StringComparer.Ordinal);
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var topicType in listed.Value!)
		{
			var (topic, type) = topicType;
			ct.ThrowIfCancellationRequested();
			// Rejected types and names that do not form a valid read address are skipped before
			// any further service calls.
			if (RosTypeRegistry.IsRejected(type, out _)) continue;
			if (!RosAddressParser.TryParse(topic + RosWireProtocol.ReadDirection, out _, out _)) continue;
			var normalized = RosWireProtocol.NormalizeTypeName(type);
			// Each normalized type is resolved once; a null result is cached too, so an unknown
			// type is not looked up again for later topics.
			if (!resolved.TryGetValue(normalized, out var rosType))
			{
				if (!RosTypeRegistry.TryGet(normalized, out rosType, _learnedTypes))
					rosType = await LearnDiscoveryTypeAsync(pump, type, ct);
				resolved[normalized] = rosType;
			}
			if (rosType is null) continue;
			var publishers = await CallDiscoveryServiceAsync(pump, RosServiceConstants.GetPublishers,
				new() { [RosWireProtocol.TopicField] = topic }, ct);
			var subscribers = await CallDiscoveryServiceAsync(pump, RosServiceConstants.GetSubscribers,
				new() { [RosWireProtocol.TopicField] = topic }, ct);
			var foundPublishers = RosWireProtocol.ParsePublishers(publishers.Values);
			var foundSubscribers = RosWireProtocol.ParseSubscribers(subscribers.Values);
			bool hasPublishers = publishers.Result.GetValueOrDefault() && foundPublishers.Success && foundPublishers.Value!.Count > 0;
			bool hasSubscribers = subscribers.Result.GetValueOrDefault() && foundSubscribers.Success && foundSubscribers.Value!.Count > 0;
			// Read when the topic has publishers or no subscribers; write only when subscribers
			// exist and no publishers do. For example 0 publishers and 2 subscribers give write,
			// while 1 publisher and 2 subscribers give read.
			var direction = hasPublishers || !hasSubscribers ? DiscoveryContract.DirectionRead : DiscoveryContract.DirectionWrite;
			foreach (var (suffix, kind) in DiscoveryLeaves(rosType, ct))
			{
				ct.ThrowIfCancellationRequested();
				var address = topic + RosWireProtocol.Separator + suffix;
				// Duplicate addresses across topics are skipped, so each address appears once.
				if (!seen.Add(address)) continue;
				// The limit stops discovery mid-topic and returns what was collected so far.
				if (result.Count >= MaxDiscoverySignals)
				{
					_logger.LogWarning("{Worker} discovery stopped at {Max} signals",
						WorkerName, MaxDiscoverySignals);
					return result;
				}
				// Leading slashes are dropped and the rest become dots; for example topic
				// /arm/state with suffix pose.x gives the name arm.state.pose.x.
				var name = topic.TrimStart('/').Replace('/', '.') + "." + suffix;
				result.Add(new DiscoveredSignal
				{
					Name = name,
					DisplayName = DiscoveryContract.LastSegment(name, '.'),
					DataType = kind,
					Direction = direction,
					BrowsePath = address,
					SymbolKey = name,
					ProtocolAddress = address,
				});
			}
		}
		return result;
	}

	private const int MaxDiscoverySignals = 5_000;
	private long _discoveryCallId;
	private readonly ConcurrentDictionary<string, ServiceCall> _serviceCalls = new(StringComparer.Ordinal);
	private readonly ConcurrentDictionary<string, RosMessageType> _learnedTypes = new(StringComparer.Ordinal);
	private readonly SemaphoreSlim _discoveryLock = new(1, 1);

	private async Task<RosMessageType?> LearnDiscoveryTypeAsync(WebSocketPump pump, string name, CancellationToken ct)
	{
		var definitions = await CallDiscoveryServiceAsync(pump, RosServiceConstants.GetMessageDetails,
			new() { [RosWireProtocol.TypeField] = name }, ct);
		var parsed = RosWireProtocol.ParseMessageDetails(definitions.Values);
		// Any registered type not already in the static registry and not rejected is kept in
		// _learnedTypes, so later compiles and discoveries can use it.
		if (definitions.Result.GetValueOrDefault() && parsed.Success)
		{
			try
			{
				var registered = RosTypeRegistry.RegisterFromTypeDefs(parsed.Value!);
				if (registered.TryGetValue(RosWireProtocol.NormalizeTypeName(name), out var type))
				{
					foreach (var registeredType in registered)
						if (!RosTypeRegistry.TryGet(registeredType.Key, out _)
							&& !RosTypeRegistry.IsRejected(registeredType.Key, out _))
							_learnedTypes.TryAdd(registeredType.Key, registeredType.Value);
					return type;
				}
			}
			catch (FormatException) { }
			catch (ArgumentException) { }
		}
		_logger.LogWarning("{Worker} could not derive the message definition of {Type}",
			WorkerName, name);
		return null;
	}

	private static IEnumerable<(string Suffix, string Kind)> DiscoveryLeaves(RosMessageType type, CancellationToken ct, string prefix = "")
	{
		foreach (var field in type.Fields)
		{
			ct.ThrowIfCancellationRequested();
			// Unbounded arrays, arrays longer than 16 and rejected types yield no leaves.
			if (field.ArrayKind == RosArrayKind.Unbounded || field.ArrayLength > 16
				|| RosTypeRegistry.IsRejected(field.TypeName, out _)) continue;
			var path = prefix + field.Name;
			// A fixed array expands to one leaf per element; for example a fixed array p of length
			// 3 gives p[0], p[1] and p[2], while other fields give one leaf.
			int count = field.ArrayKind == RosArrayKind.Fixed ? field.ArrayLength : 1;
			for (int i = 0; i < count; i++)
			{
				ct.ThrowIfCancellationRequested();
				var suffix = field.ArrayKind == RosArrayKind.Fixed ? path + "[" + i + "]" : path;
				// Primitive fields use their default signal kind, time types collapse to one Float
				// leaf, and other nested types recurse with a dotted prefix such as
				// pose.position.x.
				if (field.Primitive is not null) yield return (suffix, field.Primitive.DefaultSignalKind);
				else if (field.Nested?.IsTime == true) yield return (suffix, SignalDataType.Float);
				else if (field.Nested is not null)
				{
					foreach (var child in DiscoveryLeaves(field.Nested, ct, suffix + ".")) yield return child;
				}
			}
		}
	}
	private Topic AddTopic(string name, RosTopicConfig configured)
	{
		// Settings are copied with limits: throttle at least 0, queue at least 1, publish interval
		// in 20..60000 ms; for example an interval of 5 becomes 20 and marks the topic clamped.
		var settings = new RosTopicConfig
		{
			Topic = name,
			MessageType = configured.MessageType,
			Mode = configured.Mode,
			UnitMode = configured.UnitMode,
			JointNames = configured.JointNames.ToList(),
			ThrottleRateMs = Math.Max(0, configured.ThrottleRateMs),
			QueueLength = Math.Max(1, configured.QueueLength),
			PublishIntervalMs = Math.Clamp(configured.PublishIntervalMs, 20, 60_000),
			PublishOnChange = configured.PublishOnChange
		};
		// Learned discovery types count as known; an unknown type leaves Type and Cache null.
		RosTypeRegistry.TryGet(settings.MessageType, out var type, _learnedTypes);
		var topic = new Topic(settings, type)
		{
			ConfigClamped = settings.PublishIntervalMs != configured.PublishIntervalMs
				|| settings.ThrottleRateMs != configured.ThrottleRateMs || settings.QueueLength != configured.QueueLength
		};
		// A later call with the same name replaces the earlier entry.
		_topics[name] = topic;
		if (topic.ConfigClamped)
			_logger.LogWarning("{Worker} topic {Topic} configuration values were clamped", WorkerName, name);
		return topic;
	}

	private void CompileRobotTopics()
	{
		// Robot modes are claimed case-insensitively, so two topics with the same mode mark the
		// second as a duplicate.
		var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var configured in _config.Ros!.Topics)
		{
			if (RosAutoSignals.Mode(configured, RosAutoSignals.ModePoseStamped))
			{
				// PoseStamped is an ordinary geometry_msgs/PoseStamped subscription/publication:
				// no robot topic discovery, service locking or fixed per-robot signal shape.
				if (RosWireProtocol.NormalizeTypeName(configured.MessageType) is not
					(RosConventions.GeometryMsgsPoseStamped or RosConventions.GeometryPoseStamped))
					ConfigurationIssue(configured.Topic, "rosType", "ROS topic mode PoseStamped requires geometry_msgs/PoseStamped", configured.Topic);
				continue;
			}
			if (!RosAutoSignals.Mode(configured, RosAutoSignals.ModeJointState) && !RosAutoSignals.Mode(configured, RosAutoSignals.ModePose))
				continue;
			// Duplicates are still added but marked InvalidShape, so none of their tags are bound.
			var duplicate = !claimed.Add(configured.Mode);
			if (duplicate)
				ConfigurationIssue(configured.Topic, "rosDuplicateTopicMode",
					"Robot topic mode " + configured.Mode + " is claimed by more than one topic.", configured.Topic);
			// Only a topic name not already in _topics is added; a repeated topic name is not
			// compiled again.
			if (!RosAutoSignals.ValidTopic(configured.Topic))
				ConfigurationIssue(configured.Topic, "rosAddress", "Robot topic mode requires the exact topic name", configured.Topic);
			else if (!_topics.ContainsKey(configured.Topic))
			{
				var topic = AddTopic(configured.Topic, configured);
				if (topic.ConfigClamped) ConfigurationIssue(configured.Topic, "rosConfiguration", "topic opt-ins are finite and clamped", configured.Topic);
				// An invalid shape, a duplicate mode, or a name that is also a configured service
				// disables every shape binding on the topic.
				topic.InvalidShape = duplicate || !RosAutoSignals.ValidShape(configured)
					|| _config.Ros.Services.Any(s => s.Service == configured.Topic);
				if (!RosAutoSignals.ValidShape(configured))
					ConfigurationIssue(configured.Topic, "rosType", configured.Mode + " topics require nonzero DataCount and fixed double Data", configured.Topic);
				if (_config.Ros.Services.Any(s => s.Service == configured.Topic))
					ConfigurationIssue(configured.Topic, "rosTopicRole", "A robot state topic cannot also be a trigger service; the service tags are rejected", configured.Topic);
				// Pose topics publish only when PoseWrites selects write mode for this interface
				// and topic; otherwise they are read.
				topic.PoseWrite = RosAutoSignals.Mode(configured, RosAutoSignals.ModePose) && RosAutoSignals.PoseWrites(_config, configured);
				// A JointNames list of the wrong length or with duplicates is only reported; the
				// topic still binds.
				if (RosAutoSignals.Mode(configured, RosAutoSignals.ModeJointState) && configured.JointNames.Count > 0
					&& (configured.JointNames.Count != _config.Ros.AxisCount || configured.JointNames.Distinct().Count() != configured.JointNames.Count))
					ConfigurationIssue(configured.Topic, "rosShape", "JointNames count must match AxisCount without duplicates", configured.Topic);
			}
		}
	}
	/// <summary>
	/// Binds one explicit tag to a fixed JointState axis or Pose component slot on a robot topic.
	/// </summary>
	private void CompileShapeBinding(Topic topic, SignalConfig signal, RosAddress address, string kind, bool write)
	{
		// Invalid topics reject silently, because the topic itself already carries the issue.
		if (topic.InvalidShape) return;
		bool jointState = RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModeJointState);
		if (jointState && write)
		{
			ConfigurationIssue(signal.Name, "rosShapeRole", "JointState topics are read-only.", address.Topic);
			return;
		}
		var slot = jointState
			? RosAutoSignals.AxisSlot(address, Math.Max(0, _config.Ros!.AxisCount))
			: RosAutoSignals.PoseSlot(topic.Settings, address);
		// Both an unknown slot and a non-Float kind are rejected with the same message.
		if (slot < 0 || kind != SignalDataType.Float)
		{
			ConfigurationIssue(signal.Name, "rosAddress", "Robot topic angle/position tags must be double Axis_N_Angle/Position (JointState) or double TCP_X/Y/Z/A/B/C (Pose).", address.Topic);
			return;
		}
		// All pose tags on one topic must share its direction, since the topic is either read or
		// published as a whole.
		if (!jointState && write != topic.PoseWrite)
		{
			ConfigurationIssue(signal.Name, "rosTopicRole", "A Pose topic requires all configured pose tags to be Write/Read.", address.Topic);
			return;
		}
		var binding = new Binding(signal.Name, address, kind, null);
		// Each slot accepts one binding; the second tag for the same slot is rejected.
		if (!topic.ShapeBindings.TryAdd(slot, binding)) { ConfigurationIssue(signal.Name, "rosDuplicateRobotTag", "A robot topic pose slot is bound more than once.", address.Topic); return; }
		AddShapeBinding(topic, binding, write);
	}

	private void AddShapeBinding(Topic topic, Binding binding, bool write)
	{
		// Shape writes use the same write registration as field writes, so they drain into _drain
		// like any other write signal.
		if (write) { _writes.Bind(binding.Name, StoreUnsubscribes, true); _writeSignals[binding.Name] = (topic, binding); topic.Writes.Add(binding); }
		else topic.Reads.Add(binding);
	}

	private void RegisterRobotDefaults()
	{
		// Fills every slot of a valid robot topic that no explicit tag bound, using default signal
		// names under the interface id.
		foreach (var topic in _topics.Values.Where(t => !t.InvalidShape))
		{
			bool jointState = RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModeJointState);
			// PoseStamped topics have fixed default tag names and never implicit Option tags.
			if (!jointState && !RosAutoSignals.Mode(topic.Settings, RosAutoSignals.ModePose)) continue;
			var slots = topic.ShapeBindings.ToDictionary(p => p.Key, p => p.Value.Name);
			if (jointState)
				AxisSignals.RegisterDefaults(_store, _config.Id, Math.Max(0, _config.Ros!.AxisCount), slots);
			else
			{
				var pose = new PoseSignals(_config.Id + ".pose");
				// With no explicit pose tags the full default set is registered at once; otherwise
				// each missing component is registered one by one below.
				if (slots.Count == 0)
					pose.Register(_store, topic.PoseWrite ? RosAutoSignals.PoseWriteType : RosAutoSignals.PoseReadType);
				for (int i = 0; i < pose.SignalNames.Count; i++)
					if (!slots.ContainsKey(i))
					{
						slots[i] = pose.SignalNames[i];
						_store.Register(slots[i], topic.PoseWrite ? RosAutoSignals.PoseWriteType : RosAutoSignals.PoseReadType, 0.0f);
					}
			}
			foreach (var (slot, name) in slots)
			{
				// Slots already bound by explicit tags keep those bindings.
				if (topic.ShapeBindings.ContainsKey(slot)) continue;
				// JointState slots address position[slot]; Pose slots address the component name
				// for that slot.
				var component = jointState ? $"{RosConventions.PositionField}[{slot}]" : PoseSignals.Components[slot];
				RosAddressParser.TryParse(topic.Settings.Topic + RosWireProtocol.Separator + component, out var address, out _);
				var binding = new Binding(name, address!, SignalDataType.Float, null);
				topic.ShapeBindings.Add(slot, binding);
				AddShapeBinding(topic, binding, topic.PoseWrite);
			}
		}
	}

	private void ReadJointState(Topic topic, System.Text.Json.Nodes.JsonObject msg, Dictionary<string, object> values)
	{
		var position = msg[RosConventions.PositionField] as JsonArray;
		var names = msg[RosWireProtocol.JointStateNameField] as JsonArray;
		var configured = topic.Settings.JointNames;
		foreach (var (axis, binding) in topic.ShapeBindings)
		{
			// Without JointNames the axis number is the position index; with JointNames the index
			// is the single message entry whose name matches.
			int index = axis;
			if (configured.Count > 0)
			{
				index = -1;
				// A configured name that is blank, configured twice, or present twice in the
				// message gives index -1 and a shape issue; for example names [a, b] against
				// message names [b, a] with positions [1.0, 2.0] map axis 0 to 2.0.
				if (axis < configured.Count && !string.IsNullOrWhiteSpace(configured[axis])
					&& configured.Count(name => name == configured[axis]) == 1 && names is not null)
				{
					for (int j = 0; j < names.Count; j++)
						if (RosWireProtocol.ReadString(names[j]) == configured[axis])
						{ if (index >= 0) { index = -1; break; } index = j; }
				}
				if (index < 0) { RuntimeIssue(binding, "rosShape", "ROS JointState does not uniquely contain the configured joint"); continue; }
			}
			ClearRuntimeIssue(binding, "rosShape");
			if (position is null || index >= position.Count) RuntimeIssue(binding, "rosMissingField", "ROS JointState does not provide the configured position");
			else { ClearRuntimeIssue(binding, "rosMissingField"); ReadShapeNumber(binding, position![index]!, RosUnit.Angle, topic.Settings.UnitMode, values); }
		}
		// A position array shorter than AxisCount is reported once, on the first shape binding
		// only.
		if (position is not null && position.Count < Math.Max(0, _config.Ros!.AxisCount))
		{
			var b = topic.ShapeBindings.Values.FirstOrDefault();
			if (b is not null) RuntimeIssue(b, "rosIncompleteArray", "JointState has fewer positions than the configured AxisCount");
		}
		else foreach (var binding in topic.ShapeBindings.Values) ClearRuntimeIssue(binding, "rosIncompleteArray");
	}

	private void ReadShapeNumber(Binding binding, JsonNode node, RosUnit unit, string unitMode, Dictionary<string, object> values)
	{
		// Each robot number is read as float64 with the given unit, so UnitMode decides any angle
		// or length conversion.
		var primitive = RosPrimitive.FromName(RosConventions.PrimitiveFloat64) with { Unit = unit };
		if (!RosPrimitiveMapping.TryRead(primitive, SignalDataType.Float, node, unitMode, out var value, out var error))
		{
			RuntimeIssue(binding, "rosRange", error!);
			return;
		}
		ClearRuntimeIssue(binding, "rosRange");
		values[binding.Name] = value;
	}

	private static JsonObject? PoseObject(Topic topic, JsonObject msg)
	{
		var path = RosAutoSignals.PosePath(topic.Settings.MessageType);
		// Descend field by field: indexing a scalar JsonNode by name throws.
		JsonNode? node = msg;
		foreach (var name in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
			node = (node as JsonObject)?[name];
		return node as JsonObject;
	}

	private void ReadPose(Topic topic, JsonObject msg, Dictionary<string, object> values)
	{
		// A pose topic in write mode ignores incoming messages.
		if (topic.PoseWrite) return;
		JsonObject? pose = PoseObject(topic, msg);
		// Geometry message types use their own position and orientation field names.
		bool geometry = RosWireProtocol.NormalizeTypeName(topic.Settings.MessageType).Contains(RosConventions.GeometryMsgType);
		var position = pose?[geometry ? RosConventions.GeometryPositionField : RosConventions.PositionField] as JsonObject;
		var orientation = pose?[geometry ? RosConventions.GeometryOrientationField : RosConventions.OrientationField] as JsonObject;
		// Slots 0 to 2 are position components, read by lower-cased component name.
		foreach (var (slot, binding) in topic.ShapeBindings.Where(p => p.Key < 3))
		{
			if (position is null || !position.ContainsKey(PoseSignals.Components[slot].ToLowerInvariant())) RuntimeIssue(binding, "rosMissingField", "ROS Pose does not contain the configured tag");
			else { ClearRuntimeIssue(binding, "rosMissingField"); ReadShapeNumber(binding, position[PoseSignals.Components[slot].ToLowerInvariant()]!, RosUnit.Length, topic.Settings.UnitMode, values); }
		}
		var q = new double[4];
		bool quaternionOk = orientation is not null;
		string[] names = [RosConventions.X, RosConventions.Y, RosConventions.Z, RosConventions.GeometryW];
		for (int i = 0; i < 4; i++)
			quaternionOk &= RosWireProtocol.TryReadDouble(orientation?[names[i]], out q[i], out _) && double.IsFinite(q[i]);
		double roll = 0, pitch = 0, yaw = 0;
		quaternionOk &= RosConventions.TryQuaternionToEuler(q[0], q[1], q[2], q[3], out roll, out pitch, out yaw);
		var angles = new[] { roll, pitch, yaw };
		// Slots 3 to 5 take roll, pitch and yaw in that order, stored as float.
		foreach (var (slot, binding) in topic.ShapeBindings.Where(p => p.Key >= 3))
		{
			if (!quaternionOk) RuntimeIssue(binding, "rosRange", "ROS Pose orientation is unavailable or zero-norm");
			else { ClearRuntimeIssue(binding, "rosRange"); values[binding.Name] = (float)angles[slot - 3]; }
		}
	}

	private bool EncodePose(Topic topic)
	{
		// A slot without a written value encodes 0; any slot failing conversion or giving a
		// non-finite number stops the whole publish.
		var cartesian = new double[6];
		var ok = true;
		foreach (var (slot, binding) in topic.ShapeBindings)
		{
			var value = topic.Values.GetValueOrDefault(binding.Name, 0.0f);
			var primitive = RosPrimitive.FromName(RosConventions.PrimitiveFloat64) with { Unit = slot < 3 ? RosUnit.Length : RosUnit.Angle };
			if (!RosPrimitiveMapping.TryWrite(primitive, value, topic.Settings.UnitMode, out var node, out var error)
				|| !RosWireProtocol.TryReadDouble(node, out cartesian[slot], out _) || !double.IsFinite(cartesian[slot]))
			{ RuntimeIssue(binding, "rosWriteCodec", error.Length == 0 ? "non-finite value before quaternion conversion" : error!); ok = false; }
			else ClearRuntimeIssue(binding, "rosWriteCodec");
		}
		if (!ok) return false;
		// Angle slots are scaled by RadiansToDegrees before the quaternion conversion.
		RosConventions.EulerToQuaternion(cartesian[3] * RosConventions.RadiansToDegrees, cartesian[4] * RosConventions.RadiansToDegrees, cartesian[5] * RosConventions.RadiansToDegrees, out double qx, out double qy, out double qz, out double w);
		var pose = PoseObject(topic, topic.Cache!)!;
		var isGeometry = RosWireProtocol.NormalizeTypeName(topic.Settings.MessageType).Contains(RosConventions.GeometryMsgType);
		// Position and orientation objects are replaced whole inside the cached message at the
		// pose path.
		pose[isGeometry ? RosConventions.GeometryPositionField : RosConventions.PositionField] = new JsonObject { [RosConventions.X] = cartesian[0], [RosConventions.Y] = cartesian[1], [RosConventions.Z] = cartesian[2] };
		pose[isGeometry ? RosConventions.GeometryOrientationField : RosConventions.OrientationField] = new JsonObject { [RosConventions.X] = qx, [RosConventions.Y] = qy, [RosConventions.Z] = qz, [RosConventions.GeometryW] = w };
		return true;
	}

	private sealed record Binding(string Name, RosAddress Address, string Kind, RosPrimitive? Primitive);
	/// <summary>
	/// Per-topic state shared by all bindings; Cache is created once from the type and keeps
	/// encoded fields between flushes, while Values holds the last conditioned value per write
	/// signal for EncodePose and requeue.
	/// </summary>
	private sealed class Topic(RosTopicConfig settings, RosMessageType? type)
	{
		public RosTopicConfig Settings { get; } = settings;
		public RosMessageType? Type { get; } = type;
		public List<Binding> Reads { get; } = [];
		public List<Binding> Writes { get; } = [];
		public JsonObject? Cache { get; } = type?.CreateMessage();
		public Dictionary<string, object> Values { get; } = new(StringComparer.Ordinal);
		public HashSet<string> InvalidWrites { get; } = new(StringComparer.Ordinal);
		public bool Dirty { get; set; }
		public bool Retry { get; set; }
		/// <summary>
		/// Timestamp from WriteTimeProvider.GetTimestamp, compared against PublishIntervalMs.
		/// </summary>
		public long? LastPublish { get; set; }
		public bool Subscribed { get; set; }
		public bool Advertised { get; set; }
		public bool ConfigClamped { get; init; }
		public bool InvalidShape { get; set; }
		public bool PoseWrite { get; set; }
		public Dictionary<int, Binding> ShapeBindings { get; } = new();
	}

	private sealed record ServiceCall(WebSocketPump Pump, TaskCompletionSource<RosFrame> Completion);
	private sealed record RequestSnapshot(JsonObject Args, string? Error);
	/// <summary>
	/// A configured service with its request and response contracts, its bindings, its call trigger
	/// and the discarded-edge count already reported.
	/// </summary>
	private sealed class UserService(RosServiceConfig settings, RosMessageType request, RosMessageType response, string prefix)
	{
		public RosServiceConfig Settings { get; } = settings;
		public RosMessageType Request { get; } = request;
		public RosMessageType Response { get; } = response;
		public string Prefix { get; } = prefix;
		public bool HasMessage => Response.Fields.Any(f => f.Name == RosConventions.ServiceMessageField);
		public List<Binding> Requests { get; } = [];
		public List<Binding> Responses { get; } = [];
		public CommandTrigger<RequestSnapshot>? Trigger { get; set; }
		public long ReportedDiscarded { get; set; }
	}
	/// <summary>
	/// Started is a WriteTimeProvider timestamp, used for the 30-second expiry.
	/// </summary>
	private sealed record UserServiceCall(UserService Service, TaskCompletionSource<RosFrame> Completion, long Started);

	/// <summary>
	/// Unlike ShouldWriteToPlc alone, this also refuses while writes are held.
	/// </summary>
	private bool UserWritesAdmitted => ShouldWriteToPlc && !_writes.IsHeld;

	private void CompileUserServices()
	{
		_userServices.Clear();
		var claimed = new HashSet<string>(StringComparer.Ordinal);
		foreach (var configured in _config.Ros!.Services)
		{
			// A service must have a valid exact name, be configured once, and have a known service
			// type; failing services get no signals or trigger.
			if (!RosAutoSignals.ValidTopic(configured.Service))
			{ ConfigurationIssue(configured.Service, "rosAddress", "Service requires the exact service name", null); continue; }
			if (!claimed.Add(configured.Service))
			{ ConfigurationIssue(configured.Service, "rosDuplicateService", "Service name is configured more than once", null); continue; }
			if (!RosTypeRegistry.TryGetService(configured.ServiceType, out var request, out var response))
			{ ConfigurationIssue(configured.Service, "rosType", "Service type is unknown; discovery does not invent service contracts", null); continue; }
			var service = new UserService(configured, request, response, RosAutoSignals.ServicePrefix(_config, configured));
			_userServices.Add(configured.Service, service);
			_store.Register(service.Prefix + RosConventions.ServiceCallSuffix, RosAutoSignals.ServiceCallType, false);
			foreach (var signal in new[] { RosConventions.ServiceBusy, RosConventions.ServiceSuccess,
				RosWireProtocol.LevelError })
				_store.Register(service.Prefix + "." + signal, RosAutoSignals.ServiceStatusType, false);
			if (service.HasMessage) _store.Register(service.Prefix + RosConventions.ServiceMessageSuffix, RosAutoSignals.ServiceMessageType, string.Empty);
			// The trigger is gated by UserWritesAdmitted and snapshots the request values at edge
			// time, so later store changes do not alter a queued call.
			service.Trigger = new CommandTrigger<RequestSnapshot>(service.Prefix + RosConventions.ServiceCallSuffix,
				() => UserWritesAdmitted,
				() => SnapshotRequest(service));
			// The subscription goes into StoreUnsubscribes, so ClearStoreSubscriptions removes it
			// on recompile and disconnect.
			StoreUnsubscribes.Add(_store.Subscribe(service.Trigger.SignalName, service.Trigger.OnValue));
		}
	}

	private bool CompileServiceBinding(SignalConfig signal, RosAddress address, string kind, bool write)
	{
		// Returns true whenever the address names a configured service, so the signal never falls
		// through to topic logic, even when rejected.
		if (!_config.Ros!.Services.Any(s => s.Service == address.Topic)) return false;
		if (!_userServices.TryGetValue(address.Topic, out var service))
		{
			ConfigurationIssue(signal.Name, "rosType", "Service tags are rejected until the exact configured service has a known type", address.Topic);
			return true;
		}
		// Write tags must start with the request segment and read tags with the response segment,
		// with no index on it.
		var role = write ? RosConventions.RequestPrefix : RosConventions.ResponsePrefix;
		if (address.Segments.Length < 2 || address.Segments[0] != new RosFieldSegment(role, null))
		{ ConfigurationIssue(signal.Name, "rosAddress", "Service tags must start with /Request or /Response", address.Topic); return true; }
		// Drops the role and the following separator; for example Request.target.x becomes
		// target.x with the remaining segments.
		var relative = address.FieldPath[(role.Length + 1)..];
		var serviceAddress = new RosAddress(address.Topic, relative, address.Segments[1..]);
		var t = write ? service.Request : service.Response;
		if (!t.TryGetPrimitive(serviceAddress, out RosPrimitive? primitive))
		{ ConfigurationIssue(signal.Name, "rosAddress", "Service address cannot be coerced at " + address.FieldPath, address.Topic); return true; }
		if (!primitive!.IsCompatible(kind))
		{ ConfigurationIssue(signal.Name, "rosIncompatibleType", "An exactly matching signal kind is required for " + primitive.TypeName, address.Topic); return true; }
		var binding = new Binding(signal.Name, serviceAddress, kind, primitive);
		(write ? service.Requests : service.Responses).Add(binding);
		return true;
	}

	private RequestSnapshot SnapshotRequest(UserService service)
	{
		// Builds a fresh request from current store values; the first conversion, path or
		// validation error returns with that error and the call is reported as failed.
		var args = service.Request.CreateMessage();
		foreach (var binding in service.Requests)
		{
			if (!RosPrimitiveMapping.TryWrite(binding.Primitive!, _store.Get(binding.Name), service.Settings.UnitMode,
				out var node, out var error)) return new(args, error);
			if (!service.Request.PrepareWritePath(args, binding.Address, out error)) return new(args, error);
			RosAddressParser.SetField(args, binding.Address.Segments, node);
		}
		if (!service.Request.TryValidateMessage(args, out var validationError)) return new(args, validationError);
		return new(args, null);
	}

	/// <summary>
	/// Linear scan over in-flight calls for this service.
	/// </summary>
	private int Pending(UserService service) => _userServiceCalls.Values.Count(c => c.Service == service);
	private void ServiceFeedback(UserService service, bool busy, bool done, bool error, string message,
		Dictionary<string, object>? batch = null)
	{
		// Status and any response values go into one SetMany, so they reach the store together.
		batch ??= new Dictionary<string, object>(StringComparer.Ordinal);
		batch[service.Prefix + RosConventions.ServiceBusySuffix] = busy;
		batch[service.Prefix + RosConventions.ServiceSuccessSuffix] = done;
		batch[service.Prefix + RosConventions.ServiceErrorSuffix] = error;
		if (service.HasMessage) batch[service.Prefix + RosConventions.ServiceMessageSuffix] = message;
		_store.SetMany(batch);
	}
	private void ReportDiscardedEdges(UserService service)
	{
		// Reports only edges discarded since the last report; for example a total of 5 with 3
		// reported yields 2 refusals.
		var total = service.Trigger!.DiscardedByGate;
		var delta = total - service.ReportedDiscarded;
		if (delta <= 0) return;
		service.ReportedDiscarded = total;
		ReportWriteRefused((int)Math.Min(delta, int.MaxValue));
		WarnGateOnce();
	}

	private async Task FlushUserServicesAsync(Func<string, CancellationToken, Task> send, CancellationToken ct)
	{
		// Complete finished calls and expire calls older than 30 s first, so a full
		// table is never stuck behind a stale call.
		foreach (var (id, call) in _userServiceCalls.ToArray())
		{
			// Calls are handled when their response arrived or after 30 seconds; an expired call
			// counts as a failure, and busy stays true while other calls are pending.
			if (!call.Completion.Task.IsCompleted && WriteTimeProvider.GetElapsedTime(call.Started).TotalSeconds < 30) continue;
			if (_userServiceCalls.TryRemove(id, out _))
			{
				if (!call.Completion.Task.IsCompleted)
				{
					ReportWriteFailure(call.Service.Trigger!.SignalName);
					ServiceFeedback(call.Service, Pending(call.Service) > 0, false, true, "ROS service call timed out");
				}
				else CompleteUserService(call.Service, call.Completion.Task.Result);
			}
		}
		foreach (var service in _userServices.Values)
		{
			while (service.Trigger!.TryTake(out var fire))
			{
				// The gate is checked here for each edge and again just before sending, since an
				// await can pass between the two.
				if (!UserWritesAdmitted)
				{
					// Disconnect and seat loss are classified transport/access refusals,
					// not successful calls.
					ReportWriteRefused(1);
					WarnGateOnce();
					continue;
				}
				if (fire.Snapshot.Error is { } conversionError)
				{
					ReportWriteFailure(service.Trigger.SignalName);
					ServiceFeedback(service, Pending(service) > 0, false, true, conversionError);
					ReportServiceIssue(service, "rosWriteCodec", conversionError);
					continue;
				}
				// The limit counts only calls of this service.
				if (Pending(service) >= MaxServiceCallsPerTag)
				{
					ReportWriteRefused(1);
					ServiceFeedback(service, true, false, true, "ROS service call queue is full");
					continue;
				}
				var id = RosConventions.FragmentIdPrefix + Guid.NewGuid().ToString("N");
				var call = new UserServiceCall(service, new(TaskCreationOptions.RunContinuationsAsynchronously), WriteTimeProvider.GetTimestamp());
				// The call is registered before sending, so a fast response finds its entry.
				_userServiceCalls[id] = call;
				ServiceFeedback(service, true, false, false, "");
				try
				{
					if (!UserWritesAdmitted)
					{
						_userServiceCalls.TryRemove(id, out _);
						ReportWriteRefused(1); WarnGateOnce();
						ServiceFeedback(service, Pending(service) > 0, false, false, "");
						continue;
					}
					// One command-connection invocation per edge; failures stay on this service only.
					await send(RosWireProtocol.CallService(service.Settings.Service, fire.Snapshot.Args, id), ct);
					_writeGateWarned = false;
					ClearRuntimeIssue(ServiceIssueBinding(service), "rosWriteCodec");
					ClearRuntimeIssue(ServiceIssueBinding(service), "rosPublish");
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
				catch (Exception ex)
				{
					_userServiceCalls.TryRemove(id, out _);
					ReportWriteFailure(service.Trigger.SignalName);
					ServiceFeedback(service, Pending(service) > 0, false, true, "ROS service call could not be sent");
					ReportServiceIssue(service, "rosPublish", "ROS service call was rejected");
					_logger.LogWarning(ex, "{Worker} service call to {Service} failed", WorkerName, service.Settings.Service);
				}
			}
			// Edges the trigger dropped under the gate are reported once per flush.
			ReportDiscardedEdges(service);
		}
	}

	/// <summary>
	/// A synthetic binding on the call signal, so service-level issues are keyed by that signal
	/// name.
	/// </summary>
	private static Binding ServiceIssueBinding(UserService service)
		=> new(service.Trigger!.SignalName, new(service.Settings.Service, RosConventions.ServiceCallField, []), SignalDataType.Bool, null);

	private void ReportServiceIssue(UserService service, string kind, string error)
		=> RuntimeIssue(ServiceIssueBinding(service), kind, error);

	private void CompleteUserService(UserService service, RosFrame frame)
	{
		// A false result or a non-object body fails the call with the body text as its message.
		if (frame.Result != true || frame.Values is not JsonObject values)
		{
			ReportWriteFailure(service.Trigger!.SignalName);
			ServiceFeedback(service, Pending(service) > 0, false, true, frame.ValuesText ?? "ROS service call failed");
			return;
		}
		var batch = new Dictionary<string, object>(StringComparer.Ordinal);
		// A contract violation fails the call, but matching response fields are still read and
		// published.
		bool ok = service.Response.TryValidateMessage(values, out var contractError);
		if (!ok) ReportServiceIssue(service, "rosRange", contractError!);
		else ClearRuntimeIssue(ServiceIssueBinding(service), "rosRange");
		foreach (var binding in service.Responses)
		{
			if (!RosAddressParser.TryGetField(values, binding.Address.Segments, out var node))
			{ RuntimeIssue(binding, "rosMissingField", "Service response is missing " + binding.Address.FieldPath); ok = false; continue; }
			ClearRuntimeIssue(binding, "rosMissingField");
			if (!RosPrimitiveMapping.TryRead(binding.Primitive!, binding.Kind, node!, service.Settings.UnitMode, out var value, out var error))
			{ RuntimeIssue(binding, "rosRange", error!); ok = false; continue; }
			ClearRuntimeIssue(binding, "rosRange");
			batch[binding.Name] = value;
		}
		var text = service.HasMessage ? RosWireProtocol.ReadString(values[RosConventions.ServiceMessageField]) ?? string.Empty : string.Empty;
		if (!ok) ReportWriteFailure(service.Trigger!.SignalName);
		ServiceFeedback(service, Pending(service) > 0, ok, !ok, text, batch);
		// Mark valid exactly the response values this call completed, after they were published.
		foreach (var name in batch.Keys.Where(n => service.Responses.Any(b => b.Name == n)))
			MarkTagValid(name);
		// Read progress is reported only for services with response bindings and a successful
		// call.
		if (service.Responses.Count > 0 && ok) ReportReadProgress();
	}
	/// <summary>
	/// Disarms each trigger, reports discarded edges and shows an interrupted error while calls are
	/// pending; clearing the table drops late responses for those calls.
	/// </summary>
	private void DisarmUserServices()
	{
		foreach (var service in _userServices.Values)
		{
			service.Trigger?.Disarm();
			ReportDiscardedEdges(service);
			if (Pending(service) > 0)
				ServiceFeedback(service, false, false, true, "ROS service call interrupted");
		}
		_userServiceCalls.Clear();
	}
}
