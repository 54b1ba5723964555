using System.Globalization;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Udp;

/// <summary>UDP value types — Bool = 1 Byte, Int/Real = 4 Byte.</summary>
internal enum UdpValueType { Bool, Int, Real }

/// <summary>Parsed byte address in a datagram.</summary>
internal readonly record struct UdpAddress(int Offset, UdpValueType Type)
{
    /// <summary>
    /// Int and Real both occupy 4 bytes.
    /// </summary>
    public int Size => Type == UdpValueType.Bool ? 1 : 4;
    public int End => Offset + Size;
    /// <summary>
    /// Kind gives the IEC width name (DINT for Int) used as the wire type. TypeName gives the
    /// address spelling (INT) that TryParseType accepts back.
    /// </summary>
    public string Kind => Type switch { UdpValueType.Bool => "BOOL", UdpValueType.Int => "DINT", _ => "REAL" };
    public string Normalized => Offset.ToString(CultureInfo.InvariantCulture) + ":" + TypeName(Type);
    public static string TypeName(UdpValueType type) =>
        type switch { UdpValueType.Bool => "BOOL", UdpValueType.Int => "INT", _ => "REAL" };
}

/// <summary>
/// Parser for UDP addresses ("byteoffset:Type").
/// </summary>
internal static partial class UdpAddressParser
{
    /// <summary>Layout limit for a datagram (65,507 bytes).</summary>
    public const int MaxTelegramBytes = 65507;

    /// <summary>
    /// At most five digits keeps the offset at or below 99999, so int.Parse cannot overflow. The
    /// datagram limit is still checked below.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d{1,5})\s*:\s*([A-Za-z]+)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex AddressRegex();

    public static bool TryParse(string? text, out UdpAddress address, out string? error)
    {
        address = default;
        var text2 = text?.Trim() ?? "";
        // Checked before the regex so a bit address gets its own message rather than the generic
        // one.
        if (text2.Contains('/'))
        {
            error = "The UDP bit convention (<byte>/<bit>) is not implemented; expected <byteoffset>:<BOOL|INT|REAL>";
            return false;
        }
        if (text2.Length == 0)
        {
            error = "Address is empty (expected <byteoffset>:<BOOL|INT|REAL>)";
            return false;
        }
        var match = AddressRegex().Match(text2);
        if (!match.Success)
        {
            error = $"Address '{text2}' invalid - expected <byteoffset>:<BOOL|INT|REAL>";
            return false;
        }
        if (!TryParseType(match.Groups[2].Value, out var type))
        {
            error = $"Address '{text2}': unknown type '{match.Groups[2].Value}' (BOOL, INT or REAL)";
            return false;
        }
        var offset = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var parsed = new UdpAddress(offset, type);
        // The whole value must fit: 65503:REAL ends at 65507 and passes, while 65504:REAL ends at
        // 65508 and fails.
        if (parsed.End > MaxTelegramBytes)
        {
            error = $"Address '{text2}' ends at byte {parsed.End} — beyond the UDP datagram limit of {MaxTelegramBytes} bytes";
            return false;
        }
        address = parsed;
        error = null;
        return true;
    }

    /// <summary>Parses an address type case-insensitively; unknown → false.</summary>
    public static bool TryParseType(string? text, out UdpValueType type)
    {
        // Null becomes an empty string and returns false. The out value is Bool on failure and
        // must not be used.
        switch ((text ?? "").Trim().ToUpperInvariant())
        {
            case "BOOL": type = UdpValueType.Bool; return true;
            case "INT": type = UdpValueType.Int; return true;
            case "REAL": type = UdpValueType.Real; return true;
            default: type = UdpValueType.Bool; return false;
        }
    }

    /// <summary>
    /// The effective signal type: the signal type with its direction suffix,
    /// or the address kind when the signal type carries no direction.
    /// </summary>
    public static string EffectiveWireType(UdpAddress address, string? signalType) =>
        !Core.SignalDirection.HasDirection(signalType) && !IsSend(signalType ?? "") ? "" + address.Kind : signalType!.Trim();

    /// <summary>Type compatibility between address type and signal type (by coercion kind).</summary>
    public static bool KindMatches(UdpAddress address, string wireType)
    {
        // KindOfWire tests Real before Text before the generic kind, so a wire type containing
        // both words counts as Float.
        var kind = KindOfWire(wireType);
        return address.Type switch
        {
            UdpValueType.Bool => kind == Core.SignalCoercion.Kind.Bool,
            UdpValueType.Int => kind == Core.SignalCoercion.Kind.Int,
            _ => kind == Core.SignalCoercion.Kind.Float,
        };
    }

    /// <summary>Value kind of a wire type; the IEC words REAL and STRING/TEXT name Float and Text.</summary>
    internal static Core.SignalCoercion.Kind KindOfWire(string? wireType) =>
        (wireType ?? "").Contains(Core.SignalDirection.Real, StringComparison.OrdinalIgnoreCase) ? Core.SignalCoercion.Kind.Float
        : (wireType ?? "").Contains(Core.SignalDirection.Text, StringComparison.OrdinalIgnoreCase) ? Core.SignalCoercion.Kind.Text
        : Core.SignalCoercion.KindOf(wireType ?? "");

    /// <summary>True for the write direction.</summary>
    public static bool IsSend(string wireType) => wireType.Contains(Core.SignalDirection.Send, StringComparison.OrdinalIgnoreCase);
}
