/*
 * Runs the bundled FestoRscHost executable once in self-test mode and returns its exit code. When
 * the assembly carries embedded tools, it extracts them first and records each extracted directory
 * in an in-memory configuration, so that resolving the executable can find them there. The
 * resolved path is written to output, and the child's stdout and stderr are relayed after it
 * exits.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Festo;

/// <summary>
/// Self-test for the bundled FestoRscHost executable: resolves it, runs it with the
/// self-test flag and relays its output and exit code.
/// </summary>
internal static class FestoSelfTest
{
    internal static async Task<int> RunAsync(TextWriter output, TextWriter error)
    {
        var assembly = typeof(FestoSelfTest).Assembly;
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .AddInMemoryCollection()
            .Build();

        if (ConverterTools.HasEmbeddedTools(assembly))
        {
            var version = assembly.GetName().Version?.ToString() ?? new Version(0, 0, 0, 0).ToString();
            var states = ConverterTools.ExtractEmbedded(
                assembly,
                ConverterTools.ResolveRoot(null),
                version,
                message => error.WriteLine(message));
            foreach (var state in states)
            {
                // Entries with no directory add no configuration key.
                if (state.Directory is not null)
                {
                    configuration[ConverterTools.DirectoryKey(state.Name)] = state.Directory;
                }
            }
        }

        var resolved = ConverterTools.ResolveBundledExe(
            configuration, Names.EnvFestoRscHostPath, Names.FestoRscHostExe);
        await output.WriteLineAsync(resolved);

        try
        {
            var startInfo = FestoRscHostClient.DefaultStartInfo(configuration);
            startInfo.ArgumentList.Add(Names.FlagSelfTest);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = startInfo.RedirectStandardError = true;
            using var process = Process.Start(startInfo)!;
            // Both pipes are read at the same time before waiting for exit, so a child that fills
            // one pipe buffer cannot stall while the other goes unread.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await output.WriteAsync(await stdout);
            await error.WriteAsync(await stderr);
            return process.ExitCode;
        }
        catch (Exception ex) when (ex is FestoHostException or System.ComponentModel.Win32Exception or IOException)
        {
            // Reached on a missing executable or a start or pipe failure; the result is 2 instead
            // of the host's exit code.
            await error.WriteLineAsync(ex.Message);
            return 2;
        }
    }
}
