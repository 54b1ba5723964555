namespace dalnebex.Conversion;

/// <summary>
/// The conversion engine of signal-to-signal mappings: which source/target kinds each mode
/// accepts, and the conversion of one value under <see cref="ConversionOptions"/>.
/// </summary>
public static class SignalConversion
{
    /// <summary>Bits of a word width: 8, 16 or 32.</summary>
    public static int WidthBits(WordWidth width) => width switch
    {
        WordWidth.Byte => 8,
        WordWidth.Word => 16,
        _ => 32,
    };

    /// <summary>True when <paramref name="bit"/> addresses a bit inside <paramref name="width"/>.</summary>
    public static bool BitFitsWidth(int bit, WordWidth width) => bit >= 0 && bit < WidthBits(width);

    /// <summary>The mask with <paramref name="bit"/> set or cleared.</summary>
    public static int SetMaskBit(int mask, int bit, bool on)
    {
        // Bits outside 0..31 leave the mask unchanged. C# takes the shift count mod 32, so 1 << 32
        // would set bit 0.
        if (bit < 0 || bit > 31) return mask;
        var flag = unchecked(1 << bit);
        return on ? mask | flag : mask & ~flag;
    }

    /// <summary>The word value of a bit mask: cut to the width, sign-extended when signed.</summary>
    public static int WordFromMask(int mask, WordWidth width, bool signed) => width switch
    {
        WordWidth.Byte => signed ? (sbyte)(mask & 0xFF) : mask & 0xFF,
        WordWidth.Word => signed ? (short)(mask & 0xFFFF) : mask & 0xFFFF,
        _ => mask,
    };

    /// <summary>Whether the mode converts a value of the source slot's kind into the target slot's kind.</summary>
    public static bool ModeAcceptsPair(SignalConnectorMode mode, ConnectorSlot source, ConnectorSlot target)
    {
        var s = SourceKind(source);
        var t = TargetKind(target);
        // A target slot given as source, or a source slot given as target, is rejected.
        if (s is null || t is null) return false;
        // This differs from TryConvert in two places: BitToWord here needs an Int target, while
        // TryConvert also takes a Bool target. Copy here also accepts Int to Real.
        return mode switch
        {
            SignalConnectorMode.Copy => s == t || (s == ValueKind.Int && t == ValueKind.Real),
            SignalConnectorMode.IntToBool => s == ValueKind.Int && t == ValueKind.Bool,
            SignalConnectorMode.BoolToInt => s == ValueKind.Bool && t == ValueKind.Int,
            SignalConnectorMode.BitFromWord => s == ValueKind.Int && t == ValueKind.Bool,
            SignalConnectorMode.BitToWord => s == ValueKind.Bool && t == ValueKind.Int,
            SignalConnectorMode.Scale => s != ValueKind.Bool && t != ValueKind.Bool,
            _ => false,
        };
    }

    /// <summary>
    /// Converts <paramref name="value"/> to <paramref name="target"/> under the options' mode.
    /// False when the mode does not take the pair, the bit lies outside the width, or a scaled
    /// result is not a finite number inside the target's range. For BitToWord a Bool target is
    /// the (optionally inverted) bit this source contributes; an Int target is the word holding
    /// only that bit.
    /// </summary>
    public static bool TryConvert(SignalValue value, ValueKind target, ConversionOptions options, out SignalValue result)
    {
        result = default;
        switch (options.Mode)
        {
            case SignalConnectorMode.Copy:
                if (value.Kind == target)
                {
                    // Invert acts only on Bool copies; Int and Real values pass unchanged.
                    result = value.Kind == ValueKind.Bool ? SignalValue.FromBool(value.Bool ^ options.Invert) : value;
                    return true;
                }
                if (value.Kind == ValueKind.Int && target == ValueKind.Real)
                {
                    result = SignalValue.FromReal(value.Int);
                    return true;
                }
                return false;

            case SignalConnectorMode.IntToBool:
                if (value.Kind != ValueKind.Int || target != ValueKind.Bool) return false;
                // Any condition other than Equals or GreaterOrEqual falls back to the not-zero
                // test.
                var on = options.Condition switch
                {
                    IntCondition.Equals => value.Int == options.CompareValue,
                    IntCondition.GreaterOrEqual => value.Int >= options.CompareValue,
                    _ => value.Int != 0,
                };
                result = SignalValue.FromBool(on ^ options.Invert);
                return true;

            case SignalConnectorMode.BoolToInt:
                if (value.Kind != ValueKind.Bool || target != ValueKind.Int) return false;
                // ^ binds tighter than ?:, so the inverted flag picks the value: true with Invert
                // gives FalseValue.
                result = SignalValue.FromInt(value.Bool ^ options.Invert ? options.TrueValue : options.FalseValue);
                return true;

            case SignalConnectorMode.BitFromWord:
                // The bit must fit the width: Byte allows 0 to 7, Word 0 to 15, and other widths 0
                // to 31.
                if (value.Kind != ValueKind.Int || target != ValueKind.Bool || !BitFitsWidth(options.Bit, options.Width)) return false;
                result = SignalValue.FromBool((((value.Int >> options.Bit) & 1) != 0) ^ options.Invert);
                return true;

            case SignalConnectorMode.BitToWord:
                if (value.Kind != ValueKind.Bool || !BitFitsWidth(options.Bit, options.Width)) return false;
                var bit = value.Bool ^ options.Invert;
                if (target == ValueKind.Bool)
                {
                    result = SignalValue.FromBool(bit);
                    return true;
                }
                if (target != ValueKind.Int) return false;
                // With bit 15 in a Word, a signed result is 0x8000 as -32768, and an unsigned
                // result is 32768. A false bit always gives 0.
                result = SignalValue.FromInt(WordFromMask(SetMaskBit(0, options.Bit, bit), options.Width, options.Signed));
                return true;

            case SignalConnectorMode.Scale:
                if (value.Kind == ValueKind.Bool || target == ValueKind.Bool) return false;
                // For example, Int 7 with Factor 0.5 and Offset 1 gives 4.5. Round makes that 5
                // and Truncate makes it 4; -4.5 rounds to -5.
                var x = (value.Kind == ValueKind.Int ? value.Int : value.Real) * options.Factor + options.Offset;
                // NaN or infinity, from large factors or Real inputs, fails here rather than
                // reaching the target.
                if (!double.IsFinite(x)) return false;
                if (target == ValueKind.Real)
                {
                    result = SignalValue.FromReal(x);
                    return true;
                }
                var rounded = options.Rounding == RoundingMode.Truncate
                    ? Math.Truncate(x)
                    : Math.Round(x, MidpointRounding.AwayFromZero);
                // Checked before the cast because casting an out-of-range double to int gives an
                // unspecified value in C#.
                if (rounded < int.MinValue || rounded > int.MaxValue) return false;
                result = SignalValue.FromInt((int)rounded);
                return true;

            default:
                return false;
        }
    }

    private static ValueKind? SourceKind(ConnectorSlot slot) => slot switch
    {
        ConnectorSlot.SourceBool => ValueKind.Bool,
        ConnectorSlot.SourceInt => ValueKind.Int,
        ConnectorSlot.SourceFloat => ValueKind.Real,
        _ => null,
    };

    private static ValueKind? TargetKind(ConnectorSlot slot) => slot switch
    {
        ConnectorSlot.TargetBool => ValueKind.Bool,
        ConnectorSlot.TargetInt => ValueKind.Int,
        ConnectorSlot.TargetFloat => ValueKind.Real,
        _ => null,
    };
}
