using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Mitsubishi;

/// <summary>
/// One MELSEC signal address: <see cref="Device"/> plus a device number and an
/// optional explicit value type. Immutable.
/// </summary>
internal readonly record struct MitsubishiAddress(
    MitsubishiDevice Device,
    int Number,
    MitsubishiValueType ValueType,
    bool ExplicitType)
{
    /// <summary>Static capabilities of this address's device code.</summary>
    public MitsubishiDeviceInfo Info => MitsubishiAddressParser.InfoOf(Device);

    /// <summary>True for X/Y/M/S/SM, whose value carries its own bit address.</summary>
    public bool IsBit => Info.IsBit;

    /// <summary>Number of device elements this declaration spans (INT32/REAL = 2).</summary>
    public int Span => ValueType is MitsubishiValueType.Int32 or MitsubishiValueType.Float ? 2 : 1;

    /// <summary>
    /// Wire service kind implied by the value type, ignoring declaration-level
    /// signal direction.
    /// </summary>
    public string WireKind => ValueType switch
    {
        MitsubishiValueType.Bool => "Bool",
        MitsubishiValueType.Float => "Float",
        _ => "Int",
    };

    /// <summary>Device number in its device's own numbering base (hex for X/Y/W).</summary>
    public string WireNumber => MitsubishiAddressParser.FormatNumber(Device, Number);

    /// <summary>Canonical task name, e.g. <c>D2201:INT32</c>.</summary>
    public string Normalized
    {
        get
        {
            var head = $"{Device}{WireNumber}";
            // Bool and Int16 carry no suffix, e.g. X1F, D100, D100:INT32, W1A:REAL.
            return ValueType switch
            {
                MitsubishiValueType.Int32 => head + ":INT32",
                MitsubishiValueType.Float => head + ":REAL",
                _ => head,
            };
        }
    }
}

/// <summary>
/// Parses and normalizes MELSEC signal addresses from human-readable text forms
/// — <c>D2201</c>, <c>X10</c>, <c>M0</c>, <c>D2201:INT32</c>, <c>W1:REAL</c> —
/// into a <see cref="MitsubishiAddress"/>.
///
/// X, Y and W numbers are hexadecimal; M/S/SM/D/R/SD/T/C are decimal.
/// </summary>
internal static partial class MitsubishiAddressParser
{
    /// <summary>Highest device number accepted by the parser.</summary>
    public const int MaxNumber = 0xFFFFFF;

