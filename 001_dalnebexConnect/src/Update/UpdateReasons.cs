/*
 * Defines fifteen kebab-case failure codes as string constants and gathers them into one shared
 * read-only list that can be enumerated.
 */
using System.Collections.Generic;

namespace dalnebex.Connect.Update;

/// <summary>
/// Stable, translatable failure reason identifiers for the release manifest client.
/// The UI layer owns all user-facing wording — this layer only emits stable codes.
/// </summary>
public static class UpdateReasons
{
    /// <summary>
    /// Each value is a const, so assemblies compiled against it embed the literal; changing a
    /// string here requires rebuilding those dependents, and consumers compare the literal itself.
    /// </summary>
    public const string NoNetwork = "no-network";
    public const string ManifestInvalid = "manifest-invalid";
    public const string ManifestChanged = "manifest-changed";
    public const string ChecksumMismatch = "checksum-mismatch";
    public const string SignatureInvalid = "signature-invalid";
    public const string SignatureUnverifiable = "signature-unverifiable";
    public const string NoWritePermission = "no-write-permission";
    public const string OtherInstanceRunning = "other-instance-running";
    public const string UpdateInProgress = "update-in-progress";
    public const string SwapFailed = "swap-failed";
    public const string RestartFailed = "restart-failed";
    public const string HealthTimeout = "health-timeout";
    public const string PinWriteFailed = "pin-write-failed";
    public const string NoApiKey = "no-api-key";
    public const string NotSupported = "not-supported";

    /// <summary>
    /// Holds every constant above exactly once, in declaration order; a new reason must also be
    /// added here, or code enumerating All will miss it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        NoNetwork, ManifestInvalid, ManifestChanged, ChecksumMismatch, SignatureInvalid,
        SignatureUnverifiable, NoWritePermission, OtherInstanceRunning, UpdateInProgress,
        SwapFailed, RestartFailed, HealthTimeout, PinWriteFailed, NoApiKey, NotSupported,
    };
}
