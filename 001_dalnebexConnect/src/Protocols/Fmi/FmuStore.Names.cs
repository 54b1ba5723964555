namespace dalnebex.Connect.Protocols.Fmi
{
    public sealed partial class FmuStore
    {
        /// <summary>True for a SHA-256 in hex: exactly 64 hex digits, either case.</summary>
        public static bool IsValidSha(string sha)
        {
            if (sha == null || sha.Length != 64)
            {
                return false;
            }
            foreach (var c in sha)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True for an extraction generation directory name: <c>extracted</c> or <c>extracted~N</c>
        /// with N a positive decimal number. Anything else (paths, dots, other names) is rejected.
        /// </summary>
        public static bool IsExtractedDirectoryName(string name)
        {
            if (name == ExtractedDirectoryName)
            {
                return true;
            }
            if (name == null || !name.StartsWith(ExtractedDirectoryName + "~", StringComparison.Ordinal))
            {
                return false;
            }
            var suffix = name.AsSpan(ExtractedDirectoryName.Length + 1);
            // N has 1 to 9 digits and no leading zero. It stays between 1 and 999,999,999, fits an
            // int, and each N has exactly one spelling.
            if (suffix.Length == 0 || suffix.Length > 9 || suffix[0] == '0')
            {
                return false;
            }
            foreach (var c in suffix)
            {
                // Only ASCII digits pass; char.IsDigit would also accept other Unicode digits.
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
