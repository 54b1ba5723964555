/*
 * Two small RSC value types. RscDateTime keeps the raw 64-bit date-time: the low 62 bits are ticks
 * and the top two bits are the kind, as in DateTime.ToBinary. It prints the value as IEC text, or
 * as the raw number if the ticks fall outside the DateTime range. RscVersion prints as four
 * invariant dot-separated parts.
 */
using System.Globalization;

namespace dalnebex.Connect.Protocols.Festo.Rsc
{
    internal readonly record struct RscDateTime(ulong Bits)
    {
        public override string ToString()
        {
            var ticks = unchecked((long)Bits & 0x3FFFFFFFFFFFFFFF);
            if (ticks > DateTime.MaxValue.Ticks) return Bits.ToString(CultureInfo.InvariantCulture);
            var kind = (Bits >> 62) switch { 1 => DateTimeKind.Utc, 2 or 3 => DateTimeKind.Local, _ => DateTimeKind.Unspecified };
            return new DateTime(ticks, kind).ToString(Rs.IecDateTimeFormat, CultureInfo.InvariantCulture);
        }
    }

    internal readonly record struct RscVersion(int Major, int Minor, int Build, int Revision)
    {
        public override string ToString() => FormattableString.Invariant($"{Major}.{Minor}.{Build}.{Revision}");
    }
}
