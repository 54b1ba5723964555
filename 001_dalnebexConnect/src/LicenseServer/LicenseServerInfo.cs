using System;
using Newtonsoft.Json;
namespace dalnebex.Connect.LicenseServer
{
    /// <summary>
    /// Status information reported by the license server.
    /// </summary>
    public sealed record LicenseServerInfo(
        [property: JsonProperty("serverId")] string ServerId,
        [property: JsonProperty("seats")] LeaseSeats Seats,
        [property: JsonProperty("licenseType")] string? LicenseType,
        [property: JsonProperty("expiresAt")] DateTimeOffset? ExpiresAt,
        [property: JsonProperty("error")] string? Error);
}
