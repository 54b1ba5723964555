using System.Runtime.CompilerServices;
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    /// <summary>
    ///     Represents the similar data structure as PNIO_READ_REQ of ProfiNet stack.
    /// </summary>
    public struct ReadRequest
    {
        /// <summary>
        ///     Unique UserID (StationName)
        /// </summary>
        public ushort ARID;

        public RecordAddress Address;

        /// <summary>
        /// dataLength is the only size in the request; the bytes themselves come back in
        /// ReadResponse.Data.
        /// </summary>
        public uint dataLength;
    }
}
