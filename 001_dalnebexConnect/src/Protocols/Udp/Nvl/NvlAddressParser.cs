using System.Globalization;
using System.Text.RegularExpressions;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>
/// Parses a single NVLink/OUC address entry. Grammar:
/// <c>{ListId}/{Offset}:{Type}[({Capacity})]</c>, for example
/// <c>101/2:BOOL</c> or <c>201/216:BYTES(64)</c>.
/// Dynamic types (BYTES, BYTES_STUFFING) may carry their capacity in
/// parentheses (1 to 255, 80 when omitted). Everything else is
/// fixed-size: a parenthesised capacity on those is rejected rather than
/// silently ignored.
/// </summary>
internal static partial class NvlAddressParser
{
    // Source-generated regex: the pattern is compiled at build time.
    [GeneratedRegex(@"^\s*([0-9]{1,5})\s*/\s*([0-9]{1,5})\s*:\s*([A-Za-z_]+)(?:\s*\(\s*([0-9]{1,3})\s*\))?\s*$",
        RegexOptions.CultureInvariant)]
    private static partial Regex AddressRegex();

    /// <summary>
    /// Parses an address. On failure returns false with the reason; on success
    /// <paramref name="error"/> is null. The type name is normalized to its
    /// canonical upper-case form on the result.
    /// </summary>
    public static bool TryParse(string? text, out NvlAddress address, out string? error)
    {
        address = default;
        // Every later false return reports this shape hint.
        error = UdpInterfaceConfig.AddressShapeHint;

        // Text without a '/' cannot be an NVLink address; report the expected format.
        if (text is null || text.IndexOf('/') < 0)
        {
            error = UdpInterfaceConfig.ExpectedAddressFormat;
            return false;
        }

        Match match = AddressRegex().Match(text);
        if (!match.Success)
        {
            return false;
        }

        int list = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        int offset = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // Upper-cased so "bool" and "BOOL" parse alike.
        string type = match.Groups[3].Value.ToUpperInvariant();
        // An omitted capacity becomes 80; fixed types reset it to 0 below.
        int capacity = match.Groups[4].Success
            ? int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture)
            : 80;

        // Five digits allow up to 99999, but list IDs and offsets must fit in 16 bits.
        if (list > 65535 || offset > 65535)
        {
            return false;
        }

        // These types need a capacity of 1..255 and a type size that is not zero.
        if (type is NvlTypes.Type.Bytes or NvlTypes.Type.BytesStuffing or NvlTypes.Type.String or NvlTypes.Type.WString)
        {
            if (capacity < 1 || capacity > 255 || NvlTypes.Size(type, capacity) == 0)
            {
                return false;
            }
        }
        else
        {
            // An explicit capacity is rejected even when it equals the default. A zero size
            // rejects the type name.
            if (match.Groups[4].Success || NvlTypes.Size(type, 0) == 0)
            {
                return false;
            }

            capacity = 0;
        }

        address = new NvlAddress(list, offset, type, capacity);
        error = null;
        return true;
    }

    /// <summary>
    /// Effective wire type for an NVLink signal: a declared type carrying a
    /// direction wins; otherwise the type is derived from the address kind.
    /// </summary>
    public static string EffectiveWireType(NvlAddress address, string? signalType)
        => SignalDirection.HasDirection(signalType) || IsSend(signalType ?? "") ? signalType!.Trim() : WireTypes.Scalar + address.Kind;

    /// <summary>True when a declared wire type would materialize at this address's kind.</summary>
    public static bool KindMatches(NvlAddress address, string? wireType)
        => UdpAddressParser.KindOfWire(wireType).ToString() == address.Kind;

    /// <summary>True when the wire type is transmit (engine to NVLink); everything else is receive.</summary>
    public static bool IsSend(string? wireType) => UdpAddressParser.IsSend(wireType);
}
