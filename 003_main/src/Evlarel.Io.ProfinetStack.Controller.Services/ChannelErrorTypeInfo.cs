using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Controller.Services.Internal
{
    /// <summary>
    ///     Texts of a channel error type
    /// </summary>
    [WbmAttribute]
    public struct ChannelErrorTypeInfo
    {
        [MaxStringSize(256)]
        public string Text;

        [MaxStringSize(1024)]
        public string HelpText;
    }
}
