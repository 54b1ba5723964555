using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Lm.Services.Internal;

namespace Evlarel.System.Lm.Services.Internal
{
    /// <summary>
    /// This service provides methods for creation and validation of license updates via files
    /// </summary>
    /// <remarks>
    /// license update process:
    /// 	1. Get license context in form of the <see cref="CreateContextInfo"/> method call
    /// 	2. Generate and sign license updates based on this license context
    /// 	3. Execute license updates in form of the <see cref="ExecuteLicenseUpdate"/> method call
    /// </remarks>
    [RscService("Evlarel")] [Wbm()]
    public interface ILicenseFileService
    {
        /// <summary>
        /// This method creates a 'context info' for the requested LIL container.
        /// This file is needed for the update creation process.
        /// </summary>
        /// <param name="containerId">container id</param>
        /// <param name="firmCodes">array of reduced firm codes</param>
        /// <param name="path">destination file name</param>
        /// <returns>LicenseServiceResult</returns>
        /// <remarks>
        /// We might will allow multiple LIL container at the same time because if they are more than we will have two layers of LIL management, one up and one down
        /// </remarks>
        [RscMethod(1)]
        LicenseServiceResult CreateContextInfo([MaxStringSize(512)] string containerId, uint[] firmCodes,
                                               [MaxStringSize(512)] string path);

        /// <summary>
        /// This method trigger a license update.
        /// </summary>
        /// <param name="path">update file name</param>
        /// <param name="results">list of update result</param>
        /// <returns>LicenseServiceResult</returns>
        [RscMethod(2)]
        LicenseServiceResult ExecuteLicenseUpdate([MaxStringSize(512)] string path,
                                                  out LicenseUpdateResult[] results);
    }
}
