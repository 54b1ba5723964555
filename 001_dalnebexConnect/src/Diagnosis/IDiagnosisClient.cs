using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Request passed from the dalnebex.Connect server to the diagnosis backend.
/// Built by the embedded LLM (which picks the node + knows the error state +
/// summarises what it has already gathered).
/// </summary>
public sealed record DiagnoseRequest(
    string NodePath,
    int? ErrorCode,
    bool? ErrorActive,
    string? DocFilter,
    string? ErrorId,
    string? Label,
    IReadOnlyList<string>? DocHints = null,
    string? MachineContext = null,
    string? Provider = null
);

/// <summary>
/// Page and Snippet are optional, so a source can be given by title and URL alone.
/// </summary>
public sealed record DiagnoseSource(
    string? Title,
    string? Url,
    int? Page = null,
    string? Snippet = null
);

/// <summary>
/// Optional members marked JsonIgnore WhenWritingNull are left out of the JSON when null, not
/// written as null. Comparison nests a second result of the same shape.
/// </summary>
public sealed record DiagnoseResult(
    string Cause,
    string Remedy,
    IReadOnlyList<DiagnoseSource> Sources,
    string Model,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? ToolTrace = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Provider = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? DurationMs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DiagnoseResult? Comparison = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ComparisonError = null
);

/// <summary>
/// Thrown by an IDiagnosisClient when the upstream diagnosis tool fails or
/// is unreachable.
/// </summary>
public partial class DiagnosisUpstreamException : Exception
{
    /// <summary>
    /// The inner exception is optional, so a failure can be reported by message alone.
    /// </summary>
    public DiagnosisUpstreamException(string message, Exception? inner = null)
        : base(message, inner) { }
}
