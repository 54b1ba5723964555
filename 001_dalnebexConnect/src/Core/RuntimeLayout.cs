namespace dalnebex.Connect.Core;

/// <summary>
/// Resolved storage layout for one bridge host process.
/// </summary>
/// <param name="DataRoot">Root directory for logs and development-only working files.</param>
/// <param name="ConfigDirectory">Directory containing the JSON config and profiles subdirectory.</param>
/// <param name="LicenseDirectory">Resolved machine-wide license directory.</param>
/// <param name="WorkspaceRoot">Project workspace root, or null when none was resolved.</param>
/// <param name="DataRootIsWorkspaceScoped">True when <paramref name="DataRoot"/> is under <c>.runtime</c>.</param>
/// <param name="ConfigDirectoryIsWorkspaceScoped">True when <paramref name="ConfigDirectory"/> is under <c>.runtime</c>.</param>
public sealed record RuntimeLayout(
    string DataRoot,
    string ConfigDirectory,
    string LicenseDirectory,
    string? WorkspaceRoot,
    bool DataRootIsWorkspaceScoped,
    bool ConfigDirectoryIsWorkspaceScoped)
{
    /// <summary>Full path to <c>config.json</c> under <see cref="ConfigDirectory"/>.</summary>
    public string ConfigFilePath => Path.Combine(ConfigDirectory, "config.json");

    /// <summary>Whether either storage root is a workspace-scoped <c>--dev</c> runtime.</summary>
    public bool IsWorkspaceScoped => DataRootIsWorkspaceScoped || ConfigDirectoryIsWorkspaceScoped;
}
