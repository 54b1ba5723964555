/*
 * Answers a signal query with one JSON string. The query is trimmed and length-checked, and
 * configured signals from interfaces and MQTT topics are scored against it. The top ten matches
 * get their live value from SignalStore. The query, extended by the best match's comment, is then
 * embedded, and up to four nearest index chunks are quoted. Invalid input produces an error object
 * instead of an exception, and embedding failures leave the documentation list empty while the
 * signal part still answers.
 */
using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Diagnosis;

public partial interface ISignalDocumentationService
{
    /// <summary>Name under which agents see the lookup tool.</summary>
    string ToolName => SignalDocumentationService.AgentToolName;

    /// <summary>Description of the lookup tool for the model.</summary>
    string Description => SignalDocumentationService.AgentToolDescription;
}

/// <summary>
/// Signal documentation search shared by the diagnosis chat, the agents and the MCP tool:
/// matches the request against the configured signals (name, PLC address, comment), adds the
/// live value and type from the <see cref="SignalStore"/>, and quotes the documentation
/// passages nearest to the signal (vector search over the indexed manuals). Read-only.
/// </summary>
public sealed class SignalDocumentationService : ISignalDocumentationService
{
    public const string AgentToolName = "signal_docs_lookup";

    public const string AgentToolDescription =
        "Looks up one PLC symbol/address or signal key: its configuration (interface, address, type, comment), live value and the matching passages of the indexed documentation.";

    /// <summary>
    /// These limits bound the answer size: at most 10 signals, at most 4 passages of at most 800
    /// characters each, and queries of at most 200 characters.
    /// </summary>
    private const int MaxSignals = 10;
    private const int MaxPassages = 4;
    private const int MaxPassageChars = 800;
    private const int MaxRequestChars = 200;

    /// <summary>
    /// Web defaults produce camelCase keys but still write nulls, so an unregistered signal gets
    /// "value": null next to "live": false.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly SignalStore _signals;
    private readonly ConfigStore _config;
    private readonly VectorIndex _index;
    private readonly IEmbeddingProvider _embeddings;

    public SignalDocumentationService(SignalStore signals, ConfigStore config, VectorIndex index, IEmbeddingProvider embeddings)
    {
        _signals = signals;
        _config = config;
        _index = index;
        _embeddings = embeddings;
    }

    public async Task<string> SearchAsync(string requested, CancellationToken ct)
    {
        // A null query counts as empty, so null, blanks and anything over 200 characters after
        // trimming are all rejected.
        var query = (requested ?? string.Empty).Trim();
        if (query.Length == 0 || query.Length > MaxRequestChars)
        {
            // This produces the same text as the tool provider's invalid_arguments result.
            return JsonSerializer.Serialize(new { error = "invalid_arguments" }, JsonOptions);
        }

        // FindSignals returns matches best first, so Take keeps the highest scores.
        var matches = FindSignals(query).Take(MaxSignals).ToList();
        var passages = await FindPassagesAsync(query, matches, ct).ConfigureAwait(false);
        // The type prefers Type and falls back to DataType when Type is empty; the value is read
        // only for names registered in the store.
        return JsonSerializer.Serialize(new
        {
            query,
            signals = matches.Select(match => new
            {
                name = match.Signal.Name,
                interfaceId = match.Interface.Id,
                interfaceName = match.Interface.Name,
                address = match.Signal.ProtocolAddress,
                type = string.IsNullOrEmpty(match.Signal.Type) ? match.Signal.DataType : match.Signal.Type,
                comment = match.Signal.Comment,
                live = _signals.IsRegistered(match.Signal.Name),
                value = _signals.IsRegistered(match.Signal.Name) ? _signals.Get(match.Signal.Name) : null,
            }),
            documentation = passages,
        }, JsonOptions);
    }

    private IEnumerable<(InterfaceConfig Interface, SignalConfig Signal, int Score)> FindSignals(string query)
    {
        // A missing config, interface list, signal list or topic list is treated as empty.
        var interfaces = _config.Config?.Interfaces ?? new List<InterfaceConfig>();
        var found = new List<(InterfaceConfig, SignalConfig, int)>();
        foreach (var item in interfaces)
        {
            // Signals directly on an interface and signals under its MQTT topics are scored alike;
            // a name configured under two interfaces yields two matches.
            var signals = (item.Signals ?? new List<SignalConfig>())
                .Concat((item.Topics ?? new List<MqttTopicConfig>()).SelectMany(static topic => topic.Signals ?? new List<SignalConfig>()));
            foreach (var signal in signals)
            {
                var score = Score(signal, query);
                if (score > 0)
                {
                    found.Add((item, signal, score));
                }
            }
        }

        // Ties on score are ordered by ordinal name, so equal matches come back in a stable order.
        return found.OrderByDescending(static match => match.Item3).ThenBy(static match => match.Item2.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Scores 3 for a case-insensitive exact name or address match, 2 for a substring of either, 1
    /// for a substring of the comment, and 0 to exclude. For example, query "M10" against name
    /// "M100" scores 2.
    /// </summary>
    private static int Score(SignalConfig signal, string query)
    {
        if (string.Equals(signal.Name, query, StringComparison.OrdinalIgnoreCase)
            || string.Equals(signal.ProtocolAddress, query, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (signal.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (signal.ProtocolAddress ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return (signal.Comment ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    private async Task<IReadOnlyList<object>> FindPassagesAsync(
        string query,
        IReadOnlyList<(InterfaceConfig Interface, SignalConfig Signal, int Score)> matches,
        CancellationToken ct)
    {
        // With an empty index the embedding call is skipped altogether.
        if (_index.ChunkCount == 0)
        {
            return Array.Empty<object>();
        }

        // The comment of the best match says more than a bare address.
        var text = matches.Count > 0 && !string.IsNullOrWhiteSpace(matches[0].Signal.Comment)
            ? query + " " + matches[0].Signal.Comment
            : query;
        try
        {
            // One text is embedded; an empty result or an empty vector yields no passages.
            var vectors = await _embeddings.EmbedAsync(new[] { text }, ct).ConfigureAwait(false);
            if (vectors.Length == 0 || vectors[0].Length == 0)
            {
                return Array.Empty<object>();
            }

            // Searches without a document filter. Scores are rounded to three decimals, and longer
            // chunk texts are cut to 800 characters with " ..." appended.
            return _index.Search(vectors[0], MaxPassages)
                .Select(static hit => (object)new
                {
                    source = hit.Chunk.SourceFile,
                    title = hit.Chunk.Title,
                    page = hit.Chunk.Page,
                    score = Math.Round(hit.Score, 3),
                    text = hit.Chunk.Text.Length > MaxPassageChars ? hit.Chunk.Text[..MaxPassageChars] + " ..." : hit.Chunk.Text,
                })
                .ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TimeoutException)
        {
            // Without embeddings the configuration part still answers.
            return Array.Empty<object>();
        }
    }
}
