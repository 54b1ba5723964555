// Stand-in for the vendor licence activation portal (POST {portal}/api/connect/activate and
// /api/connect/deactivate). It always refuses: it signs no licence token. A key whose seats it was told are
// taken answers 409 SEAT_LIMIT_REACHED with those devices; any other key 403 LICENSE_NOT_FOUND; a deactivation
// 403 DEVICE_NOT_ACTIVATED (no device was ever activated here); a malformed request 400 INVALID_REQUEST.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Stubs.Servers.ActivationPortal;

/// <summary>
/// Answers both routes from the request body and TakenSeats alone, and neither route writes to that
/// map. Activation first needs a JSON object with a non-blank licenseKey and hostname (else
/// INVALID_REQUEST), then fingerprintComponents as at least two strings of 64 hex digits (else 400
/// INVALID_FINGERPRINT), and only after that looks up the key.
/// </summary>
public sealed class ActivationPortalStandIn : PortalHost
{
    /// <summary>Devices (hostname, activation time) holding the seats of a licence key.</summary>
    public ConcurrentDictionary<string, (string Hostname, DateTimeOffset ActivatedAt)[]> TakenSeats { get; } = new(StringComparer.Ordinal);

    public static async Task<ActivationPortalStandIn> StartAsync()
    {
        var portal = new ActivationPortalStandIn();
        await portal.StartCoreAsync();
        return portal;
    }

    protected override void Map(WebApplication app)
    {
        app.MapPost("/api/connect/activate", async (HttpContext context) =>
        {
            var body = await ReadAsync(context);
            if (body is null || !Text(body.Value, "licenseKey", out var key) || !Text(body.Value, "hostname", out _))
                return Error(StatusCodes.Status400BadRequest, "INVALID_REQUEST");
            if (!body.Value.TryGetProperty("fingerprintComponents", out var components) || components.ValueKind != JsonValueKind.Array
                || components.GetArrayLength() < 2 || components.EnumerateArray().Any(c => !IsSha256Hex(c)))
                return Error(StatusCodes.Status400BadRequest, "INVALID_FINGERPRINT");
            if (TakenSeats.TryGetValue(key, out var devices))
                return Results.Json(new
                {
                    error = "SEAT_LIMIT_REACHED",
                    devices = devices.Select(d => new { hostname = d.Hostname, activatedAt = d.ActivatedAt.ToString("O") })
                }, statusCode: StatusCodes.Status409Conflict);
            return Error(StatusCodes.Status403Forbidden, "LICENSE_NOT_FOUND");
        });

        app.MapPost("/api/connect/deactivate", async (HttpContext context) =>
        {
            var body = await ReadAsync(context);
            if (body is null || !Text(body.Value, "licenseKey", out _) || !body.Value.TryGetProperty("fingerprint", out var fingerprint)
                || !IsSha256Hex(fingerprint))
                return Error(StatusCodes.Status400BadRequest, "INVALID_REQUEST");
            return Error(StatusCodes.Status403Forbidden, "DEVICE_NOT_ACTIVATED");
        });
    }

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    private static async Task<JsonElement?> ReadAsync(HttpContext context)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    private static bool Text(JsonElement body, string name, out string value)
    {
        value = body.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString()!.Trim() : string.Empty;
        return value.Length > 0;
    }

    private static bool IsSha256Hex(JsonElement value) =>
        value.ValueKind == JsonValueKind.String && value.GetString() is { Length: 64 } hex && hex.All(char.IsAsciiHexDigit);
}
