using System.Text;

namespace dalnebex.Connect.Core;

/// <summary>Names and folders of projects: name validation, per-project data folders and file-name slugs.</summary>
public static class ProjectPaths
{
    /// <summary>Returns the trimmed project name, or throws when it could leave its folder or is not a plain name.</summary>
    public static string ValidateProjectName(string name)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        // The character set alone would allow "." and "..", so they are rejected by name. Combined
        // with a root they would name that same folder or its parent.
        if (trimmed.Length == 0 || trimmed.Length > 64 || trimmed is "." or ".."
            || trimmed.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.')))
            throw new ArgumentException("Project name must be 1-64 characters of letters, digits, '-', '_' or '.'.", nameof(name));
        return trimmed;
    }

    /// <summary>The data folder of <paramref name="project"/> below <paramref name="root"/>.</summary>
    public static string ResolveProjectDataDir(string root, string project) =>
        Path.Combine(root, ValidateProjectName(project));

    /// <summary>
    /// A file-name-safe form of <paramref name="value"/>: runs of other characters become one '-',
    /// lower-cased when <paramref name="lowerCase"/>; <paramref name="fallback"/> when nothing is left.
    /// </summary>
    public static string Slug(string? value, string fallback, bool lowerCase)
    {
        var builder = new StringBuilder();
        foreach (var c in value ?? string.Empty)
        {
            // '-' is not in the kept set, so an input '-' also acts as a separator. "a--b" and "a
            // b" both become "a-b".
            if (char.IsAsciiLetterOrDigit(c) || c is '_' or '.')
                builder.Append(lowerCase ? char.ToLowerInvariant(c) : c);
            else if (builder.Length > 0 && builder[^1] != '-')
                builder.Append('-');
        }
        // Trimming drops a trailing separator and any leading dots. For example, "..My Project!"
        // becomes "..My-Project-" and then "My-Project".
        var slug = builder.ToString().Trim('-', '.');
        return slug.Length == 0 ? fallback : slug;
    }
}
