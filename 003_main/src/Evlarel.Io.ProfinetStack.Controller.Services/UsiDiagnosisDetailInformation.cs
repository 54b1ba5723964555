using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Controller.Services.Internal
{
    /// <summary>
    ///     Texts of a USI diagnosis
    /// </summary>
    [WbmAttribute]
    public struct UsiDiagnosisDetailInformation
    {
        [MaxStringSize(256)]
        public string Text;

        [MaxStringSize(1024)]
        public string HelpText;
    }
}
