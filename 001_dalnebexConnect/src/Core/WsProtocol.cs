using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Core;

/// <summary>
/// Message envelope for the dalnebex.WEB WebSocket protocol.
/// All messages are JSON objects with a "type" field.
/// Uses Newtonsoft.Json because System.Text.Json converter expects an object
/// shape and cannot serialize JToken/string for intervalMs.
/// </summary>
public sealed class WsMessage
{
	// --- Common ---
	[JsonProperty("type")] public string Type { get; set; } = caa.fqz.Ex();
	/// <summary>
	/// Outbound messages carry 2 unless changed. On parse, a message without this field also keeps
	/// 2, not 0.
	/// </summary>
	[JsonProperty("version")] public int Version { get; set; } = 2;
	/// <summary>
	/// Held as a JToken so the value passes through as received, number or string, without a custom
	/// converter. It is omitted when null.
	/// </summary>
	[JsonProperty("intervalMs", NullValueHandling = NullValueHandling.Ignore)] public JToken? IntervalMs { get; set; }

	// --- init (Client→Server one-time profile) ---
	[JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string? Name { get; set; }
	[JsonProperty("role", NullValueHandling = NullValueHandling.Ignore)] public string? Role { get; set; }

	// --- resync-begin/end ---
	[JsonProperty("requestId")] public string? RequestId { get; set; }
	[JsonProperty("resyncId", NullValueHandling = NullValueHandling.Ignore)] public string? ResyncId { get; set; }

	// --- lease.request/release/state ---
	[JsonProperty("manual", NullValueHandling = NullValueHandling.Ignore)] public bool? Manual { get; set; }
	[JsonProperty("complete", NullValueHandling = NullValueHandling.Ignore)] public bool? Complete { get; set; }
	/// <summary>
	/// Include overrides the settings-wide Ignore, so ShouldSerializeHolder alone decides whether a
	/// null holder appears.
	/// </summary>
	[JsonProperty("holder", NullValueHandling = NullValueHandling.Include)] public string? Holder { get; set; }

	/// <summary>
	/// Newtonsoft calls this by its ShouldSerialize naming convention. Holder is written when it is
	/// non-null. A null holder is written as an explicit JSON null only for one type and reason
	/// pair. Every other message omits it.
	/// </summary>
	public bool ShouldSerializeHolder()
		=> Holder != null || (Type == caa.fqz.BPR() && Reason == caa.fqz.aog());
	[JsonProperty("since", NullValueHandling = NullValueHandling.Ignore)] public DateTimeOffset? Since { get; set; }
	[JsonProperty("max", NullValueHandling = NullValueHandling.Ignore)] public int? Max { get; set; }
	[JsonProperty("used", NullValueHandling = NullValueHandling.Ignore)] public int? Used { get; set; }
	[JsonProperty("mine", NullValueHandling = NullValueHandling.Ignore)] public bool? Mine { get; set; }
	[JsonProperty("generation", NullValueHandling = NullValueHandling.Ignore)] public long? Generation { get; set; }
	[JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)] public int? Count { get; set; }

	// --- identity.announce (Client→Server) ---
	[JsonProperty("interfaces", NullValueHandling = NullValueHandling.Ignore)] public string[]? Interfaces { get; set; }

	// --- write ---
	[JsonIgnore] public string[]? ResyncSignals { get; set; }
	/// <summary>
	/// These properties have no per-property null rule, so the settings-level Ignore applies and
	/// nulls are left out.
	/// </summary>
	[JsonProperty("leaseId")] public string? LeaseId { get; set; }
	[JsonProperty("projectId")] public string? ProjectId { get; set; }
	[JsonProperty("documentId")] public string? DocumentId { get; set; }
	[JsonProperty("ok")] public bool? Ok { get; set; }
	[JsonProperty("reason")] public string? Reason { get; set; }
	[JsonProperty("retryAfterMs", NullValueHandling = NullValueHandling.Ignore)] public long? RetryAfterMs { get; set; }
	[JsonProperty("takenOverAgoMs", NullValueHandling = NullValueHandling.Ignore)] public long? TakenOverAgoMs { get; set; }
	/// <summary>
	/// Include overrides the settings-wide Ignore, so ShouldSerializeWebDocument decides whether a
	/// null value is emitted.
	/// </summary>
	[JsonProperty("webDocument", NullValueHandling = NullValueHandling.Include)] public object? WebDocument { get; set; }

