/*
 * Starts an external CLI with a reduced environment, feeds it standard input, and collects its
 * output under a time limit. `CreateStartInfo` clears the inherited environment and copies back
 * only a fixed allow-list, adding an API key and config folder when given. `.cmd` and `.bat` files
 * are run through the command interpreter with a hand-quoted command line; other executables get
 * an argument list. `RunAsync` collects both streams through events and tells a timeout apart from
 * caller cancellation. Any process still running on the way out has its whole tree killed.
 */
using System.Diagnostics;
using System.Text;

namespace dalnebex.Connect.Diagnosis;

internal static partial class ClaudeCliProcessRunner
{
    /// <summary>
    /// Only these variables are copied from the host; any not set or empty on the host is left out.
    /// </summary>
    private static readonly string[] BaseEnvironmentNames =
    {
        "SystemRoot", "PATHEXT", "ComSpec", "PATH", "TEMP", "TMP", "HOME", "USERPROFILE",
        "APPDATA", "LOCALAPPDATA", "ProgramData", "ProgramFiles", "ProgramFiles(x86)",
        "USERNAME"
    };

    internal static ProcessStartInfo CreateStartInfo(
        string executable,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        string? apiKey = null,
        string? claudeConfigDirectory = null)
    {
        var baseEnvironment = BaseEnvironmentNames.ToDictionary(name => name, Environment.GetEnvironmentVariable, StringComparer.OrdinalIgnoreCase);
        var utf8 = new UTF8Encoding(false);
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            StandardErrorEncoding = utf8
        };
        // Batch files cannot be started directly with redirected streams and `UseShellExecute`
        // off. Here `/d` skips AutoRun commands, and `/s /c` with the outer quotes makes the
        // interpreter strip only the outermost pair around the command line.
        if (executable.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || executable.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
        {
            startInfo.FileName = baseEnvironment.GetValueOrDefault("ComSpec") ?? "cmd.exe";
            var commandLine = string.Join(" ", new[] { executable }.Concat(arguments).Select(QuoteArgument));
            startInfo.Arguments = "/d /s /c \"" + commandLine + "\"";
        }
        else
        {
            startInfo.FileName = executable;
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
        }

        startInfo.Environment.Clear();
        foreach (var (name, value) in baseEnvironment)
        {
            if (!string.IsNullOrEmpty(value))
                startInfo.Environment[name] = value;
        }
        // The config directory is set only together with an API key; without a key neither
        // variable is added.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            startInfo.Environment["ANTHROPIC_API_KEY"] = apiKey;
            if (!string.IsNullOrWhiteSpace(claudeConfigDirectory))
                startInfo.Environment["CLAUDE_CONFIG_DIR"] = claudeConfigDirectory;
        }
        return startInfo;
    }

    internal static async Task<ClaudeCliProcessResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? stdin,
        string workingDirectory,
        string? apiKey,
        TimeSpan timeout,
        CancellationToken ct,
        string? claudeConfigDirectory = null)
    {
        using var process = new Process
        {
            StartInfo = CreateStartInfo(executable, arguments, workingDirectory, apiKey, claudeConfigDirectory)
        };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Each stream's task completes when its reader reports end of stream (a null line).
        // Continuations run asynchronously so they do not run inside the event callback.
        var stdoutDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stderrDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, eventArgs) => Append(eventArgs.Data, stdout, stdoutDone);
        process.ErrorDataReceived += (_, eventArgs) => Append(eventArgs.Data, stderr, stderrDone);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            if (stdin is not null)
                await process.StandardInput.WriteAsync(stdin.AsMemory(), ct).ConfigureAwait(false);
            // Closing stdin signals end of input; a CLI that reads the prompt from stdin would
            // otherwise wait for more.
            process.StandardInput.Close();
            // The linked source fires either on caller cancellation or after the timeout; the
            // filter below checks the caller's token to tell which happened.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                TryKill(process);
                throw new TimeoutException("Claude CLI timed out.");
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                throw;
            }
            // The parameterless wait also lets redirected output finish. Awaiting both completion
            // tasks then ensures every line has reached the builders before they are read.
            process.WaitForExit();
            await Task.WhenAll(stdoutDone.Task, stderrDone.Task).ConfigureAwait(false);
            return new ClaudeCliProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            // Covers exits by exception, such as a failed stdin write, where the process may still
            // be running.
            if (!process.HasExited)
                TryKill(process);
        }
    }

    private static void Append(string? line, StringBuilder target, TaskCompletionSource done)
    {
        if (line is null)
        {
            done.TrySetResult();
            return;
        }
        // Output is capped near 1,048,576 characters: the check happens before appending, so the
        // last line may go past it, and later lines are dropped while end of stream is still
        // signalled.
        if (target.Length < 1024 * 1024)
            target.AppendLine(line);
    }

    /// <summary>
    /// Quotes for the Windows command-line rules. Arguments that are non-empty and have no space,
    /// tab or quote pass unchanged. Backslashes before a quote are doubled plus one to escape it,
    /// and trailing backslashes are doubled before the closing quote. For example, `a"b` becomes
    /// `"a\"b"` and an empty string becomes `""`.
    /// </summary>
    private static string QuoteArgument(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            return argument;
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(c);
            backslashes = 0;
        }
        builder.Append('\\', backslashes * 2).Append('"');
        return builder.ToString();
    }

    private static void TryKill(Process process)
    {
        // Errors are ignored, for example when the process has already exited between the check
        // and the kill.
        try { process.Kill(entireProcessTree: true); } catch { }
    }
}
