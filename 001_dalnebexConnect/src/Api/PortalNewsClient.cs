/*
 * Downloads a JSON news feed over an injected HttpClient and turns it into a capped, de-duplicated
 * list of validated items. GetConnectNewsAsync checks the envelope's contract number and items
 * array, then hands each array element to TryParseItem. TryParseItem pulls every field through
 * small Try* helpers, each of which checks presence, JSON kind and length. One invalid item
 * rejects the whole feed, while duplicate and overflow items are just dropped. No state is kept
 * between calls beyond the injected client and logger.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Api;

/// <summary>News item returned by the dalnebex Portal public news endpoint.</summary>
public sealed record NewsItem(
    string Id,
    string Title,
    string Body,
    string? Link,
    string ValidFrom,
    string? ValidTo,
    string UpdatedAt);

/// <summary>Versioned public news response from the dalnebex Portal.</summary>
public sealed record NewsEnvelope(int Contract, IReadOnlyList<NewsItem> Items);

/// <summary>
/// Fetches the public dalnebex Portal news for the embedded Connect WebView.
///
/// The endpoint is intentionally anonymous: Connect already presents the bundled
/// WebView content as public/non-sensitive and the endpoint carries no secrets.
/// Every failure path collapses to an empty result so the Connect toolbar can fall
/// back to its bundled demo links without either side leaking an internal string.
/// </summary>
public sealed class PortalNewsClient
{
    /// <summary>
    /// Responses whose contract field is not exactly this number are treated as an unknown shape
    /// and yield an empty list.
    /// </summary>
    private const int ContractVersion = 1;
    /// <summary>
    /// The cap counts admitted items only, and later elements are still parsed, so a malformed item
    /// past the cap still empties the feed.
    /// </summary>
    private const int MaxItems = 20;

    private readonly HttpClient httpClient;
    private readonly ILogger<PortalNewsClient> logger;

    public PortalNewsClient(HttpClient httpClient, ILogger<PortalNewsClient> logger)
    {
        this.httpClient = httpClient;
        this.logger = logger;
    }

    public async Task<IReadOnlyList<NewsItem>> GetConnectNewsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The relative path resolves against the client's BaseAddress. ResponseHeadersRead
            // lets the status be checked before the body is streamed into the parser.
            using var response = await httpClient.GetAsync("/api/v1/services/connect/news", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<NewsItem>();
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var root = document.RootElement;
            // Conditions short-circuit in order. For example, a contract of 1.5 fails TryGetInt32
            // and a contract of 2 fails the equality, so both return an empty list.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("contract", out var contract)
                || contract.ValueKind != JsonValueKind.Number
                || !contract.TryGetInt32(out var contractValue)
                || contractValue != ContractVersion
                || !root.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<NewsItem>();
            }

            var result = new List<NewsItem>();
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in items.EnumerateArray())
            {
                // A bad element fails the whole feed rather than being skipped, so callers never
                // see a partial list built from a feed that did not validate.
                if (!TryParseItem(element, out var item))
                {
                    return Array.Empty<NewsItem>();
                }

                // seenIds.Add runs before the cap test, so ids are still recorded after the cap.
                // For example, 25 unique valid items return the first 20, and a repeated id keeps
                // its earlier item.
                if (!seenIds.Add(item.Id) || result.Count >= MaxItems)
                {
                    // Duplicate ids keep the first item already admitted; extra
                    // items beyond the cap are ignored without failing the feed.
                    continue;
                }

                result.Add(item);
            }

            return result;
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            || exception is TaskCanceledException
            || exception is OperationCanceledException
            || exception is JsonException
            || exception is NotSupportedException)
        {
            logger.LogDebug(exception, "Portal news fetch failed; the Connect toolbar falls back to bundled demo links");
            return Array.Empty<NewsItem>();
        }
    }

    private static bool TryParseItem(JsonElement element, out NewsItem item)
    {
        // The null! only satisfies the out parameter; callers read item only when true is
        // returned.
        item = null!;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Evaluation stops at the first failing field. Id and title must be non-empty, body may be
        // empty but must be present, and link and validTo may be JSON null but must exist as keys.
        if (!TryRequiredString(element, "id", 64, out var id)
            || !TryRequiredString(element, "title", 200, out var title)
            || !TryString(element, "body", 8192, out var body)
            || !TryNullableString(element, "link", 500, out var link)
            || !TryUtcTimestamp(element, "validFrom", nullable: false, out var validFrom)
            || !TryUtcTimestamp(element, "validTo", nullable: true, out var validTo)
            || !TryUtcTimestamp(element, "updatedAt", nullable: false, out var updatedAt))
        {
            return false;
        }

        if (link is not null)
        {
            // Relative links and schemes other than http or https, such as javascript: or file:,
            // reject the item.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var absolute) || (absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps))
            {
                return false;
            }
        }

        // The null-forgiving operators rely on the helpers returning true only with a non-null
        // string for body, validFrom and updatedAt.
        item = new NewsItem(id, title, body!, link, validFrom!, validTo, updatedAt!);
        return true;
    }

    private static bool TryRequiredString(JsonElement element, string propertyName, int maxLength, out string value)
    {
        value = string.Empty;
        // An empty string counts as failure, and value is assigned only after text has passed.
        return TryString(element, propertyName, maxLength, out var text)
            && !string.IsNullOrEmpty(text)
            && (value = text!).Length > 0;
    }

    private static bool TryString(JsonElement element, string propertyName, int maxLength, out string? value)
    {
        value = null;
        // Length is measured in UTF-16 code units via string.Length.
        return element.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
            && (value = property.GetString()) is not null
            && value.Length <= maxLength;
    }

    private static bool TryNullableString(JsonElement element, string propertyName, int maxLength, out string? value)
    {
        value = null;
        // A missing key fails even though an explicit null is accepted.
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        return property.ValueKind == JsonValueKind.String
            && (value = property.GetString()) is not null
            && value.Length <= maxLength;
    }

    private static bool TryUtcTimestamp(JsonElement element, string propertyName, bool nullable, out string? value)
    {
        value = null;
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        if (nullable && property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = property.GetString();
        // The trailing Z rejects offsets like +02:00 even though they would parse. The parsed
        // result is discarded and the original text is returned unchanged.
        return value is not null
            && value.EndsWith('Z')
            && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _);
    }
}
