using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Historian;

/// <summary>
/// Resolves the historian project from configuration.
/// </summary>
public static class HistorianProjectResolver
{
    /// <summary>
    /// Reads current layered configuration, prefers the explicit historian project,
    /// and falls back to the process project. A differing explicit value is a WARN.
    /// </summary>
    public static string Resolve(
        InfluxDbConfig config,
        IConfiguration configuration,
        ILogger? logger = null)
    {
        // Reads the process project from AppConfig's section; null when the key is absent.
        var processProject = configuration[$"{AppConfig.SectionName}:{nameof(AppConfig.Project)}"];

        // Warn only when both values are set and differ ignoring case, so "Plant" and "plant" are
        // treated as the same project.
        if (!string.IsNullOrWhiteSpace(config.Project) &&
            !string.IsNullOrWhiteSpace(processProject) &&
            !string.Equals(config.Project, processProject, StringComparison.OrdinalIgnoreCase))
        {
            logger?.LogWarning(
                "Historian Project '{HistorianProject}' differs from process Project '{ProcessProject}'; using historian Project and ignoring per-request ?project.",
                config.Project,
                processProject);
        }

        // Precedence is historian Project, then process Project, then the default. Blank or
        // whitespace values count as unset.
        var resolved = !string.IsNullOrWhiteSpace(config.Project)
            ? config.Project
            : !string.IsNullOrWhiteSpace(processProject)
                ? processProject
                : AppConfig.DefaultProject;
        return ProjectPaths.ValidateProjectName(resolved);
    }
}
