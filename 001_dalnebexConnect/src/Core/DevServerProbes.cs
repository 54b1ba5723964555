namespace dalnebex.Connect.Core;

using System.Net.Http;
using System.Text.Json;

/// <summary>
/// Bounded, unauthenticated HTTP probes for the dev server: the readiness signal and the
/// workspace-verified identity of the regular loopback dev server.
/// </summary>
public static class DevServerProbes
{
  /// <summary>Identity path served only in development from the verified workspace root; no editor or case data.</summary>
  public const string IdentityPath = "/__api/rv-devserver";

  private static readonly HttpClient Client;

  static DevServerProbes ()
  {
    // Proxy use is off so loopback requests go direct, and redirects are not followed, so a 3xx
    // reaches the caller as a non-success status. ConnectTimeout bounds a connect attempt that
    // hangs.
    Client = new HttpClient (new SocketsHttpHandler
    {
      UseProxy = false,
      AllowAutoRedirect = false,
      UseCookies = false,
      ConnectTimeout = TimeSpan.FromSeconds (2)
    })
    {
      // The overall timeout surfaces as TaskCanceledException, which both probes map to null.
      Timeout = TimeSpan.FromSeconds (5)
    };
  }

  /// <summary>
  /// The identity reported by the server answering on the loopback port, or null when
  /// nothing answers, the response is not a valid identity, or the request fails. Each negative
  /// case keeps the supervisor's port-free and foreign-occupant decisions correct.
  /// </summary>
  public static async Task<DevServerIdentity> ProbeIdentityAsync (int port, CancellationToken cancellationToken)
  {
    try
    {
      using var response = await Client.GetAsync ($"http://127.0.0.1:{port}{IdentityPath}", cancellationToken);
      if (!response.IsSuccessStatusCode)
        return null;
      var content = await response.Content.ReadAsStringAsync (cancellationToken);
      // The whitespace check guarantees a non-whitespace character, so index 0 after TrimStart
      // always exists. Bodies not starting with an object are rejected before parsing.
      if (string.IsNullOrWhiteSpace (content) || content.TrimStart ()[0] != '{')
        return null;       // a hostile or misbehaving occupant must not break the acquire decision
      using var document = JsonDocument.Parse (content);
      var root = document.RootElement;
      return new DevServerIdentity (
          root.TryGetProperty ("server", out var server) ? server.GetString () : null,
          root.TryGetProperty ("root", out var serverRoot) ? serverRoot.GetString () : null);
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
    {
      return null;            // timeout, refused connection or malformed body
    }
  }

  /// <summary>
  /// Raw liveness signal on the root URL: the HTTP status code, or null when nothing is
  /// listening. Only the response headers are read, so root content is never downloaded.
  /// </summary>
  public static async Task<int?> ProbeRootStatusAsync (int port, CancellationToken cancellationToken)
  {
    try
    {
      using var response = await Client.GetAsync ($"http://127.0.0.1:{port}/", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
      // Any status, including 404 or 500, counts as a listener being up. Only a failed request
      // yields null.
      return (int)response.StatusCode;
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
    {
      return null;       // connection refused before the server binds its listener
    }
  }
}
