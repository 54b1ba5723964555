namespace dalnebex.Connect.Core;

public static partial class SecretRedactor
{
    /// <summary>The text that stands in for a credential cut out of a URL or query.</summary>
    public const string Redacted = Mask;
}
