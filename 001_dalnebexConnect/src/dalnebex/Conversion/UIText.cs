/*
 * Constant English fragments for the messages of the signal-mapping checks, with kind names,
 * separators and quote marks; each numbered group reads as one sentence when its parts are joined
 * in number order with names and numbers between them.
 */
using System;
namespace dalnebex.Conversion;


/// <summary>Texts of the signal-mapping checks.</summary>
public static class UIText
{
    public const string SigKindBool = "Bool";
    public const string SigKindInt = "Int";
    public const string SigKindReal = "Real";
    public const string SigArrow = " → ";
    public const string SigSeparator = ", ";
    public const string SigQuote = "'";
    public const string SigModeNone = "none";
    /// <summary>Wire type the integer read of a mapping source is coerced with.</summary>
    public const string SigCtxFmt = "int";
    /// <summary>
    /// Joined with values, rows 1 to 4 read as Mapping 'A' → 'B' (BitToWord): and rows 5 to 8 then
    /// as bit 16 does not fit W, which holds bits 0 to 15.; row 9 is a whole clause taking no
    /// value.
    /// </summary>
    public const string SigMapRow1 = "Mapping '";
    public const string SigMapRow2 = "' → '";
    public const string SigMapRow3 = "' (";
    public const string SigMapRow4 = "): ";
    public const string SigMapRow5 = "bit ";
    public const string SigMapRow6 = " does not fit ";
    public const string SigMapRow7 = ", which holds bits 0 to ";
    public const string SigMapRow8 = ".";
    public const string SigMapRow9 = "a signal has an unknown value type, so the conversion cannot be checked.";
    public const string SigStrictProduces = "the signals give ";
    public const string SigStrictBut = " but ";
    public const string SigStrictAccepts = " accepts only ";
    public const string SigMixed1 = "Signal '";
    public const string SigMixed2 = "' is built from bits, but mapping '";
    public const string SigMixed3 = ") is not BitToWord; a bit word takes BitToWord mappings only.";
    /// <summary>
    /// Joined with values these read as Bit 3 of 'W' is set by more than one mapping: followed by
    /// the mappings and a closing full stop.
    /// </summary>
    public const string SigDupBit1 = "Bit ";
    public const string SigDupBit2 = " of '";
    public const string SigDupBit3 = "' is set by more than one mapping: ";
    public const string SigDupBit4 = ".";
    public const string SigDupSrc1 = "' feeds ";
    public const string SigDupSrc2 = " bits of '";
    public const string SigDupSrc3 = "'; a source may feed one bit only.";
}
