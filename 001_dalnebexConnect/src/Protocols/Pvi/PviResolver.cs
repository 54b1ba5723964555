using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Hooks one handler into the default AssemblyLoadContext that serves the P&amp;R PVI API DLLs
/// from the detected API folder, which is not on the host's probing path.
/// </summary>
public static class PviResolver
{
    /// <summary>Assembly names the resolver serves from the API folder.</summary>
    public static readonly IReadOnlyList<string> ManagedAssemblyNames = [PviLocator.ApiAssemblyName, "PviCom"];

    private static readonly object Gate = new();
    private static bool _hooked;
    private static string? _folder;

    /// <summary>Folder the resolver serves (normalized), or null if not serving.</summary>
    public static string? LoadedFolder
    {
        get
        {
            lock (Gate)
            {
                return _folder;
            }
        }
    }

    /// <summary>
    /// Hooks the P&amp;R PVI API assemblies to <paramref name="apiFolder"/> (once; the first
    /// call wins, later calls with another folder only log a warning). Call before any type
    /// from the API is touched.
    /// </summary>
    public static void EnsureHooked(string apiFolder, ILogger? logger = null)
    {
        // Normalized before comparing, so "X\" and "X" count as the same folder and don't trigger
        // the warning.
        var normalized = apiFolder.TrimEnd('\\', '/');

        lock (Gate)
        {
            // The handler is subscribed at most once per hook. Later folders are never served.
            if (_hooked)
            {
                if (!string.Equals(_folder, normalized, StringComparison.OrdinalIgnoreCase) && logger != null)
                {
                    logger.LogWarning(
                        "P&R PVI API resolver already bound to '{Folder}'; folder '{RequestedFolder}' ignored",
                        _folder, normalized);
                }

                return;
            }

            _folder = normalized;
            _hooked = true;
            // Resolving is raised only after default probing fails, so assemblies found on the
            // normal probing path are not redirected.
            AssemblyLoadContext.Default.Resolving += Resolve;

            logger?.LogInformation("P&R PVI API resolver bound to '{Folder}'", normalized);
        }
    }

    private static Assembly? Resolve(AssemblyLoadContext context, AssemblyName name)
    {
        // Any other name returns null, leaving it to other handlers or to the normal load failure.
        if (name.Name == null || !ManagedAssemblyNames.Contains(name.Name, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        string? folder;
        // Only the folder read is locked. File I/O and loading run outside the lock.
        lock (Gate)
        {
            folder = _folder;
        }

        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }

        var candidate = Path.Combine(folder, name.Name + ".dll");
        if (!File.Exists(candidate))
        {
            // Returning null lets the load fail as it would without the hook.
            return null;
        }

        // Loads into the context that raised the event, the default one.
        return context.LoadFromAssemblyPath(candidate);
    }

    /// <summary>Test-only: detaches the hook and clears the folder. Assemblies already loaded
    /// stay loaded.</summary>
    internal static void ResetForTest()
    {
        lock (Gate)
        {
            if (_hooked)
            {
                // Unsubscribes only when subscribed, so the next EnsureHooked starts from a clean
                // state.
                AssemblyLoadContext.Default.Resolving -= Resolve;
            }

            _hooked = false;
            _folder = null;
        }
    }
}
