namespace dalnebex.Connect.Core;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The one place the service spawns the viewer/kiosk browser. Linux processes run under
/// <c>setsid</c>, so the browser leads its own session and its subtree shares a process group.
/// Windows keeps the kill-on-close job object. Reached only through
/// <see cref="IViewerProcessLauncher"/>.
/// </summary>
public sealed class ViewerProcessLauncher : IViewerProcessLauncher
{
    // Only the Linux paths use /proc. On Windows this stays null and is never dereferenced.
    private readonly IProcFs _procFs = OperatingSystem.IsLinux() ? new LinuxProcFs(ViewerBrowserConstants.ProcPath) : null;

    /// <summary>Spawns the browser (Linux: under setsid), returning its process-owning handle.</summary>
    public IViewerProcess Start(ProcessStartInfo startInfo)
    {
        // WithSetsid runs before the try and may throw ViewerLaunchException. At that point no
        // process or job exists, so there is nothing to clean up.
        var process = new Process { StartInfo = OperatingSystem.IsLinux() ? WithSetsid(startInfo) : startInfo };
        DevServerProcessHandle.SafeJobHandle job = OperatingSystem.IsWindows() ? DevServerProcessHandle.SafeJobHandle.CreateKillOnClose() : null;
        try
        {
            process.Start();
            // If the process cannot be assigned to the job, it keeps running without one. The
            // handle is still returned, with a null job and no kill-on-close.
            if (job != null && !job.TryAssign(process))
            {
                job.Dispose();
                job = null;
            }

            // Arguments are copied from the caller's list, not the wrapped one, so they never
            // include the setsid path or the browser file name.
            return new Handle(process, job, startInfo.ArgumentList.ToArray(), _procFs);
        }
        catch
        {
            // Any failure, including Start itself throwing, ends the spawned tree and releases
            // both handles. The bare throw keeps the original exception.
            try
            {
                // HasExited throws InvalidOperationException when no process is associated or it
                // is already gone — the desired state either way.
                try { if (!process.HasExited) { process.Kill(true); } }
                catch (InvalidOperationException) { }
            }
            finally
            {
                process.Dispose();
                job?.Dispose();
            }

            throw;
        }
    }

    private static ProcessStartInfo WithSetsid(ProcessStartInfo browser)
    {
        // setsid makes the browser a session leader of its own, so its descendants share one
        // process group. The browser image, working directory and I/O handling are preserved;
        // only argv is prepended.
        var setsidPath = File.Exists(ViewerBrowserConstants.SetsidPath) ? ViewerBrowserConstants.SetsidPath
            : File.Exists(ViewerBrowserConstants.SetsidAltPath) ? ViewerBrowserConstants.SetsidAltPath
            : throw new ViewerLaunchException(ViewerBrowserConstants.SetsidMissingFailure);
        var wrapped = new ProcessStartInfo(setsidPath)
        {
            UseShellExecute = browser.UseShellExecute,
            CreateNoWindow = browser.CreateNoWindow,
            WorkingDirectory = browser.WorkingDirectory,
            RedirectStandardInput = browser.RedirectStandardInput,
            RedirectStandardOutput = browser.RedirectStandardOutput,
            RedirectStandardError = browser.RedirectStandardError,
            StandardInputEncoding = browser.StandardInputEncoding,
            StandardOutputEncoding = browser.StandardOutputEncoding,
            StandardErrorEncoding = browser.StandardErrorEncoding,
        };
        // A new ProcessStartInfo begins with the current process environment. Clearing it first
        // makes the wrapped environment exactly the browser's, including any removed variables.
        wrapped.Environment.Clear();
        foreach (var kv in browser.Environment)
        {
            wrapped.Environment[kv.Key] = kv.Value;
        }

        // The resulting argv is: setsid, browser file name, then the browser's own arguments in
        // their original order.
        wrapped.ArgumentList.Add(browser.FileName);
        foreach (var arg in browser.ArgumentList)
        {
            wrapped.ArgumentList.Add(arg);
        }

        return wrapped;
    }

    /// <summary>
    /// Reattaches to an already-running browser by pid (<see cref="IViewerProcessLauncher.Open"/>
    /// contract). No ProcessStartInfo exists on this side, so there are no pipe accessors; the
    /// recorded arguments are read back from the running process.
    /// </summary>
    public IViewerProcess Open(int pid)
    {
        Process adopted;
        try
        {
            // GetProcessById throws ArgumentException when no process with this pid is running.
            adopted = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            // Already gone — hand back null. Other OS errors propagate.
            return null;
        }

        try
        {
            // Touch the handle now so an OpenProcess failure stays inside the caller's try/catch.
            _ = adopted.Handle;

            var adoptedArguments = OperatingSystem.IsLinux() ? ProcCmdline.ReadArguments(_procFs, pid) : ReadArguments(adopted);
            return new Handle(adopted, null, adoptedArguments, _procFs);
        }
        catch
        {
            adopted.Dispose();
            throw;
        }
    }

