namespace dalnebex.Connect.Core;

// Wire types handed to SignalStore.Register for signals a worker declares itself. The family
// word is what SignalValues.Default/Coerce and the SignalDataType families key on.

/// <summary>Wire types of generated (non-PLC) signals.</summary>
public static class SignalTypes
{
    /// <summary>
    /// Default and Coerce match families by case-insensitive substring, testing "bool", then
    /// "real"/"float", then "int". A new word that contains an earlier family's word lands in that
    /// earlier family.
    /// </summary>
    public const string Bool = "Bool";
    public const string Int = "Int";
    public const string Real = "Real";
    /// <summary>Direction prefix of a written signal (<c>Out…</c>).</summary>
    public const string Output = "Out";
}

/// <summary>Wire types of feedback/axis signals and the direction markers of discovered rows.</summary>
public static class SignalType
{
    public const string Bool = SignalTypes.Bool;
    public const string String = "String";
    /// <summary>
    /// The word is "Float", not "Real". Default and Coerce accept either word, so both give a float
    /// value.
    /// </summary>
    public const string Float32 = "Float";
    /// <summary>Placeholder type of a signal whose address could not be compiled: a plain number.</summary>
    public const string Analog = SignalTypes.Int;
    public const string In = SignalDirection.In;
    public const string Out = SignalDirection.Out;
}

/// <summary>Family words contained in a discovery binding type.</summary>
public static class SignalTypeNames
{
    public const string Bool = "Bool";
    public const string Float = "Float";
    public const string Int = "Int";
    public const string String = "String";
}

/// <summary>Canonical data-type words of the NVL/tracking registrations.</summary>
public static class DataType
{
    public const string Bool = "Bool";
    public const string Int = "Int";
    /// <summary>
    /// Int32 is the same word as Int, so both register as the same int family.
    /// </summary>
    public const string Int32 = "Int";
    public const string FloatSingle = "Float";
    public const string Text = "String";
}
