namespace dalnebex.Connect.Protocols.Fmi
{
    /// <summary>
    /// Canonical FMI data-type tokens. <see cref="FmiVariableMap.CanonicalDataType"/> folds the model
    /// description's type names (upper-cased) onto <see cref="Real"/>, <see cref="Integer"/>,
    /// <see cref="Boolean"/> and <see cref="String"/>; these are also the tokens the FMI worker switches on.
    /// </summary>
    public static class FmuVariableType
    {
        /// <summary>
        /// These tokens are compared against upper-cased model-description type names, so they must
        /// stay upper case.
        /// </summary>
        public const string Real = "REAL";
        public const string Real32 = "FLOAT32";
        public const string Real64 = "FLOAT64";
        /// <summary>Every integer the co-simulation master exchanges is a 32-bit int (its <c>SetInt/GetInt</c>).</summary>
        public const string Integer = "SINT";
        /// <summary>
        /// INT32 and INT64 both fold onto Integer, so a 64-bit declared type is exchanged as a
        /// 32-bit int.
        /// </summary>
        public const string Int32 = "INT32";
        public const string Int64 = "INT64";
        public const string Boolean = "BOOL";
        public const string Bool = "BOOLEAN";
        public const string String = "STRING";
        public const string Text = "TEXT";
        /// <summary>
        /// CanonicalDataType does not fold this token; TryMap maps it onto Integer with the _DI
        /// suffix.
        /// </summary>
        public const string Enumeration = "ENUMERATION";
    }

    /// <summary>Values of the FMI <c>causality</c> attribute.</summary>
    public static class FmuCausality
    {
        public const string Input = "input";
        public const string Output = "output";
        public const string Parameter = "parameter";
        public const string StructuralParameter = "structuralParameter";
    }

    /// <summary>Values of the FMI <c>variability</c> attribute.</summary>
    public static class FmuVariability
    {
        public const string Constant = "constant";
        public const string Discrete = "discrete";
    }

    /// <summary>Literal forms of FMI start values.</summary>
    public static class FmuLiterals
    {
        public const string BoolTrue = "true";
        public const string BoolFalse = "false";
        /// <summary>
        /// The numeric forms are accepted alongside true/false. Comparison is exact, so "True"
        /// matches neither.
        /// </summary>
        public const string BoolTrueNumeric = "1";
        public const string BoolFalseNumeric = "0";
        /// <summary>Shortest text that parses back to the same double.</summary>
        public const string RoundTripNumberFormat = "R";
    }

    /// <summary>Wire-type suffixes of FMI signals: <c>_BL</c> bool, <c>_FL</c> float, <c>_DI</c> int, <c>_SD</c> string.</summary>
    public static class SignalSuffixes
    {
        public const string Bool = "_BL";
        public const string Float = "_FL";
        public const string Int32 = "_DI";
        public const string String = "_SD";
    }

    /// <summary>Wire-type prefixes of FMI signals: values written into the FMU, and values read from it.</summary>
    public static class SignalPrefixes
    {
        /// <summary>
        /// A prefix plus a suffix forms the wire type. For example, an input Real becomes
        /// "Input_FL" and an output Real "Signal_FL".
        /// </summary>
        public const string Input = "Input";
        public const string Signal = "Signal";
    }
}