    /// <summary>
    /// SM and SD come before S and D. Otherwise "SD10" could match as S with the hex number D10.
    /// The number accepts hex digits for every device.
    /// </summary>
    [GeneratedRegex(
        @"^(SM|SD|X|Y|M|S|D|W|R|T|C)([0-9A-F]+)(?::([A-Z0-9]+))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AddressRegex();

    /// <summary>
    /// Columns are IsBit, IsHex, ReadOnly, CsvMaxAddress and description. Only SM and SD are
    /// read-only. Hex limits are written in hex to match their numbering.
    /// </summary>
    private static readonly Dictionary<MitsubishiDevice, MitsubishiDeviceInfo> Devices = new()
    {
        [MitsubishiDevice.X] = new(MitsubishiDevice.X, true, true, false, 0x1FFF, "Input"),
        [MitsubishiDevice.Y] = new(MitsubishiDevice.Y, true, true, false, 0x1FFF, "Output"),
        [MitsubishiDevice.M] = new(MitsubishiDevice.M, true, false, false, 32767, "Internal relay"),
        [MitsubishiDevice.S] = new(MitsubishiDevice.S, true, false, false, 0xFFF, "Step relay"),
        [MitsubishiDevice.SM] = new(MitsubishiDevice.SM, true, false, true, 0x7FF, "Special internal relay"),
        [MitsubishiDevice.D] = new(MitsubishiDevice.D, false, false, false, 12287, "Data register"),
        [MitsubishiDevice.W] = new(MitsubishiDevice.W, false, true, false, 0x1FFF, "Link register"),
        [MitsubishiDevice.R] = new(MitsubishiDevice.R, false, false, false, 32767, "File register iQ-R"),
        [MitsubishiDevice.SD] = new(MitsubishiDevice.SD, false, false, true, 0x7FF, "Special register"),
        [MitsubishiDevice.T] = new(MitsubishiDevice.T, false, false, false, 2047, "Timer"),
        [MitsubishiDevice.C] = new(MitsubishiDevice.C, false, false, false, 1023, "Counter"),
    };

    /// <summary>
    /// The dictionary indexer throws for a device missing from the table.
    /// </summary>
    public static MitsubishiDeviceInfo InfoOf(MitsubishiDevice device) => Devices[device];

    /// <summary>
    /// X 31 gives "1F" and D 31 gives "31". Invariant culture keeps digits locale-free.
    /// </summary>
    public static string FormatNumber(MitsubishiDevice device, int number)
        => Devices[device].IsHex
            ? number.ToString("X", CultureInfo.InvariantCulture)
            : number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Applies the configured data type to a word address without an explicit
    /// type; without one, a float signal type selects <see cref="MitsubishiValueType.Float"/>.
    /// </summary>
    public static MitsubishiAddress ResolveValueType(MitsubishiAddress address, string? dataType, string? signalType)
    {
        // An explicit suffix or a bit device is never overridden by configuration.
        if (address.ExplicitType || address.IsBit)
        {
            return address;
        }

        var text = (dataType ?? "").Trim();
        // An unknown name falls through silently with its error discarded. A name that parses to
        // the enum's default value also falls through to the signal-type check.
        if (text.Length > 0 && TryParseType(text, out var type, out _) && type != default)
        {
            return address with { ValueType = type };
        }

        // Case-insensitive substring match, so any signal type containing "float" counts.
        if (!string.IsNullOrEmpty(signalType) && signalType.Contains("Float", StringComparison.OrdinalIgnoreCase))
        {
            return address with { ValueType = MitsubishiValueType.Float };
        }

        return address;
    }

    /// <summary>
    /// Effective wire type of a signal. A configured input/output direction is
    /// authoritative; otherwise the address's wire kind picks the matching read.
    /// </summary>
    public static string EffectiveWireType(MitsubishiAddress address, string? signalType)
    {
        if (SignalDirection.HasDirection(signalType))
        {
            // A directional signal type is returned as configured, only trimmed.
            return signalType!.Trim();
        }

        // Float gives "ReadFloat", Bool gives "ReadBool", and both integer widths give "ReadInt".
        return "Read" + address.WireKind;
    }

    /// <summary>
    /// Parses a data-type name (<c>BOOL</c>/<c>BIT</c>, <c>INT16</c>/<c>SHORT</c>/<c>INT</c>/<c>WORD</c>,
    /// <c>INT32</c>/<c>DINT</c>/<c>DWORD</c>, <c>FLOAT</c>/<c>REAL</c>).
    /// </summary>
    public static bool TryParseType(string text, out MitsubishiValueType type, out string? error)
    {
        // Trimmed and upper-cased, so "dint " and "DINT" are equal.
        switch (text.Trim().ToUpperInvariant())
        {
            case "BOOL" or "BIT":
                type = MitsubishiValueType.Bool;
                break;

            case "INT16" or "SHORT" or "INT":
            case "WORD":
                type = MitsubishiValueType.Int16;
                break;

            case "INT32" or "DINT" or "DWORD":
                type = MitsubishiValueType.Int32;
                break;

            case "FLOAT" or "REAL":
                type = MitsubishiValueType.Float;
                break;

            default:
                // Assigned only because out parameters must be; callers must check the return
                // value.
                type = MitsubishiValueType.Bool;
                error = $"Unknown data type '{text}'.";
                return false;
        }

        error = null;
        return true;
    }
}
