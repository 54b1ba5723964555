/*
 * Holds a node's vendor and device numbers with an order identifier and location, using
 * MaxStringSize limits of 64 and 256.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Controller.Services.Internal
{
    /// <summary>
    ///     Manufacturer specific identification and location
    /// </summary>
    [WbmAttribute]
    public struct NodeIdentityInfo
    {
        public ushort VendorId;

        public ushort DeviceId;

        [MaxStringSize(64)]
        public string OrderId;

        [MaxStringSize(256)]
        public string Location;
    }
}
