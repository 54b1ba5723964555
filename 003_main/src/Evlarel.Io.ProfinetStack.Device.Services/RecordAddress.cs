/*
 * Addresses a data record by API, slot, subslot and record index.
 */
namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    public struct RecordAddress
    {
        public uint API;
        public ushort SlotNumber;
        public ushort SubslotNumber;
        public ushort Index;
    }
}
