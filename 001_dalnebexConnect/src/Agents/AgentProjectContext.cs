/*
 * Derives the agent's project name and its root and runs directories under the diagnosis data
 * directory, and refuses construction when agents are enabled without a valid project.
 */
using Microsoft.AspNetCore.Hosting;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

public sealed class AgentProjectContext
{
    public string Project { get; }
    public string RootDir { get; }
    public string RunsDir { get; }

    public AgentProjectContext(AgentOptions agentOptions, DiagnosisOptions diagnosisOptions)
    {
        // When disabled, no project is required, nothing is validated, and both directories are
        // empty strings.
        if (!agentOptions.Enabled)
        {
            Project = diagnosisOptions.Project ?? string.Empty;
            RootDir = string.Empty;
            RunsDir = string.Empty;
            return;
        }

        if (string.IsNullOrWhiteSpace(diagnosisOptions.Project))
            throw new System.InvalidOperationException(AgentStrings.ProjectRequiredWhenEnabled);
        Project = ProjectPaths.ValidateProjectName(diagnosisOptions.Project);
        var projectDir = ProjectPaths.ResolveProjectDataDir(
            System.IO.Path.Combine(diagnosisOptions.DataDir, AgentKeys.ProjectsDir), Project);
        RootDir = EnsureBelow(projectDir, System.IO.Path.Combine(projectDir, AgentKeys.AgentDir));
        RunsDir = EnsureBelow(RootDir, System.IO.Path.Combine(RootDir, AgentKeys.RunsDir));
    }

    /// <summary>
    /// Returns the full candidate path only if it lies strictly inside root. The appended separator
    /// stops /data/p from accepting /data/p2, and root itself fails; case is ignored.
    /// </summary>
    private static string EnsureBelow(string root, string candidate)
    {
        var fullRoot = System.IO.Path.GetFullPath(root);
        var fullCandidate = System.IO.Path.GetFullPath(candidate);
        var boundary = System.IO.Path.EndsInDirectorySeparator(fullRoot)
            ? fullRoot
            : fullRoot + System.IO.Path.DirectorySeparatorChar;
        if (!fullCandidate.StartsWith(boundary, System.StringComparison.OrdinalIgnoreCase))
            throw new System.InvalidOperationException(AgentStrings.ProjectPathEscapesBoundary);
        return fullCandidate;
    }
}
