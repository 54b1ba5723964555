/*
 * Provides two IExplorerRevealLauncher implementations: a Windows one that starts explorer.exe
 * directly with the arguments from RevealEndpoints.BuildExplorerArguments and reports false
 * instead of throwing when the start fails, and one that always reports no support and never
 * reveals.
 */
using System.Diagnostics;

namespace dalnebex.Connect.Api;

/// <summary>
/// The Windows launcher: resolves <c>%WINDIR%\explorer.exe</c> and runs
/// the argv <i>without a shell</i>.
/// </summary>
public sealed class WindowsExplorerRevealLauncher : IExplorerRevealLauncher
{
    /// <inheritdoc/>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <inheritdoc/>
    public bool Reveal(string fullPath, bool isDirectory)
    {
        if (!IsSupported)
        {
            return false;
        }

        // With UseShellExecute off, each argument goes into ArgumentList as its own entry, so the
        // path is never parsed by a shell.
        var startInfo = new ProcessStartInfo(ExplorerProgramPath())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in RevealEndpoints.BuildExplorerArguments(fullPath, isDirectory))
        {
            startInfo.ArgumentList.Add(arg);
        }

        try
        {
            // True only means a process object came back; it is disposed without waiting for
            // Explorer to exit.
            using var process = Process.Start(startInfo);
            return process is not null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static string ExplorerProgramPath()
    {
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // When the Windows folder is empty, the bare name is left to the normal program search.
        return string.IsNullOrEmpty(windir) ? "explorer.exe" : Path.Combine(windir, "explorer.exe");
    }
}

/// <summary>
/// The launcher for hosts without reveal support: never supported, never reveals.
/// </summary>
public sealed class UnsupportedRevealLauncher : IExplorerRevealLauncher
{
    /// <inheritdoc/>
    public bool IsSupported => false;

    /// <inheritdoc/>
    public bool Reveal(string fullPath, bool isDirectory) => false;
}
