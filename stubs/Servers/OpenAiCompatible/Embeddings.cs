// Stand-in for an OpenAI-compatible embeddings service: deterministic vectors computed from the text.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dalnebex.Stubs.Servers.OpenAiCompatible;

/// <summary>Hashed bag of words: each lower-cased word adds ±1 at the position its FNV-1a hash picks; the vector is
/// scaled to unit length (an input without words gives the zero vector). Texts sharing words are close in cosine.</summary>
public static class Embeddings
{
    private static readonly Regex Word = new(@"\w+", RegexOptions.Compiled);

    public static float[] Vector(string text, int dimensions)
    {
        var vector = new double[dimensions];
        foreach (Match word in Word.Matches(text.ToLowerInvariant()))
        {
            var hash = 14695981039346656037UL;
            foreach (var ch in word.Value)
            {
                hash ^= ch;
                hash *= 1099511628211UL;
            }
            vector[(int)(hash % (ulong)dimensions)] += (hash >> 63) == 0 ? 1 : -1;
        }
        var norm = Math.Sqrt(vector.Sum(v => v * v));
        return vector.Select(v => norm == 0 ? 0f : (float)(v / norm)).ToArray();
    }

    /// <summary>"input" as one string or an array of strings.</summary>
    public static bool TryParseInputs(JsonObject body, out List<string> inputs, out string error)
    {
        inputs = new List<string>();
        error = "";
        if (body["model"] is null)
        {
            error = "model is required";
            return false;
        }
        switch (body["input"])
        {
            case JsonValue single when single.TryGetValue<string>(out var text):
                inputs.Add(text);
                return true;
            case JsonArray many when many.Count > 0 && many.All(n => n is JsonValue v && v.TryGetValue<string>(out _)):
                inputs.AddRange(many.Select(n => n!.GetValue<string>()));
                return true;
            default:
                error = "input must be a string or a non-empty array of strings";
                return false;
        }
    }
}
