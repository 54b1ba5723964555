using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.Festo;

/// <summary>
/// Parses an exported Festo variable/IO list into the same discovery candidates the live browse
/// yields (<see cref="FestoWorker.ToDiscoveredSignal"/>): addressed by the full instance path.
///
/// Text: one variable per line, "&lt;instance path&gt; &lt;data type&gt;" separated by a tab, ';', ',' or
/// blanks; blank lines, '#' and '//' comments and a "name/type" header line are skipped.
/// JSON: an array (or an object with a "variables" array) of objects with a path
/// ("path", "fullPath", "instancePath" or "name") and a type ("type", "dataType" or "typeName").
/// A malformed entry is reported with its line/entry number, never guessed; types the signal
/// schema has no kind for are skipped like in the browse.
/// </summary>
internal static class FestoVariableListImport
{
    /// <summary>A display label (leaf name) shared by several variables of the list.</summary>
    public sealed record LabelCollision(string Label, IReadOnlyList<string> Paths);

    private static readonly string[] PathKeys = { "path", "fullPath", "instancePath", "name" };
    private static readonly string[] TypeKeys = { "type", "dataType", "typeName" };

    public static IReadOnlyList<DiscoveredSignal> Parse(string text, string? prefix, out IReadOnlyList<LabelCollision> collisions)
    {
        var entries = LooksLikeJson(text) ? ReadJson(text) : ReadText(text);

        var byPath = new Dictionary<string, string>(StringComparer.Ordinal);
        var signals = new List<DiscoveredSignal>();
        foreach (var (where, path, typeName) in entries)
        {
            var kind = FestoTypeMap.MapTypeName(typeName);
            if (kind is null) continue;
            if (byPath.TryGetValue(path, out var known))
            {
                if (!string.Equals(known, kind, StringComparison.Ordinal))
                    throw new FormatException($"{where}: '{path}' is listed again with another data type ({typeName}).");
                continue;
            }
            byPath[path] = kind;
            signals.Add(new DiscoveredSignal
            {
                Name = (prefix ?? string.Empty) + path,
                DisplayName = FestoTypeMap.LeafName(path),
                DataType = kind,
                Direction = SignalDirection.Read,
                BrowsePath = path,
                SymbolKey = path,
                ProtocolAddress = path,
            });
        }

        collisions = signals
            .GroupBy(s => s.DisplayName, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => new LabelCollision(g.Key, g.Select(s => s.BrowsePath!).ToList()))
            .ToList();
        return signals;
    }

    private static bool LooksLikeJson(string text)
    {
        var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return trimmed.StartsWith('[') || trimmed.StartsWith('{');
    }

    private static List<(string Where, string Path, string Type)> ReadText(string text)
    {
        var result = new List<(string, string, string)>();
        var lines = text.TrimStart('\uFEFF').Split('\n');
        var headerSeen = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal)) continue;
            var where = $"Line {i + 1}";
            var columns = Split(line);
            if (columns.Length < 2 || columns[0].Length == 0 || columns[1].Length == 0)
                throw new FormatException($"{where}: expected '<instance path> <data type>', got '{line}'.");
            if (!headerSeen && result.Count == 0 && IsHeader(columns[1]))
            {
                headerSeen = true;
                continue;
            }
            result.Add((where, columns[0], columns[1]));
        }
        return result;
    }

    private static string[] Split(string line)
    {
        foreach (var separator in new[] { '\t', ';', ',' })
        {
            if (line.Contains(separator))
                return line.Split(separator).Select(c => c.Trim().Trim('"')).ToArray();
        }
        return line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    private static bool IsHeader(string typeColumn) =>
        typeColumn.Replace(" ", string.Empty).ToLowerInvariant() is "type" or "datatype" or "typename";

    private static List<(string Where, string Path, string Type)> ReadJson(string text)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text.TrimStart('\uFEFF'));
        }
        catch (JsonException ex)
        {
            throw new FormatException("The variable list is not valid JSON: " + ex.Message);
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (!TryGet(root, new[] { "variables" }, out var list) || list.ValueKind != JsonValueKind.Array)
                    throw new FormatException("A JSON variable list is an array or an object with a \"variables\" array.");
                root = list;
            }
            if (root.ValueKind != JsonValueKind.Array)
                throw new FormatException("A JSON variable list is an array or an object with a \"variables\" array.");

            var result = new List<(string, string, string)>();
            var index = 0;
            foreach (var entry in root.EnumerateArray())
            {
                var where = $"Entry {++index}";
                if (entry.ValueKind != JsonValueKind.Object
                    || !TryGet(entry, PathKeys, out var path) || path.ValueKind != JsonValueKind.String
                    || !TryGet(entry, TypeKeys, out var type) || type.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(path.GetString()) || string.IsNullOrWhiteSpace(type.GetString()))
                    throw new FormatException($"{where}: expected an object with a variable path and a data type.");
                result.Add((where, path.GetString()!.Trim(), type.GetString()!.Trim()));
            }
            return result;
        }
    }

    private static bool TryGet(JsonElement element, string[] names, out JsonElement value)
    {
        // Keys in priority order: "path" wins over a display "name".
        foreach (var name in names)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }
}