    // Windows only: reads the process command line and splits it into arguments. Linux reads
    // cmdline through ProcCmdline.
    private static IReadOnlyList<string> ReadArguments(Process process)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // This first call passes a zero-length buffer only to learn the required size, so its
        // status is ignored.
        NtQueryInformationProcess(process.Handle, 60, IntPtr.Zero, 0, out var required);
        // The size is capped at 1 MiB (1048576 bytes) before allocating. Zero or a negative value
        // means the size query gave nothing usable.
        if (required <= 0 || required > 1048576)
        {
            return null;
        }

        var block = Marshal.AllocHGlobal(required);
        try
        {
            if (NtQueryInformationProcess(process.Handle, 60, block, required, out _) != 0)
            {
                return null;
            }

            var command = Marshal.PtrToStructure<UnicodeString>(block);
            // Length counts bytes, so it is halved to get UTF-16 characters; for example, Length
            // 40 gives 20 characters.
            var commandLine = Marshal.PtrToStringUni(command.Buffer, command.Length / 2);
            if (commandLine == null)
            {
                return null;
            }

            // The argv block returned here must be released with LocalFree, which the finally
            // below does.
            var argv = CommandLineToArgvW(commandLine, out var count);
            if (argv == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var arguments = new List<string>();
                // The loop starts at 1 to skip argv[0], the executable, so the list matches the
                // arguments-only list recorded by Start.
                for (var i = 1; i < count; i++)
                {
                    // Entries are pointer-sized; on 64-bit, entry 2 sits at byte offset 16.
                    arguments.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size)));
                }

                return arguments;
            }
            finally
            {
                LocalFree(argv);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(block);
        }
    }

    // Owns the running browser and every resource that must die with it: the Process and the
    // Windows kill-on-close SafeJobHandle.
    private sealed class Handle(
        Process process,
        DevServerProcessHandle.SafeJobHandle job,
        IReadOnlyList<string> arguments,
        IProcFs procFs) : IViewerProcess
    {
        public int Id => process.Id;

        /// <summary>
        /// Process.StartTime is local time, so it is converted to UTC before wrapping.
        /// </summary>
        public DateTimeOffset StartTimeUtc => new DateTimeOffset(process.StartTime.ToUniversalTime());

        /// <summary>
        /// Linux reads the exe link through procFs. Elsewhere MainModule may be null, and then so
        /// is the path.
        /// </summary>
        public string BrowserPath => !OperatingSystem.IsLinux() ? process.MainModule?.FileName : procFs.ReadExe(process.Id);

        public IReadOnlyList<string> Arguments => arguments;

        // Non-null only on Linux and only when the launch redirected the stream.
        public TextReader StandardError
            => OperatingSystem.IsLinux() && process.StartInfo.RedirectStandardError ? process.StandardError : null;

        public TextReader StandardOutput
            => OperatingSystem.IsLinux() && process.StartInfo.RedirectStandardOutput ? process.StandardOutput : null;

        public bool HasExited => process.HasExited;

        public Task WaitForExitAsync(CancellationToken cancellationToken) => process.WaitForExitAsync(cancellationToken);

        public void KillTree()
        {
            // HasExited can throw InvalidOperationException once the process is gone; the order
            // stays Kill -> Wait(10s) -> TimeoutException.
            try
            {
                if (process.HasExited)
                {
                    return;
                }

                // Kill(true) ends the whole tree, then the wait allows 10000 ms. The
                // TimeoutException escapes to the caller, since only InvalidOperationException is
                // caught.
                process.Kill(true);
                if (!process.WaitForExit(10000))
                {
                    throw new TimeoutException(ViewerBrowserConstants.KillTimeoutFailure);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            // Dispose releases the handles but never calls KillTree.
            process.Dispose();
            job?.Dispose();
        }
    }

    // UNICODE_STRING as returned for the process command line.
    private struct UnicodeString
    {
        /// <summary>
        /// The size of the string in bytes, not characters.
        /// </summary>
        public ushort Length;

        public ushort MaximumLength;

        public IntPtr Buffer;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, IntPtr information, int informationLength, out int returnLength);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string commandLine, out int count);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
