// Stand-in for the customer portal's bootstrap (POST {portal}/api/bootstrap {key, hardware_bundle}), which
// grants customer keys their licence and delivery repositories. It always refuses: a key it was told is revoked
// answers 403 {"reason":"key_revoked"}; any other key 401 without a body (unknown key); more than
// RequestsPerMinute requests for one key within a minute 429 with Retry-After; a malformed request 400.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Stubs.Servers.CustomerPortal;

public sealed class CustomerPortalStandIn : PortalHost
{
    public const int RequestsPerMinute = 5;
    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> recent = new(StringComparer.Ordinal);

    /// <summary>Keys the portal reports as revoked.</summary>
    public ConcurrentDictionary<string, bool> RevokedKeys { get; } = new(StringComparer.Ordinal);

    public static async Task<CustomerPortalStandIn> StartAsync()
    {
        var portal = new CustomerPortalStandIn();
        await portal.StartCoreAsync();
        return portal;
    }

    protected override void Map(WebApplication app)
    {
        app.MapPost("/api/bootstrap", async (HttpContext context) =>
        {
            JsonElement body;
            try
            {
                using var document = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);
                body = document.RootElement.Clone();
            }
            catch (JsonException) { return Results.Json(new { error = "invalid_request" }, statusCode: StatusCodes.Status400BadRequest); }
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("key", out var keyElement)
                || keyElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(keyElement.GetString())
                || !body.TryGetProperty("hardware_bundle", out var bundle) || bundle.ValueKind != JsonValueKind.Array)
                return Results.Json(new { error = "invalid_request" }, statusCode: StatusCodes.Status400BadRequest);

            var key = keyElement.GetString()!;
            var now = DateTimeOffset.UtcNow;
            var window = recent.GetOrAdd(key, _ => new Queue<DateTimeOffset>());
            lock (window)
            {
                while (window.Count > 0 && now - window.Peek() >= TimeSpan.FromMinutes(1)) window.Dequeue();
                if (window.Count >= RequestsPerMinute)
                {
                    var wait = (int)Math.Ceiling((window.Peek() + TimeSpan.FromMinutes(1) - now).TotalSeconds);
                    context.Response.Headers.RetryAfter = Math.Max(1, wait).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return Results.Json(new { error = "cooldown" }, statusCode: StatusCodes.Status429TooManyRequests);
                }
                window.Enqueue(now);
            }
            return RevokedKeys.ContainsKey(key)
                ? Results.Json(new { reason = "key_revoked" }, statusCode: StatusCodes.Status403Forbidden)
                : Results.StatusCode(StatusCodes.Status401Unauthorized);
        });
    }
}
