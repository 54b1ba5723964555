using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Protocols.CtrlXDataLayer
{
    /// <summary>
    /// Thrown when the Data Layer answers HTTP 401 (the bearer token expired or was revoked).
    /// Callers reauth + retry, so a mid-run token lapse self-heals.
    /// </summary>
    public sealed class CtrlXAuthExpiredException : Exception
    {
        public CtrlXAuthExpiredException(string message) : base(message) { }
    }

    /// <summary>
    /// REST client for the ctrlX Data Layer. It holds one bearer token and reads, writes and browses nodes by
    /// their full path. <see cref="WriteNodeAsync"/> takes the node's dlType from its caller.
    /// </summary>
    public sealed class CtrlXDataLayerClient : IDisposable
    {
        private readonly HttpClient _http;
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        public CtrlXDataLayerClient(bool allowUntrustedCertificate)
        {
            // Connections are recycled after 10 minutes and idle ones dropped after 2, so a
            // long-lived client does not keep one socket forever. At most 4 requests run in
            // parallel per controller.
            SocketsHttpHandler handler = new()
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 4
            };
            if (allowUntrustedCertificate)
                handler.SslOptions.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
            // This 10 s timeout covers every request on this client. A timeout surfaces as a
            // cancellation exception, not as the exceptions thrown below.
            _http = new HttpClient(handler) { Timeout = RequestTimeout };
        }

        /// <summary>Bearer token sent with every node request; empty until authenticated.</summary>
        public string? Token { get; set; }

        /// <summary>Authenticates with this client's connection pool, stores the token and returns its expiry (UTC).</summary>
        public async Task<DateTime> AuthenticateAndStoreAsync(string baseUrl, string username, string password,
            int fallbackTtlMinutes, CancellationToken ct)
        {
            (string token, DateTime expiresAt) = await AuthenticateAsync(_http, baseUrl, username, password, fallbackTtlMinutes, ct);
            // The token is replaced only after authentication succeeded. A failed attempt leaves
            // the previous token in place.
            Token = token;
            return expiresAt;
        }

        /// <summary>
        /// Requests a session token from the controller's identity manager with user/password. Uses <paramref name="client"/> so the
        /// Configure dialog can authenticate with a transient client.
        /// </summary>
        public static async Task<(string Token, DateTime ExpiresAt)> AuthenticateAsync(HttpClient client,
            string baseUrl, string username, string password, int fallbackTtlMinutes, CancellationToken ct)
        {
            // The anonymous property names are the wire field names: {"name":…,"password":…}.
            string body = JsonConvert.SerializeObject(new { name = username, password });
            using StringContent content = new(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await client.PostAsync(CtrlXNodePath.AuthTokenUrl(baseUrl), content, ct);
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Authentication rejected by the controller (HTTP {(int)response.StatusCode}).");

            string raw = await response.Content.ReadAsStringAsync(ct);
            string? token;
            // JObject.Parse throws a JsonReaderException (a JsonException) for non-JSON or
            // non-object bodies. A missing "access_token" gives null and is handled below.
            try { token = JObject.Parse(raw).Value<string>("access_token"); }
            catch (JsonException) { throw new Exception($"Authentication response was not JSON (HTTP {(int)response.StatusCode})."); }
            if (string.IsNullOrEmpty(token))
                throw new Exception($"Authentication response missing token (HTTP {(int)response.StatusCode}).");

            return (token, DecodeJwtExpiry(token, fallbackTtlMinutes));
        }

        /// <summary>
        /// JWT body carries <c>exp</c>; it is returned 30 s early as a skew guard. Without a readable positive
        /// <c>exp</c> the expiry is now + <paramref name="fallbackTtlMinutes"/> (at least 1 minute).
        /// </summary>
        public static DateTime DecodeJwtExpiry(string token, int fallbackTtlMinutes)
        {
            // The fallback is computed first so that every failure path returns the same value. A
            // TTL of 0 or less becomes 1 minute.
            DateTime safe = DateTime.UtcNow + TimeSpan.FromMinutes(Math.Max(1, fallbackTtlMinutes));
            // Any failure here falls back to the TTL: bad base64, a payload that is not JSON, or
            // an exp outside the DateTimeOffset range.
            try
            {
                string[] parts = token.Split('.');
                // A JWT is header.payload.signature, and the claims sit in the second segment.
                if (parts.Length < 2) return safe;
                string json = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                long? exp = JObject.Parse(json).Value<long?>("exp");
                // This is true for a missing, zero or negative exp.
                if (exp is not > 0) return safe;
                // Example: an exp one hour ahead yields an expiry 59 min 30 s ahead.
                return DateTimeOffset.FromUnixTimeSeconds(exp.Value).UtcDateTime - TimeSpan.FromSeconds(30);
            }
            catch { return safe; }
        }

        private static byte[] Base64UrlDecode(string s)
        {
            // Base64url uses '-' and '_' and drops padding. This restores the standard alphabet.
            s = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length. Example: 22 chars → 22 % 4 = 2 → "==" is
            // appended → 24. A remainder of 1 is never valid, so FromBase64String throws.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Best-effort graceful logout — frees an identity-manager session slot.
        /// Swallows every failure.
        /// </summary>
        public async Task LogoutAsync(string baseUrl, CancellationToken ct)
        {
            // Without a token there is no session to end, so no request is sent.
            if (string.IsNullOrEmpty(Token)) return;
            try
            {
                using HttpRequestMessage req = new(HttpMethod.Delete, CtrlXNodePath.AuthTokenUrl(baseUrl));
                // The bearer header identifies which session the DELETE ends.
                Authorize(req);
                using HttpResponseMessage resp = await _http.SendAsync(req, ct);
            }
            catch { /* best-effort */ }
        }

        // ==================== node access ====================

        /// <summary>
        /// Writes one scalar at a node path: PUT {"type":&lt;dlType&gt;,"value":&lt;value&gt;}.
        /// dlType must match the node's type exactly.
        /// </summary>
        public async Task WriteNodeAsync(string baseUrl, string path, string dlType, object? value, CancellationToken ct)
        {
            string body = JsonConvert.SerializeObject(new { type = dlType, value });
            HttpRequestMessage req = new(HttpMethod.Put, CtrlXNodePath.NodeUrl(baseUrl, path))
                { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            // Disposing the request also disposes its content.
            using (req)
            {
                Authorize(req);
                using HttpResponseMessage resp = await _http.SendAsync(req, ct);
                // This throws on any non-success status. On success the body is ignored.
                await EnsurePolicy(resp, "write '" + path + "'", ct);
            }
        }

        /// <summary>
        /// Browses a node, returning its child names (the response's "value" array, one level).
        /// </summary>
        public async Task<IReadOnlyList<string>> BrowseAsync(string baseUrl, string path, CancellationToken ct)
        {
            HttpRequestMessage req = new(HttpMethod.Get, CtrlXNodePath.NodeUrl(baseUrl, path, "browse"));
            using (req)
            {
                Authorize(req);
                using HttpResponseMessage resp = await _http.SendAsync(req, ct);
                string raw = await EnsurePolicy(resp, "browse '" + path + "'", ct);
                JArray? nodes = JObject.Parse(raw)["value"] as JArray;
                // A missing or non-array "value" gives an empty list rather than an exception.
                return nodes?.Select(t => t.ToString()).ToList() ?? [];
            }
        }

        /// <summary>Reads a node, returning its dlType ("" when absent) and its value.</summary>
        public async Task<(string Type, object? Value)> ReadNodeAsync(string baseUrl, string path, CancellationToken ct)
        {
            HttpRequestMessage req = new(HttpMethod.Get, CtrlXNodePath.NodeUrl(baseUrl, path));
            using (req)
            {
                Authorize(req);
                using HttpResponseMessage resp = await _http.SendAsync(req, ct);
                string raw = await EnsurePolicy(resp, "read '" + path + "'", ct);
                JObject json = JObject.Parse(raw);
                // A missing or JSON-null "value" yields null. The type is "" when absent.
                return (json.Value<string>("type") ?? "", json["value"]?.ToObject<object>());
            }
        }

        private void Authorize(HttpRequestMessage req)
        {
            // Without a token the request goes out unauthenticated. The resulting 401 becomes
            // CtrlXAuthExpiredException, and callers reauthenticate on it.
            if (!string.IsNullOrEmpty(Token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }

        /// <summary>
        /// Maps the Data Layer's non-success statuses to the two conditions callers act on: 401 → the session
        /// token lapsed or was invalidated (<see cref="CtrlXAuthExpiredException"/>);
        /// anything else → an exception carrying the HTTP status and the problem detail.
        /// </summary>
        private static async Task<string> EnsurePolicy(HttpResponseMessage resp, string what, CancellationToken ct)
        {
            // The body is read before the status check so that a failure message can carry the
            // problem detail.
            string raw = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode) return raw;
            // Only 401 maps to the reauth path. 403 and every other status take the generic
            // exception.
            if ((int)resp.StatusCode == 401)
                throw new CtrlXAuthExpiredException("ctrlX " + what + ": unauthorized (HTTP 401)");
            throw new Exception($"ctrlX {what} failed: HTTP {(int)resp.StatusCode} {ProblemDetail(raw)}");
        }

        /// <summary>"title" or else "detail" from a problem-details body, falling back to a truncated raw body.</summary>
        private static string ProblemDetail(string body)
        {
            try
            {
                JObject j = JObject.Parse(body);
                return j.Value<string>("title") ?? j.Value<string>("detail") ?? Truncate(body);
            }
            catch { return Truncate(body); }
        }

        /// <summary>
        /// Example: a 250-char body → its first 200 chars + "...".
        /// </summary>
        private static string Truncate(string s) => s.Length <= 200 ? s : s.Substring(0, 200) + "...";

        public void Dispose() => _http.Dispose();
    }
}
