using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced
{
    /// <summary>
    /// Locates the Siemens PLCSIM Advanced Runtime API DLL
    /// (<c>Siemens.Simatic.Simulation.Runtime.Api.x64.dll</c>): an explicitly configured DLL path
    /// first, otherwise version discovery under the install root read from
    /// <c>HKLM\SOFTWARE\Wow6432Node\Siemens\Shared Tools\PLCSIMADV_SimRT</c>. A candidate DLL is
    /// validated (<see cref="ValidateAssemblyFile"/>: managed assembly named
    /// <c>Siemens.Simatic.Simulation.Runtime.Api.x64</c>, PE machine x64). Among the compatible
    /// version directories the pinned version is preferred, otherwise the highest one is taken.
    /// </summary>
    public static class SiemensApiLocator
    {
        /// <summary>
        /// Minimum Runtime API version considered compatible.
        /// </summary>
        public static readonly Version MinVersion = new(4, 0);

        /// <summary>
        /// Exclusive upper bound: a version &gt;= this is outside the supported range and is not
        /// selected.
        /// </summary>
        public static readonly Version MaxVersionExclusive = new(7, 1);

        /// <summary>
        /// The pinned PLCSIM Advanced Runtime API version (7.0), preferred within the
        /// [<see cref="MinVersion"/>, <see cref="MaxVersionExclusive"/>) range.
        /// </summary>
        public const string PinnedVersion = "7.0";

        /// <summary>
        /// Registry key holding the Siemens PLCSIM Advanced Runtime API install root
        /// under HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string RegistryKeyPath =
            @"SOFTWARE\Wow6432Node\Siemens\Shared Tools\PLCSIMADV_SimRT";

        /// <summary>
        /// Assembly name the managed DLL must declare.
        /// </summary>
        public const string ExpectedAssemblyName = "Siemens.Simatic.Simulation.Runtime.Api.x64";

        /// <summary>
        /// Resolves the DLL path: if <paramref name="overridePath"/> is configured, it must point at
        /// a DLL named <c>Siemens.Simatic.Simulation.Runtime.Api.x64.dll</c> that passes
        /// <see cref="ValidateAssemblyFile"/>, and the returned version is <c>override</c>;
        /// otherwise it is discovered under the registry install root.
        /// </summary>
        /// <param name="overridePath">
        /// Configured DLL path (empty when not configured).
        /// </param>
        /// <param name="pinnedVersion">
        /// Version directory preferred among compatible discovered directories.
        /// </param>
        /// <param name="dllPath">
        /// Full path to <c>Siemens.Simatic.Simulation.Runtime.Api.x64.dll</c>, or empty when not
        /// found.
        /// </param>
        /// <param name="version">Name of the selected version directory, or empty when none.</param>
        /// <param name="searchRootOverride">
        /// When non-null, the registry lookup is bypassed and this directory is treated as the
        /// install root.
        /// </param>
        /// <returns><c>true</c> when a compatible DLL was located; <c>false</c> otherwise.</returns>
        public static bool TryLocate(string overridePath, string pinnedVersion, out string dllPath, out string version, string searchRootOverride = null)
        {
            // Always full assembly validation; the reason is discarded and no logger is passed, so
            // no version warning is ever logged through this overload.
            return TryLocate(overridePath, pinnedVersion, out dllPath, out version, out _, searchRootOverride);
        }

        /// <summary>
        /// Variant of <see cref="TryLocate(string,string,out string,out string,out string,string,ILogger)"/>
        /// where <paramref name="validateIdentity"/> <c>false</c> replaces the full assembly
        /// validation with the PE x64-machine-only check (see <see cref="IsX64PortableExecutable"/>).
        /// </summary>
        internal static bool TryLocateCore(string overridePath, string pinnedVersion, out string dllPath, out string version, out string reason, string searchRootOverride, bool validateIdentity, ILogger logger = null)
        {
            // Only this entry point can turn validateIdentity off.
            return Locate(overridePath, pinnedVersion, out dllPath, out version, out reason, searchRootOverride, validateIdentity, logger);
        }

        /// <summary>
        /// Overload surfacing the rejection <paramref name="reason"/>: configured-override failures
        /// explain which check rejected the DLL (invalid path, wrong filename, missing, failed
        /// assembly/architecture validation); otherwise reports whether the install root was
        /// missing, unreadable, or had no compatible version directory. If a logger is supplied,
        /// versions at or above <see cref="MaxVersionExclusive"/> are reported as a warning.
        /// </summary>
        public static bool TryLocate(string overridePath, string pinnedVersion, out string dllPath, out string version, out string reason, string searchRootOverride = null, ILogger logger = null)
        {
            return Locate(overridePath, pinnedVersion, out dllPath, out version, out reason, searchRootOverride, validateIdentity: true, logger);
        }

        private static bool Locate(string overridePath, string pinnedVersion, out string dllPath, out string version, out string reason, string searchRootOverride, bool validateIdentity, ILogger logger)
        {
            dllPath = "";
            version = "";
            reason = "";

            // A configured override is final: when it fails validation there is no fallback to
            // registry discovery.
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                if (!ValidateOverride(overridePath, validateIdentity, out dllPath, out reason))
                {
                    // ValidateOverride can fill the path before a later check fails, so it is
                    // cleared to keep a failed result empty.
                    dllPath = "";
                    return false;
                }

                // A marker string, not a version number; Version.TryParse on it fails.
                version = "override";
                return true;
            }

            // Any non-null searchRootOverride skips the registry, even an empty one, which then
            // fails with the registry message.
            string? root = searchRootOverride ?? ReadInstallRootFromRegistry();
            if (string.IsNullOrWhiteSpace(root))
            {
                reason = $"PLCSIM Advanced Runtime API not found: HKLM registry key {RegistryKeyPath} missing or unreadable and no SiemensRuntimeApiDllPath configured.";
                return false;
            }

            // Version directories are searched under the fixed SimRT\V4.0 folder whatever the
            // installed version, e.g.
            // root\SimRT\V4.0\7.0\Siemens.Simatic.Simulation.Runtime.Api.x64.dll.
            string apiRoot = Path.Combine(root!, ManagedSubdirectory);
            if (!Directory.Exists(apiRoot))
            {
                reason = $"PLCSIM Advanced Runtime API install root {root} has no SimRT\\V4.0 directory (expected at {apiRoot}).";
                return false;
            }

            var candidates = new List<(Version Version, string Dir, string DllPath)>();
            string[] entries;
            try
            {
                // Permission or IO errors here are reported as an unreadable root rather than
                // thrown.
                entries = Directory.GetDirectories(apiRoot);
            }
            catch (Exception ex)
            {
                reason = $"PLCSIM Advanced Runtime API install root {apiRoot} unreadable: {ex.Message}";
                return false;
            }

            foreach (string entry in entries)
            {
                string name = Path.GetFileName(entry);
                // Version.TryParse needs at least major.minor, so folders named 7 or V7.0 are
                // skipped; 7.0 and 7.0.1 qualify.
                if (!Version.TryParse(name, out Version? parsed))
                {
                    continue;
                }

                string dll = Path.Combine(entry, ApiDllName);
                if (!File.Exists(dll))
                {
                    continue;
                }

                // A DLL that fails validation only drops its version from the candidates; its
                // rejection reason is discarded.
                bool versionOk = validateIdentity
                    ? ValidateAssemblyFile(dll, out _)
                    : IsX64PortableExecutable(dll);
                if (!versionOk)
                {
                    continue;
                }

                candidates.Add((parsed, name, dll));
            }

            // This message covers having no valid DLL at all; valid DLLs that are all outside the
            // range get the message below.
            if (candidates.Count == 0)
            {
                reason = $"No PLCSIM Advanced Runtime API DLL '{ApiDllName}' found under {apiRoot} — is the Siemens PLCSIM Advanced Runtime API installed?";
                return false;
            }

            // Versions >= MaxVersionExclusive are never selected; they are only reported.
            var compatible = candidates
                .Where(c => c.Version >= MinVersion && c.Version < MaxVersionExclusive)
                .OrderByDescending(c => c.Version)
                .ToList();
            // Versions below MinVersion are in neither list: never selected and never warned
            // about, only listed in the failure reason.
            var forward = candidates.Where(c => c.Version >= MaxVersionExclusive).ToList();

            // Only the logger-taking overloads can warn; without a logger nothing is logged.
            if (forward.Count > 0 && logger != null)
            {
                logger.LogWarning(
                    "PLCSIM Advanced Runtime API {Forward} outside pinned support range (below {Max}); not selected.",
                    string.Join(", ", forward.Select(c => c.Dir)),
                    MaxVersionExclusive);
            }

            if (compatible.Count == 0)
            {
                string found = string.Join(", ", candidates.Select(c => c.Dir));
                reason = $"No PLCSIM Advanced Runtime API version in pinned support range found (found: {found}); supported range is [{MinVersion}, {MaxVersionExclusive}), refusing to guess a newer version that hasn't been validated against this adapter.";
                return false;
            }

            // Prefer the pinned version directory when present; otherwise take the highest
            // compatible version (already ordered first).
            var pinned = compatible.FirstOrDefault(c => string.Equals(c.Dir, pinnedVersion, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a value tuple yields a tuple with null DllPath when nothing
            // matches, which is how a missing pinned version is detected. The match is on the
            // directory name, so 7.00 doesn't match pinned 7.0 and the highest compatible version
            // wins instead. Example: compatible 7.0, 6.0, 5.0 with pinned 6.0 picks 6.0; with
            // pinned 9.9 picks 7.0.
            var chosen = !string.IsNullOrEmpty(pinned.DllPath) ? pinned : compatible[0];
            dllPath = chosen.DllPath;
            version = chosen.Dir;
            return true;
        }

        /// <summary>
        /// Validates a configured DLL path with the full <see cref="ValidateAssemblyFile"/> check
        /// (managed metadata + assembly name + x64 machine) and returns its full path.
        /// </summary>
        public static bool TryValidateOverride(string overridePath, out string fullPath, out string reason)
        {
            // Public callers always get the full identity check.
            return ValidateOverride(overridePath, true, out fullPath, out reason);
        }

        /// <summary>
        /// Validates a configured DLL path: it must be a valid path, named
        /// <c>Siemens.Simatic.Simulation.Runtime.Api.x64.dll</c>, exist, and pass either
        /// <see cref="ValidateAssemblyFile"/> (<paramref name="validateIdentity"/> <c>true</c>) or
        /// <see cref="IsX64PortableExecutable"/>.
        /// </summary>
        private static bool ValidateOverride(string overridePath, bool validateIdentity, out string fullPath, out string reason)
        {
            fullPath = "";
            reason = "";

            try
            {
                // Relative paths resolve against the current directory; an empty or malformed path
                // throws and is reported as invalid.
                fullPath = Path.GetFullPath(overridePath);
            }
            catch (Exception ex)
            {
                reason = $"Configured SiemensRuntimeApiDllPath '{overridePath}' is not a valid path: {ex.Message}";
                return false;
            }

            // Only the file name is fixed, compared case-insensitively; the directory can be
            // anywhere.
            if (!string.Equals(Path.GetFileName(fullPath), ApiDllName, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"Configured SiemensRuntimeApiDllPath must point at {ApiDllName}; got '{Path.GetFileName(fullPath)}'.";
                return false;
            }

            if (!File.Exists(fullPath))
            {
                reason = $"Configured SiemensRuntimeApiDllPath '{fullPath}' does not exist.";
                return false;
            }

            if (validateIdentity)
            {
                if (!ValidateAssemblyFile(fullPath, out string identityReason))
                {
                    reason = $"Configured SiemensRuntimeApiDllPath '{fullPath}' failed assembly/architecture validation: {identityReason}";
                    return false;
                }
            }
            else if (!IsX64PortableExecutable(fullPath))
            {
                reason = $"Configured SiemensRuntimeApiDllPath '{fullPath}' is not an x64 PE.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Managed-assembly validation: <c>true</c> when the file is a managed DLL whose assembly
        /// name equals <see cref="ExpectedAssemblyName"/> and whose PE machine is x64
        /// (<c>IMAGE_FILE_MACHINE_AMD64</c>, 0x8664); otherwise <c>false</c> with the rejection
        /// reason (no managed metadata, not an assembly, wrong-named assembly, non-x64 machine,
        /// unreadable file).
        /// </summary>
        public static bool ValidateAssemblyFile(string path, out string reason)
        {
            reason = "";

            try
            {
                using var stream = File.OpenRead(path);
                using var reader = new PEReader(stream);

                // Native DLLs have no CLI header; checking first gives a specific reason before
                // GetMetadataReader, which throws when there is no metadata.
                if (reader.PEHeaders.CorHeader == null || !reader.HasMetadata)
                {
                    reason = "not a managed assembly (no CLI header/metadata)";
                    return false;
                }

                MetadataReader metadata = reader.GetMetadataReader();
                if (!metadata.IsAssembly)
                {
                    reason = "managed module has no assembly definition";
                    return false;
                }

                string assemblyName = metadata.GetString(metadata.GetAssemblyDefinition().Name);
                // Case-insensitive, matching the file-name check in ValidateOverride.
                if (!string.Equals(assemblyName, ExpectedAssemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    reason = $"assembly name '{assemblyName}' is not the expected '{ExpectedAssemblyName}'";
                    return false;
                }

                // Machine is checked last; an AnyCPU or x86 assembly carries I386 and is rejected.
                Machine machine = reader.PEHeaders.CoffHeader.Machine;
                if (machine != Machine.Amd64)
                {
                    reason = $"PE machine is {machine}, not x64 (IMAGE_FILE_MACHINE_AMD64)";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Covers missing or locked files and files that are not PE images at all.
                reason = $"could not read PE/managed metadata: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Bare PE x64-machine check (no managed metadata / assembly-name validation):
        /// <c>true</c> when <paramref name="path"/> is a readable x64 PE image.
        /// </summary>
        public static bool IsX64PortableExecutable(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                using var reader = new BinaryReader(stream);

                // A DOS header is 64 bytes, so e_lfanew at 0x3C..0x3F lies within the file.
                if (stream.Length < 64)
                {
                    return false;
                }

                // DOS header: "MZ" magic ⇒ e_lfanew (offset of "PE\0\0" signature) at 0x3C.
                if (reader.ReadUInt16() != 0x5A4D)
                {
                    return false;
                }

                stream.Position = 0x3C;
                int peOffset = reader.ReadInt32();
                // The 4-byte signature plus the 2-byte Machine field must fit: a 0x100-byte file
                // allows peOffset up to 0xFA.
                if (peOffset <= 0 || peOffset + 6 > stream.Length)
                {
                    return false;
                }

                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x0000_4550) // "PE\0\0"
                {
                    return false;
                }

                // COFF Machine: x64 is IMAGE_FILE_MACHINE_AMD64 (0x8664).
                return reader.ReadUInt16() == 0x8664;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// PLCSIM Advanced Runtime API subdirectory under the registry install root; discovery
        /// scans its version subdirectories for the API DLL.
        /// </summary>
        private const string ManagedSubdirectory = @"SimRT\V4.0";

        /// <summary>
        /// File name of the PLCSIM Advanced Runtime API managed DLL.
        /// </summary>
        private const string ApiDllName = "Siemens.Simatic.Simulation.Runtime.Api.x64.dll";

        /// <summary>
        /// Reads the install root value under <see cref="RegistryKeyPath"/> under HKLM. Returns
        /// <c>null</c> on non-Windows platforms, when the value is missing or not an existing
        /// directory, or when the registry cannot be read.
        /// </summary>
        private static string ReadInstallRootFromRegistry()
        {
            // Also lets the platform-compatibility analyzer accept the Registry call below.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            try
            {
                // A missing key gives a null key and so a null install root.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
                // A value that isn't a string, such as a DWORD, becomes null through the as cast.
                var value = key?.GetValue("InstallLocation") as string;
                // A path to a missing directory counts as not found, so Locate reports the
                // registry message rather than a missing SimRT folder.
                if (string.IsNullOrWhiteSpace(value) || !Directory.Exists(value))
                {
                    return null;
                }

                return value;
            }
            catch
            {
                // Security or IO errors while reading the registry also count as not found.
                return null;
            }
        }
    }
}
