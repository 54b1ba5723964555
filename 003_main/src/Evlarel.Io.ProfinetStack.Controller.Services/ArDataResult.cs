using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Controller.Services.Internal
{
    /// <summary>
    ///     Value of one AR attribute
    /// </summary>
    [WbmAttribute]
    public struct ArDataResult
    {
        [MaxStringSize(256)]
        public string AttributeName;

        [MaxStringSize(512)]
        public string Value;
    }
}
