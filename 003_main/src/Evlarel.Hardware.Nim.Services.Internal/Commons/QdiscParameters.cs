using System.Runtime.CompilerServices;
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.Nim.Services.Internal
{
    /// <summary>
    ///     Traffic control configuration. This class mimes the general definitions of the Linux network interface driver
    ///     signatures.
    /// </summary>
    public struct QdiscParameters
    {
        /// <summary>
        ///     Number of available traffic classes
        /// </summary>
        public byte numberTc;

        /// <summary>
        ///     Maps user priority to traffic class
        /// </summary>
        [ArraySize(16)]
        public byte[] map;

        /// <summary>
        ///     Configuration per traffic class. This field must contain as many entries as specified by numberTc.
        /// </summary>
        public TcQueueConfig[] queues;

        /// <summary>
        ///     Whether priorities are mapped in hardware
        /// </summary>
        public byte hw;
    }
}
