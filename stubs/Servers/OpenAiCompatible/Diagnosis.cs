// Stand-in for the diagnosis answers of an OpenAI-compatible chat service (Requesty as the gateway's cloud diagnosis
// provider uses it): a reply rule for OpenAiCompatibleStandIn.Responders that answers from the retrieved context.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dalnebex.Stubs.Servers.OpenAiCompatible;

/// <summary>Diagnosis replies computed from the request. A diagnosis request asks (system text) for a JSON object with
/// "cause", "remedy" and "sources", and its user text holds the query and the numbered excerpts, each headed
/// <c>[Source N] Document: title[, page: P]</c>. The excerpt sharing most words with the query is the answer: its
/// sentence naming a cause (else the one closest to the query) is the cause, its sentence with a remedy word is the
/// remedy, and its title and page are the one source. No excerpt sharing a word: "Not found in the documentation."</summary>
public static class DiagnosisResponder
{
    private static readonly Regex Word = new(@"\w{3,}", RegexOptions.Compiled);
    private static readonly Regex Header = new(@"^\[Source (\d+)\] Document: (.*?)(?:, page: (\d+))?\r?$", RegexOptions.Multiline);

    public static ChatReply? Reply(ChatRequest request)
    {
        var system = request.SystemText ?? "";
        var user = request.LastUser ?? "";
        if (!system.Contains("\"cause\"") || !system.Contains("\"remedy\"") || !Header.IsMatch(user))
            return null;
        var headers = Header.Matches(user);
        var query = Words(user[..headers[0].Index]);
        (int Score, string Title, int? Page, string Text)? best = null;
        for (var i = 0; i < headers.Count; i++)
        {
            var end = i + 1 < headers.Count ? headers[i + 1].Index : user.Length;
            var text = user[(headers[i].Index + headers[i].Length)..end].Trim();
            var score = query.Intersect(Words(text)).Count();
            // A model-backed chat service writes its own reply, but here the same request always
            // picks the same excerpt and sentences, and on a tied score the earliest excerpt wins.
            if (score > 0 && (best is null || score > best.Value.Score))
                best = (score, headers[i].Groups[2].Value.Trim(), headers[i].Groups[3].Success ? int.Parse(headers[i].Groups[3].Value) : null, text);
        }
        var answer = new JsonObject();
        if (best is not { } hit)
        {
            answer["cause"] = "";
            answer["remedy"] = "Not found in the documentation.";
            answer["sources"] = new JsonArray();
        }
        else
        {
            var sentences = Regex.Split(Regex.Replace(hit.Text, @"\s+", " "), @"(?<=[.!?])\s+").Where(s => s.Length > 0).ToList();
            var cause = sentences.FirstOrDefault(s => Regex.IsMatch(s, @"\bcause", RegexOptions.IgnoreCase))
                        ?? sentences.OrderByDescending(s => query.Intersect(Words(s)).Count()).First();
            var remedy = sentences.FirstOrDefault(s => s != cause && Regex.IsMatch(s, @"\b(remedy|fix|replace|clean|check|reset)", RegexOptions.IgnoreCase))
                         ?? $"See {hit.Title}" + (hit.Page is { } p ? $" page {p}." : ".");
            answer["cause"] = cause;
            answer["remedy"] = remedy;
            answer["sources"] = new JsonArray(new JsonObject { ["title"] = hit.Title, ["page"] = hit.Page });
        }
        return new ChatReply(answer.ToJsonString());
    }

    private static HashSet<string> Words(string text) =>
        Word.Matches(text.ToLowerInvariant()).Select(m => m.Value).ToHashSet();
}
