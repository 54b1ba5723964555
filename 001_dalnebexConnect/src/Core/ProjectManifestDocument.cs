using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Core;

/// <summary>
/// A project's identity and the references it declares.
/// </summary>
public sealed record ProjectManifestDocument(string? Id, string? Path, string? Name, string? ConnectRef, string? ScriptRef, string? KnowledgeRef);
