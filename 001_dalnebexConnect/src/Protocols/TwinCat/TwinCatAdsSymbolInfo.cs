namespace dalnebex.Connect.Protocols.TwinCat
{
    /// <summary>
    /// Typ, Größe, Kategorie und Adresse (IndexGroup/IndexOffset) eines ADS-Symbols.
    /// </summary>
    internal readonly record struct TwinCatAdsSymbolInfo(
        string TypeName, int ByteSize, TwinCAT.TypeSystem.DataTypeCategory Category,
        uint IndexGroup, uint IndexOffset);
}
