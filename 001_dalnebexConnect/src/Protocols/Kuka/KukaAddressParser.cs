using System.Globalization;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Kuka;

/// <summary>A parsed KUKA <c>{Kind}[{N}]</c> TCS address.</summary>
internal readonly record struct KukaAddress(KukaAddressKind Kind, int Number)
{
    /// <summary>0-based bit / array index (the 1-based <see cref="Number"/> minus one).</summary>
    public int Index => Number - 1;

    /// <summary>TCS type a connector-side register for this signal uses — and the one its wire reading coerces to.</summary>
    public string WireType => Kind switch
    {
        KukaAddressKind.In => "Bool",
        KukaAddressKind.Out => "Bool",
        _ => "Float",
    };

    /// <summary>
    /// Canonical lower-case form with leading zeros dropped, e.g. "OUT007" gives "out7".
    /// </summary>
    public string Normalized => Kind switch
    {
        KukaAddressKind.In => "in" + Number,
        KukaAddressKind.Out => "out" + Number,
        _ => "axis" + Number,
    };
}

/// <summary>Parses symbolic KUKA addresses (<c>in#</c>, <c>out#</c>, <c>axis#</c>).</summary>
internal static partial class KukaAddressParser
{
    /// <summary><c>$IN</c>/<c>$OUT</c> bit ceiling.</summary>
    public const int MaxDigitalBits = 8192;

    /// <summary>Number of axis values carried per frame.</summary>
    public const int FrameAxisCount = 6;

    /// <summary>
    /// Five digits at most keeps int.Parse below int.MaxValue; IgnoreCase accepts "IN3" or "Axis2".
    /// </summary>
    [GeneratedRegex(@"^(in|out|axis)(\d{1,5})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AddressRegex();

    /// <summary>Parses <c>in# / out# / axis#</c> (1-based), <c>in1</c>…<c>out8192</c>; bit counts are clamped by the caller.</summary>
    public static bool TryParse(string? address, out KukaAddress parsed, out string? error)
    {
        parsed = default;
        // Null becomes empty, which fails the match and is reported as ''.
        string trimmed = address?.Trim() ?? "";
        Match match = AddressRegex().Match(trimmed);
        if (!match.Success)
        {
            error = $"Unknown TCS address '{trimmed}' — use in#/out#/axis# (e.g. in1, out4096, axis3).";
            return false;
        }

        int number = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // Groups are matched case-insensitively, so they are lowered before the switch; the regex
        // leaves only "axis" for the default arm.
        KukaAddressKind kind = match.Groups[1].Value.ToLowerInvariant() switch
        {
            "in"  => KukaAddressKind.In,
            "out" => KukaAddressKind.Out,
            _     => KukaAddressKind.Axis,
        };
        // Zero still passes the regex ("in0", "axis000"), so the 1-based rule is enforced here.
        if (number < 1)
        {
            error = $"Invalid TCS address '{trimmed}' — numbers are 1-based (in1, out1, axis1).";
            return false;
        }
        if (kind != KukaAddressKind.Axis && number > MaxDigitalBits)
        {
            error = $"Invalid TCS address '{trimmed}' — digital signals go up to {MaxDigitalBits}.";
            return false;
        }
        parsed = new KukaAddress(kind, number);
        error = null;
        return true;
    }
}
