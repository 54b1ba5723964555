namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    public enum ChannelQualifier : uint
    {
        /// <summary>
        /// Good has no bit set; every other name is a single bit or a group mask.
        /// </summary>
        Good = 0x00000000,
        /// <summary>
        /// Group masks: MaintenanceRequired covers bits 7 to 16, MaintenanceDemanded bits 17 to 26
        /// and MaintenanceFault bits 27 to 31, while bits 3 to 6 fall in no group. The type has no
        /// Flags attribute, so test a value against a mask with a bitwise AND.
        /// </summary>
        MaintenanceRequired = 0x0001FF80,
        MaintenanceDemanded = 0x07FE0000,
        MaintenanceFault = 0xF8000000,

        Qualifier3 = 0x00000008, // Bit  3
        Qualifier4 = 0x00000010, // Bit  4
        Qualifier5 = 0x00000020, // Bit  5
        Qualifier6 = 0x00000040, // Bit  6
        Qualifier7 = 0x00000080, // Bit  7
        Qualifier8 = 0x00000100, // Bit  8
        Qualifier9 = 0x00000200, // Bit  9
        Qualifier10 = 0x00000400, // Bit 10
        Qualifier11 = 0x00000800, // Bit 11
        Qualifier12 = 0x00001000, // Bit 12
        Qualifier13 = 0x00002000, // Bit 13
        Qualifier14 = 0x00004000, // Bit 14
        Qualifier15 = 0x00008000, // Bit 15
        Qualifier16 = 0x00010000, // Bit 16 
        Qualifier17 = 0x00020000, // Bit 17
        Qualifier18 = 0x00040000, // Bit 18
        Qualifier19 = 0x00080000, // Bit 19
        Qualifier20 = 0x00100000, // Bit 20
        Qualifier21 = 0x00200000, // Bit 21
        Qualifier22 = 0x00400000, // Bit 22
        Qualifier23 = 0x00800000, // Bit 23
        Qualifier24 = 0x01000000, // Bit 24
        Qualifier25 = 0x02000000, // Bit 25
        Qualifier26 = 0x04000000, // Bit 26
        Qualifier27 = 0x08000000, // Bit 27
        Qualifier28 = 0x10000000, // Bit 28
        Qualifier29 = 0x20000000, // Bit 29
        Qualifier30 = 0x40000000, // Bit 30
        Qualifier31 = 0x80000000, // Bit 31
    }
}
