using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.WandelbotsNova;

/// <summary>
/// One parsed address. Immutable, so it is safe to hand to the background worker's tag dictionary.
/// Build with <c>new NovaAddress(kind, number, ioName)</c>, or <c>NovaAddressParser.TryParse</c> to
/// validate user input.
/// </summary>
/// <param name="Kind">The address kind.</param>
/// <param name="Number">
/// The axis number, 1 to 12. Unused for the other kinds.
/// </param>
/// <param name="IoName">
/// The I/O name as the interface config carries it, for <see cref="NovaAddressKind.Io"/>.
/// </param>
internal readonly record struct NovaAddress(NovaAddressKind Kind, int Number, string IoName)
{
    /// <summary>
    /// The wire type of the node this signal rides, or <c>null</c> when the address does not fix one
    /// (an I/O).
    /// </summary>
    public string? FixedWireType => Kind switch
    {
        NovaAddressKind.Axis => ByteVerbs.uz(),
        NovaAddressKind.Io => null,
        _ => ByteVerbs.va(),
    };

    /// <summary>The canonical spelling of the address.</summary>
    public string Normalized => Kind switch
    {
        NovaAddressKind.Axis => ByteVerbs.vf() + Number.ToString(CultureInfo.InvariantCulture),
        NovaAddressKind.Io => ByteVerbs.vg() + IoName,
        NovaAddressKind.ProgRun => ByteVerbs.wu(),
        NovaAddressKind.ProgStop => ByteVerbs.wv(),
        _ => ByteVerbs.ww(),
    };

    /// <summary>
    /// The effective wire type for a signal.
    /// </summary>
    /// <remarks>
    /// Where the address fixes no type, a signal type with an explicit direction is used as it is.
    /// </remarks>
    public string EffectiveWireType(string signalType)
        => FixedWireType ?? (dalnebex.Connect.Core.SignalDirection.HasDirection(signalType)
            ? signalType
            : ByteVerbs.vaa());
}

/// <summary>
/// Parses and validates the <c>address</c> forms of a Nova interface: <c>axisN</c> (N 1 to 12),
/// <c>io:NAME</c>, and <c>prog:run</c> / <c>prog:stop</c> / <c>prog:loop</c>.
/// </summary>
internal static partial class NovaAddressParser
{
    /// <summary>The largest axis number a motion group has.</summary>
    public const int MaxAxes = 12;

    /// <summary>
    /// The wire type an I/O write defaults to when no signal declares one explicitly.
    /// </summary>
    public const string DefaultIoType = "PLCOutputBool";

    /// <summary>
    /// At most three digits are taken, so "axis0" or "axis99" still match and get the range message
    /// below instead of the generic one. IgnoreCase also lets "AXIS3" and "Prog:Run" through.
    /// Exactly one of the three groups succeeds on a match.
    /// </summary>
    [GeneratedRegex(@"^axis(\d{1,3})$|^io:(.+)$|^prog:(run|stop|loop)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AddressRegex();

    /// <summary>Validates and parses a config address; <c>false</c> with a reason on any other form.</summary>
    public static bool TryParse(string? address, out NovaAddress parsed, out string? error)
    {
        // Failure paths leave the default value in parsed, so callers must check the return value.
        parsed = default!;
        // A null address goes through the same match as any other input instead of throwing.
        string a = address?.Trim() ?? ByteVerbs.cg();

        Match m = AddressRegex().Match(a);
        if (!m.Success)
        {
            error = $"Nova Address '{a}' is not supported. Use axisN (N 1 to {MaxAxes}), io:NAME, or prog:run / prog:stop / prog:loop";
            return false;
        }
        if (m.Groups[1].Success)
        {
            // Three digits at most, so this parse cannot overflow an int. For example, "axis13"
            // passes the regex but is rejected here.
            int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            if (n < 1 || n > MaxAxes)
            {
                error = $"Nova Address '{a}': axis number must be 1 to {MaxAxes}";
                return false;
            }
            parsed = new NovaAddress(NovaAddressKind.Axis, n, ByteVerbs.cg());
        }
        else if (m.Groups[2].Success)
        {
            // The address was trimmed as a whole, but "io:   " still matches .+ and only shows up
            // as empty after this trim.
            string ioName = m.Groups[2].Value.Trim();
            if (ioName.Length == 0)
            {
                error = $"Nova Address '{a}': io: needs the I/O name";
                return false;
            }
            parsed = new NovaAddress(NovaAddressKind.Io, 0, ioName);
        }
        else
        {
            // The regex is case-insensitive, so "RUN" arrives here and is lowercased first. Only
            // run, stop or loop can match, so anything that is neither of the first two is loop.
            NovaAddressKind kind = m.Groups[3].Value.ToLowerInvariant() switch
            {
                var r when r == ByteVerbs.wa() => NovaAddressKind.ProgRun,
                var s when s == ByteVerbs.wb() => NovaAddressKind.ProgStop,
                _ => NovaAddressKind.ProgLoop,
            };
            parsed = new NovaAddress(kind, 0, ByteVerbs.cg());
        }

        // The error is null only on success.
        error = null;
        return true;
    }

    /// <summary>Whether an effective wire type carries an I/O value.</summary>
    public static bool IsIoValueType(string wireType)
        => wireType.Contains(ByteVerbs.vi(), StringComparison.OrdinalIgnoreCase)
           || wireType.Contains(ByteVerbs.wc(), StringComparison.OrdinalIgnoreCase)
           || wireType.Contains(ByteVerbs.wd(), StringComparison.OrdinalIgnoreCase);
}
