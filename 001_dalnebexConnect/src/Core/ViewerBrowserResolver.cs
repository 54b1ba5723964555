namespace dalnebex.Connect.Core;

using System;
using System.IO;
using System.Linq;

/// <summary>
/// Locates a browser for the managed viewer kiosk (no bundled runtime — the operator supplies
/// the binary). The configured path is tried first, then platform fallbacks. Linux declines snap
/// wrappers and stub scripts, so a supervised kiosk PID is never a store proxy.
///
/// Pure path resolution behind interfaces, so it is testable on both platforms. Diagnostics
/// distinguish "browser not found" from "found an unsupported wrapper", so the operator's
/// message names what was found.
/// </summary>
public static class ViewerBrowserResolver
{
    /// <summary>Resolves the Linux kiosk browser, skipping unusable wrappers.</summary>
    public static BrowserResolution ResolveLinux(string configured, IViewerBrowserFileSystem fs)
    {
        // A configured path is authoritative: its inspection result is returned as it is, even a
        // failure, and the built-in candidates are never tried.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return InspectLinux(configured, fs);
        }

        // Supported candidates, in order of preference.
        var candidates = new[] { ViewerBrowserConstants.LinuxCandidate1, ViewerBrowserConstants.LinuxCandidate2, ViewerBrowserConstants.LinuxCandidate3 };
        foreach (var candidate in candidates)
        {
            var resolution = InspectLinux(candidate, fs);
            // The first candidate that yields a path wins, and the failures of earlier candidates
            // are dropped.
            if (resolution.Path != null)
            {
                return resolution;
            }
        }

        // No supported browser found. Distinguish an unsupported wrapper from a missing
        // browser, so the operator gets a message they can act on.
        foreach (var alternative in new[] { ViewerBrowserConstants.LinuxCandidate4, ViewerBrowserConstants.LinuxCandidate5 })
        {
            // Alternatives are inspected only for diagnostics. Even one that resolves to a native
            // binary is never returned; only an unsupported-wrapper result changes the failure
            // reported.
            var alternativeResolution = InspectLinux(alternative, fs);
            if (alternativeResolution.Failure == ViewerBrowserConstants.UnsupportedWrapperFailure)
            {
                return new BrowserResolution(null, ViewerBrowserConstants.UnsupportedWrapperFailure);
            }
        }

        return new BrowserResolution(null, ViewerBrowserConstants.NoBrowserFailure);
    }

    /// <summary>Inspects one Linux candidate path → a resolved target or a specific failure.</summary>
    private static BrowserResolution InspectLinux(string path, IViewerBrowserFileSystem fs)
    {
        if (!fs.Exists(path))
        {
            return new BrowserResolution(null, ViewerBrowserConstants.NoBrowserFailure);
        }

        // Later checks run on the resolved target, not the link, so a symlink that points into a
        // snap path is still declined.
        var realPath = fs.RealPath(path);
        if (realPath == null)
        {
            // A dangling symlink (or one that cannot be resolved) — no invokable binary.
            return new BrowserResolution(null, ViewerBrowserConstants.NoBrowserFailure);
        }

        if (realPath.StartsWith(ViewerBrowserConstants.SnapStorePrefix, StringComparison.Ordinal)
            || Path.GetFileName(realPath) == ViewerBrowserConstants.SnapExecName)
        {
            return new BrowserResolution(null, ViewerBrowserConstants.UnsupportedWrapperFailure);
        }

        // Only the first 4096 bytes are read, enough for a shebang line and the script text near
        // it. An unreadable file is reported as no browser found.
        var head = fs.ReadHead(realPath, 4096);
        if (head == null)
        {
            return new BrowserResolution(null, ViewerBrowserConstants.NoBrowserFailure);
        }

        // Firefox wrapper markers in the script turn the failure into an unsupported wrapper. Any
        // other script is reported as a script wrapper.
        if (head.StartsWith(ViewerBrowserConstants.ScriptShebangPrefix, StringComparison.Ordinal))
        {
            // A script is a stub, not the browser runtime itself, so it is declined.
            return new BrowserResolution(
                null,
                head.Contains(ViewerBrowserConstants.FirefoxTransitionalSubstring, StringComparison.Ordinal)
                || head.Contains(ViewerBrowserConstants.FirefoxSnapSubstring, StringComparison.Ordinal)
                    ? ViewerBrowserConstants.UnsupportedWrapperFailure
                    : ViewerBrowserConstants.ScriptWrapperFailure);
        }

        // A native binary is directly invokable.
        return new BrowserResolution(realPath, null);
    }

    /// <summary>Resolves the Windows kiosk browser (existing + LocalAppData fallbacks).</summary>
    public static BrowserResolution ResolveWindows(string configured, Func<string, bool> fileExists)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A missing configured path does not fall back to the candidates. A found path is
            // returned as an absolute path.
            return !fileExists(configured) ? new BrowserResolution(null, ViewerBrowserConstants.NoBrowserFailure) : new BrowserResolution(Path.GetFullPath(configured), null);
        }

        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ViewerBrowserConstants.WinPrimaryVendorDir, ViewerBrowserConstants.WinPrimaryBrowserDir, ViewerBrowserConstants.WinApplicationDir, ViewerBrowserConstants.WinPrimaryExe),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ViewerBrowserConstants.WinGoogleDir, ViewerBrowserConstants.WinChromeDir, ViewerBrowserConstants.WinApplicationDir, ViewerBrowserConstants.WinChromeExe),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ViewerBrowserConstants.WinGoogleDir, ViewerBrowserConstants.WinChromeDir, ViewerBrowserConstants.WinApplicationDir, ViewerBrowserConstants.WinChromeExe),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ViewerBrowserConstants.WinGoogleDir, ViewerBrowserConstants.WinChromeDir, ViewerBrowserConstants.WinApplicationDir, ViewerBrowserConstants.WinChromeExe),
        };
        // Array order is the order of preference, and the first existing path wins.
        var found = candidates.FirstOrDefault(fileExists);
        return found == null
            ? new BrowserResolution(null, ViewerBrowserConstants.NoBrowserFailure)
            : new BrowserResolution(found, null);
    }
}
