/*
 * Turns a text token such as digin3 into a KukaRsiAddress holding a kind and a 1-based number, or
 * returns false with a reason. The input is trimmed and matched against one regex. The number is
 * then range-checked according to its kind, and every error message quotes the trimmed text.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.KukaRsi;

/// <summary>
/// Parses KUKA RSI address tokens.
///
/// Grammar (case-insensitive, channel index 1-based):
///
///   digin[N]      — DI array. N in [1..64]
///   digout[N]     — DO array. N in [1..64]
///   anain[N]      — AI array. N in [1..64]
///   anaout[N]     — AO array. N in [1..64]
///   axis[N]       — Axis position. N >= 1
///
/// Examples:
///   digin1
///   digout2
///   anain7
///   anaout3
///   axis1
/// </summary>
internal static partial class KukaRsiAddressParser
{
    /// <summary>
    /// Upper bound for digin and digout indexes: 64 passes, 65 fails.
    /// </summary>
    public const int MaxDigitalChannels = 64;
    public const int MaxAnalogChannels = 64;
    public const int MaxAxes = 12;

    /// <summary>
    /// At most five digits are allowed, so the largest value is 99999 and int.Parse cannot
    /// overflow. The anchors reject signs and inner spaces.
    /// </summary>
    [GeneratedRegex(@"^(digin|digout|anain|anaout|axis)(\d{1,5})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AddressRegex();

    public static bool TryParse(string? address, out KukaRsiAddress parsed, out string error)
    {
        parsed = default;
        // Null becomes an empty string, which the pattern rejects, so null and blank input fail
        // alike.
        var trimmed = address?.Trim() ?? string.Empty;
        var match = AddressRegex().Match(trimmed);
        if (!match.Success)
        {
            error = $"Invalid KUKA RSI address '{trimmed}'. Expected: digin1, digout1, anain1, anaout1, axis1";
            return false;
        }

        var idx = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // The pattern accepts leading zeros, so "digin0" or "axis000" parse to 0 and stop here.
        if (idx < 1)
        {
            error = $"Address '{trimmed}' has invalid channel index (must be >= 1)";
            return false;
        }

        // Matching ignores case, so the captured word keeps the input's case and is lowered first:
        // "DigOut2" maps to DigOut. Only "axis" reaches the default arm.
        var kind = match.Groups[1].Value.ToLowerInvariant() switch
        {
            "digin" => KukaRsiAddressKind.DigIn,
            "digout" => KukaRsiAddressKind.DigOut,
            "anain" => KukaRsiAddressKind.AnaIn,
            "anaout" => KukaRsiAddressKind.AnaOut,
            _ => KukaRsiAddressKind.Axis
        };

        // Only the four channel kinds are bounded, so an axis passes with any index from 1 to
        // 99999.
        if ((kind is KukaRsiAddressKind.DigIn or KukaRsiAddressKind.DigOut) && idx > MaxDigitalChannels)
        {
            error = $"Address '{trimmed}' exceeds max digital channels ({MaxDigitalChannels})";
            return false;
        }
        if ((kind is KukaRsiAddressKind.AnaIn or KukaRsiAddressKind.AnaOut) && idx > MaxAnalogChannels)
        {
            error = $"Address '{trimmed}' exceeds max analog channels ({MaxAnalogChannels})";
            return false;
        }

        // On every failure path, parsed stays default.
        parsed = new KukaRsiAddress(kind, idx);
        error = null;
        return true;
    }
}
