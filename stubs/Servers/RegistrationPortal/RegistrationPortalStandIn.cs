// Stand-in for the vendor registration portal (registered-free licences: POST {portal}/api/connect/register,
// GET /api/connect/status?requestId=). It always refuses: a well-formed registration is answered
// {"status":"rejected"} and its status stays rejected without a token; a malformed one 403; an unknown request id 404.
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Stubs.Servers.RegistrationPortal;

public sealed class RegistrationPortalStandIn : PortalHost
{
    private readonly ConcurrentDictionary<string, string> registrations = new(StringComparer.Ordinal);

    /// <summary>Request ids registered so far, with the e-mail address each named.</summary>
    public IReadOnlyDictionary<string, string> Registrations => registrations;

    public static async Task<RegistrationPortalStandIn> StartAsync()
    {
        var portal = new RegistrationPortalStandIn();
        await portal.StartCoreAsync();
        return portal;
    }

    protected override void Map(WebApplication app)
    {
        app.MapPost("/api/connect/register", async (HttpContext context) =>
        {
            JsonElement body;
            try
            {
                using var document = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);
                body = document.RootElement.Clone();
            }
            catch (JsonException) { return Results.StatusCode(StatusCodes.Status403Forbidden); }
            if (body.ValueKind != JsonValueKind.Object
                || !Text(body, "email", out var email) || !MailAddress.TryCreate(email, out _)
                || !Text(body, "requestId", out var requestId) || requestId.Length < 32 || !requestId.All(char.IsAsciiHexDigit)
                || !Text(body, "hostname", out _))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            registrations[requestId] = email;
            return Results.Json(new { status = "rejected" });
        });

        app.MapGet("/api/connect/status", (string? requestId) =>
            requestId is not null && registrations.ContainsKey(requestId)
                ? Results.Json(new { status = "rejected", token = (string?)null })
                : Results.NotFound());
    }

    private static bool Text(JsonElement body, string name, out string value)
    {
        value = body.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString()!.Trim() : string.Empty;
        return value.Length > 0;
    }
}
