using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Core;

public sealed partial class ProjectConnectStore
{
    /// <summary>What a per-profile connect file is called in reference warnings.</summary>
    public const string ProfileFileName = "connect profile file";

    /// <summary>
    /// The shared credential sidecar as key → secret (the <c>schema</c> marker left out). Empty
    /// when the sidecar is absent, rejected or unreadable.
    /// </summary>
    public Dictionary<string, string> ReadSecrets()
    {
        // Keys are compared ordinally, so names differing only in case are separate secrets.
        var secrets = new Dictionary<string, string>(StringComparer.Ordinal);
        var path = Resolve(SecretsRef, "connect secrets");
        if (path == null || !File.Exists(path)) return secrets;

        try
        {
            if (JToken.Parse(File.ReadAllText(path)) is not JObject document) return secrets;
            foreach (var property in document.Properties())
            {
                if (string.Equals(property.Name, "schema", StringComparison.Ordinal)) continue;
                // Non-string values are skipped without a warning, and a later duplicate key
                // replaces an earlier one.
                if (property.Value is JValue { Type: JTokenType.String } value)
                    secrets[property.Name] = (string)value!;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Failed reading connect secrets at {Path}", path);
        }
        return secrets;
    }
}
