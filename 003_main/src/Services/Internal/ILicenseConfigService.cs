using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Lm.Services.Internal;

namespace Evlarel.System.Lm.Services.Internal
{
    /// <summary>
    /// This service provides methods for changing license configuration parameters.
    /// </summary>
    [RscService("Evlarel")] [Wbm()]
    public interface ILicenseConfigService
    {
        /// <summary>
        /// This method sets license configuration parameters
        /// </summary>
        /// <param name="parameters">configuration parameters</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(1)]
        LicenseServiceError SetParameters(Parameter[] parameters);

        /// <summary>
        /// This method reads license configuration parameters
        /// </summary>
        /// <param name="parameters">configuration parameters</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(2)]
        LicenseServiceError GetParameters(out Parameter[] parameters);
    }
}
