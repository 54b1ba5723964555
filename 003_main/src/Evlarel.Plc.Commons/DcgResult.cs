using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Commons.Domain
{
    /// <summary>
    /// Result of DCG restart request
    /// </summary>
    [Ignore]
    public struct DcgResult
    {
        // Type of result
        public DcgResultType Type;

        // Message, which adds details of result
        [MaxStringSize(256 * 2)]
        public string Message;

    }
}
