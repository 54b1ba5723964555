using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Controller.Services.Internal
{
    /// <summary>
    ///     Manufacturer specific diagnosis (USI) as read from the device
    /// </summary>
    [WbmAttribute]
    public struct UsiDiagnosisInformation
    {
        public ushort Usi;

        public byte[] Data;
    }
}
