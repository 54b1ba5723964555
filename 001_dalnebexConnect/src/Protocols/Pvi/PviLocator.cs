using System.Diagnostics;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Where the API was found last.
/// </summary>
public enum PviLocationSource
{
    /// <summary>BurAutStudioPath registry key.</summary>
    Registry,

    /// <summary>Scan of %ProgramFiles(x86)%\B&amp;R Automation\Automation Studio (fallback).</summary>
    ProgramFiles,

    /// <summary>Explicit override path.</summary>
    Override,
}

/// <summary>A resolved folder with the P&amp;R PVI API: the fact found at runtime, used to build
/// the resolver.</summary>
/// <param name="ApiFolder">Absolute path of the version folder (contains BR.AN.PviServices.dll).</param>
/// <param name="ApiDllPath">Absolute path of BR.AN.PviServices.dll.</param>
/// <param name="AssemblyVersion">Assembly identity version from the metadata (1.1.*.*).</param>
/// <param name="FileVersion">File version (8.0.*.*); null if it could not be read.</param>
/// <param name="InstallRoot">Automation Studio root; null for overrides outside the standard layout.</param>
/// <param name="PviComPath">Resolved PviCom64.dll path.</param>
/// <param name="Source">Where from this location was resolved.</param>
public sealed record PviLocation(
    string ApiFolder,
    string ApiDllPath,
    Version AssemblyVersion,
    string? FileVersion,
    string? InstallRoot,
    string? PviComPath,
    PviLocationSource Source);

/// <summary>Assembly identity read from the CLI metadata of a PE file.</summary>
/// <param name="Name">Assembly identity name.</param>
/// <param name="Version">Assembly identity version.</param>
/// <param name="Requires32Bit">CorFlags bit 0x00000002 — image requires x86.</param>
/// <param name="Error">Reason if the file is not a valid .NET assembly.</param>
internal readonly record struct PviAssemblyIdentity(
    string? Name,
    Version? Version,
    bool Requires32Bit,
    string? Error);

/// <summary>
/// The host machine's eyes for the locator. The only filesystem-dependent code in the resolver —
/// swapped out in unit tests.
/// </summary>
internal sealed class PviLocatorEnvironment
{
    public required Func<string?> ReadRegistryInstallPath { get; init; }

    public required string ProgramFilesDir { get; init; }

    public required string SystemDir { get; init; }

    public required Architecture ProcessArchitecture { get; init; }

    public required Func<string, bool> FileExists { get; init; }

    public required Func<string, bool> DirectoryExists { get; init; }

    public required Func<string, string[]> GetDirectories { get; init; }

    public required Func<string, PviAssemblyIdentity> ReadIdentity { get; init; }

    public required Func<string, string?> ReadFileVersion { get; init; }

    /// <summary>
    /// Built once for the process. The Program Files path is the x86 folder, where the scan looks.
    /// </summary>
    public static PviLocatorEnvironment Default { get; } = new()
    {
        ReadRegistryInstallPath = PviLocator.ReadInstallPathFromRegistry,
        ProgramFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        SystemDir = Environment.SystemDirectory,
        ProcessArchitecture = RuntimeInformation.ProcessArchitecture,
        FileExists = File.Exists,
        DirectoryExists = Directory.Exists,
        GetDirectories = Directory.GetDirectories,
        ReadIdentity = PviLocator.ReadAssemblyIdentity,
        ReadFileVersion = path =>
        {
            // Any failure reading version info means "unknown". FileVersion itself may also be
            // null.
            try
            {
                return FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
            catch
            {
                return null;
            }
        },
    };
}

/// <summary>
/// Finds the P&amp;R PVI managed API on the host. No paths are hardcoded: start is the
/// BurAutStudioPath registry key; fallbacks are a scan under
/// %ProgramFiles(x86)% and an explicit override. A candidate only counts if the PE header proves
/// assembly name, version band and requirements.
/// </summary>
public static class PviLocator
{
    /// <summary>Assembly identity name of the managed API.</summary>
    public const string ApiAssemblyName = "BR.AN.PviServices";

    public const string ApiFileName = "BR.AN.PviServices.dll";

    public const string PviComFileName = "PviCom64.dll";

    public const string RegistryKeyPath = @"SOFTWARE\WOW6432Node\BR_Automation";

    public const string RegistryValueName = "BurAutStudioPath";

    public const string ApiSubfolder = @"PVI\PviServices\VS2012";

    /// <summary>Minimum assembly identity version (inclusive).</summary>
    public static readonly Version MinVersion = new(1, 1);

    /// <summary>Exclusive upper bound of the tested version band — 2.0 is a major version and a new contract.</summary>
    public static readonly Version MaxVersionExclusive = new(2, 0);

