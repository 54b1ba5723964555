using System.Text;

namespace dalnebex.Connect.Protocols.Festo.Rsc
{
    /// <summary>Text and formatting settings of the RSC value codec.</summary>
    internal static class Rs
    {
        /// <summary>Windows-1252, the ANSI code page of the controller's <c>AnsiString</c> values. Reading it
        /// registers the code-page provider, without which .NET only knows the Unicode and Latin-1 encodings.</summary>
        public static readonly int AnsiCodePageSetting = RegisterCodePages(1252);

        /// <summary>IEC 61131-3 DATE_AND_TIME text: <c>yyyy-MM-dd-HH:mm:ss</c> with milliseconds.</summary>
        public const string IecDateTimeFormat = "yyyy-MM-dd-HH:mm:ss.fff";
        public const string ListSeparator = ", ";
        public const string Null = "null";
        /// <summary>Stands in for a secure string's content, which is never surfaced.</summary>
        public const string SecureStringMask = "********";
        public const string VariantPrefix = "RscVariant(";
        public const string VariantSuffix = ")";

        /// <summary>
        /// This runs only from the initializer of AnsiCodePageSetting. Const members such as
        /// IecDateTimeFormat are inlined and do not trigger it.
        /// </summary>
        private static int RegisterCodePages(int codePage)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return codePage;
        }
    }
}
