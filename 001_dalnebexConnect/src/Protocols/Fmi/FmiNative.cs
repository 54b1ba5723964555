using System.Runtime.InteropServices;

namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>Where the native co-simulation master (<c>libfmi2</c>) can run.</summary>
public static class FmiNative
{
    /// <summary>The master library's file name on this operating system.</summary>
    public static string LibraryName =>
        OperatingSystem.IsWindows() ? "fmi2.dll"
        : OperatingSystem.IsMacOS() ? "libfmi2.dylib"
        : "libfmi2.so.0";

    /// <summary>A 64-bit process on Linux, Windows or macOS (FMU binaries are shipped for these).</summary>
    public static bool IsSupportedPlatform =>
        Environment.Is64BitProcess
        && (OperatingSystem.IsLinux() || OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        && RuntimeInformation.ProcessArchitecture is Architecture.X64 or Architecture.Arm64;
}
