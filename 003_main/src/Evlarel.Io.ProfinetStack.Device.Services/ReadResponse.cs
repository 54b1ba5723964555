using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    /// <summary>
    ///     Represents similar data structure as PNIO_READ_RES of ProfiNet stack.
    /// </summary>
    public struct ReadResponse
    {
        /// <summary>
        ///     Record data
        /// </summary>
        [CppType("byte")]
        public byte[] Data;

        /// <summary>
        /// ErrorState comes with Data, so check it before relying on the record bytes.
        /// </summary>
        public PNIOStatus ErrorState;

        public ushort AddData1;
        public ushort AddData2;
    }
}
