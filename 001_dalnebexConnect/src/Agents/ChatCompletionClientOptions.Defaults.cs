namespace dalnebex.Connect.Agents;

public sealed partial record ChatCompletionClientOptions
{
    /// <summary>The OpenAI-compatible router the builtin cloud backends talk to.</summary>
    public const string DefaultEndpoint = "https://router.requesty.ai/v1";
}
