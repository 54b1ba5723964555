/*
 * Locates a submodule by API, slot and subslot number, and is marked Ignore.
 */
using System.Runtime;
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.System.Internal.Commons

{
    [Ignore]
    public struct SubmoduleAddress
    {
        public uint API;
        public ushort SlotNumber;
        public ushort SubslotNumber;
    }
}
