/*
 * Reads three fixed files from a project directory, checks them against each other, and turns them
 * into Modbus settings plus a list of addressed signals. Read loads the bytes of all three files
 * first and hashes them. It then parses the device JSON for the port and the register window
 * sizes, and checks that the GVL declares byte arrays large enough for the input and coil
 * mappings. Last, it walks the interface JSON's signals to assign each one a register address. Any
 * missing field, out-of-range number, bad encoding or conflict surfaces as an InvalidDataException
 * whose message starts with the offending file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.Modbus.Codesys4;

/// <summary>Strict semantic reader for a real external CODESYS Modbus project.</summary>
public sealed class Codesys4ProjectReader
{
    public const string DeviceFile = "Devices/ModbusTCP_Server_Device.device.json";
    public const string InterfaceFile = "rv-interface.json";
    public const string GvlFile = "Application.iecapp^/GVL.gvl";

    /// <summary>
    /// Order matters: Read indexes the loaded sources by position (0 device, 1 interface, 2 GVL),
    /// and the hash covers the files in this order.
    /// </summary>
    public static IReadOnlyList<string> SourceFiles { get; } = System.Array.AsReadOnly([DeviceFile, InterfaceFile, GvlFile]);

    public Codesys4Project Read(string projectPath)
    {
        byte[][] sources = SourceFiles.Select(file => ReadFile(projectPath, file)).ToArray();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each file is prefixed with its length as 8 bytes, so moving bytes between files changes
        // the hash; "ab"+"c" and "a"+"bc" hash differently.
        foreach (var bytes in sources) { hash.AppendData(BitConverter.GetBytes((long)bytes.Length)); hash.AppendData(bytes); }
        using var device = ParseJson(sources[0], DeviceFile);
        using var map = ParseJson(sources[1], InterfaceFile);
        var set = Field(Field(Field(device.RootElement, "Device"), "configuration"), "connection");
        var m = Field(Field(Field(device.RootElement, "Device"), "configuration"), "mapping");
        // Counts may reach 65536 so that one window can cover the whole 16-bit address space,
        // while offsets stop at 65535.
        int port = Number(set, "port", DeviceFile, 1, 65535), inCount = Number(set, "discreteInputRegisterCount", DeviceFile, 0, 65536);
        int outCount = Number(set, "coilRegisterCount", DeviceFile, 0, 65536);
        int inBase = Number(set, "discreteInputOffset", DeviceFile, 0, 65535);
        int outBase = Number(set, "coilOffset", DeviceFile, 0, 65535);
        // For example, offset 65000 with count 1000 reaches 66000, past the 65536 addresses, and
        // is rejected.
        if (inBase + inCount > 65536 || outBase + outCount > 65536) throw Error(DeviceFile, "register visibility range overflows");
        string gvl = Decode(sources[2], GvlFile);
        ValidateArray(m, "inputMapping", "input", gvl, inCount);
        ValidateArray(m, "coilMapping", "output", gvl, outCount);
        var root = map.RootElement;
        if (Number(root, "protocolVersion", InterfaceFile, 0, int.MaxValue) != 1) throw Error(InterfaceFile, "unsupported protocolVersion");
        string wordText = Text(root, "wordOrder", InterfaceFile);
        // The name check runs before TryParse so that numeric text such as "1" and comma lists are
        // refused, which Enum.TryParse alone would accept.
        if (!Enum.GetNames<ModbusWordOrder>().Contains(wordText, StringComparer.Ordinal) || !Enum.TryParse(wordText, out ModbusWordOrder wordOrder))
            throw Error(InterfaceFile, $"invalid wordOrder '{wordText}'");
        // IsServer and Transport are fixed here no matter what the files contain.
        var settings = new ModbusSettings { Port = port, UnitId = Number(root, "unitId", InterfaceFile, 0, 255), WordOrder = wordOrder, IsServer = false, Transport = ModbusTransport.Tcp };
        var signals = new List<Codesys4Signal>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var used = new HashSet<(ModbusRegisterKind Kind, int Base)>();
        foreach (var it in Array(root, "signals", InterfaceFile).EnumerateArray())
        {
            string name = Text(it, "name", InterfaceFile);
            if (!names.Add(name)) throw Error(InterfaceFile, $"duplicate signal '{name}'");
            string dir = Text(it, "direction", InterfaceFile), functionText = Text(it, "modbusFunction", InterfaceFile);
            ModbusRegisterKind kind = functionText == "readHoldingRegisters" ? ModbusRegisterKind.Holding
                : functionText == "readInputRegisters" ? ModbusRegisterKind.Input
                : throw Error(InterfaceFile, $"signal '{name}' has unsupported Modbus function '{functionText}'");
            if (dir != (kind == ModbusRegisterKind.Input ? "Input" : "Output")) throw Error(InterfaceFile, $"signal '{name}' direction '{dir}' conflicts with Modbus function '{functionText}'");
            string type = Text(it, "type", InterfaceFile);
            // Maps each accepted IEC type to the encoding name the codec expects; any other type
            // fails.
            string encoding = type switch { "INT" => "INT", "WORD" => "WORD", "DINT" => "DINT", "REAL" => "REAL", _ => throw Error(InterfaceFile, $"signal '{name}' has unsupported type '{type}'") };
            // A per-signal wordOrder is optional, but if present it must be a string equal to the
            // root wordOrder.
            if (it.TryGetProperty("wordOrder", out var rowOrder) && (rowOrder.ValueKind != JsonValueKind.String || rowOrder.GetString() != wordText)) throw Error(InterfaceFile, $"signal '{name}' wordOrder conflicts with runtime wordOrder '{wordText}'");
            int rel = Number(it, "byteOffset", InterfaceFile, 0, 65535), span = ModbusValueCodec.RegisterSpan(encoding);
            int visible = kind == ModbusRegisterKind.Input ? inCount : outCount;
            // The bound is relative to the visible window: with byteOffset 10, a span of 2 and 11
            // visible registers, 12 > 11 is rejected.
            if (rel + span > visible) throw Error(InterfaceFile, $"signal '{name}' byteOffset {rel} length {span} outside 0..{visible} [{DeviceFile}]");
            int baseCount = kind == ModbusRegisterKind.Input ? inBase : outBase;
            // Every register a signal occupies is recorded per kind, so holding and input
            // registers never clash with each other, but two signals sharing one slot of the same
            // kind fail.
            for (int i = 0; i < span; i++) if (!used.Add((kind, rel + i))) throw Error(InterfaceFile, $"signal '{name}' overlaps {functionText}[{rel + i}]");
            // The absolute address is the device base plus the relative offset, formatted
            // culture-invariant; coil base 100 and offset 4 give "HoldingRegisters104".
            var address = ModbusAddress.Parse((kind == ModbusRegisterKind.Input ? "InputRegisters" : "HoldingRegisters") + (baseCount + rel).ToString("D", System.Globalization.CultureInfo.InvariantCulture));
            signals.Add(new Codesys4Signal(name, dir, address, encoding));
        }
        // The hash is uppercase hex SHA-256 over the raw bytes, taken before any parsing.
        return new Codesys4Project(settings, signals.AsReadOnly(), Convert.ToHexString(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Requires exactly one mapping row with the given name, and a symbol with exactly one dot.
    /// After comments are stripped, the GVL must contain a VAR_GLOBAL section that later names the
    /// first part. It must also hold exactly one declaration of the second part as a BYTE array
    /// with at least count elements.
    /// </summary>
    private static void ValidateArray(JsonElement mapping, string group, string name, string gvl, int count)
    {
        var rows = Array(mapping, group, DeviceFile).EnumerateArray().Where(item => Text(item, "name", DeviceFile) == name).ToArray();
        if (rows.Length != 1) throw Error(DeviceFile, $"expected exactly one mapping named '{name}'");
        string symbol = Text(rows[0], "symbol", DeviceFile);
        string[] parts = symbol.Split('.');
        if (parts.Length != 2) throw Error(DeviceFile, $"symbol '{symbol}' must be <GvlName>.<SymbolName> [{GvlFile}]");
        gvl = StripComments(gvl);
        if (!Regex.IsMatch(gvl, @"(?is)VAR_GLOBAL\b.*?\b" + Regex.Escape(parts[0]) + @"\b")) throw Error(GvlFile, $"GVL of symbol '{symbol}' referenced in {DeviceFile} not found");
        var match = Regex.Matches(gvl, @"\b" + Regex.Escape(parts[1]) + @"\s*:\s*ARRAY\s*\[\s*(-?\d+)\s*\.\.\s*(-?\d+)\s*\]\s*OF\s+BYTE\b", RegexOptions.IgnoreCase);
        // The bounds are parsed as long and the length is computed in decimal, so extreme bounds
        // cannot overflow; [0..99] gives 100 bytes, enough for a count of 100.
        if (match.Count != 1 || !long.TryParse(match[0].Groups[1].Value, out long low) || !long.TryParse(match[0].Groups[2].Value, out long high) || high < low || (decimal)high - low + 1 < count)
            throw Error(GvlFile, $"'{symbol}' must be ARRAY[N..M] OF BYTE with at least {count} bytes visible in {DeviceFile}.");
    }

    /// <summary>
    /// Drops nested (* *) block comments by tracking their depth, and drops // line comments
    /// outside blocks. Each block opening emits a space so the tokens on either side stay apart,
    /// and text inside a block, newlines included, is dropped; an unterminated block swallows the
    /// rest.
    /// </summary>
    internal static string StripComments(string text)
    {
        var sb = new StringBuilder(text.Length); int block = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (text[i] == '(' && next == '*') { block++; i++; sb.Append(' '); }
            else if (block > 0 && text[i] == '*' && next == ')') { block--; i++; }
            else if (block == 0 && text[i] == '/' && next == '/') { while (i < text.Length && text[i] != '\n') i++; sb.Append('\n'); }
            else if (block == 0) sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// I/O and path failures are rethrown as InvalidDataException tagged with the relative file
    /// name.
    /// </summary>
    private static byte[] ReadFile(string path, string file)
    { try { return File.ReadAllBytes(Path.Combine(path, file)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { throw Error(file, ex.Message); } }
    /// <summary>
    /// The strict UTF-8 decoder throws on invalid bytes, and a leading BOM character is trimmed.
    /// </summary>
    private static string Decode(byte[] bytes, string file) { try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); } catch (DecoderFallbackException ex) { throw Error(file, ex.Message); } }
    private static JsonDocument ParseJson(byte[] bytes, string file) { try { return JsonDocument.Parse(Decode(bytes, file)); } catch (JsonException ex) { throw Error(file, ex.Message); } }
    private static JsonElement Field(JsonElement parent, string name, string file = DeviceFile)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) ? value : throw Error(file, $"missing required field '{name}'");
    private static JsonElement Array(JsonElement parent, string name, string file)
    { var value = Field(parent, name, file); if (value.ValueKind != JsonValueKind.Array) throw Error(file, $"'{name}' must be an array"); return value; }
    private static string Text(JsonElement parent, string name, string file)
    { var value = Field(parent, name, file); if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())) throw Error(file, $"'{name}' must be a non-empty string"); return value.GetString()!; }
    /// <summary>
    /// Only JSON numbers that fit Int32 and lie in the inclusive range pass; 1.5, or 70000 for the
    /// port, is rejected.
    /// </summary>
    private static int Number(JsonElement parent, string name, string file, int min, int max)
    { var value = Field(parent, name, file); if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result) || result < min || result > max) throw Error(file, $"'{name}' must be in [{min}..{max}]"); return result; }
    private static InvalidDataException Error(string file, string message) => new(file + ": " + message);
}
