using System.Runtime.CompilerServices;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    /// <summary>
    ///     Represents similar data structure as PNIO_WRITE_RES of profinet stack.
    /// </summary>
    public struct WriteResponse
    {
        /// <summary>
        /// Only the status and the two additional values, with no record data, unlike ReadResponse.
        /// </summary>
        public PNIOStatus ErrorState;
        public ushort AddData1;
        public ushort AddData2;
    }
}
