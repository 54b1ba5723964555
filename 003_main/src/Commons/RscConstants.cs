namespace Evlarel.Base.Rsc.Commons.Services
{
    /// <summary>
    /// Constants shared by RSC service contracts
    /// </summary>
    public static class RscConstants
    {
        /// <summary>
        /// Provider name of the framework services, used in [RscService]
        /// </summary>
        public const string EvlarelFrameworkProductName = "Evlarel";
    }
}
