using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Core;

/// <summary>
/// The project manifest (<see cref="FileName"/> in the project root): the project's id, the
/// connect profiles it declares, the shared sidecars (secrets, agents, RAG bundle) and the
/// documents with the profile each one is bound to.
/// </summary>
public sealed class ProjectManifest
{
    public const string FileName = "project.json";

    private readonly List<string> _connectRefs;
    private readonly List<ProjectManifestDocument> _documents;

    private ProjectManifest(string? id, string? secretsRef, string? agentsRef, string? ragRef,
        List<string> connectRefs, List<ProjectManifestDocument> documents)
    {
        Id = id;
        SecretsRef = secretsRef;
        AgentsRef = agentsRef;
        RagRef = ragRef;
        _connectRefs = connectRefs;
        _documents = documents;
    }

    public string? Id { get; }
    public string? SecretsRef { get; }
    public string? AgentsRef { get; }
    public string? RagRef { get; }
    public IReadOnlyList<ProjectManifestDocument> Documents => _documents;

    /// <summary>
    /// Reads the manifest of <paramref name="root"/>. Null when there is none, or when it cannot be
    /// read or parsed (reported through <paramref name="warn"/>).
    /// </summary>
    public static ProjectManifest? Load(string root, Action<string>? warn = null)
    {
        var path = Path.Combine(root, FileName);
        // A missing manifest gives null with no warning. Only read or parse failures are reported.
        if (!File.Exists(path)) return null;
        try
        {
            return Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidCastException or FormatException)
        {
            warn?.Invoke(FileName + " could not be read and is ignored: " + ex.Message);
            return null;
        }
    }

    /// <summary>Parses manifest JSON (camelCase or PascalCase keys).</summary>
    public static ProjectManifest Parse(string json)
    {
        // A root that is not an object throws JsonException, which Load turns into a warning and a
        // null result.
        if (JToken.Parse(json) is not JObject root)
            throw new JsonException(FileName + " must hold a JSON object.");

        var documents = new List<ProjectManifestDocument>();
        // Keys are looked up case-insensitively, which accepts both camelCase and PascalCase. A
        // value that is not an array is ignored.
        if (Field(root, "documents") is JArray items)
        {
            // Array items that are not objects are skipped.
            foreach (var item in items.OfType<JObject>())
            {
                documents.Add(new ProjectManifestDocument(
                    Text(item, "id"), Text(item, "path"), Text(item, "name"),
                    Text(item, "connectRef"), Text(item, "scriptRef"), Text(item, "knowledgeRef")));
            }
        }

        var connectRefs = new List<string>();
        // Refs are deduplicated by normalized path, case-insensitively, keeping the first
        // spelling. "./connect/A.connect.json" and "connect/a.connect.json" count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Field(root, "connectRefs") is JArray refs)
        {
            foreach (var value in refs.Values<string>())
            {
                // JSON null entries come through as null and are skipped along with blank ones.
                if (!string.IsNullOrWhiteSpace(value) && seen.Add(NormalizeModelPath(value))) connectRefs.Add(value.Trim());
            }
        }
        // Document bindings come after the explicit list, so they only add refs that are not
        // already listed.
        foreach (var document in documents)
        {
            if (!string.IsNullOrWhiteSpace(document.ConnectRef) && seen.Add(NormalizeModelPath(document.ConnectRef)))
                connectRefs.Add(document.ConnectRef.Trim());
        }

        return new ProjectManifest(Text(root, "id"), Text(root, "secretsRef"), Text(root, "agentsRef"), Text(root, "ragRef"),
            connectRefs, documents);
    }

    /// <summary>Every connect profile reference the manifest declares (explicit list, then document bindings).</summary>
    public IReadOnlyList<string> ConnectRefs() => _connectRefs;

    /// <summary>The profile reference bound to the document <paramref name="model"/> (path, id or name), or null.</summary>
    public string? FindConnectRef(string model)
    {
        if (string.IsNullOrWhiteSpace(model)) return null;
        var key = NormalizeModelPath(model);
        // Path beats id, and id beats name, so a key matching one document's path and another's id
        // picks the path match.
        var document = _documents.FirstOrDefault(d => Matches(d.Path, key))
                       ?? _documents.FirstOrDefault(d => Matches(d.Id, key))
                       ?? _documents.FirstOrDefault(d => Matches(d.Name, key));
        return string.IsNullOrWhiteSpace(document?.ConnectRef) ? null : document.ConnectRef;
    }

    /// <summary>The documents bound to the profile reference <paramref name="connectRef"/>.</summary>
    public IEnumerable<ProjectManifestDocument> DocumentsFor(string connectRef)
    {
        var key = NormalizeModelPath(connectRef);
        return _documents.Where(d => !string.IsNullOrWhiteSpace(d.ConnectRef) && Matches(d.ConnectRef, key));
    }

    /// <summary>The document by id, else by path; null when neither matches.</summary>
    public ProjectManifestDocument? FindDocument(string? id, string? path)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            // Ids are trimmed and compared case-insensitively but not path-normalized.
            var byId = _documents.FirstOrDefault(d => string.Equals(d.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byId != null) return byId;
        }
        if (!string.IsNullOrWhiteSpace(path))
        {
            var key = NormalizeModelPath(path);
            return _documents.FirstOrDefault(d => Matches(d.Path, key));
        }
        return null;
    }

    /// <summary>
    /// Comparable form of a project-relative path: forward slashes, no leading "./" or "/",
    /// no repeated or trailing slashes. Compare the results case-insensitively.
    /// </summary>
    public static string NormalizeModelPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // For example, " .\\docs//a/ " gives "docs/a". ".." segments are kept as they are.
        var parts = path.Trim().Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part != ".");
        return string.Join('/', parts);
    }

    private static bool Matches(string? value, string normalizedKey)
        => !string.IsNullOrWhiteSpace(value)
           && string.Equals(NormalizeModelPath(value), normalizedKey, StringComparison.OrdinalIgnoreCase);

    private static JToken? Field(JObject obj, string name)
        => obj.GetValue(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Non-string values read as null, and strings are trimmed.
    /// </summary>
    private static string? Text(JObject obj, string name)
        => Field(obj, name) is JValue { Type: JTokenType.String } value ? ((string?)value)?.Trim() : null;
}
