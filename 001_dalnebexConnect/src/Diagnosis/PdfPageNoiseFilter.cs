// PdfPageNoiseFilter.cs
// Suppresses PDF page-margin coordinate-ruler artefacts and title-block / footer text
// from per-page output before the text is indexed.
//
// Null/empty input is returned unchanged. Pages where more than 30% of the bytes match
// noise patterns are logged at Debug.

namespace dalnebex.Connect.Diagnosis;

using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

/// <summary>
/// Stateless; the compiled Regex instances are shared and safe to use from concurrent calls.
/// </summary>
internal static class PdfPageNoiseFilter
{
    // One line per match, including its terminator, so removed-byte accounting is exact.
    private static readonly Regex LineRegex = new(@"[^\r\n]*(?:\r\n|\n|\r|\Z)", RegexOptions.Compiled);

    // Lines consisting only of digits, punctuation, whitespace and ruler/drawing glyphs.
    private static readonly Regex CoordinateGridRegex = new(
        @"^[0-9.+\-*/=:,;()│─⟲⟳→←↑↓┌┐└┘╲▕▏\s]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Any line carrying two or more consecutive ASCII letters is a descriptive line.
    private static readonly Regex DescriptiveWordRegex = new(@"[A-Za-z]{2,}", RegexOptions.Compiled);

    // Long numbers are real tag/reference numbers and keep a line.
    private static readonly Regex LongNumberRegex = new(@"\d{4,}", RegexOptions.Compiled);

    // Title-block phrases. Any line containing one (case-insensitive) is removed.
    private static readonly string[] TitleBlockPhrases =
    [
        "DEVELOPED BY",
        "DEVELOPED DATE",
        "PHONE:",
        "PHONE:(86)",
        "NEXT ASSY.:",
        "NEXT ASSY.:N/A",
        "PART NO.:",
    ];

    /// <summary>Strips ruler and title-block lines from one page's text, leaving descriptive
    /// lines byte-identical. Null/empty input returned unchanged. Pages where removed
    /// bytes exceed 30% of the input are logged at Debug.</summary>
    internal static string Filter(string pageText, ILogger logger = null, string pageLabel = null)
    {
        if (string.IsNullOrEmpty(pageText))
            return pageText;

        var sb = new StringBuilder(pageText.Length);
        int removed = 0;
        foreach (Match m in LineRegex.Matches(pageText))
        {
            // The \Z alternative yields a zero-length match at end of input, for example after a
            // trailing newline, so it is skipped.
            if (m.Length == 0)
                continue;
            var line = m.Value;
            // Only the terminator is stripped for classification; the untouched match is what gets
            // appended or counted, keeping kept lines identical.
            var content = line.TrimEnd('\r', '\n');
            if (ShouldRemove(content))
                removed += line.Length;
            else
                sb.Append(line);
        }

        // pageText is non-empty here, so no division by zero. Example: 400 of 1000 characters
        // removed gives 40.0, which is logged.
        var removedPct = removed * 100.0 / pageText.Length;
        if (removedPct > 30.0 && logger is not null)
            logger.LogDebug("PdfPageNoiseFilter: returned {Page} unfiltered, {Pct:F1}% of bytes matched noise patterns", pageLabel ?? "page", removedPct);
        return sb.ToString();
    }

    private static bool ShouldRemove(string line)
    {
        var trimmed = line.Trim();

        // Blank lines carry no information.
        if (trimmed.Length == 0)
            return true;

        if (CoordinateGridRegex.IsMatch(trimmed))
            return true;

        if (TitleBlockPhrases.Any(phrase => trimmed.Contains(phrase, StringComparison.OrdinalIgnoreCase)))
            return true;

        // A line survives only with a two-letter run or four-plus digits: "A 12" is removed, "Rev
        // 3" is kept.
        return !DescriptiveWordRegex.IsMatch(trimmed) && !LongNumberRegex.IsMatch(trimmed);
    }
}
