using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

/// <summary>
/// Wandelbots Nova JSON in and out: the controller description documents, the state messages and
/// the execute / set-value requests.
/// </summary>
internal static partial class NovaJson
{
    /// <summary>Requires the root key; entries without an id are skipped.</summary>
    public static List<NovaMotionGroup> ParseMotionGroups(string body)
    {
        var groups = new List<NovaMotionGroup>();
        using JsonDocument doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty(ByteVerbs.cz_(), out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            throw new FormatException(ByteVerbs.cz());

        foreach (JsonElement element in list.EnumerateArray())
        {
            string? motionGroupId = Str(element, ByteVerbs.cza());
            if (!string.IsNullOrEmpty(motionGroupId))
                groups.Add(new NovaMotionGroup(motionGroupId,
                    Str(element, ByteVerbs.czb()) ?? ByteVerbs.cg(),
                    Str(element, ByteVerbs.czc()),
                    Str(element, ByteVerbs.czd())));
        }
        return groups;
    }

    /// <summary>Requires the root key; an empty list is legitimate.</summary>
    public static List<NovaIoDescription> ParseIoDescriptions(string body)
    {
        var descriptions = new List<NovaIoDescription>();
        using JsonDocument doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty(ByteVerbs.cze(), out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            throw new FormatException(ByteVerbs.czf());

        foreach (JsonElement element in list.EnumerateArray())
        {
            string? name = Str(element, ByteVerbs.czg());
            if (!string.IsNullOrEmpty(name))
                descriptions.Add(new NovaIoDescription(name,
                    Str(element, ByteVerbs.czh()),
                    Str(element, ByteVerbs.czi()),
                    Str(element, ByteVerbs.czj())));
        }
        return descriptions;
    }

    /// <summary>
    /// Pulls the joint positions out of a state message into <paramref name="dest"/> and returns the
    /// count written.
    /// </summary>
    /// <returns>
    /// <c>-1</c> when the message does not carry a valid joint list.
    /// </returns>
    /// <param name="dest">The worker's reused axis buffer.</param>
    public static int ParseStateJoints(ReadOnlySpan<byte> json, double[] dest)
    {
        var reader = new Utf8JsonReader(json);
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        JsonElement root = doc.RootElement;
        if (!root.TryGetProperty(ByteVerbs.qm(), out JsonElement state)
            || !state.TryGetProperty(ByteVerbs.cd(), out JsonElement motionGroup)
            || !motionGroup.TryGetProperty(ByteVerbs.czk(), out JsonElement joints))
            return -1;

        JsonElement values = joints.ValueKind == JsonValueKind.Array ? joints
            : joints.ValueKind == JsonValueKind.Object && joints.TryGetProperty(ByteVerbs.czl(), out JsonElement inner)
                ? inner
                : default;
        if (values.ValueKind != JsonValueKind.Array)
            return -1;

        int count = 0;
        foreach (JsonElement value in values.EnumerateArray())
        {
            if (count >= dest.Length)
                break;
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double d) || !double.IsFinite(d))
                return -1;   // a partial array is worse than none: an axis must not turn into
                             // another axis's number
            dest[count++] = d;
        }
        return count;
    }

    /// <summary>Reads an io_values message into the callback, by value kind.</summary>
    /// <returns><c>false</c> when the message does not carry a value list.</returns>
    public static bool ParseIoValues(ReadOnlySpan<byte> json, Action<string, object?> onValue)
    {
        var reader = new Utf8JsonReader(json);
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        JsonElement root = doc.RootElement;
        if (!root.TryGetProperty(ByteVerbs.qm(), out JsonElement state)
            || !state.TryGetProperty(ByteVerbs.czm(), out JsonElement values)
            || values.ValueKind != JsonValueKind.Array)
            return false;

        foreach (JsonElement entry in values.EnumerateArray())
        {
            string? io = Str(entry, ByteVerbs.czn());
            if (string.IsNullOrEmpty(io))
                continue;
            if (entry.TryGetProperty(ByteVerbs.czo(), out JsonElement boolean)
                && boolean.ValueKind is JsonValueKind.True or JsonValueKind.False)
                onValue(io, boolean.GetBoolean());
            else if (entry.TryGetProperty(ByteVerbs.czp(), out JsonElement integer) && TryInt64(integer, out long l))
                onValue(io, l);
            else if (entry.TryGetProperty(ByteVerbs.czq(), out JsonElement number)
                && number.ValueKind == JsonValueKind.Number && number.TryGetDouble(out double d))
                onValue(io, d);
        }
        return true;
    }

