using System.Runtime.CompilerServices;

namespace Evlarel.Hardware.Nim.Services.Internal
{
    /// <summary>
    ///     A traffic class specifying the queues (queue index plus hash range) associated with this class.
    ///     This is essentially a copy of the Linux struct tc_to_netdev
    /// </summary>
    public struct TcQueueConfig
    {
        /// <summary>
        /// The class owns queues offset through offset + count - 1; count 2 with offset 4 gives
        /// queues 4 and 5.
        /// </summary>
        public byte count;
        public byte offset;
    }
}
