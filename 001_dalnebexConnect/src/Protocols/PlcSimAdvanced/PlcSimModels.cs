using System;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

public static class PlcSimErrorCodes
{
    /// <summary>
    /// Only positive codes count as warnings; zero and negative codes do not.
    /// </summary>
    public static bool IsWarning(this PlcSimErrorCode code) => code > 0;
    public static bool IsNotUpToDate(this PlcSimErrorCode code) => code == PlcSimErrorCode.NotUpToDate;

    /// <summary>
    /// Codes not declared in the enum print as their number, so an undeclared 42 gives "42".
    /// </summary>
    public static string Describe(this PlcSimErrorCode code) => Enum.IsDefined(code)
        ? code.ToString()
        : $"{(int)code}";
}

/// <summary>
/// One simulator tag: its name, data area, primitive type and whether it is an array element.
/// </summary>
public sealed record PlcSimTagInfo(string Name, PlcSimArea Area, PlcSimPrimitiveType PrimitiveType, bool IsArrayElement);

/// <summary>A <c>(bool, int, real)</c> value of a simulator tag.</summary>
public struct PlcSimValue
{
    /// <summary>The value's primitive type; selects which of the union-style fields is meaningful.</summary>
    public PlcSimPrimitiveType Type;
    /// <summary>Value when <see cref="Type"/> is Bool.</summary>
    public bool Bool;
    /// <summary>Value when <see cref="Type"/> is one of the integer types.</summary>
    public long Integer;
    /// <summary>Value when <see cref="Type"/> is one of the floating-point types.</summary>
    public double Real;

    /// <summary>
    /// Compares only the field that Type selects, so leftover data in the other fields never
    /// matters.
    /// </summary>
    public bool SameAs(in PlcSimValue other)
    {
        if (Type != other.Type)
        {
            return false;
        }
        return Type switch
        {
            PlcSimPrimitiveType.Bool => Bool == other.Bool,
            PlcSimPrimitiveType.Float or PlcSimPrimitiveType.Double => Real.Equals(other.Real),
            _ => Integer == other.Integer,
        };
    }
}

/// <summary>
/// Reusable carrier for one batched tag operation.
/// </summary>
public sealed class PlcSimBatch
{
    /// <summary>
    /// The arrays are sized once and capacity is a hard limit: callers must not Add more than
    /// capacity entries between resets.
    /// </summary>
    public PlcSimBatch(int capacity)
    {
        Names = new string[capacity];
        Values = new PlcSimValue[capacity];
        ErrorCodes = new PlcSimErrorCode[capacity];
        Changed = new bool[capacity];
    }

    public string[] Names { get; }
    public PlcSimValue[] Values { get; }
    public PlcSimErrorCode[] ErrorCodes { get; }
    public bool[] Changed { get; }
    /// <summary>Number of valid entries.</summary>
    public int Count { get; private set; }
    /// <summary>Whether at least one tag changed.</summary>
    public bool AnyChanged { get; set; }

    /// <summary>
    /// Only rewinds Count; old array contents stay until Add overwrites them.
    /// </summary>
    public void Reset()
    {
        Count = 0;
        AnyChanged = false;
    }

    /// <summary>Appends a tag and returns its index.</summary>
    public int Add(string name, PlcSimPrimitiveType type)
    {
        // Slots are reused after Reset, so every per-slot field is reinitialised here.
        int i = Count++;
        Names[i] = name;
        Values[i] = new PlcSimValue { Type = type };
        ErrorCodes[i] = PlcSimErrorCode.Ok;
        Changed[i] = false;
        return i;
    }
}

/// <summary>Exception carrying a simulator status code.</summary>
public sealed class PlcSimApiException : Exception
{
    /// <summary>The simulator status code that triggered this exception.</summary>
    public PlcSimErrorCode Code { get; }

    public PlcSimApiException(string message, PlcSimErrorCode code, Exception inner = null) : base(message, inner)
    {
        Code = code;
    }
}
