using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Commons.Domain
{
    /// <summary>
    /// Indicates, whether DCG restart request succeded
    /// </summary>
    [Ignore]
    public enum DcgResultType : uint
    {
        // No result
        None = 0,

        // DCG restart request was successful
        Success = 1,

        // DCG request was refused due device without gateway
        Refused = 2

    }

}
