/*
 * Checks a project-relative reference in stages, cheapest first: blank text, then rooted, drive or
 * URL forms, then invalid characters, then full-path resolution and a prefix test against the
 * root. TryResolve calls Canonicalize so the root and the candidate are compared in the same
 * normalized form. Every failure leaves full empty and names the failing stage in the rejection.
 */
namespace dalnebex.Connect.Core;

/// <summary>
/// Project-relative references (manifest fields, profile refs): a reference must be a relative
/// path that stays inside the project root.
/// </summary>
public static class ProjectReference
{
    /// <summary>The absolute, normalized project root without a trailing separator.</summary>
    public static string Canonicalize(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var full = Path.GetFullPath(root);
        // Keeps the separator on a bare root such as "/" or "C:\", where trimming would leave an
        // empty string or the drive-relative "C:".
        return full.Length > Path.GetPathRoot(full)!.Length
            ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : full;
    }

    /// <summary>
    /// Resolves <paramref name="reference"/> against <paramref name="root"/>. Rejected: empty,
    /// rooted or drive-qualified, malformed (invalid characters), or escaping the root.
    /// </summary>
    public static bool TryResolve(string root, string reference, out string full, out ProjectReferenceRejection rejection)
    {
        full = string.Empty;
        if (string.IsNullOrWhiteSpace(reference))
        {
            rejection = ProjectReferenceRejection.Empty;
            return false;
        }

        var normalized = reference.Trim().Replace('\\', '/');
        // The check on character 1 refuses drive forms like "C:foo" on every OS, and "://" refuses
        // URLs.
        if (normalized.StartsWith('/') || Path.IsPathRooted(normalized)
            || (normalized.Length >= 2 && normalized[1] == ':') || normalized.Contains("://", StringComparison.Ordinal))
        {
            rejection = ProjectReferenceRejection.NotRelative;
            return false;
        }

        if (normalized.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || normalized.Contains('\0'))
        {
            rejection = ProjectReferenceRejection.Malformed;
            return false;
        }

        string canonicalRoot;
        string candidate;
        try
        {
            canonicalRoot = Canonicalize(root);
            // GetFullPath folds ".." segments, so "a/../../x" resolves outside the root and is
            // caught by the prefix test below.
            candidate = Path.GetFullPath(Path.Combine(canonicalRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            rejection = ProjectReferenceRejection.Malformed;
            return false;
        }

        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The added separator stops a sibling such as "/data/proj2" from matching the root
        // "/data/proj". It also means "." itself resolves to the root and is rejected as Escapes.
        var prefix = canonicalRoot.EndsWith(Path.DirectorySeparatorChar) ? canonicalRoot : canonicalRoot + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(prefix, comparison))
        {
            rejection = ProjectReferenceRejection.Escapes;
            return false;
        }

        full = candidate;
        rejection = ProjectReferenceRejection.None;
        return true;
    }
}
