using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Core;

/// <summary>
/// Resolves the process storage layout before Kestrel binding or DI construction.
/// </summary>
public static class RuntimeLayoutResolver
{
    /// <summary>Workspace-scoped runtime folder used by source development runs.</summary>
    public const string RuntimeFolderName = ".runtime";

    /// <summary>Application-local configuration key for the data root override.</summary>
    public const string DataPathKey = "DataPath";

    /// <summary>Environment-variable override for the config directory.</summary>
    public const string ConfigDirectoryEnvironmentVariable = "RV_CONNECT_CONFIG_DIR";

    /// <summary>
    /// Resolves directories without creating them.
    /// </summary>
    public static RuntimeLayout Resolve(
        IConfiguration configuration,
        WebHostSelection selection,
        Func<string, string?>? getEnvironmentVariable = null,
        string? projectRoot = null)
    {
        // The caller may supply the environment lookup; without one, the process environment is
        // used.
        getEnvironmentVariable ??= Environment.GetEnvironmentVariable;

        // DevRoot counts only in Dev mode; in any other mode it is ignored.
        var workspaceRoot = selection.Mode == WebHostMode.Dev && !string.IsNullOrWhiteSpace(selection.DevRoot)
            ? Path.GetFullPath(selection.DevRoot!)
            : null;

        // Falls back to the supplied project root when no development root was selected.
        var workspaceDevelopmentRoot = workspaceRoot
            ?? (string.IsNullOrWhiteSpace(projectRoot) ? null : Path.GetFullPath(projectRoot));
        // Outside Dev mode, a projectRoot still sets WorkspaceRoot, but nothing is placed under
        // the workspace runtime folder.
        var workspaceRuntimeRoot = workspaceDevelopmentRoot is null || selection.Mode != WebHostMode.Dev
            ? null
            : Path.Combine(workspaceDevelopmentRoot, RuntimeFolderName);

        var configuredDataRoot = configuration[DataPathKey];
        // A non-blank DataPath setting always wins, even in Dev mode.
        var workspaceDataRoot = workspaceRuntimeRoot is not null && string.IsNullOrWhiteSpace(configuredDataRoot);
        var dataRoot = workspaceDataRoot
            ? Path.Combine(workspaceRuntimeRoot!, "data")
            : PlatformPaths.ResolveDataRoot(configuration);

        var environmentConfigDirectory = getEnvironmentVariable(ConfigDirectoryEnvironmentVariable);
        // Precedence for the config directory: the workspace folder if the variable is blank,
        // otherwise the variable, otherwise the platform default.
        var workspaceConfigDirectory = workspaceRuntimeRoot is not null && string.IsNullOrWhiteSpace(environmentConfigDirectory);
        var configDirectory = workspaceConfigDirectory
            ? Path.Combine(workspaceRuntimeRoot!, "config")
            : !string.IsNullOrWhiteSpace(environmentConfigDirectory)
                ? Path.GetFullPath(environmentConfigDirectory!)
                : PlatformPaths.ResolveConfigDirectory();

        // Every path is made absolute and nothing is created. The license directory is never
        // workspace-scoped.
        return new RuntimeLayout(
            DataRoot: Path.GetFullPath(dataRoot),
            ConfigDirectory: Path.GetFullPath(configDirectory),
            LicenseDirectory: PlatformPaths.ResolveLicenseDirectory(),
            WorkspaceRoot: workspaceDevelopmentRoot,
            DataRootIsWorkspaceScoped: workspaceDataRoot,
            ConfigDirectoryIsWorkspaceScoped: workspaceConfigDirectory);
    }
}