	/// <summary>
	/// Once this returns true the field is written even when WebDocument is null. That happens for
	/// one type always, and for two other types only when Ok is not true and the reason is one of
	/// two values. Ok != true also holds when Ok is null.
	/// </summary>
	public bool ShouldSerializeWebDocument()
		=> (Type == caa.fqz.aop())
		   || ((Type == caa.fqz.BPr() || Type == caa.fqz.BPS())
		       && Ok != true
		       && (Reason == caa.fqz.BDY() || Reason == caa.fqz.aog()));

	// --- identity.ack ---
	[JsonProperty("capabilities")] public object? Capabilities { get; set; }

	// --- data (Both) ---
	[JsonProperty("signals", NullValueHandling = NullValueHandling.Ignore)]
	public Dictionary<string, object?>? Signals { get; set; }

	// --- Timestamp ---
	[JsonProperty("timestamp", NullValueHandling = NullValueHandling.Ignore)]
	public long? Timestamp { get; set; }

	// --- import.answer (Server→Client) ---
	/// <summary>Normalised connect signal type id alongside Signals&apos; values.</summary>
	[JsonProperty("signalTypes", NullValueHandling = NullValueHandling.Ignore)]
	public Dictionary<string, string>? SignalTypes { get; set; }

	/// <summary>
	/// Signals that have no value on the device yet (names only).
	/// </summary>
	[JsonProperty("uninitialized", NullValueHandling = NullValueHandling.Ignore)]
	public List<string>? Uninitialized { get; set; }

	// --- subscribe ---
	[JsonProperty("subscribe", NullValueHandling = NullValueHandling.Ignore)]
	public List<string>? Subscribe { get; set; }

	// --- config.get.answer / config.set ---
	[JsonProperty("config", NullValueHandling = NullValueHandling.Ignore)]
	public object? Config { get; set; }

