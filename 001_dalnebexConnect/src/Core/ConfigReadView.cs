namespace dalnebex.Connect.Core;

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using dalnebex.Connect.Config;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Builds the safe read view of a project config. Pure CPU – works on a copy of the config,
/// so the original is never modified.
/// </summary>
public static class ConfigReadView
{
    /// <summary>
    /// Full config as camelCase JSON node. Secrets never leave the instance in full – URL
    /// credentials are redacted, and a `credentialStatus` section describes the stored
    /// credentials of each connector (taking the given shadow values into account).
    /// </summary>
    public static JsonObject Create(ConnectConfig config, IReadOnlyDictionary<string, string> shadow)
    {
        // A round trip through JSON gives a deep copy, so redaction never touches the caller's
        // config. Replace keeps initialised collections from gaining duplicate entries.
        ConnectConfig viewConfig = JsonConvert.DeserializeObject<ConnectConfig>(
            JsonConvert.SerializeObject(config),
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;
        // Computed before redaction, which would otherwise hide the values it describes.
        Dictionary<string, Dictionary<string, object?>> credentialStatus =
            ProjectSecrets.DescribeCredentials(viewConfig.Interfaces.Cast<object>(), shadow);
        // Taken before redaction for the same reason.
        bool accessTokenStored = !string.IsNullOrWhiteSpace(viewConfig.InfluxDb?.Token);
        object?[] configObjects =
            viewConfig.Interfaces.Cast<object>()
                .Concat(viewConfig.Profiles)
                .Append(viewConfig.InfluxDb)
                .Append(viewConfig.ViewerService)
                .ToArray();
        ProjectSecrets.Redact(configObjects);
        foreach (object? configObject in configObjects)
        {
            if (configObject is not null)
                ConfigUrlCredentials.Redact(configObject);
        }

        // The Web options give the camelCase property names.
        JsonObject json = System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            performance = viewConfig.Performance.ToString(),
            webDocument = viewConfig.WebDocument,
            interfaces = viewConfig.Interfaces,
            webSocket = viewConfig.WebSocket,
            mcpEnabled = viewConfig.McpEnabled,
            mcpAllowWrite = viewConfig.McpAllowWrite,
            mcpClientRemoteAllowed = viewConfig.McpClientRemoteAllowed,
            devRemoteAllowed = viewConfig.DevRemoteAllowed,
            alwaysAllowLocalAgents = viewConfig.AlwaysAllowLocalAgents,
            alwaysAllowLocalAgentsVersion = viewConfig.AlwaysAllowLocalAgentsVersion,
            mirrors = viewConfig.Mirrors,
            mappings = viewConfig.Mappings,
            profiles = viewConfig.Profiles,
            activeProfile = viewConfig.ActiveProfile,
            influxDb = viewConfig.InfluxDb,
            viewerService = viewConfig.ViewerService,
            credentialStatus
        }, JsonSerializerOptions.Web)!.AsObject();

        // The token is dropped entirely, and only whether one is stored is reported.
        if (json["influxDb"] is JsonObject influxDbView)
        {
            influxDbView.Remove("token");
            influxDbView["accessTokenStored"] = accessTokenStored;
        }

        return json;
    }

    /// <summary>
    /// A single interfaces[] element as camelCase JSON node, redacted exactly like the
    /// full config read. Wrapped in a config, no shadow overrides.
    /// </summary>
    public static JsonNode Interface(InterfaceConfig config)
    {
        ConnectConfig wrapper = new ConnectConfig { Interfaces = [config] };
        // DeepClone detaches the element from its parent array so the caller can attach it
        // elsewhere.
        return Create(wrapper, new Dictionary<string, string>())["interfaces"]![0]!.DeepClone();
    }
}