    /// <summary>Lower file version bound; older files are accepted with a warning.</summary>
    public static readonly Version MinFileVersion = new(8, 0);

    /// <summary>Companion files that must sit next to the API DLL. Missing ones turn into
    /// FileNotFoundException at load time.</summary>
    public static readonly IReadOnlyList<string> CompanionFiles = ["BR.AN.PviServices.xml", "PviCom.dll"];

    /// <summary>
    /// Locates the API folder. <paramref name="apiPathOverride"/> replaces the registry and
    /// folder search; the override folder is validated the same way.
    /// </summary>
    /// <returns>False with a diagnostic reason in <paramref name="reason"/>.</returns>
    public static bool TryLocate(string? apiPathOverride, out PviLocation? location, out string reason, ILogger? logger = null) =>
        TryLocate(apiPathOverride, PviLocatorEnvironment.Default, out location, out reason, logger);

    /// <summary>
    /// Takes the environment explicitly so tests can run without registry or disk.
    /// </summary>
    internal static bool TryLocate(
        string? apiPathOverride,
        PviLocatorEnvironment env,
        out PviLocation? location,
        out string reason,
        ILogger? logger = null)
    {
        // Outs are set up front so every early return leaves location null.
        location = null;
        reason = string.Empty;

        // Checked before any filesystem or registry access. A 32-bit or ARM process fails here
        // with the architecture in the reason, not with a misleading "not found".
        if (env.ProcessArchitecture != Architecture.X64)
        {
            reason = $"dalnebex.Connect runs as {env.ProcessArchitecture}; the P&R API's PEDecoder "
                + $"flags (x86|x64) and {PviComFileName} only load in a 64-bit process.";
            return false;
        }

        string apiFolder;
        string? installRoot;
        PviLocationSource source;
        if (!string.IsNullOrWhiteSpace(apiPathOverride))
        {
            if (!TryResolveOverrideFolder(apiPathOverride, out apiFolder, out reason))
            {
                return false;
            }

            // An override is held to the same checks as a discovered folder. It gets no fallback
            // to the registry or scan when it fails.
            if (!EvaluateFolder(env, apiFolder, out var rejectionReason))
            {
                reason = $"PVI API override '{apiPathOverride}' is invalid: {rejectionReason}";
                return false;
            }

            // An override outside the standard layout has no install root.
            installRoot = DeriveInstallRoot(apiFolder);
            source = PviLocationSource.Override;
        }
        else
        {
            var rejected = new List<string>();
            // Collects one reason per candidate it rejected, so the "not found" message can list
            // what was seen and why it was refused.
            if (!TryFindInstalled(env, rejected, out apiFolder, out installRoot, out source))
            {
                reason = "P&R PVI API (BR.AN.PviServices) not found — Automation Studio 4.x is not installed "
                    + "or the BurAutStudioPath registry key is missing "
                    + "(SOFTWARE\\WOW6432Node\\BR_Automation) and no version folder was found under "
                    + $"'{Path.Combine(env.ProgramFilesDir, "B&R Automation", "Automation Studio")}' with {ApiSubfolder} "
                    + "either."
                    + (rejected.Count > 0 ? " Candidates seen: " + string.Join("; ", rejected) : string.Empty);
                return false;
            }
        }

        // For an override outside the standard layout, installRoot is null, so only the system
        // directory is searched.
        var pviComPath = FindPviCom(env, installRoot);
        if (pviComPath == null)
        {
            reason = $"PVI API found at '{apiFolder}', but {PviComFileName} could not be located — "
                + $"checked '{env.SystemDir}'"
                + (installRoot != null ? $" and '{Path.Combine(installRoot, @"PViServices\PviApi\VC12\win_amd64")}'" : string.Empty)
                + ". dalnebex.Connect runs with platform target x64; 32-bit P&R installations " +
                "are not supported.";
            return false;
        }

        var apiDllPath = Path.Combine(apiFolder, ApiFileName);
        // Re-reads the identity for the result. A folder that passed EvaluateFolder has a non-null
        // Version within the band, which is why the null-forgiving use below holds.
        var identity = env.ReadIdentity(apiDllPath);
        var fileVersion = env.ReadFileVersion(apiDllPath);

        if (logger != null && fileVersion != null
            && Version.TryParse(fileVersion, out var fileVersionParsed)
            && fileVersionParsed < MinFileVersion)
        {
            logger.LogWarning(
                "{ApiFile} {FileVersion} is outside the tested range; "
                + "tested with {MinFileVersion} or newer (Automation Studio 8.0)",
                ApiFileName, fileVersion, MinFileVersion);
        }

        location = new PviLocation(
            ApiFolder: apiFolder,
            ApiDllPath: apiDllPath,
            AssemblyVersion: identity.Version!,
            FileVersion: fileVersion,
            InstallRoot: installRoot,
            PviComPath: pviComPath,
            Source: source);

        if (logger != null)
        {
            logger.LogInformation(
                "P&R PVI API discovered: {Source} → {ApiDll} (assembly {AssemblyVersion}, file {FileVersion}, {PviCom})",
                location.Source, apiDllPath, identity.Version, fileVersion ?? "(unknown)", pviComPath);
        }

        return true;
    }

