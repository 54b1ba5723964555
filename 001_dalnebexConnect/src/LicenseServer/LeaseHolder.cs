using System;
using Newtonsoft.Json;
namespace dalnebex.Connect.LicenseServer
{
    /// <summary>One lease holder reported by the license server.</summary>
    public sealed record LeaseHolder(
        [property: JsonProperty("leaseId")] string LeaseId,
        [property: JsonProperty("holderId")] string HolderId,
        [property: JsonProperty("holderKey")] string HolderKey,
        [property: JsonProperty("hostname")] string Hostname,
        [property: JsonProperty("since")] DateTimeOffset Since,
        [property: JsonProperty("version")] string? Version,
        [property: JsonProperty("revoked")] bool Revoked,
        [property: JsonProperty("generation")] long Generation,
        [property: JsonProperty("freeBy")] DateTimeOffset FreeBy);
}
