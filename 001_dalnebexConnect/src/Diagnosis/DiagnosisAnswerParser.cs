using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Extracts the strict-JSON diagnosis envelope from a chat-completions answer and turns it
/// into a <see cref="DiagnoseResult"/> with sources resolved back to the indexed chunks.
/// </summary>
internal static class DiagnosisAnswerParser
{
    private const string NotFoundRemedy = "Not found in the documentation.";

    internal static DiagnoseResult Parse(
        string content,
        string model,
        IReadOnlyList<DocChunk> chunks,
        IReadOnlyList<string> toolTrace,
        ILogger? logger)
    {
        string cause = "", remedy = "";
        var cited = new List<(string Title, int? Page)>();
        bool envelopeDeclaredNoSources = false;

        var json = ExtractJsonObject(content);
        if (json is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("cause", out var c) && c.ValueKind == JsonValueKind.String)
                    cause = c.GetString() ?? "";
                if (root.TryGetProperty("remedy", out var r) && r.ValueKind == JsonValueKind.String)
                    remedy = r.GetString() ?? "";
                if (root.TryGetProperty("sources", out var s) && s.ValueKind == JsonValueKind.Array)
                {
                    // An explicitly empty array is remembered and suppresses the fall-back to
                    // every retrieved chunk below. A missing or non-array property does not
                    // suppress it.
                    envelopeDeclaredNoSources = s.GetArrayLength() == 0;
                    foreach (var item in s.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                            continue;
                        string title = item.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                            ? (t.GetString() ?? "").Trim()
                            : "";
                        // Pages that are not JSON integers fitting in Int32, such as 12.5 or "12",
                        // are dropped. The entry survives if it still has a title.
                        int? page = item.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number
                                    && p.TryGetInt32(out var pi) ? pi : null;
                        if (title.Length > 0 || page.HasValue)
                            cited.Add((title, page));
                    }
                }
            }
            catch (JsonException)
            {
                // Parsing fails before any property is read, so cause, remedy and citations stay
                // empty and no fall-back sources are added.
                logger?.LogWarning("DIAGNOSIS_PARSE_FAILED");
            }
        }

        var sources = new List<DiagnoseSource>();
        foreach (var (title, page) in cited)
        {
            // Titles match case-insensitively in either containment direction, so "Manual" matches
            // a chunk titled "Drive Manual". Pages must agree only when both sides have one. A
            // page-only citation takes the first chunk with that page, and citations that match
            // nothing are dropped.
            DocChunk? hit = chunks.FirstOrDefault(c =>
                (title.Length > 0 && (c.Title.Equals(title, StringComparison.OrdinalIgnoreCase)
                    || c.Title.Contains(title, StringComparison.OrdinalIgnoreCase)
                    || title.Contains(c.Title, StringComparison.OrdinalIgnoreCase))
                && (page is null || c.Page is null || c.Page == page))
                || (title.Length == 0 && page is not null && c.Page == page));
            if (hit is not null)
                AddSource(sources, hit);
        }

        // No usable citations (envelope had none, unparsable, or titles unresolvable): show the
        // retrieved chunks themselves when the model produced a real answer — they are by
        // construction the ones it was shown. A substantive remedy with an *absent* array is
        // internally incoherent, so it also falls back to every retrieved chunk; only a
        // deliberately-empty array (the model declared N/A) is trusted as-is.
        if (sources.Count == 0
            && !envelopeDeclaredNoSources
            && HasSubstantiveAnswer(cause, remedy))
        {
            foreach (DocChunk chunk in chunks)
                AddSource(sources, chunk);
        }

        return new DiagnoseResult(cause, remedy, sources, model, toolTrace);
    }

    /// <summary>
    /// The fixed not-found remedy alone does not count as an answer, so it never pulls in fall-back
    /// sources.
    /// </summary>
    private static bool HasSubstantiveAnswer(string cause, string remedy)
        => !string.IsNullOrWhiteSpace(cause)
           || (!string.IsNullOrWhiteSpace(remedy)
               && !string.Equals(remedy.Trim(), NotFoundRemedy, StringComparison.OrdinalIgnoreCase));

    /// <summary>Pulls the span from the first '{' to the last '}' out of the model text (tolerates fences / prose).</summary>
    internal static string? ExtractJsonObject(string content)
    {
        // "```json {"a":{}} ```" yields {"a":{}}. Two separate objects yield everything from the
        // first brace to the last, which then fails to parse.
        int first = content.IndexOf('{');
        int last = content.LastIndexOf('}');
        return first >= 0 && last > first ? content[first..(last + 1)] : null;
    }

    private static void AddSource(List<DiagnoseSource> sources, DocChunk chunk)
    {
        string? url = DocPageLinks.ForSourceFile(chunk.SourceFile);
        // Chunks without a link are never de-duplicated. Linked ones are kept once per URL and
        // page.
        if (url is not null
            && sources.Any(s => s.Url == url && s.Page == chunk.Page))
            return;

        const int maxExcerpt = 240;
        // A 500-character chunk becomes its first 240 characters plus "...", 243 in all.
        string excerpt = chunk.Text.Length > maxExcerpt ? chunk.Text[..maxExcerpt] + "..." : chunk.Text;
        sources.Add(new DiagnoseSource(chunk.Title, url, chunk.Page, excerpt));
    }
}
