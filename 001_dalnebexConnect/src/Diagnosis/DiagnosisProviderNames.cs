namespace dalnebex.Connect.Diagnosis;

/// <summary>Values of the CHAT_PROVIDER setting; they are the provider modes of <see cref="DiagnosisService"/>.</summary>
public static class ChatProviders
{
    /// <summary>
    /// Must stay lowercase: NormalizeProviderMode lowercases its input before comparing, so a value
    /// with capitals would never match.
    /// </summary>
    public const string Cloud = "cloud";
    public const string ClaudeCli = "local";
    public const string Both = "both";
}

public sealed partial class DiagnosisOptions
{
    /// <summary>
    /// These mirror ChatProviders, and NormalizeProviderMode accepts exactly these three values.
    /// </summary>
    public const string ProviderCloud = ChatProviders.Cloud;
    public const string ProviderLocal = ChatProviders.ClaudeCli;
    public const string ProviderBoth = ChatProviders.Both;
}

/// <summary>Values of the first-call tool_choice of the cloud tool loop.</summary>
public static class ToolChoiceValues
{
    public const string Auto = "auto";
    public const string Required = "required";
    public const string None = "none";
}

/// <summary>Names of the OpenAI-compatible chat service the status page reports.</summary>
public static class DiagnosisChatProviderName
{
    public const string OpenAi = "openai";
    public const string Requesty = "requesty";
}

public partial class DiagnosisUpstreamException
{
    public const string UpstreamNotReady = "upstream_not_ready";
    public const string UpstreamTimeout = "upstream_timeout";
    public const string UpstreamUnexpected = "upstream_unexpected";
}
