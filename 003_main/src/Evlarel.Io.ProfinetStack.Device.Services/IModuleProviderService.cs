/*
 * Service a module provider component offers to the device side. It serves record reads and
 * writes, per-AR notifications and I&M identification data. OnConnect lists the submodules
 * expected for an AR, OnApplicationReady lists the valid ones, and OnAbort takes only the AR id.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    public enum SWRevisionPrefix : byte
    {
        None = 0x00,
        RelasedVersion = 0x56, // official released version
        Rivision = 0x52, // device supports more than one SWREV
        Prototype = 0x50, // device is prototype;
        UnderTest = 0x55, // for tests or for early validation (i.e. FMEA)
        TestDevice = 0x54, // indicates hardware is modified
    }

    /// <summary>
    /// These are combinable flags: 0x0011 means both ProfileSpecific and IM4 are set.
    /// </summary>
    [global::System.Flags]
    public enum IMSupportedFlags : ushort
    {
        None = 0x0000,
        ProfileSpecific = 0x0001,
        IM4 = 0x0010,
    }

    public struct IM0Data
    {
        public ushort VendorID;

        [MaxStringSize(65)]
        public string OrderID;

        [MaxStringSize(17)]
        public string SerialNumber;

        public ushort HardwareRevision;

        public SWRevisionPrefix SWRevPrefix;

        public byte SWRevisionFunctionalEnhancement;

        public byte SWRevisionBugfix;

        public byte SWRevisionInternalChange;

        public ushort RevisionCounter;

        public ushort ProfileID;

        public ushort ProfileSpecificType;

        public IMSupportedFlags ImSupported;
    }

    public struct IM4Data
    {
        /// <summary>
        /// A fixed 54-byte signature, marshalled as a C++ byte array.
        /// </summary>
        [CppType("byte")] [ArraySize(54)]
        public byte[] Signature;
    }


    [RscComponentService]
    public interface IModuleProviderService
    {
        /// <summary>
        /// The request carries the AR id, the record address and the expected data length. The
        /// response returns the data together with a PNIOStatus.
        /// </summary>
        [RscMethod(1)]
        ReadResponse ReadRecord(ReadRequest request);

        [RscMethod(2)]
        WriteResponse WriteRecord(WriteRequest request);

        [RscMethod(3)]
        void OnConnect(ushort arid, RelatedSubmodule[] expectedSubmodules);

        [RscMethod(4)]
        void OnApplicationReady(ushort arid, RelatedSubmodule[] validSubmodules);

        [RscMethod(5)]
        void OnAbort(ushort arid);

        /// <summary>
        /// Try-style call: the bool reports whether outIM0Data was filled for the given submodule
        /// address.
        /// </summary>
        [RscMethod(6)]
        bool TryReadIM0Data(System.Internal.Commons.SubmoduleAddress address, out IM0Data outIM0Data);

        [RscMethod(7)]
        bool TryReadIM4Data(System.Internal.Commons.SubmoduleAddress address, out IM4Data outIM4Data);
    }
}