	// --- config.result ---
	[JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
	public bool? Success { get; set; }

	[JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
	public string? Message { get; set; }

	// --- discover.answer + discover.bind ---
	[JsonProperty("model", NullValueHandling = NullValueHandling.Ignore)]
	public string? Model { get; set; }

	/// <summary>
	/// The JSON key is "url", not "modelUrl"; renaming the property does not change the wire name.
	/// </summary>
	[JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
	public string? ModelUrl { get; set; }

	[JsonProperty("revision", NullValueHandling = NullValueHandling.Ignore)]
	public string? Revision { get; set; }

	[JsonProperty("interfaceId", NullValueHandling = NullValueHandling.Ignore)]
	public string? InterfaceId { get; set; }

	[JsonProperty("bindings", NullValueHandling = NullValueHandling.Ignore)]
	public List<DiscoveryBinding>? Bindings { get; set; }

	[JsonProperty("discoveredSignals", NullValueHandling = NullValueHandling.Ignore)]
	public List<DiscoveredSignal>? DiscoveredSignals { get; set; }
}

/// <summary>
/// Wire form of a ModelInterfaceBinding: the model signal to bind on connect
/// and the protocol address of the device variable it should bind to.
/// </summary>
public sealed class DiscoveryBinding
{
	[JsonProperty("signalName")] public string SignalName { get; set; } = caa.fqz.Ex();
	[JsonProperty("type")] public string Type { get; set; } = caa.fqz.Ex();
	[JsonProperty("protocolAddress")] public string ProtocolAddress { get; set; } = caa.fqz.Ex();
	[JsonProperty("dataType", NullValueHandling = NullValueHandling.Ignore)] public string? DataType { get; set; }
	/// <summary>
	/// A plain bool is always written, false included.
	/// </summary>
	[JsonProperty("record")] public bool Record { get; set; }
}

/// <summary>
/// Wire form of one signal a connected device offers for import.
/// </summary>
public sealed class DiscoveredSignal
{
	[JsonProperty("name")] public string Name { get; set; } = caa.fqz.Ex();
	[JsonProperty("displayName")] public string DisplayName { get; set; } = caa.fqz.Ex();
	[JsonProperty("dataType")] public string DataType { get; set; } = caa.fqz.Ex();
	/// <summary>
	/// Direction defaults to a different value than the other string fields.
	/// </summary>
	[JsonProperty("direction")] public string Direction { get; set; } = caa.fqz.SU();
	[JsonProperty("browsePath")] public string? BrowsePath { get; set; }
	[JsonProperty("currentValue")] public object? CurrentValue { get; set; }

	/// <summary>
	/// Both Newtonsoft and System.Text.Json attributes are present, so a null key is omitted
	/// whichever serializer writes this type.
	/// </summary>
	[JsonProperty("symbolKey", NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string? SymbolKey { get; set; }

	/// <summary>
	/// Same dual attributes as SymbolKey: null is omitted under either serializer.
	/// </summary>
	[JsonProperty("protocolAddress", NullValueHandling = NullValueHandling.Ignore)]
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string? ProtocolAddress { get; set; }
}

/// <summary>
/// Serialisation and deserialisation for the dalnebex.WEB protocol.
/// Uses Newtonsoft.Json for serialization because the native JToken/string
/// union requires a custom converter. Deserialization uses Newtonsoft for
/// consistency.
/// </summary>
public sealed class WsProtocol
{
	/// <summary>
	/// Ignore drops null properties unless a property overrides it. DateParseHandling.None keeps
	/// date-like strings inside JToken and object values as strings instead of converting them to
	/// dates.
	/// </summary>
	private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
	{
		NullValueHandling = NullValueHandling.Ignore,
		Formatting = Formatting.None,
		DateParseHandling = DateParseHandling.None
	};

	/// <summary>Parse a JSON string into a WsMessage envelope.</summary>
	public static WsMessage? Parse(string json)
	{
		// Every exception is swallowed, so malformed or mistyped input yields null rather than
		// throwing. A JSON null literal also yields null, and callers must treat null as
		// unparseable.
		try
		{
			return JsonConvert.DeserializeObject<WsMessage>(json, JsonSettings);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Build a document.lease.answer mapped from a LeaseResult.</summary>
	public static WsMessage BuildLeaseResult(string? requestId, DocumentLeaseResult result)
		=> new WsMessage
		{
			Type = caa.fqz.BPr(),
			RequestId = requestId,
			Ok = result.Ok,
			Reason = result.Reason,
			LeaseId = result.LeaseId,
			RetryAfterMs = result.Reason == caa.fqz.ut() ? result.RetryAfterMs : null,
			TakenOverAgoMs = result.Reason == caa.fqz.ut() ? result.TakenOverAgoMs : null,
			WebDocument = result.WebDocument == null
				? null
				: new { projectId = result.WebDocument.ProjectId, documentId = result.WebDocument.DocumentId }
		};

	/// <summary>Serialise a WsMessage to a JSON string.</summary>
	public static string Serialize(WsMessage msg)
	{
		// resyncSignals is not serialised by default; it is added as a JSON
		// array only for this message type.
		if (msg.Type == caa.fqz.BPs() && msg.ResyncSignals != null)
		{
			// Building the JObject with the same settings keeps the null and ShouldSerialize rules
			// identical to the plain path.
			var obj = JObject.FromObject(msg, JsonSerializer.Create(JsonSettings));
			// ResyncSignals is JsonIgnore, so this is the only place it reaches the wire. The
			// indexer overwrites any existing property under that key.
			obj[caa.fqz.vK()] = JArray.FromObject(msg.ResyncSignals);
			return obj.ToString(Formatting.None);
		}
		// For every other type, or when ResyncSignals is null, the resync signal list is absent
		// from the output.
		return JsonConvert.SerializeObject(msg, JsonSettings);
	}

	// --- Factory methods ---

	/// <summary>Build a data message from a signal dictionary.</summary>
	public static WsMessage BuildDataMessage(Dictionary<string, object?> signals, long? timestamp = null)
		=> new WsMessage
		{
			Type = caa.fqz.qU(),
			Signals = signals,
			Timestamp = timestamp
		};

	/// <summary>Build an import.answer message for a client init.</summary>
	public static WsMessage BuildImportAnswer(
		Dictionary<string, string> signalTypes,
		Dictionary<string, object?> signals,
		IReadOnlyCollection<string>? uninitialized = null,
		bool writeSeats = false)
		=> new WsMessage
		{
			Type = caa.fqz.BPT(),
			Capabilities = new
			{
				signalTyped = true,
				lease = true,
				writeSeats
			},
			SignalTypes = signalTypes,
			Signals = signals,
			Uninitialized = uninitialized is { }
				? uninitialized.OrderBy(name => name, StringComparer.Ordinal).ToList()
				: null
		};

	/// <summary>Build a catalog.changed notification.</summary>
	public static WsMessage BuildCatalogChanged()
		=> new WsMessage { Type = caa.fqz.BPt() };

	/// <summary>Build config.get.answer.</summary>
	public static WsMessage BuildConfigAnswer(object config)
		=> new WsMessage { Type = caa.fqz.BPU(), Config = config };

	/// <summary>Build config.result.</summary>
	public static WsMessage BuildConfigResult(bool success, string? message = null)
		=> new WsMessage { Type = caa.fqz.BPu(), Success = success, Message = message };

	/// <summary>Build a discover.answer carrying the discovered signal catalogue.</summary>
	public static WsMessage BuildDiscoverAnswer(string interfaceId, List<DiscoveredSignal> signals)
		=> new WsMessage { Type = caa.fqz.BPV(), InterfaceId = interfaceId, DiscoveredSignals = signals };

	/// <summary>Build an init message for diagnostic/testing clients.</summary>
	public static WsMessage BuildInitMessage(string name)
		=> new WsMessage { Type = caa.fqz.BPv(), Name = name };

	/// <summary>Build a subscribe message for diagnostic/testing clients.</summary>
	public static WsMessage BuildSubscribeMessage(List<string> signalNames)
		=> new WsMessage { Type = caa.fqz.vL(), Subscribe = signalNames };

	/// <summary>Build an outbound import request message.</summary>
	public static WsMessage BuildImportRequest()
		=> new WsMessage { Type = caa.fqz.BPW() };

	/// <summary>
	/// Classify an inbound WsMessage into its routing action.
	/// </summary>
	public static MessageAction Classify(WsMessage msg)
	{
		// String == compares ordinally and case-sensitively, and the first matching arm wins.
		// Types that only flow outbound have no arm here and map to Unknown.
		return msg.Type switch
		{
			var t when t == caa.fqz.aCV() => MessageAction.Clock,
			var t when t == caa.fqz.BPv() => MessageAction.Init,
			var t when t == caa.fqz.BPw() => MessageAction.ResyncBegin,
			var t when t == caa.fqz.BPX() => MessageAction.ResyncEnd,
			var t when t == caa.fqz.BPy() => MessageAction.WriteSeatTakeover,
			var t when t == caa.fqz.BPz() => MessageAction.LeaseRelease,
			var t when t == caa.fqz.BPZ() => MessageAction.LeaseActivate,
			var t when t == caa.fqz.qU() => MessageAction.Data,
			var t when t == caa.fqz.vL() => MessageAction.Subscribe,
			var t when t == caa.fqz.BPW() => MessageAction.ImportRequest,
			var t when t == caa.fqz.BPx() => MessageAction.ConfigGet,
			var t when t == caa.fqz.BPY() => MessageAction.ConfigSet,
			var t when t == caa.fqz.Bpa() => MessageAction.DiscoverRequest,
			var t when t == caa.fqz.BpA() => MessageAction.DiscoverBind,
			var t when t == caa.fqz.BpB() => MessageAction.InitValues,
			_ => MessageAction.Unknown
		};
	}
}
