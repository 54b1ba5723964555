using System.Net.Mail;

namespace dalnebex.Connect.Core;

public sealed partial class DiagnosticsSnapshotStore
{
    public DiagnosticsSnapshotStore() : this(TimeProvider.System)
    {
    }

    public DiagnosticsSnapshotStore(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>
    /// The contact address of an upload: trimmed, a single plain address (no display name, no list)
    /// of at most 254 characters with a dotted domain; null when it is not one.
    /// </summary>
    internal static string? NormalizeEmail(string? email)
    {
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 254)
            return null;
        if (!MailAddress.TryCreate(trimmed, out var address)
            || !string.Equals(address.Address, trimmed, StringComparison.Ordinal)
            || !address.Host.Contains('.'))
            return null;
        return address.Address;
    }
}
