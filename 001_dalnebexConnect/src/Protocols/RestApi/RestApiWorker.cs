/*
 * Gives one configured interface a GET-only HTTP path to a controller's REST API, so local bridge
 * requests can reach it without leaving the configured base URL. ConnectAsync checks the settings,
 * stores the base URI, builds an HttpClient that does not follow redirects itself and, for OAuth2,
 * fetches a first token. ProcessAsync then only waits until renewal is due, while ForwardGetAsync
 * maps a bridge path through TryResolveBridgePath and TryResolve and sends it with GetAsync.
 * GetAsync follows redirects one hop at a time, checks every hop with IsAllowedHost and wraps the
 * body in CappedContent. The token fields are refreshed under a one-slot semaphore, and the status
 * counters change through Interlocked.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.RestApi;

/// <summary>
/// REST API interface (catalog "codesys", settings block <see cref="RestApiSettings"/>): holds an HTTP
/// client to the controller's REST API at <see cref="RestApiSettings.BaseUrl"/>, authenticated with an
/// OAuth2 client-credentials token when <see cref="RestApiSettings.Auth"/> names a token URL. The worker
/// moves no signals; the local API bridge (<c>ApiBridgeEndpoints</c>, GET <c>/bridge/{interfaceId}/…</c>)
/// forwards through <see cref="ForwardGetAsync"/>.
///
/// Forwarded targets never leave the base URL: the rest of the raw bridge path is appended to the base
/// path undecoded, dot segments are refused, and redirects are followed only to hosts on the allowlist
/// (<see cref="RestApiSettings.Allow"/> plus the base URL's own host). Bodies larger than
/// <see cref="RestApiSettings.MaxResponseMb"/> are cut off with an error.
/// </summary>
public sealed class RestApiWorker : WorkerBase
{
    /// <summary>Literal prefix of the bridge route; the worker's own base path is prefix + "/" + id.</summary>
    public const string BridgePathPrefix = "/bridge";

    /// <summary>
    /// Redirect hops GetAsync follows per call; once five have been followed, a sixth redirect
    /// response is returned to the caller as it is.
    /// </summary>
    private const int MaxRedirects = 5;
    /// <summary>
    /// Renewal lead time; for a token that lives under 120 s, half its lifetime is used instead.
    /// </summary>
    private static readonly TimeSpan TokenRefreshMargin = TimeSpan.FromSeconds(60);

    private readonly InterfaceConfig _config;
    private readonly ILogger _logger;
    /// <summary>
    /// Lets only one RefreshTokenAsync run at a time; a caller that waited re-checks the token
    /// under the gate and returns if another caller has just renewed it.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Created in ConnectAsync, disposed and nulled in DisconnectAsync; GetAsync and
    /// RefreshTokenAsync throw HttpRequestException while it is null.
    /// </summary>
    private HttpClient? _http;
    /// <summary>
    /// Set in ConnectAsync and not cleared on disconnect; TryResolve refuses every path while it is
    /// still null.
    /// </summary>
    private Uri? _baseUri;
    private string? _accessToken;
    /// <summary>
    /// GetAsync refreshes once the expiry is reached, while ProcessAsync and RefreshTokenAsync go
    /// by the earlier refresh time.
    /// </summary>
    private DateTimeOffset _tokenExpiresUtc, _tokenRefreshUtc;
    /// <summary>
    /// _requests grows once per GetAsync call, not per redirect hop or 401 retry; _failures counts
    /// allowlist refusals, timeouts, exceptions and final non-success statuses.
    /// </summary>
    private long _requests, _failures;
    /// <summary>
    /// Status of the final response only, after redirects and any 401 retry.
    /// </summary>
    private int _lastStatus;
    private DateTimeOffset? _lastRequestUtc;

    public RestApiWorker(InterfaceConfig iface, ILogger logger)
        : base(logger)
    {
        _config = iface;
        _logger = logger;
    }

    public override string WorkerName => "RestApi-" + _config.Id;
    public string InterfaceId => _config.Id;
    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    /// <summary>
    /// Falls back to default settings when the block is missing; PreflightConfigurationError reads
    /// the raw block so it can report that case.
    /// </summary>
    private RestApiSettings Settings => _config.RestApi ?? new RestApiSettings();

    /// <summary>Per-request timeout (at least 1 s).</summary>
    public TimeSpan RequestTimeout => TimeSpan.FromSeconds(Math.Max(1, Settings.TimeoutSec));

    /// <summary>Largest response body the bridge passes on.</summary>
    public long MaxResponseBytes => Math.Max(1, Settings.MaxResponseMb) * 1024L * 1024L;

    /// <summary>The literal bridge path of this interface (<c>/bridge/&lt;id&gt;</c>, id percent-encoded).</summary>
    public string BridgeBasePath => BridgePathPrefix + "/" + Uri.EscapeDataString(_config.Id);

    /// <summary>
    /// Built fresh on every read; tokenValidUntilUtc turns null once the token is dropped by a
    /// disconnect or a 401.
    /// </summary>
    public override object? StatusDetails => new
    {
        baseUrl = _baseUri?.GetLeftPart(UriPartial.Path),
        auth = UsesOAuth(Settings) ? Settings.Auth.Kind.ToString() : "None",
        tokenValidUntilUtc = _accessToken is null ? (DateTimeOffset?)null : _tokenExpiresUtc,
        requests = Interlocked.Read(ref _requests),
        failures = Interlocked.Read(ref _failures),
        lastStatus = Volatile.Read(ref _lastStatus),
        lastRequestUtc = _lastRequestUtc
    };

    /// <summary>
    /// Returns the first problem found, in the order checked, or null when the settings can be
    /// used.
    /// </summary>
    public override string? PreflightConfigurationError()
    {
        var s = _config.RestApi;
        if (s == null)
            return "REST API interface " + _config.Id + " has no restApi settings";
        if (!TryParseHttpUri(s.BaseUrl, out _))
            return "REST API interface " + _config.Id + ": baseUrl '" + s.BaseUrl + "' is not an absolute http(s) URL";
        if (UsesOAuth(s))
        {
            if (!TryParseHttpUri(s.Auth.TokenUrl, out _))
                return "REST API interface " + _config.Id + ": auth.tokenUrl '" + s.Auth.TokenUrl + "' is not an absolute http(s) URL";
            if (string.IsNullOrWhiteSpace(s.Auth.ClientId))
                return "REST API interface " + _config.Id + ": auth.clientId is empty";
        }
        // A blank allow entry becomes an empty name, which Uri.CheckHostName reports as Unknown,
        // so it is reported here.
        foreach (var entry in s.Allow)
        {
            var name = string.IsNullOrWhiteSpace(entry) ? string.Empty : HostOf(entry);
            // A wildcard is checked by its remainder, so "*.plant.local" is tested as
            // "plant.local".
            if (name.StartsWith("*.", StringComparison.Ordinal))
                name = name[2..];
            if (Uri.CheckHostName(name) == UriHostNameType.Unknown)
                return "REST API interface " + _config.Id + ": allow entry '" + entry + "' is not a host name";
        }
        return null;
    }

    /// <summary>
    /// Connection order: validate, store the base URI, build the client, then fetch a token; an
    /// exception from the token request propagates out of this method.
    /// </summary>
    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var error = PreflightConfigurationError();
        if (error != null)
            throw new WorkerConfigurationException(error);
        // Cannot fail here, because the preflight above has already parsed the same URL.
        TryParseHttpUri(Settings.BaseUrl, out var baseUri);
        _baseUri = baseUri;
        // Redirects are handled in GetAsync so each hop can be checked against the allowlist and
        // the bearer token sent only to the base host; without decompression, the bytes
        // CappedStream counts are the bytes that were sent.
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        })
        {
            // Each request gets its own RequestTimeout source, so the client's own timeout is
            // switched off and a timeout can be told apart from the caller cancelling.
            Timeout = Timeout.InfiniteTimeSpan
        };
        if (UsesOAuth(Settings))
            await RefreshTokenAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("[{Worker}] REST API ready at {BaseUrl}", WorkerName, baseUri.GetLeftPart(UriPartial.Path));
    }

    /// <summary>
    /// Each wait lasts at most one hour; if renewal is still not due after it, for example 3 h
    /// ahead, the method returns without refreshing.
    /// </summary>
    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Nothing is polled: keep the token fresh until the worker stops.
        if (!UsesOAuth(Settings))
        {
            // Ends only through cancellation, which throws OperationCanceledException.
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
            return;
        }
        var due = _tokenRefreshUtc - DateTimeOffset.UtcNow;
        if (due > TimeSpan.Zero)
            await Task.Delay(due < TimeSpan.FromHours(1) ? due : TimeSpan.FromHours(1), ct).ConfigureAwait(false);
        if (DateTimeOffset.UtcNow >= _tokenRefreshUtc)
            await RefreshTokenAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Dropping the token makes the next connect fetch a fresh one; _baseUri is kept.
    /// </summary>
    protected override Task DisconnectAsync()
    {
        _http?.Dispose();
        _http = null;
        _accessToken = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Forwards one GET of the bridge: <paramref name="rawPath"/> is the exact incoming path
    /// (<c>/bridge/&lt;id&gt;/rest…</c>, still percent-encoded), <paramref name="query"/> the query string.
    /// Null when the path lies outside this interface's bridge path or resolves outside the base URL, or
    /// when a redirect leads off the allowlist. The caller disposes the response; its body is capped at
    /// <see cref="MaxResponseBytes"/>.
    /// </summary>
    public async Task<HttpResponseMessage?> ForwardGetAsync(string rawPath, string? query, CancellationToken ct)
    {
        // A refused path is logged at debug level and returns null, the same result GetAsync gives
        // for a host off the allowlist.
        if (!TryResolveBridgePath(rawPath, query, out var target, out var error))
        {
            _logger.LogDebug("[{Worker}] Bridge path not forwarded: {Error}", WorkerName, error);
            return null;
        }
        return await GetAsync(target, ct).ConfigureAwait(false);
    }

    /// <summary>Maps the raw bridge path onto the upstream URL (see <see cref="TryResolve"/>).</summary>
    public bool TryResolveBridgePath(string rawPath, string? query, out Uri target, out string error)
    {
        target = null!;
        rawPath ??= string.Empty;
        foreach (var basePath in new[] { BridgeBasePath, BridgePathPrefix + "/" + _config.Id })
        {
            if (rawPath.StartsWith(basePath, StringComparison.Ordinal)
                && (rawPath.Length == basePath.Length || rawPath[basePath.Length] == '/'))
                return TryResolve(rawPath[basePath.Length..], query, out target, out error);
        }
        error = "Path is outside the bridge path of interface '" + _config.Id + "'.";
        return false;
    }

    /// <summary>
    /// The upstream URL of a path relative to the base URL (percent-encoded as received) and an optional
    /// query (with or without '?'). Dot segments (also encoded), backslashes and control characters are
    /// refused, so the result always lies below the base path on the base host.
    /// </summary>
    public bool TryResolve(string relativeRawPath, string? query, out Uri target, out string error)
    {
        target = null!;
        var baseUri = _baseUri;
        if (baseUri == null)
        {
            error = "REST API interface '" + _config.Id + "' is not connected.";
            return false;
        }
        // Leading slashes are trimmed so the path is always appended below the base path, never at
        // the host root.
        var relative = (relativeRawPath ?? string.Empty).TrimStart('/');
        // Each segment is decoded before checking, so "%2e%2e" is refused like "..", and
        // "a%2F..%2Fb" is refused because the decoded "a/../b" is split again on slashes.
        foreach (var segment in relative.Split('/'))
        {
            var decoded = Uri.UnescapeDataString(segment);
            if (segment.Contains('\\') || decoded.Any(char.IsControl)
                || decoded.Split('/', '\\').Any(part => part is "." or ".."))
            {
                error = "Path segment '" + segment + "' is not allowed.";
                return false;
            }
        }
        var basePath = baseUri.AbsolutePath.EndsWith('/') ? baseUri.AbsolutePath : baseUri.AbsolutePath + "/";
        var q = string.IsNullOrEmpty(query) ? string.Empty : (query[0] == '?' ? query : "?" + query);
        // The parsed result is checked again for host, port and base-path prefix; the scheme needs
        // no check because the URL is built from the base authority.
        if (!Uri.TryCreate(baseUri.GetLeftPart(UriPartial.Authority) + basePath + relative + q, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
            || uri.Port != baseUri.Port
            || !(uri.AbsolutePath.StartsWith(basePath, StringComparison.Ordinal) || uri.AbsolutePath + "/" == basePath))
        {
            error = "Path does not resolve below the base URL of interface '" + _config.Id + "'.";
            return false;
        }
        target = uri;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// One GET to <paramref name="target"/> with the bearer token (base host only), returned once the
    /// headers are in. Redirects are followed up to five times while they stay on allowed hosts (null
    /// otherwise); a 401 refreshes the token once. Throws <see cref="TimeoutException"/> after
    /// <see cref="RequestTimeout"/> and <see cref="HttpRequestException"/> when the upstream cannot be
    /// reached or announces a body above the limit.
    /// </summary>
    public async Task<HttpResponseMessage?> GetAsync(Uri target, CancellationToken ct)
    {
        // Throws before anything is counted when the worker is not connected.
        var http = _http ?? throw new HttpRequestException("REST API interface '" + _config.Id + "' is not connected.");
        var baseHost = _baseUri!.Host;
        // One timeout budget covers token refreshes, 401 retries and every redirect hop, and ends
        // once the headers arrive; reading the body later is not under it.
        using var timeout = new CancellationTokenSource(RequestTimeout);
        using var link = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        Interlocked.Increment(ref _requests);
        _lastRequestUtc = DateTimeOffset.UtcNow;
        try
        {
            var current = target;
            var retriedAuth = false;
            var redirects = 0;
            while (true)
            {
                // Every hop is checked, the first target included; that target is allowed while it
                // is http(s) on the base host.
                if (!IsAllowedHost(current))
                {
                    _logger.LogWarning("[{Worker}] Host '{Host}' is not on the allowlist; not forwarded", WorkerName, current.Host);
                    Interlocked.Increment(ref _failures);
                    return null;
                }
                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                // The bearer token goes only to the base host, scheme and port, so a redirect to
                // another allowed host, or to plain http on the same host, is sent without it.
                var withToken = UsesOAuth(Settings) && string.Equals(current.Host, baseHost, StringComparison.OrdinalIgnoreCase)
                    && current.Scheme == _baseUri!.Scheme && current.Port == _baseUri.Port;
                if (withToken)
                {
                    // RefreshTokenAsync may return without a request when another caller renewed
                    // the token while this one waited for the gate.
                    if (_accessToken == null || DateTimeOffset.UtcNow >= _tokenExpiresUtc)
                        await RefreshTokenAsync(link.Token).ConfigureAwait(false);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                }
                var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, link.Token).ConfigureAwait(false);
                // A 401 is retried once: clearing the token makes the next pass fetch a new one,
                // because RefreshTokenAsync skips its early return when no token is held; a second
                // 401 is returned.
                if (response.StatusCode == HttpStatusCode.Unauthorized && withToken && !retriedAuth)
                {
                    response.Dispose();
                    retriedAuth = true;
                    _accessToken = null;
                    continue;
                }
                // A redirect without a Location header is returned as it is; followed hops always
                // stay GET, whatever the redirect code.
                if (IsRedirect(response.StatusCode) && response.Headers.Location is { } location && redirects < MaxRedirects)
                {
                    redirects++;
                    // A relative Location is resolved against the current hop, not against the
                    // original target.
                    current = location.IsAbsoluteUri ? location : new Uri(current, location);
                    response.Dispose();
                    continue;
                }
                Volatile.Write(ref _lastStatus, (int)response.StatusCode);
                // An announced length over the cap fails at once; a body without Content-Length is
                // capped during reading by CappedStream.
                if (response.Content.Headers.ContentLength is long length && length > MaxResponseBytes)
                {
                    response.Dispose();
                    throw new HttpRequestException("Response of " + length + " bytes exceeds the limit of " + Settings.MaxResponseMb + " MB.");
                }
                // Error statuses are still returned to the caller, but they count as failures.
                if (!response.IsSuccessStatusCode)
                    Interlocked.Increment(ref _failures);
                response.Content = new CappedContent(response.Content, MaxResponseBytes);
                return response;
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            Interlocked.Increment(ref _failures);
            throw new TimeoutException("REST API request to interface '" + _config.Id + "' timed out after " + RequestTimeout.TotalSeconds + " s.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Interlocked.Increment(ref _failures);
            throw;
        }
    }

    /// <summary>The base URL's host, or one on the allowlist (exact, or a "*.domain" wildcard); http(s) only.</summary>
    internal bool IsAllowedHost(Uri uri)
    {
        // Only http and https hops are ever followed.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        // The base host matches by name alone, whatever the port or scheme.
        if (_baseUri != null && string.Equals(uri.Host, _baseUri.Host, StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var entry in Settings.Allow)
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;
            var host = HostOf(entry);
            // A wildcard compares the suffix with its dot: "*.plant.local" accepts "a.plant.local"
            // but not "plant.local" itself.
            if (host.StartsWith("*.", StringComparison.Ordinal)
                ? uri.Host.EndsWith(host[1..], StringComparison.OrdinalIgnoreCase)
                : string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private async Task RefreshTokenAsync(CancellationToken ct)
    {
        await _tokenGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the gate; at refresh time ProcessAsync passes this check because
            // the renewal time has been reached.
            if (_accessToken != null && DateTimeOffset.UtcNow < _tokenRefreshUtc)
                return;
            var http = _http ?? throw new HttpRequestException("REST API interface '" + _config.Id + "' is not connected.");
            var auth = Settings.Auth;
            // Client-credentials grant with the client secret sent in the form body.
            var form = new List<KeyValuePair<string, string>>
            {
                new("grant_type", "client_credentials"),
                new("client_id", auth.ClientId),
                new("client_secret", auth.ClientSecret)
            };
            if (!string.IsNullOrWhiteSpace(auth.Scope))
                form.Add(new("scope", auth.Scope));
            // Its own timeout budget; when GetAsync calls this, the token it passes still carries
            // GetAsync's remaining budget.
            using var timeout = new CancellationTokenSource(RequestTimeout);
            using var link = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            using var request = new HttpRequestMessage(HttpMethod.Post, auth.TokenUrl) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await http.SendAsync(request, link.Token).ConfigureAwait(false);
            // The body is read before the status check so it is available to the JSON parse below.
            var body = await response.Content.ReadAsStringAsync(link.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("Token request failed with HTTP " + (int)response.StatusCode + ".");
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("access_token", out var token) || token.ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(token.GetString()))
                throw new HttpRequestException("Token response carries no access_token.");
            // A missing, non-numeric, out-of-range or non-positive expires_in falls back to five
            // minutes.
            var lifetime = doc.RootElement.TryGetProperty("expires_in", out var exp) && exp.ValueKind == JsonValueKind.Number
                && exp.TryGetInt32(out var seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.FromMinutes(5);
            _accessToken = token.GetString();
            // For expires_in 3600 renewal is due at 3540 s, for 90 at 45 s, and for the 300 s
            // default at 240 s.
            _tokenExpiresUtc = DateTimeOffset.UtcNow + lifetime;
            // Renew a minute early, or at half-life for short tokens (never in a tight loop).
            _tokenRefreshUtc = _tokenExpiresUtc - (lifetime < 2 * TokenRefreshMargin ? lifetime / 2 : TokenRefreshMargin);
            _logger.LogDebug("[{Worker}] OAuth2 token valid for {Seconds} s", WorkerName, (int)lifetime.TotalSeconds);
        }
        finally
        {
            _tokenGate.Release();
        }
    }

    /// <summary>
    /// OAuth is on only when both the kind and a non-blank token URL are set; otherwise no token is
    /// sent, and the preflight skips the clientId check.
    /// </summary>
    private static bool UsesOAuth(RestApiSettings s)
        => s.Auth is { } a && a.Kind == RestApiAuthKind.OAuth2ClientCredentials && !string.IsNullOrWhiteSpace(a.TokenUrl);

    /// <summary>
    /// 300 and 304 are not followed, so they reach the caller as they are.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode code)
        => code is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// Accepts only a trimmed, absolute http(s) URL with a host.
    /// </summary>
    private static bool TryParseHttpUri(string? text, out Uri uri)
    {
        uri = null!;
        if (!Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(parsed.Host))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>An allowlist entry may be a bare host, "host:port" or a URL.</summary>
    private static string HostOf(string entry)
    {
        var e = entry.Trim();
        // An entry that parses without a host falls through to the colon split below.
        if (Uri.TryCreate(e, UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host))
            return u.Host;
        var colon = e.LastIndexOf(':');
        // Splits only when there is exactly one colon after the first character: "h.local:8080"
        // gives "h.local", while text with several colons is kept whole.
        return colon > 0 && e.IndexOf(':') == colon ? e[..colon] : e;
    }

    /// <summary>The upstream body behind a byte cap: reading past it fails instead of passing more on.</summary>
    private sealed class CappedContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly long _limit;

        /// <summary>
        /// Upstream content headers are copied without validation so the caller still sees the type
        /// and any announced length.
        /// </summary>
        public CappedContent(HttpContent inner, long limit)
        {
            _inner = inner;
            _limit = limit;
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        /// <summary>
        /// Every read stream is wrapped fresh, so its byte count starts at zero.
        /// </summary>
        protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
            => new CappedStream(await _inner.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), _limit);

        protected override Task<Stream> CreateContentReadStreamAsync() => CreateContentReadStreamAsync(CancellationToken.None);

        /// <summary>
        /// Serializing also reads through the capped stream, so copying the content hits the same
        /// cap.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            await using var source = await CreateContentReadStreamAsync(cancellationToken).ConfigureAwait(false);
            await source.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// Reports no computed length of its own; any length the caller sees comes from the copied
        /// headers.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }

        /// <summary>
        /// Disposing this content also disposes the upstream content.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Read-only, forward-only wrapper that counts every byte read from the inner stream.
    /// </summary>
    private sealed class CappedStream(Stream inner, long limit) : Stream
    {
        private long _read;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }

        /// <summary>
        /// Synchronous reads are counted too, so every read path enforces the cap.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => Count(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// The running total may equal the limit but not pass it: with a 1 MB limit of 1048576
        /// bytes, reads of 800000 and then 300000 bytes make 1100000, so the second read throws
        /// after its bytes are already in the buffer.
        /// </summary>
        private int Count(int read)
        {
            _read += read;
            if (_read > limit)
                throw new HttpRequestException("Response exceeds the limit of " + limit / (1024 * 1024) + " MB.");
            return read;
        }

        /// <summary>
        /// Nothing is ever written, so there is nothing to flush.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Disposing the wrapper closes the upstream stream as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
