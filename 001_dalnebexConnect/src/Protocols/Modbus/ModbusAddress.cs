/*
 * Parses text Modbus addresses into a register table kind, a zero-based offset and an optional bit
 * index within a 16-bit register. TryParse strips an optional ".bit" suffix, matches the rest
 * against a prefix-plus-digits pattern, then picks the table from the prefix or, for five-digit
 * unprefixed numbers, from the leading digit, and subtracts the classic base where it applies.
 * Parse throws FormatException carrying TryParse's error text.
 */
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Protocols.Modbus;

public readonly struct ModbusAddress
{
    /// <summary>
    /// The whole string must match: an optional table name or abbreviation, an optional colon, then
    /// decimal digits, ignoring case, so "hr:12" and "HoldingRegisters12" both pass.
    /// </summary>
    private static readonly Regex AddressPattern = new("^(?:(?<prefix>HoldingRegisters|InputRegisters|DiscreteInputs|Coils|HR|IR|DI|[HIRDC]):?)?(?<offset>\\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private ModbusAddress(ModbusRegisterKind kind, int offset, int? bit)
    {
        Kind = kind;
        Offset = offset;
        Bit = bit;
    }

    public ModbusRegisterKind Kind { get; }

    public int Offset { get; }

    public int? Bit { get; }

    /// <summary>
    /// Gives the first number of each table's classic one-based range, so subtracting it turns
    /// 40001 into offset 0 and 40010 into 9.
    /// </summary>
    private static int ClassicBase(ModbusRegisterKind kind) => kind switch
    {
        ModbusRegisterKind.Coil => 1,
        ModbusRegisterKind.DiscreteInput => 10001,
        ModbusRegisterKind.Input => 30001,
        ModbusRegisterKind.Holding => 40001,
        _ => 0,
    };

    public static bool TryParse(string address, out ModbusAddress result, out string? error)
    {
        result = default;
        error = null;
        // Null, empty and all-whitespace input fail here before any trimming.
        if (string.IsNullOrWhiteSpace(address))
        {
            error = "Modbus address is empty.";
            return false;
        }

        var value = address.Trim();
        int? bit = null;
        var dotIndex = value.IndexOf('.');
        if (dotIndex >= 0)
        {
            var bitText = value[(dotIndex + 1)..];
            // Register bits run 0 to 15; an empty or non-numeric suffix after the first dot fails
            // too.
            if (!int.TryParse(bitText, out var parsedBit) || parsedBit < 0 || parsedBit > 15)
            {
                error = $"Invalid bit index '{bitText}' in Modbus address '{address}'. Use Bit in the item instead.";
                return false;
            }

            bit = parsedBit;
            // The suffix is cut off before matching because the pattern allows digits only.
            value = value[..dotIndex];
        }

        var match = AddressPattern.Match(value);
        if (!match.Success)
        {
            error = $"Modbus address '{address}' is invalid. Use HR/IR/DI/C (or H:/I:/D:/C:) and the number, or classic Modicon 4xxxx/3xxxx/1xxxx/0xxxx addresses.";
            return false;
        }

        var prefix = match.Groups["prefix"].Value.ToUpperInvariant();
        var rawOffsetText = match.Groups["offset"].Value;
        // Example: unprefixed "30010" has five digits and leading 3, so it selects Input.
        var kind = prefix switch
        {
            "H" or "HR" or "HOLDINGREGISTERS" => ModbusRegisterKind.Holding,
            "I" or "IR" or "INPUTREGISTERS" => ModbusRegisterKind.Input,
            "D" or "DI" or "DISCRETEINPUTS" => ModbusRegisterKind.DiscreteInput,
            "C" or "COILS" => ModbusRegisterKind.Coil,
            // Unprefixed classic address: the leading digit names the table (0/1/3/4xxxx).
            "" when rawOffsetText.Length == 5 => rawOffsetText[0] switch
            {
                '0' => ModbusRegisterKind.Coil,
                '1' => ModbusRegisterKind.DiscreteInput,
                '3' => ModbusRegisterKind.Input,
                _ => ModbusRegisterKind.Holding,
            },
            _ => ModbusRegisterKind.Holding,
        };

        // The pattern already guarantees digits, so this fails only when the number overflows an
        // int.
        if (!int.TryParse(rawOffsetText, out var rawOffset))
        {
            error = $"Modbus address '{address}' has an invalid offset.";
            return false;
        }

        int offset;
        // Example: "40010" and "H40010" both become Holding offset 9, while "HR40010" stays offset
        // 40010.
        if (rawOffsetText.Length == 5 && prefix.Length <= 1)   // HR/IR/DI and named tables take the plain number
        {
            var classicBase = ClassicBase(kind);
            offset = rawOffset - classicBase;
            // A five-digit number under its table's base, such as "H00005", is refused instead of
            // yielding a negative offset.
            if (offset < 0)
            {
                error = $"Modbus classic address '{address}' is below {kind} base {classicBase}.";
                return false;
            }
        }
        else
        {
            offset = rawOffset;
        }

        // Coils and discrete inputs are already single bits, so a bit suffix is only accepted on
        // holding and input registers.
        if (bit.HasValue && (kind == ModbusRegisterKind.Coil || kind == ModbusRegisterKind.DiscreteInput))
        {
            error = $"Register kind {kind} in Modbus address '{address}' is bit-addressed; bit access is only supported for holding/input registers.";
            return false;
        }

        result = new ModbusAddress(kind, offset, bit);
        return true;
    }

    public static ModbusAddress Parse(string address)
    {
        if (!TryParse(address, out var result, out var error))
            throw new FormatException(error);

        return result;
    }

    /// <summary>
    /// Example: Holding offset 9 with bit 3 prints as "Holding:9.3".
    /// </summary>
    public override string ToString() => Bit.HasValue ? $"{Kind}:{Offset}.{Bit}" : $"{Kind}:{Offset}";
}
