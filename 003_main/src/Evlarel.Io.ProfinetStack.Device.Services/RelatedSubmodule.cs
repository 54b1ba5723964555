using Evlarel.Io.ProfinetStack.System.Internal.Commons;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    /// <summary>
    ///     Expected submodule, which should be plugged from IO controler for given ARID.
    /// </summary>
    public struct RelatedSubmodule
    {
        /// <summary>
        ///     Submodule address
        /// </summary>
        public SubmoduleAddress Address;

        /// <summary>
        ///     Submodule Identifier number
        /// </summary>
        public uint SubmoduleIdentifier;
    }
}
