/*
 * Bundles replaceable dependencies and timing settings for the viewer service: clock, delays, file
 * checks, process filesystem access, browser filesystem, managed policy reads and a final rewrite
 * of browser arguments. Each member is init-only, so substitutes are set once when the object is
 * built, and unset members keep the defaults shown here. The default policy reader collects the
 * text of JSON files in the managed policy directories into a list.
 */
using System.Diagnostics.CodeAnalysis;

namespace dalnebex.Connect.Core;

public sealed class ViewerServiceHooks
{
    public Func<DateTimeOffset>? UtcNow { get; init; } = () => DateTimeOffset.UtcNow;
    public Func<TimeSpan, CancellationToken, Task>? Delay { get; init; }
    public Func<TimeSpan, CancellationToken, Task>? WatchdogDelay { get; init; }
    public Func<string, bool>? FileExists { get; init; }
    public IProcFs? ProcFs { get; init; }
    public TimeSpan GroupExitTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan SetsidTimeout { get; init; } = TimeSpan.FromSeconds(2);
    public IViewerBrowserFileSystem? BrowserFileSystem { get; init; }

    /// <summary>Managed browser policy JSON documents, injectable so tests never read real policies.</summary>
    public Func<IEnumerable<string>>? ManagedPolicyJson { get; init; } = ReadManagedPolicies;

    /// <summary>
    /// Final rewrite of the headless browser argument vector.
    /// </summary>
    internal Func<IReadOnlyList<string>, IReadOnlyList<string>>? TransformBrowserArguments { get; init; } = args => args;

    private static IEnumerable<string> ReadManagedPolicies()
    {
        var documents = new List<string>();
        foreach (var directory in ViewerManagedPolicy.ManagedPolicyDirectories())
        {
            try
            {
                // The pattern overload searches only the top directory, so policies in subfolders
                // are not read; a failure listing one directory skips just that directory.
                foreach (var file in Directory.GetFiles(directory, "*.json"))
                {
                    try
                    {
                        // A read that fails affects only this file: the catch below drops it and
                        // keeps the others.
                        documents.Add(File.ReadAllText(file));
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // Unreadable policy file; skip it.
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Unreadable managed directory, skip it.
            }
        }

        // The list is filled eagerly, so all file access and its error handling happen during this
        // call, not when the caller enumerates.
        return documents;
    }
}
