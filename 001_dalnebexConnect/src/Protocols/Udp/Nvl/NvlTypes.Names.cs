using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Udp.Nvl;

/// <summary>IEC 61131-3 type names of CODESYS network variable lists, and the NVL codec's messages.</summary>
internal static class CN
{
    /// <summary>
    /// These names are the exact keys that Size, TryRead, TryCoerce and Write switch on. The switch
    /// compares ordinally, so a lower-case "int" matches none of them and falls to the default
    /// branch.
    /// </summary>
    public const string BOOL = "BOOL";
    public const string BYTE = "BYTE";
    public const string SINT = "SINT";
    public const string USINT = "USINT";
    public const string INT = "INT";
    public const string UINT = "UINT";
    public const string WORD = "WORD";
    public const string DINT = "DINT";
    public const string UDINT = "UDINT";
    public const string DWORD = "DWORD";
    public const string REAL = "REAL";
    public const string TIME = "TIME";
    public const string LREAL = "LREAL";
    public const string STRING = "STRING";
    public const string WSTRING = "WSTRING";

    /// <summary>
    /// Thrown by the default branch of both TryRead and Write when the address type matches none of
    /// the constants above.
    /// </summary>
    public const string NVL0008 = "NVL0008: the address has no NVL data type the codec can read or write.";
}

internal static partial class NvlTypes
{
    /// <summary>Address type tokens that are not fixed-width scalars.</summary>
    public static class Type
    {
        public const string Array = "ARRAY";
        /// <summary>
        /// Reuses the CN constants so the address token and the codec's switch key stay one string.
        /// </summary>
        public const string String = CN.STRING;
        public const string WString = CN.WSTRING;
        public const string Bytes = "BYTES";
        public const string BytesStuffing = "BYTES_STUFFING";
    }

    /// <summary>Buffer kinds a slot binds to; named as the value kinds of <see cref="SignalCoercion.Kind"/>.</summary>
    public static class BufferKind
    {
        public const string Array = "Array";
        /// <summary>
        /// Taken via nameof so this kind stays equal to the enum member name if that member is
        /// renamed.
        /// </summary>
        public const string Text = nameof(SignalCoercion.Kind.Text);
        public const string Blob = "Blob";
        public const string Scalar = "Scalar";
    }

    public const string CapacityOpen = "(";
    public const string CapacityClose = ")";

    /// <summary>The value kind of a fixed-width IEC type: Bool, Float or Int.</summary>
    public static string ScalarKind(string type) => type switch
    {
        CN.BOOL => nameof(SignalCoercion.Kind.Bool),
        CN.REAL or CN.LREAL => nameof(SignalCoercion.Kind.Float),
        _ when Size(type, 0) > 0 => nameof(SignalCoercion.Kind.Int),
        _ => BufferKind.Scalar,
    };
}
