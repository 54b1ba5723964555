using System.Runtime.Loader;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>
/// Redirects loading of the Siemens simulation runtime API assembly to a copy at a configured path.
/// </summary>
public static class SiemensApiResolver
{
    private static readonly object Gate = new();
    private static bool _hooked;
    private static string? _loadedPath;

    public static string? LoadedPath
    {
        get { lock (Gate) return _loadedPath; }
    }

    /// <summary>
    /// Idempotent. First call wins — assembly is locked once loaded. Subsequent calls with the same path are no-ops.
    /// </summary>
    public static void EnsureHooked(string dllPath, ILogger? logger = null)
    {
        lock (Gate)
        {
            if (_hooked)
            {
                // Paths are compared case-insensitively; a differing path is only logged.
                if (!string.Equals(_loadedPath, dllPath, StringComparison.OrdinalIgnoreCase))
                    logger?.LogWarning("SiemensApiResolver already hooked with {Loaded}; ignoring later request for {Requested}. .NET assemblies cannot be unloaded without AppDomain teardown.", _loadedPath, dllPath);
                return;
            }

            _loadedPath = dllPath;
            _hooked = true;

            // Resolving is raised only after default probing fails, so a copy found by normal
            // probing takes precedence over the configured path.
            AssemblyLoadContext.Default.Resolving += Resolve;
            logger?.LogInformation("SiemensApiResolver hooked, will redirect Siemens.Simatic.Simulation.Runtime.Api.x64 -> {Path}", dllPath);
        }
    }

    private static System.Reflection.Assembly? Resolve(AssemblyLoadContext context, System.Reflection.AssemblyName name)
    {
        // Returning null leaves other assemblies to other handlers or to the normal load failure.
        if (!string.Equals(name.Name, "Siemens.Simatic.Simulation.Runtime.Api.x64", StringComparison.OrdinalIgnoreCase))
            return null;

        string? path;
        lock (Gate)
        {
            path = _loadedPath;
        }

        // A missing file yields null, so the load fails as if no hook were set.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        return context.LoadFromAssemblyPath(path);
    }

    /// <summary>
    /// Test-only: wipe hook state. Required because unit test classes share a process.
    /// </summary>
    internal static void ResetForTest()
    {
        lock (Gate)
        {
            if (_hooked)
                AssemblyLoadContext.Default.Resolving -= Resolve;
            _hooked = false;
            _loadedPath = null;
        }
    }
}
