/*
 * Enums that configure signal conversion: connector slots for source and target in each value
 * kind, integer conditions, rounding, connector modes and word widths. In each enum, the first
 * member is the zero value an unset field takes.
 */
namespace dalnebex.Conversion;

public enum ConnectorSlot
{
    SourceBool,
    SourceInt,
    SourceFloat,
    TargetBool,
    TargetInt,
    TargetFloat,
}

public enum IntCondition
{
    NotZero,
    Equals,
    GreaterOrEqual,
}

public enum RoundingMode
{
    Round,
    Truncate,
}

public enum SignalConnectorMode
{
    Copy,
    IntToBool,
    BoolToInt,
    BitFromWord,
    BitToWord,
    Scale,
}

public enum ValueKind
{
    Bool,
    Int,
    Real,
}

public enum WordWidth
{
    Byte,
    Word,
    DWord,
}
