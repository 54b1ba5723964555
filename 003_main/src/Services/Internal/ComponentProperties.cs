/*
 * Groups a component's name, type name and library name, each string bounded by MaxStringSize 512.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.System.Acf.Services.Internal
{
    /// <summary>
    /// Properties of a created component
    /// </summary>
    public struct ComponentProperties
    {
        [MaxStringSize(512)]
        public string Name;

        [MaxStringSize(512)]
        public string TypeName;

        [MaxStringSize(512)]
        public string LibraryName;
    }
}
