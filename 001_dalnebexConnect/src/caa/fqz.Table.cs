namespace caa
{
    /// <summary>
    /// The string table behind the <c>fqz</c> accessors: <see cref="abjm"/> caches each text by index and
    /// <see cref="abjn"/> returns the text stored for an index. Texts are added as the jobs that read them
    /// come into the build; undeclared accessors are written here as plain methods.
    /// </summary>
    internal partial class fqz
    {
        private static readonly string?[] abjm = new string?[16384];

        private static string abjn(int index, int offset, int length)
        {
            if (!Texts.TryGetValue(index, out var text))
                throw new KeyNotFoundException("No text is stored for string index " + index + ".");
            if (text.Length != length)
                throw new InvalidOperationException("String index " + index + " holds " + text.Length + " characters, " + length + " expected.");
            return abjm[index] = text;
        }

        private static readonly Dictionary<int, string> Texts = new()
        {
            [5704] = "signal", // BcS
            [5583] = "vector-index.json", // Bbj
            [5632] = "meta", // BCI
            [5633] = "embeddingModel", // BCi
            [5636] = "dimension", // BCK
            [5639] = "chunks", // BCl
            [5641] = "vector", // BCm
            [5643] = "fileHash", // BCn
            [12336] = "gsig_", // CoG
        };
    }
}
