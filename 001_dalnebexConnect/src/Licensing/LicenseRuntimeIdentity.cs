/*
 * Gives each running process a record file inside a protected runtime subdirectory of the license
 * directory, with a fresh 32-byte secret, and lets that process prove possession with HMAC-SHA256
 * over a nonce and a connection binding. Create normalizes the directory, prepares and checks the
 * subdirectory's access rules (on Windows it can retire an unsafe one when no live process
 * occupies it), then writes the JSON record and keeps the stream open. Prove hashes with the
 * in-memory secret. The static Verify re-derives the hash from a record's stored secret and also
 * requires the recorded process to still be running. Dispose closes and deletes the file and
 * zeroes the secret.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.LicenseServer;

namespace dalnebex.Connect.Licensing;

/// <summary>Exclusive private runtime secret and its checked HMAC proof.</summary>
public sealed partial class LicenseRuntimeIdentity : IDisposable
{
    /// <summary>
    /// Names the runtime subdirectory and is also the suffix of every record file, which is the
    /// pattern HasLiveProcess scans for.
    /// </summary>
    public const string RuntimeDirectoryName = ".rv-connect-runtime";
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read;
    /// the same options are used for both.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Stays open for the instance's whole lifetime and is closed only in Dispose.
    /// </summary>
    private readonly FileStream file;
    /// <summary>
    /// Raw 32-byte secret; it matches the Base64 value in Record and is zeroed on Dispose.
    /// </summary>
    private readonly byte[] secret;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange so that cleanup runs only once, even when calls race.
    /// </summary>
    private int disposed;

    /// <summary>Returns the user-scoped installation key used by the executable single-instance lease.</summary>
    public static string GetInstallationKey(string directory, int port)
    {
        using LicenseStoreMutationLock mutation = LicenseStoreMutationLock.Acquire(
            directory, TimeSpan.FromSeconds(5), default)
                                              ?? throw new IOException("license directory is busy");
        // The mutation lock is held for the whole method, so two concurrent first callers cannot
        // both create this identity file with different GUIDs.
        string identity = Path.Combine(directory, ".rv-connect-identity");
        if (!File.Exists(identity))
        {
            byte[] initial = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("D"));
            LicenseServerFiles.WritePrivate(identity, initial);
        }

        // Trim tolerates surrounding whitespace. Anything other than the 36-character hyphenated
        // "D" form is rejected instead of being regenerated.
        string value = File.ReadAllText(identity).Trim();
        if (!Guid.TryParseExact(value, "D", out _))
        {
            throw new IOException("protected license-directory identity is unreadable");
        }

        // For example, port 8080 yields "<guid>\n8080". The port is formatted with the invariant
        // culture so the key never varies by locale.
        return value + "\n" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public LicenseRuntimeRecord Record { get; }
    public string FilePath { get; }

    /// <summary>
    /// The instance takes ownership of the open stream and the secret buffer; Dispose releases
    /// both.
    /// </summary>
    private LicenseRuntimeIdentity(LicenseRuntimeRecord record, byte[] secret, FileStream file, string path)
    {
        Record = record;
        this.secret = secret;
        this.file = file;
        FilePath = path;
    }

    /// <summary>Creates, protects and durably publishes the record before listeners start.</summary>
    public static LicenseRuntimeIdentity Create(
        string directory,
        int port,
        ILicenseRuntimeFileSecurity? security = null,
        Action<string>? warning = null)
    {
        // Normalizing here keeps Record.Directory in the same form that Material and the directory
        // comparison in Verify later rely on.
        directory = RuntimeTargetResolver.NormalizeLicenseDirectory(directory);
        LicenseDirectoryLock.EnsureOwnership(directory, null);
        Directory.CreateDirectory(directory);
        security ??= new LicenseRuntimeFileSecurity(null);
        string runtimeDirectory = Path.Combine(directory, RuntimeDirectoryName);
        // The directory's access rules are checked before any secret exists, so a secret is never
        // written into an unsafe location.
        PrepareDirectory(directory, runtimeDirectory, security, warning);
        byte[] secret = RandomNumberGenerator.GetBytes(32);
        using Process currentProcess = Process.GetCurrentProcess();
        // The process start time, stored as UTC ticks, is recorded alongside the pid so that later
        // checks can tell a reused pid from the original process.
        LicenseRuntimeRecord record = new(
            Environment.ProcessId,
            currentProcess.StartTime.ToUniversalTime().Ticks,
            port,
            directory,
            Guid.NewGuid().ToString("D"),
            Convert.ToBase64String(secret));
        // For example, port 8080 and pid 1234 give "8080.1234.<guid>.rv-connect-runtime". The GUID
        // keeps names unique even when a pid is reused.
        string path = Path.Combine(
            runtimeDirectory,
            $"{port}.{record.Pid}.{record.InstanceId}.rv-connect-runtime");
        FileStream file = security.CreateFile(path);
        try
        {
            // The file's owner and writers are checked before the secret is serialized into it.
            ValidateAccess(security.InspectFile(file, path), security, directory);
            JsonSerializer.Serialize(file, record, JsonOptions);
            // Flush(true) forces the record to disk, so readers never parse a half-written file.
            file.Flush(true);
            return new LicenseRuntimeIdentity(record, secret, file, path);
        }
        catch
        {
            // On any failure the partial file is removed and the secret is wiped, then the
            // original exception is rethrown.
            file.Dispose();
            File.Delete(path);
            CryptographicOperations.ZeroMemory(secret);
            throw;
        }
    }

    public LicenseRuntimeProof Prove(string nonce, string connection)
    {
        // An invalid nonce raises an exception here, whereas Verify never throws for bad input.
        if (!ValidNonce(nonce))
        {
            throw new ArgumentException("invalid runtime-identity nonce");
        }

        // The proof echoes the identifying fields but not the start ticks; Verify reads those from
        // the record and includes them through Material. The hex output is 64 characters.
        return new LicenseRuntimeProof(
            Record.Pid,
            Record.Port,
            Record.Directory,
            Record.InstanceId,
            connection,
            Convert.ToHexString(HMACSHA256.HashData(secret, Material(Record, nonce, connection))));
    }

    /// <summary>Verifies the proof and requires the process image to still be the intact owner.</summary>
    public static bool Verify(
        LicenseRuntimeRecord record,
        string nonce,
        string connection,
        LicenseRuntimeProof proof)
    {
        // Cheap field comparisons and the liveness check run before any decoding or hashing. The
        // directory uses the resolver's equivalence check instead of plain string equality.
        if (proof.Pid != record.Pid
            || proof.Port != record.Port
            || proof.InstanceId != record.InstanceId
            || proof.Connection != connection
            || !RuntimeTargetResolver.SameLicenseDirectory(record.Directory, proof.Directory)
            || !IsCurrentProcess(record))
        {
            return false;
        }

        try
        {
            byte[] secret = Convert.FromBase64String(record.Secret);
            byte[] expected = Convert.FromHexString(proof.Proof);
            // HMAC-SHA256 output is 32 bytes, so a valid proof is exactly 64 hex characters; any
            // other length fails early.
            if (secret.Length is not 32 || expected.Length is not 32)
            {
                return false;
            }

            try
            {
                byte[] actual = HMACSHA256.HashData(secret, Material(record, nonce, connection));
                // A fixed-time comparison keeps the time taken from depending on how many leading
                // bytes match.
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            finally
            {
                // Wipes the decoded copy of the secret whether or not the comparison succeeds.
                CryptographicOperations.ZeroMemory(secret);
            }
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            // Malformed Base64 or hex produces false instead of an exception.
            return false;
        }
    }

    private static void ValidateAccess(
        LicenseRuntimeAccess access,
        ILicenseRuntimeFileSecurity security,
        string directory)
    {
        // Trusted principals are compared ordinally against the owner and writer names reported by
        // the security abstraction. The process owner is always the starting member.
        HashSet<string> trusted = new(StringComparer.Ordinal) { security.ProcessOwner };
        if (security.Windows)
        {
            trusted.Add("NT AUTHORITY\\SYSTEM");
            trusted.Add("BUILTIN\\Administrators");
            if (security.Privileged
                && access.Owner is "BUILTIN\\Administrators" or "NT AUTHORITY\\SYSTEM")
            {
                // The two listed SID strings are accepted only for a privileged process when the
                // owner is one of the two built-in groups.
                trusted.UnionWith(["S-1-5-5-0-0", "S-1-5-5-0-2"]);
            }

            if (!trusted.Contains(access.Owner)
                && security.Privileged
                && LicenseRuntimeFileSecurity.IsAccountOwner(access.Owner))
            {
                // Licensing runs in the signed-in account context. The protected
                // directory owner may be that account rather than the constrained
                // process image; keep LogonId/Users excluded, fail closed for anything else.
                trusted.Clear();
                // The set is replaced rather than extended, so the process owner and the two SIDs
                // are no longer accepted in this branch.
                trusted.UnionWith([access.Owner, "NT AUTHORITY\\SYSTEM", "BUILTIN\\Administrators"]);
            }
        }
        else
        {
            // On non-Windows systems, root and the license directory's owner are trusted alongside
            // the process owner.
            trusted.Add("root");
            trusted.Add(security.DirectoryOwner(directory));
        }

        // A link, an unprotected object, an untrusted owner, or even a single untrusted writer
        // each reject the path.
        if (access.IsLink
            || !access.Protected
            || !trusted.Contains(access.Owner)
            || access.Writers.Any(writer => !trusted.Contains(writer)))
        {
            throw new LicenseRuntimeSecurityException(null, null);
        }
    }

    private static void PrepareDirectory(
        string directory,
        string runtimeDirectory,
        ILicenseRuntimeFileSecurity security,
        Action<string>? warning)
    {
        // Only a security failure on Windows leads to replacement; other failures, and failures on
        // any other platform, propagate unchanged.
        try
        {
            security.CreateDirectory(runtimeDirectory);
            ValidateAccess(security.InspectDirectory(runtimeDirectory), security, directory);
        }
        catch (LicenseRuntimeSecurityException exception) when (security.Windows)
        {
            string? retired = null;
            try
            {
                // A live process's record means the directory is in use, so it is never replaced.
                if (HasLiveProcess(runtimeDirectory))
                {
                    throw new LicenseRuntimeSecurityException(
                        "shared license directory already has a live runtime instance", exception);
                }

                // The directory is renamed first and then checked again under its new name, so a
                // process that wrote a record between the first check and the rename is still
                // caught and the directory is moved back.
                retired = runtimeDirectory + ".stale-" + Guid.NewGuid().ToString("D");
                Directory.Move(runtimeDirectory, retired);
                if (HasLiveProcess(retired))
                {
                    Directory.Move(retired, runtimeDirectory);
                    retired = null;
                    throw new LicenseRuntimeSecurityException(
                        "live shared license directory had its security identity changed",
                        exception);
                }

                warning?.Invoke("replacing unsafe shared license runtime directory " + runtimeDirectory
                    + ": " + exception.Message);
                // Once deletion succeeds, retired is cleared so any error message no longer claims
                // that a leftover copy exists.
                DeleteRuntimeDirectory(retired);
                retired = null;
                security.CreateDirectory(runtimeDirectory);
                // The recreated directory must pass the same check; if it does not, the exception
                // propagates to the caller.
                ValidateAccess(security.InspectDirectory(runtimeDirectory), security, directory);
            }
            catch (Exception replacement) when (replacement is IOException or UnauthorizedAccessException)
            {
                // The message names any retained stale directory so it can be found and cleaned
                // up.
                throw new LicenseRuntimeSecurityException(
                    "could not safely replace existing shared license directory " + runtimeDirectory
                        + (retired is null ? " (no retired object was retained)" : " (retained as " + retired + ")")
                        + ": " + replacement.Message, replacement);
            }
        }
    }

    private static bool HasLiveProcess(string directory)
    {
        // Returns true at the first record whose pid is running with the same start time, and
        // false once all candidates are exhausted.
        foreach (string candidate in Directory.GetFiles(directory, "*.rv-connect-runtime"))
        {
            try
            {
                using FileStream probe = new(
                    candidate,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Files larger than 8 KiB are skipped without parsing.
                if (probe.Length > 8 * 1024)
                {
                    continue;
                }

                LicenseRuntimeRecord? record = JsonSerializer.Deserialize<LicenseRuntimeRecord>(
                    probe,
                    JsonOptions);
                // Records with a missing or non-positive pid or start time are treated as not
                // live.
                if (record?.Pid is > 0 and var pid && record.ProcessStartTicks > 0)
                {
                    try
                    {
                        using Process process = Process.GetProcessById(pid);
                        if (!process.HasExited
                            && process.StartTime.ToUniversalTime().Ticks == record.ProcessStartTicks)
                        {
                            return true;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (System.ComponentModel.Win32Exception access)
                    {
                        // Being denied inspection of a process is treated as a failure rather than
                        // as "not live". Rethrowing it as UnauthorizedAccessException lets
                        // PrepareDirectory's replacement catch wrap it.
                        throw new UnauthorizedAccessException(
                            "cannot inspect process identity while checking shared license runtime occupancy",
                            access);
                    }
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (JsonException)
            {
            }
        }

        return false;
    }

    private static void DeleteRuntimeDirectory(string path)
    {
        // This is reached only from PrepareDirectory's Windows-only branch.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        DirectoryInfo directory = new(path);
        using (LicenseRuntimeFileSecurity.HoldRuntimeDirectory(path, out bool opened))
        {
            // A record created between occupancy inspection and this no-delete
            // reservation is still within the proven empty runtime object.
            if (!opened)
            {
                // Directory entries are removed only when opened is false. Nested directories are
                // deleted non-recursively, so a non-empty one throws.
                foreach (FileSystemInfo item in directory.GetFileSystemInfos())
                {
                    if (item is DirectoryInfo nested)
                    {
                        nested.Delete();
                    }
                    else
                    {
                        File.Delete(item.FullName);
                    }
                }
            }
        }

        // The non-recursive delete throws if anything is still left, and PrepareDirectory wraps
        // that error.
        Directory.Delete(path, false);
    }

    /// <summary>
    /// Builds the authenticated transport binding. IPv4-mapped IPv6 is normalized
    /// so a client and a dual-stack listener present the same endpoint text.
    /// </summary>
    public static string ConnectionBinding(
        IPAddress? clientAddress,
        int clientPort,
        IPAddress? serverAddress,
        int serverPort)
        => "tcp:" + CanonicalAddress(clientAddress) + ":" + clientPort
           + "|server:" + CanonicalAddress(serverAddress) + ":" + serverPort;

    internal static string CanonicalAddress(IPAddress? address)
        => (address?.IsIPv4MappedToIPv6 == true ? address.MapToIPv4() : address)?.ToString() ?? "unknown";

    private static byte[] Material(LicenseRuntimeRecord record, string nonce, string connection)
    {
        // Prove and Verify both hash these bytes, so any change to the layout invalidates every
        // existing proof.
        string directory = RuntimeTargetResolver.NormalizeLicenseDirectory(record.Directory);
        if (OperatingSystem.IsWindows())
        {
            // Upper-casing on Windows makes directory spellings that differ only in case produce
            // the same HMAC.
            directory = directory.ToUpperInvariant();
        }

        // Newline-separated fields with a version tag, formatted in the invariant culture so
        // numbers never depend on locale.
        return Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"dalnebex.Connect-runtime-v2\n{nonce}\n{record.Pid}\n{record.ProcessStartTicks}\n{record.Port}\n{directory}\n{record.InstanceId}\n{connection}"));
    }

    private static bool IsCurrentProcess(LicenseRuntimeRecord record)
    {
        try
        {
            using Process process = Process.GetProcessById(record.Pid);
            // Matching the start time guards against a different process that later received the
            // same pid.
            return !process.HasExited
                   && process.StartTime.ToUniversalTime().Ticks == record.ProcessStartTicks;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception
                or NotSupportedException)
        {
            // A missing, inaccessible or unsupported process lookup counts as not the owner, so
            // Verify fails.
            return false;
        }
    }

    public void Dispose()
    {
        // Second and later calls return without doing anything.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Close before best-effort deletion; in particular Windows ordinary users
        // may not own the harmless protected rendezvous object under ProgramData.
        file.Dispose();
        try
        {
            // Deletion is best effort: permission or I/O failures are ignored.
            File.Delete(FilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // The secret is wiped even when deletion fails.
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
