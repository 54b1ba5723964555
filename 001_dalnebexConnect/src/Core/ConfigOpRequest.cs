/*
 * Carries one config operation as a flat request where most properties stay null unless the op
 * uses them, and reports its outcome as a record tagged with the op's Index. The result's
 * AddressKept, Id and Error are dropped from serialized JSON when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Core;

/// <summary>
/// One typed config operation; the fields used depend on the op.
/// </summary>
public sealed class ConfigOpRequest
{
    /// <summary>
    /// Defaults to an empty string, so Op is not null on a new instance unless it is set to null.
    /// </summary>
    public string Op { get; set; } = "";
    public string InterfaceId { get; set; }
    public string Topic { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string DataType { get; set; }
    public string ProtocolAddress { get; set; }
    public string AddressMode { get; set; }
    public string Comment { get; set; }
    /// <summary>
    /// Record, SubscribeValue, PollValue and PollCycleMs are nullable, so an unset value stays
    /// distinguishable from false or zero.
    /// </summary>
    public bool? Record { get; set; }
    public bool? SubscribeValue { get; set; }
    public bool? PollValue { get; set; }
    public int? PollCycleMs { get; set; }
    /// <summary>Full interface config object.</summary>
    public InterfaceConfig Interface { get; set; }
    /// <summary>
    /// Held as a raw JsonElement, so the patch body keeps its JSON shape without being bound to a
    /// type.
    /// </summary>
    public JsonElement? Patch { get; set; }
    public List<SignalConfig> Signals { get; set; }
    public MqttTopicConfig TopicConfig { get; set; }
    public MirrorRule Mirror { get; set; }
    public string Id { get; set; }
    public SignalMapping Mapping { get; set; }
    public string SourceSignal { get; set; }
    public string DestSignal { get; set; }
}

/// <summary>Outcome of one config op; null optional fields are left out of the JSON.</summary>
public sealed record ConfigOpResult(
    int Index, string Op, string Outcome,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? AddressKept = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Id = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Error = null);