    private static bool TryFindInstalled(
        PviLocatorEnvironment env,
        List<string> rejected,
        out string apiFolder,
        out string? installRoot,
        out PviLocationSource source)
    {
        apiFolder = string.Empty;
        installRoot = null;
        source = PviLocationSource.Registry;

        // The registry candidate is tried first. If it is rejected, the Program Files scan still
        // runs.
        var fromRegistry = env.ReadRegistryInstallPath();
        if (!string.IsNullOrWhiteSpace(fromRegistry))
        {
            var candidate = Path.Combine(fromRegistry, ApiSubfolder);
            if (EvaluateFolder(env, candidate, out var reason))
            {
                apiFolder = candidate;
                installRoot = fromRegistry;
                return true;
            }

            rejected.Add($"registry '{candidate}': {reason}");
        }

        var studioRoot = Path.Combine(env.ProgramFilesDir, "B&R Automation", "Automation Studio");
        if (!env.DirectoryExists(studioRoot))
        {
            // No Automation Studio root means nothing to scan. This returns false without adding
            // to rejected.
            return false;
        }

        string[] children;
        try
        {
            children = env.GetDirectories(studioRoot);
        }
        catch (Exception ex)
        {
            rejected.Add($"'{studioRoot}': cannot enumerate: {ex.Message}");
            return false;
        }

        // Newest folder first, so the highest installed version wins. Version compares
        // numerically: V4.12 (4.12) sorts before V4.2 (4.2). Names that don't parse are dropped.
        var versionDirs = children
            .Select(d => (Path: d, Version: ParseVersionFolder(Path.GetFileName(d)!)))
            .Where(x => x.Version != null)
            .OrderByDescending(x => x.Version!)
            .ToList();

        foreach (var (dir, _) in versionDirs)
        {
            var candidate = Path.Combine(dir, ApiSubfolder);
            // Skipped before evaluation when it is the registry root. It was already evaluated
            // there, and it is not listed twice in rejected. Trailing separators and case are
            // ignored.
            if (string.Equals(dir.TrimEnd('\\', '/'), fromRegistry?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                continue; // already evaluated
            }

            if (EvaluateFolder(env, candidate, out var reason))
            {
                apiFolder = candidate;
                installRoot = dir;
                source = PviLocationSource.ProgramFiles;
                return true;
            }

            rejected.Add($"'{candidate}': {reason}");
        }

        return false;
    }

    /// <summary>Parses a version-folder name like V4.11 / V4.31. Ignores anything that is not a
    /// V followed by a dotted numeric version.</summary>
    internal static Version? ParseVersionFolder(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length < 2 || (name[0] != 'V' && name[0] != 'v'))
        {
            return null;
        }

        // Version.TryParse needs at least major.minor, so "V4" becomes "4.0". "V" and "Vx" yield
        // null.
        var rest = name[1..];
        if (!rest.Contains('.'))
        {
            rest += ".0";
        }

        return Version.TryParse(rest, out var version) ? version : null;
    }

    /// <summary>Validates a candidate folder: directory, DLL, identity, version band, architecture, companions.</summary>
    private static bool EvaluateFolder(PviLocatorEnvironment env, string folder, out string reason)
    {
        reason = string.Empty;

        if (!env.DirectoryExists(folder))
        {
            reason = "folder does not exist";
            return false;
        }

        var dllPath = Path.Combine(folder, ApiFileName);
        if (!env.FileExists(dllPath))
        {
            reason = $"{ApiFileName} is missing";
            return false;
        }

        var identity = env.ReadIdentity(dllPath);
        if (identity.Error != null)
        {
            reason = "not a valid .NET assembly: " + identity.Error;
            return false;
        }

        // Guards against a file with the right name but a different assembly identity.
        if (!string.Equals(identity.Name, ApiAssemblyName, StringComparison.OrdinalIgnoreCase))
        {
            reason = $"identity '{identity.Name}' is not the P&R API ({ApiAssemblyName})";
            return false;
        }

        if (identity.Version == null
            || identity.Version < MinVersion
            || identity.Version >= MaxVersionExclusive)
        {
            reason = $"{ApiAssemblyName} assembly version {identity.Version} is outside the tested band [{MinVersion}, {MaxVersionExclusive})";
            return false;
        }

        // The process is x64 at this point, so an image with the 32-bit-required flag could not be
        // loaded.
        if (identity.Requires32Bit)
        {
            reason = "assembly requires a 32-bit process (CorFlags)";
            return false;
        }

        // Lists every missing companion rather than stopping at the first.
        var missing = CompanionFiles.Where(c => !env.FileExists(Path.Combine(folder, c))).ToList();
        if (missing.Count > 0)
        {
            reason = "missing companion file(s) (" + string.Join(", ", missing) + ")";
            return false;
        }

        return true;
    }