    private static bool TryInt64(JsonElement e, out long value)
    {
        if (e.ValueKind == JsonValueKind.Number)
            return e.TryGetInt64(out value);
        // A number written as a string reads as its number rather than as nothing.
        if (e.ValueKind == JsonValueKind.String)
            return long.TryParse(e.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        value = 0;
        return false;
    }

    /// <summary>
    /// Builds one <c>io_values</c> message from the values to write.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// A <see cref="NovaIoWrite"/> carries a value that is not a bool, int, long, float or double.
    /// </exception>
    public static byte[] BuildIoValues(IReadOnlyList<NovaIoWrite> values)
    {
        var buffer = new ArrayBufferWriter<byte>(64 * Math.Max(1, values.Count));
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();
            foreach (NovaIoWrite v in values)
            {
                writer.WriteStartObject();
                writer.WriteString(ByteVerbs.czn(), v.Io);
                switch (v.Value)
                {
                    case bool b:
                    {
                        writer.WriteBoolean(ByteVerbs.czo(), b);
                        break;
                    }
                    case int i:
                    {
                        writer.WriteNumber(ByteVerbs.czp(), i);
                        break;
                    }
                    case long l:
                    {
                        writer.WriteNumber(ByteVerbs.czp(), l);
                        break;
                    }
                    case float f:
                    {
                        writer.WriteNumber(ByteVerbs.czq(), (double)f);
                        break;
                    }
                    case double d:
                    {
                        writer.WriteNumber(ByteVerbs.czq(), d);
                        break;
                    }
                    default:
                        throw new ArgumentException(ByteVerbs.czr() + v.Value?.GetType().Name);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>Builds the execute request for a program's code.</summary>
    public static byte[] BuildExecute(string code)
    {
        var buffer = new ArrayBufferWriter<byte>(code.Length + 32);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString(ByteVerbs.czs(), code.Replace(ByteVerbs.wt(), ByteVerbs.tm(), StringComparison.Ordinal));
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// The state word out of a program-state response; <c>null</c> when the body is not a JSON
    /// object.
    /// </summary>
    public static string? ParseExecuteState(string body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? Str(doc.RootElement, ByteVerbs.cd()) : null;
        }
        catch (JsonException)
        {
            return null;   // not JSON
        }
    }

    /// <summary>
    /// Best-effort rendering of an error body for the diagnostics line: the error's message members
    /// when present, otherwise the body's own text, trimmed.
    /// </summary>
    public static string? ErrorText(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                string? detail = Str(doc.RootElement, ByteVerbs.se_());
                string? title = Str(doc.RootElement, ByteVerbs.czt());
                if (detail is not null || title is not null)
                    return string.Join(ByteVerbs.dd(), new[] { detail, title }.Where(s => !string.IsNullOrEmpty(s)));
            }
        }
        catch (JsonException)
        {
            // not JSON: show the plain text below
        }
        string trimmed = body.Trim();
        return trimmed.Length <= 200 ? trimmed : trimmed[..200] + ByteVerbs.dod();
    }

    /// <summary>The member's text, or <c>null</c> when it is absent or null.</summary>
    private static string? Str(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement element))
            return null;
        return element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : element.GetRawText();
    }
}
