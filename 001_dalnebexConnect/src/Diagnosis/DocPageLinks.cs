/*
 * Turns documentation source paths into page links: ForSourceFile sends Markdown sources through
 * TryBuildUrl, which normalizes the path to a slug and returns a link only when KnownPages holds
 * that slug, while other files get a docs-relative path instead.
 */
namespace dalnebex.Connect.Diagnosis;

/// <summary>
///     Maps documentation source files to public documentation page links.
/// </summary>
internal static class DocPageLinks
{
    internal const string DocBaseUrl = "https://docs.example/doc/web/";

    private const string DocSourcePrefix = "docs/";
    private const string IndexPage = "index";
    private const string IndexSuffix = "/index";

    /// <summary>Known documentation page slugs; the empty slug is the documentation root.</summary>
    internal static readonly IReadOnlySet<string> KnownPages = new HashSet<string>(StringComparer.Ordinal)
    {
        string.Empty
    };

    internal static bool IsDocPageSource(string sourceFile)
    {
        return sourceFile.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ||
               sourceFile.EndsWith(".mdx", StringComparison.OrdinalIgnoreCase);
    }

    internal static string? TryBuildUrl(string sourceFile)
    {
        if (string.IsNullOrWhiteSpace(sourceFile) || !IsDocPageSource(sourceFile))
        {
            return null;
        }

        // Trims the path, turns backslashes into slashes and drops leading slashes, so
        // "\docs\index.md" becomes "docs/index.md" before the prefix check.
        string slug = sourceFile.Trim().Replace('\\', '/').TrimStart('/');
        if (slug.StartsWith(DocSourcePrefix, StringComparison.OrdinalIgnoreCase))
        {
            slug = slug[DocSourcePrefix.Length..];
        }

        // IsDocPageSource guarantees a .md or .mdx ending, so a dot is always found and only the
        // extension is cut; "docs/guide/index.md" reaches "guide/index" here, then "guide".
        slug = slug.Substring(0, slug.LastIndexOf('.'));
        if (slug.Equals(IndexPage, StringComparison.OrdinalIgnoreCase))
        {
            slug = string.Empty;
        }
        else if (slug.EndsWith(IndexSuffix, StringComparison.OrdinalIgnoreCase))
        {
            slug = slug[..^IndexSuffix.Length];
        }

        // KnownPages holds only the empty slug, so only a root index source yields a link; "guide"
        // returns null.
        if (!KnownPages.Contains(slug))
        {
            return null;
        }

        return slug.Length != 0 ? DocBaseUrl + slug + "/" : DocBaseUrl;
    }

    internal static string? ForSourceFile(string sourceFile)
    {
        if (!IsDocPageSource(sourceFile))
        {
            // Non-Markdown names are not checked at all, while Markdown sources may still return
            // null.
            return DocSourcePrefix + sourceFile;
        }

        return TryBuildUrl(sourceFile);
    }
}
