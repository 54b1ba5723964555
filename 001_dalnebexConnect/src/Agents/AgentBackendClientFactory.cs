/*
 * Creates a chat client for a backend definition: kind "claude-cli" gets the CLI client, and every
 * other kind gets an HTTP client built from the definition's endpoint, the key and the request
 * timeout.
 */
namespace dalnebex.Connect.Agents;

public sealed class AgentBackendClientFactory : IAgentBackendClientFactory
{
    public IChatCompletionClient Create(AgentBackendDefinition definition, string apiKey) =>
        definition.Kind == "claude-cli"
            ? new ClaudeCliChatCompletionClient(definition, apiKey)
            : new OpenAiChatCompletionClient(
                new HttpClient(),
                new ChatCompletionClientOptions(definition.Endpoint, apiKey, definition.Limits.RequestTimeoutSeconds));
}
