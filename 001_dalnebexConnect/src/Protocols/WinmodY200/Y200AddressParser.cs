using System;
using System.Globalization;
using System.Text.RegularExpressions;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.WinmodY200;

/// <summary>Parser for WINMOD.dll shared-memory addresses ("Bit X.Y"/"Byte X"/"Int X"/"DInt X"/"Real X").</summary>
public static class Y200AddressParser
{
    /// <summary>Maximum cell offset.</summary>
    public const int MaxOffset = 16777216;

    /// <summary>Keyword match (case-insensitive).</summary>
    private static readonly Regex Pattern = new(
        @"^(Bit|Byte|Int|DInt|Real)\s+(\d+)(?:\.(\d+))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Recognizes addresses of other PLC drivers for a clearer error message.</summary>
    private static readonly Regex PlcAddressPattern = new(
        @"^(I|Q|AI|AQ|M|F|C|TMR|D|W|R)\d+(?:\.\d+)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Parses a cell address.</summary>
    public static bool TryParse(string? text, out Y200Address address, out string? error)
    {
        address = default;
        // Null and whitespace-only text both end here, so callers get one message for "nothing
        // given".
        var source = (text ?? string.Empty).Trim();
        if (source.Length == 0)
        {
            error = "Y200 address is empty";
            return false;
        }

        var match = Pattern.Match(source);
        if (!match.Success)
        {
            // The PLC pattern only picks the wording of the error; both branches refuse the
            // address.
            error = PlcAddressPattern.IsMatch(source)
                ? $"'{source}' is not a Y200 shared-memory address (expected 'Bit 8.0' or 'Real 0' etc.)"
                : $"'{source}' is not a Y200 address (expected 'Bit 8.0', 'Byte 4', 'Int 2', 'DInt 8' or 'Real 0')";
            return false;
        }

        // The regex already limits this group to digits, and NumberStyles.None allows nothing
        // else. A digit string too large for int fails TryParse and gets the same out-of-range
        // message as one above MaxOffset. The upper bound is inclusive, so 16777216 itself is
        // accepted.
        if (!int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var offset)
            || offset > MaxOffset)
        {
            error = $"'{source}' offset {match.Groups[2].Value} out of range (0..{MaxOffset})";
            return false;
        }

        // Only the first letter chooses the type: "Bit" and "Byte" both give 'B', "DInt" gives
        // 'D'. Bit addresses return before the switch, so 'B' there means Byte.
        var keyword = char.ToUpperInvariant(match.Groups[1].Value[0]);
        var hasBit = match.Groups[3].Success;
        var isBitKeyword = match.Groups[1].Value.Equals("Bit", StringComparison.OrdinalIgnoreCase);
        // The .bit suffix and the Bit keyword must come together, so "Byte 4.1" and "Bit 8" are
        // both refused.
        if (hasBit != isBitKeyword)
        {
            error = hasBit
                ? $"'{source}': a .bit sub-address is only valid with the 'Bit' keyword"
                : $"'{source}': the 'Bit' keyword requires a .bit sub-address (e.g. 'Bit 8.0')";
            return false;
        }

        if (hasBit)
        {
            // The regex allows several digits after the dot, for example "Bit 8.12". This check
            // keeps the bit within the eight bits of one byte.
            if (!int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var bit)
                || bit > 7)
            {
                error = $"'{source}': bit {match.Groups[3].Value} out of range (0..7)";
                return false;
            }

            address = new Y200Address(Y200ValueType.Bool, offset, bit);
            error = null;
            return true;
        }

        // After Bit, Byte, Int and DInt only Real can match the pattern, so the default arm is
        // Real.
        var type = keyword switch
        {
            'B' => Y200ValueType.Byte,
            'I' => Y200ValueType.Int16,
            'D' => Y200ValueType.DInt,
            _ => Y200ValueType.Real
        };
        // Non-bit cells always carry bit 0.
        address = new Y200Address(type, offset, 0);
        error = null;
        return true;
    }

    /// <summary>
    ///     Effective wire type of a signal: a signalType with a direction stays that;
    ///     otherwise it is derived from the cell kind.
    /// </summary>
    public static string EffectiveWireType(Y200Address address, string? signalType)
    {
        // A direction-bearing signalType wins, trimmed. Otherwise the wire type is "Winmod"
        // followed by the cell kind.
        return SignalDirection.HasDirection(signalType)
            ? signalType!.Trim()
            : "Winmod" + address.Kind;
    }

    /// <summary>
    ///     True if the wire type ends with the address's cell kind (case-insensitive).
    /// </summary>
    public static bool KindMatches(Y200Address address, string wireType)
    {
        // This is a suffix test, so any wire type that ends in the kind matches.
        return wireType.EndsWith(address.Kind, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True if the wire type is a write direction (signal → shared memory).</summary>
    public static bool IsWrite(string wireType)
    {
        // "Write" may appear anywhere in the wire type, in any case.
        return wireType.Contains("Write", StringComparison.OrdinalIgnoreCase);
    }
}
