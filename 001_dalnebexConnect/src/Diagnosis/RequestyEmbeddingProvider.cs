/*
 * Turns a list of texts into embedding vectors by posting them as one JSON batch to the configured
 * base URL's /embeddings endpoint with a bearer key. The send loop cuts each text to a character
 * cap. It halves that cap when a 400 comes back while some text still exceeds half of it, and
 * waits and resends on 429 or 5xx, within six attempts. The reply's data array is then mapped back
 * to input positions, and any position left without a vector fails the call.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Diagnosis;

// Opt-in online embeddings via Requesty / OpenAI-compatible API.
public sealed class RequestyEmbeddingProvider : IEmbeddingProvider
{
    // Hard cap on input length: an oversized item rejects the whole batch with 400.
    private const int MaxCharsPerInput = 16000;
    private const int MaxEmbeddingAttempts = 6; // 429/5xx retry budget (Requesty can spike briefly)

    private readonly HttpClient _http;
    private readonly DiagnosisOptions _options;
    private readonly ILogger<RequestyEmbeddingProvider>? _logger;
    /// <summary>
    /// Interlocked.Exchange sets this to 1 on first use, so the notice logs once per instance even
    /// under concurrent calls.
    /// </summary>
    private int _cloudNoticeLogged;

    public RequestyEmbeddingProvider(HttpClient http, DiagnosisOptions options, ILogger<RequestyEmbeddingProvider>? logger = null)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    public async Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, CancellationToken ct = default)
    {
        // Empty input returns at once, before the key check or any request.
        if (texts.Count == 0) return [];
        if (string.IsNullOrEmpty(_options.RequestyApiKey))
            throw new InvalidOperationException("Requesty API key missing — set DiagnosisOptions.RequestyApiKey or env DALNEBEX_CONNECT_REQUESTY_API_KEY.");
        if (Interlocked.Exchange(ref _cloudNoticeLogged, 1) == 0)
            _logger?.LogWarning("Requesty embeddings active (opt-in) — document chunks are sent to {BaseUrl}.", _options.RequestyBaseUrl);

        int charCap = MaxCharsPerInput;
        string json;
        for (int attempt = 1; ; attempt++)
        {
            // Rebuilt each attempt so a halved cap takes effect; a 20000-char text goes out as
            // 16000, then 8000, then 4000 chars.
            string[] batch = [.. texts.Select(t => t.Length > charCap ? t[..charCap] : t)];
            var body = JsonSerializer.Serialize(new { model = _options.EmbeddingModel, input = batch });
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.RequestyBaseUrl + "/embeddings");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _options.RequestyApiKey);

            using var resp = await _http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                json = await resp.Content.ReadAsStringAsync(ct);
                break;
            }

            int status = (int)resp.StatusCode;

            // Oversized input → halve the input cap and retry.
            if (status == 400 && charCap > 1000 && attempt < MaxEmbeddingAttempts
                && texts.Any(t => t.Length > charCap / 2))
            {
                charCap /= 2;
                _logger?.LogWarning("Embeddings batch rejected (400, likely oversized input) — retrying with input cap {Cap} (attempt {Attempt}/{Max}).", charCap, attempt, MaxEmbeddingAttempts);
                continue;
            }

            bool retryable = status is 429 or 500 or 502 or 503 or 504;
            // Throws for non-retryable codes or a spent budget, so the loop ends only by break or
            // exception.
            if (!retryable || attempt >= MaxEmbeddingAttempts) resp.EnsureSuccessStatusCode();
            // Without a Retry-After delta the waits run 2, 4, 8, 16, then 30 seconds (2^attempt
            // capped at 30).
            var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt))); // exponential backoff
            _logger?.LogWarning("Embeddings HTTP {Status} (attempt {Attempt}/{Max}) — retrying in {Seconds:0.#}s.", status, attempt, MaxEmbeddingAttempts, wait.TotalSeconds);
            await Task.Delay(wait, ct);
        }

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Unexpected Requesty embeddings response: missing data array.");

        var result = new float[texts.Count][];
        int idx = 0;
        foreach (var item in data.EnumerateArray())
        {
            // Falls back to array position when the item has no numeric index; out-of-range
            // indices and items lacking an embedding array are skipped, leaving nulls.
            int i = item.TryGetProperty("index", out var ix) && ix.ValueKind == JsonValueKind.Number ? ix.GetInt32() : idx;
            idx++;
            if (i < 0 || i >= result.Length) continue;

            if (!item.TryGetProperty("embedding", out var emb) || emb.ValueKind != JsonValueKind.Array) continue;
            var vector = new float[emb.GetArrayLength()];
            int k = 0;
            foreach (var v in emb.EnumerateArray())
                vector[k++] = v.GetSingle();
            result[i] = vector;
        }

        // A short or misindexed response throws here rather than returning null vectors.
        for (int i = 0; i < result.Length; i++)
            if (result[i] is null)
                throw new InvalidOperationException($"Requesty embeddings response missing index {i} / {texts.Count}.");

        return result;
    }
}
