namespace dalnebex.Connect.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>A running viewer browser together with the resources that must die with it.</summary>
public interface IViewerProcess : IDisposable
{
    /// <summary>Gets the process id.</summary>
    int Id { get; }

    /// <summary>Gets the process start time in UTC.</summary>
    DateTimeOffset StartTimeUtc { get; }

    /// <summary>Gets the path of the browser binary.</summary>
    string BrowserPath { get; }

    /// <summary>Gets the recorded command-line arguments.</summary>
    IReadOnlyList<string> Arguments { get; }

    /// <summary>Gets a value indicating whether the process has exited.</summary>
    bool HasExited { get; }

    /// <summary>Gets the redirected standard error, or null when it is not available.</summary>
    public TextReader StandardError => null;

    /// <summary>Gets the redirected standard output, or null when it is not available.</summary>
    public TextReader StandardOutput => null;

    /// <summary>Waits for the process to exit.</summary>
    Task WaitForExitAsync(CancellationToken cancellationToken);

    /// <summary>Kills the process and its whole tree.</summary>
    void KillTree();
}
