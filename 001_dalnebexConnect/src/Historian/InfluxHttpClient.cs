/*
 * Sends three kinds of InfluxDB 2.x HTTP request: a health check, a line-protocol write and a Flux
 * query. Each builds its URL from the configured base URL and the URL-escaped org, adds a token
 * header when one is set, and turns a non-success response into an InfluxHttpException. The caller
 * supplies the HttpClient, and this class never disposes it. Each request and response is disposed
 * within its own call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Historian;

/// <summary>
/// Raw HTTP client for InfluxDB 2.x.
/// Token authentication is applied only by this transport boundary.
/// </summary>
public sealed class InfluxHttpClient : IInfluxHttpClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// Initializes the transport over an externally owned client.
    /// </summary>
    public InfluxHttpClient(HttpClient http)
    {
        _http = http;
    }

    /// <inheritdoc />
    public async Task PingAsync(InfluxDbConfig config, string project, CancellationToken ct = default)
    {
        var org = Uri.EscapeDataString(config.Org);
        // The bucket name comes from the project through BucketResolver.Raw and is escaped like
        // the org, so it stays one query-string value.
        var bucket = Uri.EscapeDataString(BucketResolver.Raw(project));

        using var request = CreateRequest(HttpMethod.Get,
            $"{BaseUrl(config)}/health?org={org}&bucket={bucket}", config.Token);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <inheritdoc />
    public async Task WriteLineProtocolAsync(
        string lineProtocol,
        InfluxDbConfig config,
        string project,
        CancellationToken ct = default)
    {
        var org = Uri.EscapeDataString(config.Org);
        var bucket = Uri.EscapeDataString(BucketResolver.Raw(project));

        using var request = CreateRequest(HttpMethod.Post,
            $"{BaseUrl(config)}/api/v2/write?org={org}&bucket={bucket}&precision=ns", config.Token);
        request.Content = new StringContent(lineProtocol, Encoding.UTF8, "text/plain");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <inheritdoc />
    public async Task<string> QueryFluxAsync(
        string flux,
        InfluxDbConfig config,
        CancellationToken ct = default)
    {
        var org = Uri.EscapeDataString(config.Org);
        using var request = CreateRequest(
            HttpMethod.Post,
            BaseUrl(config) + "/api/v2/query?org=" + org,
            config.Token);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Content = new StringContent(flux, Encoding.UTF8, "application/vnd.flux");

        // Unlike ping and write, this uses the default completion option, which buffers the whole
        // response so its body can be returned as a string.
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadAsStringAsync(ct);
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, string? token)
    {
        var request = new HttpRequestMessage(method, url);
        // A null, empty or whitespace token sends no Authorization header at all.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Token " + token);
        }

        return request;
    }

    private static string BaseUrl(InfluxDbConfig config) => config.Url.TrimEnd('/');

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        // The error body is cut to 512 characters to bound the size of the exception it is put
        // into.
        if (body.Length > 512)
        {
            body = body[..512];
        }

        throw new InfluxHttpException(response.StatusCode, body);
    }
}
