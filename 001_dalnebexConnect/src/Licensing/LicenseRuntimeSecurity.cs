namespace dalnebex.Connect.Licensing;

/// <summary>Describes runtime access metadata: the owner, the allowed writers, protection and whether the entry is a link.</summary>
public sealed record LicenseRuntimeAccess(
    string Owner,
    IReadOnlyList<string> Writers,
    bool Protected = true,
    bool IsLink = false);

/// <summary>Represents policy failures without exposing protected values or policy paths.</summary>
public sealed class LicenseRuntimeSecurityException : UnauthorizedAccessException
{
    /// <summary>Initializes an exception with a sanitized message.</summary>
    public LicenseRuntimeSecurityException(string? message = null, Exception? inner = null)
        : base(message ?? "Protected dalnebex.Connect runtime access was denied.", inner)
    {
    }
}
