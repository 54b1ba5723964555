using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Agents;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
///     Pinned conversation context for one diagnosis turn.
/// </summary>
/// <param name="Request">Normalized request, with the resolved fault at index 0.</param>
/// <param name="QueryText">Additional terms used for supplementary retrieval.</param>
/// <param name="Chunks">Pinned numbered context chunks.</param>
/// <param name="MirrorRoot">PLC mirror root, if resolved.</param>
public sealed record DiagnoseChatContext(
    DiagnoseRequest Request,
    string? QueryText,
    IReadOnlyList<DocChunk> Chunks,
    string? MirrorRoot);

/// <summary>
///     Upstream provider failure with a local code that the UI must not treat as valid model output.
/// </summary>
public sealed class DiagnosisProviderException(string code, string message, Exception? inner = null)
    : DiagnosisUpstreamException(message, inner)
{
    /// <summary>Gets the local diagnostic code.</summary>
    public string Code { get; } = code;
}

/// <summary>
///     One operator comment attached to an alarm.
/// </summary>
/// <param name="ErrorId">Machine-local error identifier supplied by the operator.</param>
/// <param name="Author">Author supplied by the operator.</param>
/// <param name="Text">Comment text supplied by the operator, including <c>{SOURCE:…}</c> signal markers when present.</param>
/// <param name="Timestamp">UTC ISO-8601 creation timestamp.</param>
public sealed record AlarmComment(string ErrorId, string Author, string Text, string Timestamp);
