using System.Text;
using System.Text.Json;

namespace dalnebex.Connect.Licensing;

public sealed partial class LicenseStore
{
    /// <summary>Error reported when the licence files cannot be read or written.</summary>
    internal const string JsonStoreError = LicenseConstants.CredentialStoreFailed;

    /// <summary>Claim parse shared with the floating-token validator.</summary>
    internal static LicenseValidationResult Validate(JsonElement payload, string keyId, bool trialClockStateAllowed = false) =>
        ParsePayload(payload, keyId, trialClockStateAllowed);

    /// <summary>
    /// Writes <paramref name="text"/> to a temporary file beside <paramref name="path"/>, flushes it to disk and
    /// renames it over the target, so readers see either the old or the new content. Token files are created
    /// user-private (0600 / owner, Administrators, SYSTEM).
    /// </summary>
    internal static void AtomicWrite(string path, string text, bool restrictToken = false, Action<string>? warning = null, Action? windowsAclHook = null)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = restrictToken
                ? CreateTokenTemporaryFile(temporary, warning, windowsAclHook)
                : new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
            if (restrictToken) RestrictTokenFile(path, warning, windowsAclHook);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
