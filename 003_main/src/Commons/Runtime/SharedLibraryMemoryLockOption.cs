namespace Evlarel.System.Commons.Runtime
{
    /// <summary>
    /// Passed to LoadLibrary over RSC. None is the zero value and is distinct from Nothing.
    /// </summary>
    public enum SharedLibraryMemoryLockOption : uint
    {
        None                   = 0,
        Nothing                = 1,
        Library                = 2,
        LibraryAndDependencies = 3,
    }
}
