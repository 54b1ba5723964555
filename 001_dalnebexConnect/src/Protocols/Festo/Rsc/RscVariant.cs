/*
 * Holds an RSC value as a tree. Scalars sit in Value, child values of structs, arrays, enumerators
 * and wrappers sit in Items, and an array's element descriptor sits in Element. From maps a CLR
 * value to an RSC type after normalizing it. ToClrValue goes the other way: it unwraps object and
 * security-token wrappers, masks secure strings and flattens composites into bracketed text.
 * Normalize reduces enums, decimals, dates and other values to primitives or invariant strings.
 */
using System.Globalization;

namespace dalnebex.Connect.Protocols.Festo.Rsc
{
    /// <summary>A typed RSC value. Variant/object/security-token values own exactly one nested value.</summary>
    internal sealed record RscVariant
    {
        /// <summary>
        /// Optional named parameters let the factories below set only what they need, for example
        /// Items and Element for an array.
        /// </summary>
        public RscVariant(RscType Type, object? Value = null, IReadOnlyList<RscVariant>? Items = null, RscDescriptor? Element = null) => (this.Type, this.Value, this.Items, this.Element) = (Type, Value, Items, Element);

        public RscType Type { get; init; }
        public object? Value { get; init; }
        public IReadOnlyList<RscVariant>? Items { get; init; }
        public RscDescriptor? Element { get; init; }

        public void Deconstruct(out RscType Type, out object? Value, out IReadOnlyList<RscVariant>? Items, out RscDescriptor? Element)
        {
            Type = this.Type;
            Value = this.Value;
            Items = this.Items;
            Element = this.Element;
        }

        public static RscVariant From(object? value)
        {
            value = Normalize(value);
            // After Normalize, anything that is not a listed primitive is a string, so it becomes
            // Utf8String. For example, 1.5m becomes a double and maps to Real64, and a DateTime
            // becomes IEC text and maps to Utf8String.
            var type = value switch
            {
                null => RscType.Void, bool => RscType.Bool, sbyte => RscType.Int8, byte => RscType.Uint8,
                short => RscType.Int16, ushort => RscType.Uint16, int => RscType.Int32, uint => RscType.Uint32,
                long => RscType.Int64, ulong => RscType.Uint64, float => RscType.Real32, double => RscType.Real64,
                _ => RscType.Utf8String
            };
            return new RscVariant(type, value);
        }

        public static RscVariant Struct(params RscVariant[] fields) => new(RscType.Struct, Items: fields);
        public static RscVariant Sequence(RscDescriptor element, params RscVariant[] values) => new(RscType.Array, Items: values, Element: element);
        public static RscVariant Enumerator(params RscVariant[] values) => new(RscType.Enumerator, Items: values);

        /// <summary>
        /// Composites recurse through their Items and join the children with Rs.ListSeparator, so a
        /// struct of 1 and 2 gives "[1", the separator, then "2]". Object and security-token
        /// wrappers return their single child's value.
        /// </summary>
        public object? ToClrValue() => Type switch
        {
            RscType.Object or RscType.SecurityToken => Items![0].ToClrValue(),
            RscType.SecureString => Rs.SecureStringMask,
            RscType.Struct or RscType.Array or RscType.Enumerator => "[" + string.Join(Rs.ListSeparator, Items!.Select(v => Convert.ToString(v.ToClrValue(), CultureInfo.InvariantCulture))) + "]",
            _ => Normalize(Value)
        };

        /// <summary>
        /// An enum becomes its underlying integer type, so a byte-backed enum value comes back as a
        /// byte.
        /// </summary>
        public static object? Normalize(object? value)
        {
            try
            {
                return value switch
                {
                    null or bool or sbyte or byte or short or ushort or int or uint or long or ulong or float or double or string => value,
                    Enum e => Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), CultureInfo.InvariantCulture),
                    decimal m => (double)m,
                    DateTime d => d.ToString(Rs.IecDateTimeFormat, CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture) ?? Rs.Null,
                    _ => value.ToString() ?? Rs.Null
                };
            }
            catch (Exception)
            {
                // Any failure while converting or formatting yields the value's type name instead
                // of throwing.
                return value?.GetType().FullName ?? Rs.Null;
            }
        }

        public override string ToString() => $"{Rs.VariantPrefix}{Type}{Rs.VariantSuffix}";
    }
}
