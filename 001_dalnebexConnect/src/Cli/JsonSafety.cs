using System.Text.Json;
using System.Text.Json.Serialization;
namespace dalnebex.Connect.Cli;
public sealed class OptionalJsonValueConverter : JsonConverter<JsonElement?>
{
    // Handling null makes an explicit JSON null arrive as a Null element instead of being skipped.
    public override bool HandleNull => true;
    public override JsonElement? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        // Clone detaches the element from the document, which is disposed on return; the uncloned
        // root would be unusable afterwards.
        return document.RootElement.Clone();
    }
    public override void Write(
        Utf8JsonWriter writer,
        JsonElement? value,
        JsonSerializerOptions options)
    {
        // A missing value is written as an explicit JSON null.
        if (value is { } element) element.WriteTo(writer);
        else writer.WriteNullValue();
    }
}
