namespace dalnebex.Connect.Contracts;

/// <summary>Headers by which a caller of the gateway names who it acts for.</summary>
public static class GatewayIdentityEnvelope
{
    /// <summary>
    /// Header an AI-prompt CLI presents on its MCP connection: the one-time binding token that
    /// ties the MCP session to the viewer tab that launched the prompt. Same header the launcher
    /// writes into the CLI's MCP configuration (<see cref="Api.AiPromptBindingTokens.HeaderName"/>).
    /// </summary>
    public const string McpPromptBindingHeader = Api.AiPromptBindingTokens.HeaderName;
}
