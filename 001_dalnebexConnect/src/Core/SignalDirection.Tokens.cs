namespace dalnebex.Connect.Core;

public static partial class SignalDirection
{
    /// <summary>Direction markers of <c>signals[].type</c> (see <see cref="DeriveDirectionFromArea"/>).</summary>
    public const string In = "In";
    public const string Out = "Out";

    /// <summary>Spelled-out markers of the TwinCAT wire types (<c>InputText</c>, <c>OutputText</c>).</summary>
    public const string Input = "Input";
    public const string Output = "Output";

    /// <summary>Send side of a UDP datagram signal.</summary>
    public const string Send = "Send";

    /// <summary>Family words of a wire type.</summary>
    public const string Text = "Text";
    /// <summary>
    /// Number and Bool hold the same strings as SignalDataType.Float and SignalDataType.Bool, even
    /// though Number is named differently.
    /// </summary>
    public const string Number = "float";
    public const string Bool = "bool";
    public const string Real = "real";

    /// <summary>Discovery directions: the device is read, or written.</summary>
    public const string Read = "Read";
    public const string Write = "Write";
    /// <summary>
    /// These are aliases. ReadFromPlc and InputSignal equal Read, and Unknown equals ToBeDecided,
    /// so a comparison against either spelling matches.
    /// </summary>
    public const string ReadFromPlc = Read;
    public const string InputSignal = Read;
    public const string ToBeDecided = "ReadWrite";
    public const string Unknown = ToBeDecided;

    /// <summary>The marker of a signal Connect writes into the PLC (its input).</summary>
    public const string WriteToPlc = In;

    /// <summary>
    /// True when the wire type marks a PLC input, i.e. a value Connect writes: it begins with the
    /// <see cref="In"/> marker (not the word <c>Int</c>) or names <see cref="Input"/>.
    /// </summary>
    public static bool IsInput(string type)
    {
        // Null or blank is never an input.
        if (string.IsNullOrWhiteSpace(type))
        {
            return false;
        }

        string t = type.Trim();
        // The word matches anywhere, in any case, so "PLCInputInt" and "InputText" are inputs.
        if (t.Contains(Input, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // "InBool" is an input. "Int16" and "Integer" are not, because they begin with "Int".
        return t.StartsWith(In, StringComparison.OrdinalIgnoreCase)
               && !t.StartsWith("Int", StringComparison.OrdinalIgnoreCase);
    }
}
