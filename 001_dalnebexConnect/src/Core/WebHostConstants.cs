using System.Security.Cryptography;
using System.Text;

namespace dalnebex.Connect.Core;

/// <summary>The HMI compiled into the executable.</summary>
public static class EmbeddedWebHost
{
    /// <summary>Manifest resource holding the zipped HMI build.</summary>
    public const string ResourceName = "dalnebex.Connect.hmi.zip";
}

/// <summary>Files the API host serves for an HMI build.</summary>
public static class ApiHost
{
    /// <summary>Folder of a local delivery target holding the HMI build (its index page).</summary>
    public const string WebIndexFile = "client";

    /// <summary>Entry page of every HMI build directory.</summary>
    public const string IndexPage = "index.html";
}

/// <summary>Identity of a web workspace folder, independent of how its path was spelled.</summary>
public static class WorkspaceId
{
    /// <summary>
    /// Full path with forward slashes and no trailing separator; case-folded where the file
    /// system ignores case (Windows, macOS).
    /// </summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var full = Path.GetFullPath(path.Trim()).Replace('\\', '/');
        var root = Path.GetPathRoot(full)?.Replace('\\', '/') ?? string.Empty;
        while (full.Length > root.Length && full.EndsWith('/'))
            full = full[..^1];
        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? full.ToUpperInvariant()
            : full;
    }

    /// <summary>Stable short id of a workspace root: the first 16 hex digits of the SHA-256 of its normalized path.</summary>
    public static string Compute(string? root)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(root)));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }
}

public static partial class WebProjectRootSetting
{
    /// <summary>Configuration key of the setting ("Web:ProjectRoot").</summary>
    public const string Key = Section + ":" + Property;
}
