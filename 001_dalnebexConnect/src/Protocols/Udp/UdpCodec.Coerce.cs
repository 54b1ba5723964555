/*
 * Converts a value written from the web or API side into the bool, int or float that the address's
 * type needs. A refusal is reported through the error text rather than by throwing.
 */
using System.Globalization;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Udp;

internal static partial class UdpCodec
{
    /// <summary>
    /// Coerces a value written from the web/API side to the CLR type <see cref="Write"/> expects
    /// for the address (bool, int or float). Integers beyond 32 bits and non-finite reals are
    /// refused with <paramref name="error"/>.
    /// </summary>
    public static bool TryCoerce(object? value, UdpAddress address, out object coerced, out string error)
    {
        // Coerced starts as false, and every refusal leaves it at that value.
        coerced = false;
        error = "";
        if (value is null)
        {
            error = "an empty value";
            return false;
        }
        try
        {
            switch (address.Type)
            {
                case UdpValueType.Bool:
                    coerced = value is bool b ? b : SignalValues.Coerce(value, "bool");
                    return true;
                case UdpValueType.Int:
                {
                    var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // The range check runs on the double before the cast, so 2147483648 or NaN is
                    // refused. A value of 12.5 passes and rounds to 12, because Math.Round rounds
                    // halves to even.
                    if (!double.IsFinite(d) || d < int.MinValue || d > int.MaxValue)
                    {
                        error = $"value '{d.ToString(CultureInfo.InvariantCulture)}' is out of range for INT [{int.MinValue}..{int.MaxValue}]";
                        return false;
                    }
                    coerced = value is int i ? i : (int)Math.Round(d);
                    return true;
                }
                // Every address type other than Bool and Int takes the REAL path.
                default:
                {
                    // Convert.ToSingle turns a double such as 1e39 into infinity, which the finite
                    // check then refuses.
                    var f = value is float fv ? fv : Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    if (!float.IsFinite(f))
                    {
                        error = $"value '{f.ToString(CultureInfo.InvariantCulture)}' is not a finite REAL";
                        return false;
                    }
                    coerced = f;
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // Conversion failures, such as the text "abc", end here; the message names the address
            // type rather than quoting the exception.
            error = $"value '{value}' is not accepted for {UdpAddress.TypeName(address.Type)}";
            return false;
        }
    }
}
