using System.Text.Json;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Cli;

/// <summary>Typed mirror of the portal's 403 rejection detail object — <c>license_not_found</c> / <c>license_inactive</c> / <c>license_expired</c> / <c>seat_cap_reached</c>.</summary>
/// <param name="Devices">Sanitized seat holders (<see cref="LicenseActivationClient.SanitizeDevices"/>) in wire order, or <c>null</c> when the slot was absent, all rows malformed, or the value was not an array.</param>
/// <param name="PortalUrl">The portal's claim URL, or <c>null</c> when absent or not a string.</param>
public sealed record CliRejectionDetail(IReadOnlyList<LicenseSeatHolder>? Devices, string? PortalUrl)
{
    /// <summary>Parses a portal error body into a typed detail. Field names match the wire contract exactly.</summary>
    public static CliRejectionDetail FromJson(JsonElement body)
    {
        // Only key presence is checked here; the value's shape is left to SanitizeDevices.
        // TryGetProperty throws if body is not a JSON object.
        IReadOnlyList<LicenseSeatHolder>? devices = body.TryGetProperty("devices", out var dev)
            ? LicenseActivationClient.SanitizeDevices(dev)
            : null;
        string? portalUrl = null;
        // GetString throws for numbers, booleans and objects, so the kind check keeps a malformed
        // portal_url from failing the whole parse.
        if (body.TryGetProperty("portal_url", out var p) && p.ValueKind == JsonValueKind.String)
        {
            portalUrl = p.GetString();
        }

        return new CliRejectionDetail(devices, portalUrl);
    }
}

internal static class CliRejectionDetailExtensions
{
    /// <summary>
    /// Returned when PortalUrl is missing, relative or not http/https, so an ftp: or javascript:
    /// URL from the portal is never passed on.
    /// </summary>
    private const string HttpsUri = "https://portal.example/support/help-and-opt-out-process";

    /// <summary>Portal's https/http claim URL verbatim, or the support-page fallback.</summary>
    internal static string PortalUrlOrDefault(this CliRejectionDetail detail) =>
        Uri.TryCreate(detail?.PortalUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? detail!.PortalUrl!
            : HttpsUri;

    /// <summary>Single-holder data for the {hostname} token, or <c>null</c> when there is not exactly one holder. Keys: <c>hostname</c> → {hostname}, <c>claimed_at</c> → {claimed_at}; a null activation date is omitted.</summary>
    internal static object? SingleHolderData(this CliRejectionDetail detail)
    {
        var devices = detail.Devices;
        // Zero or several holders give null, so the {hostname} token is filled only when it names
        // exactly one device.
        if (devices is null || devices.Count != 1)
        {
            return null;
        }

        var claim = devices[0];
        var data = new Dictionary<string, object?> { ["hostname"] = claim.Hostname };
        // With no activation date the claimed_at key is left out, not stored as null.
        if (claim.ActivatedAt is not null)
        {
            data["claimed_at"] = claim.ActivatedAt;
        }

        return data;
    }
}
