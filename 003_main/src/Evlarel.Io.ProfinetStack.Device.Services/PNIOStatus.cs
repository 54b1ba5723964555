using System.Runtime.CompilerServices;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    /// <summary>
    ///     Represents the similar data structure as PNIOStatus of ProfiNet stack.
    /// </summary>
    public struct PNIOStatus
    {
        /// <summary>
        /// Four single bytes; a default instance has every code at zero.
        /// </summary>
        public byte ErrorCode;
        public byte ErrorDecode;
        public byte ErrorCode1;
        public byte ErrorCode2;
    }
}
