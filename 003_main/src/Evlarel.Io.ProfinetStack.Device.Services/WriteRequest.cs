using System.Runtime.CompilerServices;
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    /// <summary>
    /// Represents similar data structure as PNIO_WRITE_REQ of profinet stack.
    /// </summary>
    public struct WriteRequest
    {
        /// <summary>
        /// Unique UserID (StationName)
        /// </summary>
        public ushort ARID;

        /// <summary>
        /// Unlike ReadRequest there is no length field; the size travels as the length of Data.
        /// </summary>
        public RecordAddress Address;

        /// <summary>
        /// Record data
        /// </summary>
        [CppType("byte")]
        public byte[] Data;
    }
}
