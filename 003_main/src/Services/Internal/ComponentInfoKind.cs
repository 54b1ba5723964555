namespace Evlarel.System.Acf.Services.Internal
{
    /// <summary>
    /// Item of component information to query
    /// </summary>
    public enum ComponentInfoKind : uint
    {
        None = 0,
        TypeName,
        LibraryName,
        State,
    }
}