    /// <summary>Normalizes an override path: a directory as-is, or the .dll path → its directory.</summary>
    private static bool TryResolveOverrideFolder(string apiPathOverride, out string folder, out string reason)
    {
        folder = string.Empty;
        reason = string.Empty;

        string full;
        try
        {
            full = Path.GetFullPath(apiPathOverride);
        }
        catch (Exception ex)
        {
            reason = $"PVI API override '{apiPathOverride}' is invalid: {ex.Message}";
            return false;
        }

        // A .dll path is accepted only when it names the API DLL (case-insensitive). Otherwise the
        // path is taken as the folder itself.
        if (full.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(Path.GetFileName(full), ApiFileName, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"PVI API override must point at {ApiFileName} or its folder "
                    + $"(points at a different DLL: '{Path.GetFileName(full)}')";
                return false;
            }

            // GetDirectoryName returns null for a root path. The path is kept as-is then, and
            // EvaluateFolder rejects it.
            full = Path.GetDirectoryName(full) ?? full;
        }

        // Trailing separators are trimmed so DeriveInstallRoot and the resolver's folder
        // comparison see one form.
        folder = full.TrimEnd('\\', '/');
        return true;
    }

    /// <summary>Strips the PVI\PviServices\VS2012 suffix from the API folder to get the install root.
    /// Null if the folder does not conform.</summary>
    private static string? DeriveInstallRoot(string apiFolder)
    {
        var trimmed = apiFolder.TrimEnd('\\', '/');
        var suffix = @"\PVI\PviServices\VS2012";
        // Forward slashes are normalized so the suffix check works for either separator. Example:
        // "C:/AS/V4.12/PVI/PviServices/VS2012/" gives "C:\AS\V4.12".
        var normalized = trimmed.Replace('/', '\\');
        if (!normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return normalized[..^suffix.Length];
    }

    /// <summary>PviCom64.dll is looked up in the system directory first, then under the install root.</summary>
    private static string? FindPviCom(PviLocatorEnvironment env, string? installRoot)
    {
        // The system directory wins over a copy under the install root.
        var sys32 = Path.Combine(env.SystemDir, PviComFileName);
        if (env.FileExists(sys32))
        {
            return sys32;
        }

        if (installRoot != null)
        {
            var inRoot = Path.Combine(installRoot, @"PViServices\PviApi\VC12\win_amd64", PviComFileName);
            if (env.FileExists(inRoot))
            {
                return inRoot;
            }
        }

        return null;
    }

    /// <summary>Reads assembly identity + architecture from the PE/CLI header — wraps the
    /// low-level metadata reader. Never throws: a broken file becomes an Error result.</summary>
    internal static PviAssemblyIdentity ReadAssemblyIdentity(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new PEReader(stream);

            // A native DLL has no COR header. It is reported as an error, not parsed.
            if (reader.PEHeaders.CorHeader == null || !reader.HasMetadata)
            {
                return new PviAssemblyIdentity(null, null, false, "no CLI metadata header (not a .NET assembly)");
            }

            var md = reader.GetMetadataReader();
            if (!md.IsAssembly)
            {
                return new PviAssemblyIdentity(null, null, false, "PE header not extractable (not an assembly)");
            }

            var assembly = md.GetAssemblyDefinition();
            var relevant = (reader.PEHeaders.CorHeader.Flags & CorFlags.Requires32Bit) != 0;

            return new PviAssemblyIdentity(md.GetString(assembly.Name), assembly.Version, relevant, null);
        }
        catch (Exception ex)
        {
            return new PviAssemblyIdentity(null, null, false, "unreadable PE/CLI header: " + ex.Message);
        }
    }

    /// <summary>Reads the install path from HKLM (32-bit view via WOW6432Node). Null if the key
    /// is missing, empty or the registry is unavailable.</summary>
    internal static string? ReadInstallPathFromRegistry()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The WOW6432Node path is spelled out, so a 64-bit process reads the 32-bit view from
            // the default registry view. A missing key yields null via key?.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            var value = key?.GetValue(RegistryValueName) as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Trailing separators are trimmed so the comparison with scanned folder paths matches.
            return value.TrimEnd('\\', '/');
        }
        catch
        {
            // Registry hive unavailable.
            return null;
        }
    }
}
