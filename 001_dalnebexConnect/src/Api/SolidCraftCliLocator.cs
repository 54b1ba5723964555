/*
 * Tries the configured executable's folder first, then each install folder, and returns the first
 * path fileExists accepts, or null when none does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dalnebex.Connect.Protocols.SolidCraft;

namespace dalnebex.Connect.Api;

// Locates solidcraft-cli: next to the configured executable first, then in the
// install folders given by SolidCraftAppLauncher.InstallFolders.
internal static class SolidCraftCliLocator
{
    internal const string CliFileName = "solidcraft-cli.exe";

    // fileExists, localAppData and programFiles are test seams.
    internal static string? Find(
        string? configuredExePath,
        Func<string, bool>? fileExists = null,
        string? localAppData = null,
        string? programFiles = null)
    {
        // Only null arguments take the real defaults; an empty string passed in is used as given.
        fileExists ??= File.Exists;
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        programFiles ??= Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Candidates is lazy, so probing stops at the first hit and later paths are never built.
        foreach (var candidate in Candidates(configuredExePath, localAppData, programFiles))
            if (fileExists(candidate))
                return candidate;
        return null;
    }

    private static IEnumerable<string> Candidates(string? configuredExePath, string localAppData, string programFiles)
    {
        if (!string.IsNullOrWhiteSpace(configuredExePath))
        {
            var directory = Path.GetDirectoryName(configuredExePath);
            // A bare name such as app.exe gives an empty directory, so no sibling candidate is
            // added.
            if (directory is { Length: > 0 })
                yield return Path.Combine(directory, CliFileName);
        }

        foreach (var folder in SolidCraftAppLauncher.InstallFolders(localAppData, programFiles))
            yield return Path.Combine(folder, CliFileName);
    }
}
