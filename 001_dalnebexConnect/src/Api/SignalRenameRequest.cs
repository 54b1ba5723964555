using System.Text.Json.Serialization;

namespace dalnebex.Connect.Api;

/// <summary>
/// Body of a signal rename: old and new name; <c>preview</c> only plans; an applied rename names its
/// idempotency <c>operationId</c> and the <c>renameRevision</c> it was planned against.
/// </summary>
public sealed record SignalRenameRequest(
    [property: JsonPropertyName("oldName")] string OldName,
    [property: JsonPropertyName("newName")] string NewName,
    [property: JsonPropertyName("preview")] bool Preview = false,
    [property: JsonPropertyName("operationId")] string? OperationId = null,
    [property: JsonPropertyName("renameRevision")] string? RenameRevision = null);

/// <summary>
/// One change a rename causes outside the configuration (device code, mirror topics) that the user must
/// check: the interface, the affected topic if any, the kind of address rule and a readable detail.
/// </summary>
public sealed record SignalRenameWireChange(
    [property: JsonPropertyName("interfaceId")] string InterfaceId,
    [property: JsonPropertyName("topic")] string? Topic,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("detail")] string Detail);
