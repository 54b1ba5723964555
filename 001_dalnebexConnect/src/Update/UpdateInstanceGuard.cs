/*
 * Finds other running processes started from the same executable as a given path.
 * FindOtherInstances draws process id and image path pairs from a supplied delegate, by default a
 * live system snapshot. It normalizes each path and compares it case-insensitively with the
 * normalized target, skipping the current process and any ids the caller lists.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace dalnebex.Connect.Update;

public sealed class UpdateInstanceGuard
{
    private readonly Func<IEnumerable<ProcessImage>> enumerate;

    public UpdateInstanceGuard()
        : this(EnumerateRunningImages)
    {
    }

    /// <summary>
    /// The delegate replaces the live snapshot and is invoked once per FindOtherInstances call.
    /// </summary>
    public UpdateInstanceGuard(Func<IEnumerable<ProcessImage>> enumerate)
    {
        this.enumerate = enumerate;
    }

    public IReadOnlyList<int> FindOtherInstances(string exePath, params int[] ignoreProcessIds)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            // A blank path matches nothing, so no process is reported.
            return Array.Empty<int>();
        }

        string target = Normalize(exePath);
        int currentProcessId = Environment.ProcessId;
        var result = new List<int>();
        foreach (ProcessImage image in enumerate())
        {
            // Entries whose image path could not be read carry null and never match.
            if (image.ProcessId != currentProcessId
                && !ignoreProcessIds.Contains(image.ProcessId)
                && image.ImagePath != null
                && string.Equals(Normalize(image.ImagePath), target, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(image.ProcessId);
            }
        }

        return result;
    }

    internal static string Normalize(string path)
    {
        try
        {
            // Makes the path absolute and strips a trailing separator, so relative and absolute
            // forms of one file compare equal. Paths the framework rejects are compared as given.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    private static IEnumerable<ProcessImage> EnumerateRunningImages()
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcesses();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            yield break;
        }

        foreach (Process process in processes)
        {
            string? imagePath;
            try
            {
                // Reading the main module can throw, for example for processes this one may not
                // inspect or that have exited, and such entries keep a null path.
                imagePath = process.MainModule?.FileName;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                imagePath = null;
            }

            int processId = 0;
            try
            {
                processId = process.Id;
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                process.Dispose();
            }

            // An id of 0 means the Id read failed, so that entry is dropped.
            if (processId != 0)
            {
                yield return new ProcessImage(processId, imagePath);
            }
        }
    }

    public readonly record struct ProcessImage(int ProcessId, string? ImagePath);
}
