using System.Text.Json;
using System.Text.Json.Serialization;
namespace dalnebex.Connect.LicenseServer;

/// <summary>
/// Product keeps the same absent versus present-null distinction as on LeaseRecord.
/// </summary>
internal sealed record PoolRecord(string Token, string ProductClass,
    [property: JsonConverter(typeof(PresentJsonElementConverter))]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? Product);

/// <summary>
/// One lease — one seat. <c>ProductClass</c> names the product class of the
/// lease; <c>Product</c> optionally embeds the product entity.
/// </summary>
internal sealed record LeaseRecord(string LeaseId, string InstanceKey, string HolderId, string ClientKeyId,
    string PoolId, long Generation, string Hostname, string Version, DateTimeOffset Since, bool Revoked,
    string ProductClass,
    [property: JsonConverter(typeof(PresentJsonElementConverter))]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? Product, long Sequence)
{
    /// <summary>
    /// The holder identity: instance key and holder id combined.
    /// </summary>
    public string HolderKey => InstanceKey + "::" + HolderId;
}

internal sealed record ClientRecord(string Id, string InstanceKey, string SecretHash, string EntitlementId, bool Unpaired, string Name);

/// <summary>
/// Distinguishes "field absent" from JSON <c>null</c>. System.Text.Json hands
/// <c>null</c> to a converter's <c>Read</c> even when <c>HandleNull</c> is
/// false, so returning a non-null <c>JsonElement(null)</c> keeps the presence
/// signal: present-null → <c>ValueKind == Null</c>, absent → property
/// <c>null</c>.
/// </summary>
internal sealed class PresentJsonElementConverter : JsonConverter<JsonElement?>
{
    /// <summary>
    /// This lets a JSON null reach Read, which turns it into a Null-kind element; an absent field
    /// never calls Read, so the property stays null.
    /// </summary>
    public override bool HandleNull => true;
    public override JsonElement? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => ReadValue(ref reader);
    private static JsonElement ReadValue(ref Utf8JsonReader reader)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        // The clone is needed because disposing the document invalidates its elements.
        return doc.RootElement.Clone();
    }
    public override void Write(Utf8JsonWriter writer, JsonElement? value, JsonSerializerOptions options)
    {
        // A present null is written back raw as null, so it survives a round trip.
        if (value.HasValue) writer.WriteRawValue(value.Value.GetRawText()); else writer.WriteNullValue();
    }
}
