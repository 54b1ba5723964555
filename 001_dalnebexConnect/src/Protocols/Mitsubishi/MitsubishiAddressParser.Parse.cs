/*
 * Turns address text into a MitsubishiAddress in one pass: trim, match the regex, resolve the
 * device and its info, read the number in that device's base, then apply and check an optional
 * type suffix. The address is built only after those checks, and a last check makes sure the whole
 * value stays within MaxNumber. Each failure returns false with a message that quotes the trimmed
 * input.
 */
using System.Globalization;

namespace dalnebex.Connect.Protocols.Mitsubishi;

internal static partial class MitsubishiAddressParser
{
    /// <summary>
    /// Parses <c>{Device}{Number}[:{Type}]</c>, e.g. <c>D2201</c>, <c>X1F</c>, <c>W1:REAL</c>.
    /// X, Y and W numbers are hexadecimal, all others decimal. Bit devices are always BOOL;
    /// word devices default to INT16 unless a <c>:TYPE</c> suffix sets the value type explicitly.
    /// On failure returns false with the reason in <paramref name="error"/>.
    /// </summary>
    public static bool TryParse(string? text, out MitsubishiAddress address, out string? error)
    {
        // Set first so every early return leaves a defined out value.
        address = default;
        // Null is treated like blank text and gives the empty-address error.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            error = "Address is empty (expected e.g. D100, X1F, M0 or D200:INT32).";
            return false;
        }

        var match = AddressRegex().Match(trimmed);
        if (!match.Success)
        {
            error = $"Address '{trimmed}' invalid - expected <device><number>[:<type>] with device X, Y, M, S, SM, D, W, R, SD, T or C.";
            return false;
        }

        // Enum.Parse throws rather than returning false if group 1 is not an enum member.
        var device = Enum.Parse<MitsubishiDevice>(match.Groups[1].Value, ignoreCase: true);
        var info = InfoOf(device);
        var digits = match.Groups[2].Value;
        // AllowHexSpecifier accepts bare hex digits with no "0x" prefix, so X1F reads as 31.
        // NumberStyles.None accepts plain digits only, with no sign or spaces, so D2201 reads as
        // 2201.
        var style = info.IsHex ? NumberStyles.AllowHexSpecifier : NumberStyles.None;
        // A digit string too long for an int also fails TryParse and gets the same message.
        if (!int.TryParse(digits, style, CultureInfo.InvariantCulture, out var number) || number > MaxNumber)
        {
            error = info.IsHex
                ? $"Address '{trimmed}': '{digits}' is not a hexadecimal {device} number."
                : $"Address '{trimmed}': '{digits}' is not a decimal {device} number ({device} is numbered decimally; only X, Y and W are hexadecimal).";
            return false;
        }

        // The default type applies when there is no suffix: bit devices get Bool and word devices
        // Int16.
        var valueType = info.IsBit ? MitsubishiValueType.Bool : MitsubishiValueType.Int16;
        var explicitType = false;
        if (match.Groups[3].Success)
        {
            if (!TryParseType(match.Groups[3].Value, out var parsedType, out var typeError))
            {
                error = $"Address '{trimmed}': {typeError}";
                return false;
            }
            // A suffix may not change a device's kind; the two checks below reject a non-BOOL type
            // on a bit device and BOOL on a word device.
            if (info.IsBit && parsedType != MitsubishiValueType.Bool)
            {
                error = $"Address '{trimmed}': {device} is a bit device and only carries BOOL.";
                return false;
            }
            if (!info.IsBit && parsedType == MitsubishiValueType.Bool)
            {
                error = $"Address '{trimmed}': {device} is a word device; address a bit device (X, Y, M, S, SM) for BOOL.";
                return false;
            }
            valueType = parsedType;
            explicitType = true;
        }

        var parsed = new MitsubishiAddress(device, number, valueType, explicitType);
        // number + Span - 1 is the last device number the value covers. With Span 2 at number N, N
        // + 1 must not exceed MaxNumber.
        if (number + parsed.Span - 1 > MaxNumber)
        {
            error = $"Address '{trimmed}' runs past the highest device number.";
            return false;
        }

        address = parsed;
        error = null;
        return true;
    }
}
