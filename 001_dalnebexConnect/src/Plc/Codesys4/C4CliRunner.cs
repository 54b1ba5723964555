using System.Globalization;
using System.Text.RegularExpressions;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>Names inside a build artifact directory (and the runtime's application directory after a load).</summary>
public static class Codesys4ArtifactContract
{
    /// <summary>Directory (under the project) that receives one sub-directory per build id.</summary>
    public const string BuildDir = ".codesys-build";
    public const string IplFileName = "Application.ipl";
    public const string SimSourceFileName = "Application.sim.st";
    public const string CrcFileName = "Application.crc";
}

/// <summary>Project files with a fixed role in the build.</summary>
public static class Codesys4ProjectValidator
{
    /// <summary>The build-id stamp rewritten before every build; left out of the source hash.</summary>
    public const string ProofFile = Codesys4BuildSources.AppFolder + "/PlcLogic.exe";
}

/// <summary>
/// Builds a CODESYS 4 project with the c4 command line: generates the Build Id sources, stamps a new
/// build id, runs <c>c4-cli build &lt;project&gt; --output &lt;dir&gt;</c> and records the artifact.
/// One build per project, target and service at a time.
/// </summary>
public sealed class C4CliRunner(IProcessRunner processes, Codesys4BuildState state, Codesys4Settings settings)
{
    private static readonly Regex Located = new(
        @"^\s*(?<file>[^():]+(?::\\[^():]+)?)\((?<line>\d+)(?:,\s*(?<col>\d+))?\)\s*:\s*(?<sev>error|fatal|warning)\b[^:]*:\s*(?<msg>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Errors without a location; warnings never match.
    /// </summary>
    private static readonly Regex Plain = new(@"^\s*(?<sev>error|fatal)\b[^:]*:\s*(?<msg>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public async Task<C4BuildResult> BuildAsync(string path, CancellationToken ct)
    {
        var project = Codesys4BuildState.Canonical(path);
        // The lease allows one build per project, target and service at a time.
        using var lease = await state.AcquireAsync(project, settings, ct);
        try
        {
            var layout = Codesys4BuildSources.Generate(project);
            var buildId = NextBuildId(project);
            // Sources are generated and stamped before hashing, so the hash covers the generated
            // files as built.
            Codesys4BuildSources.Write(Path.Combine(project, Codesys4ProjectValidator.ProofFile), Codesys4BuildSources.BuildText(buildId));
            var sourceHash = Codesys4SourceHash.Compute(project);

            var output = Path.Combine(project, Codesys4ArtifactContract.BuildDir, buildId.ToString(CultureInfo.InvariantCulture));
            // A reused build id must not inherit stale artifacts.
            if (Directory.Exists(output)) Directory.Delete(output, true);
            Directory.CreateDirectory(output);

            var run = await processes.RunAsync(new C4ProcessRequest(settings.CliPath,
                ["build", project, "--output", output], project, settings.CompileTimeout), ct);
            var diagnostics = ParseDiagnostics(run.StdOut, run.StdErr).ToList();
            if (run.TimedOut)
                diagnostics.Add(new C4Diagnostic(project, null, null,
                    $"The CODESYS compiler did not finish within {settings.CompileTimeout.TotalSeconds:0} s."));
            else if (run.ExitCode != 0 && diagnostics.Count == 0)
                diagnostics.Add(new C4Diagnostic(project, null, null,
                    $"The CODESYS compiler exited with code {run.ExitCode}: {LastLine(run.StdErr) ?? LastLine(run.StdOut) ?? "no output"}"));
            // Any parsed error fails the build, even with exit code 0.
            if (run.TimedOut || run.ExitCode != 0 || diagnostics.Count > 0)
                return state.Record(project, settings, new C4BuildResult(false, diagnostics));

            var ipl = Path.Combine(output, Codesys4ArtifactContract.IplFileName);
            var sim = Path.Combine(output, Codesys4ArtifactContract.SimSourceFileName);
            var crc = Path.Combine(output, Codesys4ArtifactContract.CrcFileName);
            foreach (var required in new[] { ipl, sim, crc })
                if (!File.Exists(required))
                    diagnostics.Add(new C4Diagnostic(required, null, null, "The compiler reported success but did not write this artifact file."));
            // The stamp is re-read after the build. A different id means the project changed while
            // compiling.
            if (!Codesys4BuildSources.ProofMatches(project, buildId))
                diagnostics.Add(new C4Diagnostic(Codesys4ProjectValidator.ProofFile, null, null,
                    $"The build stamp does not carry build id {buildId}; the project changed during the build."));
            if (diagnostics.Count > 0)
                return state.Record(project, settings, new C4BuildResult(false, diagnostics));

            var artifact = new C4Artifact(output, Codesys4SourceHash.FileHash(ipl), sourceHash, Codesys4SourceHash.FileHash(crc),
                buildId, layout.BuildIdRegister, layout.CounterRegister, layout.Port, layout.UnitId);
            return state.Record(project, settings, new C4BuildResult(true, Array.Empty<C4Diagnostic>(), artifact));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or System.Text.Json.JsonException or NullReferenceException or InvalidOperationException)
        {
            // Expected failures become a recorded failed result instead of propagating.
            return state.Record(project, settings, new C4BuildResult(false, [new C4Diagnostic(project, null, null, ex.Message)]));
        }
    }

    /// <summary>Next build id: one above the last successful build (never 0), else derived from the clock.</summary>
    private ushort NextBuildId(string project)
    {
        var last = state.LastSuccessful(project, settings)?.BuildId;
        var next = last.HasValue
            ? (ushort)(last.Value + 1)
            : (ushort)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() & 0xFFFF);
        return next == 0 ? (ushort)1 : next;
    }

    /// <summary>Compiler messages "file(line,col): error CODE: text" and "error: text" become diagnostics.</summary>
    internal static IEnumerable<C4Diagnostic> ParseDiagnostics(string stdout, string stderr)
    {
        // Stdout diagnostics come before stderr ones.
        foreach (var line in (stdout + "\n" + stderr).Split('\n'))
        {
            var text = line.TrimEnd('\r');
            var m = Located.Match(text);
            if (m.Success)
            {
                // A located warning is skipped here and not passed on to Plain.
                if (m.Groups["sev"].Value.Equals("warning", StringComparison.OrdinalIgnoreCase)) continue;
                yield return new C4Diagnostic(m.Groups["file"].Value.Trim(),
                    int.Parse(m.Groups["line"].Value, CultureInfo.InvariantCulture),
                    m.Groups["col"].Success ? int.Parse(m.Groups["col"].Value, CultureInfo.InvariantCulture) : null,
                    m.Groups["msg"].Value.Trim());
                continue;
            }
            m = Plain.Match(text);
            if (m.Success)
                yield return new C4Diagnostic("", null, null, m.Groups["msg"].Value.Trim());
        }
    }

    /// <summary>
    /// Null when the text has no non-blank line.
    /// </summary>
    private static string? LastLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
}
