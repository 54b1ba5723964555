/*
 * Maps scalar ROS types to JSON values and to Connect signal kinds, and describes fields that may
 * be arrays or nested messages. `FromName` resolves a type name to a `RosPrimitive` that carries
 * its kind, range, float width and unit. On the read side, `RosPrimitiveMapping.TryRead` validates
 * a JSON node against that primitive, converts it to a CLR value for the requested signal kind,
 * and applies unit conversion through `RosConventions.ToConnect`. On the write side, `TryWrite`
 * converts the units back through `ToRos`, and `TryEncode` builds the node and then re-checks it
 * with `TryValidate`. `RosField` builds default JSON for a field, recursing into nested message
 * types.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.Ros;

/// <summary>
/// Scalar ROS type with its range and required Connect signal kind.
/// </summary>
internal sealed record RosPrimitive(
    RosPrimitiveKind Kind,
    string TypeName,
    decimal Minimum = 0,
    decimal Maximum = 0,
    int FloatBits = 64,
    RosUnit Unit = RosUnit.None)
{
    /// <summary>
    /// Float and Time primitives fall to the last arm, so both share that signal kind.
    /// </summary>
    public string DefaultSignalKind => Kind switch
    {
        RosPrimitiveKind.Bool => Out.Vi(),
        RosPrimitiveKind.String => Out.fm(),
        RosPrimitiveKind.Integer => Out.VJ(),
        _ => Out.fk()
    };

    /// <summary>
    /// Integers also accept the float-style kind of the default arm, so an integer field can feed
    /// that kind; every other kind must match exactly.
    /// </summary>
    public bool IsCompatible(string signalKind) =>
        signalKind == DefaultSignalKind ||
        (Kind == RosPrimitiveKind.Integer && signalKind == Out.fk());

    /// <summary>
    /// Resolves a fixed scalar ROS type.
    /// </summary>
    public static RosPrimitive? FromName(string name) => name switch
    {
        "bool" => new RosPrimitive(RosPrimitiveKind.Bool, Out.abm()),
        "string" => new RosPrimitive(RosPrimitiveKind.String, Out.abo()),
        "byte" or "char" or "uint8" => new RosPrimitive(RosPrimitiveKind.Integer, name, 0, 255),
        "int8" => new RosPrimitive(RosPrimitiveKind.Integer, name, -128, 127),
        "int16" => new RosPrimitive(RosPrimitiveKind.Integer, name, -32768, 32767),
        "uint16" => new RosPrimitive(RosPrimitiveKind.Integer, name, 0, 65535),
        "int32" => new RosPrimitive(RosPrimitiveKind.Integer, name, int.MinValue, int.MaxValue),
        "uint32" => new RosPrimitive(RosPrimitiveKind.Integer, name, 0, uint.MaxValue),
        "int64" => new RosPrimitive(RosPrimitiveKind.Integer, name, long.MinValue, long.MaxValue),
        "uint64" => new RosPrimitive(RosPrimitiveKind.Integer, name, 0, ulong.MaxValue),
        _ when name == Out.abT() => new RosPrimitive(RosPrimitiveKind.Float, Out.abt(), FloatBits: 32),
        "float32" => new RosPrimitive(RosPrimitiveKind.Float, Out.abt(), FloatBits: 32),
        _ when name == Out.abq() => new RosPrimitive(RosPrimitiveKind.Float, Out.abU()),
        "float64" => new RosPrimitive(RosPrimitiveKind.Float, Out.abU()),
        _ => null
    };

    public JsonNode CreateDefault() => Kind switch
    {
        RosPrimitiveKind.Bool => JsonValue.Create(false),
        RosPrimitiveKind.String => JsonValue.Create(Out.Ex()),
        RosPrimitiveKind.Float => JsonValue.Create(0.0),
        _ => JsonValue.Create(0)
    };

    /// <summary>
    /// Reads a JSON number without first rounding integers through double. This
    /// preserves the full unsigned 64-bit and signed 64-bit ranges on the wire.
    /// </summary>
    internal static bool TryInteger(JsonNode node, out decimal number)
    {
        // The signed read is tried first, and the unsigned read only gets values it rejects, so
        // both 64-bit ranges end up in a decimal without double rounding.
        if (RosWireProtocol.TryReadInt64(node, out var signed))
        {
            number = signed;
            return true;
        }
        if (RosWireProtocol.TryReadUInt64(node, out var unsigned))
        {
            number = unsigned;
            return true;
        }
        number = default;
        return false;
    }

    internal static bool TryTime(JsonNode value, out double seconds)
    {
        seconds = 0;
        // A time must be an object with both keys, seconds within int32 and nanoseconds below one
        // billion; for example, 5 and 250000000 yield 5.25 seconds.
        if (value is not JsonObject time || !time.ContainsKey(Out.abu()) ||
            !time.ContainsKey(Out.abV()) ||
            !RosWireProtocol.TryReadInt64(time[Out.abu()]!, out var second) ||
            second is < int.MinValue or > int.MaxValue ||
            !RosWireProtocol.TryReadUInt64(time[Out.abV()]!, out var nanosecond) ||
            nanosecond >= 1000000000UL)
        {
            return false;
        }
        seconds = second + nanosecond * 1e-9;
        return true;
    }

    public bool TryValidate(JsonNode value, out string error)
    {
        // The type error is preset and cleared only when the value is valid, so every failing kind
        // reports the same message.
        error = Out.abv() + TypeName + Out.pX();
        var valid = Kind switch
        {
            RosPrimitiveKind.Bool => value is JsonValue j && j.TryGetValue<bool>(out _),
            RosPrimitiveKind.String => RosWireProtocol.ReadString(value) != null,
            RosPrimitiveKind.Integer => TryInteger(value, out var whole) &&
                whole >= Minimum && whole <= Maximum,
            RosPrimitiveKind.Float => RosWireProtocol.TryReadDouble(value, out var number, out _) &&
                (double.IsNaN(number) || (double.IsFinite(number) && Math.Abs(number) <= (FloatBits == 32 ? float.MaxValue : double.MaxValue))),
            RosPrimitiveKind.Time => TryTime(value, out _),
            _ => false
        };
        if (valid) error = Out.Ex();
        return valid;
    }

    public bool TryEncode(object? value, out JsonNode? node, out string error)
    {
        node = null;
        error = Out.abv() + TypeName + Out.pX();
        switch (Kind)
        {
            case RosPrimitiveKind.Bool:
                if (value is not bool b) return false;
                node = JsonValue.Create(b);
                break;
            case RosPrimitiveKind.String:
                if (value is not string s) return false;
                node = JsonValue.Create(s);
                break;
            // CLR integers are serialized unchanged, and the range is enforced later by
            // TryValidate; an int 300 for uint8 is serialized, then rejected because 300 > 255.
            case RosPrimitiveKind.Integer when value is sbyte or byte or short or ushort or int or uint or long or ulong:
                node = JsonSerializer.SerializeToNode(value);
                break;
            // A decimal must be whole and within range, and the sign of Minimum picks ulong or
            // long so unsigned values above long.MaxValue survive.
            case RosPrimitiveKind.Integer when value is decimal dec:
                if (decimal.Truncate(dec) != dec || dec < Minimum || dec > Maximum)
                    return false;
                node = Minimum >= 0 ? JsonValue.Create((ulong)dec) : JsonValue.Create((long)dec);
                break;
            // Floating and other numeric inputs must be finite and whole, so 2.5 fails; the
            // checked cast turns out-of-range values, such as -1.0 for an unsigned type, into an
            // OverflowException that becomes false.
            case RosPrimitiveKind.Integer:
                if (!RosPrimitiveMapping.TryNumber(value, out var integer) ||
                    !double.IsFinite(integer) || Math.Truncate(integer) != integer)
                    return false;
                try
                {
                    node = Minimum >= 0
                        ? JsonValue.Create(checked((ulong)integer))
                        : JsonValue.Create(checked((long)integer));
                }
                catch (OverflowException)
                {
                    return false;
                }
                break;
            default:
                if (!RosPrimitiveMapping.TryNumber(value, out var number))
                    return false;
                if (Kind == RosPrimitiveKind.Time)
                {
                    if (!double.IsFinite(number)) return false;
                    // Flooring keeps nanoseconds positive for negative times: -1.25 gives -2
                    // seconds and 750000000 nanoseconds.
                    var seconds = Math.Floor(number);
                    var nanoseconds = Math.Round((number - seconds) * 1e9, MidpointRounding.AwayFromZero);
                    // Rounding can reach a whole second; 3.9999999999 leaves 999999999.9 ns, which
                    // rounds to 1e9 and carries to 4 seconds and 0 ns.
                    if (nanoseconds == 1e9)
                    {
                        seconds++;
                        nanoseconds = 0;
                    }
                    if (seconds < int.MinValue || seconds > int.MaxValue)
                        return false;
                    node = new JsonObject { [Out.abu()] = (int)seconds, [Out.abV()] = (uint)nanoseconds };
                    break;
                }
                if (Kind == RosPrimitiveKind.Float)
                {
                    if (double.IsNaN(number))
                    {
                        error = Out.Ex();
                        return true;
                    }
                    if (!double.IsFinite(number))
                        return false;
                    node = JsonValue.Create(number);
                }
                break;
        }
        // Each branch that builds a node ends here, so range and shape rules live only in
        // TryValidate, which also sets the final error.
        return TryValidate(node!, out error);
    }
}

internal static class RosPrimitiveMapping
{
    /// <summary>
    /// Only boxed numeric CLR types pass, so a string such as "5" or a bool is refused rather than
    /// parsed.
    /// </summary>
    internal static bool TryNumber(object? value, out double number)
    {
        number = 0;
        if (value is not sbyte and not byte and not short and not ushort and
            not int and not uint and not long and not ulong and not float and
            not double and not decimal)
            return false;
        number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    public static bool TryRead(RosPrimitive? primitive, string kind, JsonNode node, string unitMode,
        out object? value, out string error)
    {
        value = 0;
        // With no primitive, only the requested kind and the node's shape decide; with one, schema
        // validation runs first and its error is returned.
        if (primitive != null && !primitive.TryValidate(node, out error)) return false;
        error = Out.abZ() + kind + Out.pX();
        // Each kind branch also checks the node's shape, and a mismatch falls through to the final
        // false with the generic kind error set just above.
        if (kind == Out.Vi() && node is JsonValue b && b.TryGetValue<bool>(out var bit))
        {
            value = bit;
            error = Out.Ex();
            return true;
        }
        if (kind == Out.fm() && RosWireProtocol.ReadString(node) is { } text)
        {
            value = text;
            error = Out.Ex();
            return true;
        }
        if (kind == Out.VJ() && RosPrimitive.TryInteger(node, out var number))
        {
            // The integer kind is narrowed to int, so a uint32 value of 3000000000 passes
            // validation but fails here with a separate error.
            if (number >= int.MinValue && number <= int.MaxValue)
            {
                value = (int)number;
                error = Out.Ex();
                return true;
            }
            error = Out.abz();
            return false;
        }
        if (kind == Out.fk())
        {
            double decimalNumber;
            // For the float kind, times become seconds, integers are first read exactly and then
            // narrowed, and anything else is read as a double.
            if (primitive?.Kind == RosPrimitiveKind.Time)
            {
                if (!RosPrimitive.TryTime(node, out decimalNumber)) return false;
            }
            else if (primitive?.Kind == RosPrimitiveKind.Integer && RosPrimitive.TryInteger(node, out var integer))
            {
                decimalNumber = (float)integer;
            }
            else if (!RosWireProtocol.TryReadDouble(node, out decimalNumber, out _))
                return false;
            // Unit conversion runs before the range check, so a converted value that exceeds float
            // range is refused.
            decimalNumber = RosConventions.ToConnect(decimalNumber,
                primitive?.Unit ?? RosUnit.None, unitMode);
            if (double.IsNaN(decimalNumber) ||
                (double.IsFinite(decimalNumber) && Math.Abs(decimalNumber) <= float.MaxValue))
            {
                value = (float)decimalNumber;
                error = Out.Ex();
                return true;
            }
            error = Out.aCA();
        }
        return false;
    }

    public static bool TryWrite(RosPrimitive primitive, object value, string unitMode,
        out JsonNode? node, out string error)
    {
        // Units are converted only for numeric values, only when the unit is neither None nor
        // Time, and only when the unit mode differs, case-insensitively, from the Out.abM() mode.
        if (primitive.Unit is not RosUnit.None and not RosUnit.Time &&
            !string.Equals(unitMode, Out.abM(), StringComparison.OrdinalIgnoreCase) &&
            TryNumber(value, out var number))
            value = RosConventions.ToRos(number, primitive.Unit, unitMode);
        return primitive.TryEncode(value, out node, out error);
    }
}

/// <summary>
/// Ordered ROS field. Nested messages recursively contain the same structure,
/// allowing arbitrary schema depth.
/// </summary>
internal sealed record RosField(
    string Name,
    string TypeName,
    RosPrimitive? Primitive = null,
    RosMessageType? Nested = null,
    int ArrayLength = -1,
    RosUnit Unit = RosUnit.None)
{
    /// <summary>
    /// ArrayLength encodes the shape: below zero means a scalar, zero means an unbounded array, and
    /// a positive value is the fixed length.
    /// </summary>
    public RosArrayKind ArrayKind => ArrayLength < 0
        ? RosArrayKind.Scalar
        : ArrayLength == 0 ? RosArrayKind.Unbounded : RosArrayKind.Fixed;

    /// <summary>
    /// A nested message takes precedence over a primitive, and a field with neither yields null.
    /// </summary>
    public JsonNode? CreateElement()
        => Nested?.CreateMessage() ?? Primitive?.CreateDefault();

    public JsonNode? CreateDefault()
    {
        if (ArrayKind == RosArrayKind.Scalar) return CreateElement();
        var array = new JsonArray();
        // Unbounded arrays loop zero times and start empty, while a fixed length of 3 gets three
        // fresh default elements, so no node is shared between slots.
        for (var i = 0; i < ArrayLength; i++) array.Add(CreateElement());
        return array;
    }
}
