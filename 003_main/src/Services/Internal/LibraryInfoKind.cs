namespace Evlarel.System.Acf.Services.Internal
{
    /// <summary>
    /// Item of library information to query
    /// </summary>
    public enum LibraryInfoKind : uint
    {
        None = 0,
        Version,
        BinaryPath,
        Vendor,
    }
}
