using System.Text;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Splits the (noise-filtered) page texts of one PDF into retrievable chunks. Chunks never
/// cross a page, so every chunk cites exactly one page; long pages are cut at paragraph or
/// sentence borders into windows of about <see cref="TargetChars"/> characters with a small
/// overlap. Vectors are left empty; the ingestion embeds them afterwards.
/// </summary>
public static class PdfChunker
{
    /// <summary>
    /// FindBreak never cuts before TargetChars / 2 = 600 characters past the window start, so a cut
    /// window spans roughly 600 to 1200 characters before trimming.
    /// </summary>
    public const int TargetChars = 1200;
    public const int OverlapChars = 150;
    public const int MinChunkChars = 40;

    public static List<DocChunk> BuildChunks(string relativePath, string category, IReadOnlyList<string> pages)
    {
        var title = Path.GetFileNameWithoutExtension(relativePath.Replace('\\', '/'));
        var chunks = new List<DocChunk>();
        for (var i = 0; i < pages.Count; i++)
        {
            foreach (var text in SplitPage(Normalize(pages[i])))
            {
                chunks.Add(new DocChunk(relativePath, title, category, i + 1, text, Array.Empty<float>()));
            }
        }

        return chunks;
    }

    internal static IEnumerable<string> SplitPage(string text)
    {
        // A page shorter than 40 characters yields no chunk at all.
        if (text.Length < MinChunkChars)
        {
            yield break;
        }

        var start = 0;
        while (start < text.Length)
        {
            var remaining = text.Length - start;
            if (remaining <= TargetChars)
            {
                var tail = text[start..].Trim();
                if (tail.Length >= MinChunkChars)
                {
                    yield return tail;
                }

                yield break;
            }

            var end = FindBreak(text, start, start + TargetChars);
            var piece = text[start..end].Trim();
            if (piece.Length >= MinChunkChars)
            {
                yield return piece;
            }

            // The start + 1 floor makes every pass advance, even if a cut lands within
            // OverlapChars of start. Example: a cut at 1180 from start 0 resumes at 1030, then
            // moves forward to the next word start.
            start = Math.Max(end - OverlapChars, start + 1);
            // Resume at a word start so the overlap does not begin mid-word.
            while (start < end && !char.IsWhiteSpace(text[start - 1]))
            {
                start++;
            }
        }
    }

    private static int FindBreak(string text, int start, int limit)
    {
        var minimum = start + TargetChars / 2;
        // This searches backward from limit over limit - minimum characters. A blank line counts
        // only if it lies past minimum. The break goes after both newlines.
        var paragraph = text.LastIndexOf("\n\n", limit, limit - minimum, StringComparison.Ordinal);
        if (paragraph > minimum)
        {
            return paragraph + 2;
        }

        for (var i = limit - 1; i > minimum; i--)
        {
            // This path runs only when more than TargetChars characters remain, so limit <
            // text.Length and text[i + 1] stays in range.
            if (text[i] is '.' or '!' or '?' or '\n' && char.IsWhiteSpace(text[i + 1]))
            {
                return i + 1;
            }
        }

        var space = text.LastIndexOf(' ', limit - 1, limit - minimum);
        // With no usable border, the window is cut hard at limit, even mid-word.
        return space > minimum ? space + 1 : limit;
    }

    private static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        var blankLines = 0;
        // CRLF and lone CR become LF before splitting, so every line ending is handled the same
        // way.
        foreach (var rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Whitespace runs inside a line collapse to single spaces, and a line of only
            // whitespace becomes empty.
            var line = string.Join(' ', rawLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (line.Length == 0)
            {
                // A run of blank lines adds exactly one extra newline, giving the "\n\n" paragraph
                // border FindBreak looks for. Blank lines before any text add nothing.
                if (++blankLines == 1 && builder.Length > 0)
                {
                    builder.Append('\n');
                }

                continue;
            }

            blankLines = 0;
            builder.Append(line).Append('\n');
        }

        return builder.ToString().Trim();
    }
}
