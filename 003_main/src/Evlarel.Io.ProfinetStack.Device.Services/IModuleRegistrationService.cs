/*
 * Lets a provider component describe its modules to the device side. AddModules registers slots
 * with their submodules and returns a ushort array. The data port and IOCS or IOPS port methods
 * name a submodule by its address, and Plug or Pull change what is inserted at an address.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    public struct SubmoduleConfiguration
    {
        public ushort SubslotNumber;

        public uint SubmoduleID;

        public ushort InputDataLength;

        public ushort OutputDataLength;

        public bool IMCarrier;
    }

    public struct ModuleConfiguration
    {
        public uint API;

        public uint ModuleID;

        public ushort SlotNumber;

        public bool PlugExplicit;

        /// <summary>
        /// Holds one entry per subslot of this module.
        /// </summary>
        public SubmoduleConfiguration[] Submodules;
    }

    public struct DataPortDescription
    {
        [MaxStringSize(512)]
        public string Name;

        public uint DataOffset;

        public Evlarel.Plc.Meta.Commons.DataType BaseDataType;

        public uint ArraySize;
    }

    [RscComponentService]
    public interface IModuleRegistrationService
    {
        /// <summary>
        /// providerComponent names the registering component, capped at 512.
        /// </summary>
        [RscMethod(1)]
        ushort[] AddModules([MaxStringSize(512)] string providerComponent,
            ModuleConfiguration[] modules);

        [RscMethod(2)]
        void AddOutDataPort(System.Internal.Commons.SubmoduleAddress address, DataPortDescription port);

        [RscMethod(3)]
        void AddInDataPort(System.Internal.Commons.SubmoduleAddress address, DataPortDescription port);

        [RscMethod(4)]
        void AddIocsPort(System.Internal.Commons.SubmoduleAddress address,
            [MaxStringSize(64)] string portName);

        [RscMethod(5)]
        void AddIopsPort(System.Internal.Commons.SubmoduleAddress address,
            [MaxStringSize(64)] string portName);

        /// <summary>
        /// The ident number defaults to 0 when the caller omits it.
        /// </summary>
        [RscMethod(6)]
        void Plug(System.Internal.Commons.SubmoduleAddress submoduleAddress, uint submoduleIdentNumber = 0);

        [RscMethod(7)]
        void Pull(System.Internal.Commons.SubmoduleAddress submoduleAddress);
    }
}
