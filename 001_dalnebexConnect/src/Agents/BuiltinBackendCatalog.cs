/*
 * Supplies the built-in backend definitions and derives a definition for a legacy single
 * endpoint-and-model setup. The four HTTP entries share the default endpoint, the instance key
 * variable and the same limits. They differ in provider, model, region and tool calling. The fifth
 * entry runs through the CLI with a larger first limit.
 */
using System.Text.Json;

namespace dalnebex.Connect.Agents;

public static class BuiltinBackendCatalog
{
    /// <summary>
    /// Equals the key of the first entry that Create builds.
    /// </summary>
    public const string DefaultBackendId = "cloud-eu-france";

    public static Dictionary<string, AgentBackendDefinition> Create() =>
        new(StringComparer.Ordinal)
        {
            ["cloud-eu-france"] = Definition("cloud-eu-france", "openai", "gpt-5.4", "eu-west-par", true),
            ["cloud-eu-netherlands"] = Definition("cloud-eu-netherlands", "openai", "gpt-5.4-mini", "eu-west-ams", true),
            ["cloud-na"] = Definition("cloud-na", "xai", "grok-4.20-0309-non-reasoning", "us-east-1", true),
            ["cloud-subscription"] = Definition("cloud-subscription", "anthropic", "claude-sonnet-4-6", "us-east-1", false),
            ["claude-cli"] = new(
                "claude-cli", "cli", "anthropic", "claude-cli", "fixed",
                dalnebex.Connect.Cli.ClaudeCliRuntime.DefaultModel, "claude-cli",
                "eu-west-par", true, new Dictionary<string, JsonElement>(StringComparer.Ordinal),
                new AgentBackendLimits(600, 4096, 1), "EU France")
        };

    /// <summary>
    /// The legacy definition has id "default" and infers provider, region and tool calling from the
    /// model text. For example, "xai/grok-4.20-0309-non-reasoning" gives xai, us-east-1 and no tool
    /// calling.
    /// </summary>
    public static AgentBackendDefinition CreateLegacy(string endpoint, string model) =>
        new("default", "http", InferModelProvider(model), "user-openai-compatible",
            endpoint, model, "dalnebex_INSTANCE_API_KEY", InferRegion(model), IsToolCapable(model),
            new Dictionary<string, JsonElement>(StringComparer.Ordinal), new AgentBackendLimits(90, 4096, 1), "default");

    /// <summary>
    /// Only the text before the first slash is compared. So "gpt-5.4", having no prefix, maps to
    /// anthropic, as does any prefix other than openai or xai.
    /// </summary>
    public static string InferModelProvider(string model) =>
        model.Split('/', 2)[0].ToLowerInvariant() switch { "openai" => "openai", "xai" => "xai", _ => "anthropic" };

    /// <summary>
    /// The mini check must come first because "gpt-5.4" is also a substring of "gpt-5.4-mini".
    /// </summary>
    public static string InferRegion(string model) =>
        model.Contains("gpt-5.4-mini", StringComparison.OrdinalIgnoreCase) ? "eu-west-ams" :
        model.Contains("gpt-5.4", StringComparison.OrdinalIgnoreCase) ? "eu-west-par" : "us-east-1";

    /// <summary>
    /// The display label follows the region, and any region not listed is labelled EU France.
    /// </summary>
    private static AgentBackendDefinition Definition(string id, string modelProvider, string model, string region, bool toolCalling) =>
        new(id, "http", modelProvider, "user-openai-compatible", ChatCompletionClientOptions.DefaultEndpoint, model,
            "dalnebex_INSTANCE_API_KEY", region, toolCalling,
            new Dictionary<string, JsonElement>(StringComparer.Ordinal), new AgentBackendLimits(90, 4096, 1),
            region switch { "eu-west-ams" => "EU Netherlands", "us-east-1" => "North America", _ => "EU France" });

    private static bool IsToolCapable(string model) =>
        !model.Contains("non-reasoning", StringComparison.OrdinalIgnoreCase);
}
